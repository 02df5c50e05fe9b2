using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A component that stands for a node of an imported scene and can be bound to another node
	/// of it, as when the scene is read again.
	/// </summary>
	public interface IColladaNodeComponent
	{
		void BindToNode(IntPtr node);
	}
}

using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// A game object added to or removed from a parent, at an index among its children.
	/// </summary>
	public class GameObjectListItemArgs : EventArgs
	{
		public GameObject GameObject { get; set; }
		public GameObject Parent { get; set; }
		public int Index { get; set; }
	}

	/// <summary>
	/// A component added to or removed from a game object, at an index among its components.
	/// </summary>
	public class ComponentListItemArgs : EventArgs
	{
		public Component Component { get; set; }
		public GameObject GameObject { get; set; }
		public int Index { get; set; }
	}

	public delegate void ChildItemDelegate(GameObjectListItemArgs e);

	public delegate void ComponentItemDelegate(ComponentListItemArgs e);
}

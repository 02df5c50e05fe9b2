using System;

namespace Ixtarex.Engine
{
	/// <summary>
	/// How a game object is built from a template.
	/// </summary>
	[Flags]
	public enum CreateOptions
	{
		None = 0,
		/// <summary>The object is built but not created; the caller calls FinishCreate.</summary>
		SuspendCreate = 1,
		/// <summary>A name taken by a sibling gets a unique suffix.</summary>
		RenameDuplicate = 2,
		Disabled = 4,
		EditorOnly = 8,
		Headless = 16,
		ForcePooled = 32,
		ForceUnpooled = 64,
	}

	/// <summary>
	/// How GameObject.GetUniqueName makes a taken name unique.
	/// </summary>
	public enum RenameMode
	{
		Default,
		NoRename,
		IncrementSmallest,
		Guid,
	}
}

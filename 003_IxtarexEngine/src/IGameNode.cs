namespace Ixtarex.Engine
{
	/// <summary>
	/// A node of the scene tree: a game object or a component, with the game object that holds it.
	/// </summary>
	public interface IGameNode
	{
		GameObject ParentNode { get; }
	}
}

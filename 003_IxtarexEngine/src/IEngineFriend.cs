namespace Ixtarex.Engine
{
	/// <summary>
	/// Lets a component join its game object's component list and leave it again.
	/// </summary>
	public interface IEngineFriendObject
	{
		void AttachComponent(Component component);
		void DetachComponent(Component component);
	}

	/// <summary>
	/// Lets a game object attach a component to, and detach it from, its owner.
	/// </summary>
	public interface IEngineFriendComponent
	{
		void Attach();
		void Detach();
	}
}

namespace Ixtarex.Engine
{
	/// <summary>
	/// The state of a world's play.
	/// </summary>
	public enum PlayMode
	{
		Stopped = 0,
		Loading,
		Playing,
		Paused,
		PlayingPaused,
		PlayingStep,
		Alive,
	}

	/// <summary>
	/// The component event that was running, as reported with a component's exception.
	/// </summary>
	public enum ComponentEventType
	{
		Create,
		Start,
		PostStart,
		Activate,
		Deactivate,
		Update,
		EditorUpdate,
		ConstantUpdate,
		PhysicsUpdate,
		PostUpdate,
		Render,
		Before3DRender,
		After3DRender,
		Stop,
		Destroy,
		Other,
	}
}

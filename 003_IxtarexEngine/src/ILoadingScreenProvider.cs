namespace Ixtarex.Engine
{
	/// <summary>
	/// A component that shows the loading screen while a level loads.
	/// </summary>
	public interface ILoadingScreenProvider
	{
		GameObject GameObject { get; }
		bool UpdateOnLoad { get; set; }
		bool VisibleInAllViews { get; set; }
	}
}

namespace Game
{
	/// <summary>
	/// The game assembly's marker: the launcher refers to it so that the game's code is loaded
	/// with it.
	/// </summary>
	public class GameDll
	{
	}
}

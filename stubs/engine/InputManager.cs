// Stand-in for the host's input manager: the on-screen keyboard part. The devices are in
// InputManager.Devices.cs.
namespace Ixtarex.Engine
{
	public partial class InputManager
	{
		/// <summary>
		/// Whether the on-screen keyboard is shown.
		/// </summary>
		public static bool KeyboardVisible { get; private set; }

		public static void ShowKeyboard(bool show)
		{
			KeyboardVisible = show;
		}
	}
}

// Stand-in for Com.Ixtarex.Android.MainActivity, the host activity that the launcher extends. Its
// OnCreate is the host's screen setup; a console host has no screen, so there is nothing to set up.
// When the host's surface changes size (the activity keeps running through screen-size changes), it
// passes the new size on to the engine; a console host has no surface, so only a test calls
// OnSurfaceChanged.
using System.Runtime.InteropServices;
using Android.OS;

namespace Com.Ixtarex.Android
{
	public class MainActivity : global::Android.App.Activity
	{
		[DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
		static extern void Screen_SetSize(int width, int height);

		public virtual void OnCreate(Bundle bundle)
		{
		}

		public void OnSurfaceChanged(int width, int height)
		{
			Screen_SetSize(width, height);
		}
	}
}

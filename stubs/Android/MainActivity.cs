// Stand-in for Com.Ixtarex.Android.MainActivity, the host activity that the launcher extends. Its
// OnCreate is the host's screen setup; a console host has no screen, so there is nothing to set up.
using Android.OS;

namespace Com.Ixtarex.Android
{
	public class MainActivity : global::Android.App.Activity
	{
		public virtual void OnCreate(Bundle bundle)
		{
		}
	}
}

// Stand-in for the Android host's Android.OS.Bundle: the saved state handed to an activity's
// OnCreate. The launcher only creates an empty one.
namespace Android.OS
{
	public class Bundle
	{
	}
}

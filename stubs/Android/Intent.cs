// Stand-in for the Android host's Android.Content.Intent: the string extras an activity is started
// with.
using System.Collections.Generic;

namespace Android.Content
{
	public class Intent
	{
		readonly Dictionary<string, string> extras = new Dictionary<string, string>();

		public Intent PutExtra(string name, string value)
		{
			extras[name] = value;
			return this;
		}

		/// <summary>Null when the extra was never put, as on Android.</summary>
		public string GetStringExtra(string name)
		{
			string value;
			return extras.TryGetValue(name, out value) ? value : null;
		}
	}
}

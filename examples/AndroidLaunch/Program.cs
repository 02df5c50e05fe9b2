// Plays the Android host's part and no more: starts the launcher activity with this program's
// command line as its "phantomArgs" extra, then keeps the process up while the engine runs, and
// stops the engine when the user ends the run (Ctrl-C or the end of standard input).
using System;
using System.Threading;
using Android.Content;
using Android.OS;
using Ixtarex.Engine;
using XaLaunchANMP;

namespace AndroidLaunch
{
	static class Program
	{
		static void Main(string[] args)
		{
			var intent = new Intent();
			// The launcher splits the extra on ':'; without arguments the host puts no extra at all.
			if (args.Length > 0)
				intent.PutExtra("phantomArgs", string.Join(":", args));
			var activity = new XamarinMainActivity { Intent = intent };
			activity.OnCreate(new Bundle());

			var ended = new ManualResetEventSlim();
			Console.CancelKeyPress += (sender, e) =>
			{
				e.Cancel = true;
				ended.Set();
			};
			new Thread(() =>
			{
				while (Console.ReadLine() != null)
				{
				}
				ended.Set();
			}) { IsBackground = true }.Start();
			ended.Wait();
			MainLoop.Stop();
		}
	}
}

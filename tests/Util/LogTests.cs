/*
 * Sends every Log level through a ConsoleLogger while Console output is captured in a
 * StringWriter. It then checks that the captured text holds the level prefixes, the category, the
 * exception message, the conditional error and the assertion text, and nothing logged after the
 * logger was removed.
 */
using System;
using System.IO;
using Ixtarex.Logs;
using Xunit;

namespace Ixtarex.Tests.Util
{
    public class LogTests
    {
        [Fact]
        public void EachLevelReachesTheConsoleLogger()
        {
            var console = Console.Out;
            var output = new StringWriter();
            var logger = new ConsoleLogger();
            // The finally block removes the logger and restores Console.Out, so logging in later
            // tests is not redirected into this writer.
            Console.SetOut(output);
            Log.Settings.AddLogger(logger);
            try
            {
                Log.Debug("d-message", "Cat");
                Log.Info("i-message");
                Log.Warning("w-message");
                Log.Error("e-message", null, null, new InvalidOperationException("boom"));
                Log.Fatal("f-message");
                // ErrorWhen returns its condition and logs only when the condition is true, which
                // is why "when-false" must be absent.
                Assert.True(Log.ErrorWhen(true, "when-true"));
                Assert.False(Log.ErrorWhen(false, "when-false"));
                Log.Assert(false, "assert-message");
            }
            finally
            {
                Log.Settings.RemoveLogger(logger);
                Console.SetOut(console);
            }
            // Logged after the logger was removed, so the test checks that this text does not
            // appear in the captured output.
            Log.Info("after-removal");
            string text = output.ToString();
            foreach (var expected in new[] { "Debug: [Cat] d-message", "Info: i-message", "Warn: w-message", "Error: e-message", "boom", "Crit: f-message", "when-true", "assert-message" })
                Assert.Contains(expected, text);
            Assert.DoesNotContain("when-false", text);
            Assert.DoesNotContain("after-removal", text);
        }
    }
}

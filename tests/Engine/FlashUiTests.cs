using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Engine;
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Flash.Display;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixtarex.Tests.Engine.StartTests;

namespace Ixtarex.Tests.Engine
{
    // The stage root a level's SWFComponent names: a button the user taps.
    public class HudRoot : MovieClip
    {
        public readonly Sprite Button = new Sprite { Name = "button", X = 100, Y = 100 };
        public readonly List<string> Seen = new List<string>();

        public HudRoot()
        {
            Button.Graphics.BeginFill(0xFF0000);
            Button.Graphics.DrawRect(0, 0, 200, 100);
            Button.Graphics.EndFill();
            Button.AddedToStage += (s, e) => Seen.Add("added");
            Button.RemovedFromStage += (s, e) => Seen.Add("removed");
            Button.TouchTap += (s, e) => Seen.Add("tap at " + e.LocalPos.X + "," + e.LocalPos.Y);
            TouchTap += (s, e) => Seen.Add("tap bubbled to root");
            Button.TouchHold += (s, e) => Seen.Add("hold");
            AddChild(Button);
        }
    }

    public class Menu1 : Ixtarex.Engine.UI.Controls.Menu
    {
    }

    public class Menu2 : Ixtarex.Engine.UI.Controls.Menu
    {
    }

    [Collection("engine start")]
    public class FlashUiTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "flash-" + Guid.NewGuid().ToString("N"));

        public FlashUiTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        // The script side of the native menu player's stand-in: a script calling a function.
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MenuComponent_CallNativeFunction(IntPtr self, string package, string cls, string func, IntPtr arguments);

        static object CallScriptFunction(MenuComponent menu, string package, string cls, string func, Type type, params object[] args)
        {
            using (var value = new ASValue(menu, args))
            {
                var ret = MenuComponent_CallNativeFunction(((INativeReference)menu).Self, package, cls, func, ((INativeReference)value).Self);
                return ret == IntPtr.Zero ? null : new ASValue(menu, ret, true).GetObject(type);
            }
        }

        // An uncompressed SWF header: a 1280x720 stage at 30 fps, one frame.
        static void WriteSwf(string path)
        {
            var body = new byte[] { 0x80, 0x00, 0x03, 0x20, 0x00, 0x00, 0x01, 0xC2, 0x00, 0x00, 0x1E, 0x01, 0x00, 0x00, 0x00 };
            using (var w = new BinaryWriter(File.Create(path)))
            {
                w.Write(new[] { (byte)'F', (byte)'W', (byte)'S', (byte)10 });
                w.Write(8 + body.Length);
                w.Write(body);
            }
        }

        string Level(string name, string objects)
        {
            var level = Path.Combine(dir, name);
            File.WriteAllText(level, ("{ '$type': 'Ixtarex.Engine.GameObject', " + objects + " }").Replace('\'', '"'));
            return level;
        }

        [Fact]
        public void LevelsSwfComponentBuildsItsStageAndATapReachesTheTopmostObject()
        {
            var swf = Path.Combine(dir, "Hud.swf");
            WriteSwf(swf);
            var level = Level("Hud.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage != null));
                var root = OnAppThread(app, w => (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root"));
                Assert.Equal(new[] { "added" }, root.Seen);

                // A finger down and up on the button at stage (200, 150) of the 1280x720 screen.
                var touch = new TouchGamepad();
                touch.SetRecordEvents(true);
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 1, position = new Vector2(200f / 1280, 150f / 720), eventType = 0 });
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 1, position = new Vector2(200f / 1280, 150f / 720), eventType = 2 });
                Until(() => OnAppThread(app, w => root.Seen.Count > 1));
                Assert.Equal(new[] { "added", "tap at 100,50", "tap bubbled to root" }, OnAppThread(app, w => root.Seen.ToArray()));

                OnAppThread(app, w => { root.RemoveChild(root.Button); return 0; });
                Assert.Equal("removed", root.Seen.Last());
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void MenuComponentLoadsItsFileAndAnswersTheScriptAndItsListeners()
        {
            // A menu file is an archive holding the movie of the same name.
            var menuFile = Path.Combine(dir, "Main.swf");
            WriteSwf(Path.Combine(dir, "movie.swf"));
            using (var zip = ZipFile.Open(menuFile, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(Path.Combine(dir, "movie.swf"), "Main.swf");
            var next = Level("Next.level", "'Arrived': { '$type': 'Ixtarex.Engine.GameObject' }");
            var level = Level("Menu.level", "'Menu': { '$type': 'Ixtarex.Engine.GameObject', 'MenuComponent': { '$type': 'Ixtarex.Engine.MenuComponent', 'File': '" + menuFile + "' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                var menu = OnAppThread(app, w => w.Root.GetChildByName("Menu").GetComponent<MenuComponent>());
                Assert.True(OnAppThread(app, w => menu.Loaded));

                // Renders call the manager's hooks around the menu.
                int renders = 0;
                MenuManager.AfterRender = () => renders++;
                Until(() => renders > 0);
                MenuManager.AfterRender = null;

                // An event queued reaches the listener on the next frame; one sent at once, at once.
                var scores = new List<int>();
                Assert.Equal(new[] { 2 }, OnAppThread(app, w =>
                {
                    menu.AddEventListener("SCORE", new Action<int>(scores.Add));
                    menu.DispatchEvent("SCORE", new object[] { 1 }, true);
                    menu.DispatchEvent("SCORE", new object[] { 2 }, false);
                    return scores.ToArray();
                }));
                Until(() => OnAppThread(app, w => scores.Count == 2));
                Assert.Equal(new[] { 2, 1 }, scores);

                var info = OnAppThread(app, w => JObject.FromObject(CallScriptFunction(menu, "natives", "Native", "GetGeneralInfo", typeof(object))));
                Assert.Equal(app.Version, (string)info["version"]);
                Assert.Null(OnAppThread(app, w => CallScriptFunction(menu, "natives", "Native", "NoSuchFunction", typeof(object))));

                Assert.Equal(true, OnAppThread(app, w => CallScriptFunction(menu, "natives", "Native", "LoadScene", typeof(bool), next)));
                Until(() => OnAppThread(app, w => w.CurrentLevelPath == next && w.Root.GetChildByName("Arrived") != null));
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void HoldIsSentOnceWhileTheFingerStaysDown()
        {
            var swf = Path.Combine(dir, "Hud.swf");
            WriteSwf(swf);
            var level = Level("Hud.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage != null));
                var root = OnAppThread(app, w => (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root"));
                var touch = new TouchGamepad();
                touch.SetRecordEvents(true);
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 7, position = new Vector2(200f / 1280, 150f / 720), eventType = 0 });
                Until(() => OnAppThread(app, w => root.Seen.Contains("hold")));
                var frames = OnAppThread(app, w => w.TotalFrames);
                Until(() => OnAppThread(app, w => w.TotalFrames > frames + 5));
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 7, position = new Vector2(200f / 1280, 150f / 720), eventType = 2 });
                Until(() => OnAppThread(app, w => app.World.TotalFrames > frames + 8));
                // A hold is no tap.
                Assert.Equal(new[] { "added", "hold" }, OnAppThread(app, w => root.Seen.ToArray()));
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void MenuStackIgnoresAnUnregisteredTypeAndPopAllAboveATypeNotInTheStack()
        {
            var container = new Sprite();
            var stack = new MenuStack();
            stack.RegisterMenuType(typeof(Menu1), container);
            stack.Push(typeof(Menu2));
            Assert.Null(stack.Top);
            stack.Push(typeof(Menu1));
            stack.PopAllAbove(typeof(Menu2));
            Assert.IsType<Menu1>(stack.Top);
            Assert.Single(container.Children);
        }
    }
}

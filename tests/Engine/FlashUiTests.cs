/*
 * Drives the engine's Flash-style UI from end to end. Most tests write a small SWF and a JSON
 * level into a temp directory kept for each test, then start the app with that level. They read
 * and change display objects inside OnAppThread callbacks, and wait on frame counts or state with
 * Until before they assert. Touch input goes through a recording TouchGamepad in screen fractions.
 * The rest of the tests need no running app and call the timeline, tweens, the menu stack, the
 * debug menu data or text fields directly; two P/Invoke entry points play the native player's side
 * for menus and fonts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using Ixtarex.Engine;
using Ixtarex.Engine.UI.Controls;
using Ixtarex.Engine.UI.Diagnostics;
using Ixtarex.Engine.UI.Flash.Display;
using Ixtarex.Engine.UI.Flash.Geom;
using Ixtarex.Engine.UI.Flash.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static Ixtarex.Tests.Engine.StartTests;

namespace Ixtarex.Tests.Engine
{
    // The stage root a level's SWFComponent names: a button the user taps.
    public class HudRoot : MovieClip
    {
        /// <summary>
        /// The tap target is a 200x100 filled rectangle whose top-left corner sits at (100, 100) in
        /// the root's space. The tests' stage point (200, 150) falls inside it and (400, 150) falls
        /// outside it.
        /// </summary>
        public readonly Sprite Button = new Sprite { Name = "button", X = 100, Y = 100 };
        /// <summary>
        /// The log keeps events in arrival order. Tests compare it whole, so an extra or reordered
        /// entry fails them, such as a second hold or a tap after a hold.
        /// </summary>
        public readonly List<string> Seen = new List<string>();

        /// <summary>
        /// Every handler is wired before AddChild, so the button's AddedToStage lands in the log
        /// once the root reaches the stage.
        /// </summary>
        public HudRoot()
        {
            Button.Graphics.BeginFill(0xFF0000);
            Button.Graphics.DrawRect(0, 0, 200, 100);
            Button.Graphics.EndFill();
            Button.AddedToStage += (s, e) => Seen.Add("added");
            Button.RemovedFromStage += (s, e) => Seen.Add("removed");
            // Records the point in the button's own space. A touch at stage (200, 150) logs 100,50
            // because the button sits at (100, 100).
            Button.TouchTap += (s, e) => Seen.Add("tap at " + e.LocalPos.X + "," + e.LocalPos.Y);
            // The root's own handler runs after the button's, so the log shows the bubbling order.
            TouchTap += (s, e) => Seen.Add("tap bubbled to root");
            Button.TouchHold += (s, e) => Seen.Add("hold");
            AddChild(Button);
        }
    }

    /// <summary>
    /// The explicit values 1 and 5 differ from the members' positions 0 and 1, so a saved value can
    /// be told apart from a member's position.
    /// </summary>
    public enum DebugQuality
    {
        Low = 1,
        High = 5
    }

    public static class DebugSettings
    {
        /// <summary>
        /// A static property marked for the reflection debug menu data.
        /// DebugMenuSavesAndLoadsAnEnumByItsValue saves and reloads it, and its value outlives any
        /// one test.
        /// </summary>
        [Ixtarex.Engine.UI.Diagnostics.Debug("Tests")]
        public static DebugQuality Quality { get; set; } = DebugQuality.Low;
    }

    /// <summary>
    /// Bound by class name to the sprite exported in WriteTimelineSwf. The child placed with the
    /// name "a" ends up in the field a, as the timeline test checks with Assert.Same.
    /// </summary>
    public class Blinker : MovieClip
    {
        public Shape a;
    }

    // A scroll bar whose slot and handle are drawn in code.
    public class SliderBar : ScrollBar
    {
        /// <summary>
        /// Fills the base ScrollBar's slot and handle, and adds the slot first so the handle is
        /// above it. The slot is 300 wide and the handle 20, which leaves 280 px of travel, so the
        /// drag test's 140 px move reads as 0.5.
        /// </summary>
        public SliderBar()
        {
            slot = new Sprite();
            slot.Graphics.BeginFill(0x808080);
            slot.Graphics.DrawRect(0, 0, 300, 20);
            slot.Graphics.EndFill();
            handle = new Sprite();
            handle.Graphics.BeginFill(0xFFFFFF);
            handle.Graphics.DrawRect(0, 0, 20, 20);
            handle.Graphics.EndFill();
            AddChild(slot);
            AddChild(handle);
        }
    }

    // A switch whose background and knob are drawn in code.
    public class KnobSwitch : Switch
    {
        /// <summary>
        /// Fills the base Switch's bg and check: a background 100 wide and a knob 40 wide, both 40
        /// high. The drag test moves the finger 70 px across them.
        /// </summary>
        public KnobSwitch()
        {
            bg = new MovieClip();
            bg.Graphics.BeginFill(0x808080);
            bg.Graphics.DrawRect(0, 0, 100, 40);
            bg.Graphics.EndFill();
            check = new MovieClip();
            check.Graphics.BeginFill(0xFFFFFF);
            check.Graphics.DrawRect(0, 0, 40, 40);
            check.Graphics.EndFill();
            AddChild(bg);
            AddChild(check);
        }
    }

    /// <summary>
    /// Two empty subclasses give the menu stack distinct types to register, push and pop.
    /// </summary>
    public class Menu1 : Ixtarex.Engine.UI.Controls.Menu
    {
    }

    public class Menu2 : Ixtarex.Engine.UI.Controls.Menu
    {
    }

    /// <summary>
    /// Tests in one xUnit collection do not run in parallel with each other. That matters here
    /// because they start the engine and share statics such as MenuManager.AfterRender and
    /// FlashEngine.Instance.
    /// </summary>
    [Collection("engine start")]
    public class FlashUiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory; the GUID
        /// keeps concurrent or leftover runs apart.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "flash-" + Guid.NewGuid().ToString("N"));

        public FlashUiTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // A recursive delete removes every level, SWF, table and image the test wrote. It runs
            // after the test's finally block has stopped the app.
            Directory.Delete(dir, true);
        }

        // The script side of the native menu player's stand-in: a script calling a function.
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr MenuComponent_CallNativeFunction(IntPtr self, string package, string cls, string func, IntPtr arguments);

        /// <summary>
        /// Acts as the script calling into the engine. The args are packed into an ASValue bound to
        /// menu, and the call passes that value's native pointer with the menu's own pointer. A
        /// zero pointer comes back as null, which is what the NoSuchFunction assertion relies on;
        /// any other pointer is wrapped and converted to type. GUIComponent is passed here too. The
        /// using disposes the argument value once the call returns.
        /// </summary>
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
                // The signature, then the version byte; BinaryWriter writes the array as raw
                // bytes.
                w.Write(new[] { (byte)'F', (byte)'W', (byte)'S', (byte)10 });
                // The length field counts the whole file: 4 bytes of signature and version, this
                // 4-byte little-endian int, and the body, giving 8 + body.Length.
                w.Write(8 + body.Length);
                w.Write(body);
            }
        }

        /// <summary>
        /// Writes a level whose root GameObject holds the given members and returns the file's full
        /// path for Start. Callers write the JSON with single quotes, and every quote becomes a
        /// double quote before writing, including any quote in a path spliced into objects.
        /// </summary>
        string Level(string name, string objects)
        {
            var level = Path.Combine(dir, name);
            File.WriteAllText(level, ("{ '$type': 'Ixtarex.Engine.GameObject', " + objects + " }").Replace('\'', '"'));
            return level;
        }

        [Fact]
        public void LevelsSwfComponentBuildsItsStageAndATapReachesTheTopmostObject()
        {
            // The timeline SWF is used rather than the plain one so that the exported Blinker clip
            // exists for the frame-script step below.
            var swf = Path.Combine(dir, "Hud.swf");
            WriteTimelineSwf(swf);
            var level = Level("Hud.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' } }");

            var app = Start("level=" + level);
            try
            {
                // The ?. chain keeps the poll false, rather than throwing, while the Hud object,
                // its component or its stage does not exist yet.
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage != null));
                // The stage child "root" is an instance of the RootClassName that the level names.
                var root = OnAppThread(app, w => (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root"));
                // Only "added" so far: reaching the stage logged it, and no touch has happened
                // yet.
                Assert.Equal(new[] { "added" }, root.Seen);

                // The file's exported clip plays on the stage and runs its frame script.
                var frames = new List<int>();
                OnAppThread(app, w =>
                {
                    // At y 600 the clip lies well below the button, away from the touches that
                    // follow.
                    var blinker = new Blinker { Y = 600 };
                    // The script on the labelled frame records the zero-based frame number and
                    // stops the clip. It therefore runs once, and frames ends as [2], the third of
                    // three frames.
                    blinker.AddFrameScript("end", m => { frames.Add(m.CurrentFrame); m.Stop(); });
                    root.AddChild(blinker);
                    return 0;
                });
                Until(() => OnAppThread(app, w => frames.Count > 0));
                Assert.Equal(new[] { 2 }, frames);

                // A finger down and up on the button at stage (200, 150) of the 1280x720 screen.
                var touch = new TouchGamepad();
                // Positions are fractions of the 1280x720 screen, so 200/1280 and 150/720 give
                // stage (200, 150). Event type 0 is the finger down, 1 a move and 2 the finger up.
                touch.SetRecordEvents(true);
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 1, position = new Vector2(200f / 1280, 150f / 720), eventType = 0 });
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 1, position = new Vector2(200f / 1280, 150f / 720), eventType = 2 });
                // Waits past the initial "added". The expected array also fixes the order: the
                // button's tap comes before the root's bubbled one.
                Until(() => OnAppThread(app, w => root.Seen.Count > 1));
                Assert.Equal(new[] { "added", "tap at 100,50", "tap bubbled to root" }, OnAppThread(app, w => root.Seen.ToArray()));

                // A finger that slides off the button to stage (400, 150): the button's OUT holds
                // that point, on the stage and in the button's own space.
                var outs = new List<string>();
                // The OUT handler is added on the app thread like the others. It should report
                // local (300, 50): stage x 400 minus the button's x of 100, which is beyond its
                // width of 200.
                OnAppThread(app, w => { root.Button.TouchOut += (s, e) => outs.Add(e.LocalPos.X + "," + e.LocalPos.Y + " on stage " + e.StagePos.X + "," + e.StagePos.Y); return 0; });
                // A new touch id, so this gesture stays apart from the finished one.
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 2, position = new Vector2(200f / 1280, 150f / 720), eventType = 0 });
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 2, position = new Vector2(400f / 1280, 150f / 720), eventType = 1 });
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 2, position = new Vector2(400f / 1280, 150f / 720), eventType = 2 });
                Until(() => OnAppThread(app, w => outs.Count > 0));
                Assert.Equal(new[] { "300,50 on stage 400,150" }, OnAppThread(app, w => outs.ToArray()));

                // Bounds follow the matrices: the root's own bounds hold its child where it sits.
                var bounds = OnAppThread(app, w =>
                {
                    // Scaling the root changes only world space. LocalBounds stays at X 100, width
                    // 200 from the button's placement, while WorldBounds becomes X 200, width 400.
                    // ScaleX is set back before returning so the removal below runs on an unscaled
                    // root.
                    root.ScaleX = 2;
                    Rectangle local = root.LocalBounds, world = root.WorldBounds;
                    root.ScaleX = 1;
                    return new[] { local.X, local.Width, world.X, world.Width };
                });
                Assert.Equal(new[] { 100f, 200f, 200f, 400f }, bounds);

                // Removing the button from a root on the stage logs "removed" as the last entry.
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
            // The plain movie is written first, then zipped under the entry name Main.swf to match
            // the archive's own name.
            WriteSwf(Path.Combine(dir, "movie.swf"));
            using (var zip = ZipFile.Open(menuFile, ZipArchiveMode.Create))
                zip.CreateEntryFromFile(Path.Combine(dir, "movie.swf"), "Main.swf");
            var next = Level("Next.level", "'Arrived': { '$type': 'Ixtarex.Engine.GameObject' }");
            // One table per language. The key Menu.Title used below pairs the file's Menu part
            // with the entry Id Title.
            File.WriteAllText(Path.Combine(dir, "en_Menu.json"), "[{'Id':'Title','Text':'Play'}]".Replace('\'', '"'));
            File.WriteAllText(Path.Combine(dir, "de_Menu.json"), "[{'Id':'Title','Text':'Spielen'}]".Replace('\'', '"'));
            // The localization components sit in the same level as the menu. TablesLocation is the
            // temp directory with a trailing slash.
            var level = Level("Menu.level", "'Menu': { '$type': 'Ixtarex.Engine.GameObject', 'MenuComponent': { '$type': 'Ixtarex.Engine.MenuComponent', 'File': '" + menuFile + "' } }, "
                + "'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'LocalizationFormatterComponent': { '$type': 'Ixtarex.Engine.LocalizationFormatterComponent', 'TablesLocation': '" + dir + "/', 'SupportedLanguages': ['en', 'de'] }, "
                + "'LocalizationComponent': { '$type': 'Ixtarex.Engine.LocalizationComponent' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                var menu = OnAppThread(app, w => w.Root.GetChildByName("Menu").GetComponent<MenuComponent>());
                // Checked right after play starts, so the menu file must already be loaded by
                // then.
                Assert.True(OnAppThread(app, w => menu.Loaded));

                // Renders call the manager's hooks around the menu.
                int renders = 0;
                // AfterRender is static and is set from this thread. Clearing it after the first
                // render keeps later frames and tests from counting into this local.
                MenuManager.AfterRender = () => renders++;
                Until(() => renders > 0);
                MenuManager.AfterRender = null;

                // An event queued reaches the listener on the next frame; one sent at once, at once.
                var scores = new List<int>();
                // All of this runs in one app-thread call. The queued event (third argument true)
                // waits and the direct one runs at once, so only 2 is seen before returning.
                Assert.Equal(new[] { 2 }, OnAppThread(app, w =>
                {
                    menu.AddEventListener("SCORE", new Action<int>(scores.Add));
                    menu.DispatchEvent("SCORE", new object[] { 1 }, true);
                    menu.DispatchEvent("SCORE", new object[] { 2 }, false);
                    return scores.ToArray();
                }));
                // A later frame delivers the queued 1, after the 2.
                Until(() => OnAppThread(app, w => scores.Count == 2));
                Assert.Equal(new[] { 2, 1 }, scores);

                // GetGeneralInfo returns an object that JObject.FromObject turns into JSON, and
                // its version must match the app's.
                var info = OnAppThread(app, w => JObject.FromObject(CallScriptFunction(menu, "natives", "Native", "GetGeneralInfo", typeof(object))));
                Assert.Equal(app.Version, (string)info["version"]);
                Assert.Null(OnAppThread(app, w => CallScriptFunction(menu, "natives", "Native", "NoSuchFunction", typeof(object))));

                // Strings through localization, in the language the script chooses.
                Assert.Contains("Play", OnAppThread(app, w => (string)CallScriptFunction(menu, "natives", "Native", "FormatString", typeof(string), null, "Menu.Title", null)));
                // The script names the language "German". GetLanguage answers with the code "de",
                // and later strings come from de_Menu.json.
                OnAppThread(app, w => CallScriptFunction(menu, "natives", "Native", "SetLanguage", typeof(object), "German"));
                Assert.Equal("de", OnAppThread(app, w => (string)CallScriptFunction(menu, "natives", "Native", "GetLanguage", typeof(string))));
                Assert.Contains("Spielen", OnAppThread(app, w => (string)CallScriptFunction(menu, "natives", "Native", "FormatString", typeof(string), null, "Menu.Title", null)));

                // LoadScene answers true at once. The switch itself is awaited below through
                // CurrentLevelPath and the new level's "Arrived" object.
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
            // The plain SWF is enough, since HudRoot draws its button in code.
            WriteSwf(swf);
            var level = Level("Hud.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage != null));
                var root = OnAppThread(app, w => (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root"));
                var touch = new TouchGamepad();
                touch.SetRecordEvents(true);
                // Only a finger down at stage (200, 150), on the button; the finger is not lifted
                // until the hold has been seen.
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 7, position = new Vector2(200f / 1280, 150f / 720), eventType = 0 });
                Until(() => OnAppThread(app, w => root.Seen.Contains("hold")));
                // The finger then stays down for more than five further frames. A hold repeated
                // while the finger is down would add more "hold" entries.
                var frames = OnAppThread(app, w => w.TotalFrames);
                Until(() => OnAppThread(app, w => w.TotalFrames > frames + 5));
                touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 7, position = new Vector2(200f / 1280, 150f / 720), eventType = 2 });
                // Three more frames after the up give a tap time to be logged if one were sent.
                // The log must still hold just "added" and one "hold".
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
        public void MenuStackQueuesChangesAndIgnoresTypesItDoesNotHold()
        {
            // No engine is running here. The stack is driven directly, and container receives the
            // menus it creates for registered types.
            var container = new Sprite();
            var stack = new MenuStack();
            stack.RegisterMenuType(typeof(Menu1), container);
            // Menu2 is not registered yet, so pushing it leaves the stack empty.
            stack.Push(typeof(Menu2));
            Assert.Null(stack.Top);
            stack.Push(typeof(Menu1));
            // PopAllAbove with a type that is not on the stack pops nothing, so Menu1 stays on top
            // and the container holds one child.
            stack.PopAllAbove(typeof(Menu2));
            Assert.IsType<Menu1>(stack.Top);
            Assert.Single(container.Children);

            // A push while the stack changes waits for the change to end.
            stack.RegisterMenuType(typeof(Menu2), container);
            // Empties the stack so the next push starts from nothing.
            stack.Pop();
            bool pushed = false;
            // The handler pushes once; the flag stops the StackChanged raised by that push from
            // pushing again. Inside the handler Top is still Menu1, because the push waits for the
            // current change to end.
            stack.StackChanged += (s, e) =>
            {
                if (!pushed)
                {
                    pushed = true;
                    stack.Push(typeof(Menu2));
                    Assert.IsType<Menu1>(stack.Top);
                }
            };
            stack.Push(typeof(Menu1));
            // By the time the outer Push returns, the waiting push of Menu2 has run.
            Assert.IsType<Menu2>(stack.Top);
            // Popping Menu2 leaves Menu1 on top again.
            stack.Pop();
            Assert.IsType<Menu1>(stack.Top);
        }

        // A text field asking the player for its font: the manager's hook answers from the game
        // definition's menu configurator.
        [DllImport("nativeengine", CallingConvention = CallingConvention.Cdecl)]
        static extern int MenuManager_RequestFontParams(string name, int size, byte[] nativeStruct);

        /// <summary>
        /// Asks the native side for font parameters, as a text field would. The buffer is 256 + 4*4
        /// + 4 = 276 bytes. A zero result means no font and returns null. Otherwise the name is
        /// read as UTF-8 from offset 0 up to the first zero byte, so the native side must write
        /// that zero inside the buffer.
        /// </summary>
        static string RequestFont(string name, int size)
        {
            var fontParams = new byte[256 + 4 * 4 + 4];
            if (MenuManager_RequestFontParams(name, size, fontParams) == 0)
                return null;
            return System.Text.Encoding.UTF8.GetString(fontParams, 0, Array.IndexOf(fontParams, (byte)0));
        }

        [Fact]
        public void GuiControlsCallTheirCallbacksAndFontsFollowLanguageAndSize()
        {
            // The GUI's menu is the one the engine ships; the game speaks its main world's language.
            var level = Level("Gui.level", "'Debug': { '$type': 'Ixtarex.Engine.GameObject', 'GUIComponent': { '$type': 'Ixtarex.Engine.GUIComponent' } }, " +
                "'Level Components': { '$type': 'Ixtarex.Engine.GameObject', 'LocalizationComponent': { '$type': 'Ixtarex.Engine.LocalizationComponent' }, " +
                "'LocalizationFormatterComponent': { '$type': 'Ixtarex.Engine.LocalizationFormatterComponent', 'TablesLocation': '" + dir + "/', 'SupportedLanguages': ['en', 'de'] } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                // All three controls are made and fired in one app-thread call. Each script
                // callback takes the id returned by its Add call, followed by the value.
                var got = OnAppThread(app, w =>
                {
                    var component = w.Root.GetChildByName("Debug").GetComponent<GUIComponent>();
                    var seen = new List<string>();
                    int button = component.AddButton("Reset", () => seen.Add("clicked"));
                    int toggle = component.AddToggle("Sound", v => seen.Add("toggled " + v), false);
                    int list = component.AddList("Level", i => seen.Add("selected " + i), new[] { "A", "B" }, 0);
                    // Toggle to true, a list click on index 1, then the button; seen records them
                    // in that order.
                    CallScriptFunction(component, "", "Natives", "NativeOnToggle", typeof(bool), toggle, true);
                    CallScriptFunction(component, "", "Natives", "NativeOnListClick", typeof(bool), list, 1);
                    CallScriptFunction(component, "", "Natives", "NativeOnButtonClicked", typeof(bool), button);
                    return seen;
                });
                Assert.Equal(new[] { "toggled True", "selected 1", "clicked" }, got);

                // A list updated with a new callback calls that one from then on.
                var updated = OnAppThread(app, w =>
                {
                    var component = w.Root.GetChildByName("Debug").GetComponent<GUIComponent>();
                    var seen = new List<string>();
                    // UpdateList replaces the first callback and grows the items to three, so
                    // index 2 is in range and only "second 2" is logged.
                    int list = component.AddList("Level", i => seen.Add("first " + i), new[] { "A", "B" }, 0);
                    component.UpdateList(list, "Level", i => seen.Add("second " + i), new[] { "A", "B", "C" }, 0);
                    CallScriptFunction(component, "", "Natives", "NativeOnListClick", typeof(bool), list, 2);
                    return seen;
                });
                Assert.Equal(new[] { "second 2" }, updated);

                OnAppThread(app, w =>
                {
                    // German is set first so that the font entry for "de" applies.
                    w.Localization.SetLanguage("de");
                    // The configurator is added to the game definition only for this block and
                    // removed at its end, so other tests see no extra fonts.
                    var fonts = app.GameDefinition.AddComponent<MenuConfiguratorComponent>();
                    fonts.VirtualFonts.Add(new MenuConfiguratorComponent.VirtualFont
                    {
                        VirtualName = "Title",
                        ConcreteFonts = new List<MenuConfiguratorComponent.ConcreteFont>
                        {
                            new MenuConfiguratorComponent.ConcreteFont { Language = "*", ConcreteName = "Sans" },
                            new MenuConfiguratorComponent.ConcreteFont { Language = "de", Min = 10, Max = 30, ConcreteName = "Serif" },
                        }
                    });
                    // Size 20 is inside the de entry's 10 to 30, giving Serif. Size 30 gets Sans
                    // from the "*" entry, so 30 falls outside the de range. Body has no virtual
                    // font and gives null.
                    Assert.Equal("Serif", RequestFont("Title", 20));
                    Assert.Equal("Sans", RequestFont("Title", 30));
                    Assert.Null(RequestFont("Body", 20));
                    app.GameDefinition.RemoveComponent(fonts);
                    return 0;
                });
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void TwoSwfComponentsShareTheTimersTweensAndFontScale()
        {
            var swf = Path.Combine(dir, "Hud.swf");
            WriteSwf(swf);
            var component = "'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' }";
            var level = Level("Huds.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', " + component + " }, 'Hud2': { '$type': 'Ixtarex.Engine.GameObject', " + component + " }");

            var app = Start("level=" + level);
            try
            {
                // Waits for Hud2, the second component, so both stages exist.
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud2")?.GetComponent<SWFComponent>()?.Stage != null));
                var timer = OnAppThread(app, w =>
                {
                    // A game-time timer started before the tween. Its elapsed time is checked
                    // against wall time below.
                    var t = new Ixtarex.Engine.UI.Flash.Display.Timer(1000000) { UseGameTime = true };
                    t.Start();
                    return t;
                });
                // The wall-clock stopwatch starts right after the timer and sets the upper bound
                // for it.
                var watch = System.Diagnostics.Stopwatch.StartNew();
                var root = OnAppThread(app, w => (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root"));
                bool moved = false;
                // Duration 300, end X 400, delay 0. Complete sets the flag that the wait polls.
                OnAppThread(app, w => { Ixtarex.Engine.UI.Animation.Tween.To(root.Button, 300, new { X = 400f }, 0, Ixtarex.Engine.UI.Animation.Easing.Cubic.EaseOut).Complete += s => moved = true; return 0; });
                Until(() => OnAppThread(app, w => moved));
                Assert.Equal(400f, root.Button.X);
                // The game-time timer counts the frames' time once, not once per component.
                var elapsed = OnAppThread(app, w => timer.ElapsedMilliseconds);
                // At least 200 because the 300-long tween has finished, and at most wall time plus
                // 100. A timer advanced once per component each frame would run near twice the
                // wall time.
                Assert.InRange(elapsed, 200, watch.ElapsedMilliseconds + 100);

                // A text pane on the stage scrolls its lines up by itself.
                var first = OnAppThread(app, w =>
                {
                    // A 300x50 pane with size-10 text cannot show 20 lines at once, so the auto
                    // scroll has lines to move.
                    var pane = new TextPane(new ListSettings(new Rectangle(0, 0, 300, 50))) { DefaultTextFormat = new TextFormat { Size = 10 }, AutoScrollSpeed = 100 };
                    DisplayObject line = null;
                    // ?? keeps the first item handed out and ignores all later ones.
                    pane.ItemData += (s, e) => line = line ?? e.DisplayItem;
                    pane.Lines = Enumerable.Range(0, 20).Select(i => "line " + i).ToArray();
                    root.AddChild(pane);
                    return line;
                });
                // Waits until that first line has moved more than 20 above the stage top.
                Until(() => OnAppThread(app, w => first.WorldBounds.Y < -20));

                OnAppThread(app, w =>
                {
                    // FontScale set on one component shows on the other. It is set back to 1
                    // before the test ends.
                    w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().FontScale = 1.5f;
                    Assert.Equal(1.5f, w.Root.GetChildByName("Hud2").GetComponent<SWFComponent>().FontScale);
                    w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().FontScale = 1f;
                    return 0;
                });
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void DebugMenuSavesAndLoadsAnEnumByItsValue()
        {
            // No app is running: the singleton menu data saves and loads the static property
            // directly.
            var data = ReflectionDebugMenuData.Instance;
            DebugSettings.Quality = DebugQuality.High;
            data.Save();
            DebugSettings.Quality = DebugQuality.Low;
            // After the property was changed to Low, Load(true) must bring back High, whose saved
            // value is 5.
            data.Load(true);
            Assert.Equal(DebugQuality.High, DebugSettings.Quality);
        }

        [Fact]
        public void TextfieldKeepsItsTextAndFormatAndMeasuresItsLines()
        {
            var field = new Textfield { TextFormat = new TextFormat { Size = 10, Color = 0x00FF00 } };
            field.HtmlText = "one<br/>two";
            // The <br/> makes two lines of size 10, so the measured height is 20.
            Assert.Equal(20f, field.TextHeight);
            Assert.Equal(0x00FF00u, field.TextColor);
            field.Dispose();
        }

        // SWF records: tags with short headers, bit fields most significant first.
        static byte[] Tag(int code, params byte[] body)
        {
            // Writes a short record header: a little-endian 16-bit value with the code in the
            // upper ten bits and the body length in the lower six. Tag(1) gives (1 << 6) | 0 = 64,
            // so the bytes are 0x40, 0x00. The body must stay under 63 bytes, because 63 in those
            // bits marks the long form used for the sprite below, and longer bodies spill into the
            // code.
            return new[] { (byte)(((code << 6) | body.Length) & 0xff), (byte)(code >> 2) }.Concat(body).ToArray();
        }

        static byte[] Bits(string bits)
        {
            // Spaces only group the digits. The rest is padded on the right with zeros to a whole
            // number of bytes, so "101" becomes "10100000", one byte 0xA0.
            bits = bits.Replace(" ", "").PadRight((bits.Replace(" ", "").Length + 7) / 8 * 8, '0');
            return Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
        }

        /// <summary>
        /// A little-endian 16-bit value: U16(300) gives 44, 1.
        /// </summary>
        static byte[] U16(int v) { return new[] { (byte)v, (byte)(v >> 8) }; }

        // The file's sprite 2, exported as Blinker: frame 0 places shape 1 (50 px square) as "a",
        // frame 1 moves it 10 px right, frame 2 ("end") removes it.
        static void WriteTimelineSwf(string path)
        {
            var square = Bits("01011 00000000000 01111101000 00000000000 01111101000");
            var identity = Bits("0 0 00000");
            var right10 = Bits("0 0 01001 011001000 000000000");
            // The sprite body: id 2 and a frame count of 3, then its own records, closed by a
            // code-0 record.
            var sprite = U16(2).Concat(U16(3))
                .Concat(Tag(26, new byte[] { 0x26 }.Concat(U16(1)).Concat(U16(1)).Concat(identity).Concat(new[] { (byte)'a', (byte)0 }).ToArray()))
                .Concat(Tag(1))
                .Concat(Tag(26, new byte[] { 0x05 }.Concat(U16(1)).Concat(right10).ToArray()))
                .Concat(Tag(1))
                .Concat(Tag(43, (byte)'e', (byte)'n', (byte)'d', 0))
                .Concat(Tag(5, U16(1).Concat(U16(1)).ToArray()))
                .Concat(Tag(1))
                .Concat(Tag(0)).ToArray();
            // WriteSwf's body minus its last two bytes. After it come the shape record, the sprite
            // with a long header written by hand, the record exporting sprite 2 as
            // Ixtarex.Tests.Engine.Blinker, and two short closing records.
            var body = new byte[] { 0x80, 0x00, 0x03, 0x20, 0x00, 0x00, 0x01, 0xC2, 0x00, 0x00, 0x1E, 0x01, 0x00 }
                .Concat(Tag(2, U16(1).Concat(square).ToArray()))
                .Concat(new byte[] { 0xFF, 39 >> 2 }).Concat(BitConverter.GetBytes(sprite.Length)).Concat(sprite)
                .Concat(Tag(76, U16(1).Concat(U16(2)).Concat(System.Text.Encoding.ASCII.GetBytes("Ixtarex.Tests.Engine.Blinker")).Concat(new byte[] { 0 }).ToArray()))
                .Concat(Tag(1)).Concat(Tag(0)).ToArray();
            // The file length is again 8 plus the body.
            File.WriteAllBytes(path, new byte[] { (byte)'F', (byte)'W', (byte)'S', 10 }.Concat(BitConverter.GetBytes(8 + body.Length)).Concat(body).ToArray());
        }

        [Fact]
        public void TimelineFromTheFilePlacesMovesAndRemovesChildrenForwardAndBack()
        {
            var path = Path.Combine(dir, "Clip.swf");
            WriteTimelineSwf(path);
            // Loads the file into the shared FlashEngine so that a new Blinker can find its
            // exported definition by class name.
            FlashEngine.Instance.GetFile(path);

            // The class finds its exported definition by its name; the placed child fills its field.
            var clip = new Blinker();
            // Three frames, numbered from 0 as GotoAndStop(0) below shows. The constructor has
            // already applied frame 0, placing "a" at x 0.
            Assert.Equal(3, clip.TotalFrames);
            Assert.Same(clip.a, clip.GetChildByName("a"));
            Assert.Equal(0f, clip.a.X);
            // Frame 1 moves the child 10 px right.
            clip.NextFrame();
            Assert.Equal(10f, clip.GetChildByName("a").X);
            // The labelled frame removes the child.
            clip.GotoAndStop("end");
            Assert.Null(clip.GetChildByName("a"));
            Assert.Equal("end", clip.CurrentLabel);
            // Jumping back restores the earlier frames' state: frame 1 brings the child back at
            // 10, and frame 0 at 0.
            clip.GotoAndStop(1);
            Assert.Equal(10f, clip.GetChildByName("a").X);
            clip.GotoAndStop(0);
            Assert.Equal(0f, clip.GetChildByName("a").X);
        }

        // A frame script that jumps to another frame leaves that frame's script to run next.
        [Fact]
        public void FrameScriptThatGoesToAnotherFrameLetsThatFramesScriptRun()
        {
            var path = Path.Combine(dir, "Clip.swf");
            WriteTimelineSwf(path);
            FlashEngine.Instance.GetFile(path);

            var clip = new Blinker();
            var ran = new List<string>();
            // Frame 1's script jumps to "end" while it runs. The end script must still run after
            // it rather than being skipped.
            clip.AddFrameScript(1, m => { ran.Add("one"); m.GotoAndStop("end"); });
            clip.AddFrameScript("end", m => ran.Add("end"));
            // 33 ms is about one frame at 30 fps, and two calls are enough for both scripts to run
            // in order.
            var dt = TimeSpan.FromMilliseconds(33);
            clip.Advance(ref dt);
            clip.Advance(ref dt);
            Assert.Equal(new[] { "one", "end" }, ran);
        }

        // Completing a tween still in its delay sets the end values at once.
        [Fact]
        public void TweenCompletedDuringItsDelaySetsItsEndValues()
        {
            var sprite = new Sprite();
            // Duration 300, end X 40 and delay 10000, so the tween is still in its delay when it
            // is killed.
            var tween = Ixtarex.Engine.UI.Animation.Tween.To(sprite, 300, new { X = 40f }, 10000);
            // Kill(true) completes the tween, which applies the end value at once.
            tween.Kill(true);
            Assert.Equal(40f, sprite.X);
        }

        [Fact]
        public void VfxInstancesComeFromTheirTemplateFollowTheStageAndReturnToThePool()
        {
            var swf = Path.Combine(dir, "Hud.swf");
            WriteSwf(swf);
            // The effect template is a GameObject file with one child, Glow.
            var spark = Path.Combine(dir, "Spark.tx");
            File.WriteAllText(spark, "{ '$type': 'Ixtarex.Engine.GameObject', 'Glow': { '$type': 'Ixtarex.Engine.GameObject' } }".Replace('\'', '"'));
            var level = Level("Vfx.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Tests.Engine.HudRoot' } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage != null));
                OnAppThread(app, w =>
                {
                    var root = (HudRoot)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root");
                    // The manager and display are built by hand on the app thread. The display is
                    // added under the root so that it is on the stage.
                    var effects = new Ixtarex.Engine.UI.VFX.VFXManager(w);
                    var display = new Ixtarex.Engine.UI.Flash.Media.WorldDisplay { Name = "Effects" };
                    root.AddChild(display);
                    // The instance's GameObject is built from the template, Glow included.
                    var vfx = effects.GetInstance(spark);
                    Assert.NotNull(vfx.GameObject.GetChildByName("Glow"));
                    display.AddChild(vfx);
                    // Adding the instance to the display parents its GameObject under the
                    // display's RootObject, and removing it detaches the GameObject.
                    Assert.Same(display.RootObject, vfx.GameObject.Parent);
                    display.RemoveChild(vfx);
                    Assert.Null(vfx.GameObject.Parent);
                    // A released instance goes back to the pool, so the next request for the same
                    // template returns that same object.
                    Assert.Same(vfx, effects.GetInstance(spark));
                    return 0;
                });
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task ImageLoaderFitsTheLoadedImageInItsBounds()
        {
            // A 4x2 PNG image.
            var png = Path.Combine(dir, "wide.png");
            File.WriteAllBytes(png, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAACCAIAAADwyuo0AAAAEElEQVR4nGP4z8AARwzIHABvqgf5gNwAKAAAAABJRU5ErkJggg=="));
            // In bounds of 100x100 the 4x2 image is scaled by 25 to fit its wide side. That gives
            // 100x50 and keeps its 2:1 shape.
            var loader = new ImageLoader(new Rectangle(0, 0, 100, 100));
            Assert.True((await loader.Load(png)).Success);
            Assert.Equal(new[] { 100f, 50f }, new[] { loader.Bitmap.WorldBounds.Width, loader.Bitmap.WorldBounds.Height });
            // A missing file gives an unsuccessful result from the awaited load.
            Assert.False((await loader.Load(Path.Combine(dir, "missing.png"))).Success);
        }

        [Fact]
        public void ScrollPaneScrollBarAndSwitchFollowTheDrag()
        {
            var swf = Path.Combine(dir, "Hud.swf");
            WriteSwf(swf);
            // The level names ScrollPane itself as the root class, so the stage root is the pane.
            var level = Level("Pane.level", "'Hud': { '$type': 'Ixtarex.Engine.GameObject', 'SWFComponent': { '$type': 'Ixtarex.Engine.SWFComponent', 'File': '" + swf + "', 'RootClassName': 'Ixtarex.Engine.UI.Controls.ScrollPane' } }");

            var app = Start("level=" + level);
            try
            {
                // Waits for the root itself, since the pane is taken from it next.
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing && w.Root.GetChildByName("Hud")?.GetComponent<SWFComponent>()?.Stage?.GetChildByName("root") != null));
                var pane = OnAppThread(app, w =>
                {
                    var p = (ScrollPane)w.Root.GetChildByName("Hud").GetComponent<SWFComponent>().Stage.GetChildByName("root");
                    var page = new Sprite();
                    page.Graphics.BeginFill(0xFFFFFF);
                    // A page 2000 tall gives the pane far more content than fits, so it can
                    // scroll.
                    page.Graphics.DrawRect(0, 0, 100, 2000);
                    page.Graphics.EndFill();
                    p.Content.AddChild(page);
                    return p;
                });
                var touch = new TouchGamepad();
                touch.SetRecordEvents(true);
                // The finger goes down at y 90, moves to 70, 40 and 10, and lifts at 10, an 80 px
                // drag upward. After each event the loop waits two frames, so each step is handled
                // on its own frame.
                foreach (var (y, type) in new[] { (90, 0), (70, 1), (40, 1), (10, 1), (10, 2) })
                {
                    touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 3, position = new Vector2(50f / 1280, y / 720f), eventType = type });
                    var frame = OnAppThread(app, w => w.TotalFrames);
                    Until(() => OnAppThread(app, w => w.TotalFrames > frame + 1));
                }
                var released = OnAppThread(app, w => pane.Content.Y);
                // When the finger lifts, the content has moved up by at least 60 of the 80 px.
                Assert.True(released <= -60, released.ToString());
                // With no finger down it keeps moving by itself, at least another 20 px.
                Until(() => OnAppThread(app, w => pane.Content.Y < released - 20));

                // A scroll bar's handle follows a drag along its slot and tells its new value.
                var values = new List<float>();
                var bar = OnAppThread(app, w =>
                {
                    // At y 400 the 20-high slot spans stage y 400 to 420, so touches at 410 hit
                    // it.
                    var b = new SliderBar { Y = 400 };
                    b.Change += (sender, now, before) => values.Add(now);
                    pane.Stage.AddChild(b);
                    return b;
                });
                // The drag runs from x 10, on the handle, to x 150. The handle moves 140 of its
                // 280 px of travel, so the value is 140 / 280 = 0.5.
                foreach (var (x, type) in new[] { (10, 0), (80, 1), (150, 1), (150, 2) })
                {
                    touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 4, position = new Vector2(x / 1280f, 410f / 720), eventType = type });
                    var frame = OnAppThread(app, w => w.TotalFrames);
                    Until(() => OnAppThread(app, w => w.TotalFrames > frame + 1));
                }
                // Compared to two decimal places. values.Last() checks that Change reported the
                // same final value.
                Assert.Equal(0.5f, OnAppThread(app, w => bar.Value), 2);
                Assert.Equal(0.5f, values.Last(), 2);

                // A switch's knob dragged past the middle checks it and settles at the end.
                var knob = OnAppThread(app, w =>
                {
                    // At y 500 the 40-high switch spans 500 to 540. Touches at 520 grab the knob
                    // at x 20 and drag it to x 90, past the middle of the 100 px background.
                    var k = new KnobSwitch { Y = 500 };
                    pane.Stage.AddChild(k);
                    return k;
                });
                foreach (var (x, type) in new[] { (20, 0), (60, 1), (90, 1), (90, 2) })
                {
                    touch.AddEvent(new TouchGamepad.TouchEvent { touchId = 5, position = new Vector2(x / 1280f, 520f / 720), eventType = type });
                    var frame = OnAppThread(app, w => w.TotalFrames);
                    Until(() => OnAppThread(app, w => w.TotalFrames > frame + 1));
                }
                Assert.True(OnAppThread(app, w => knob.Checked));
            }
            finally
            {
                Stop(app);
            }
        }

        [Fact]
        public void SpriteTurnsToFaceTheCamera()
        {
            // The camera sits 10 units along z, and the flare is a 2x1 sprite at the origin.
            var level = Level("Sprite.level", "'Camera': { '$type': 'Ixtarex.Engine.GameObject', 'LocalPosition': [0, 0, 10], 'CameraComponent': { '$type': 'Ixtarex.Engine.CameraComponent' } }, "
                + "'Flare': { '$type': 'Ixtarex.Engine.GameObject', 'SpriteComponent': { '$type': 'Ixtarex.Engine.SpriteComponent', 'Size': [2, 1] } }");

            var app = Start("level=" + level);
            try
            {
                Until(() => OnAppThread(app, w => w.PlayMode == PlayMode.Playing));
                var frames = OnAppThread(app, w =>
                {
                    // The quaternion (0, sin 45°, 0, cos 45°) turns the camera 90° about the Y
                    // axis.
                    w.Root.GetChildByName("Camera").WorldRotation = new Quaternion(0, 0.70710677f, 0, 0.70710677f);
                    return w.TotalFrames;
                });
                // A few frames give the sprite component time to update the flare's rotation.
                Until(() => OnAppThread(app, w => w.TotalFrames > frames + 2));
                var (flare, camera) = OnAppThread(app, w => (w.Root.GetChildByName("Flare").WorldRotation, w.Root.GetChildByName("Camera").WorldRotation));
                // Two unit quaternions describe the same rotation when the absolute value of their
                // dot product is 1, whatever their sign. Above 0.9999 means the flare is turned
                // the same way as the camera.
                Assert.True(System.Math.Abs(flare.X * camera.X + flare.Y * camera.Y + flare.Z * camera.Z + flare.W * camera.W) > 0.9999f, flare + " " + camera);
            }
            finally
            {
                Stop(app);
            }
        }
    }
}

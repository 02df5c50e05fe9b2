/*
 * Starts the engine once for the whole class, using a temporary folder of translation tables, a
 * remap file and a stored language choice, then runs each test's checks on the application thread
 * through Run. The tests cover the language picked at startup and how SetLanguage changes it,
 * table lookup with placeholders, remapping and English fallback, number and date formats per
 * language, markup for direction, alignment and fonts, and French and Thai spacing rules. The
 * fixture is shared, so the German language set by the first test stays in place for the others,
 * which pass their language explicitly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Ixtarex.Engine;
using Xunit;

namespace Ixtarex.Tests.Engine
{
    // The engine started once, as the Android host starts it, on a level whose level components
    // hold the local storage and localization; the stored language is Traditional Chinese.
    public class LocalizedEngine : IDisposable
    {
        /// <summary>
        /// Each fixture gets its own folder. The trailing slash is needed because Write joins
        /// Tables and the file name directly, and the level hands this same string to the formatter
        /// as TablesLocation.
        /// </summary>
        public readonly string Tables = Path.Combine(Path.GetTempPath(), "loc-" + Guid.NewGuid().ToString("N")) + "/";
        public readonly GameApplication App;
        /// <summary>
        /// Written before the engine starts and deleted again in Dispose.
        /// </summary>
        readonly string storage;

        public LocalizedEngine()
        {
            Directory.CreateDirectory(Tables);
            // The Open and Tail entries hold unclosed braces, Got nests Menu.Items inside a
            // numbered placeholder, and Met places argument 1 first.
            Write("en_Menu.json", "[{'Id':'Hello','Text':'Hello {name}!'},{'Id':'Bye','Text':'Bye'},{'Id':'Items','Text':'{0} items'},{'Id':'Got','Text':'Got {0:Menu.Items}'},{'Id':'Open','Text':'Hi {name'},{'Id':'Tail','Text':'Open {'},{'Id':'Met','Text':'{1:name:who} met {0}'}]");
            // The German table has no Bye, so that lookup falls back to English. The pipe in Got
            // comes out as U+0011 in the lookup test.
            Write("Menu_de.json", "[{'Id':'Hello','Text':'Hallo {name}!'},{'Id':'Items','Text':'{0} Dinge'},{'Id':'Got','Text':'{0:Menu.Items}|erhalten'}]");
            Write("fr_Menu.json", "[{'Id':'Price','Text':'Prix : 5 $ - 3 + 2 (x) & y ?'}]");
            // The spaces before the full-width punctuation are removed on lookup, giving 你好！再見，.
            Write("zt_Menu.json", "[{'Id':'Hello','Text':'你好 ！再見 ，'}]");
            Write("th_Menu.json", "[{'Id':'Hello','Text':'สวัสดี{0:name:who}'},{'Id':'Often','Text':'บ่อย ๆ'}]");
            Write("ar_Menu.json", "[{'Id':'Hello','Text':'مرحبا'}]");
            // Menu.Old resolves to Menu.Bye, in every language.
            Write("remap.json", "[{'From':'Menu.Old','To':'Menu.Bye'}]");
            // The separator ':' splits placeholders such as {0:Menu.Items} and {1:name:who}.
            var level = Write("Loc.level", @"{
                '$type': 'Ixtarex.Engine.GameObject',
                'Level Components': {
                    '$type': 'Ixtarex.Engine.GameObject',
                    'LocalStorageComponent': { '$type': 'Ixtarex.Engine.LocalStorageComponent' },
                    'LocalizationFormatterComponent': { '$type': 'Ixtarex.Engine.LocalizationFormatterComponent', 'TablesLocation': '" + Tables + @"',
                        'RemapFileName': 'remap.json', 'NumberedStringSeparator': ':', 'SupportedLanguages': ['en', 'de', 'fr', 'zt', 'th', 'ar'] },
                    'LocalizationComponent': { '$type': 'Ixtarex.Engine.LocalizationComponent' }
                }
            }");
            // This must exist before Start so the stored "zh-Hant-TW" is read at startup. The test
            // expects it to map to ChineseTraditionalCantonese.
            storage = Path.Combine(AppContext.BaseDirectory, "..", "Save", "MyLocalStorage");
            Directory.CreateDirectory(Path.GetDirectoryName(storage));
            File.WriteAllText(storage, "{ \"language\": \"zh-Hant-TW\" }");

            App = StartTests.Start("level=" + level);
            // Waits for the level to reach Playing before any test reads its components.
            StartTests.Until(() => Run(w => w.PlayMode == PlayMode.Playing));
        }

        string Write(string name, string text)
        {
            // Single quotes become double quotes so the JSON can be written inline. Any apostrophe
            // in a text would be turned into a quote too.
            File.WriteAllText(Tables + name, text.Replace('\'', '"'));
            return Tables + name;
        }

        // Runs on the application thread, between frames.
        public T Run<T>(Func<World, T> read) => StartTests.OnAppThread(App, read);

        public void Dispose()
        {
            // The app is stopped before its storage and table files are deleted.
            StartTests.Stop(App);
            File.Delete(storage);
            Directory.Delete(Tables, true);
        }
    }

    /// <summary>
    /// Tests in this collection never run in parallel with one another, so only one engine start is
    /// active at a time.
    /// </summary>
    [Collection("engine start")]
    public class LocalizationTests : IClassFixture<LocalizedEngine>
    {
        readonly LocalizedEngine engine;

        public LocalizationTests(LocalizedEngine engine)
        {
            this.engine = engine;
        }

        [Fact]
        public void StoredLanguageIsChosenAndSetLanguageChangesItOnce()
        {
            engine.Run(world =>
            {
                var loc = world.Localization;
                Assert.Same(LanguageInfo.ChineseTraditionalCantonese, loc.Language);
                Assert.Equal("你好！再見，", loc.FormatString("Menu.Hello"));

                var changes = new List<string>();
                LocalizationComponent.LanguageChangedHandler handler = (from, to) => changes.Add(from.LanguageCode + ">" + to.LanguageCode);
                loc.LanguageChanged += handler;
                try
                {
                    // The change to German fires the handler once. Setting German again returns
                    // SameLanguage without an event, and the unsupported "xx" changes nothing,
                    // which leaves exactly one entry in changes.
                    loc.SetLanguage("de");
                    Assert.Equal(SetLanguageResult.SameLanguage, loc.SetLanguage(LanguageInfo.German));
                    loc.SetLanguage("xx");
                }
                finally
                {
                    loc.LanguageChanged -= handler;
                }
                Assert.Equal(new[] { "zt>de" }, changes);
                Assert.Same(LanguageInfo.German, loc.Language);
                // The new choice is written back to local storage under the same key the engine
                // read at startup.
                Assert.Equal("de", world.LocalStorage.Get<string>("language"));
                return 0;
            });
        }

        [Fact]
        public void TablesAreLookedUpWithTheirPlaceholdersRemapAndEnglishFallback()
        {
            engine.Run(world =>
            {
                var format = world.LocalizationFormatter;
                var german = LanguageInfo.German;
                // The German table is named after its id first, the English one after its language.
                Assert.Equal("Hallo Ana!", format.FormatString(german, "tag:Menu.Hello", null, new Dictionary<string, object> { { "name", "Ana" } }));
                Assert.Equal("Bye", format.FormatString(german, "Menu.Bye", null, new Dictionary<string, object>()));
                Assert.Equal("Bye", format.FormatString(german, "Menu.Old", null, new Dictionary<string, object>()));
                // The number gets German grouping, and the nested Menu.Items entry is formatted
                // with the same argument.
                Assert.Equal("1.234.567 Dinge\u0011erhalten", format.FormatString(german, "Menu.Got", null, 1234567));
                Assert.Equal("Got 2 items", format.FormatString(LanguageInfo.English, "Menu.Got", null, 2));
                Assert.Equal("Hi {name", format.FormatString(LanguageInfo.English, "Menu.Open", null, new Dictionary<string, object> { { "name", "Ana" } }));
                // A lone brace, last in the text or with no numbered arguments, stays as it is.
                Assert.Equal("Open {", format.FormatString(LanguageInfo.English, "Menu.Tail", null, new Dictionary<string, object>()));
                // With no argument dictionary at all, the unclosed brace still passes through.
                Assert.Equal("Hi {name", format.FormatString(LanguageInfo.English, "Menu.Open", null));
                return 0;
            });
        }

        [Fact]
        public void NumbersDatesAndMarkupFollowTheLanguage()
        {
            engine.Run(world =>
            {
                var format = world.LocalizationFormatter;
                Assert.Equal("1.234.567,5", format.FormatNumber(LanguageInfo.German, 1234567.5));
                // A numeric string is grouped in the same way as a number.
                Assert.Equal("1,234,567", format.FormatNumber(LanguageInfo.English, "1234567"));
                var date = new DateTime(2024, 3, 15);
                // The Arabic year follows the Hijri calendar. The Thai year is the Buddhist era,
                // 2024 + 543 = 2567.
                Assert.Equal("1445", format.FormatDate(LanguageInfo.ArabicModernStandard, date, "yyyy"));
                Assert.Equal("2567", format.FormatDate(LanguageInfo.Thai, date, "yyyy"));
                // The language's default parameters wrap right-to-left text in a dir span.
                Assert.Equal("<span dir='rtl'>مرحبا</span>", format.FormatString(LanguageInfo.ArabicModernStandard, "Menu.Hello", LanguageInfo.ArabicModernStandard.DefaultLocParams, new Dictionary<string, object>()));
                Assert.Equal("<span align='center'>Bye</span>", format.FormatString(LanguageInfo.English, "Menu.Bye", LocAlignment.Center, new Dictionary<string, object>()));

                var fonts = GameApplication.Instance.Settings.GetComponent<GameSettingsComponent>().FontLanguageMappings;
                // The "**" mapping supplies the font face used in the expected markup. It is
                // removed in finally because the settings belong to the whole application.
                fonts["**"] = new Dictionary<string, string> { { "Regular", "Sans" } };
                try
                {
                    // A name gets the Thai name rule (spaces around foreign words), is encoded for
                    // the text field and takes its script's font.
                    Assert.Equal("สวัสดี<font face='Sans'> Bo&amp;b </font>", format.FormatString(LanguageInfo.Thai, "Menu.Hello", null, "Bo&b"));
                    // A name placeholder formats the argument its number names, wherever it stands.
                    Assert.Equal("<font face='Sans'>Bo&amp;b</font> met you", format.FormatString(LanguageInfo.English, "Menu.Met", null, "you", "Bo&b"));
                }
                finally
                {
                    fonts.Remove("**");
                }
                return 0;
            });
        }

        [Fact]
        public void FrenchAndThaiTablesGetTheirGrammaticalRules()
        {
            engine.Run(world =>
            {
                var format = world.LocalizationFormatter;
                const string nbsp = "\u00A0";
                // The spaces before ':', '$', '-', '+' and '?' become non-breaking, while those
                // around '(' and '&' stay ordinary.
                Assert.Equal("Prix" + nbsp + ": 5" + nbsp + "$" + nbsp + "- 3" + nbsp + "+ 2 (x) & y" + nbsp + "?", format.FormatString(LanguageInfo.French, "Menu.Price", null, new Dictionary<string, object>()));
                // The space before the Thai repetition mark ๆ becomes non-breaking.
                Assert.Equal("บ่อย" + nbsp + "ๆ", format.FormatString(LanguageInfo.Thai, "Menu.Often", null, new Dictionary<string, object>()));
                return 0;
            });
        }
    }
}

using Ixtarex.Aspects;
using Ixtarex.Templates;
using Ixtarex.Util;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Ixtarex.Engine
{
    /// <summary>
    /// Configures the <see cref="MenuManager"/>.
    /// </summary>
    [Component("Game Definition/Menu Configurator")]
    [KeepInHeadlessMode(true)]
    public unsafe class MenuConfiguratorComponent : Component, IFastAccess
    {
        private static Dictionary<FastTokenKey, int> fastTokenMap;

        #region Local structures
        /// <summary>
        /// Fixed layout used to exchange font parameters as a block. The name takes a 256-byte
        /// inline buffer, so longer names cannot fit.
        /// </summary>
        private struct FontParamsMarshall
        {
            public fixed byte concreteFontName[256];
            public float height;
            public float ascent;
            public float descent;
            public float size;
            public bool disableEffects;
        }

        private static readonly string WILDCARD_STR = "*";

        /// <summary>
        /// Defines a per-language concrete font, based on the virtual font's point size
        /// </summary>
        public struct ConcreteFont
        {
            private string lang;
            private string concreteName;
            private int min;
            private int max;

            /// <summary>
            /// Hidden. Used by UI to retrieve language values
            /// </summary>
            public Dictionary<string, string> LanguagesNames_Values => LanguagesNames;

            /// <summary>
            /// Test if this font matches the specified language and size
            /// </summary>
            /// <param name="lang">Language to test</param>
            /// <param name="size">Size to test</param>
            /// <returns>True if matched (for instance, this font is in English and size desired is 24)</returns>
            public bool IsMatch(string lang, int size)
            {
                // Min is inclusive and Max exclusive. Max == 0 means any size. For example, Min 12
                // and Max 24 match 12 to 23 but not 24. Language is compared exactly, so "*"
                // matches only a font whose language is "*".
                return (lang == Language) && ((size >= Min && size < Max) || (Max == 0));
            }

            /// <summary>
            /// Updates the font
            /// </summary>
            public void Apply()
            {
                // The font cache is cleared only once the font is fully defined with min < max,
                // or with Max 0 for any size. Edits to a half-filled entry do not clear it.
                if (ConcreteName != null && lang != null && (min < max || max == 0))
                {
                    // remove any cache artifacts and force a re-engineering of the fonts
                    MenuManager.ClearFonts();
                }
            }

            /// <summary>
            /// Language the font corresponds to
            /// </summary>
            [Choice("LanguagesNames_Values")]
            public string Language
            {
                get
                {
                    return lang;
                }
                set
                {
                    // Skips Apply when the value is unchanged, so re-assigning the same value does
                    // not clear the font cache.
                    if (lang != value)
                    {
                        lang = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Minimum size where this font should be used (inclusively).
            /// </summary>
            public int Min
            {
                get
                {
                    return min;
                }
                set
                {
                    if (min != value)
                    {
                        min = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Maximum size where this font should be used (exclusively)
            /// </summary>
            public int Max
            {
                get
                {
                    return max;
                }
                set
                {
                    if (max != value)
                    {
                        max = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Hidden. Used by UI to retrieve concrete font names values
            /// </summary>
            public Dictionary<string, string> ConcreteFontNames_Values => ConcreteFontNames;

            /// <summary>
            /// Concrete font name, matching a menu resource .mtf or .dtf file
            /// </summary>
            [Choice("ConcreteFontNames_Values")]
            public string ConcreteName
            {
                get
                {
                    return concreteName;
                }
                set
                {
                    if (concreteName != value)
                    {
                        concreteName = value;
                        Apply();
                    }
                }
            }
        }

        /// <summary>
        /// Defines a virtual font, composed of 1 or more concrete fonts for each language with a specified size range
        /// </summary>
        public struct VirtualFont
        {
            /// <summary>
            /// Hidden. Used by UI to retrieve virtual font names
            /// </summary>
            [TemplateIgnore]
            public Dictionary<string, string> FontNames_Values => VirtualFontNames;

            /// <summary>
            /// Virtual font name, as used by menu widgets in the menu editor
            /// </summary>
            [Choice("FontNames_Values")]
            public string VirtualName { get; set; }

            /// <summary>
            /// Group of concrete fonts for different languages / different sizes
            /// </summary>
            public List<ConcreteFont> ConcreteFonts { get; set; }
        }

        /// <summary>
        /// Settings common to all concrete fonts with the same virtual font name
        /// </summary>
        public struct FontParam
        {
            bool m_enableEffects;
            float m_ascent;
            float m_descent;
            float m_height;
            float m_size;
            string m_name;

            /// <summary>
            /// Force propagation/reengineering of all virtual/concrete fonts and layout at changes to inner properties
            /// </summary>
            public void Apply()
            {
                // Clears fonts on any change once a Name is set. Edits made before the name is
                // chosen do not clear the cache.
                if (Name != null)
                {
                    // remove any cache artifacts and force a re-engineering of the fonts
                    MenuManager.ClearFonts();
                }
            }

            /// <summary>
            /// Hidden. Used by UI to retrieve virtual font names
            /// </summary>
            [TemplateIgnore]
            public Dictionary<string, string> VirtualFontNames_Values => VirtualFontNames;

            /// <summary>
            /// Virtual font name, as used by menu widgets in the menu editor
            /// </summary>
            [Choice("VirtualFontNames_Values")]
            public string Name
            {
                get
                {
                    return m_name;
                }
                set
                {
                    if (m_name != value)
                    {
                        m_name = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// True to remove any artwork processing on fonts to speed up performance on slower devices.
            /// </summary>
            public bool DisableEffects
            {
                get
                {
                    return m_enableEffects;
                }
                set
                {
                    // Compares and stores the m_enableEffects field, which is the value
                    // DisableEffects returns.
                    if (m_enableEffects != value)
                    {
                        m_enableEffects = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Number of pixels the largest glyph will extend above its base.
            /// </summary>
            public float Ascent
            {
                get
                {
                    return m_ascent;
                }
                set
                {
                    if (m_ascent != value)
                    {
                        m_ascent = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Point size for instance when using DynamicLabelWidget.DynamicFont.
            /// </summary>
            public float Size
            {
                get
                {
                    return m_size;
                }
                set
                {
                    if (m_size != value)
                    {
                        m_size = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// Maximum number of pixels the largest glyph will extend below its base.
            /// </summary>
            public float Descent
            {
                get
                {
                    return m_descent;
                }
                set
                {
                    if (m_descent != value)
                    {
                        m_descent = value;
                        Apply();
                    }
                }
            }

            /// <summary>
            /// The number of pixels the font will occupy in a label, used if we want the tightest possible alignment and no external padding
            /// </summary>
            public float Height
            {
                get
                {
                    return m_height;
                }
                set
                {
                    if (m_height != value)
                    {
                        m_height = value;
                        Apply();
                    }
                }
            }
        }
        #endregion

        #region Virtual fonts
        /// <summary>
        /// Gets a dictionary relating font name to display names in UI for virtual fonts
        /// </summary>
        public static Dictionary<string, string> VirtualFontNames
        {
            get
            {
                Dictionary<string, string> names = new Dictionary<string, string>();

                //virtual fonts
                {
                    // Rebuilt from MenuManager on every read. Null entries are skipped, and keying
                    // by name collapses duplicate fonts into one.
                    for (int i = 0; i < MenuManager.GetFontCount(); i++)
                    {
                        var font = MenuManager.GetFont(i);
                        if (font != null)
                        {
                            names[font] = font;
                        }
                    }
                }

                return names;
            }
        }

        /// <summary>
        /// Gets or sets the descriptions of virtual fonts
        /// </summary>
        /// <value>The virtual fonts.</value>
        public List<VirtualFont> VirtualFonts
        {
            get; private set;
        }
        #endregion

        #region Concrete fonts
        /// <summary>
        /// Gets a dictionary relating font name to display names in UI for concrete fonts
        /// </summary>
        public static Dictionary<string, string> ConcreteFontNames
        {
            get
            {
                Dictionary<string, string> names = new Dictionary<string, string>();

                //concrete fonts
                {
                    // NOTE: we CAN use TalrolinStream here because fonts are not compressed
                    {
                        // Enumerates on every read. Matches any extension ending in "tf", which
                        // includes .mtf and .dtf.
                        foreach (string file in TalrolinStream.EnumerateFiles("Menus", "*.*tf"))//NOTE: Ths should always refer to the Menu directory.
                        {
                            string font = System.IO.Path.GetFileNameWithoutExtension(file);
                            // Files sharing a base name, for example "Title.mtf" and
                            // "Title.dtf", yield a single entry.
                            names[font] = font;
                        }
                    }
                }

                return names;
            }
        }

        /// <summary>
        /// Gets or sets the descriptions of concrete fonts
        /// </summary>
        /// <value>The font parameters.</value>
        public List<FontParam> FontParams
        {
            get; private set;
        }
        #endregion

        #region Languages
        /// <summary>
        /// Gets a dictionary relating language to names in UI for concrete fonts
        /// </summary>
        public static Dictionary<string, string> LanguagesNames
        {
            get
            {
                Dictionary<string, string> names = new Dictionary<string, string>();

                //languages
                {
                    // Rebuilt on every read. Add throws if two languages report the same code.
                    for (int i = 0; i < LanguageInfo.Languages.Count; i++)
                    {
                        var lang = LanguageInfo.Languages[i].LanguageCode;
                        names.Add(lang, lang);
                    }
                    //wildcard
                    {
                        // The "*" entry is added after the real languages. A language whose code
                        // is "*" would make this Add throw.
                        names.Add(WILDCARD_STR, WILDCARD_STR);
                    }
                }

                return names;
            }
        }
        #endregion

        /// <summary>
        /// Fills nativeStruct (a FontParamsMarshall) for the virtual font name at the given size:
        /// the concrete font of the game's language, the main world's (or of "*"), whose size range
        /// holds size, and the settings of the FontParam with that name. Returns 1 when a concrete
        /// font was found, else 0 with nativeStruct untouched.
        /// </summary>
        public int GetFontParams(string name, int size, System.IntPtr nativeStruct)
        {
            string lang = GameApplication.Instance.World?.Localization?.Language?.LanguageCode ?? LanguageInfo.DefaultLanguage.LanguageCode;
            string concrete = null;
            foreach (var virtualFont in VirtualFonts)
            {
                if (virtualFont.VirtualName != name || virtualFont.ConcreteFonts == null)
                    continue;
                foreach (var font in virtualFont.ConcreteFonts)
                {
                    if (font.IsMatch(lang, size))
                    {
                        concrete = font.ConcreteName;
                        break;
                    }
                    if (concrete == null && font.IsMatch(WILDCARD_STR, size))
                        concrete = font.ConcreteName;
                }
            }
            if (concrete == null)
                return 0;

            FontParamsMarshall* result = (FontParamsMarshall*)nativeStruct;
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(concrete);
            int length = System.Math.Min(bytes.Length, 255);
            for (int i = 0; i < length; i++)
                result->concreteFontName[i] = bytes[i];
            result->concreteFontName[length] = 0;
            foreach (var param in FontParams)
            {
                if (param.Name == name)
                {
                    result->height = param.Height;
                    result->ascent = param.Ascent;
                    result->descent = param.Descent;
                    result->size = param.Size;
                    result->disableEffects = param.DisableEffects;
                }
            }
            return 1;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MenuConfiguratorComponent"/> class.
        /// </summary>
        public MenuConfiguratorComponent()
        {
            // Both lists start non-null, and their setters are private outside fast access.
            FontParams = new List<FontParam>();
            VirtualFonts = new List<VirtualFont>();
        }

        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
                base.SetFastValue(token, level - 1, value);
            else switch (token)
                {
                    default: throw new FastAccessException(token);
                    // Fast access can replace either list with any value of the right type,
                    // including null.
                    case ((int)__Tok.M0_TO.VirtualFonts): this.VirtualFonts = (List<VirtualFont>)value; break;
                    case ((int)__Tok.M0_TO.FontParams): this.FontParams = (List<FontParam>)value; break;
                }
        }
        object IFastAccess.GetFastValue(int token, int level)
        {
            return level != 0 ? base.GetFastValue(token, level - 1) : (object)(token switch
            {
                ((int)__Tok.M0_TO.VirtualFonts) => VirtualFonts,
                ((int)__Tok.M0_TO.FontParams) => FontParams,
                _ => throw new FastAccessException(token),
            });
        }

        /// <summary>
        /// Locks on the type so the two-entry map is built once. Misses go to the base with
        /// level+1, and hits pack level into bits 24 and up.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static new int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokenMap == null)
            {
                Dictionary<FastTokenKey, int> mp0 = new Dictionary<FastTokenKey, int>(2);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MenuConfiguratorComponent", "VirtualFonts")] = ((int)__Tok.M0_TO.VirtualFonts);
                mp0[new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.MenuConfiguratorComponent", "FontParams")] = ((int)__Tok.M0_TO.FontParams);

                fastTokenMap = mp0;
            }

            if (!fastTokenMap.TryGetValue(fastTokenKey, out var fastToken))
                fastToken = GetFastToken2(fastTokenKey, level + 1);
            else
                fastToken |= (level << 24);
            return fastToken;
        }
    
        /// <summary>
        /// The tokens of this class's own fast-access members, in the order its map lists them.
        /// </summary>
        static class __Tok
        {
            internal enum M0_TO
            {
                VirtualFonts = 1,
                FontParams = 2
            }
        }
}
}

/*
 * Turns localization ids into display text. String tables are read from TablesLocation as JSON
 * arrays of Id/Text objects, cached per language in mTables, and looked up by a LocId's table and
 * string parts after an optional one-step remap loaded in OnCreate. The FormatString overloads
 * resolve the text, fall back to the default language when another language yields blank text or
 * the id itself, and fill '{...}' placeholders from a dictionary or positional arguments. They
 * then wrap the result in font, direction and alignment markup. remapDictionary is only created by
 * ReloadRemap, so OnCreate must run before any FormatString call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Ixtarex.Aspects;
using Ixtarex.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Ixtarex.Engine {
    public partial class LocalizationFormatterComponent : Component, IFastAccess {
    /// <summary>
    /// Raised at the end of each LoadTable(lang, tableId, token) call that returns a table, both
    /// for a new table and for a reloaded one. It is raised outside the lock.
    /// </summary>
    public event StringTableChangedHandler StringTableChanged;

    public const string LocalizationLogCategory = "Localization";
    public const string LocFileExtension = ".json";
    /// <summary>
    /// Loaded table text has each '|' replaced by this character in ReplaceAutoLineFeed.
    /// </summary>
    public const char AutoLineFeed = (char)0x11;

    #region Member Variables

    /// <summary>
    /// Holds the loaded tables for each language. Tables are found by a linear scan on TableId, and
    /// every read or write locks this dictionary instance. SetFastValue can swap the instance.
    /// </summary>
    private Dictionary<LanguageInfo, List<StringTable>> mTables = new Dictionary<LanguageInfo, List<StringTable>>();

    /// <summary>
    /// Holds each LocId that CheckStringValidity found invalid, added at most once. The shown code
    /// only writes to it.
    /// </summary>
    private HashSet<LocId> mInvalidLocIds = new HashSet<LocId>();

    /// <summary>
    /// Maps a From id to a To id. It stays null until ReloadRemap runs.
    /// </summary>
    private Dictionary<LocId, LocId> remapDictionary;

    /// <summary>
    /// Each row is a pair; HtmlEncodeForGameswf replaces column 1 with column 0, one row at a time
    /// in row order, so '&' is encoded first.
    /// </summary>
    private string[,] gameswfHtmlCodes = { { "&amp;", "&" }, { "&lt;", "<" }, { "&gt;", ">" }, { "&quot;", "\"" }, { "&apos;", "'" } };

    public static DateTime Epoch = new DateTime(1970, 1, 1);

    #endregion

    #region Properties

    /// <summary>
    /// Must not have trailing path.
    /// </summary>
    [Folder]
    public string TablesLocation { get; set; }

    /// <summary>
    /// IsLanguageSupported compares these codes with LanguageInfo.LanguageCode.
    /// </summary>
    public List<string> SupportedLanguages { get; set; }

    /// <summary>
    /// Appended to TablesLocation with nothing in between to form the remap file path.
    /// </summary>
    public string RemapFileName { get; set; }

    /// <summary>
    /// A marker inside a placeholder. The key or LocId is read from the character right after the
    /// marker's start. For example, with ':' the placeholder '{0:X}' yields 'X'.
    /// </summary>
    public string NumberedStringSeparator { get; set; }

    #endregion

    #region life cycle

    /// <summary>
    /// The remap must load here, because RemapLocId reads remapDictionary without a null check.
    /// </summary>
    protected override void OnCreate()
    {
        base.OnCreate();
        ReloadRemap();
        LoadFonts();
    }
    #endregion

    #region API

    /// <summary>
    /// Returns true only when the language is flagged Supported and its code is listed in
    /// SupportedLanguages. A null lang gives false.
    /// </summary>
    public virtual bool IsLanguageSupported(LanguageInfo lang) {
        return (lang?.Supported ?? false) && SupportedLanguages.Any(x => x == lang?.LanguageCode);
    }

    /// <summary>
    /// Hook for subclasses. The dictionary overload of FormatString checks this before the caller's
    /// dictionary, so a global value wins over a caller value with the same key. The base class
    /// supplies nothing.
    /// </summary>
    protected virtual bool TryGetGlobalParam(string namedParam, out object namedParamValue) {
        namedParamValue = null;
        return false;
    }

    /// <summary>
    /// Applies font to string for a specific language.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="lang"></param>
    /// <returns></returns>
    public string ApplyFontFromLanguage(string str, LanguageInfo lang) {
        // If no font is mapped for the language, font is null and string.Format writes it as
        // empty, so the string is still wrapped with face=''.
        string font = FindFont(lang);
        return ApplyFontToString(str, font);
    }

    /// <summary>
    /// Applies font for each character in the string. Can be very slow for large strings.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="defaultLanguage"></param>
    /// <returns></returns>
    public string ApplyFontAsLengthEncode(string str, LanguageInfo defaultLanguage = null, Func<string, LanguageInfo, LanguageInfo> findBestLanguage = null) {
        // A null, empty or whitespace-only string is returned unchanged.
        if (string.IsNullOrWhiteSpace(str)) {
            return str;
        }

        // Holds one language per character. A slot left null means the character is copied without
        // a font.
        var langs = new LanguageInfo[str.Length];

        for (var i = 0; i < str.Length; ++i) {
            // Jumps i to the closing '>', so every character of a tag keeps a null slot; the
            // loop's ++i then moves past the '>'. With no closing '>', i is restored, and only the
            // '<' keeps a null slot.
            if (str[i] == '<') {
                var before = i;
                i = str.IndexOf('>', i);

                if (i == -1) {
                    i = before;
                }
            }
            else if (str[i] < 160) {
                langs[i] = LanguageInfo.Any;
            }
            else {
                if (findBestLanguage != null) {
                    langs[i] = findBestLanguage.Invoke($"{str[i]}", defaultLanguage);
                }
                else {
                    langs[i] = FindStringIdealLanguage($"{str[i]}", defaultLanguage);
                }
            }
        }

        // Each chunk is a language and a run length. The loop below cuts str by these lengths in
        // order, so they have to add up to str.Length. A chunk whose language is null is appended
        // without a font tag.
        IEnumerable<Tuple<LanguageInfo, int>> encoded = langs.RunLengthEncode(LanguageInfo.Any);

        StringBuilder final = new StringBuilder(512);
        int i2 = 0;

        foreach (Tuple<LanguageInfo, int> encodedChunk in encoded) {
            string literal = str.Substring(i2, encodedChunk.Item2);

            if (encodedChunk.Item1 != null) {
                literal = ApplyFontFromLanguage(literal, encodedChunk.Item1);
            }

            i2 += encodedChunk.Item2;

            final.Append(literal);
        }

        return final.ToString();
    }

    /// <summary>
    /// Applies the font from the 'ideal language' - a language that its UniRanges match most of the string's chars.
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    public string ApplyIdealFont(string str) {
        FindStringIdealLanguage(str);

        // FindFont(string) works out the ideal language itself. If no font is mapped, the string
        // is returned unwrapped.
        string font = FindFont(str);

        if (string.IsNullOrEmpty(font)) {
            return str;
        }

        return ApplyFontToString(str, font);
    }

    /// <summary>
    /// Applies a virtual font if the font can not be resolved apply ideal font.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="virutalFont"></param>
    /// <returns></returns>
    public string ApplyVirtualFont(string str, string virutalFont) {
        // A null or empty virtual font name falls back to ApplyIdealFont.
        if (string.IsNullOrEmpty(virutalFont)) {
            return ApplyIdealFont(str);
        }

        // Looks up the named virtual font in the map of the string's ideal language. If there is
        // no map or no such name, the string is returned without a font tag.
        string font = FindFont(str, virutalFont);

        if (string.IsNullOrEmpty(font)) {
            return str;
        }

        return ApplyFontToString(str, font);
    }
    /// <summary>
    /// Applies the font to currency string.
    /// </summary>
    /// <param name="str"></param>
    /// <param name="defaultLanguage"></param>
    /// <returns></returns>
    public string ApplyFontToCurrency(string str, LanguageInfo defaultLanguage = null) {
        // Each character's language comes from CurrencyLanguageMap instead of the languages'
        // Unicode ranges.
        return ApplyFontAsLengthEncode(str, defaultLanguage, FindCurrencyIdealLanguage);
    }

    /// <summary>
    /// Surrounds given string with the font size tag.
    /// </summary>
    /// <param name="str">the string to be formatted</param>
    /// <param name="size">the font size to be set</param>
    /// <returns></returns>
    public string ApplyFontSize(string str, int size) {
        return ApplyFontSizeToString(str, size);
    }

    /// <summary>
    /// Surrounds given string with the direction tag.
    /// </summary>
    /// <param name="str">the string to be formatted</param>
    /// <param name="direction">direction to be set</param>
    /// <returns></returns>
    public string ApplyFontDirection(string str, LocDirection direction) {
        return ApplyDirectionToString(str, direction);
    }

    /// <summary>
    /// Surrounds given string with the the align tag.
    /// </summary>
    /// <param name="str">the string to be formatted</param>
    /// <param name="alignment">alignment to be set</param>
    /// <returns></returns>
    public string ApplyFontAlignment(string str, LocAlignment alignment) {
        return ApplyAlignmentToString(str, alignment);
    }

    /// <summary>
    /// The language comes from FindStringIdealLanguage, so the first character that falls in any
    /// language's range decides it. The result is null when settings are missing, the language has
    /// no map, or the named virtual font is absent. With no name given, the first entry the map
    /// enumerates is used.
    /// </summary>
    private string FindFont(string str, string virtualFont = null) {
        LanguageInfo lang = FindStringIdealLanguage(str);
        string font = null;

        GameSettingsComponent settingsComponent = GameApplication.Instance.Settings.GetComponent<GameSettingsComponent>();

        if (settingsComponent != null && settingsComponent.FontLanguageMappings.TryGetValue(lang.LanguageCode, out Dictionary<string, string> virtualFontMap)) {
            if (!string.IsNullOrEmpty(virtualFont)) {
                virtualFontMap.TryGetValue(virtualFont, out font);
            }
            else {
                font = virtualFontMap.FirstOrDefault().Value;
            }
        }

        return font;
    }

    /// <summary>
    /// Throws on a null lang. Otherwise it returns the first virtual font mapped for the language,
    /// or null.
    /// </summary>
    private string FindFont(LanguageInfo lang) {
        if (lang == null) {
            throw new ArgumentNullException(nameof(lang));
        }

        string font = null;
        GameSettingsComponent settingsComponent = GameApplication.Instance.Settings.GetComponent<GameSettingsComponent>();

        if (settingsComponent != null && settingsComponent.FontLanguageMappings.TryGetValue(lang.LanguageCode, out Dictionary<string, string> virtualFontMap)) {
            font = virtualFontMap.FirstOrDefault().Value;
        }

        return font;
    }


    /// <summary>
    /// Finds the entry whose key equals lang and returns a new list of the ids of its tables.
    /// Tables with an empty TableId are skipped. An unknown language gives an empty list.
    /// </summary>
    public List<string> GetLoadTableNames(LanguageInfo lang) {
        lock (mTables) {
            return mTables.FirstOrDefault(x => x.Key == lang)
                .Value?
                    .Where(x => !string.IsNullOrEmpty(x.TableId))
                        .Select(x => x.TableId)
                            .ToList() ?? new List<string>();
        }
    }

    /// <summary>
    /// Tables with an empty TableId are not counted.
    /// </summary>
    public int GetLoadedTableCount(LanguageInfo lang) {
        return GetLoadTableNames(lang).Count;
    }

    /// <summary>
    /// Does a single lookup with no chaining. With A→B and B→C, A maps to B.
    /// </summary>
    protected LocId RemapLocId(LocId locId) {
        if (remapDictionary.ContainsKey(locId)) {
            return remapDictionary[locId];
        }

        return locId;
    }

    /// <summary>
    /// Rebuilds the remap from scratch. A missing file leaves it empty. A duplicate From value
    /// makes Add throw; the catch logs it, and the entries after it are not added.
    /// </summary>
    private void ReloadRemap() {
        try {
            remapDictionary = new Dictionary<LocId, LocId>();
            JToken remappingJson = FileUtils.LoadJsonFromFile(TablesLocation + RemapFileName);

            if (remappingJson == null) {
                return;
            }

            // Expects a sequence of objects with From and To. An entry missing either one is
            // skipped.
            foreach (JToken remapping in remappingJson) {
                JToken from = remapping["From"];
                JToken to = remapping["To"];

                if (from != null && to != null) {
                    remapDictionary.Add((string)from, (string)to);
                }
            }
        }
        catch (Exception e) {
            LogGeneric(e);
        }
    }

    /// <summary>
    /// Drops every cached table, so the next GetTable or ResolveStringId reads the files again.
    /// </summary>
    public void ClearCache() {
        lock (mTables) {
            mTables.Clear();
        }
    }

    /// <summary>
    /// Checks the cache first and loads from disk on a miss; LoadTable adds the loaded table to the
    /// cache. Returns null when neither source has the table.
    /// </summary>
    public StringTable GetTable(LanguageInfo lang, string tableId) {
        if (lang == null) {
            throw new ArgumentNullException(nameof(lang));
        }

        StringTable stringTable = null;

        lock (mTables) {
            stringTable = mTables.FirstOrDefault(x => x.Key == lang).Value?.FirstOrDefault(x => x.TableId == tableId);
        }

        if (stringTable == null) {
            stringTable = LoadTable(lang, tableId);
        }

        return stringTable;
    }

    /// <summary>
    /// Tries the language-prefixed file first, then the suffixed one. For example, with
    /// TablesLocation 'Loc/', code 'en' and table 'Menu', it tries 'Loc/en_Menu.json' and then
    /// 'Loc/Menu_en.json'. Returns null when neither yields JSON.
    /// </summary>
    public StringTable LoadTable(LanguageInfo lang, string tableId) {
        if (lang == null) {
            throw new ArgumentNullException(nameof(lang));
        }

        JToken tableJson = null;

        string languagePrefixedPath = GetFilename(lang, TablesLocation, tableId, true);
        string languageSuffixedPath = GetFilename(lang, TablesLocation, tableId, false);

        if (tableJson == null) {
            tableJson = FileUtils.LoadJsonFromFile(languagePrefixedPath);
        }

        if (tableJson == null) {
            tableJson = FileUtils.LoadJsonFromFile(languageSuffixedPath);
        }

        if (tableJson == null) {
            return null;
        }

        return LoadTable(lang, tableId, tableJson);
    }

    /// <summary>
    /// Any token other than a JArray gives null. Each element must be an object with Id and Text
    /// properties, or the cast or property access throws. If a table with this id is already
    /// cached, the same object is refilled in place, so code that holds it sees the new strings.
    /// </summary>
    public StringTable LoadTable(LanguageInfo lang, string tableId, JToken token) {
        if (lang == null) {
            throw new ArgumentNullException(nameof(lang));
        }

        if (!(token is JArray)) {
            return null;
        }

        JArray stringsList = token as JArray;

        bool tableExisted = true;
        StringTable table = null;

        lock (mTables) {
            table = mTables.FirstOrDefault(x => x.Key == lang).Value?.FirstOrDefault(x => x.TableId == tableId);
        }

        // Table doesn't exist yet
        if (table == null) {
            tableExisted = false;
            table = new StringTable();
        }

        // The map is cleared and filled under the lock because ResolveStringId reads StringMap
        // under the same lock.
        lock (mTables) {
            table.TableId = tableId;
            table.StringMap.Clear();

            foreach (JToken item in stringsList) {
                string id = ((JObject)item).Property("Id").Value.ToString();
                string text = ((JObject)item).Property("Text").Value.ToString();
                text = ReplaceAutoLineFeed(lang, text);

                // For duplicate Ids, the first text wins.
                if (!table.StringMap.ContainsKey(id)) {
                    table.StringMap.Add(id, text);
                }
            }
        }

        // Adding table info into the list
        if (!tableExisted) {
            // Only a newly created table is added to the language's list. A reloaded one is
            // already in it.
            lock (mTables) {
                if (!mTables.ContainsKey(lang)) {
                    mTables.Add(lang, new List<StringTable>());
                }

                mTables[lang].Add(table);
            }
        }

        StringTableChanged?.Invoke(lang, table);

        return table;
    }

    public bool IsTableLoaded(LanguageInfo lang, string tableId) {
        lock (mTables) {
            return mTables.FirstOrDefault(x => x.Key == lang).Value?.Any(x => x.TableId == tableId) ?? false;
        }
    }

    /// <summary>
    /// Without a language there is no lookup, and the LocId is returned as its string form.
    /// </summary>
    public string FormatString(LanguageInfo lang, LocId locId, LocParams locParams, Dictionary<string, object> formatParamsDictionary) {
        if (lang == null) {
            return locId;
        }

        return FormatString(lang, locId, locParams, true, formatParamsDictionary);
    }

    public string FormatString(LanguageInfo lang, LocId locId, LocParams locParams, params object[] formatParams) {
        if (lang == null) {
            return locId;
        }

        return FormatString(lang, locId, locParams, true, formatParams);
    }

    /// <summary>
    /// Runs in this order: validity check, remap, argument pre-formatting, lookup, default-language
    /// fallback, placeholder filling, and finally the loc params.
    /// </summary>
    protected string FormatString(LanguageInfo lang, LocId locId, LocParams locParams, bool mustFormatParams, Dictionary<string, object> formatParamsDictionary) {
        locParams = locParams ?? new LocParams();

        // An invalid id with no arguments gets only the loc params. An invalid id with arguments
        // carries on, and its own text serves as the template.
        if (!CheckStringValidity(locId, formatParamsDictionary != null && formatParamsDictionary.Any())) {
            return ApplyLocParams(lang, locId, locId, locParams);
        }

        locId = RemapLocId(locId);

        if (formatParamsDictionary == null) {
            formatParamsDictionary = new Dictionary<string, object>();
        }

        // Only top-level calls pass true. Nested calls pass false so that arguments already
        // formatted are not formatted again.
        if (mustFormatParams) {
            FormatArguments(lang, locId, formatParamsDictionary);
        }

        string formatted = locId;

        if (locId.Valid) {
            formatted = ResolveStringId(lang, locId);

            // ResolveStringId returns the id's full text when a string is missing, so comparing
            // the result with locId detects a miss. The retry uses the default language's
            // LocParams in place of the caller's.
            if (lang != LanguageInfo.DefaultLanguage) {
                if (String.IsNullOrWhiteSpace(formatted) || (LocId)formatted == locId) {
                    return FormatString(LanguageInfo.DefaultLanguage, locId, LanguageInfo.DefaultLanguage.DefaultLocParams, false, formatParamsDictionary);
                }
            }
        }

        var index = formatted.IndexOf('{');

        while (index >= 0) {
            // Both searches start two characters after '{', so a key always has at least one
            // character.
            int iEndOfObj = formatted.IndexOf(NumberedStringSeparator, Math.Min(index + 2, formatted.Length));
            int iEndOfPar = formatted.IndexOf('}', Math.Min(index + 2, formatted.Length));
            string keyString = null;

            // An unclosed placeholder ends the search; the text stays as it is.
            if (iEndOfPar < 0) {
                break;
            }

            // If the marker comes before the closing '}', only the text after it is the key.
            // Otherwise the whole inside of the braces is the key.
            if (iEndOfObj >= 0 && iEndOfPar > iEndOfObj) {
                keyString = formatted.Substring(iEndOfObj + 1, iEndOfPar - iEndOfObj - 1);
            }
            else {
                keyString = formatted.Substring(index + 1, iEndOfPar - index - 1);
            }

            // This check was added to avoid infinite loop in case the string is badly formatted
            // i.e."...an object {} named...". This will keep looping infinitely
            if (string.IsNullOrEmpty(keyString)) {
                break;
            }

            LocId formatKey = keyString;

            // A key that is itself a valid LocId is first resolved, and the resolved text becomes
            // the lookup key.
            if (formatKey.Valid) {
                keyString = FormatString(lang, formatKey, null, false, formatParamsDictionary);
            }

            object tempValue = null;
            string formattedValue = null;

            if (TryGetGlobalParam(keyString, out tempValue) || formatParamsDictionary.TryGetValue(keyString, out tempValue)) {
                formattedValue = ((tempValue != null) ? tempValue.ToString() : null) ?? "";

                // For a name key, the value gets the language's name grammar, HTML escaping and
                // per-character fonts.
                if (formatKey.IsName) {
                    formattedValue = FormatName(lang, lang.ApplyNameGrammaticalRules(formattedValue));
                }
            }

            // For example, if 'user' is not a valid LocId, "Hi {user}!" with user→"Ann" becomes
            // "Hi Ann!". index then moves past "Ann" so inserted text is not scanned again. An
            // unmatched placeholder stays as it is, and scanning resumes at its '}'.
            if (!string.IsNullOrEmpty(formattedValue)) {
                formatted = formatted.Remove(index, iEndOfPar - index + 1).Insert(index, formattedValue);
                index += formattedValue.Length;
            }
            else {
                index = iEndOfPar;
            }

            index = formatted.IndexOf('{', index);
        }

        formatted = ApplyLocParams(lang, locId, formatted, locParams);

        return formatted;
    }

    /// <summary>
    /// Positional form. Placeholders of the form '{n&lt;marker&gt;LocId}' are reduced to '{n}' and
    /// their values stored in formatParams. Everything is then passed to string.Format, which also
    /// edits the caller's array.
    /// </summary>
    protected string FormatString(LanguageInfo lang, LocId locId, LocParams locParams, bool mustFormatParams, params object[] formatParams) {
        string formatted = locId;

        formatParams = formatParams ?? new object[0];
        locParams = locParams ?? new LocParams();

        // The same rule as the dictionary overload applies: an invalid id without arguments gets
        // only the loc params.
        if (!CheckStringValidity(locId, formatParams != null ? formatParams.Any() : false)) {
            formatted = ApplyLocParams(lang, locId, formatted, locParams);
            return formatted;
        }

        locId = RemapLocId(locId);

        if (mustFormatParams) {
            FormatArguments(lang, locId, formatParams);
        }

        string result = locId;

        if (locId.Valid) {
            result = ResolveStringId(lang, locId);

            if (lang != LanguageInfo.DefaultLanguage) {
                if (string.IsNullOrWhiteSpace(result) || (LocId)result == locId) {
                    return FormatString(LanguageInfo.DefaultLanguage, locId, LanguageInfo.DefaultLanguage.DefaultLocParams, false, formatParams);
                }
            }
        }

        int parsed = 0;
        // parsed marks where the next search for '{' begins after a separator placeholder has been
        // shortened.
        int opened = result.IndexOf('{', parsed);
        // Counts placeholders seen. A LocId placeholder at count i is paired with formatParams[i];
        // a name placeholder with the argument its number names, else with formatParams[i].
        int i = 0;

        while (opened >= 0) {
            int closed = result.IndexOf('}', opened + 1);

            if (closed < 0) {
                break;
            }

            int scened = result.IndexOf(NumberedStringSeparator, opened + 1);

            // Cover cases such as
            // 'aaa {bbb} ccc {ddd}NumberedStringSeparatorcccc}ccccc'
            if (scened > closed) {
                scened = -1;
            }

            if (scened >= 0) {
                // The resolved LocId text goes into slot i, which counts all placeholders seen so
                // far, not the number written before the marker.
                LocId locArgId = (LocId)result.Substring(scened + 1, closed - scened - 1);

                if (locArgId.Valid && i < formatParams.Length) {
                    formatParams[i] = FormatString(lang, locArgId, null, false, formatParams);
                }

                int argIndex;

                // If the part before the marker is not an integer, the placeholder count i serves
                // as the argument index.
                if (!int.TryParse(result.Substring(opened + 1, scened - opened - 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out argIndex)) {
                    argIndex = i;
                }

                if (locArgId.IsName && argIndex >= 0 && argIndex < formatParams.Length) {
                    formatParams[argIndex] = FormatName(lang, lang.ApplyNameGrammaticalRules(formatParams[argIndex]?.ToString()));
                }

                // Removes from the marker up to, but not including, '}'. For example, '{0:X}'
                // becomes '{0}' for string.Format.
                result = result.Remove(scened, closed - scened);

                parsed = scened;
                opened = result.IndexOf('{', parsed);
            }
            else {
                // A plain placeholder is replaced only by a global parameter. Otherwise it is
                // left, for example '{0}', for string.Format to fill.
                string key = result.Substring(opened + 1, closed - opened - 1);

                object tempValue = null;
                string formattedValue = null;

                if (TryGetGlobalParam(key, out tempValue)) {
                    formattedValue = ((tempValue != null) ? tempValue.ToString() : null) ?? "";
                }

                if (!string.IsNullOrEmpty(formattedValue)) {
                    result = result.Remove(opened, closed - opened + 1).Insert(opened, formattedValue);
                    opened += formattedValue.Length;
                }
                else {
                    opened = closed;
                }

                opened = result.IndexOf('{', opened);
            }

            ++i;
        }

        formatted = result;

        if (formatParams.Length != 0) {
            // With no arguments, braces are left literal. With arguments, any leftover placeholder
            // that is not a valid index into formatParams makes string.Format throw
            // FormatException.
            formatted = string.Format(result, formatParams);
        }

        formatted = ApplyLocParams(lang, locId, formatted, locParams);

        return formatted;
    }

    /// <summary>
    /// First pass: only int and float values are turned into number strings. Second pass: null
    /// becomes "", and any value whose text is a valid LocId is resolved with the same dictionary.
    /// ToList takes a snapshot so the dictionary can be written during each loop.
    /// </summary>
    protected Dictionary<string, object> FormatArguments(LanguageInfo lang, LocId locId, Dictionary<string, object> formatParamsDictionary) {
        foreach (KeyValuePair<string, object> pair in formatParamsDictionary.ToList()) {
            if (pair.Value is int) {
                formatParamsDictionary[pair.Key] = FormatNumber(lang, (int)pair.Value);
            }
            else if (pair.Value is float) {
                formatParamsDictionary[pair.Key] = FormatNumber(lang, (float)pair.Value);
            }
        }

        foreach (KeyValuePair<string, object> pair in formatParamsDictionary.ToList()) {
            if (pair.Value == null) {
                formatParamsDictionary[pair.Key] = "";
            }
            else {
                LocId formatInnerKey = pair.Value.ToString();

                if (formatInnerKey.Valid) {
                    formatParamsDictionary[pair.Key] = FormatString(lang, formatInnerKey, null, false, formatParamsDictionary);
                }
            }
        }

        return formatParamsDictionary;
    }

    /// <summary>
    /// Works like the dictionary form, but in place. The returned array is the same instance that
    /// was passed in.
    /// </summary>
    protected object[] FormatArguments(LanguageInfo lang, LocId locId, object[] formatParams) {
        for (int i = 0; i < formatParams.Length; ++i) {
            if (formatParams[i] is int) {
                formatParams[i] = FormatNumber(lang, (int)formatParams[i]);
            }
            else if (formatParams[i] is float) {
                formatParams[i] = FormatNumber(lang, (float)formatParams[i]);
            }
        }

        for (int i = 0; i < formatParams.Length; ++i) {
            if (formatParams[i] == null) {
                formatParams[i] = "";
            }
            else {
                LocId locParamId = formatParams[i].ToString();

                if (locParamId.Valid) {
                    formatParams[i] = FormatString(lang, locParamId, null, false, formatParams);
                }
            }
        }

        return formatParams;
    }

    /// <summary>
    /// String tables are very heavy on RAM. Call this to clean all tables that we're not currently using.
    /// </summary>
    /// <param name="currentlyUsedLanguage"></param>
    public void CleanTables(LanguageInfo currentlyUsedLanguage) {
        // Only languages listed in LanguageInfo.Languages are removed. Later lookups for them load
        // the files again.
        lock (mTables) {
            foreach (LanguageInfo language in LanguageInfo.Languages) {
                if (language != LanguageInfo.DefaultLanguage && language != currentlyUsedLanguage) {
                    mTables.Remove(language);
                }
            }
        }
    }

    /// <summary>
    /// Returns true when the id is valid or arguments are present. Invalid ids are also recorded in
    /// mInvalidLocIds.
    /// </summary>
    protected bool CheckStringValidity(LocId locId, bool hasParams) {
        if (!locId.Valid && !mInvalidLocIds.Contains(locId)) {
            mInvalidLocIds.Add(locId);
        }

        return locId.Valid ||
               hasParams;
    }

    /// <summary>
    /// Returns the stored text, or locId.FullId when the table cannot be loaded or has no such
    /// string. FormatString relies on that FullId result to choose the default-language fallback.
    /// </summary>
    protected string ResolveStringId(LanguageInfo lang, LocId locId) {
        StringTable table = null;

        lock (mTables) {
            table = mTables.FirstOrDefault(x => x.Key == lang).Value?.FirstOrDefault(x => x.TableId == locId.TableId);
        }

        if (table == null) {
            table = LoadTable(lang, locId.TableId);
        }

        if (table == null) {
            locId.TableId.IsPascalNamingStyleSingleWord();
            return locId.FullId;
        }

        lock (mTables) {
            if (table.StringMap.ContainsKey(locId.StringId)) {
                return table.StringMap[locId.StringId];
            }
        }

        return locId.FullId;
    }

    /// <summary>
    /// Runs at load time, so cached text already has the line-feed character and the language's
    /// grammar rules applied.
    /// </summary>
    private string ReplaceAutoLineFeed(LanguageInfo lang, string text) {
        if (text.IndexOf('|') != -1) {
            text = text.Replace('|', AutoLineFeed);
        }

        text = lang.ApplyGrammaticalRules(text);

        return text;
    }

    /// <summary>
    /// The currency fonts go on first, then the direction span, then the alignment span, so the
    /// alignment span is outermost.
    /// </summary>
    private string ApplyLocParams(LanguageInfo lang, LocId locId, string formatted, LocParams locParams) {
        if (!locId.IsNumber && locId.IsMoney) {
            formatted = ApplyFontToCurrency(formatted, lang);
        }

        formatted = ApplyDirectionToString(formatted, locParams.Direction);
        formatted = ApplyAlignmentToString(formatted, locParams.Alignment);

        return formatted;
    }

    private string ApplyFontToString(string str, string font) {
        return string.Format(@"<font face='{0}'>{1}</font>", font, str);
    }

    private string ApplyFontSizeToString(string str, int size) {
        return string.Format(@"<font size='{0}'>{1}</font>", size, str);
    }

    /// <summary>
    /// Null is treated as Default, and Default adds no span.
    /// </summary>
    private string ApplyDirectionToString(string str, LocDirection direction) {
        direction = direction ?? LocDirection.Default;

        string resultString = str;

        if (direction != LocDirection.Default) {
            string dirArg = direction;

            resultString = string.Format(@"<span dir='{0}'>{1}</span>", dirArg, resultString);
        }

        return resultString;
    }

    private string ApplyAlignmentToString(string str, LocAlignment alignment) {
        // Null is treated as LocAlignment.Default before the comparison.
        alignment = alignment ?? LocAlignment.Default;

        string resultString = str;

        if ((string)alignment != (string)LocDirection.Default) {
            string dirAlign = alignment;

            resultString = string.Format(@"<span align='{0}'>{1}</span>", dirAlign, resultString);
        }

        return resultString;
    }

    /// <summary>
    /// Returns the language of the first character that falls in any language's Unicode range. Ties
    /// go to the order of LanguageInfo.Languages. An empty string or no match gives
    /// defaultLanguage, or else DefaultLanguage.
    /// </summary>
    private LanguageInfo FindStringIdealLanguage(string str, LanguageInfo defaultLanguage = null) {
        for (int i = 0; i < str.Length; i++) {
            char ch = str[i];

            for (int j = 0; j < LanguageInfo.Languages.Count; j++) {
                LanguageInfo lang = LanguageInfo.Languages[j];

                for (int k = 0; k < lang.UnicodeRanges.Count; k++) {
                    if (lang.UnicodeRanges[k].IsInRange(ch)) {
                        return lang;
                    }
                }
            }
        }

        return defaultLanguage ?? LanguageInfo.DefaultLanguage;
    }

    /// <summary>
    /// Returns the mapped language of the first character whose code appears in
    /// CurrencyLanguageMap.Map. Otherwise it returns defaultLanguage, or else DefaultLanguage.
    /// </summary>
    private LanguageInfo FindCurrencyIdealLanguage(string str, LanguageInfo defaultLanguage = null) {
        string str2 = str;
        for (int i = 0; i < str2.Length; i++) {
            char ch = str2[i];

            if (CurrencyLanguageMap.Map.ContainsKey((int)ch)) {
                return CurrencyLanguageMap.Map[(int)ch];
            }
        }

        return defaultLanguage ?? LanguageInfo.DefaultLanguage;
    }

    private void LoadFonts() {
    }

    /// <summary>
    /// A null lang means DefaultLanguage. For example, TablesLocation 'Loc\' with table 'Menu' and
    /// code 'en' gives 'Loc/en_Menu.json' when prefixed, after backslashes are turned into '/'.
    /// </summary>
    public string GetFilename(LanguageInfo lang, string tablesLocation, string tableId, bool isLanguagePrefixed) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        string prefix = isLanguagePrefixed ? $"{lang.LanguageCode}_" : "";
        string suffix = !isLanguagePrefixed ? $"_{lang.LanguageCode}" : "";
        string path = $"{tablesLocation}{prefix}{tableId}{suffix}{LocFileExtension}";

        return FormatStringPath(path);
    }

    /// <summary>
    /// Both paths are normalised by FormatStringPath and then compared with case-sensitive ordinal
    /// equality.
    /// </summary>
    public bool CheckPathEquality(string path1, string path2) {
        string pathA = FormatStringPath(path1);
        string pathB = FormatStringPath(path2);

        return pathA.Equals(pathB);
    }

    /// <summary>
    /// Cuts at the last '.', then removes the language prefix, or else the suffix. For example,
    /// 'en_Menu.json' and 'Menu_en.json' both give 'Menu' for 'en'.
    /// </summary>
    public string StripLanguageFromTableId(LanguageInfo lang, string tableId) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        string stripedTableId = tableId;
        int dotIndex = tableId.LastIndexOf('.');

        if (dotIndex != -1) {
            stripedTableId = stripedTableId.Substring(0, dotIndex);
        }

        string prefix = $"{lang.LanguageCode}_";
        string suffix = $"_{lang.LanguageCode}";

        // remove language from prefix
        if (stripedTableId.StartsWith(prefix)) {
            stripedTableId = stripedTableId.Remove(0, prefix.Length);
        }
        // remove language from suffix
        else if (stripedTableId.EndsWith(suffix)) {
            stripedTableId = stripedTableId.Remove(stripedTableId.Length - suffix.Length, suffix.Length);
        }

        return stripedTableId;
    }

    // we moved all these to separated methods just for convenient use of format overloading
    #region Number/Money/Date/Path Formatters
    public string FormatNumber(LanguageInfo lang, object obj) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        try {
            if (obj is int || obj is short || obj is long) {
                return FormatNumber(lang, Convert.ToInt64(obj, CultureInfo.InvariantCulture));
            }
            else if (obj is float || obj is double) {
                return FormatNumber(lang, Convert.ToDouble(obj, CultureInfo.InvariantCulture));
            }
            else if (obj != null && MoreReflection.IsValueType(obj.GetType())) {
                return FormatNumber(lang, Convert.ToDouble(obj, CultureInfo.InvariantCulture));
            }
        }
        catch (Exception) {
            return "INVALID";
        }

        if (obj == null) {
            return null;
        }

        return obj.ToString();
    }

    /// <summary>
    /// Tries an invariant int first, then a float, and otherwise returns str unchanged. The float
    /// is widened to double, so "0.1" formats as "0.1000000015".
    /// </summary>
    public string FormatNumber(LanguageInfo lang, string str) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        int integerValue = 0;

        if (int.TryParse(str, NumberStyles.Integer, CultureInfo.InvariantCulture, out integerValue)) {
            return FormatNumber(lang, integerValue);
        }

        float floatValue = 0.0f;

        if (float.TryParse(str, NumberStyles.Float, CultureInfo.InvariantCulture, out floatValue)) {
            return FormatNumber(lang, floatValue);
        }

        return str;
    }

    public string FormatNumber(LanguageInfo lang, long i) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        // Integers are formatted with the language's DoubleNumberFormat as well, so both overloads
        // share one number style: groups of three, e.g. "1.234.567" in German.
        return i.ToString("#,0", lang.DoubleNumberFormat);
    }

    /// <summary>
    /// Prints up to ten decimals with trailing zeros dropped, plus group separators. For example,
    /// 1234.5 gives "1,234.5" in a format with ',' groups and '.' decimals.
    /// </summary>
    public string FormatNumber(LanguageInfo lang, double f) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        return f.ToString("#,0.##########", lang.DoubleNumberFormat);
    }

    /// <summary>
    /// Applies no currency or language formatting: null gives null, and any other value gives
    /// ToString().
    /// </summary>
    public string FormatMoney(LanguageInfo lang, object obj) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        if (obj == null) {
            return null;
        }

        return obj.ToString();
    }

    public string FormatDate(LanguageInfo lang, DateTime date, string format = null) {
        lang = lang ?? LanguageInfo.DefaultLanguage;

        // A DateTime whose Kind is Utc converts with a zero offset. Any other Kind takes the local
        // offset.
        return FormatDate(lang, (DateTimeOffset)date, format);
    }

    public string FormatDate(LanguageInfo lang, DateTimeOffset date, string format = null) {
        lang = lang ?? LanguageInfo.DefaultLanguage;
        CultureInfo culture = lang.CultureInfo;
        // A blank format uses the culture's default pattern. Otherwise the given pattern is used
        // with the language's culture.
        if (string.IsNullOrWhiteSpace(format)) {
            return date.ToString(culture.DateTimeFormat);
        }

        return date.ToString(format, culture.DateTimeFormat);
    }

    /// <summary>
    /// Null or empty input is returned unchanged. For example, 'Loc\Tables\' becomes 'Loc/Tables'.
    /// </summary>
    public string FormatStringPath(string path) {
        if (!string.IsNullOrEmpty(path)) {
            string formattedPath = path.Replace("\\", "/");

            // remove trailing '/'
            if (formattedPath.LastIndexOf('/') == formattedPath.Length - 1) {
                formattedPath = formattedPath.Remove(formattedPath.Length - 1);
            }

            return formattedPath;
        }

        return path;
    }
    #endregion

    /// <summary>
    /// Escaping comes first so that a '&lt;' in the name is not skipped as a tag by
    /// ApplyFontAsLengthEncode.
    /// </summary>
    public string FormatName(LanguageInfo lang, string name) {
        return ApplyFontAsLengthEncode(HtmlEncodeForGameswf(name), lang);
    }

    // Replace html "special" chars to not break TextField rendering
    public string HtmlEncodeForGameswf(string str) {
        // For example, "a<b & c" becomes "a&lt;b &amp; c". Null or empty input is returned
        // unchanged.
        if (string.IsNullOrEmpty(str)) {
            return str;
        }

        StringBuilder sb = new StringBuilder(str);

        for (int i = 0; i < gameswfHtmlCodes.GetLength(0); i++) {
            sb.Replace(gameswfHtmlCodes[i, 1], gameswfHtmlCodes[i, 0]);
        }

        return sb.ToString();
    }
    #endregion

    }

    // auto-generated, don't change below
    #region fast access class
    partial class LocalizationFormatterComponent
    {
        /// <summary>
        /// The signature of StringTableChanged handlers, called with the language and the loaded
        /// table.
        /// </summary>
        public delegate void StringTableChangedHandler(LanguageInfo lang, StringTable table);

        /// <summary>
        /// Maps a type-and-member key to a token from 1 to 8. It is built on the first call to
        /// GetFastToken.
        /// </summary>
        private static Dictionary<FastTokenKey, int> fastTokenIds;

        /// <summary>
        /// Level 0 addresses this class's members. A higher level is passed to the base class with
        /// the level lowered by one. The value is cast directly, so a wrong type throws
        /// InvalidCastException, and an unknown token throws FastAccessException.
        /// </summary>
        void IFastAccess.SetFastValue(int token, int level, object value)
        {
            if (level != 0)
            {
                base.SetFastValue(token, level - 1, value);
                return;
            }

            switch (token)
            {
                case 1/*StringTableChanged*/:
                    StringTableChanged = (StringTableChangedHandler)value; 
                    break;
                case 2/*mTables*/:
                    mTables = (Dictionary<LanguageInfo, List<StringTable>>)value; 
                    break;
                case 3/*mInvalidLocIds*/:
                    mInvalidLocIds = (HashSet<LocId>)value; 
                    break;
                case 4/*remapDictionary*/:
                    remapDictionary = (Dictionary<LocId, LocId>)value; 
                    break;
                case 5/*TablesLocation*/:
                    TablesLocation = (string)value; 
                    break;
                case 6/*SupportedLanguages*/:
                    SupportedLanguages = (List<string>)value; 
                    break;
                case 7/*RemapFileName*/:
                    RemapFileName = (string)value; 
                    break;
                case 8/*NumberedStringSeparator*/:
                    NumberedStringSeparator = (string)value; 
                    break;

                default:
                    throw new FastAccessException(token);
            }
        }

        /// <summary>
        /// Mirrors SetFastValue: level 0 reads this class's members, and higher levels go to the
        /// base class.
        /// </summary>
        object IFastAccess.GetFastValue(int token, int level)
        {
            if (level != 0)
                return base.GetFastValue(token, level - 1);

            switch (token)
            {
                case 1/*StringTableChanged*/:
                    return StringTableChanged; 
                case 2/*mTables*/:
                    return mTables; 
                case 3/*mInvalidLocIds*/:
                    return mInvalidLocIds; 
                case 4/*remapDictionary*/:
                    return remapDictionary; 
                case 5/*TablesLocation*/:
                    return TablesLocation; 
                case 6/*SupportedLanguages*/:
                    return SupportedLanguages; 
                case 7/*RemapFileName*/:
                    return RemapFileName; 
                case 8/*NumberedStringSeparator*/:
                    return NumberedStringSeparator; 

                default:
                    throw new FastAccessException(token);
            }
        }
        /// <summary>
        /// Synchronized on a static method lets only one thread at a time run it, so the lookup
        /// table is built once.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected static int GetFastToken(FastTokenKey fastTokenKey, int level)
        {
            if (fastTokenIds == null)
                fastTokenIds = new Dictionary<FastTokenKey, int>(8){
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "StringTableChanged"), 1 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "mTables"), 2 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "mInvalidLocIds"), 3 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "remapDictionary"), 4 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "TablesLocation"), 5 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "SupportedLanguages"), 6 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "RemapFileName"), 7 },
                    { new FastTokenKey("[Ixtarex.Engine.dll]Ixtarex.Engine.LocalizationFormatterComponent", "NumberedStringSeparator"), 8 },

                };

            // A key not found here is passed to Component with the level raised by one. A hit
            // packs the level above bit 24. For example, mTables at level 1 gives 2 | (1 << 24) =
            // 16777218.
            if (!fastTokenIds.TryGetValue(fastTokenKey, out var id))
                return Component.GetFastToken(fastTokenKey, level + 1);

            return id | ((level) << 24);
        }
    }
    #endregion
}

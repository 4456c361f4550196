using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using Jotunn.Managers;

namespace VeltaVex
{
    /// <summary>
    /// The words this mod draws on screen: lang/en.json, which ships inside the dll, keyed by
    /// the mod's own name (QUAVEVIO_). There is only the one language.
    /// Read a line with Words.T("QUAVEVIO_notcoming"), fill one with Words.T("QUAVEVIO_space_for", 5).
    /// </summary>
    internal static class Words
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>();
        private static readonly HashSet<string> Missing = new HashSet<string>();
        private static ManualLogSource _log;
        private static bool _loaded;

        /// <summary>When set and answering true, a key that has a "_pad" wording is read with that wording instead.</summary>
        public static Func<bool> PadWording;
        /// <summary>Applied to a padded wording before it is returned, when set.</summary>
        public static Func<string, string> PadNames;

        public static void Load(ManualLogSource log)
        {
            if (_loaded) return;
            // Set before any reading, so a load that fails or finds no resource is never retried
            // and T falls back to keys.
            _loaded = true;
            _log = log;
            try
            {
                string json;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("en.json"))
                {
                    if (stream == null)
                    {
                        log.LogError("lang/en.json is not in the dll; every line will show as its key");
                        return;
                    }
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        json = reader.ReadToEnd();
                }
                Parse(json, English, log);

                // The same file also goes into Jotunn's localization table, so "$"-keys resolve through the game as well.
                LocalizationManager.Instance.GetLocalization().AddJsonFile("English", json);
                log.LogInfo("words: " + English.Count + " lines of English loaded");
            }
            catch (Exception ex)
            {
                log.LogError("words: could not read lang/en.json, " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a line: the game's localization of "$"+key when it answers with one, else the English
        /// loaded from lang/en.json, else the key itself, which is logged the first time it is missed.
        /// </summary>
        public static string T(string key)
        {
            // PadWording is asked last, and only for keys whose "_pad" line is in the bundled
            // English, even when the game has its own translation.
            if (PadWording != null && English.ContainsKey(key + "_pad") && PadWording())
            {
                return PadNames == null ? Read(key + "_pad") : PadNames(Read(key + "_pad"));
            }
            return Read(key);
        }

        private static string Read(string key)
        {
            if (Localization.instance != null)
            {
                string localized = Localization.instance.Localize("$" + key);
                // An empty answer, "[key]" or "$key" is taken as the game having no line, so the
                // bundled English is used.
                if (!string.IsNullOrEmpty(localized) && localized != "[" + key + "]" && localized != "$" + key)
                    return localized;
            }
            if (English.TryGetValue(key, out string text))
                return text;
            // The key is recorded even when no log is set yet, so it is never warned about later;
            // each key warns at most once.
            if (Missing.Add(key) && _log != null)
                _log.LogWarning("words: nothing under \"" + key + "\" in lang/en.json; the key is shown instead");
            return key;
        }

        /// <summary>A line with its "{0}", "{1}"... filled in; a wording that does not format is returned as it is.</summary>
        public static string T(string key, params object[] fill)
        {
            // A line with stray braces, or more "{n}" than values, still shows unfilled rather
            // than throwing.
            try { return string.Format(T(key), fill); }
            catch (FormatException) { return T(key); }
        }

        /// <summary>
        /// Reads one flat object of "text_key": "words" pairs. A value that is not a string is skipped and named in the log.
        /// </summary>
        private static void Parse(string json, Dictionary<string, string> into, ManualLogSource log)
        {
            int i = 0;
            string key = null;

            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    string text = ReadString(json, ref i);
                    // Strings alternate between key and value because colons and commas are
                    // stepped over; a repeated key keeps its last value.
                    if (key == null)
                    {
                        key = text;
                    }
                    else
                    {
                        into[key] = text;
                        key = null;
                    }
                    continue;
                }

                // Any other character after a key starts a non-string value. It is skipped up to
                // the comma or closing brace at its own depth, e.g. "a": [1, {"b": 2}] skips to
                // the comma after "]".
                if (key != null && c != ':' && !char.IsWhiteSpace(c))
                {
                    log.LogWarning("words: \"" + key + "\" in lang/en.json is not a string; skipped");
                    key = null;
                    int depth = 0;
                    while (i < json.Length)
                    {
                        c = json[i];
                        // The separator is left for the outer loop to step over.
                        if (depth == 0 && (c == ',' || c == '}')) break;
                        if (c == '{' || c == '[') depth++;
                        else if (c == '}' || c == ']') depth--;
                        i++;
                    }
                    continue;
                }

                i++;
            }
        }

        /// <summary>Reads one string, the quotes either side of it and its escapes included: "\n", "\t", "\r", "\b", "\f" and "\uXXXX"; any other escaped character stands for itself.</summary>
        private static string ReadString(string json, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < json.Length && json[i] != '"')
            {
                char c = json[i];
                // A backslash as the last character is kept as itself.
                if (c == '\\' && i + 1 < json.Length)
                {
                    c = json[++i];
                    if (c == 'n') c = '\n';
                    else if (c == 't') c = '\t';
                    else if (c == 'r') c = '\r';
                    else if (c == 'b') c = '\b';
                    else if (c == 'f') c = '\f';
                    else if (c == 'u' && i + 4 < json.Length)
                    {
                        c = (char)Convert.ToInt32(json.Substring(i + 1, 4), 16);
                        i += 4;
                    }
                }
                sb.Append(c);
                i++;
            }
            // Steps past the closing quote; an unterminated string runs to the end.
            i++;
            return sb.ToString();
        }
    }
}

/*
 * Loads the user-interface strings for one language into a case-insensitive key-to-text table,
 * which callers read through Get. Init resolves a short language code, either from the argument or
 * from the Windows UI culture, and clears the table. It then loads the first source it finds: a
 * lang_XX.ini file on disk, then a resource embedded in the assembly, then the same two sources
 * for English, then for Dutch. Disk files and embedded resources both go through ParseLines, so
 * they share one key=value format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace PDFixer
{
    internal static class Lang
    {
        /// <summary>
        /// Holds the loaded strings; keys match regardless of case, so "Title" and "TITLE" are the
        /// same entry.
        /// </summary>
        private static readonly Dictionary<string, string> _kw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Checked in this order, so a file beside the executable takes precedence over one in the
        /// per-user LocalApplicationData folder.
        /// </summary>
        private static readonly string[] _searchDirs = new string[]
        {
            AppDomain.CurrentDomain.BaseDirectory,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PDFixer")
        };

        // Mapping: BCP-47 taalcode -> interne lang_XX sleutel
        private static readonly Dictionary<string, string> _codeMap =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "nl",  "nl" },
                { "en",  "en" },
                { "de",  "de" },
                { "fr",  "fr" },
                { "es",  "es" },
                { "it",  "it" },
                { "pt",  "pt" },
                { "pl",  "pl" },
                { "sv",  "sv" },
                { "nb",  "sv" },
                { "da",  "sv" },
                { "ru",  "ru" },
                { "uk",  "ru" },
                { "ja",  "ja" },
                { "zh",  "zh" },
                { "ar",  "ar" },
                { "tr",  "tr" },
            };

        // Backward-compat: oude Windows hex-codes -> lang_XX
        private static readonly Dictionary<string, string> _legacyMap =
            new Dictionary<string, string>
            {
                { "001", "nl" },
                { "002", "en" },
                { "003", "de" },
                { "004", "fr" },
                { "005", "es" },
            };

        /// <summary>
        /// Stays "en" until Init runs, and keeps the resolved code even when the strings actually
        /// came from an English or Dutch fallback.
        /// </summary>
        public static string ActiveLang { get; private set; } = "en";

        /// <summary>Detecteer taal op basis van de Windows UI-cultuurinstelling.</summary>
        public static void Init()
        {
            // A null code makes ResolveLangCode fall back to the Windows UI culture.
            Init(null);
        }

        /// <summary>Initialiseer op basis van een ISO-taalcode of een eerdere Windows GeoID.</summary>
        public static void Init(string country)
        {
            // Always yields a key into the ini names; unknown input becomes "en".
            string lang = ResolveLangCode(country);
            ActiveLang = lang;
            // Clearing first matters because ParseLines only adds and overwrites keys, so strings
            // from an earlier language would otherwise survive.
            _kw.Clear();

            // The first existing file wins and the return stops all further loading, so strings
            // never come from two sources at once.
            foreach (string dir in _searchDirs)
            {
                string path = Path.Combine(dir, "lang_" + lang + ".ini");
                if (File.Exists(path)) { LoadFile(path); return; }
            }
            // Fallback: geëmbeddeerde data in EXE
            if (LoadEmbedded(lang)) return;

            // Fallback: English
            if (lang != "en")
            {
                // Skipped when the requested language is already English, because those sources
                // were just tried.
                foreach (string dir in _searchDirs)
                {
                    string path = Path.Combine(dir, "lang_en.ini");
                    if (File.Exists(path)) { LoadFile(path); return; }
                }
                if (LoadEmbedded("en")) return;
            }
            // Fallback: Dutch
            if (lang != "nl")
            {
                // For a request of "nl" this block is skipped, so English is the last fallback; if
                // nothing loads at all, the table stays empty and Get returns "" for every key.
                foreach (string dir in _searchDirs)
                {
                    string path = Path.Combine(dir, "lang_nl.ini");
                    if (File.Exists(path)) { LoadFile(path); return; }
                }
                LoadEmbedded("nl");
            }
        }

        /// <summary>
        /// Returns false only when the resource is missing, which lets Init move on to the next
        /// fallback.
        /// </summary>
        private static bool LoadEmbedded(string langCode)
        {
            // e.g. "PDFixer.lang_nl.ini"
            string resourceName = "PDFixer.lang_" + langCode + ".ini";
            Assembly asm = Assembly.GetExecutingAssembly();
            using (Stream stream = asm.GetManifestResourceStream(resourceName))
            {
                if (stream == null) return false;
                using (StreamReader rdr = new StreamReader(stream, Encoding.UTF8))
                {
                    // Splitting on '\n' leaves a trailing '\r' on Windows line endings; ParseLines
                    // trims it away.
                    ParseLines(rdr.ReadToEnd().Split('\n'));
                }
                return true;
            }
        }

        // ---- Taalcode omzetten ----------------------------------------

        private static string ResolveLangCode(string country)
        {
            // The legacy table is matched with exact case, unlike the language table.
            if (string.IsNullOrEmpty(country))
                return DetectWindowsLang();

            // Oude Windows GeoID hex-codes (001, 002, 003 ...)
            if (_legacyMap.TryGetValue(country, out string legacy))
                return legacy;

            // 2-letter BCP-47 taalcode (nl, en, de ...)
            string code = country.Length >= 2 ? country.Substring(0, 2).ToLower() : country.ToLower();
            // Only the first two letters count, so "de-AT" gives "de", "nb-NO" gives "sv", and "x"
            // or "xx" gives "en".
            return _codeMap.TryGetValue(code, out string mapped) ? mapped : "en";
        }

        private static string DetectWindowsLang()
        {
            // For example, a Danish UI culture gives "da", which maps to "sv"; an unmapped
            // language gives "en".
            string twoLetter = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName.ToLower();
            return _codeMap.TryGetValue(twoLetter, out string code) ? code : "en";
        }

        private static void LoadFile(string path)
        {
            ParseLines(File.ReadAllLines(path, Encoding.UTF8));
        }

        private static void ParseLines(string[] lines)
        {
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                // Lines that are blank, start with # or ;, or lack '=' are ignored.
                if (line.StartsWith("#") || line.StartsWith(";") || !line.Contains("="))
                    continue;
                // Splitting at the first '=' lets values contain '=': "a=b=c" stores key "a" with
                // value "b=c".
                int eq = line.IndexOf('=');
                // A later duplicate key overwrites the earlier one. The value is not trimmed on
                // its left, so "k = x" stores " x", and a literal backslash-n becomes a real line
                // break.
                _kw[line.Substring(0, eq).Trim()] =
                    line.Substring(eq + 1).TrimEnd('\r').Replace("\\n", "\n");
            }
        }

        public static string Get(string key)
        {
            // A missing key yields an empty string, never null.
            return _kw.TryGetValue(key, out string v) ? v : "";
        }
    }
}

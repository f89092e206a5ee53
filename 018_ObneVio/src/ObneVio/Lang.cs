/*
 * Looks up translated screen texts through FB.trkw and picks the font for the screens. Get turns
 * every missing or failing lookup into an empty string, and T puts a fallback on top of it. UiFont
 * builds fonts from a face name that is resolved once and then cached.
 */
using System;
using System.Drawing;

namespace ObneVio
{
    /// <summary>
    /// Vertaalde teksten via FB.trkw, met '\n' als regeleinde, en het lettertype voor de schermen.
    /// </summary>
    public static class Lang
    {
        static string _naam;

        public static string Get(string key)
        {
            if (string.IsNullOrEmpty(key)) return "";
            try
            {
                string t = FB.trkw(key);
                // "*" counts as no translation, so T returns its fallback instead.
                if (string.IsNullOrEmpty(t) || t == "*") return "";
                // The text holds the two characters backslash and n, and these become a real line
                // break.
                if (t.IndexOf("\\n", StringComparison.Ordinal) >= 0)
                    t = t.Replace("\\n", Environment.NewLine);
                return t;
            }
            catch { return ""; }
        }

        public static string T(string key, string fallback)
        {
            string t = Get(key);
            return string.IsNullOrEmpty(t) ? fallback : t;
        }

        static string FontNaam
        {
            get
            {
                if (_naam != null) return _naam;
                // The default is stored before the try, so a failing settings read still caches it
                // and the lookup runs only once.
                _naam = "Microsoft Sans Serif";
                try
                {
                    string c = FB.linivar("Opties", "Country", "001");
                    if (c == "086")
                        foreach (string k in new[] { "Microsoft YaHei UI", "Microsoft YaHei", "SimSun" })
                            if (Beschikbaar(k)) { _naam = k; break; }
                }
                catch { }
                return _naam;
            }
        }

        static bool Beschikbaar(string naam)
        {
            try
            {
                // GDI+ swaps in another family for an unknown name, so a matching Name shows the
                // font is installed.
                using (Font f = new Font(naam, 9f))
                    return string.Equals(f.Name, naam, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        public static Font UiFont() { return UiFont(8.25f, FontStyle.Regular); }
        public static Font UiFont(float grootte) { return UiFont(grootte, FontStyle.Regular); }
        public static Font UiFont(float grootte, FontStyle stijl)
        {
            try { return new Font(FontNaam, grootte, stijl); }
            catch { return new Font("Microsoft Sans Serif", grootte, stijl); }
        }
    }
}

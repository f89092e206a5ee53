using System;

namespace ObneVio
{
    /// <summary>
    /// Herkent fouten bij het besturen van Office die op een beschadigde installatie wijzen, met een tip voor het herstel.
    /// </summary>
    public static class Officeherstel
    {
        /// <summary>
        /// Foutcodes en namen die op een beschadigde Office-installatie wijzen.
        /// </summary>
        private static readonly string[] Kenmerken =
        {
            "8002802B", "TYPE_E_ELEMENTNOTFOUND", "8002801D", "TYPE_E_LIBNOTREGISTERED",
            "80004002", "E_NOINTERFACE", "80040154", "REGDB_E_CLASSNOTREG"
        };

        /// <summary>
        /// A case-insensitive substring match: "0x80040154" and "REGDB_E_ClassNotReg" both match.
        /// </summary>
        public static bool Nodig(string reden)
        {
            if (string.IsNullOrEmpty(reden)) return false;
            var u = reden.ToUpperInvariant();
            foreach (var k in Kenmerken) if (u.IndexOf(k, StringComparison.Ordinal) >= 0) return true;
            return false;
        }

        /// <summary>De vertaalde tip, anders de Engelse tekst.</summary>
        public static string Tip
        {
            get
            {
                try
                {
                    var s = FB.trkw("CONV_OFFICE_HERSTEL");
                    // An empty translation, "*", or an exception gives the same English text.
                    return string.IsNullOrEmpty(s) || s == "*" ? "Microsoft Office cannot be controlled; the installation is probably damaged. Repair Office: Windows Settings > Apps > Installed apps > Microsoft Office > Modify > Quick Repair, then try again." : s;
                }
                catch (Exception) { return "Microsoft Office cannot be controlled; the installation is probably damaged. Repair Office: Windows Settings > Apps > Installed apps > Microsoft Office > Modify > Quick Repair, then try again."; }
            }
        }
    }
}

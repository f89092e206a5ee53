/*
 * Works out how many days remain until the license date read through FB.Linivar_hash and maps that
 * number to a Stand band. From the band it decides where a notice appears, what it says, whether a
 * renew button shows and whether site-license users get a hint. Texts come from FB.trkw keys, with
 * built-in Dutch fallbacks. Each method recomputes the band on every call.
 */
using System;
using System.Globalization;

namespace ObneVio
{
    public static class Vervaldatum
    {
        /// <summary>
        /// The bands by days left: Verlopen below 0, Laatste 0–7, Bijna 8–14, Binnenkort 15–30 and
        /// Ruim above 30. Onbekend means no parsable date.
        /// </summary>
        public enum Stand { Onbekend, Ruim, Binnenkort, Bijna, Laatste, Verlopen }

        /// <summary>Dagen tot de licentie verloopt (negatief = verlopen).</summary>
        public static int DagenOver()
        {
            try
            {
                string d = FB.Linivar_hash("LicProc", "license_valid_until", "", "Licensevaliduntil");
                DateTime v;
                // int.MaxValue is the sentinel for a missing or non-dd-MM-yyyy date, or an
                // exception; HuidigeStand maps it to Onbekend. A license ending today gives 0,
                // which is Laatste.
                if (string.IsNullOrEmpty(d) || !DateTime.TryParseExact(d, "dd-MM-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out v))
                    return int.MaxValue;
                return (int)(v.Date - DateTime.Now.Date).TotalDays;
            }
            catch (Exception) { return int.MaxValue; }
        }

        public static Stand HuidigeStand()
        {
            int d = DagenOver();
            if (d == int.MaxValue) return Stand.Onbekend;
            if (d < 0) return Stand.Verlopen;
            if (d <= 7) return Stand.Laatste;
            if (d <= 14) return Stand.Bijna;
            if (d <= 30) return Stand.Binnenkort;
            return Stand.Ruim;
        }

        // --- wat waar getoond wordt -------------------------------------

        /// <summary>Dashboard: zodra de vervaldatum bekend is.</summary>
        public static bool ToonInDashboard()
        {
            Stand s = HuidigeStand();
            return s != Stand.Onbekend;
        }

        /// <summary>Drag&amp;Drop: alleen laatste twee weken en verlopen.</summary>
        public static bool ToonInDragDrop()
        {
            Stand s = HuidigeStand();
            return s == Stand.Bijna || s == Stand.Laatste || s == Stand.Verlopen;
        }

        /// <summary>Onderaan de lijst: alleen wanneer echt iets af moet.</summary>
        public static bool ToonInLint()
        {
            Stand s = HuidigeStand();
            return s == Stand.Laatste || s == Stand.Verlopen;
        }

        public static bool IsSitelicentie()
        {
            // License_Type "2" marks a site license. On an exception the check reports false.
            try { return FB.Linivar_hash("LicProc", "License_Type", "0", "License_type") == "2"; }
            catch (Exception) { return false; }
        }

        public static bool IsProef()
        {
            // License_Type "0" marks a trial. On an exception the check reports true, which hides
            // the renew button.
            try { return FB.Linivar_hash("LicProc", "License_Type", "0", "License_type") == "0"; }
            catch (Exception) { return true; }
        }

        public static string Regel()
        {
            int dagen = DagenOver();
            Stand s = HuidigeStand();
            if (s == Stand.Onbekend) return "";
            if (s == Stand.Verlopen) return Tekst("LIC_VERLOPEN", "Je licentie is verlopen.");
            if (s == Stand.Ruim) return "";
            // Example: 1 day left returns the "morgen" text as it is, while 5 days gives the
            // LIC_NOGX text with 5 placed at {0}.
            string n = dagen == 1
                ? Tekst("LIC_NOG1", "Je licentie verloopt morgen.")
                : Tekst("LIC_NOGX", "Je licentie verloopt over {0} dagen.");
            return dagen == 1 ? n : string.Format(n, dagen);
        }

        public static string KnopTekst()
        {
            // No button for trials, an unknown or distant expiry, or site licenses; site licenses
            // get Toelichting instead.
            if (IsProef() || HuidigeStand() == Stand.Onbekend || HuidigeStand() == Stand.Ruim) return "";
            // sitelicentie: de beheerder regelt het, niet de gebruiker
            if (IsSitelicentie()) return "";
            return Tekst("LIC_VERLENG", "Verlengen");
        }

        /// <summary>Voor sitelicentie-gebruikers: wie moet hierover iets doen.</summary>
        public static string Toelichting()
        {
            if (!IsSitelicentie()) return "";
            Stand s = HuidigeStand();
            if (s == Stand.Ruim || s == Stand.Onbekend) return "";
            return Tekst("LIC_BEHEERDER", "Neem contact op met de beheerder van je sitelicentie.");
        }

        public static string VerlengUrl()
        {
            string u = Tekst("LIC_VERLENG_URL", "");
            // Only a value starting with "http" is returned; anything else gives "", so no link is
            // offered.
            return u.StartsWith("http") ? u : "";
        }

        static string Tekst(string sleutel, string terugval)
        {
            try
            {
                string t = FB.trkw(sleutel);
                // A translation is used only when it is non-empty, not "*" and not just the key
                // echoed back. Literal "\n" sequences in it become real line breaks.
                if (!string.IsNullOrEmpty(t) && t != "*" && t != sleutel) return t.Replace("\\n", Environment.NewLine);
            }
            catch (Exception) { }
            return terugval;
        }
    }
}

using Microsoft.Win32;
using System;
using System.Globalization;
using System.Security.Principal;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// Centraal inkoopbeheer: een sleutel uitrollen zonder dat elke gebruiker hem ook echt
    /// invoert.
    ///
    /// Het beleid staat alleen op de beheerde computer: onder HKEY_LOCAL_MACHINE en, voor een
    /// uitrol per gebruiker, HKEY_CURRENT_USER. Staat er geen sleutel maar wel een
    /// beheerdersadres, dan wordt namens dat adres een aanvraag verstuurd.
    /// </summary>
    public static class Uitrolbeleid
    {
        /// <summary>
        /// Both hives are read under this same subkey; only the LicenseKey and AdminEmail values
        /// under it are used.
        /// </summary>
        public const string PAD = @"SOFTWARE\Policies\Evriza\PDF Creator";

        // Minimale tijd tussen twee aanmeldpogingen met de sleutel uit het beleid.
        private const int OPNIEUW_MINUTEN = 15;

        public sealed class Beleid
        {
            public string Sleutel = "";
            public string Beheerder = "";
            public string Bron = "";

            /// <summary>
            /// True only when neither value is set; a policy with just an admin address is not
            /// empty and leads to a request.
            /// </summary>
            public bool Leeg => Sleutel.Length == 0 && Beheerder.Length == 0;
        }

        public enum Actie
        {
            Niets,       // geen geldige sleutel in het beleid
            Aanmelden,   // nog niet aangemeld: aanmelden met deze sleutel
            AlActief,    // al hiermee actief: niets doen
            AnderActief  // actief met een andere sleutel: niet overschrijven
        }

        /// <summary>
        /// Wat er met sleutel uit het beleid moet gebeuren. Geen toestand en geen netwerk hierin,
        /// zodat de beslissing zelf los te testen is; Toepassen stemt de feiten af.
        /// </summary>
        public static Actie Beslis(string beleidSleutel, bool actief, string huidigeSleutel)
        {
            // A key that fails the cloud-key check is ignored entirely, whether or not this user
            // is already active.
            if (!EvrizaCloudLicense.IsCloudKey(beleidSleutel)) return Actie.Niets;
            if (!actief) return Actie.Aanmelden;
            // Comparison ignores case and everything but letters and digits, so "abcd-1234" and
            // "ABCD 1234" count as the same key.
            return string.Equals(Normaal(beleidSleutel), Normaal(huidigeSleutel),
                                 StringComparison.Ordinal) ? Actie.AlActief : Actie.AnderActief;
        }

        /// <summary>
        /// Per onderdeel kiezen, niet het hele pad in een keer. De sleutel van de machine wint
        /// van die van de gebruiker; het beheerdersadres mag aangevuld worden vanuit de andere
        /// kant.
        /// </summary>
        public static Beleid Kies(Beleid machine, Beleid gebruiker)
        {
            var kies = new Beleid();
            machine = machine ?? new Beleid();
            gebruiker = gebruiker ?? new Beleid();
            // Key and address are chosen separately, so a user key can travel with a machine
            // address. Bron follows the key whenever there is one.
            if (machine.Sleutel.Length > 0) { kies.Sleutel = machine.Sleutel; kies.Bron = "HKLM"; }
            else if (gebruiker.Sleutel.Length > 0) { kies.Sleutel = gebruiker.Sleutel; kies.Bron = "HKCU"; }
            kies.Beheerder = machine.Beheerder.Length > 0 ? machine.Beheerder : gebruiker.Beheerder;
            if (kies.Bron.Length == 0 && kies.Beheerder.Length > 0)
                kies.Bron = machine.Beheerder.Length > 0 ? "HKLM" : "HKCU";
            return kies;
        }

        public static Beleid Lees()
        {
            Beleid machine;
            try
            {
                // The 64-bit view is requested so a 32-bit process does not read the redirected
                // WOW6432Node copy. OpenBaseKey sits outside LeesUit's own catch, so it gets its
                // own try.
                using (var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    machine = LeesUit(basis, PAD);
            }
            catch (Exception) { machine = new Beleid(); }
            // HKCU is read in the default view; per-user policy is not redirected the way HKLM
            // software keys are.
            return Kies(machine, LeesUit(Registry.CurrentUser, PAD));
        }

        private static Beleid LeesUit(RegistryKey basis, string pad)
        {
            var beleid = new Beleid();
            try
            {
                using (var k = basis.OpenSubKey(pad))
                {
                    if (k == null) return beleid;
                    beleid.Sleutel = (k.GetValue("LicenseKey") as string ?? "").Trim();
                    beleid.Beheerder = (k.GetValue("AdminEmail") as string ?? "").Trim();
                }
            }
            catch (Exception) { /* onleesbaar telt als afwezig */ }
            return beleid;
        }

        /// <summary>Staat er een sleutel in het beleid voor deze computer of gebruiker?</summary>
        public static bool HeeftSleutel() => Lees().Sleutel.Length > 0;

        /// <summary>
        /// Past het uitrolbeleid toe: aanmelden met de sleutel als die er staat, anders aanvragen
        /// namens het adres. Geeft een korte uitkomst terug voor de actielog.
        ///
        /// Stil bij een fout: een hapering hier geeft alleen "fout" terug.
        /// </summary>
        public static string Toepassen(string waar)
        {
            try
            {
                // Als SYSTEM: HKCU is dan het systeemprofiel, niet van de gebruiker.
                using (var wie = WindowsIdentity.GetCurrent())
                    if (wie.IsSystem) return "systeem";

                var beleid = Lees();
                if (beleid.Leeg) return "geen";

                if (beleid.Sleutel.Length > 0)
                {
                    var stand = Beslis(beleid.Sleutel, EvrizaCloudLicense.IsActive(),
                                       EvrizaCloudLicense.HuidigeSleutel());
                    switch (stand)
                    {
                        case Actie.AlActief:
                            return "al";
                        case Actie.Niets:
                            // Eenmaal melden, zodat een ongeldige sleutel niet bij elke start logt.
                            EenKeerMelden("BeleidOngeldig", Licentielog.Sleutel(beleid.Sleutel),
                                "uitrolbeleid (" + beleid.Bron + "): LicenseKey is geen FBR-sleutel; genegeerd");
                            return "ongeldig";
                        case Actie.AnderActief:
                            // Nooit overschrijven: die gebruiker heeft bewust een eigen sleutel.
                            EenKeerMelden("BeleidAnder", Licentielog.Sleutel(beleid.Sleutel),
                                "uitrolbeleid (" + beleid.Bron + "): " + Licentielog.Sleutel(beleid.Sleutel)
                                + " niet toegepast, deze gebruiker is al actief met "
                                + Licentielog.Sleutel(EvrizaCloudLicense.HuidigeSleutel()) + " (die blijft staan)");
                            return "ander";
                    }
                    // With no or unreadable stored time, MinutenGeleden returns double.MaxValue,
                    // so the first attempt always proceeds.
                    if (MinutenGeleden("BeleidPoging") < OPNIEUW_MINUTEN) return "later";
                    // The attempt time is written before registering, so a failed or throwing
                    // registration still waits the full 15 minutes.
                    EvrizaCloudLicense.SchrijfStand("BeleidPoging", Nu());
                    var uitkomst = EvrizaCloudLicense.RegisterSeat(beleid.Sleutel);
                    Licentielog.Schrijf("uitrolbeleid (" + beleid.Bron + ", " + waar + "): aanmelden met "
                        + Licentielog.Sleutel(beleid.Sleutel) + " gaf " + uitkomst.ToString());
                    return uitkomst == EvrizaCloudLicense.Status.Active ? "actief" : uitkomst.ToString().ToLowerInvariant();
                }

                if (EvrizaCloudLicense.IsActive()) return "al";
                if (EvrizaCloudLicense.AanvraagStand() != EvrizaCloudLicense.Aanvraagstand.Geen) return "aanvraag-loopt";
                // Een aanvraag die offline mislukte, telt niet als gedaan: die wordt bij een
                // volgende beurt opnieuw verstuurd.
                if (string.Equals(EvrizaCloudLicense.LeesStand("BeleidAanvraag"), beleid.Beheerder, StringComparison.OrdinalIgnoreCase))
                    return "aanvraag-gedaan";
                var uit = EvrizaCloudLicense.AanvraagVersturen(beleid.Beheerder);
                // Every outcome except Offline is remembered for this address, so only offline
                // failures are retried on a later run.
                if (uit != EvrizaCloudLicense.Aanvraaguitkomst.Offline) EvrizaCloudLicense.SchrijfStand("BeleidAanvraag", beleid.Beheerder);
                Licentielog.Schrijf("uitrolbeleid (" + beleid.Bron + ", " + waar + "): aanvraag via AdminEmail: " + uit.ToString());
                return "aanvraag-" + uit.ToString().ToLowerInvariant();
            }
            catch (Exception x)
            {
                Licentielog.Schrijf("uitrolbeleid (" + waar + "): fout " + x.GetType().Name);
                return "fout";
            }
        }

        /// <summary>
        /// Meldt iets maar één keer: zelfde waarde, zelfde regel.
        /// </summary>
        private static void EenKeerMelden(string naam, string waarde, string regel)
        {
            // The stored value is the policy key, so each rule logs once per key and logs again
            // when the policy key changes.
            if (EvrizaCloudLicense.LeesStand(naam) == waarde) return;
            EvrizaCloudLicense.SchrijfStand(naam, waarde);
            Licentielog.Schrijf(regel);
        }

        /// <summary>Tijdstempel in het formaat dat MinutenGeleden terugleest.</summary>
        private static string Nu()
        {
            // This pattern must stay identical to the one in MinutenGeleden, otherwise every read
            // fails and the retry wait never applies.
            return DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss", CultureInfo.InvariantCulture);
        }

        private static double MinutenGeleden(string naam)
        {
            DateTime t;
            if (!DateTime.TryParseExact(EvrizaCloudLicense.LeesStand(naam), "yyyy-MM-dd HH.mm.ss",
                                        CultureInfo.InvariantCulture, DateTimeStyles.None, out t))
                return double.MaxValue;
            return (DateTime.Now - t).TotalMinutes;
        }

        // Alleen letters en cijfers tellen, zonder onderscheid in hoofdletters.
        private static string Normaal(string sleutel)
        {
            var s = new StringBuilder();
            // Null counts as empty, so a missing current key never equals a policy key that passed
            // the cloud-key check.
            foreach (var c in (sleutel ?? "").ToUpperInvariant())
                if (char.IsLetterOrDigit(c)) s.Append(c);
            return s.ToString();
        }
    }
}

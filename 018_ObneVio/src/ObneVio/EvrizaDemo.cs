using System;
using System.Collections.Generic;
using System.Globalization;

namespace ObneVio
{
    /// <summary>
    /// De ingebouwde proef: dertig dagen vanaf de eerste start, vastgelegd in de ini (met controlegetal) en in het
    /// proefanker, zodat een nieuwe installatie of een teruggezette klok haar niet opnieuw laat beginnen.
    /// </summary>
    public static class EvrizaDemo
    {
        private const string ANKER = "ingebouwde-demo";
        private const string FMT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>Begint de proef als die op deze pc nog nooit liep; een eerdere (ook een aangepaste) begindatum blijft staan.</summary>
        public static void StartIngebouwdeDemo()
        {
            if (FB.linivar("LicProc", "Demo_start", null) != null || Proefanker.Geknoeid(ANKER)) return;
            DateTime begin = Proefanker.Eerste(ANKER) ?? Proefanker.Nu();
            FB.Winivar_hash("LicProc", "Demo_start", begin.ToString(FMT, CultureInfo.InvariantCulture), "Demostart");
            Proefanker.Meld(ANKER, begin);
            Licentielog.Schrijf("ingebouwde proef begonnen op " + begin.ToString(FMT, CultureInfo.InvariantCulture));
        }

        private static DateTime? Begin()
        {
            DateTime begin;
            if (!DateTime.TryParseExact(FB.Linivar_hash("LicProc", "Demo_start", "", "Demostart"), FMT,
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out begin))
                return null;
            DateTime? anker = Proefanker.Eerste(ANKER);
            return anker.HasValue && anker.Value < begin ? anker.Value : begin;
        }

        /// <summary>Het einde van de proef; null als die nooit begon.</summary>
        public static DateTime? Expiry()
        {
            DateTime? begin = Begin();
            return begin.HasValue ? begin.Value.AddDays(EvrizaCloudLicense.PROEF_DAGEN) : (DateTime?)null;
        }

        public static DateTime? ProefEinde() { return Expiry(); }

        /// <summary>Hele dagen die de proef nog loopt; 0 als ze voorbij, ingetrokken of er nooit was.</summary>
        public static int DaysLeft()
        {
            DateTime? einde = Expiry();
            if (!einde.HasValue || Ingetrokken() || Proefanker.Geknoeid(ANKER)) return 0;
            double dagen = (einde.Value - Proefanker.Nu()).TotalDays;
            return dagen <= 0 ? 0 : (int)Math.Ceiling(dagen);
        }

        public static bool Active() { return DaysLeft() > 0; }

        /// <summary>De proef geeft de briefpapiersets (7), en SendReady (8) als dat bij de installatie gekozen is of met het
        /// aanbod van FB.SendReadyAanbod ("14") is aangezet; Confirm (11) niet.</summary>
        public static bool HeeftFeature(int nummer)
        {
            bool sendReady = FB.SendReadyGewenst() || FB.Linivar_hash("LicProc", "Demo_sendready", "0", "Demosendready") == "1";
            return (nummer == 7 || (nummer == 8 && sendReady)) && Active();
        }

        private static bool Ingetrokken() { return FB.Linivar_hash("LicProc", "Demo_ingetrokken", "0", "Demoingetrokken") == "1"; }

        /// <summary>Vraagt de server of de proef van deze installatie is ingetrokken; zonder antwoord blijft alles zoals het is.</summary>
        public static void ControleerIngetrokken()
        {
            if (!Begin().HasValue) return;
            try
            {
                int verstuurd;
                string json = ApiHttp.Doe(ApiAdres.Stam + "/demo", "POST",
                    new Dictionary<string, string> { { "install", Aanbod.InstallId() }, { "kenmerk", Proefanker.MachineKenmerk() } },
                    6000, EvrizaCloudLicense.API_KEY, "", out verstuurd);
                if (CloudToken.JsonWaarde(json, "ingetrokken") != "true") return;
                FB.Winivar_hash("LicProc", "Demo_ingetrokken", "1", "Demoingetrokken");
                Licentielog.Schrijf("ingebouwde proef ingetrokken door de server");
            }
            catch (Exception) { }
        }
    }
}

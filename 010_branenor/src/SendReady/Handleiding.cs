using ObneVio;

namespace RalviTra
{
    /// <summary>De handleiding van SendReady: het adres uit de teksttabel (SR_HANDLEIDING_URL), met een anker.</summary>
    internal static class Handleiding
    {
        public static string Url(string anker)
        {
            string url = (FB.trkw("SR_HANDLEIDING_URL") ?? "").Trim();
            if (!url.StartsWith("http", System.StringComparison.OrdinalIgnoreCase)) return "";
            return string.IsNullOrEmpty(anker) ? url : url + "#" + anker;
        }

        public static string Tekst() { return VwoForm.TekstVoor("SR_HANDLEIDING_LINK", "Handleiding..."); }

        public static void Open(string anker) { FB.Start_url(Url(anker)); }
    }

    /// <summary>De vragen die bij de start nog open staan.</summary>
    internal static class VragenLijsten
    {
        /// <summary>Het akkoord op de verwerkersovereenkomst, eenmalig gevraagd bij de eerste start met het portaal.</summary>
        public static void OverigAkkoord(Form1 venster)
        {
            if (!venster.IsDisposed) venster.PortaalKlaarVoorGebruik();
        }
    }
}

using System.Collections.Generic;

namespace RensaRio
{
    /// <summary>Wat de vensters van het klassieke beheer (Advance) en de mailtekst delen.</summary>
    public static class ds
    {
        /// <summary>De briefpapierdatabase als regels (zie FB.Get_OvlDB).</summary>
        public static List<string> ovlsetsdb = new List<string>();
        /// <summary>Sets die bij opslaan weg moeten.</summary>
        public static List<string> toDelete = new List<string>();
        public static string ovldir = "", coverdir = "", briefpap = "", volgpap = "", largepdfstr = "", setid = "", account_disabled = "", cur_land = "";
        public static int curpdf_maxpag, largepdfint;
    }

    /// <summary>Wat de bewerker van de mailtekst leest: het land van het bestand Email_user&lt;land&gt;.txt.</summary>
    public static class dsem
    {
        public static string cur_land = "";
    }
}

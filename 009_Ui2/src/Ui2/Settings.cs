using System.Windows.Forms;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// De instellingen van PDFixer, per sectie en naam, in de ini-tak van de suite in het register (via <see cref="FB"/>),
    /// zodat de andere programma's dezelfde waarden zien (taal, briefpapier, handtekening).
    /// </summary>
    public static class Settings
    {
        /// <summary>Leest de algemene waarden van de suite in (gebruiker, stoptijd van de verwerking).</summary>
        public static void Init()
        {
            FB.Read_ini_vars();
        }

        public static string Get(string sectie, string naam, string standaard = "")
        {
            return ObneVio.Settings.Get(sectie, naam, standaard);
        }

        public static void Set(string sectie, string naam, string waarde)
        {
            ObneVio.Settings.Set(sectie, naam, waarde);
        }

        /// <summary>Zet het venster op de plek en maat van de vorige keer (als die nog op een scherm valt).</summary>
        public static void LoadFormPosition(Form f, string sectie)
        {
            FB.form_locatie_get(f, sectie);
        }

        public static void SaveFormPosition(Form f, string sectie)
        {
            FB.form_locatie_save(f, sectie);
        }
    }
}

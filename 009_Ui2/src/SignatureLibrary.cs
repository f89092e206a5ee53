using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using Microsoft.Win32;
using ObneVio;

namespace PDFixer
{
    /// <summary>
    /// De handtekeningen van het paneel: elk een PNG met de naam als bestandsnaam, in de map
    /// Handtekeningen van de suite (%LocalAppData%\Evriza\Handtekeningen, waar ook BeldeTix zijn
    /// voorbeeldhandtekeningen neerzet). Een opgeslagen handtekening komt ook in de bibliotheek van
    /// BeldeTix (Sign_DB\Sign_Files), zodat beide programma's dezelfde handtekeningen aanbieden.
    /// </summary>
    internal static class SignatureLibrary
    {
        private const string BIBLIOTHEEK = "Sign_DB\\Sign_Files";

        public static string Map
        {
            get { return Path.Combine(FB.localdir, "Handtekeningen"); }
        }

        /// <summary>De namen, op alfabet.</summary>
        public static List<string> GetNames()
        {
            var namen = new List<string>();
            if (!Directory.Exists(Map)) return namen;
            foreach (string f in Directory.GetFiles(Map, "*.png"))
                namen.Add(Path.GetFileNameWithoutExtension(f));
            namen.Sort(StringComparer.CurrentCultureIgnoreCase);
            return namen;
        }

        public static string PathFor(string naam)
        {
            string schoon = Sanitize(naam);
            if (schoon.Length == 0) throw new ArgumentException("lege naam", "naam");
            return Path.Combine(Map, schoon + ".png");
        }

        /// <summary>Bewaart het beeld als PNG onder deze naam (een bestaande met die naam wordt vervangen).</summary>
        public static void Save(string naam, Image beeld)
        {
            string pad = PathFor(naam);
            Directory.CreateDirectory(Map);
            beeld.Save(pad, ImageFormat.Png);
            ZetInBibliotheek(pad, true);
        }

        /// <summary>
        /// Na een OK van de handtekeningtool: een kopie van het beeld dat die schreef (SignTool\LastSignatureFile),
        /// zodat het bronbestand niet vast blijft zitten, onder deze naam of anders die van het bestand; wordt
        /// LastSignatureName. Geeft de naam, of null als de tool geen beeld achterliet.
        /// </summary>
        public static string SaveFromSignTool(string naam)
        {
            string bestand = Settings.Get("SignTool", "LastSignatureFile", "");
            if (string.IsNullOrEmpty(bestand) || !File.Exists(bestand)) return null;
            if (string.IsNullOrEmpty(naam)) naam = Sanitize(Path.GetFileNameWithoutExtension(bestand));
            if (string.IsNullOrEmpty(naam)) naam = "handtekening";
            using (var bron = new Bitmap(bestand))
            using (var kopie = new Bitmap(bron))
                Save(naam, kopie);
            Settings.Set("SignTool", "LastSignatureName", naam);
            return naam;
        }

        /// <summary>Geeft de nieuwe (opgeschoonde) naam terug; bestaat die al, dan met een volgnummer.</summary>
        public static string Rename(string oud, string nieuw)
        {
            string van = PathFor(oud);
            if (!File.Exists(van)) throw new FileNotFoundException(van);
            string basis = Sanitize(nieuw);
            if (basis.Length == 0) return null;
            string naam = basis;
            for (int i = 2; File.Exists(Path.Combine(Map, naam + ".png")); i++)
            {
                if (string.Equals(naam, Sanitize(oud), StringComparison.OrdinalIgnoreCase)) break;   // alleen hoofdletters anders
                naam = basis + " (" + i + ")";
            }
            string naar = Path.Combine(Map, naam + ".png");
            if (!string.Equals(van, naar, StringComparison.Ordinal))
            {
                string tussen = van + ".hernoem";
                File.Move(van, tussen);   // via een tussennaam: ook als alleen de hoofdletters wijzigen
                File.Move(tussen, naar);
                ZetInBibliotheek(van, false);
                ZetInBibliotheek(naar, true);
            }
            return naam;
        }

        public static void Delete(string naam)
        {
            string pad = PathFor(naam);
            if (File.Exists(pad)) File.Delete(pad);
            ZetInBibliotheek(pad, false);
        }

        /// <summary>Een naam die als bestandsnaam kan: zonder ongeldige tekens en ';' (BeldeTix scheidt daarmee), ingekort.</summary>
        public static string Sanitize(string naam)
        {
            if (naam == null) return "";
            var sb = new StringBuilder();
            char[] ongeldig = Path.GetInvalidFileNameChars();
            foreach (char c in naam.Trim())
            {
                if (Array.IndexOf(ongeldig, c) >= 0 || c == ';' || c == '\\' || c == '/' || c == ':' || char.IsControl(c)) sb.Append('-');
                else sb.Append(c);
            }
            string s = sb.ToString().Trim().TrimEnd('.').Trim();
            if (s.Length > 80) s = s.Substring(0, 80).Trim();
            return s;
        }

        // De lijst losse bestanden van BeldeTix (SignatureWriter.EnsureLibraryFile / RemoveLibraryFile).
        private static void ZetInBibliotheek(string pad, bool erin)
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(FB.IniFile(BIBLIOTHEEK)))
                {
                    if (k == null) return;
                    if (erin) k.SetValue(pad, "");
                    else if (k.GetValue(pad) != null) k.DeleteValue(pad);
                }
            }
            catch (Exception) { }
        }
    }
}

/*
 * Entry point that records startup stages, enables JIT profiling, checks the signature and
 * installs error handling, then reads command-line switches and runs one mode: convert the
 * standard setting, update the letterhead library as a single instance, create or refresh a demo
 * set, open the advanced window, or by default open the sets window, optionally importing a
 * .fabset file given as an argument.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio
{
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Startmeting.Stap("clr");
            try
            {
                // Profile-guided JIT data is kept in a folder under local application data; any
                // failure is ignored and startup continues without it.
                string jitmap = System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Evriza", "jit");
                System.IO.Directory.CreateDirectory(jitmap);
                System.Runtime.ProfileOptimization.SetProfileRoot(jitmap);
                System.Runtime.ProfileOptimization.StartProfile("RensaRio.profiel");
            }
            catch (Exception) { }
            ObneVio.Handtekening.Controleer();
            Startmeting.Stap("handtekening");
            Application.EnableVisualStyles();
            ObneVio.Foutvanger.Installeer("Evriza Briefpapier");
            Application.SetCompatibleTextRenderingDefault(false);
            // Modusschakelaars
            bool geefAdvanced = false;
            bool geefDemo = false;
            bool demoVerversen = false;
            bool standaardOverzetten = false;
            bool bijwerkBibliotheek = false;
            string startBestand = null;
            string[] schakelaars = args ?? new string[0];
            foreach (string aa in schakelaars)
            {
                // Switches are compared without leading slashes or dashes and case-insensitively,
                // so /DemoSet and --demoset match.
                string schk = (aa ?? "").TrimStart('/', '-').ToLowerInvariant();
                if (schk == "klassiek" || schk == "classic" || schk == "advanced") geefAdvanced = true;
                if (schk == "demoset") geefDemo = true;
                if (schk == "demoset-verversen") { geefDemo = true; demoVerversen = true; }
                if (schk == "standaard-overzetten") standaardOverzetten = true;
                if (schk == "bibliotheek-bijwerken") bijwerkBibliotheek = true;
                // Every argument is also tried as a path; the last existing .fabset file wins.
                string pad = (aa ?? "").Trim().Trim('"');
                if (pad.EndsWith(".fabset", StringComparison.OrdinalIgnoreCase) &&
                    System.IO.File.Exists(pad)) startBestand = pad;
            }
            try { ObneVio.FB.IniFile(null); } catch { }
            // Language setup uses the configured country, 001 when unset; errors are ignored.
            try { ObneVio.FB.trinit(ObneVio.FB.linivar("Opties", "Country", "001")); } catch { }
            Startmeting.Stap("taal");
            // Modes are tested in this order and each returns, so only the first matching switch
            // takes effect.
            if (standaardOverzetten)
            {
                try { LetterheadWriter.ZetStandaardOver(); } catch { }
                return;
            }
            if (bijwerkBibliotheek)
            {
                bool eigenaar;
                // The mutex is requested as initially owned; a second instance gets eigenaar false
                // and leaves, and a failed byte lock on the shared lock file also ends the run.
                using (Mutex mx = new Mutex(true, "Evriza_BibliotheekBijwerken", out eigenaar))
                using (System.IO.FileStream slot = new System.IO.FileStream(System.IO.Path.Combine(ObneVio.FB.localdir, "Bibliotheekronde.lock"), System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.ReadWrite))
                {
                    if (!eigenaar) return;
                    try { slot.Lock(0, 1); } catch (System.IO.IOException) { return; }   // Mono deelt de Mutex niet tussen processen, dit slot wel
                    try
                    {
                        // A PDF library instance is loaded from the DLL beside the executable and
                        // unlocked before the library round runs with the temp folder under the
                        // local data folder.
                        DebenuPDFLibraryDLL1611.PDFLibrary pl =
                            new DebenuPDFLibraryDLL1611.PDFLibrary(
                                System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.dll"));
                        ((TalbeNia.PDFLibrary)pl).UnlockKey(ObneVio.FB.debenukey);
                        Bibliotheekronde.Draai(pl, System.IO.Path.Combine(ObneVio.FB.localdir, "temp"));
                    }
                    catch { }
                    finally { try { mx.ReleaseMutex(); } catch { } }
                }
                return;
            }
            if (geefDemo)
            {
                try
                {
                    DebenuPDFLibraryDLL1611.PDFLibrary pl =
                        new DebenuPDFLibraryDLL1611.PDFLibrary(
                            System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza.dll"));
                    ((TalbeNia.PDFLibrary)pl).UnlockKey(ObneVio.FB.debenukey);
                    // A saved demo set name is checked if present, otherwise the safe form of the
                    // default name. A missing set is created unless only a refresh was asked; an
                    // existing one is refreshed.
                    string zoekNaam = Settings.Get("Letterhead", "DemoSetName", "");
                    if (!LetterheadWriter.SetNameExists(
                        zoekNaam.Length > 0 ? zoekNaam : LetterheadWriter.SafeName("Demo briefpapier")))
                    {
                        if (!demoVerversen) LetterheadDemoSet.EnsureCreated(pl);
                    }
                    else LetterheadDemoSet.VerversNaTaalwissel(pl);
                }
                catch { }
                return;
            }
            if (geefAdvanced)
            {
                Application.Run(ObneVio.Voorgrond.Bij(new Advance()));
                return;
            }
            // Default mode; a .fabset path from the arguments is handed over for import at start.
            SetsForm form = new SetsForm();
            form.ImporteerBijStart = startBestand;
            Startmeting.Stap("venster");
            Application.Run(ObneVio.Voorgrond.Bij(ObneVio.Startstap.Koppel(form, args, form.Aanwijzen, form.Extra)));
        }
    }
}

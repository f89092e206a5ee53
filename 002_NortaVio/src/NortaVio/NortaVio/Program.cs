/*
 * Reads settings and localized text at startup, records this utility's build timestamp, then acts
 * on each command-line argument in order to park, resume or install the cloud licence, or load a
 * licence from a key or a file. The arguments are scanned twice: first only to find /TOON, which
 * decides whether failures show a message box, then to dispatch. Shared static fields carry the
 * message text, the display flag and the exit code from the helpers back to Main, which hands the
 * code to the process last.
 */
using ObneVio;
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
// File: NortaVio/Program.cs

namespace NortaVio
{
    internal class Program
    {
        #region Variables

        // Variables
        private static string invalidlicff;
        private static string invalidlicfp;
        /// <summary>
        /// Stays 0 unless load_license runs and fails; each licence argument overwrites it, so the
        /// last one processed decides the exit code.
        /// </summary>
        private static int exit_code = 0;
        /// <summary>
        /// Set by the prescan before any argument is dispatched, so a /TOON placed after a licence
        /// key still enables the message.
        /// </summary>
        private static bool toon = false;

        #endregion Variables

        private static void Main(string[] args)
        {
            Handtekening.Controleer();
            Foutvanger.Installeer("NortaVio", false);

            // Get inifile
            FB.IniFile(null);

            // Get Country settings
            ds.cur_land = FB.linivar("Opties", "Country", "001");
            // The country must be stored before trinit and the texts fetched after it, so trkw
            // below works with the chosen country.
            FB.trinit(ds.cur_land);

            // Retrieve tekst
            invalidlicff = FB.trkw("invalidlicff");
            invalidlicfp = FB.trkw("invalidlicfp");

            FB.winivar("Run", "Utility", Get_asm_date());
            FB.Program_use_count("Version_Utility");
            FB.Program_version_date("Version_Utility", Get_asm_date());

            get_exec_parms(args);

            // Set only after every argument has been handled, so it reflects the last licence
            // load.
            Environment.ExitCode = exit_code;
        }

        #region Internal methods

        // Internal methods
        private static string Get_asm_date()
        {
            string format = "yyyy-MM-dd HH:mm:ss";
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            DateTime dt;
            string asm_date;
            // Build counts days from the start of 2000 and Revision counts two-second steps from
            // midnight; for example Revision 30 adds 60 seconds, giving 00:01:00 on the day Build
            // days after that start.
            DateTime ts = new DateTime(2000, 1, 1);
            ts = ts.AddDays(version.Build);

            // Find offset in seconds every 2 secs from midnight.
            dt = ts.AddSeconds(version.Revision * 2);
            asm_date = dt.ToString(format);
            return asm_date;
        }

        private static void get_exec_parms(string[] parms)
        {
            string q = "\"";
            bool done_install = false;
            // Prescan for TOON
            foreach (string parm in parms)
            {
                // Quotes and spaces are stripped here too, so "/toon" in any case or quoting is
                // matched.
                if (parm.Trim().Trim('"').Trim().ToUpperInvariant() == "/TOON")
                    toon = true;
            }

            foreach (string parm in parms)
            {
                string cur_parm = parm.Trim();
                // Only one leading and one trailing quote are removed before trimming again.
                if (cur_parm.StartsWith(q))
                    cur_parm = cur_parm.Substring(1);
                if (cur_parm.EndsWith(q))
                    cur_parm = cur_parm.Substring(0, cur_parm.Length - 1);
                cur_parm = cur_parm.Trim();
                // Arguments that are empty after stripping are skipped.
                if (cur_parm.Length == 0)
                {
                    continue;
                }
                string cck = cur_parm.ToUpperInvariant();

                if (cck == "/PARK")                                    // Gebruiker wil programma parkeren
                    Park();

                else if (cck == "/RESUME")                                    // Naar actieve stand gaan
                    Resume();

                else if (cck == "/UNINSTALL" || cck == "/1" || cck == "/DEACTIVATE")
                    Park();

                else if (cck == "/INSTALL" || cck == "/4" || cck == "/6"
                    || cck == "/ACTIVATE" || cck == "/DEMOLIC")
                {
                    // Any of the install aliases triggers Install at most once per run, however
                    // many are given.
                    if (!done_install)
                        Install();
                    done_install = true;
                }

                else if (cck == "/7" || cck == "/RESET")        // Trial reset
                {
                    continue;
                }
                else if (cck == "/TOON")
                {
                    continue;
                }
                else if (File.Exists(cur_parm))  // It is a file containing control codes concatenated
                    Get_lic_from_file(cur_parm);

                // '... Serienummer of controlcodes? ...............................
                else if (EvrizaCloudLicense.IsCloudKey(cur_parm)                              // Is het geldige Cloud-licensie?
                    || EvrizaLicentiebewijs.IsBewijs(cur_parm)             // Is het geldige Evriza-licensiebewijs?
                    || cur_parm.Length > 50      // Poging tot overname met licentiecode?
                    )
                    load_license(cur_parm);
            }
        }
        private static void Park()
        {
            // Sleutel bewaren zodat Resume zonder dialoog kan slagen.
            string sleutel = EvrizaCloudLicense.HuidigeSleutel();
            // The key is kept and the seat released only when a current key exists; TestReset runs
            // in every case.
            if (sleutel.Length > 0)
            {
                Licentiekluis.Bewaar(sleutel);
                EvrizaCloudLicense.ReleaseSeat();
            }
            EvrizaCloudLicense.TestReset();
        }
        private static bool Resume()
        {
            if (EvrizaCloudLicense.IsActive())
                return true;
            // An empty stored key means nothing was parked, so no registration is tried.
            string k = Licentiekluis.Lees();
            if (k.Length == 0)
                return false;
            EvrizaCloudLicense.RegisterSeat(k);
            // The result comes from the active state after registering rather than from
            // RegisterSeat's own return value.
            return EvrizaCloudLicense.IsActive();
        }
 
        private static void Install()
        {
            // The policy and then the built-in demo are used only when no active licence could be
            // restored.
            if (!Resume())
            {
                Uitrolbeleid.Toepassen("installatie");
                if (!EvrizaCloudLicense.IsActive())
                    EvrizaDemo.StartIngebouwdeDemo();
            }
            // Any exception from reading licence info is discarded, so Install itself does not
            // throw from this call.
            try { FB.Get_license_info(); }
            catch (Exception) { }
        }
        private static void Get_lic_from_file(string arg)
        {
            string cur_parm = arg.Trim();
            if (!File.Exists(cur_parm))
                return;
            string arg_buffer = "";
            foreach (string currentLine in
                            File.ReadAllLines(cur_parm))              /* Read file in 1 slurp */
            {
                string worker = currentLine.TrimEnd('\r', '\n');
                // Lines are joined without separators; lines "AB" and "CD" become "ABCD".
                arg_buffer += worker;
            }

            load_license(arg_buffer);
        }
        private static void load_license(string parm)
        {
            string q = "\"";
            string valkey = parm;                        // Daar pak ik de licentie-string
            if (valkey.StartsWith(q))
                valkey = valkey.Substring(1);
            if (valkey.EndsWith(q))
                valkey = valkey.Substring(0, valkey.Length - 1);
            valkey = valkey.Trim();
            bool geldig;
            // Cloud keys are checked first, then proof strings, and anything else goes to the
            // takeover attempt.
            if (EvrizaCloudLicense.IsCloudKey(valkey))
                geldig = EvrizaCloudLicense.RegisterSeat(valkey) == EvrizaCloudLicense.Status.Active;
            else if (EvrizaLicentiebewijs.IsBewijs(valkey))
                geldig = EvrizaCloudLicense.ActiveerBewijs(valkey) == EvrizaCloudLicense.Status.Active;
            else
                geldig = EvrizaCloudLicense.ProbeerOvernameMetCode(valkey);      // oude legacy
            // Failure gives exit code 4; a later successful licence argument resets it to 0.
            exit_code = geldig ? 0 : 4;
            if (!geldig && toon)
                _ = MessageBox.Show(invalidlicff, "Nortavio");      // Melding tonen
        }
        /// <summary>
        /// Holds two static string properties; cur_land is filled from the ini setting in Main.
        /// </summary>
        public class ds
        {
            public static string land { get; set; } // programmaland
            public static string cur_land { get; set; } // instelling voor land
        }

        #endregion Internal methods
    }
}

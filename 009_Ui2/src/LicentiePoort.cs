using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace PDFixer.Ui2
{
    // Eén licentie-poort op de DLL: de DLL bepaalt of PDFixer mag verwerken.
    internal static class LicentiePoort
    {
        // Voor wie wil horen dat de licentie mogelijk is gewijzigd.
        public static event EventHandler LicentieMogelijkGewijzigd;

        /// <summary>
        /// Copied to a local so that a listener unsubscribing between the check and the call cannot
        /// leave it null.
        /// </summary>
        private static void MeldGewijzigd()
        {
            // Een luisteraar die faalt, mag de aanroeper niet laten omvallen.
            EventHandler eh = LicentieMogelijkGewijzigd;
            if (eh != null)
            {
                // If one listener throws, the listeners after it in the invocation list are not
                // called.
                try { eh(null, EventArgs.Empty); }
                catch { /* een luisteraar mag dit niet omverhalen */ }
            }
        }

        public static bool MagOpslaan(IWin32Window eigenaar)
        {
            bool mag;
            try
            {
                // Any exception from the DLL counts as refusal.
                mag = ObneVio.FB.Processing_Allowed(null);
            }
            catch { mag = false; }
            // Geweigerd: zeg waarom (de stille variant hieronder zegt niets).
            if (!mag) MessageBox.Show(eigenaar, PDFixer.Lang.Get("clnovalidlic"), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return mag;
        }

        // De stille variant: laat geen eigen venster zien.
        public static bool MagOpslaanStil()
        {
            try { return ObneVio.FB.Processing_Allowed(null); }
            catch { return false; }
        }

        // Leeg met een licentie; anders de resterende proefdagen, of dat de proef voorbij is (als het dashboard).
        public static string TrialTekst()
        {
            try
            {
                string type = FB.Linivar_hash("LicProc", "License_Type", "0", "License_type");
                // Types "1" and "2", or an active cloud licence, count as licensed and give an
                // empty text.
                if (type == "1" || type == "2" || EvrizaCloudLicense.IsActive()) return "";
                int dagen = EvrizaDemo.DaysLeft();
                // Zero or negative days fall through to the expired text.
                if (dagen > 0) return string.Format(TekstFlyout.Vertaal("ui2_trial_days", "Proefversie: nog {0} dagen"), dagen);
                string meld = FB.trkw("licevalexp");
                // "*" is treated like an empty message and replaced by the translated fallback.
                return string.IsNullOrEmpty(meld) || meld == "*" ? TekstFlyout.Vertaal("ui2_trial_over", "Proefperiode verlopen") : meld.Trim();
            }
            catch { return ""; }
        }

        // Het licentievenster van de suite (Evriza_License.exe /invoeren, als het dashboard); daarna de stand opnieuw nagaan.
        public static void ToonLicentieVenster(IWin32Window eigenaar)
        {
            // Looked up next to the application's own base directory, not in the working
            // directory.
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Evriza_License.exe");
            try
            {
                if (!File.Exists(exe))
                {
                    MessageBox.Show(eigenaar, "Evriza_License.exe" + Environment.NewLine + Environment.NewLine + FB.trkw("DASHB_NOTFOUND"),
                        "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                Process p = Process.Start(exe, "/invoeren");
                // Process.Start can return null. The licence is then not re-checked.
                if (p == null) return;
                Control c = eigenaar as Control;
                // Without this, Exited is never raised.
                p.EnableRaisingEvents = true;
                p.Exited += (s, e) =>
                {
                    // Listeners are notified even when re-reading the licence info fails.
                    Action klaar = () => { try { FB.Get_license_info(); } catch { } MeldGewijzigd(); };
                    try
                    {
                        // Is het venster intussen dicht (zoals het afdrukvenster), dan via het hoofdvenster.
                        if (c == null || c.IsDisposed) c = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
                        // BeginInvoke needs a created handle. Otherwise the work runs directly on
                        // the exit thread.
                        if (c != null && !c.IsDisposed && c.IsHandleCreated) c.BeginInvoke(klaar);
                        else klaar();
                    }
                    catch (InvalidOperationException) { /* venster net dicht */ }
                };
            }
            catch (Exception ex)
            {
                MessageBox.Show(eigenaar, ex.Message, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Bestaat er een eigen licentievenster? Voor de knoptekst.
        public static bool HeeftEigenLicentieUi
        {
            // Always false.
            get { return false; }
        }
    }
}

/*
 * Shows a one-time Yes/No message saying the letterhead now lives in the set "Standaard", and
 * returns true only for Yes. Nothing is shown while Standaard_set is empty or once HuisstijlGemeld
 * is "1". The flag is written before the box opens, so the message counts as shown even if the
 * dialog never completes. Built-in texts replace translations that come back as "*" or empty.
 */
using System;
using System.Windows.Forms;

namespace ObneVio
{
    public static class Huisstijlmelding
    {
        // Meldt eenmalig dat het briefpapier naar de set "Standaard" is verhuisd.
        public static bool Tonen(IWin32Window eigenaar)
        {
            try
            {
                FB.IniFile(null);
                if (FB.linivar("Overlay_DB", "Standaard_set", "").Length == 0) return false;
                if (FB.linivar("Opties", "HuisstijlGemeld", "0") == "1") return false;
                string tekst = FB.trkw("HUISSTIJL_VERHUISD");
                if (tekst == "*" || tekst == "") tekst = "Je briefpapier staat nu in Briefpapiersets, als de set \"Standaard\". Alles staat er precies zo als je het had; je hoeft niets te doen.\n\nWil je het nu bekijken?";
                string titel = FB.trkw("HUISSTIJL_VERHUISD_TITEL");
                if (titel == "*" || titel == "") titel = "Evriza PDF Creator";
                FB.winivar("Opties", "HuisstijlGemeld", "1");
                return MessageBox.Show(eigenaar, tekst, titel, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes;
            }
            catch (Exception) { return false; }
        }
    }
}

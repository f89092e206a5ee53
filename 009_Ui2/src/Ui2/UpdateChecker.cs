using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>
    /// Zoekt een nieuwere versie van PDFixer in de updatemap die in de instellingen staat (Opties\UpdateMap, bv. een
    /// netwerkshare van de beheerder): het nieuwste installatieprogramma (&lt;programmanaam&gt;*.exe) met een hogere bestandsversie.
    /// Zonder map wordt niets gezocht.
    /// </summary>
    internal static class UpdateChecker
    {
        public static string CurrentVersion
        {
            get { return typeof(UpdateChecker).Assembly.GetName().Version.ToString(); }
        }

        public static string LatestVersion { get; private set; }

        /// <summary>Het volledige pad van het gevonden installatieprogramma.</summary>
        public static string DownloadFilename { get; private set; }

        /// <summary>Zoekt op de achtergrond; <paramref name="nieuwer"/> volgt alleen als er een nieuwere versie is.</summary>
        public static void CheckAsync(Action nieuwer)
        {
            string map = Settings.Get("Opties", "UpdateMap", "");
            if (map.Length == 0) return;
            var t = new Thread(() =>
            {
                try
                {
                    if (!Directory.Exists(map)) return;
                    string beste = null, versie = CurrentVersion;
                    foreach (string f in Directory.GetFiles(map, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "*.exe"))
                    {
                        string v = FileVersionInfo.GetVersionInfo(f).FileVersion;
                        if (string.IsNullOrEmpty(v) || ObneVio.FB.VergelijkVersies(v, versie) <= 0) continue;
                        beste = f; versie = v;
                    }
                    if (beste == null) return;
                    LatestVersion = versie;
                    DownloadFilename = beste;
                    if (nieuwer != null) nieuwer();
                }
                catch (Exception) { }
            });
            t.IsBackground = true;
            t.Name = "updatecontrole";
            t.Start();
        }
    }
}

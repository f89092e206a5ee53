using System;
using System.IO;
using System.Windows.Forms;

namespace PDFixer
{
    /// <summary>
    /// Of PDFixer als pakket (Microsoft Store, MSIX) draait: dan staat het programma in ...\WindowsApps\&lt;pakketmap&gt;,
    /// met als mapnaam Naam_Versie_Architectuur_Resource_UitgeverId.
    /// </summary>
    internal static class PackageContext
    {
        private static string Pakketmap
        {
            get
            {
                try
                {
                    DirectoryInfo d = new DirectoryInfo(Path.GetDirectoryName(Application.ExecutablePath));
                    for (; d != null && d.Parent != null; d = d.Parent)
                        if (d.Parent.Name.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase)) return d.Name;
                }
                catch (Exception) { }
                return null;
            }
        }

        public static bool IsPackaged { get { return Pakketmap != null; } }

        /// <summary>De familienaam van het pakket (Naam_UitgeverId), of "" buiten een pakket.</summary>
        public static string FamilyName
        {
            get
            {
                string[] delen = (Pakketmap ?? "").Split('_');
                return delen.Length >= 5 ? delen[0] + "_" + delen[delen.Length - 1] : "";
            }
        }
    }
}

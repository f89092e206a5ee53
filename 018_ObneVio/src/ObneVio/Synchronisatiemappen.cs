/*
 * Converts file paths into portable keys relative to synced folders, and back again. Wortels
 * collects roots from OneDrive accounts and environment variables, SharePoint sync mounts and
 * Dropbox info.json files. It drops repeated paths and sorts the roots longest path first. Setting
 * Vast replaces that discovery, which otherwise runs again on every call. Draagbaar writes
 * kind|id|relative path for the first root that contains a path, Los resolves such a key on the
 * current machine, and NaarUnc rewrites a mapped drive letter to its network share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ObneVio
{
    public static class Synchronisatiemappen
    {
        public sealed class Wortel
        {
            public string Soort = "";
            public string Id = "";
            public string Pad = "";
        }

        /// <summary>
        /// When not null, Wortels returns this list as it is, without discovery or sorting.
        /// </summary>
        public static List<Wortel> Vast;

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        public static List<Wortel> Wortels()
        {
            if (Vast != null) return Vast;
            var lijst = new List<Wortel>();
            try { OneDrive(lijst); } catch { }
            try { SharePoint(lijst); } catch { }
            try { Dropbox(lijst); } catch { }
            // Longest paths come first, so a root nested inside another wins in Draagbaar.
            lijst.Sort((a, b) => b.Pad.Length.CompareTo(a.Pad.Length));
            return lijst;
        }

        private static void OneDrive(List<Wortel> lijst)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive\Accounts"))
            {
                if (rk != null)
                    foreach (string accountTak in rk.GetSubKeyNames())
                    {
                        using (RegistryKey acc = rk.OpenSubKey(accountTak))
                        {
                            string pad = acc == null ? null : acc.GetValue("UserFolder") as string;
                            if (string.IsNullOrEmpty(pad)) continue;
                            bool business = accountTak.StartsWith("Business", StringComparison.OrdinalIgnoreCase);
                            // Account subkeys starting with "Business" are business roots. The id
                            // is the last name of the folder.
                            Voeg(lijst, business ? "onedrive-business" : "onedrive-personal", Path.GetFileName(pad.TrimEnd('\\')), pad);
                        }
                    }
            }
            // Environment variables add a root only when no listed root already has the same path,
            // because Voeg skips duplicates.
            Voeg(lijst, "onedrive-business", null, Environment.GetEnvironmentVariable("OneDriveCommercial"));
            Voeg(lijst, "onedrive-personal", null, Environment.GetEnvironmentVariable("OneDriveConsumer"));
        }

        private static void SharePoint(List<Wortel> lijst)
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\SyncEngines\Providers\OneDrive"))
            {
                if (rk == null) return;
                foreach (string tak in rk.GetSubKeyNames())
                {
                    using (RegistryKey k = rk.OpenSubKey(tak))
                    {
                        if (k == null) continue;
                        string mount = k.GetValue("MountPoint") as string;
                        string url = k.GetValue("UrlNamespace") as string;
                        if (string.IsNullOrEmpty(mount) || string.IsNullOrEmpty(url)) continue;
                        // URL namespaces containing /personal/ are skipped. The remaining mounts
                        // become sharepoint roots, with the URL minus its trailing slash as id.
                        if (url.IndexOf("/personal/", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                        Voeg(lijst, "sharepoint", url.TrimEnd('/'), mount);
                    }
                }
            }
        }

        /// <summary>
        /// Captures the key, personal or business, and the escaped path string inside an object
        /// without nested braces. Regex.Unescape then turns doubled backslashes into single ones.
        /// </summary>
        private static readonly Regex _dropbox = new Regex(
            "\"(personal|business)\"\\s*:\\s*\\{[^{}]*?\"path\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"",
            RegexOptions.CultureInvariant);

        private static void Dropbox(List<Wortel> lijst)
        {
            foreach (Environment.SpecialFolder f in new[] { Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData })
            {
                string json = Path.Combine(Environment.GetFolderPath(f), @"Dropbox\info.json");
                if (!File.Exists(json)) continue;
                string inhoud = File.ReadAllText(json, Encoding.UTF8);
                foreach (Match m in _dropbox.Matches(inhoud))
                    Voeg(lijst, "dropbox-" + m.Groups[1].Value, "", Regex.Unescape(m.Groups[2].Value));
            }
        }

        private static void Voeg(List<Wortel> lijst, string soort, string id, string pad)
        {
            // Paths are compared after trimming trailing backslashes, case-insensitively, and the
            // first root for a path wins. A null id becomes the folder's last name, while an empty
            // id stays empty.
            if (string.IsNullOrEmpty(pad)) return;
            pad = pad.TrimEnd('\\');
            if (id == null) id = Path.GetFileName(pad);
            foreach (Wortel w in lijst)
                if (string.Equals(w.Pad, pad, StringComparison.OrdinalIgnoreCase)) return;
            lijst.Add(new Wortel { Soort = soort, Id = id ?? "", Pad = pad });
        }

        /// <summary>
        /// Example: take a root C:\Sync\OneDrive of kind onedrive-personal with id OneDrive.
        /// C:\Sync\OneDrive\Docs\a.pdf gives onedrive-personal|OneDrive|Docs\a.pdf, and the root
        /// itself gives onedrive-personal|OneDrive|. A path outside every root, or one GetFullPath
        /// rejects, gives an empty string.
        /// </summary>
        public static string Draagbaar(string pad)
        {
            if (string.IsNullOrEmpty(pad)) return "";
            string absoluut;
            try { absoluut = Path.GetFullPath(pad); } catch { return ""; }
            foreach (Wortel w in Wortels())
            {
                string voorvoegsel = w.Pad.TrimEnd('\\') + "\\";
                if (absoluut.StartsWith(voorvoegsel, StringComparison.OrdinalIgnoreCase))
                    return w.Soort + "|" + w.Id + "|" + absoluut.Substring(voorvoegsel.Length);
                if (string.Equals(absoluut.TrimEnd('\\'), w.Pad, StringComparison.OrdinalIgnoreCase))
                    return w.Soort + "|" + w.Id + "|";
            }
            return "";
        }

        public static string Los(string sleutel)
        {
            if (string.IsNullOrEmpty(sleutel)) return null;
            // Splitting into at most three parts keeps everything after the second bar as the
            // relative path.
            string[] delen = sleutel.Split(new[] { '|' }, 3);
            if (delen.Length != 3) return null;
            Wortel gekozen = null;
            foreach (Wortel w in Wortels())
            {
                if (!string.Equals(w.Soort, delen[0], StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(w.Id, delen[1], StringComparison.OrdinalIgnoreCase)) { gekozen = w; break; }
                // An exact id match wins and stops the search. For personal and dropbox kinds, the
                // first root of that kind is the fallback when no id matches.
                if (gekozen == null && (delen[0].EndsWith("-personal") || delen[0].StartsWith("dropbox"))) gekozen = w;
            }
            if (gekozen == null) return null;
            return delen[2].Length == 0 ? gekozen.Pad : Path.Combine(gekozen.Pad, delen[2]);
        }

        /// <summary>
        /// Only drive-letter paths are tried. A nonzero result from WNetGetConnection or an
        /// exception returns the path unchanged. Example: Z:\map\a.pdf, with Z: mapped to
        /// \\host\share, gives \\host\share\map\a.pdf.
        /// </summary>
        public static string NaarUnc(string pad)
        {
            if (string.IsNullOrEmpty(pad) || pad.Length < 2 || pad[1] != ':') return pad;
            try
            {
                var steektocht = new StringBuilder(512);
                int len = steektocht.Capacity;
                if (WNetGetConnection(pad.Substring(0, 2), steektocht, ref len) != 0) return pad;
                string rest = pad.Length > 2 ? pad.Substring(2).TrimStart('\\') : "";
                return rest.Length == 0 ? steektocht.ToString() : Path.Combine(steektocht.ToString(), rest);
            }
            catch { return pad; }
        }
    }
}

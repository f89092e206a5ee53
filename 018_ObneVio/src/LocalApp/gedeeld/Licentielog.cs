/*
 * Appends one line per event to licentie.log in the local storage folder, holding UTC time,
 * process name, the caller's text and the current thread's trace id if one is set. Writes are
 * serialized by a lock, the file restarts once it passes 256 KB, and every failure is swallowed so
 * logging never throws.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace ObneVio
{
    /// <summary>
    /// Eigen licentie-tekstlog in %LocalAppData%\Fabreasy\licentie.log (1 regel per gebeurtenis, opnieuw begonnen boven 256 KB, elke fout sluikt — de Add-in start ook als het log niet kan).
    /// </summary>
    public static class Licentielog
    {
        private const long MAX = 256 * 1024;
        private static readonly object slot = new object();

        public static string Pad { get { return Path.Combine(Opslagplek.Lokaal, "licentie.log"); } }

        /// <summary>
        /// Logs only the first 8 hex characters of the key's SHA-256 hash, never the key itself.
        /// </summary>
        public static string Sleutel(string key)
        {
            if (string.IsNullOrEmpty(key)) return "sleutel (geen)";
            var h = CloudToken.SleutelHash(key);
            return "sleutel " + (h.Length >= 8 ? h.Substring(0, 8) : h);
        }

        public static void Schrijf(string tekst)
        {
            try
            {
                string host = "?";
                try { host = Process.GetCurrentProcess().ProcessName; } catch (Exception) { }
                string spoor = Spoor.Laatste;
                // Invariant culture keeps the timestamp format independent of the user's locale.
                string regel = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                    + " | " + host + " | " + tekst + (spoor.Length > 0 ? " | trace=" + spoor : "");
                lock (slot)
                {
                    Directory.CreateDirectory(Opslagplek.Lokaal);
                    try
                    {
                        // The size is checked before appending, so the file can end up one line
                        // over MAX. A failed delete is swallowed on its own so the append still
                        // runs.
                        if (File.Exists(Pad) && new FileInfo(Pad).Length > MAX) File.Delete(Pad);
                    }
                    catch (Exception) { }
                    File.AppendAllText(Pad, regel + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }
    }
}

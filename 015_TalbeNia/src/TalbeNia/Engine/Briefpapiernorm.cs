using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using TalbeNia;
using Microsoft.Win32;

namespace TalbeNia
{
    /// <summary>
    /// De norm voor briefpapier. De waarschuwing komt standaard op 1 MB en is
    /// instelbaar in het register, tot de harde grens van 7 MB.
    /// </summary>
    public static class Briefpapiernorm
    {
        /// <summary>De standaard waarschuwingsgrens, in kilobytes.</summary>
        public const int RICHTLIJN_KB = 1024;

        /// <summary>De harde bovengrens, in kilobytes.</summary>
        public const int MAXIMUM_KB = 7168;

        /// <summary>De grens voor een trage pagina, in milliseconden.</summary>
        public const int TRAAG_MS = 500;

        /// <summary>De grens voor een te trage pagina, in milliseconden.</summary>
        public const int TE_TRAAG_MS = 1000;

        /// <summary>De standaardcompressie voor het importeren.</summary>
        public const int STAND_IMPORT = 3;

        /// <summary>De standaardcompressie voor het normaliseren en verkleinen.</summary>
        public const int STAND_VERKLEINEN = 2;

        /// <summary>Het maximum in bytes.</summary>
        public static long Maximum()
        {
            // 7168 × 1024 = 7,340,032 bytes. The cast to long comes before the multiplication.
            return (long)MAXIMUM_KB * 1024;
        }

        /// <summary>
        /// De waarschuwingsgrens van het bestandsformaat, in bytes. De norm is
        /// 1 MB; de waarde MaxBriefpapierKB onder tak\Opties mag hem zetten,
        /// tot het maximum.
        /// </summary>
        public static long Richtlijn(string tak)
        {
            var kb = RICHTLIJN_KB;
            try
            {
                using (var opties = Registry.CurrentUser.OpenSubKey(tak + @"\Opties"))
                {
                    var ruw = opties == null ? null : opties.GetValue("MaxBriefpapierKB") as string;
                    // Only a string value counts, because any other registry type becomes null
                    // through "as string". TryParse leaves kb at 0 when it fails, so a missing,
                    // textual, zero or negative value falls back to 1024 KB. A value of 9000 is
                    // capped at 7168.
                    if (ruw != null && int.TryParse(ruw, out kb) && kb > 0) kb = Math.Min(kb, MAXIMUM_KB);
                    else kb = RICHTLIJN_KB;
                }
            }
            catch { kb = RICHTLIJN_KB; }
            return (long)kb * 1024;
        }

        /// <summary>
        /// Hoe lang het renderen van pagina 1 duurt, in milliseconden; -1 bij
        /// een fout.
        /// </summary>
        public static long Weergavetijd(string pad)
        {
            try
            {
                var bytes = System.IO.File.ReadAllBytes(pad);
                // The clock starts after the file is read, so only the rendering is timed.
                var w = Stopwatch.StartNew();
                PdfiumRenderer.RenderPageRaw(bytes, 1, 150);
                return w.ElapsedMilliseconds;
            }
            catch { return -1; }
        }

        /// <summary>
        /// Een hash op de inhoud van een bestand, zonder de metagegevens die
        /// bij elke opslag veranderen.
        ///
        /// /ModDate, /CreationDate en /ID vallen weg, en de XMP-datums en
        /// -identificaties evenzo. Het bestand wordt als Latin-1 gelezen.
        /// </summary>
        public static string InhoudsHash(byte[] b)
        {
            // Latin-1 maps each byte to one char and back, so the text round-trips exactly. Only
            // the matched metadata differs from the input bytes.
            var lat1 = Encoding.GetEncoding(28591);
            var txt = lat1.GetString(b);
            txt = _vluchtig.Replace(txt, "");
            using (var md = MD5.Create())
                return BitConverter.ToString(md.ComputeHash(lat1.GetBytes(txt)));
        }

        public static string InhoudsHash(string pad)
        {
            return InhoudsHash(System.IO.File.ReadAllBytes(pad));
        }

        /// <summary>
        /// The \2 and \3 back-references make the closing XMP tag match its opening tag.
        /// </summary>
        private static readonly Regex _vluchtig = new Regex(
            @"/(ModDate|CreationDate)\s*\([^)]*\)" +
            @"|/ID\s*\[[^\]]*\]" +
            @"|<xmp:(ModifyDate|MetadataDate|CreateDate)>[^<]*</xmp:\2>" +
            @"|<xmpMM:(DocumentID|InstanceID)>[^<]*</xmpMM:\3>",
            RegexOptions.CultureInvariant);
    }
}

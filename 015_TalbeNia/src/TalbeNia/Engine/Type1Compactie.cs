/*
 * Finds font descriptors whose FontFile or Type1C FontFile3 programs decode to identical bytes and
 * makes them share one program object. A first pass hashes each referenced program once per object
 * number, remembers which number first carried each hash, records every descriptor entry it could
 * hash and tallies counts and stored sizes in res. A second pass then points the remaining entries
 * at the kept number and drops the duplicate objects and their generations from doc. The rewiring
 * waits until the scan is over, so no object is removed while doc.Objects.Values is still being
 * walked.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using TalbeNia.Cos;

namespace TalbeNia
{
    /// <summary>
    /// Deelt de Type 1-programma's (FontFile, en FontFile3 voor Type1C) die een document
    /// meermaals meelevert: fontbeschrijvingen met een bytegelijk programma wijzen daarna
    /// naar één object, de andere exemplaren vervallen.
    /// </summary>
    internal static class Type1Compactie
    {
        public static void Compacteer(PdfDocument doc, FontCompactie.Resultaat res)
        {
            var eerste = new Dictionary<string, int>(StringComparer.Ordinal);   // inhoud → te houden programma
            var gezien = new Dictionary<int, string>();                          // programma → inhoud
            var beschrijvingen = new List<KeyValuePair<PdfDict, string>>();
            using (var sha = SHA256.Create())
            {
                foreach (var o in doc.Objects.Values)
                {
                    var d = o as PdfDict;
                    if (d == null || d.NameValue("Type") != "FontDescriptor") continue;
                    foreach (string sleutel in new[] { "FontFile", "FontFile3" })
                    {
                        var r = d.Get(sleutel) as PdfRef;
                        var s = r != null ? doc.Resolve(r) as PdfStream : null;
                        // A FontFile3 stream counts only with Subtype Type1C; other FontFile3
                        // programs are left alone.
                        if (s == null || (sleutel == "FontFile3" && s.Dict.NameValue("Subtype") != "Type1C")) continue;
                        string inhoud;
                        if (!gezien.TryGetValue(r.Num, out inhoud))
                        {
                            // The key name prefixes the hash, so a FontFile and a FontFile3 with
                            // equal decoded bytes are never merged; if decoding fails, this entry
                            // is skipped and neither counted nor rewired.
                            try { inhoud = sleutel + Convert.ToBase64String(sha.ComputeHash(s.GetDecoded(doc.Resolve))); }
                            catch (Exception) { continue; }
                            gezien[r.Num] = inhoud;
                            // Before-counts grow once per distinct program object, after-counts
                            // only for the first object with a given hash: three 40 000-byte
                            // copies of one program give 3 and 120 000 before, 1 and 40 000 after.
                            res.ProgrammasVoor++;
                            res.BytesVoor += s.Raw.Length;
                            if (!eerste.ContainsKey(inhoud))
                            {
                                eerste[inhoud] = r.Num;
                                res.ProgrammasNa++;
                                res.BytesNa += s.Raw.Length;
                            }
                        }
                        // Counted per descriptor entry, including entries whose program object was
                        // already hashed for another descriptor.
                        res.Descriptors++;
                        beschrijvingen.Add(new KeyValuePair<PdfDict, string>(d, sleutel));
                    }
                }
            }
            foreach (var kv in beschrijvingen)
            {
                // The cast holds because only entries with a reference were recorded in the first
                // pass, and each of those has a hash in gezien.
                int num = ((PdfRef)kv.Key.Get(kv.Value)).Num, houden = eerste[gezien[num]];
                if (num == houden) continue;
                // The new reference always carries generation 0.
                kv.Key.Set(kv.Value, new PdfRef(houden, 0));
                doc.Objects.Remove(num);
                doc.Gens.Remove(num);
            }
        }
    }
}

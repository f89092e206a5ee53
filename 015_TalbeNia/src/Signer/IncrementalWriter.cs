using System.Collections.Generic;
using System.Globalization;
using System.IO;
using TalbeNia.Cos;

namespace TalbeNia.Signing {
    /// <summary>
    /// Schrijft een incrementele toevoeging aan een bestaand PDF
    /// (PDF 1.7 par. 7.5.6): nieuwe of gewijzigde objecten achteraan, een
    /// nieuwe xref-sectie met /Prev naar de vorige, een nieuwe trailer,
    /// nooit het origineel herschreven.
    /// </summary>
    internal static class IncrementalWriter {
        /// <summary>De laatste startxref-waarde, om die als /Prev te gebruiken.</summary>
        public static long FindStartxref(byte[] d) {
            byte[] marker = Latin1("startxref");
            // This scans backwards, so the last startxref in the file, the newest revision, wins.
            for (int i=d.Length-marker.Length; i>=0; i--) {
                bool match = true;
                for (int j=0; j<marker.Length; j++) if (d[i+j]!=marker[j]) { match=false; break; }
                if (!match) continue;
                int k = i + marker.Length;
                while (k<d.Length && (d[k]==' ' || d[k]=='\n' || d[k]=='\r' || d[k]=='\t')) k++;
                long val = 0; bool any=false;
                // An occurrence without digits after it is skipped, and the search continues
                // further back.
                while (k<d.Length && d[k]>='0' && d[k]<='9') { val = val*10 + (d[k]-'0'); k++; any=true; }
                if (any) return val;
            }
            throw new PdfException("startxref van het origineel niet gevonden");
        }

        /// <summary>
        /// The body must already be fully encoded; only the obj and endobj framing is added here.
        /// </summary>
        public static void WriteObject(MemoryStream ms, int num, int gen, byte[] body) {
            Ascii(ms, num + " " + gen + " obj\n");
            ms.Write(body, 0, body.Length);
            Ascii(ms, "\nendobj\n");
        }
        public static void WriteXref(MemoryStream ms, SortedDictionary<int,long> offsets, Dictionary<int,int> gens,
                                     int catalogNum, long prevStartxref, int size, long xrefPos, PdfObject id) {
            WriteXref(ms, offsets, gens, catalogNum, prevStartxref, size, xrefPos, id, null);
        }
        /// <summary>
        /// Zo, maar met optioneel /Encrypt in de trailer van de herziening. Nodig wanneer een
        /// versleuteld PDF een ondertekening krijgt: `encrypt` wordt zo in de trailer gezet.
        /// </summary>
        public static void WriteXref(MemoryStream ms, SortedDictionary<int,long> offsets, Dictionary<int,int> gens,
                                     int catalogNum, long prevStartxref, int size, long xrefPos, PdfObject id, PdfObject encrypt) {
            Ascii(ms, "xref\n");
            // Eén subsectie per aaneengesloten reeks objectnummers.
            var order = new List<int>(offsets.Keys);
            // Consecutive numbers share one subsection: keys 5, 6, 7 and 12 give "5 3" and "12 1".
            // The ascending keys of the SortedDictionary make this grouping possible.
            for (int i=0;i<order.Count;) {
                int start=i, prev=order[i];
                while (i+1<order.Count && order[i+1]==prev+1) { i++; prev=order[i]; }
                Ascii(ms, order[start] + " " + (i-start+1) + "\n");
                for (int k=start;k<=i;k++) {
                    // An object without a recorded generation is written with generation 0.
                    int g = gens.ContainsKey(order[k]) ? gens[order[k]] : 0;
                    // Each entry is exactly 20 bytes, 10-digit offset, space, 5-digit generation,
                    // " n " and newline, as the xref format requires.
                    Ascii(ms, offsets[order[k]].ToString("D10",CultureInfo.InvariantCulture) + " "
                        + g.ToString("D5",CultureInfo.InvariantCulture) + " n \n");
                }
                i++;
            }
            var t = new PdfDict();
            t.Set("Size", new PdfNumber(size));
            t.Set("Root", new PdfRef(catalogNum, 0));
            // /Prev links this section to the previous xref section, so readers still find the
            // unchanged objects.
            t.Set("Prev", new PdfNumber(prevStartxref));
            if (id!=null) t.Set("ID", id);
            if (encrypt!=null) t.Set("Encrypt", encrypt);
            Ascii(ms, "trailer\n");
            byte[] td = PdfWriter.EncodeValue(t);
            ms.Write(td, 0, td.Length);
            // xrefPos must be the byte offset of the "xref" keyword counted from the start of the
            // whole file.
            Ascii(ms, "\nstartxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
        }

        /// <summary>
        /// Latin-1 writes one byte per character, so byte counts equal string lengths.
        /// </summary>
        public static byte[] Latin1(string s) { return PdfText.Latin1.GetBytes(s); }
        public static void Ascii(MemoryStream ms, string s) { byte[] b = Latin1(s); ms.Write(b,0,b.Length); }
    }
}

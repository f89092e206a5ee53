/*
 * Makes an unencrypted reading copy of a password-protected PDF, checks it against the sent file,
 * and writes the text of the control file for a signed document. Maak opens the original with the
 * password, decrypts it and saves it. Vergelijk loads both files and collects the objects
 * reachable from each trailer. It pairs those objects by object number and compares a normalised
 * text form of each, built by Vorm, Schrijf and SchrijfDict. VergelijkingTekst turns the resulting
 * Vergelijking into report lines, and ControleTekst places them in the control text next to
 * SHA-256 hashes of the files on disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TalbeNia;
using TalbeNia.Cos;

namespace ObneVio
{
    // Maakt van een document met wachtwoord het leesexemplaar voor de klant: hetzelfde document,
    // maar zonder versleuteling.
    public static class Leesexemplaar
    {
        public static bool Maak(string origineel, string wachtwoord, string uit, out string fout)
        {
            // fout is set to empty first so that every return path leaves a defined value; callers
            // read it only when the result is false.
            fout = "";
            try
            {
                PDFLibrary lib = new PDFLibrary();
                // A null password is passed as an empty string. LoadFromFile and SaveToFile count
                // as successful only when they return 1; any other value ends the method with the
                // library's last error code in fout.
                if (lib.LoadFromFile(origineel, wachtwoord ?? "") != 1)
                    { fout = "openen mislukt (" + lib.LastErrorCode() + ")"; return false; }
                // The return value of Decrypt is not checked, so a failed decryption only shows up
                // later, when Vergelijk reports the reading copy as encrypted or different.
                lib.Decrypt();
                if (lib.SaveToFile(uit) != 1)
                    { fout = "opslaan mislukt (" + lib.LastErrorCode() + ")"; return false; }
                return true;
            }
            catch (Exception ex) { fout = ex.Message; return false; }
        }

        // Leest beide bestanden in en vergelijkt alles wat de inhoud bepaalt. Dat is iedere
        // indirect object, behalve de twee plaatsen waarvan de verschillen onvermijdelijk en
        // juist zijn: de documenteigenschappen (daar staat de producerregel van de software) en
        // de handtekeningen van het kantoor (die zitten alleen in het verzonden bestand; een
        // handtekening hoort bij de exacte bytes). Een serializer hoeft dus niet te worden
        // vastgepind: iets dat anders blijft dan het origineel valt hier op, in plaats van
        // te verdwijnen.
        public static Vergelijking Vergelijk(string origineel, string wachtwoord, string lees)
        {
            Vergelijking v = new Vergelijking();
            try
            {
                PdfDocument orig = PdfDocument.LoadFile(origineel, wachtwoord ?? "");
                PdfDocument les = PdfDocument.LoadFile(lees, "");
                // A copy that still needs decryption is rejected before any counting, leaving
                // Gelijk false.
                if (les.WasEncrypted) { v.Fout = "het leesexemplaar is versleuteld"; return v; }

                // The count returned here becomes HandtekeningenWeg. The call runs before
                // Bereikbaar, so reachability and comparison see the original as this call leaves
                // it.
                v.HandtekeningenWeg = orig.RemoveSignatures();
                v.Paginas = les.Pages.Count;
                if (orig.Pages.Count != les.Pages.Count)
                    v.Details.Add("pagina's " + orig.Pages.Count + " / " + les.Pages.Count);

                // Objects are paired by number alone, so the reading copy must keep the original's
                // object numbers. A writer that renumbers objects would produce only "alleen in"
                // entries and no matches.
                HashSet<int> bereikOrig = Bereikbaar(orig);
                HashSet<int> bereikLees = Bereikbaar(les);
                // RefNum yields 0 when the trailer has no Info reference. Zero therefore means "no
                // document properties" in the checks below.
                int infoOrig = RefNum(orig.Trailer.Get("Info"));
                int infoLees = RefNum(les.Trailer.Get("Info"));

                foreach (int num in bereikOrig)
                {
                    if (!bereikLees.Contains(num))
                        { v.AlleenOrigineel++; Detail(v, "alleen in het origineel: " + num); continue; }

                    v.Objecten++;
                    // The Producer entry is ignored only when this object is the Info dictionary
                    // in both files. If object 7 is Info in one file but not in the other,
                    // Producer counts.
                    bool info = (num == infoOrig && num == infoLees);
                    if (Vorm(orig, orig.Objects[num], info) != Vorm(les, les.Objects[num], info))
                        { v.Verschillend++; Detail(v, "object " + num + " verschilt"); }
                }
                foreach (int num in bereikLees)
                {
                    if (bereikOrig.Contains(num)) continue;
                    PdfDict los = les.Objects[num] as PdfDict;
                    // De documenteigenschappen mogen alleen door de producerregel verschillen.
                    if (num == infoLees && infoOrig == 0 && los != null && AlleenProducent(los)) continue;
                    v.AlleenLeesexemplaar++;
                    Detail(v, "alleen in het leesexemplaar: " + num);
                }

                // The catalogue is compared separately, in addition to any reachable objects that
                // share its number.
                if (Vorm(orig, orig.Catalog, false) != Vorm(les, les.Catalog, false))
                    { v.Verschillend++; Detail(v, "catalogus verschilt"); }

                // Objecten > 0 makes a comparison with no paired objects count as not equal. For
                // example, two files whose reachable objects share no numbers give Gelijk false
                // even with zero differences.
                v.Gelijk = v.Verschillend == 0 && v.AlleenOrigineel == 0 && v.AlleenLeesexemplaar == 0
                           && orig.Pages.Count == les.Pages.Count && v.Objecten > 0;
            }
            catch (Exception ex) { v.Fout = ex.Message; v.Gelijk = false; }
            return v;
        }

        private static void Detail(Vergelijking v, string s)
        {
            // Only the first 20 messages are kept, but the counters keep counting every
            // difference, so the totals can exceed the number of listed details.
            if (v.Details.Count < 20) v.Details.Add(s);
        }

        private static int RefNum(PdfObject o)
        {
            PdfRef r = o as PdfRef;
            // Anything other than a reference, including null, maps to 0.
            return r != null ? r.Num : 0;
        }

        // De documenteigenschappen zonder wat het document verandert.
        private static bool AlleenProducent(PdfDict d)
        {
            // True only when every key is Producer; an empty dictionary also returns true.
            foreach (string k in d.Items.Keys) if (k != "Producer") return false;
            return true;
        }

        // Alle indirect objecten die van de trailer uit te bereiken zijn. Orfaan-objecten (die in
        // geen enkele verwijzing voorkomen) tellen niet mee.
        private static HashSet<int> Bereikbaar(PdfDocument d)
        {
            // This is a depth-first walk with an explicit stack. It starts only from the trailer's
            // Root and Info entries, so trailer keys such as ID or Encrypt are not followed.
            HashSet<int> gezien = new HashSet<int>();
            Stack<PdfObject> te = new Stack<PdfObject>();
            foreach (KeyValuePair<string, PdfObject> kv in d.Trailer.Items)
                if (kv.Key == "Root" || kv.Key == "Info") te.Push(kv.Value);
            while (te.Count > 0)
            {
                PdfObject o = te.Pop();
                PdfRef r = o as PdfRef;
                if (r != null)
                {
                    PdfObject pak;
                    // The seen set stops reference cycles from looping. References to numbers
                    // missing from Objects are skipped and never added, so they cannot be paired
                    // later.
                    if (gezien.Contains(r.Num) || !d.Objects.TryGetValue(r.Num, out pak)) continue;
                    gezien.Add(r.Num);
                    // The object a reference points to is pushed rather than recorded. Only
                    // reference numbers end up in the result, never inline values.
                    te.Push(pak);
                    continue;
                }
                PdfDict dict = o as PdfDict;
                PdfStream s = o as PdfStream;
                // For a stream, only its dictionary is walked; stream content is not parsed for
                // references.
                if (s != null) dict = s.Dict;
                if (dict != null)
                {
                    foreach (PdfObject v in dict.Items.Values) te.Push(v);
                    continue;
                }
                PdfArray a = o as PdfArray;
                if (a != null) foreach (PdfObject v in a.Items) te.Push(v);
            }
            return gezien;
        }

        // De inhoud als tekst: onderdelen op hun plaats, verwijzingen als nummer, streams zonder
        // de filters en lengtes die het bestand verandert, met een hash van de gedecodeerde inhoud.
        private static string Vorm(PdfDocument d, PdfObject o, bool info)
        {
            StringBuilder sb = new StringBuilder();
            Schrijf(d, o, sb, info);
            return sb.ToString();
        }
        private static void Schrijf(PdfDocument d, PdfObject o, StringBuilder sb, bool info)
        {
            PdfStream s = o as PdfStream;
            if (s != null)
            {
                // For a stream dictionary, SchrijfDict drops Length, Filter, DecodeParms and DL.
                // As a result, the same image stored compressed in one file and uncompressed in
                // the other gives equal text, provided the decoded bytes match.
                SchrijfDict(d, s.Dict, sb, false, true);
                byte[] dec;
                // If decoding throws, the raw bytes are hashed instead. Such a stream compares
                // equal only if both files store identical raw bytes.
                try { dec = s.GetDecoded(d.Resolve); }
                catch (Exception) { dec = s.Raw ?? new byte[0]; }
                using (SHA256 sha = SHA256.Create())
                    sb.Append("stream:").Append(Convert.ToBase64String(sha.ComputeHash(dec ?? new byte[0])));
                return;
            }
            PdfDict pd = o as PdfDict;
            // The info flag is passed on only at this top level; nested values get false, so
            // Producer is skipped only as a direct key of the Info dictionary.
            if (pd != null) { SchrijfDict(d, pd, sb, info, false); return; }
            PdfArray pa = o as PdfArray;
            if (pa != null)
            {
                sb.Append('[');
                // Every item, the last one included, is followed by a space, giving forms such as
                // "[1 R 2 R ]".
                foreach (PdfObject it in pa.Items) { Schrijf(d, it, sb, false); sb.Append(' '); }
                sb.Append(']');
                return;
            }
            PdfString ps = o as PdfString;
            // Strings are written as base64 of their bytes, so literal and hex notation for the
            // same bytes give the same text.
            if (ps != null) { sb.Append("(").Append(Convert.ToBase64String(ps.Bytes ?? new byte[0])).Append(")"); return; }
            PdfRef r = o as PdfRef;
            // Only the object number is written, not the generation number.
            if (r != null) { sb.Append(r.Num).Append(" R"); return; }
            if (o == null) { sb.Append("null"); return; }
            // Any other value is written in the writer's own file syntax, and the bytes are turned
            // into text through code page 28591.
            sb.Append(Encoding.GetEncoding(28591).GetString(PdfWriter.EncodeValue(o)));
        }

        private static void SchrijfDict(PdfDocument d, PdfDict dict, StringBuilder sb, bool info, bool stream)
        {
            List<string> sleutels = new List<string>(dict.Items.Keys);
            // Sorting the keys ordinally makes the result independent of the key order in either
            // file.
            sleutels.Sort(StringComparer.Ordinal);
            sb.Append("<<");
            foreach (string k in sleutels)
            {
                if (info && k == "Producer") continue;
                if (stream && (k == "Length" || k == "Filter" || k == "DecodeParms" || k == "DL")) continue;
                sb.Append('/').Append(k).Append(' ');
                Schrijf(d, dict.Items[k], sb, false);
                sb.Append(' ');
            }
            sb.Append(">>");
        }

        /// <summary>
        /// Returns the file's SHA-256 as 64 lowercase hex characters without separators. A missing
        /// file makes File.OpenRead throw, and this method does not catch it.
        /// </summary>
        public static string Sha256(string pad)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = File.OpenRead(pad))
                return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }

        // Wat uit de vergelijking komt, als tekst.
        public static string VergelijkingTekst(Vergelijking v)
        {
            StringBuilder sb = new StringBuilder();
            string regel = "\r\n";
            // A null comparison and a failed comparison each give a single line; in those cases no
            // counts or details are written.
            if (v == null) return " Niet uitgevoerd." + regel;
            if (v.Fout.Length > 0) return " Niet gelukt: " + v.Fout + regel;
            sb.Append(v.Gelijk ? " GELIJK: " : " NIET GELIJK: ").Append(v.Objecten)
              .Append(" onderdelen vergeleken, ").Append(v.Verschillend).Append(" verschillend, ")
              .Append(v.Paginas).Append(v.Paginas == 1 ? " pagina." : " pagina's.").Append(regel);
            sb.Append(" Alleen deze verschillen horen erbij en zijn niet meegeteld: de versleuteling is weg, de producent in de").Append(regel);
            sb.Append(" documenteigenschappen en het kenmerk /ID van de versie zijn nieuw.").Append(regel);
            // This paragraph appears only when the original had at least one signature removed.
            if (v.HandtekeningenWeg > 0)
                sb.Append(" Het verzonden bestand heeft ").Append(v.HandtekeningenWeg)
                  .Append(v.HandtekeningenWeg == 1 ? " digitale handtekening" : " digitale handtekeningen")
                  .Append(" van het kantoor; die zit alleen daarin (een handtekening hoort bij de exacte bytes).").Append(regel);
            foreach (string dtl in v.Details)
                sb.Append("   ").Append(dtl).Append(regel);
            return sb.ToString();
        }

        // De inhoud van het controlebestand. Het tekenblad koppelt het getekende document aan het
        // verzonden bestand (de klant rekent de hash uit voordat die het opent), en het leesexemplaar
        // (hetzelfde document zonder wachtwoord) wordt met het verzonden bestand vergeleken.
        public static string ControleTekst(string document, int versie, string klant, string naam, string getekend,
                                           string tekenUitkomst, string origineel, string tekenblad, string lees,
                                           string vergelijking, bool bijVersturen, string factoren, string apparaat,
                                           string sleutelBestand)
        {
            StringBuilder sb = new StringBuilder();
            string regel = "\r\n";
            sb.Append("Controle bij een getekend document").Append(regel).Append(regel);
            sb.Append("Document:        ").Append(document).Append(" (versie ")
              .Append(versie.ToString(CultureInfo.InvariantCulture)).Append(')').Append(regel);
            sb.Append("Klant:           ").Append(klant).Append(regel);
            if (!string.IsNullOrEmpty(naam)) sb.Append("Getekend door:   ").Append(naam).Append(regel);
            sb.Append("Getekend (UTC):  ").Append(getekend).Append(regel);
            // Only the exact value "goed" counts as approved; any other value is shown in
            // parentheses as the reason for rejection.
            sb.Append("Tekenblad:       ")
              .Append(tekenUitkomst == "goed" ? "goedgekeurd door SendReady" : "afgekeurd (" + tekenUitkomst + ")")
              .Append(regel);
            if (!string.IsNullOrEmpty(factoren))
            {
                // Line endings are normalised to "\n" and trailing whitespace is trimmed first, so
                // a final newline does not add an empty bullet.
                foreach (string f in factoren.Replace("\r\n", "\n").TrimEnd().Split('\n'))
                    sb.Append("                 - ").Append(f).Append(regel);
            }
            // Wrapping the value in commas matches "hash" only as a whole comma-separated item.
            // For example, "code,hash" becomes ",code,hash," and matches, while "hashcode" does
            // not.
            bool hashAfgekeurd = ("," + tekenUitkomst + ",").Contains(",hash,");
            // The creation time uses the local clock, unlike the signing time above, which is
            // labelled UTC.
            sb.Append("Dit bestand gemaakt: ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append(regel).Append(regel);

            sb.Append("De samenhang").Append(regel);
            sb.Append(" Tekenblad -> verzonden bestand: de hashwaarde op het tekenblad is die van het verzonden bestand, berekend").Append(regel);
            sb.Append("   door de klant voordat die het opende. Tekenen kon pas na openen met het wachtwoord; het controlegetal").Append(regel);
            sb.Append("   op het blad laat dat na (met de bestandssleutel, ook zonder wachtwoord na te rekenen).").Append(regel);
            sb.Append(" Verzonden bestand -> leesexemplaar: per onderdeel vergeleken (zie hieronder), en met de bestandssleutel door").Append(regel);
            sb.Append("   iedereen opnieuw te openen en te vergelijken, zonder het wachtwoord van de klant.").Append(regel).Append(regel);

            sb.Append("In deze map").Append(regel);
            sb.Append(" - ").Append(Path.GetFileName(origineel)).Append(regel);
            sb.Append("   Het document zoals het verstuurd is, met wachtwoord. Hashwaarde (SHA-256):").Append(regel);
            // The original is read and hashed each time this text is built; if the file is
            // missing, the exception reaches the caller.
            sb.Append("   ").Append(Sha256(origineel)).Append(regel);
            sb.Append(hashAfgekeurd ? "   LET OP: het tekenblad noemt een andere hashwaarde; het gaat over een ander bestand."
                                    : "   Dit is de hashwaarde die op het tekenblad staat.").Append(regel);
            sb.Append(" - ").Append(Path.GetFileName(tekenblad)).Append(regel);
            sb.Append("   Het tekenblad van de klant.").Append(regel);
            // The reading-copy section and the comparison section below both require the path to
            // be set and the file to exist.
            bool hasLees = !string.IsNullOrEmpty(lees) && File.Exists(lees);
            if (hasLees)
            {
                sb.Append(" - ").Append(Path.GetFileName(lees)).Append(regel);
                sb.Append(bijVersturen
                    ? "   Hetzelfde document zonder wachtwoord, gemaakt bij het versturen, vlak voordat het wachtwoord erop ging."
                    : "   Hetzelfde document zonder wachtwoord, achteraf geopend met het wachtwoord.").Append(regel);
                sb.Append("   Hashwaarde (SHA-256): ").Append(Sha256(lees)).Append(regel);
                sb.Append("   Die is anders dan die van het verzonden bestand: een pdf zonder versleuteling heeft andere bytes.").Append(regel);
            }
            // When a key file name is given, it is listed here and step 3 below describes opening
            // the sent file with the key instead of the password.
            if (!string.IsNullOrEmpty(sleutelBestand))
            {
                sb.Append(" - ").Append(sleutelBestand).Append(regel);
                sb.Append("   De sleutel waarmee het verzonden bestand versleuteld is. Opent alleen dit ene bestand; het wachtwoord van").Append(regel);
                sb.Append("   de klant staat er niet in en is er niet uit terug te halen. Vertrouwelijk, net als het leesexemplaar.").Append(regel);
            }
            sb.Append(" - Tekenblad controleren.html").Append(regel);
            sb.Append("   De controle zonder Evriza: open source (MIT), werkt zonder internet en zonder installatie.").Append(regel);

            if (hasLees)
            {
                sb.Append(regel).Append("Vergelijking van verzonden bestand en leesexemplaar").Append(regel);
                // The comparison text is inserted unchanged, so it must already end with its own
                // line break, as VergelijkingTekst's output does.
                sb.Append(string.IsNullOrEmpty(vergelijking) ? " Niet uitgevoerd." + regel : vergelijking);
            }
            else
                sb.Append(regel).Append("Geen leesexemplaar: het document had geen wachtwoord, of het wachtwoord was op deze pc niet bekend.").Append(regel);
            if (!string.IsNullOrEmpty(apparaat))
                sb.Append(regel).Append("Apparaat").Append(regel).Append(apparaat.Replace("\r\n", regel).TrimEnd()).Append(regel);

            sb.Append(regel).Append("Zelf nagaan, ook zonder Evriza").Append(regel);
            sb.Append(" 1. Open \"Tekenblad controleren.html\" in een browser en sleep het tekenblad en het verzonden bestand erop;").Append(regel);
            sb.Append("    vul de bestandssleutel in (of het wachtwoord). De pagina rekent hashwaarde, controlegetal en de handtekening").Append(regel);
            sb.Append("    van het apparaat na, en geeft de opdrachten om hetzelfde met openssl te doen.").Append(regel);
            sb.Append(" 2. Hashwaarde van het verzonden bestand, in PowerShell:").Append(regel);
            sb.Append("      Get-FileHash -Algorithm SHA256 \"").Append(Path.GetFileName(origineel)).Append('"').Append(regel);
            sb.Append("    Die moet gelijk zijn aan de hashwaarde hierboven en op het tekenblad.").Append(regel);
            if (!string.IsNullOrEmpty(sleutelBestand))
            {
                sb.Append(" 3. Het verzonden bestand openen zonder wachtwoord, met de bestandssleutel (qpdf, open source):").Append(regel);
                sb.Append("      qpdf --password-is-hex-key --password=<sleutel uit ").Append(sleutelBestand)
                  .Append("> --decrypt \"").Append(Path.GetFileName(origineel)).Append("\" geopend.pdf").Append(regel);
                sb.Append("    en de pagina's naast het leesexemplaar leggen, bijvoorbeeld met Poppler (open source):").Append(regel);
                sb.Append("      pdftoppm -r 100 -png geopend.pdf a   en   pdftoppm -r 100 -png \"")
                  .Append(hasLees ? Path.GetFileName(lees) : "leesexemplaar.pdf").Append("\" b").Append(regel);
                sb.Append("    Elke pagina a-N.png is gelijk aan b-N.png.").Append(regel);
            }
            else
                sb.Append(" 3. Open het verzonden bestand met het wachtwoord van de klant en leg het naast het leesexemplaar: elke pagina is gelijk.").Append(regel);
            return sb.ToString();
        }

        // Compat met de oude vorm: de vergelijking zelf in plaats van de tekst ervan.
        public static string ControleTekst(string document, int versie, string klant, string naam, string getekend,
                                           string tekenUitkomst, string origineel, string tekenblad, string lees, Vergelijking v,
                                           string apparaat = "")
        {
            // This overload formats the comparison itself and passes fixed values: not made at
            // sending time, no factors, no key file.
            return ControleTekst(document, versie, klant, naam, getekend, tekenUitkomst, origineel, tekenblad, lees,
                                 VergelijkingTekst(v), false, "", apparaat, "");
        }

        /// <summary>
        /// Holds the outcome of Vergelijk. Fout is empty unless an exception occurred or the
        /// reading copy was encrypted. Gelijk is true only when all three difference counters are
        /// zero, the page counts match and at least one object was compared.
        /// </summary>
        public class Vergelijking
        {
            public bool Gelijk;
            /// <summary>
            /// Number of reachable object numbers present in both files.
            /// </summary>
            public int Objecten;
            public int Verschillend;
            public int AlleenOrigineel;
            public int AlleenLeesexemplaar;
            /// <summary>
            /// Count returned by removing the signatures from the original.
            /// </summary>
            public int HandtekeningenWeg;
            /// <summary>
            /// Page count of the reading copy, not of the original.
            /// </summary>
            public int Paginas;
            public string Fout = "";
            public readonly List<string> Details = new List<string>();
        }
    }
}

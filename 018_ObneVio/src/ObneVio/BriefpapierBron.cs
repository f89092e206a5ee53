using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace ObneVio
{
    /// <summary>
    /// Waar het briefpapier van de bibliotheek (%LocalAppData%\Evriza) vandaan komt. Een kopie in de bibliotheek kan
    /// gekoppeld zijn aan haar bron (een gedeelde map, OneDrive, Dropbox of de bedrijfsmap); de koppeling staat in de ini
    /// onder Briefpapier\Bronnen\&lt;bestandsnaam&gt;. De ronde (RensaRio.exe /bibliotheek-bijwerken) vergelijkt de kopieën
    /// met hun bron en neemt een nieuwe versie over.
    /// </summary>
    public static partial class BriefpapierBron
    {
        private const string BRONNEN = "Briefpapier\\Bronnen";
        /// <summary>Zo lang niet met de bron vergeleken telt een kopie als verouderd.</summary>
        private const int VEROUDERD_DAGEN = 14;
        /// <summary>Het beleid van de beheerder, als bij <see cref="Uitrolbeleid"/>.</summary>
        private const string BELEID = @"SOFTWARE\Policies\Evriza\PDF Creator";

        /// <summary>
        /// Start de ronde langs de gekoppelde briefpapierbronnen: RensaRio.exe /bibliotheek-bijwerken (die houdt er
        /// zelf een tegelijk). Met wachten blijft de aanroeper hoogstens twee minuten tot de ronde klaar is.
        /// </summary>
        public static void StartRonde(bool wachten)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RensaRio.exe");
            if (!File.Exists(exe)) return;
            using (Process p = Process.Start(new ProcessStartInfo(exe, "/bibliotheek-bijwerken") { UseShellExecute = false, CreateNoWindow = true }))
                if (wachten) p.WaitForExit(120000);
        }

        #region grenzen en hashes

        /// <summary>De richtlijn voor de grootte van briefpapier, in bytes (Opties\MaxBriefpapierKB, standaard 1 MB).</summary>
        public static long Richtlijn() { return TalbeNia.Briefpapiernorm.Richtlijn(FB.IniFile(null)); }

        /// <summary>De harde bovengrens, in bytes.</summary>
        public static long Maximum() { return TalbeNia.Briefpapiernorm.Maximum(); }

        public static string InhoudsHash(byte[] b) { return TalbeNia.Briefpapiernorm.InhoudsHash(b); }

        public static string InhoudsHash(string pad) { return TalbeNia.Briefpapiernorm.InhoudsHash(pad); }

        public static string Md5(byte[] b)
        {
            using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(b));
        }

        /// <summary>Begint als PDF en eindigt met %%EOF: niet halverwege afgebroken.</summary>
        public static bool LijktCompletePdf(byte[] b)
        {
            if (b == null || b.Length < 16) return false;
            string kop = Encoding.ASCII.GetString(b, 0, Math.Min(b.Length, 1024));
            string staart = Encoding.ASCII.GetString(b, Math.Max(0, b.Length - 1024), Math.Min(b.Length, 1024));
            return kop.Contains("%PDF-") && staart.Contains("%%EOF");
        }

        #endregion

        #region beschikbaarheid

        /// <summary>Nu: het bestand is hier te lezen. Online: het staat alleen in de cloud (OneDrive). Onbereikbaar: de map
        /// of de server is er niet. Ontbreekt: de map is er, het bestand niet.</summary>
        public enum Toestand { Nu, Online, Onbereikbaar, Ontbreekt }

        // Bestanden "alleen online" (Windows: FILE_ATTRIBUTE_OFFLINE, RECALL_ON_OPEN, RECALL_ON_DATA_ACCESS).
        private const FileAttributes ALLEEN_ONLINE = FileAttributes.Offline | (FileAttributes)0x40000 | (FileAttributes)0x400000;

        public static Toestand Beschikbaar(string pad, out string waarom)
        {
            waarom = "";
            try
            {
                if (File.Exists(pad))
                {
                    if ((File.GetAttributes(pad) & ALLEEN_ONLINE) == 0) return Toestand.Nu;
                    waarom = "alleen online";
                    return Toestand.Online;
                }
                string map = Path.GetDirectoryName(pad);
                if (string.IsNullOrEmpty(map) || !Directory.Exists(map))
                {
                    waarom = "map niet bereikbaar: " + map;
                    return Toestand.Onbereikbaar;
                }
                waarom = "bestand ontbreekt";
                return Toestand.Ontbreekt;
            }
            catch (Exception ex)
            {
                waarom = ex.Message;
                return Toestand.Onbereikbaar;
            }
        }

        /// <summary>Haalt een bestand dat alleen online staat binnen (lezen laat de cloud het downloaden); het pad, of null
        /// als het er binnen de tijd niet is.</summary>
        public static string HaalBinnen(string pad, int ms)
        {
            Stopwatch klok = Stopwatch.StartNew();
            string waarom;
            do
            {
                try { File.ReadAllBytes(pad); } catch (Exception) { }
                if (Beschikbaar(pad, out waarom) == Toestand.Nu) return pad;
                Thread.Sleep(500);
            } while (klok.ElapsedMilliseconds < ms);
            return null;
        }

        #endregion

        #region koppelingen

        /// <summary>De koppeling van een kopie in de bibliotheek aan haar bron, met wat er bij de eerste import mee gedaan is.</summary>
        public sealed class Koppeling
        {
            public string Bron = "";
            /// <summary>De plek van de bron in een synchronisatiemap (OneDrive, Dropbox), op elke pc hetzelfde.</summary>
            public string Sleutel = "";
            /// <summary>De kopie is de bron zelf (geen pagina gekozen, geen wit vlak weg, niet verkleind).</summary>
            public bool Direct;
            public bool Verkleind;
            public bool WitVlak;
            public int Pagina;
            public bool Bedrijfsmap;
            /// <summary>MD5, grootte en tijd (UTC) van de bron toen de kopie werd gemaakt.</summary>
            public string Hash = "";
            public long Grootte;
            public DateTime Gewijzigd;
            /// <summary>Laatst met de bron vergeleken, laatst vervangen, laatst gemeld als verouderd (UTC).</summary>
            public DateTime Gezien;
            public DateTime Gewisseld;
            public DateTime Gemeld;
            /// <summary>De bron heeft een nieuwere versie dan de kopie.</summary>
            public bool Nieuw;
            /// <summary>Waarom de nieuwe versie niet is overgenomen.</summary>
            public string Melding = "";
        }

        private static string Tak(string libPad) { return BRONNEN + "\\" + Path.GetFileName(libPad ?? ""); }

        private static string Tijd(DateTime t) { return t == DateTime.MinValue ? "" : t.ToString("o", CultureInfo.InvariantCulture); }

        private static DateTime Tijd(string s)
        {
            DateTime t;
            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t) ? t : DateTime.MinValue;
        }

        /// <summary>De koppeling van een kopie in de bibliotheek, of null.</summary>
        public static Koppeling Lees(string libPad)
        {
            if (string.IsNullOrEmpty(libPad)) return null;
            string t = Tak(libPad);
            Func<string, string> w = n => FB.linivar(t, n, "");
            if (w("Bron").Length == 0) return null;
            long grootte;
            int pagina;
            long.TryParse(w("Grootte"), out grootte);
            int.TryParse(w("Pagina"), out pagina);
            return new Koppeling
            {
                Bron = w("Bron"), Sleutel = w("Sleutel"), Direct = w("Direct") == "1", Verkleind = w("Verkleind") == "1",
                WitVlak = w("WitVlak") == "1", Pagina = pagina, Bedrijfsmap = w("Bedrijfsmap") == "1", Hash = w("Hash"),
                Grootte = grootte, Gewijzigd = Tijd(w("Gewijzigd")), Gezien = Tijd(w("Gezien")), Gewisseld = Tijd(w("Gewisseld")),
                Gemeld = Tijd(w("Gemeld")), Nieuw = w("Nieuw") == "1", Melding = w("Melding"),
            };
        }

        public static void Schrijf(string libPad, Koppeling k)
        {
            string t = Tak(libPad);
            FB.winivar(t, "Bestand", Path.GetFileName(libPad));
            FB.winivar(t, "Bron", k.Bron);
            FB.winivar(t, "Sleutel", k.Sleutel);
            FB.winivar(t, "Direct", k.Direct ? "1" : "0");
            FB.winivar(t, "Verkleind", k.Verkleind ? "1" : "0");
            FB.winivar(t, "WitVlak", k.WitVlak ? "1" : "0");
            FB.winivar(t, "Pagina", k.Pagina.ToString(CultureInfo.InvariantCulture));
            FB.winivar(t, "Bedrijfsmap", k.Bedrijfsmap ? "1" : "0");
            FB.winivar(t, "Hash", k.Hash);
            FB.winivar(t, "Grootte", k.Grootte.ToString(CultureInfo.InvariantCulture));
            FB.winivar(t, "Gewijzigd", Tijd(k.Gewijzigd));
            FB.winivar(t, "Gezien", Tijd(k.Gezien));
            FB.winivar(t, "Gewisseld", Tijd(k.Gewisseld));
            FB.winivar(t, "Gemeld", Tijd(k.Gemeld));
            FB.winivar(t, "Nieuw", k.Nieuw ? "1" : "0");
            FB.winivar(t, "Melding", k.Melding);
        }

        /// <summary>Koppelt een kopie in de bibliotheek aan haar bron, zoals die nu is.</summary>
        public static void Koppel(string libPad, string bron, bool direct, int pagina, bool witVlak, bool bedrijfsmap, bool verkleind = false)
        {
            FileInfo fi = new FileInfo(bron);
            DateTime nu = DateTime.UtcNow;
            Schrijf(libPad, new Koppeling
            {
                Bron = fi.FullName, Sleutel = Synchronisatiemappen.Draagbaar(bron), Direct = direct, Verkleind = verkleind,
                WitVlak = witVlak, Pagina = pagina, Bedrijfsmap = bedrijfsmap, Hash = Md5(File.ReadAllBytes(bron)),
                Grootte = fi.Length, Gewijzigd = fi.LastWriteTimeUtc, Gezien = nu, Gewisseld = nu,
            });
            Log("gekoppeld: " + Path.GetFileName(libPad) + " <- " + bron);
        }

        /// <summary>De bron op deze pc: via de synchronisatiemap als die er is, anders het opgeslagen pad.</summary>
        public static string Bronpad(Koppeling k)
        {
            return Synchronisatiemappen.Los(k.Sleutel) ?? k.Bron;
        }

        private static string Bibliotheek { get { return FB.localdir; } }

        /// <summary>Staat het bestand in de bibliotheek zelf?</summary>
        public static bool InBibliotheek(string pad)
        {
            try { return string.Equals(Path.GetDirectoryName(Path.GetFullPath(pad)), Path.GetFullPath(Bibliotheek).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase); }
            catch (Exception) { return false; }
        }

        /// <summary>De gekoppelde kopieën die in de bibliotheek staan.</summary>
        public static List<string> GekoppeldeKopieen()
        {
            List<string> uit = new List<string>();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(FB.IniFile(BRONNEN)))
                foreach (string tak in k == null ? new string[0] : k.GetSubKeyNames())
                {
                    string pad = Path.Combine(Bibliotheek, FB.linivar(BRONNEN + "\\" + tak, "Bestand", tak));
                    if (File.Exists(pad)) uit.Add(pad);
                }
            return uit;
        }

        /// <summary>De kopie die aan deze bron gekoppeld is, of null.</summary>
        public static string KopieVan(string bron)
        {
            string vol = Path.GetFullPath(bron);
            return GekoppeldeKopieen().FirstOrDefault(p =>
            {
                Koppeling k = Lees(p);
                return k != null && string.Equals(Path.GetFullPath(Bronpad(k)), vol, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>Vervangt de inhoud van een kopie, via een tijdelijk bestand ernaast.</summary>
        public static bool VervangKopie(string libPad, byte[] inhoud)
        {
            string tmp = libPad + ".nieuw";
            try
            {
                File.WriteAllBytes(tmp, inhoud);
                File.Copy(tmp, libPad, true);
                return true;
            }
            catch (Exception ex)
            {
                Log("niet vervangen: " + Path.GetFileName(libPad) + ": " + ex.Message);
                return false;
            }
            finally { try { File.Delete(tmp); } catch (Exception) { } }
        }

        /// <summary>Een vrij pad in de bibliotheek voor deze naam: naam.pdf, naam (2).pdf ...</summary>
        public static string VrijeNaam(string naam)
        {
            foreach (char c in Path.GetInvalidFileNameChars()) naam = naam.Replace(c, '_');
            if (naam.Trim().Length == 0) naam = "briefpapier";
            string pad = Path.Combine(Bibliotheek, naam + ".pdf");
            for (int n = 2; File.Exists(pad); n++) pad = Path.Combine(Bibliotheek, naam + " (" + n + ").pdf");
            return pad;
        }

        /// <summary>Een PDF in de bibliotheek met dezelfde inhoud, of null.</summary>
        public static string ZoekGelijke(byte[] inhoud)
        {
            string hash = InhoudsHash(inhoud);
            if (!Directory.Exists(Bibliotheek)) return null;
            foreach (string pad in PdfsIn(Bibliotheek))
                try { if (InhoudsHash(pad) == hash) return pad; } catch (Exception) { }
            return null;
        }

        #endregion

        #region mappen

        /// <summary>De ingestelde bedrijfsmap, zoals bewaard: eerst het beleid van de beheerder (centraal), anders die van deze pc.</summary>
        public static string BedrijfsmapInstelling(out bool centraal)
        {
            foreach (RegistryKey basis in new[] { Registry.LocalMachine, Registry.CurrentUser })
                try
                {
                    using (RegistryKey k = basis.OpenSubKey(BELEID))
                    {
                        string w = (k == null ? null : k.GetValue("Bedrijfsmap") as string) ?? "";
                        if (w.Trim().Length > 0) { centraal = true; return w.Trim(); }
                    }
                }
                catch (Exception) { }
            centraal = false;
            return FB.linivar("Briefpapier", "Bedrijfsmap", "");
        }

        /// <summary>Een bewaarde map als pad op deze pc: een plek in een synchronisatiemap wordt opgezocht.</summary>
        public static string LosMap(string waarde)
        {
            if (string.IsNullOrEmpty(waarde)) return "";
            if (waarde.Split('|').Length == 3) return Synchronisatiemappen.Los(waarde) ?? "";
            return Environment.ExpandEnvironmentVariables(waarde);
        }

        /// <summary>De bedrijfsmap op deze pc ("" als er geen is); ingesteld zegt of er een is ingesteld, ook als hij er niet is.</summary>
        public static string Bedrijfsmap(out bool ingesteld)
        {
            bool centraal;
            string waarde = BedrijfsmapInstelling(out centraal);
            ingesteld = waarde.Length > 0;
            return LosMap(waarde);
        }

        /// <summary>Kiest de bedrijfsmap voor deze pc ("" zet hem uit); in een synchronisatiemap als plek daarin.</summary>
        public static void ZetBedrijfsmapPerPc(string map)
        {
            string sleutel = string.IsNullOrEmpty(map) ? "" : Synchronisatiemappen.Draagbaar(map);
            FB.winivar("Briefpapier", "Bedrijfsmap", sleutel.Length > 0 ? sleutel : map ?? "");
            Log("bedrijfsmap: " + (string.IsNullOrEmpty(map) ? "uit" : map));
        }

        /// <summary>De app-map van Evriza in Dropbox, als die er is.</summary>
        public static string DropboxAppMap()
        {
            foreach (Synchronisatiemappen.Wortel w in Synchronisatiemappen.Wortels())
            {
                if (!w.Soort.StartsWith("dropbox", StringComparison.OrdinalIgnoreCase)) continue;
                string map = Path.Combine(w.Pad, "Apps", "Evriza");
                if (Directory.Exists(map)) return map;
            }
            return "";
        }

        /// <summary>De PDF-bestanden in een map (niet in de submappen).</summary>
        public static List<string> PdfsIn(string map)
        {
            return Directory.GetFiles(map).Where(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                && !Path.GetFileName(f).StartsWith("~$")).OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToList();
        }

        #endregion

        #region de ronde

        /// <summary>Wat de vergelijking van een kopie met haar bron opleverde.</summary>
        public sealed class Controle
        {
            public string LibPad = "";
            public string Bron = "";
            public bool Onbereikbaar;
            public bool NieuwBeschikbaar;
        }

        /// <summary>Vergelijkt elke gekoppelde kopie met haar bron; met bewaren komen Gezien en Nieuw in de koppeling.</summary>
        public static List<Controle> ControleerAlles(bool bewaren)
        {
            List<Controle> uit = new List<Controle>();
            foreach (string libPad in GekoppeldeKopieen())
            {
                Koppeling k = Lees(libPad);
                Controle c = new Controle { LibPad = libPad, Bron = Bronpad(k) };
                string waarom;
                Toestand t = Beschikbaar(c.Bron, out waarom);
                if (t != Toestand.Nu && t != Toestand.Online) { c.Onbereikbaar = true; uit.Add(c); continue; }
                FileInfo fi = new FileInfo(c.Bron);
                if (fi.Length != k.Grootte || fi.LastWriteTimeUtc != k.Gewijzigd)
                    c.NieuwBeschikbaar = t == Toestand.Online || Md5(File.ReadAllBytes(c.Bron)) != k.Hash;
                k.Gezien = DateTime.UtcNow;
                k.Nieuw |= c.NieuwBeschikbaar;
                if (bewaren) Schrijf(libPad, k);
                uit.Add(c);
            }
            return uit;
        }

        /// <summary>Neemt de bestanden buiten de bibliotheek waar sets naar wijzen in de bibliotheek op, gekoppeld aan hun
        /// plek, en laat de sets naar de kopie wijzen; geeft de nieuwe kopieën.</summary>
        public static List<string> LijfExterneVerwijzingenIn()
        {
            List<string> uit = new List<string>();
            Func<string, string> neemIn = bron =>
            {
                if (string.IsNullOrEmpty(bron) || InBibliotheek(bron) || !File.Exists(bron)) return null;
                byte[] inhoud = File.ReadAllBytes(bron);
                string kopie = ZoekGelijke(inhoud);
                if (kopie == null)
                {
                    Directory.CreateDirectory(Bibliotheek);
                    kopie = VrijeNaam(Path.GetFileNameWithoutExtension(bron));
                    File.WriteAllBytes(kopie, inhoud);
                }
                if (Lees(kopie) == null) Koppel(kopie, bron, true, 0, false, false);
                FB.winivar("Overlay_DB\\Ovl_Files", kopie, "0");
                if (!uit.Contains(kopie)) uit.Add(kopie);
                Log("in de bibliotheek opgenomen: " + Path.GetFileName(kopie) + " <- " + bron);
                return kopie;
            };
            using (RegistryKey defs = Registry.CurrentUser.OpenSubKey(FB.IniFile("Overlay_DB\\Ovl_Def")))
                foreach (string ovl in defs == null ? new string[0] : defs.GetSubKeyNames())
                {
                    string kopie = neemIn(FB.linivar("Overlay_DB\\Ovl_Def\\" + ovl, "File", ""));
                    if (kopie != null) FB.winivar("Overlay_DB\\Ovl_Def\\" + ovl, "File", kopie);
                }
            using (RegistryKey bladen = Registry.CurrentUser.OpenSubKey(FB.IniFile("Overlay_DB\\Add_pages"), true))
                foreach (string regel in bladen == null ? new string[0] : bladen.GetValueNames())
                {
                    string[] d = regel.Split(new[] { ';' }, 3);
                    string kopie = d.Length == 3 ? neemIn(d[2]) : null;
                    if (kopie == null) continue;
                    bladen.DeleteValue(regel, false);
                    bladen.SetValue(d[0] + ";" + d[1] + ";" + kopie, "0");
                }
            return uit;
        }

        /// <summary>Te lang niet met de bron vergeleken.</summary>
        public static bool Verouderd(Koppeling k, DateTime nu)
        {
            return k != null && k.Gezien != DateTime.MinValue && (nu - k.Gezien).TotalDays > VEROUDERD_DAGEN;
        }

        /// <summary>Eén regel over de bron van een bestand in de bibliotheek ("" als het niet gekoppeld is).</summary>
        public static string Status(string libPad)
        {
            Koppeling k = Lees(libPad);
            if (k == null) return "";
            string s = string.Format(Teksten.T("LH_BRON_STATUS", "Gekoppeld aan {0}, laatst vergeleken {1}."), Bronpad(k),
                k.Gezien == DateTime.MinValue ? "-" : k.Gezien.ToLocalTime().ToString("d-M-yyyy HH:mm", CultureInfo.InvariantCulture));
            if (k.Nieuw) s += " " + Teksten.T("LH_BRON_NIEUW", "Er is een nieuwe versie.");
            if (k.Melding.Length > 0) s += " " + k.Melding;
            return s;
        }

        /// <summary>Voor het dashboard: hoeveel kopieën een nieuwe versie hebben of te lang niet vergeleken zijn ("" als alles klopt).</summary>
        public static string KorteStatus()
        {
            List<Koppeling> alle = GekoppeldeKopieen().Select(Lees).ToList();
            int nieuw = alle.Count(k => k.Nieuw), oud = alle.Count(k => Verouderd(k, DateTime.UtcNow));
            if (nieuw + oud == 0) return "";
            return string.Format(Teksten.T("LH_BRON_KORT", "Briefpapier: {0} nieuwe versie(s), {1} te lang niet vergeleken"), nieuw, oud);
        }

        /// <summary>Een regel in het logboek van de bronnen (LocalAppData\Evriza\Briefpapierbron.log).</summary>
        public static void Log(string regel)
        {
            try
            {
                Directory.CreateDirectory(FB.localdir);
                File.AppendAllText(Path.Combine(FB.localdir, "Briefpapierbron.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + regel + Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        #endregion
    }
}

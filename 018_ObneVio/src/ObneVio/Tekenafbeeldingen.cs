using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using TalbeNia;
using TalbeNia.TextExtract;
using Microsoft.Win32;

namespace ObneVio
{
    // ============================================================
    //  Regels, tags en hun instellingen
    //  Een regel plaatst een afbeelding bij een gevonden zoektekst;
    //  een tag plaatst een afbeelding op de plaats van een tagcode.
    //  De gegevens staan in het register.
    // ============================================================
    public class Naamregel
    {
        /// <summary>
        /// A rule matches where this text is found. An empty name never becomes a rule.
        /// </summary>
        public string Search = "";
        public int Scale = 15;
        public string File = "";
        public bool Active = true;
        public int OffsetH;
        public int OffsetV;
        // Hoe de afbeelding ten opzichte van de zoektekst staat opgesteld — zie TextRuleUitlijning.
        public int Uitlijning;

        // data is de registerwaarde schaal;bestand;offsetH;offsetV;actief;uitlijning
        public static Naamregel UitRegister(string naam, string data)
        {
            // With no name there is nothing to search for, so the caller gets null and skips the
            // entry.
            if (string.IsNullOrEmpty(naam))
                return null;
            Naamregel r = new Naamregel();
            r.Search = naam;
            // Without data the rule keeps every default: scale 15, no file, no offsets, active,
            // left-aligned.
            if (string.IsNullOrEmpty(data))
                return r;
            string[] d = data.Split(new char[] { ';' });
            // Missing trailing fields keep their defaults, so shorter values from older entries
            // still load.
            if (d.Length > 0) r.Scale   = ToInt(d[0], 15);
            if (d.Length > 1) r.File    = d[1];
            if (d.Length > 2) r.OffsetH = ToInt(d[2], 0);
            if (d.Length > 3) r.OffsetV = ToInt(d[3], 0);
            // Only "I" (trimmed, any case) in the fifth field switches the rule off. Any other
            // text, or no fifth field, leaves it active.
            r.Active = d.Length > 4 ? !string.Equals(d[4].Trim(), "I",
                       StringComparison.OrdinalIgnoreCase) : true;
            // Weggelaten of onbegrijpelijk → links aansluiten, het oude gedrag.
            if (d.Length > 5) r.Uitlijning = ToInt(d[5], 0);
            return r;
        }

        /// <summary>
        /// Tries the invariant culture with NumberStyles.Any first, then the current culture. For
        /// example, "1,000" gives 1000 and "12.0" gives 12, but "12.5" gives def. Null or blank
        /// input also gives def.
        /// </summary>
        internal static int ToInt(string s, int def)
        {
            int n;
            if (int.TryParse((s ?? "").Trim(),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out n))
                return n;
            if (int.TryParse((s ?? "").Trim(), out n))
                return n;
            return def;
        }
    }

    // Hoe een afbeelding ten opzichte van de gevonden tekst staat opgesteld als de breedte daarvan verschilt.
    public static class TextRuleUitlijning
    {
        public const int LINKS = 0;
        public const int MIDDEN = 1;
        public const int RECHTS = 2;

        // De linkerkant van de afbeelding, inclusief de horizontale offset.
        public static double LinkerkantVoor(int uitlijning, double tekstLinks, double tekstRechts,
                                            double breedteVanHetBeeld, int offsetH)
        {
            double links;
            // Example: text from 100 to 160 and an image 20 wide. RECHTS gives 140, MIDDEN gives
            // 100 + 30 - 10 = 120, and any other value gives 100. The offset is added afterwards.
            if (uitlijning == RECHTS)
                links = tekstRechts - breedteVanHetBeeld;
            else if (uitlijning == MIDDEN)
                links = tekstLinks + (tekstRechts - tekstLinks) / 2 - breedteVanHetBeeld / 2;
            else
                links = tekstLinks;
            return links + offsetH;
        }
    }

    public class Tagdefinitie
    {
        public string Name = "";
        public string File = "";
        public int Size = 25;
    }

    // Alles wat geplaatst mag worden: de regels, de tags, het
    // voorvoegsel van een tagcode en of de tagtekst daarna weg moet.

    public sealed class Tekenopslag
    {
        public List<Naamregel> Regels = new List<Naamregel>();
        public List<Tagdefinitie> Tags = new List<Tagdefinitie>();
        public string TagVoorvoegsel = ">#>";
        public bool TagTekstWeg = true;
        // De tags uit de gekozen tekenset. Mag leeg zijn: dan telt
        // elke tag.
        public HashSet<string> TagsInSet;
        public string Setnaam = "";

        // Een slankere opslag: alleen de regels uit één tekenset.
        // Het voorvoegsel en het schoonmaken komen gewoon mee. Een tag die
        // niet uit de set komt, wordt niet geplaatst.
        public Tekenopslag Voor(Tekenkeuze keuze)
        {
            // The Tags list is shared with this store, not copied. Regels is shared too when keuze
            // is null.
            Tekenopslag w = new Tekenopslag();
            w.TagVoorvoegsel = TagVoorvoegsel;
            w.TagTekstWeg    = TagTekstWeg;
            w.Tags           = Tags;
            // With no choice TagsInSet stays null and Setnaam stays empty, so every tag counts.
            if (keuze == null)
            {
                w.Regels = Regels;
                return w;
            }
            // FindAll builds a new list in the same sorted order.
            w.Regels    = Regels.FindAll(delegate(Naamregel r)
                          { return keuze.RegelDoetMee(r.Search); });
            w.TagsInSet = keuze.Tags;
            w.Setnaam   = keuze.Omschrijving;
            return w;
        }

        private static string Basis
        {
            get { return FB.IniFile(null) + "\\Sign_DB"; }
        }

        // Lees de opslag uit het register.
        public static Tekenopslag UitRegister()
        {
            Tekenopslag r = new Tekenopslag();
            r.Regels           = LeesRegels();
            r.Tags             = LeesTags();
            r.TagVoorvoegsel   = ScanId;
            r.TagTekstWeg      = TagTekstVerwijderen;
            return r;
        }

        public static List<Naamregel> LeesRegels()
        {
            List<Naamregel> r = new List<Naamregel>();
            try
            {
                // A missing key gives an empty list. Any exception keeps the rules read so far,
                // and those are still sorted.
                using (RegistryKey sl = Registry.CurrentUser.OpenSubKey(Basis + "\\String_Names"))
                {
                    if (sl == null)
                        return r;
                    foreach (string naam in sl.GetSubKeyNames())
                    {
                        using (RegistryKey k = sl.OpenSubKey(naam))
                        {
                            if (k == null) continue;
                            // Mono geeft sleutelnamen in kleine letters terug; de waarde heeft de echte schrijfwijze
                            string echt = Array.Find(k.GetValueNames(), v => string.Equals(v, naam, StringComparison.OrdinalIgnoreCase)) ?? naam;
                            Naamregel nr = Naamregel.UitRegister(echt,
                                k.GetValue(echt) as string);
                            if (nr != null)
                                r.Add(nr);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Sorted by search text, ignoring case, in the current culture.
            r.Sort(delegate(Naamregel a, Naamregel b)
            {
                return String.Compare(a.Search, b.Search,
                                      StringComparison.CurrentCultureIgnoreCase);
            });
            return r;
        }

        public static List<Tagdefinitie> LeesTags()
        {
            List<Tagdefinitie> r = new List<Tagdefinitie>();
            try
            {
                // De naam;bestand-paren in de ene sleutel en de groottes in de andere
                // worden samengevoegd.
                using (RegistryKey dk = Registry.CurrentUser.OpenSubKey(Basis + "\\Tag_Defines"))
                {
                    if (dk == null)
                        return r;
                    // Each value name is "naam;bestand", split at the first ';'. The file part may
                    // therefore contain ';'. Without a ';' the file is empty.
                    foreach (string naam in dk.GetValueNames())
                    {
                        int sep = naam.IndexOf(';');
                        Tagdefinitie d = new Tagdefinitie();
                        d.Name = sep < 0 ? naam : naam.Substring(0, sep);
                        d.File = sep < 0 ? "" : naam.Substring(sep + 1);
                        r.Add(d);
                    }
                }
                using (RegistryKey zk = Registry.CurrentUser.OpenSubKey(Basis + "\\Tag_Sizes"))
                {
                    if (zk != null)
                    {
                        foreach (Tagdefinitie d in r)
                        {
                            int z;
                            string s = Convert.ToString(zk.GetValue(d.Name, ""));
                            // Only sizes from 1 to 400 are taken. Anything else, or no entry,
                            // keeps the default of 25. Sizes are looked up by name, so tags with
                            // the same name get the same size.
                            if (int.TryParse(s, out z) && z >= 1 && z <= 400)
                                d.Size = z;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return r;
        }

        public static string ScanId
        {
            get
            {
                try
                {
                    string v = FB.linivar("Signing", "ScanID", "");
                    // An empty setting, or an error while reading, falls back to ">#>".
                    return string.IsNullOrEmpty(v) ? ">#>" : v;
                }
                catch (Exception)
                {
                    return ">#>";
                }
            }
            set
            {
                try
                {
                    // These characters are stripped from both ends only. Example: " %>#>; " is
                    // stored as ">#>". If nothing is left, the default is stored.
                    string v = (value ?? "").Trim(new char[] { ' ', '%', '\\',
                                                               '|', ';', '"', '.' });
                    if (v == "")
                        v = ">#>";
                    FB.winivar("Signing", "ScanID", v);
                }
                catch (Exception)
                {
                }
            }
        }

        public static bool TagTekstVerwijderen
        {
            get
            {
                try
                {
                    // Only an exact "Y" means remove. A missing setting defaults to "Y".
                    return FB.linivar("Signing", "NoSignTag", "Y") == "Y";
                }
                catch (Exception)
                {
                    return true;
                }
            }
            set
            {
                try
                {
                    FB.winivar("Signing", "NoSignTag", value ? "Y" : "N");
                }
                catch (Exception)
                {
                }
            }
        }
    }
}

/*
 * Exports a settings branch under HKEY_CURRENT_USER to text and writes such text back into the
 * registry. Lees walks the key tree depth-first and filters each value through Mag. It adds a
 * synthetic marker value listing which passwords were set, and collects Sleutel and Waarde records
 * into an Inhoud. Schrijf serialises that Inhoud as format 2, and Parse reads either format 2 or
 * an older .reg-style export. Toepassen filters again with MagImport, saves installation- and
 * receiver-specific values, wipes each affected top-level section, writes the keys, and then
 * restores the saved values. Momentopname and the Aanvullen/Terugzetten methods copy a captured
 * key list back under a given path.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ObneVio
{
  /// <summary>
  /// Holds no instance state; the static name lists below are shared by the export filter (Mag) and
  /// the import filter (MagImport), and every lookup in them is ordinal and case-insensitive.
  /// </summary>
  static public class Instellingenbestand
  {
    /// <summary>
    /// Matched against the first path segment only. Keys in these sections are neither exported nor
    /// imported, except full paths listed in VoorkeurenUitUitgesloten. Toepassen never wipes them.
    /// </summary>
    static readonly string[] SectiesNietMee =
    {
      // systeemstatus en mechanismen van deze installatie – horen bij het toestel, niet bij de instellingen
      "Statistiek", "LicProcCloud", "LicProc", "LicProcHash", "Version", "Run", "DMRO",
      "DebugInfo", "Aanbod", "Onboarding", "Product", "Reservekopie"
    };
    /// <summary>
    /// Refused by Mag in any section, compared on the bare value name. The password names here are
    /// still admitted on import by MagImport when they sit outside an excluded section.
    /// </summary>
    static readonly string[] WaardenNietMee =
    {
      // toestandswaarden van de gebruiker – elke ontvanger eigen
      "Activetab", "PostInstall", "Checkdated",
      "F1Width", "F1Height", "F1Top", "F1Left",
      "F2Width", "F2Height", "F2Top", "F2Left",
      "Password", "Restrict_Password", "PVKPassword", "PDFPassword", "RestrictPassword",
      "Key", "Serial", "Eerste gebruik", "FDU", "Laststats", "Laststatscnt",
      "UserName", "UserName_Long",
      "Batch Start", "Aangemaakte bestanden", "Aangemaakte paginas",
      "Drag", "Manual", "Ribbon"
    };
    // waardenamen die alleen met het volledige pad (sectie\naam) geweigerd worden
    static readonly string[] PadwaardenNietMee =
    {
      "Opties\\SendReady",
      "Product\\EmailAdr"
    };

    // sectie\naam die ondanks een uitgesloten sectie toch mee mag
    static readonly string[] VoorkeurenUitUitgesloten =
    {
      "LicProcCloud\\ConfirmStandaard",
      "LicProcCloud\\WwpAanvraagRegel"
    };

    // installatie-eigen waarden blijven bij het toepassen behouden
    static readonly string[] Installatiewaarden =
    {
      "Opties\\SendReady"
    };

    // ontvanger-eigen waarden blijven achter en horen thuis in de ontvanger
    static readonly string[] OntvangerHoudt =
    {
      "Activetab", "PostInstall", "Checkdated",
      "F1Width", "F1Height", "F1Top", "F1Left",
      "F2Width", "F2Height", "F2Top", "F2Left",
      "Eerste gebruik", "FDU",
      "Laststats", "Laststatscnt", "UserName", "UserName_Long",
      "Batch Start", "Aangemaakte bestanden", "Aangemaakte paginas",
      "Drag", "Manual", "Ribbon"
    };

    /// <summary>
    /// Consulted only in MagImport. This lets these names through on import even though Mag drops
    /// them on export.
    /// </summary>
    static readonly string[] Wachtwoorden =
    {
      "Password", "Restrict_Password", "PVKPassword", "PDFPassword", "RestrictPassword"
    };
    // waardenamen met een pad ín de naam (Overlay_DB en Sign_DB verwijzen naar bestanden)
    static readonly string[] PadInWaardenaam =
    {
      "Overlay_DB\\Ovl_Files", "Overlay_DB\\Add_pages", "Sign_DB\\Sign_Files"
    };

    /// <summary>
    /// One registry value. Data must fit Soort: string for String/ExpandString, int for DWord, long
    /// for QWord, string[] for MultiString, byte[] otherwise, because Schrijf casts accordingly.
    /// </summary>
    public sealed class Waarde
    {
      public string Naam = "";
      public RegistryValueKind Soort = RegistryValueKind.String;
      public object Data = "";
    }

    /// <summary>
    /// Pad is relative to the branch root and separated by backslashes; an empty Pad stands for the
    /// root key itself.
    /// </summary>
    public sealed class Sleutel
    {
      public string Pad = "";
      public readonly List<Waarde> Waarden = new List<Waarde>();
    }

    /// <summary>
    /// The parsed or exported settings as a flat list of keys, in the order they were read.
    /// </summary>
    public sealed class Inhoud
    {
      /// <summary>Geëxporteerd uit een Support-installatie.</summary>
      public bool Support;
      /// <summary>Gelezen uit een bestand in het oude formaat.</summary>
      public bool OudFormaat;
      /// <summary>
      /// Source folder prefixes. A non-empty value is written as a header line and lets
      /// NaamNaarOntvanger rewrite paths; an empty value gives no header and no rewriting.
      /// </summary>
      public string BronLokaal = "";
      public string BronProfiel = "";
      public readonly List<Sleutel> Sleutels = new List<Sleutel>();
    }

    /// <summary>
    /// Result of Toepassen. Geweigerd with Reden "support", "leeg" or an error text means nothing
    /// was written; Geschreven counts values set and Mislukt counts failed values or keys.
    /// </summary>
    public sealed class Uitkomst
    {
      public bool Geweigerd;
      public int Geschreven;
      public int Mislukt;
      public string Reden = "";
      /// <summary>
      /// Key paths whose imported marker was non-empty; for Set_Opt keys only the part after the
      /// Set_Opt prefix is kept.
      /// </summary>
      public readonly List<string> WachtwoordNodig = new List<string>();
      public readonly List<string> Fouten = new List<string>();
    }

    #region Wat mee mag

    /// <summary>
    /// Parse picks format 2 only when the first non-blank line, trimmed, equals this exactly.
    /// </summary>
    public const string Kop = "; Evriza-instellingen 2";
    public const string Wortel = @"Software\Evriza PDF Creator (Settings)";
    /// <summary>
    /// Name of the synthetic value holding a comma-separated list of the passwords set at export
    /// time, using the tokens "open" and "beperkingen".
    /// </summary>
    public const string Markering = "WachtwoordOntbreekt";

    /// <summary>
    /// Returns the first path segment: "Opties\X" gives "Opties", and an empty path gives "".
    /// </summary>
    static string Sectie(string pad)
    {
      int p = pad.IndexOf('\\');
      return p < 0 ? pad : pad.Substring(0, p);
    }
    /// <summary>
    /// Case-insensitive membership test; it matches whole entries only, never prefixes.
    /// </summary>
    static bool In(string[] lijst, string s)
    {
      return lijst.Any(x => x.Equals(s, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Mag deze waarde bij het toepassen geschreven worden? Buiten de uitgesloten
    /// secties mogen de wachtwoordvelden ook mee.</summary>
    public static bool MagImport(string pad, string naam)
    {
      // Outside excluded sections a password name is admitted even though WaardenNietMee lists it.
      // Inside an excluded section the rule is identical to Mag, so only the whitelisted paths
      // pass.
      if (!In(SectiesNietMee, Sectie(pad)))
        return In(Wachtwoorden, naam) || Mag(pad, naam);
      return Mag(pad, naam);
    }

    /// <summary>Mag deze waarde in het bestand?</summary>
    public static bool Mag(string pad, string naam)
    {
      // Builds the full path for path-based lists: pad "Opties" and naam "SendReady" give
      // "Opties\SendReady", which PadwaardenNietMee refuses. A root value keeps just its name.
      string volledig = (pad.Length > 0 ? pad + "\\" : "") + naam;
      // In an excluded section only an exact whitelisted full path passes, such as
      // "LicProcCloud\ConfirmStandaard"; every other value there is refused, including values in
      // deeper subkeys.
      if (In(SectiesNietMee, Sectie(pad)))
        return In(VoorkeurenUitUitgesloten, volledig);
      if (In(WaardenNietMee, naam)) return false;
      if (In(PadwaardenNietMee, volledig)) return false;
      return true;
    }

    /// <summary>Doorloopt het register onder <paramref name="tak"/>.</summary>
    public static Inhoud Lees(string tak, bool voorSupport, Func<string, string> tekstOmzetten)
    {
      // Passes no name converter, so value names are kept literally, even in PadInWaardenaam keys.
      return Lees(tak, voorSupport, tekstOmzetten, null);
    }

    /// <summary>Tekstuele waarden per vondst omzetten; naam omzetten alleen daar de naam
    /// een pad is (<see cref="PadInWaardenaam"/>), want elders is de naam letterlijk.</summary>
    public static Inhoud Lees(string tak, bool voorSupport, Func<string, string> tekstOmzetten, Func<string, string> naamOmzetten)
    {
      // The Support flag is carried along so that Schrijf writes "soort=support" and Toepassen
      // later refuses the content.
      Inhoud uit = new Inhoud { Support = voorSupport };
      using (RegistryKey k = Registry.CurrentUser.OpenSubKey(tak))
      {
        // A missing branch yields an empty Inhoud rather than an exception.
        if (k == null) return uit;
        // Null converters are replaced by the identity function so that LeesBoom can call them
        // unconditionally.
        LeesBoom(k, "", uit, voorSupport, tekstOmzetten ?? (s => s), naamOmzetten ?? (s => s));
      }
      return uit;
    }

    /// <summary>
    /// Pre-order recursion: each key is appended before its subkeys, so a parent always precedes
    /// its children in inhoud.Sleutels.
    /// </summary>
    static void LeesBoom(RegistryKey k, string pad, Inhoud inhoud, bool voorSupport, Func<string, string> omzetten, Func<string, string> naamOmzetten)
    {
      Sleutel sleutel = new Sleutel { Pad = pad };
      // Only keys strictly below Profiles\Emailadr\ get their password fields masked, and only
      // when exporting for support.
      bool versleutelbaarProfiel = pad.StartsWith(@"Profiles\Emailadr\", StringComparison.OrdinalIgnoreCase);

      foreach (string naam in k.GetValueNames())
      {
        // The filter runs before reading, so a refused value is never read at all.
        if (!Mag(pad, naam)) continue;
        RegistryValueKind soort;
        object data;
        // A value that vanishes between listing and reading, or that cannot be read, is skipped
        // rather than aborting the walk.
        try
        {
          soort = k.GetValueKind(naam);
          // zonder uitbreiding ophalen: omgevingsvariabelen blijven als tekst staan
          data = k.GetValue(naam, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }
        catch (Exception) { continue; }
        // A null result is dropped because Schrijf and SetValue cannot handle a null Data.
        if (data == null) continue;

        if (data is string)
        {
          // The converter applies only to String and ExpandString data; multi-string arrays,
          // numbers and binary data pass unchanged.
          string tekst = omzetten((string)data);
          if (voorSupport && versleutelbaarProfiel)
            tekst = ProfielZonderWachtwoord(tekst);
          data = tekst;
        }
        // A value name is converted only in keys whose whole path is listed in PadInWaardenaam;
        // elsewhere the name is written literally.
        sleutel.Waarden.Add(new Waarde
        {
          Naam = NaamIsPad(pad) ? naamOmzetten(naam) : naam,
          Soort = soort, Data = data
        });
      }
      // The marker is appended after the real values as a String. Markeer merges in any marker
      // already stored on the key, so the marker survives repeated export and import.
      string markering = Markeer(k, pad);
      if (markering.Length > 0)
        sleutel.Waarden.Add(new Waarde { Naam = Markering, Data = markering });
      // Excluded-section keys are kept only when they carry whitelisted values or a marker. Other
      // keys are kept even when empty, so Toepassen recreates them.
      if (!In(SectiesNietMee, Sectie(pad)) || sleutel.Waarden.Count > 0)
        inhoud.Sleutels.Add(sleutel);

      foreach (string naam in k.GetSubKeyNames())
      {
        string subpad = pad.Length > 0 ? pad + "\\" + naam : naam;
        // Descends into an excluded section only if some whitelisted path lies beneath it. For
        // example, "LicProcCloud" qualifies because "LicProcCloud\ConfirmStandaard" starts with
        // "LicProcCloud\", while "LicProc" does not.
        if (In(SectiesNietMee, Sectie(subpad)) && !VoorkeurenUitUitgesloten.Any(v => v.StartsWith(subpad + "\\", StringComparison.OrdinalIgnoreCase)))
          continue;
        // A subkey that cannot be opened is skipped silently, together with its whole subtree.
        try
        {
          using (RegistryKey sub = k.OpenSubKey(naam))
            if (sub != null)
              LeesBoom(sub, subpad, inhoud, voorSupport, omzetten, naamOmzetten);
        }
        catch (Exception) { }
      }
    }

    /// <summary>Markering van de gezette wachtwoorden binnen een instelling van de vorm
    /// "Overlay_DB\Set_Opt\set".</summary>
    public static string SetMarkering(RegistryKey setOpt)
    {
      // Forces the Set_Opt branch of Markeer whatever the key's real location, because Markeer
      // chooses its checks by path prefix.
      return Markeer(setOpt, @"Overlay_DB\Set_Opt\set");
    }

    /// <summary>
    /// Compares the whole path exactly with PadInWaardenaam, so deeper subkeys of those keys do not
    /// count.
    /// </summary>
    static bool NaamIsPad(string pad) { return In(PadInWaardenaam, pad); }

    /// <summary>
    /// Two kinds of key are inspected. Under Set_Opt, "open" needs UsePassword "0" (default "1");
    /// under PDF_security it needs Password_required "1". In both cases the result of
    /// FB.pswd_FromCrypt on the stored password must be non-empty.
    /// </summary>
    static string Markeer(RegistryKey k, string pad)
    {
      List<string> gezet = new List<string>();
      try
      {
        if (pad.StartsWith(@"Overlay_DB\Set_Opt\", StringComparison.OrdinalIgnoreCase))
        {
          if (Tekst(k, "UsePassword", "1") == "0" && FB.pswd_FromCrypt(Tekst(k, "PDFPassword", "")).Length > 0)
            gezet.Add("open");
          if (FB.pswd_FromCrypt(Tekst(k, "RestrictPassword", "")).Length > 0)
            gezet.Add("beperkingen");
        }
        else if (pad.Equals(@"PDF_security", StringComparison.OrdinalIgnoreCase))
        {
          if (Tekst(k, "Password_required", "0") == "1" && FB.pswd_FromCrypt(Tekst(k, "Password", "")).Length > 0)
            gezet.Add("open");
          if (Tekst(k, "Restrict_option", "0") == "1" && FB.pswd_FromCrypt(Tekst(k, "Restrict_Password", "")).Length > 0)
            gezet.Add("beperkingen");
        }
      }
      catch (Exception) { }
      // een reeds aanwezige markering meenemen
      foreach (string d in Tekst(k, Markering, "").Split(','))
        if (d.Length > 0 && !gezet.Contains(d)) gezet.Add(d);
      // Gives "" when nothing is set, otherwise for example "open,beperkingen", without
      // duplicates.
      return string.Join(",", gezet);
    }

    /// <summary>
    /// Any non-string value, such as a DWORD, falls back to standaard, because `as string` yields
    /// null for it.
    /// </summary>
    static string Tekst(RegistryKey k, string naam, string standaard)
    {
      try { return k.GetValue(naam) as string ?? standaard; }
      catch (Exception) { return standaard; }
    }

    /// <summary>
    /// Looks at field index 2 of a semicolon-separated line. It is true only when that field starts
    /// with "dp:" and Wachtwoordveld.Lees returns an empty string for it.
    /// </summary>
    public static bool ProfielwachtwoordOnleesbaar(string ruweRegel)
    {
      string[] v = (ruweRegel ?? "").Split(';');
      return v.Length > 2 && v[2].StartsWith("dp:") && Wachtwoordveld.Lees(v[2]).Length == 0;
    }

    /// <summary>Vervangt de ingevulde velden 2 en 3 van een profielregel door "(gezet)".</summary>
    public static string ProfielZonderWachtwoord(string waarde)
    {
      // Example: "a;b;secret;x;y" becomes "a;b;(gezet);(gezet);y". Empty fields stay empty, and a
      // line with fewer than three fields is unchanged; Parse1 later detects support exports by
      // ";(gezet);".
      string[] v = (waarde ?? "").Split(';');
      for (int i = 2; i <= 3 && i < v.Length; i++)
        if (v[i].Length > 0) v[i] = "(gezet)";
      return string.Join(";", v);
    }

    #endregion

    #region Bestand

    /// <summary>Formaat 2: een waarde per regel, met een aanduiding van het type:
    /// <c>"naam"=sz:"waarde"</c>, <c>"naam"=dword:0000002a</c>.</summary>
    public static string Schrijf(Inhoud inhoud)
    {
      // Lines end with '\n' only; Parse normalises "\r\n" before splitting.
      StringBuilder sb = new StringBuilder();
      sb.Append(Kop).Append('\n');
      // The soort header is always written, so Parse2 can restore the Support flag.
      sb.Append("; soort=").Append(inhoud.Support ? "support" : "gewoon").Append('\n');
      if (inhoud.BronLokaal.Length > 0) sb.Append("; lokaal=").Append(inhoud.BronLokaal).Append('\n');
      if (inhoud.BronProfiel.Length > 0) sb.Append("; profiel=").Append(inhoud.BronProfiel).Append('\n');
      foreach (Sleutel sl in inhoud.Sleutels)
      {
        sb.Append('[').Append(sl.Pad).Append("]\n");
        foreach (Waarde wd in sl.Waarden)
        {
          // Names are escaped like string data so that LeesString can find the closing quote of
          // the name.
          sb.Append('"').Append(Escape(wd.Naam)).Append("\"=");
          switch (wd.Soort)
          {
            case RegistryValueKind.String:
              sb.Append("sz:\"").Append(Escape((string)wd.Data)).Append('"'); break;
            case RegistryValueKind.ExpandString:
              sb.Append("expand:\"").Append(Escape((string)wd.Data)).Append('"'); break;
            case RegistryValueKind.DWord:
              // Going through uint prints negative values as eight hex digits, for example -1
              // gives "ffffffff". Parse2 reverses this with uint.Parse and a cast back to int.
              sb.Append("dword:").Append(((uint)Convert.ToInt32(wd.Data)).ToString("x8")); break;
            case RegistryValueKind.QWord:
              sb.Append("qword:").Append(((ulong)Convert.ToInt64(wd.Data)).ToString("x16")); break;
            case RegistryValueKind.MultiString:
              // Each element is quoted and escaped, so commas inside an element are safe; an empty
              // array writes "multi:" with nothing after it.
              sb.Append("multi:").Append(string.Join(",", ((string[])wd.Data).Select(x => "\"" + Escape(x) + "\""))); break;
            default:
              // Every other kind is stored as hex with its numeric kind, for example Binary (3)
              // with bytes 0A FF gives "hex3:0aff". Data that is not a byte[] is written as no
              // bytes.
              byte[] bs = (wd.Data as byte[]) ?? new byte[0];
              sb.Append("hex").Append((int)wd.Soort).Append(':')
                .Append(BitConverter.ToString(bs).Replace("-", "").ToLowerInvariant()); break;
          }
          sb.Append('\n');
        }
      }
      return sb.ToString();
    }

    static string Escape(string s)
    {
      StringBuilder sb = new StringBuilder();
      string t = s ?? "";
      for (int i = 0; i < t.Length; i++)
      {
        char c = t[i];
        if (c == '\\') sb.Append("\\\\");
        else if (c == '"') sb.Append("\\\"");
        else if (c == '\n') sb.Append("\\n");
        else if (c == '\r') sb.Append("\\r");
        else if (c == '\t') sb.Append("\\t");
        else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
        else sb.Append(c);
      }
      return sb.ToString();
    }

    #endregion

    #region Bestand lezen

    public static Inhoud Parse(string tekst, string doelTakNaam)
    {
      // "\r\n" is normalised before splitting; a lone '\r' is left inside the line.
      string[] regels = (tekst ?? "").Replace("\r\n", "\n").Split('\n');
      string eerste = regels.FirstOrDefault(r => r.Trim().Length > 0) ?? "";
      // Any text whose first non-blank line is not the exact header falls through to the
      // old-format parser, even if it is neither format.
      if (eerste.Trim() == Kop) return Parse2(regels);
      // alles wat niet met de kop begint: het oude formaat
      return Parse1(regels, doelTakNaam);
    }

    /// <summary>Formaat 2: per regel "naam"=typeprefix:waarde.</summary>
    static Inhoud Parse2(string[] regels)
    {
      // Header comments are recognised only at column 0 and may appear anywhere; every other line
      // starting with ';' is ignored.
      Inhoud inhoud = new Inhoud();
      Sleutel huidig = null;
      foreach (string rauw in regels)
      {
        if (rauw.StartsWith("; soort=")) { inhoud.Support = rauw.Substring(8).Trim() == "support"; continue; }
        if (rauw.StartsWith("; lokaal=")) { inhoud.BronLokaal = rauw.Substring(9).Trim(); continue; }
        if (rauw.StartsWith("; profiel=")) { inhoud.BronProfiel = rauw.Substring(10).Trim(); continue; }
        if (rauw.StartsWith(";") || rauw.Trim().Length == 0) continue;
        // The path is taken verbatim between the brackets. A repeated section creates a second
        // Sleutel with the same Pad.
        if (rauw.StartsWith("[") && rauw.EndsWith("]"))
        {
          huidig = new Sleutel { Pad = rauw.Substring(1, rauw.Length - 2) };
          inhoud.Sleutels.Add(huidig);
          continue;
        }
        // A value line before any section header, or any line that does not start with a quote,
        // aborts the whole parse.
        if (huidig == null || !rauw.StartsWith("\""))
          throw new FormatException("regel buiten een sleutel: " + Kort(rauw));
        // Starting at 1 skips the opening quote of the name; LeesString leaves p just past the
        // closing quote, where '=' must follow.
        int p = 1;
        string naam = LeesString(rauw, ref p);
        if (p >= rauw.Length || rauw[p] != '=') throw new FormatException("geen = na de naam: " + Kort(rauw));
        p++;
        // The type is the text between '=' and the first ':'; everything after that colon is the
        // argument, trailing spaces included.
        int dp = rauw.IndexOf(':', p);
        if (dp < 0) throw new FormatException("geen type: " + Kort(rauw));
        string type = rauw.Substring(p, dp - p);
        string arg = rauw.Substring(dp + 1);
        Waarde wd = new Waarde { Naam = naam };
        switch (type)
        {
          // The argument must start with a quote, and any text after the closing quote is ignored.
          case "sz": { int q = 0; wd.Soort = RegistryValueKind.String; wd.Data = LeesString(arg, ref q, true); break; }
          case "expand": { int q = 0; wd.Soort = RegistryValueKind.ExpandString; wd.Data = LeesString(arg, ref q, true); break; }
          case "dword": wd.Soort = RegistryValueKind.DWord; wd.Data = (int)uint.Parse(arg, NumberStyles.HexNumber, CultureInfo.InvariantCulture); break;
          case "qword": wd.Soort = RegistryValueKind.QWord; wd.Data = (long)ulong.Parse(arg, NumberStyles.HexNumber, CultureInfo.InvariantCulture); break;
          // An empty argument yields an empty array. Each element must be quoted, and a comma
          // after an element is skipped.
          case "multi":
            {
              List<string> delen = new List<string>();
              int q = 0;
              while (q < arg.Length)
              {
                delen.Add(LeesString(arg, ref q, true));
                if (q < arg.Length && arg[q] == ',') q++;
              }
              wd.Soort = RegistryValueKind.MultiString;
              wd.Data = delen.ToArray();
              break;
            }
          default:
            if (type.StartsWith("hex"))
            {
              wd.Soort = (RegistryValueKind)int.Parse(type.Substring(3), CultureInfo.InvariantCulture);
              // The byte count is the argument length halved, so an odd trailing character is
              // ignored; the kind is the number after "hex".
              byte[] bs = new byte[arg.Length / 2];
              for (int i = 0; i < bs.Length; i++)
                bs[i] = byte.Parse(arg.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
              wd.Data = bs;
            }
            else
              throw new FormatException("onbekend type " + type);
            break;
        }
        huidig.Waarden.Add(wd);
      }
      return inhoud;
    }

    static string LeesString(string r, ref int p, bool vanafOpening = false)
    {
      if (vanafOpening)
      {
        if (p >= r.Length || r[p] != '"') throw new FormatException("tekst zonder aanhalingsteken: " + Kort(r));
        p++;
      }
      else if (p == 1 && r[0] != '"')
        throw new FormatException("naam zonder aanhalingsteken");
      StringBuilder sb = new StringBuilder();
      while (p < r.Length)
      {
        char c = r[p++];
        if (c == '"') return sb.ToString();
        if (c != '\\') { sb.Append(c); continue; }
        if (p >= r.Length) break;
        char x = r[p++];
        if (x == 'n') sb.Append('\n');
        else if (x == 'r') sb.Append('\r');
        else if (x == 't') sb.Append('\t');
        else if (x == 'u' && p + 4 <= r.Length)
        {
          sb.Append((char)int.Parse(r.Substring(p, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
          p += 4;
        }
        else sb.Append(x);
      }
      // Reached when the line ends before a closing quote, including a line ending in a lone
      // backslash.
      throw new FormatException("tekst niet afgesloten: " + Kort(r));
    }
    /// <summary>
    /// Shortens a line to 60 characters for error messages.
    /// </summary>
    static string Kort(string r) { return r.Length > 60 ? r.Substring(0, 60) + "..." : r; }

    /// <summary>
    /// Drops a backslash and keeps the character after it, so `a\\b` gives `a\b` and `\"` gives
    /// `"`; a trailing lone backslash is kept.
    /// </summary>
    static string OudOntsnappen(string s)
    {
      StringBuilder sb = new StringBuilder();
      for (int i = 0; i < s.Length; i++)
      {
        if (s[i] == '\\' && i + 1 < s.Length) i++;
        sb.Append(s[i]);
      }
      return sb.ToString();
    }

    /// <summary>Oud formaat: registerexport met alleen tekstwaarden onder de programmawortel.</summary>
    static Inhoud Parse1(string[] regels, string doelTakNaam)
    {
      // Keys are grouped by the first segment below the root, because one old export can hold
      // several branches; the grouping ignores case.
      Dictionary<string, List<Sleutel>> takken = new Dictionary<string, List<Sleutel>>(StringComparer.OrdinalIgnoreCase);
      Sleutel huidig = null;
      string wortel = @"HKEY_CURRENT_USER\Software\Evriza PDF Creator (Settings)\";
      foreach (string rauw in regels)
      {
        string r = rauw.TrimEnd('\r');
        // Every section line resets huidig, so values under sections outside the root are dropped.
        if (r.StartsWith("["))
        {
          huidig = null;
          // Example: "[...\(root)\Tak1\Opties]" gives tak "Tak1" and rest "Opties". The root key
          // itself has no trailing backslash, so it does not match the prefix and is ignored.
          string pad = r.TrimEnd().TrimEnd(']').Substring(1);
          if (pad.StartsWith(wortel, StringComparison.OrdinalIgnoreCase))
          {
            string onder = pad.Substring(wortel.Length);
            int p = onder.IndexOf('\\');
            string tak = p < 0 ? onder : onder.Substring(0, p);
            string rest = p < 0 ? "" : onder.Substring(p + 1);
            if (!takken.ContainsKey(tak)) takken[tak] = new List<Sleutel>();
            huidig = new Sleutel { Pad = rest };
            takken[tak].Add(huidig);
          }
          continue;
        }
        if (huidig == null) continue;
        int gelDelimiter = r.IndexOf("\"=\"");
        // Only "name"="value" lines are read, so dword and hex lines are skipped and every
        // imported value keeps the default String kind.
        if (!r.StartsWith("\"") || gelDelimiter < 1 || !r.EndsWith("\"")) continue;
        // The value text runs from after `"="` up to the final quote; both parts are unescaped by
        // the old rule.
        huidig.Waarden.Add(new Waarde
        {
          Naam = OudOntsnappen(r.Substring(1, gelDelimiter - 1)),
          Data = OudOntsnappen(r.Substring(gelDelimiter + 3, r.Length - gelDelimiter - 4))
        });
      }
      Inhoud uit = new Inhoud { OudFormaat = true };
      // With no branch under the root, an empty Inhoud is returned, still flagged as old format.
      if (takken.Count == 0) return uit;
      // naamgenoot van de doeltak eerst, anders de tak met de meeste sleutels
      string doel = takken.Keys.FirstOrDefault(t => t.Equals(doelTakNaam ?? "", StringComparison.OrdinalIgnoreCase))
        ?? takken.OrderByDescending(kv => kv.Value.Count).First().Key;
      // The branch named like the target wins, ignoring case; otherwise the branch with the most
      // keys is used.
      uit.Sleutels.AddRange(takken[doel]);
      // support-export herkennen aan een profielregel met een weggelaten wachtwoord
      uit.Support = uit.Sleutels.Any(s =>
        s.Pad.StartsWith(@"Profiles\Emailadr\", StringComparison.OrdinalIgnoreCase) &&
        s.Waarden.Any(w => (w.Data as string ?? "").Contains(";(gezet);")));
      // Support is inferred from a masked profile line, because the old format has no soort
      // header.
      return uit;
    }

    #endregion

    #region Toepassen

    /// <summary>
    /// Passes no name converter, so value names in PadInWaardenaam keys are written unchanged.
    /// </summary>
    public static Uitkomst Toepassen(Inhoud inhoud, string tak, Func<string, string> tekstOmzetten)
    {
      return Toepassen(inhoud, tak, tekstOmzetten, null);
    }

    /// <summary>
    /// Trailing separators are trimmed and one is added back, so only whole folder prefixes match.
    /// With source "C:\A" and target "D:\B", "C:\A\x.pdf" becomes "D:\B\x.pdf" but "C:\AB\x" is
    /// left as is. The local folder is replaced before the profile folder, and either rewrite needs
    /// both paths non-empty.
    /// </summary>
    public static Func<string, string> NaamNaarOntvanger(Inhoud inhoud, string lokaal, string profiel)
    {
      char s = Path.DirectorySeparatorChar;
      string bl = (inhoud.BronLokaal ?? "").TrimEnd(s);
      string bp = (inhoud.BronProfiel ?? "").TrimEnd(s);
      lokaal = (lokaal ?? "").TrimEnd(s);
      profiel = (profiel ?? "").TrimEnd(s);
      return t => {
        if (string.IsNullOrEmpty(t)) return t;
        if (bl.Length > 0 && lokaal.Length > 0) t = VervangOngevoelig(t, bl + s, lokaal + s);
        if (bp.Length > 0 && profiel.Length > 0) t = VervangOngevoelig(t, bp + s, profiel + s);
        return t;
      };
    }

    /// <summary>
    /// Replaces every occurrence, ignoring case, from left to right without overlap; replaced text
    /// is not searched again.
    /// </summary>
    static string VervangOngevoelig(string tekst, string van, string naar)
    {
      int p = tekst.IndexOf(van, StringComparison.OrdinalIgnoreCase);
      if (p < 0) return tekst;
      StringBuilder sb = new StringBuilder();
      int b = 0;
      while (p >= 0)
      {
        sb.Append(tekst, b, p - b).Append(naar);
        b = p + van.Length;
        p = tekst.IndexOf(van, b, StringComparison.OrdinalIgnoreCase);
      }
      return sb.Append(tekst, b, tekst.Length - b).ToString();
    }

    public static Uitkomst Toepassen(Inhoud inhoud, string tak, Func<string, string> tekstOmzetten, Func<string, string> naamOmzetten)
    {
      Uitkomst uit = new Uitkomst();
      // Support content is refused before the registry is touched at all.
      if (inhoud.Support) { uit.Geweigerd = true; uit.Reden = "support"; return uit; }

      List<Sleutel> keysoverschaduwen = new List<Sleutel>();
      foreach (Sleutel sl in inhoud.Sleutels)
      {
        // een pad met ".." of lege delen wordt overgeslagen
        if (sl.Pad.Split('\\').Any(d => d == ".." || d.Length == 0) && sl.Pad.Length > 0) continue;
        // Copies the key with only the admitted values. The marker is let through for every
        // non-root key, even inside excluded sections.
        Sleutel nc = new Sleutel { Pad = sl.Pad };
        foreach (Waarde wd in sl.Waarden)
          if (MagImport(sl.Pad, wd.Naam) ||
              (wd.Naam == Markering && sl.Pad.Length > 0))
            nc.Waarden.Add(wd);
        // Uses the same keep rule as LeesBoom: empty keys survive only outside excluded sections.
        if (nc.Waarden.Count > 0 || !In(SectiesNietMee, Sectie(sl.Pad)))
          keysoverschaduwen.Add(nc);
      }
      // Refused as "leeg" only when no key remains; a single empty, non-excluded key is enough to
      // continue.
      if (keysoverschaduwen.Count == 0) { uit.Geweigerd = true; uit.Reden = "leeg"; return uit; }

      tekstOmzetten = tekstOmzetten ?? (x => x);

      // Tuples of relative key path, value name, data and kind, restored after writing. The
      // Installatiewaarden are captured here, before anything is deleted.
      List<Tuple<string, string, object, RegistryValueKind>> bewaard = new List<Tuple<string, string, object, RegistryValueKind>>();
      foreach (string w in Installatiewaarden)
      {
        // Splits at the last backslash: "Opties\SendReady" gives key "Opties" and name
        // "SendReady".
        int p = w.LastIndexOf('\\');
        string sl = w.Substring(0, p), wn = w.Substring(p + 1);
        try
        {
          using (RegistryKey k = Registry.CurrentUser.OpenSubKey(tak + "\\" + sl))
            if (k != null && k.GetValue(wn) != null)
              bewaard.Add(Tuple.Create(sl, wn, k.GetValue(wn), k.GetValueKind(wn)));
        }
        catch (Exception) { }
      }

      using (RegistryKey tak2 = Registry.CurrentUser.CreateSubKey(tak))
      {
        // A null CreateSubKey result refuses the import before any section is wiped.
        if (tak2 == null) { uit.Geweigerd = true; uit.Reden = "fout: tak niet te openen"; return uit; }
        // elke overschreven hoofdsectie eerst wissen; ontvanger-eigen waarden bewaren
        foreach (string hoofd in keysoverschaduwen
                 .Select(s => Sectie(s.Pad))
                 .Where(x => x.Length > 0 && !In(SectiesNietMee, x))
                 .Distinct(StringComparer.OrdinalIgnoreCase))
        {
          // Before a top-level section is deleted, receiver-specific values anywhere inside it are
          // captured with their path relative to the branch. Root-level values are not touched,
          // because the empty section is filtered out.
          foreach (Sleutel s3 in Momentopname(tak + "\\" + hoofd))
            foreach (Waarde w in s3.Waarden.Where(w => In(OntvangerHoudt, w.Naam)))
              bewaard.Add(Tuple.Create(s3.Pad.Length > 0 ? hoofd + "\\" + s3.Pad : hoofd, w.Naam, w.Data, w.Soort));
          // With false, a missing section raises no error; a failure is recorded, and writing
          // continues over whatever is left.
          try { tak2.DeleteSubKeyTree(hoofd, false); }
          catch (Exception e3) { uit.Fouten.Add("wissen " + hoofd + ": " + e3.Message); }
        }
        foreach (Sleutel sl in keysoverschaduwen)
        {
          RegistryKey sleutel = null;
          try
          {
            try
            {
              // The root key reuses tak2, which is why the finally block below does not dispose
              // it.
              sleutel = sl.Pad.Length == 0 ? tak2 : tak2.CreateSubKey(sl.Pad);
              // The continue still runs the finally block, so no handle is leaked.
              if (sleutel == null) { uit.Mislukt++; uit.Fouten.Add(sl.Pad + ": niet aan te maken"); continue; }
              foreach (Waarde wd in sl.Waarden)
              {
                try
                {
                  object waarde = wd.Data;
                  // The text converter is applied at write time to string data only.
                  if (waarde is string) waarde = tekstOmzetten((string)waarde);
                  // A name is converted only for PadInWaardenaam keys and only when a converter
                  // was given.
                  sleutel.SetValue(NaamIsPad(sl.Pad) && naamOmzetten != null ? naamOmzetten(wd.Naam) : wd.Naam, waarde, wd.Soort);
                  uit.Geschreven++;
                  // A non-empty marker reports the key. For example "Overlay_DB\Set_Opt\Mijnset"
                  // is reported as "Mijnset", while "PDF_security" is reported as is.
                  if (wd.Naam == Markering && ((string)wd.Data).Length > 0)
                    uit.WachtwoordNodig.Add(sl.Pad.StartsWith(@"Overlay_DB\Set_Opt\", StringComparison.OrdinalIgnoreCase) ? sl.Pad.Substring(@"Overlay_DB\Set_Opt\".Length) : sl.Pad);
                }
                catch (Exception e2) { uit.Mislukt++; uit.Fouten.Add(sl.Pad + "\\" + wd.Naam + ": " + e2.Message); }
              }
            }
            catch (Exception e) { uit.Mislukt++; uit.Fouten.Add(sl.Pad + ": " + e.Message); }
          }
          finally { if (sleutel != null && !ReferenceEquals(sleutel, tak2)) sleutel.Dispose(); }
        }
      }
      // bewaarde waarden terugzetten
      foreach (Tuple<string, string, object, RegistryValueKind> b in bewaard)
      {
        // Restoring after all writes lets receiver and installation values override imported ones;
        // CreateSubKey recreates keys that were wiped.
        try { using (RegistryKey sl = Registry.CurrentUser.CreateSubKey(tak + "\\" + b.Item1)) sl.SetValue(b.Item2, b.Item3, b.Item4); }
        catch (Exception e2) { uit.Fouten.Add("terugzetten " + b.Item1 + "\\" + b.Item2 + ": " + e2.Message); }
      }
      // When the receiver had no such installation value before, any value under that name is
      // deleted now, leaving it absent as before.
      foreach (string w in Installatiewaarden)
      {
        int p = w.LastIndexOf('\\');
        if (!bewaard.Any(b => (b.Item1 + "\\" + b.Item2).Equals(w, StringComparison.OrdinalIgnoreCase)))
          try { using (RegistryKey sl = Registry.CurrentUser.OpenSubKey(tak + "\\" + w.Substring(0, p), true)) if (sl != null) sl.DeleteValue(w.Substring(p + 1), false); }
          catch (Exception) { }
      }
      return uit;
    }

    /// <summary>
    /// Lists, comma-separated, the passwords the marker says were set but for which
    /// FB.pswd_FromCrypt now returns empty. The named set is checked first, and its result is
    /// returned when something is missing or the set has a Protect value. Otherwise PDF_security
    /// decides. Any exception gives "".
    /// </summary>
    public static string OntbrekendWachtwoord(string tak, string setnaam)
    {
      try
      {
        if (!string.IsNullOrEmpty(setnaam))
          using (RegistryKey sl = Registry.CurrentUser.OpenSubKey(tak + @"\Overlay_DB\Set_Opt\" + setnaam))
          {
            if (sl != null)
            {
              List<string> file = new List<string>();
              string markering = Tekst(sl, Markering, "");
              // Without a Protect value the set counts as protected; with one, it counts only when
              // Protect is "1". "beperkingen" is reported only when Protect exists.
              bool volmacht = sl.GetValue("Protect") != null;
              bool beschermd = !volmacht || Tekst(sl, "Protect", "0") == "1";
              if (markering.Contains("open") && beschermd &&
                  Tekst(sl, "UsePassword", "1") == "0" && FB.pswd_FromCrypt(Tekst(sl, "PDFPassword", "")).Length == 0)
                file.Add("open");
              if (markering.Contains("beperkingen") && volmacht && beschermd &&
                  FB.pswd_FromCrypt(Tekst(sl, "RestrictPassword", "")).Length == 0)
                file.Add("beperkingen");
              if (file.Count > 0 || volmacht) return string.Join(",", file);
            }
          }
        // A missing PDF_security key means nothing is missing.
        using (RegistryKey manual = Registry.CurrentUser.OpenSubKey(tak + @"\PDF_security"))
        {
          if (manual == null) return "";
          List<string> file = new List<string>();
          string markering = Tekst(manual, Markering, "");
          if (markering.Contains("open") &&
              Tekst(manual, "Password_required", "0") == "1" && FB.pswd_FromCrypt(Tekst(manual, "Password", "")).Length == 0)
            file.Add("open");
          if (markering.Contains("beperkingen") &&
              Tekst(manual, "Restrict_option", "0") == "1" && FB.pswd_FromCrypt(Tekst(manual, "Restrict_Password", "")).Length == 0)
            file.Add("beperkingen");
          return string.Join(",", file);
        }
      }
      catch (Exception) { return ""; }
    }

    /// <summary>Alle sleutels onder het pad, in volgorde.</summary>
    public static List<Sleutel> Momentopname(string pad)
    {
      // Lists keys in pre-order, root first with Pad "". A missing path gives an empty list, and
      // unreadable values or subkeys are skipped, so the list can be partial.
      List<Sleutel> uit = new List<Sleutel>();
      try
      {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(pad))
          if (k != null) Opname(k, "", uit);
      }
      catch (Exception) { }
      return uit;
    }

    static void Opname(RegistryKey k, string rel, List<Sleutel> uit)
    {
      Sleutel s = new Sleutel { Pad = rel };
      foreach (string naam in k.GetValueNames())
      {
        // Values are read without expanding environment variables, so that writing them back keeps
        // the original text.
        try { s.Waarden.Add(new Waarde { Naam = naam, Soort = k.GetValueKind(naam), Data = k.GetValue(naam, null, RegistryValueOptions.DoNotExpandEnvironmentNames) }); }
        catch (Exception) { }
      }
      uit.Add(s);
      foreach (string naam in k.GetSubKeyNames())
      {
        try
        {
          using (RegistryKey sub = k.OpenSubKey(naam))
            if (sub != null) Opname(sub, rel.Length > 0 ? rel + "\\" + naam : naam, uit);
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Writes a value only where the target key has none of that name, so existing values win. Root
    /// keys, empty keys and the top-level names in htwofan are skipped. Sign_Def keys are filled
    /// only if they already exist, and other keys are created. A key-level exception ends the whole
    /// loop.
    /// </summary>
    public static void AanvullenNaPutSigndb(string signPad, List<Sleutel> voor)
    {
      string[] htwofan = { "Sign_Files", "Sign_Names", "Set_Names", "Set_Defines", "Tag_Defines", "Tag_Names", "String_Names" };
      try
      {
        foreach (Sleutel sl in voor)
        {
          if (sl.Waarden.Count == 0 || sl.Pad.Length == 0) continue;
          string[] d = sl.Pad.Split('\\');
          if (In(htwofan, d[0])) continue;
          string doel = signPad + "\\" + sl.Pad;
          if (d[0].Equals("Sign_Def", StringComparison.OrdinalIgnoreCase))
          {
            // alleen aanvullen als de sleutel al bestaat
            using (RegistryKey zijn = Registry.CurrentUser.OpenSubKey(doel))
              if (zijn == null) continue;
          }
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(doel))
          {
            if (k == null) continue;
            foreach (Waarde wd in sl.Waarden)
              if (k.GetValue(wd.Naam) == null && wd.Data != null)
                try { k.SetValue(wd.Naam, wd.Data, wd.Soort); }
                catch (Exception) { }
          }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Each line of lijst starts with a kind prefix such as "2;". For each kind in SigndbSoorten
    /// that no line carries, its branches holding values in the snapshot are returned. "3;" and
    /// "4;" share branches, so either one marks both as loaded. Example: lines {"1;x"} with values
    /// under Sign_Names\a return "Sign_Names", without duplicates.
    /// </summary>
    public static List<string> NietGeladenSoorten(IEnumerable<string> lijst, List<Sleutel> voor)
    {
      List<string> uit = new List<string>();
      List<string> bezettafsoort = new List<string>(lijst ?? new string[0]);
      foreach (string[] soort in SigndbSoorten)
      {
        bool geladen = bezettafsoort.Exists(r => r != null && r.StartsWith(soort[0]));
        if (soort[0] == "3;" || soort[0] == "4;") geladen = bezettafsoort.Exists(r => r != null && (r.StartsWith("3;") || r.StartsWith("4;")));
        if (geladen) continue;
        for (int i = 1; i < soort.Length; i++)
        {
          string tak = soort[i];
          if (voor.Exists(s => s.Waarden.Count > 0 && (s.Pad.Equals(tak, StringComparison.OrdinalIgnoreCase) || s.Pad.StartsWith(tak + "\\", StringComparison.OrdinalIgnoreCase))) && !uit.Contains(tak)) uit.Add(tak);
        }
      }
      return uit;
    }

    /// <summary>
    /// Unlike the Aanvullen methods, this overwrites: every non-null value of each snapshot key
    /// whose first segment is listed is written, and missing keys are created.
    /// </summary>
    public static void TakkenTerugzetten(string signPad, List<Sleutel> voor, List<string> takken)
    {
      if (takken == null || takken.Count == 0) return;
      foreach (Sleutel sl in voor)
      {
        if (sl.Pad.Length == 0) continue;
        string eerste = sl.Pad.Split('\\')[0];
        if (!takken.Exists(t => t.Equals(eerste, StringComparison.OrdinalIgnoreCase))) continue;
        try
        {
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(signPad + "\\" + sl.Pad))
          {
            if (k == null) continue;
            foreach (Waarde wd in sl.Waarden)
              if (wd.Data != null)
                try { k.SetValue(wd.Naam, wd.Data, wd.Soort); }
                catch (Exception) { }
          }
        }
        catch (Exception) { }
      }
    }

    /// <summary>
    /// Like AanvullenNaPutSigndb, this only adds missing values, but the root key is included here.
    /// Set_Opt keys are written only for set names that are currently value names of Setnames.
    /// </summary>
    public static void AanvullenNaPutOvldb(string overlayPad, List<Sleutel> voor)
    {
      string[] htwofan = { "Setnames", "Set_Def", "Ovl_Files", "Add_pages", "Add_pages_connect", "Ovl_Def" };
      try
      {
        HashSet<string> setnamen;
        // Set names are read once from the registry as it stands at call time; a missing Setnames
        // key gives an empty set, so every Set_Opt key is skipped.
        using (RegistryKey sn = Registry.CurrentUser.OpenSubKey(overlayPad + "\\Setnames"))
          setnamen = new HashSet<string>(sn != null ? sn.GetValueNames() : new string[0], StringComparer.OrdinalIgnoreCase);
        foreach (Sleutel sl in voor)
        {
          if (sl.Waarden.Count == 0) continue;
          string[] d = sl.Pad.Split('\\');
          if (sl.Pad.Length > 0 && In(htwofan, d[0])) continue;
          // Set_Opt alleen voor instellingen die in Setnames bekend zijn
          if (d[0].Equals("Set_Opt", StringComparison.OrdinalIgnoreCase) && (d.Length < 2 || !setnamen.Contains(d[1]))) continue;
          using (RegistryKey k = Registry.CurrentUser.CreateSubKey(sl.Pad.Length > 0 ? overlayPad + "\\" + sl.Pad : overlayPad))
          {
            if (k == null) continue;
            foreach (Waarde wd in sl.Waarden)
              if (k.GetValue(wd.Naam) == null && wd.Data != null)
                try { k.SetValue(wd.Naam, wd.Data, wd.Soort); }
                catch (Exception) { }
          }
        }
      }
      catch (Exception) { }
    }
    #endregion

    /// <summary>
    /// Each row holds a line prefix followed by the branch names, under the signature path, that
    /// belong to that kind.
    /// </summary>
    public static readonly string[][] SigndbSoorten = {
      new[] { "1;", @"Sign_Files" },
      new[] { "2;", @"Sign_Names", @"Sign_Def" },
      new[] { "3;", @"Set_Names", @"Set_Defines" },
      new[] { "4;", @"Set_Names", @"Set_Defines" },
      new[] { "6;", @"Tag_Names", @"Tag_Defines" },
      new[] { "7;", @"String_Names" }
    };
  }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using TalbeNia.Signing;
using ObneVio;

namespace IxveNo
{
  /// <summary>
  /// Ondertekent een verwerkte reeks documenten met het certificaat op de kaart of het USB-token.
  /// De PIN wordt één keer voor de hele reeks gevraagd, daarna worden alle documenten uit de
  /// verwerkingslijst ondertekend.
  /// Zonder vingerafdruk in de set wordt het eerste gevonden certificaat gebruikt.
  /// </summary>
  static class StapelOndertekening
  {
    /// <summary>Door Vooraf klaar gezet; Onderteken pakt dit op in plaats van opnieuw te zoeken.</summary>
    static Pkcs11Certificaat _gevonden;

    static string T(string sleutel, string terugval)
    {
      try
      {
        var v = FB.trkw(sleutel);
        // An empty result or "*" is treated as an untranslated key and the Dutch fallback is used.
        return (string.IsNullOrEmpty(v) || v == "*") ? terugval : v;
      }
      catch (Exception) { return terugval; }
    }

    /// <summary>Bewust per aanroep opnieuw gelezen, zodat een set die net is aangepast meteen meeneemt.</summary>
    public static bool Gevraagd(string setNaam)
    {
      return SetOndertekening.Aan(setNaam);
    }

    /// <summary>
    /// Stil als alles in orde is. Wordt er geen kaart gevonden, dan verschijnt het vraagscherm:
    /// opnieuw zoeken of zonder handtekening doorgaan.
    /// Bij een goede kaart wordt de gevonden kaart klaargezet zodat Onderteken geen tweede keer hoeft te zoeken.
    /// </summary>
    public static string Vooraf(string setNaam)
    {
      // Cleared first so a certificate left over from an earlier batch is never picked up by
      // Onderteken when this set does not sign or the search fails.
      _gevonden = null;
      if (!Gevraagd(setNaam)) return null;
      try
      {
        string vingerafdruk = SetOndertekening.Vingerafdruk(setNaam);
        List<Pkcs11Certificaat> certs = KaartOndertekening.Beschikbaar(null);
        _gevonden = Kies(certs, vingerafdruk);

        // Geen kaart of certificaat gevonden: de gebruiker mag opnieuw zoeken of zonder handtekening doorgaan.
        if (certs.Count == 0)
        {
          _gevonden = GeenKaartVenster.ZoekMetVraag(null, vingerafdruk, Vraagteksten());
          // An empty string means the user chose to continue without signing, and null means a
          // card was found after all; a non-empty string is a message to show.
          return _gevonden == null ? "" : null;
        }

        // When the set names a thumbprint that is not on the inserted card, Kies has already left
        // _gevonden null, so this only picks the message.
        if (!string.IsNullOrEmpty(vingerafdruk) && Kies(certs, vingerafdruk) == null)
          return T("DND_SIGN_OTHERCARD", "Het certificaat van deze set staat niet op de kaart die nu in de lezer zit.");

        // A blocked card is reported here, before any PIN prompt is shown.
        if (_gevonden != null && _gevonden.Token != null && _gevonden.Token.PinGeblokkeerd)
            return T("DND_SIGN_BLOCKED", "De kaart is geblokkeerd. Deblokkeer hem met de PUK-code van uw uitgever.");
      }
      catch (Exception) { }
      // Any exception while searching also ends up here, so it returns null just as when
      // everything is in order.
      return null;
    }

    /// <summary>
    /// De teksten van het vraagscherm, uit de taal gelezen en hier gebundeld.
    /// </summary>
    static KaartVraagTeksten Vraagteksten()
    {
      return new KaartVraagTeksten
      {
        Titel          = T("SIGN_NOCARD_TITLE", "Certificaat niet gevonden"),
        Uitleg         = T("DND_SIGN_NOCARD", "Deze set ondertekent, maar er is geen kaart of USB-token gevonden."),
        Vraag          = T("SIGN_NOCARD_ASK",
                           "Plaats het certificaat en zoek opnieuw, of ga door zonder handtekening."),
        OpnieuwZoeken  = T("SIGN_NOCARD_RETRY", "Opnieuw zoeken"),
        Doorgaan       = T("SIGN_NOCARD_SKIP",  "Doorgaan zonder ondertekenen"),
        NietsGevonden  = T("SIGN_NOCARD_STILL", "Nog steeds geen kaart of certificaat gevonden.")
      };
    }

    static Pkcs11Certificaat Kies(List<Pkcs11Certificaat> certs, string vingerafdruk)
    {
      // With no thumbprint in the set, the first certificate wins; with an empty list the result
      // is null.
      if (string.IsNullOrEmpty(vingerafdruk)) return certs.Count > 0 ? certs[0] : null;
      foreach (Pkcs11Certificaat c in certs)
        if (c.Certificaat != null && c.Certificaat.Thumbprint != null && c.Certificaat.Thumbprint.Equals(vingerafdruk, StringComparison.OrdinalIgnoreCase)) return c;
      return null;
    }

    internal sealed class Uitkomst
    {
      public int Ondertekend;
      public int Mislukt;
      public int Versleuteld;
      public bool Afgebroken;
      public string Melding = "";
    }

    /// <summary>
    /// Ondertekent alle bestanden uit de lijst en geeft terug hoeveel er lukten.
    /// De PIN wordt eerst gevraagd; wordt die geweigerd, dan wordt er niets ondertekend en blijven
    /// de documenten zoals ze zijn. `eigenaar` is het venster van de ontvangst, zodat het pincode-venster
    /// erbovenop verschijnt in plaats van erachter te verdwijnen.
    /// </summary>
    public static Uitkomst Onderteken(IWin32Window eigenaar, string setNaam, string lijstPad,
                                      Action<int, int> voortgang = null)
    {
      Uitkomst uit = new Uitkomst();
      if (!Gevraagd(setNaam)) return uit;

      // Per bestand het wachtwoord waarmee het versleuteld is.
      Dictionary<string, string> wachtwoorden = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      List<string> bestanden = LeesLijst(lijstPad, wachtwoorden);
      // An empty or unreadable list returns before any card search or PIN prompt.
      if (bestanden.Count == 0) return uit;

      // Het certificaat is meestal al opgezocht in Vooraf.
      Pkcs11Certificaat cert = _gevonden;
      // Onderteken can also run without Vooraf, and then it searches for the card itself.
      if (cert == null)
      {
        List<Pkcs11Certificaat> gevonden;
        try { gevonden = KaartOndertekening.Beschikbaar(null); }
        catch (Exception) { gevonden = new List<Pkcs11Certificaat>(); }
        cert = Kies(gevonden, SetOndertekening.Vingerafdruk(setNaam));
      }
      if (cert == null)
      {
        // Geen passend certificaat: zoek opnieuw, of doorgaan zonder handtekening.
        cert = GeenKaartVenster.ZoekMetVraag(eigenaar, SetOndertekening.Vingerafdruk(setNaam), Vraagteksten());
        // Skipping leaves Afgebroken false and all counters at zero.
        if (cert == null) { uit.Melding = T("DND_SIGN_SKIPPED", "Niet ondertekend: er is doorgegaan zonder handtekening. De documenten zijn wel verwerkt."); return uit; }
      }

      PinTeksten teksten = new PinTeksten
      {
        Titel      = T("PIN_TITLE", "Pincode van uw certificaat"),
        Uitleg     = T("PIN_INTRO", "Uw handtekening wordt op de kaart gezet. De pincode blijft op deze pc en wordt nergens bewaard."),
        Kaart      = T("PIN_CARD", "Kaart"),
        Certificaat = T("PIN_CERT", "Certificaat"),
        Geldig     = T("PIN_VALID", "Geldig tot"),
        Pincode    = T("PIN_PIN", "Pincode"),
        Ok         = T("PIN_SIGN", "Onderteken"),
        Annuleren  = T("PIN_CANCEL", "Annuleren"),
        Tonen      = T("PIN_SHOW", "Pincode tonen"),
        TeKort     = T("PIN_SHORT", "De pincode is te kort."),
        LaatstePoging = T("PIN_LASTTRY", "Let op: dit is de laatste poging. Bij een fout wordt de kaart geblokkeerd."),
        WeinigOver    = T("PIN_FEWLEFT", "Let op: er zijn nog maar weinig pogingen over voordat de kaart blokkeert."),
        Geblokkeerd   = T("PIN_BLOCKED", "De kaart is geblokkeerd. Deblokkeer hem met de PUK-code van uw uitgever."),
        ProfielVeilig = T("PIN_PROFILE_SECURE", "beveiligd profiel"),
        ProfielGewoon = T("PIN_PROFILE_COMMON", "standaardprofiel"),
        EenmaligPerStapel = string.Format(T("PIN_ONCEBATCH", "U wordt hier één keer om gevraagd; alle {0} documenten van deze reeks worden daarna ondertekend."), bestanden.Count)
      };

      using (KaartOndertekening kaart = new KaartOndertekening(cert, null))
      {
        // Eén keer vragen voor de hele reeks.
        if (!kaart.Ontgrendel(eigenaar, teksten))
        {
          // The PIN is refused before the loop, so no file has been touched at this point.
          uit.Afgebroken = true;
          uit.Melding = T("DND_SIGN_CANCELLED", "Niet ondertekend: de pincode is niet ingevoerd. De documenten zijn wél verwerkt.");
          return uit;
        }

        string reden = SetOndertekening.Reden(setNaam);
        int teller = 0;

        foreach (string bestand in bestanden)
        {
          // The counter is raised before any skip, so progress always reaches bestanden.Count.
          teller++;
          if (voortgang != null) voortgang(teller, bestanden.Count);
          try
          {
            // A file that has disappeared counts as Mislukt, not as Versleuteld.
            if (!File.Exists(bestand)) { uit.Mislukt++; continue; }

            // Versleuteld document: ondertekenen met het wachtwoord uit de lijst.
            string wachtwoord = "";
            // For unencrypted files TryGetValue is never called, so the password stays "".
            if (KaartOndertekening.BestandIsVersleuteld(bestand) && !wachtwoorden.TryGetValue(bestand, out wachtwoord))
            { uit.Versleuteld++; continue; } // wachtwoord onbekend: tellen en overslaan

            SignOptions opties = new SignOptions
            {
              Reason      = reden,
              Timestamp   = true,
              Wachtwoord  = wachtwoord ?? ""
            };

            // Over het origineel heen (null).
            kaart.OndertekenBestand(bestand, null, opties);
            uit.Ondertekend++;
            // This is only reached after OndertekenBestand returned without an exception.
            Verwerking.Ondertekend();
          }
          catch (Exception) { uit.Mislukt++; }
        }
      }
      return uit;
    }

    /// <summary>De paden uit de lijst, wachtwoorden eruit gehaald.</summary>
    static List<string> LeesLijst(string pad, Dictionary<string, string> wachtwoorden)
    {
      List<string> paden = new List<string>();
      try
      {
        if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return paden;
        foreach (string r in File.ReadAllLines(pad))
        {
          string wachtwoord;
          string p = Stapelregel.Lees(r, out wachtwoord);
          // Duplicates are dropped with a case-sensitive check, while the password dictionary
          // ignores case.
          if (p.Length > 0 && !paden.Contains(p)) paden.Add(p);
          // When the same path appears again with a password, the later password overwrites the
          // earlier one.
          if (p.Length > 0 && wachtwoord != null) wachtwoorden[p] = wachtwoord;
        }
      }
      catch (Exception) { }
      return paden;
    }

    /// <summary>Nieuwe, lege verwerkingslijst.</summary>
    public static string NieuweLijst()
    {
      try
      {
        string map = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evriza\\Temp\\";
        System.IO.Directory.CreateDirectory(map);
        // The name is made per process, so two running instances never share a list; for example,
        // process 4120 gets "stapel-4120.txt".
        string pad = map + "stapel-" + System.Diagnostics.Process.GetCurrentProcess().Id.ToString() + ".txt";
        // An existing list from a reused process id is emptied here.
        File.WriteAllText(pad, "");
        // On failure "" is returned instead, and LeesLijst reads that as an empty list.
        return pad;
      }
      catch (Exception) { return ""; }
    }
  }
}

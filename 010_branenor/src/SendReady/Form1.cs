/*
 * Drives a form for managing e-mail addresses, each of which carries a label, a password field and
 * a status, and for managing the labels and RTF template files that go with them. Profile records
 * are semicolon-separated strings of the form address;label;password field;…;status, held in the
 * hidden Profiles list box, which is the shared in-memory store. emaillst is rebuilt from Profiles
 * through an optional search filter. Every edit changes Profiles first and then goes through
 * email_adresses_save, which writes the list to the shared store and reloads Profiles from what
 * that store returns. BewaarOpenWachtwoord runs before another address is loaded or the form
 * closes, so typed password fields are saved before they are overwritten.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using Microsoft.Win32;
using System.Drawing.Imaging;
using ObneVio;

using System.Reflection;

namespace RalviTra
{
  /// <summary>
  /// Summary description for Form1.
  /// </summary>
  public partial class Form1 : System.Windows.Forms.Form
  {
    /// <summary>
    /// Reads the country from the ini file, starts the translation table for it, and sets every
    /// caption and message string through FB.trkw lookups.
    /// </summary>
    void TranslateKW()
    {
      regkey = FB.IniFile();
      string cur_country = FB.linivar("Opties", "Country", "001");
      ds.cur_land = cur_country;
      FB.trinit(ds.cur_land);
      label7.Text = FB.trkw("Land");

      label7.Text = FB.trkw("PFaddEMA");
      label6.Text = Tekst("SR_ZOEK_ADRES", "Zoek op naam, bedrijf of adres, of typ een nieuw e-mailadres");
      button1.Text = FB.trkw("PFaddnewema") + "...";
      button2.Text = FB.trkw("PFremema");
      button3.Text = FB.trkw("knpsluiten");
      label5.Text = FB.trkw("PFfndema");
      label8.Text = FB.trkw("PFselectedema");
      label1.Text = FB.trkw("pfpassword");
      
      status.Items[0] = FB.trkw("statusact");
      status.Items[1] = FB.trkw("statusinact");
      // Item 0 is the active status and item 1 the inactive one; a new form starts as inactive.
      status.SelectedIndex = 1;
    
      whenact.Text = FB.trkw("PFwhenact");
      label13.Text = FB.trkw("PFEntLab");
      label3.Text = FB.trkw("PFselLab");
      label4.Text = FB.trkw("PFAddorRem");
      button6.Text = FB.trkw("PFaddnewlab");
      button5.Text = FB.trkw("PFremlab");
      howtouse.Text = "";
      howtousec.Text = FB.trkw("PFHowUse");
      label14.Text = FB.trkw("PFVoorbeeld");
      label12.Text = FB.trkw("PFlabcontain");
      button4.Text = FB.trkw("PFchaemabod");
      this.Text = Tekst("TITSENDREADY", "Evriza SendReady");
      //Resterende proefdagen in de titel
      try { int sr_dagen = FB.SendReadyProefDagenOver(); if (sr_dagen > 0) this.Text += "  -  " + string.Format(Tekst("DASHB_SR_DAGEN", "Proefperiode: nog {0} dagen"), sr_dagen); } catch (System.Exception) { }
      teveeladr = FB.trkw("pfteveeladr");
      teveellab = FB.trkw("pfteveellab");
      pfmailer = FB.trkw("pfmailer");
      pfmaildub = FB.trkw("pfmaildub");
      label2.Text = FB.trkw("pfstatus");
      pffaq = FB.trkw("pffaq");
      httpevriza = FB.trkw("httpevriza");

      copytoclip = FB.trkw("copytoclip");
      button7.Text = FB.trkw("copytobut");

    }

    /// <summary>
    /// Het sjabloon in het tekstveld laden...
    /// </summary>
    private void LaadSjabloon(string labelBestand)
    {
      // Any load failure falls through to the catch, which clears the box instead of showing an
      // error.
      try
      {
        if (!string.IsNullOrEmpty(labelBestand) && File.Exists(labelBestand))
        {
          lbtekst.LoadFile(labelBestand, RichTextBoxStreamType.RichText);
        }
        else
        {
          // With no usable label file, the country default is used, e.g. country 001 gives
          // Email_user001.rtf, which is created on demand if missing.
          string path = localdir + "Email_user" + ds.cur_land + ".rtf";
          if (!File.Exists(path)) Create_emailBody();
          // The file is checked a second time because Create_emailBody may not have produced it,
          // for example when it writes to another folder.
          if (File.Exists(path)) lbtekst.LoadFile(path, RichTextBoxStreamType.RichText);
          else lbtekst.Clear();
        }
      }
      catch (Exception)
      {
        try { lbtekst.Clear(); } catch (Exception) { }
      }
    }
    /// <summary>
    /// Builds the default body for the current country from the translation keys usremal00 to
    /// usremal19 and saves it as both a Unicode text file and an RTF file. Nothing is written if
    /// the RTF file already exists.
    /// </summary>
    private void Create_emailBody()
    {
      FB.IniFile();
      ds.cur_land = FB.linivar("Opties", "Country", "001");
      int cur_language = FB.trinit(ds.cur_land);

      string line = "";
      string bteksttemp = Path.Combine(System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
      string brtftemp = Path.Combine(bteksttemp, "Email_user" + ds.cur_land + ".rtf");

      if (!File.Exists(brtftemp))
      {
        RichTextBox rt = new RichTextBox();
        rt.Clear();
        for (int i = 0; i <= 19; i++)
        {
          line = "usremal" + i.ToString("D2");
          line = FB.trkw(line);
          // Keys 02, 03 and 04 are skipped, so 17 of the 20 translated lines end up in the body.
          if (i != 2 && i != 3 && i != 4) rt.AppendText(line + Environment.NewLine);
        }

        // Neither file name has an underscore after Email_user, so get_labels_from_files, which
        // only looks at Email_user_ names, never lists these defaults as labels.
        rt.SaveFile(Path.Combine(bteksttemp, "Email_user" + ds.cur_land + ".txt"), RichTextBoxStreamType.UnicodePlainText);
        rt.SaveFile(Path.Combine(bteksttemp, "Email_user" + ds.cur_land + ".rtf"), RichTextBoxStreamType.RichText);
      }
    }
    /// <summary>
    /// Adds a label for each Email_user_&lt;label&gt;.&lt;ext&gt; file in the LocalApplicationData
    /// subfolder that is not already in the list.
    /// </summary>
    private static void get_labels_from_files(ListBox lblabels)
    {
      string envdir = System.Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\Evriza";
      string[] f = Directory.GetFiles(envdir );
      foreach (string fname in f)
      {
        string fn = Path.GetFileName(fname);
        if (fn.StartsWith("Email_user_"))
        {
          // Removes the 11-character prefix Email_user_ and then a 4-character extension, so
          // Email_user_Offer.rtf gives Offer. The .rtf and .txt files of one label give the same
          // name, and the index check adds it only once.
          string tf = fn.Substring(11);
          string fs = tf.Substring(0, tf.Length - 4);
          int index = get_indexoff(lblabels, fs);
          if (index < 0) lblabels.Items.Add(fs);
        }
      }
    }
    /// <summary>
    /// Returns the index of the last item that equals lab exactly, or -1 when there is no match or
    /// the list is empty.
    /// </summary>
    private static int get_indexoff(ListBox lb, string lab)
    {
      int index = -1;
      int cur = 0;
      if (lb.Items.Count > 0)
      {
        foreach (string lbitem in lb.Items)
        {
          if (lbitem == lab) index = cur;
          cur++;
        }
      }

      return index;
    }


    /// <summary>
    /// Writes each item of the list box on its own line to Dump_of_&lt;list name&gt;.txt under
    /// localdir, replacing any earlier dump.
    /// </summary>
    public static void Dump_ListBox(ListBox Profiles)
    {
      string listname = Profiles.Name.ToString();
      StreamWriter sw = new StreamWriter(localdir+"Dump_of_" + listname + ".txt");

      foreach (string item in Profiles.Items)
      {
        sw.WriteLine(item.ToString());
      }
      sw.Close();
    }

      #region //=========== form1 events handlers, functions almost only ==================
  


    /// <summary>
    /// Saves the open password and copy fields every time, but writes the last address, last label,
    /// signature set and window placement to the ini only once per form instance, guarded by
    /// allready_closed.
    /// </summary>
    private void Form1_FormClosing(object sender, FormClosingEventArgs e)
    {
      BewaarOpenWachtwoord();
      BewaarOpenKopie();
      if (!allready_closed)
      {
        FB.IniFile();
        allready_closed = true;
        FB.winivar("Profiler", "LastEmail", ds.lastemail);
        FB.winivar("Profiler", "LastLabel", ds.lastlabel);
        FB.winivar("Profiler", "LastHandtekeningset", GekozenHandtekeningset());
        // Onthoud op welk formaat het venster stond (maximalisatie, formaat en plaats) voor de volgende keer
        System.Drawing.Rectangle venster = WindowState == FormWindowState.Normal ? this.Bounds : RestoreBounds;
        // RestoreBounds is used when the window is maximized or minimized, so the normal size and
        // position are what is stored and restored.
        FB.winivar("SendReady", "FormTop", venster.Top.ToString());
        FB.winivar("SendReady", "FormLeft", venster.Left.ToString());
        FB.winivar("SendReady", "FormWidth", venster.Width.ToString());
        FB.winivar("SendReady", "FormHeight", venster.Height.ToString());
        FB.winivar("SendReady", "Maximized", WindowState == FormWindowState.Maximized ? "1" : "0");
      }
    }


    /// <summary>
    /// Turns the assembly version into a timestamp: Build counts days after the base date and
    /// Revision counts two-second steps. Build 100 with Revision 30 gives 100 days plus 60 seconds
    /// after that base.
    /// </summary>
    private static string get_asm_date()
    {
      string strDateFormat = "yyyy-MM-dd HH:mm:ss";
      Version v = Assembly.GetExecutingAssembly().GetName().Version;
      DateTime dt;
      string build_date;

      DateTime baseDate = new DateTime(2000, 1, 1);
      baseDate = baseDate.AddDays(v.Build);
      dt = baseDate.AddSeconds(v.Revision * 2);
      build_date = dt.ToString(strDateFormat); 
      
      return build_date;
    }
    /// <summary>
    /// The password shows only while the mouse button is held on the eye picture, and MouseUp masks
    /// it again.
    /// </summary>
    private void pbeye_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      tbpswd.UseSystemPasswordChar = true;
    }

    private void pbeye_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
    {
      tbpswd.UseSystemPasswordChar = false;
    }

    /// <summary>
    /// Reloads Profiles from the store and lists only records whose label is nolabel. Records that
    /// wait for the organisation key are counted in verborgenTotOrg and left out. When a filter is
    /// set, the address, name or company must contain it.
    /// </summary>
    private void vul_emaillst_from_profiles()
    {
      emaillst.Items.Clear();
      Profiles.Items.Clear();
      email_adresses_load(Profiles);

      // Het filter werkt alleen op de lijstweergave: het adresboek zelf blijft compleet
      string filter = adresFilter.Trim().ToLowerInvariant();
      bool orgSleutel = ObneVio.Wachtwoordportaal.OrgAanwezig();
      // Reset on each fill, so the hidden count always matches the latest rebuild.
      verborgenTotOrg = 0;
      foreach (string prof in Profiles.Items)
      {
        string[] parts = prof.Split(new char[1] { ';' });
        if (parts.Length >= 1 && parts[1].ToLower() == "nolabel")
        {
          if (WachtOpOrgSleutel(prof, orgSleutel)) { verborgenTotOrg++; continue; }
          if (filter.Length > 0)
          {
            ObneVio.Wachtwoordportaal.AdresGegevens g = ObneVio.Wachtwoordportaal.Gegevens(prof);
            if (parts[0].ToLowerInvariant().IndexOf(filter) < 0
                && g.Naam.ToLowerInvariant().IndexOf(filter) < 0
                && g.Bedrijf.ToLowerInvariant().IndexOf(filter) < 0) continue;
          }
          emaillst.Items.Add(parts[0]);
        }
      }
      emaillst.Refresh();
      Profiles.Refresh();
      lblabels.Refresh();
    }

    /// <summary>
    /// True = dit adres wacht nog op de organisatiesleutel en wordt hier daarom verborgen.
    /// </summary>
    private static bool WachtOpOrgSleutel(string regel, bool orgHier)
    {
      // Passes on whether this installation already has the organisation key, so the portal can
      // decide per record.
      return ObneVio.Wachtwoordportaal.WachtOpOrgSleutel(regel, orgHier);
    }

    /// <summary>
    /// Hoeveel adressen verborgen zijn omdat deze installatie de organisatiesleutel nog niet heeft.
    /// </summary>
    private int AdressenWachtOpOrg()
    {
      // The larger of the count from the last list fill and the portal's own count is used, so
      // addresses hidden before any fill are still reported.
      if (ObneVio.Wachtwoordportaal.OrgAanwezig()) return 0;
      return Math.Max(verborgenTotOrg, ObneVio.Wachtwoordportaal.AantalZonderSleutel());
    }

    /// <summary>
    /// Het zoekveld past de lijst meteen aan: er wordt gezocht op adres, naam en bedrijf.
    /// Het gekozen adres blijft gekozen zolang het nog in de lijst staat.
    /// </summary>
    private void PasAdresFilterToe()
    {
      // The filter is taken from the input box, the list is rebuilt, and the earlier selection is
      // found again by address. If the filter hides it, nothing stays selected.
      adresFilter = inpemail.Text;
      string gekozen = emaillst.SelectedIndex >= 0 ? emaillst.SelectedItem.ToString() : null;
      vul_emaillst_from_profiles();
      int terug = string.IsNullOrEmpty(gekozen) ? -1 : Findmystring(emaillst, gekozen);
      if (terug >= 0) emaillst.SelectedIndex = terug;
      WerkSchermBij();
    }

    /// <summary>
    /// Hoeveel entries er in de lijst zitten - en hoeveel daarvan al een wachtwoord hebben -
    /// toont het onderkantje direct, zonder eerst op een item te hoeven klikken.
    /// </summary>
    private void WerkTellingBij()
    {
      // The label may not exist yet, and the refresh timer is created only once, on the first call
      // that finds it.
      if (lblTelling == null) return;
      // Eenmalig een timer starten die de telling elke 30 seconden bijwerkt
      if (storingTimer == null)
      {
        storingTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        storingTimer.Tick += (s, e) => { try { WerkTellingBij(); } catch (Exception) { } };
        storingTimer.Start();
      }
      int tot = 0, metWachtwoord = 0;
      bool orgSleutel = ObneVio.Wachtwoordportaal.OrgAanwezig();
      foreach (string prof in Profiles.Items)
      {
        // The padding makes sure indexes 2 and 4 exist even for short records.
        string[] parts = (prof + ";;;;;").Split(new char[1] { ';' });
        if (parts.Length < 2 || parts[1].ToLower() != "nolabel") continue;
        if (WachtOpOrgSleutel(prof, orgSleutel)) continue; // nog geen organisatiesleutel: hoort er niet bij
        tot++;
        // Met wachtwoord: het wachtwoordveld is gevuld en de status is actief
        if (parts[2].Length > 0 && parts[4].StartsWith("0")) metWachtwoord++;
      }
      // When the list shows every counted address the short form is used; otherwise the filtered
      // form, e.g. 3 shown of 10 with 4 passworded gives "3 of 10 addresses · 4 with password".
      string tekst = tot == 0 ? "" :
        (emaillst.Items.Count == tot
          ? string.Format(Tekst("SR_TELLING", "{0} adressen  ·  {1} met wachtwoord"), tot, metWachtwoord)
          : string.Format(Tekst("SR_TELLING_FILTER", "{0} van {1} adressen  ·  {2} met wachtwoord"), emaillst.Items.Count, tot, metWachtwoord));
      // Adressen die nog op het organisatiewachtwoord wachten apart vermelden
      if (verborgenTotOrg > 0)
        tekst += (tekst.Length > 0 ? "  ·  " : "") + string.Format(Tekst("SR_TELLING_ORG_WACHT", "{0} van de organisatie wachten op het organisatiewachtwoord"), verborgenTotOrg);
      // The status line has a priority order: a server rollback message wins unless there is an
      // outage, then the outage message, and only otherwise the normal count with any pending
      // changes.
      WerkOrgLinkBij();
      // Stand van het portaal: wachtende wijzigingen, storing en terugzetting
      int wachtrij = ObneVio.Wachtwoordportaal.WachtrijAantal();
      bool storing = ObneVio.Wachtwoordportaal.Storing();
      string terug = ObneVio.Wachtwoordportaal.Terugzetting();
      // De server is teruggezet naar een oudere stand
      if (terug.Length > 0 && !storing)
      {
        // A longer rollback value is cut to the 11 characters from index 5 on, with dots replaced
        // by colons.
        if (terug.Length > 16) terug = terug.Substring(5, 11).Replace('.', ':');
        lblTelling.Text = string.Format(Tekst("SR_PORTAAL_TERUGZETTING", "Server teruggezet naar een oudere stand ({0}); deze pc bewaart zijn adressen"), terug);
        lblTelling.ForeColor = Color.Firebrick;
      }
      else if (storing)
      {
        string laatsteContact = ObneVio.Wachtwoordportaal.LaatsteContactTekst();
        lblTelling.Text = string.Format(Tekst("SR_PORTAAL_STORING_REGEL", "Portaal niet bereikbaar  ·  laatste contact {0}"), laatsteContact.Length > 0 ? laatsteContact : "-")
          + (wachtrij > 0 ? "  ·  " + string.Format(Tekst("SR_WACHTRIJ_AANTAL", "{0} wijziging(en) wachten"), wachtrij) : "");
        lblTelling.ForeColor = Color.Firebrick;
      }
      else
      {
        lblTelling.Text = tekst + (wachtrij > 0 ? "  ·  " + string.Format(Tekst("SR_WACHTRIJ_AANTAL", "{0} wijziging(en) wachten"), wachtrij) : "");
        lblTelling.ForeColor = KleurZacht;
      }
    }

    /// <summary>
    /// Bij een lege lijst uitleg tonen, en bij een geldig nieuw adres een knop die het
    /// meteen toevoegt.
    /// </summary>
    private void WerkLegeStandBij()
    {
      // The add button appears only when the list is empty and the typed text looks like a new
      // address.
      if (legeAdres == null) return;
      string getypt = inpemail.Text.Trim();
      bool legeLijst = emaillst.Items.Count == 0;
      bool geldigNieuw = getypt.IndexOf('@') > 0 && getypt.IndexOf('.', getypt.IndexOf('@')) > getypt.IndexOf('@') + 1 && !getypt.Contains(" ");
      // De knop toont het getypte adres
      bool knopZichtbaar = legeLijst && geldigNieuw;
      button1.Visible = knopZichtbaar;
      if (knopZichtbaar) button1.Text = string.Format(Tekst("SR_NIEUW_ADRES_KNOP", "{0} toevoegen..."), getypt.ToLowerInvariant());
      legeAdres.Visible = legeLijst;
      legeAdres.Text = getypt.Length == 0
        ? Tekst("SR_LEEG_ADRES", "Nog geen e-mailadressen.\r\nTyp hierboven een adres en druk op Enter.")
        : (knopZichtbaar
            ? Tekst("SR_LEEG_NIEUW", "Nog niet in de lijst. Enter of de knop hierboven voegt het toe.")
            : Tekst("SR_LEEG_GEEN", "Geen adres gevonden."));
    }

    /// <summary>
    /// Een regel in de adreslijst: bovenaan de naam en het bedrijf, eronder kleiner en
    /// zachtgrijs het e-mailadres met de laag (afdeling of organisatie) waar het bij hoort.
    /// </summary>
    private void TekenAdres(object sender, DrawItemEventArgs e)
    {
      // Owner-draw handler. It asks the portal for name, company and layer data for each row and
      // draws up to two lines of text.
      if (e.Index < 0) return;
      string item = emaillst.Items[e.Index].ToString();
      ObneVio.Wachtwoordportaal.AdresGegevens g = ObneVio.Wachtwoordportaal.Gegevens(Get_Profile_data(item));
      bool geselecteerd = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
      e.DrawBackground();
      Color kleurAdres = geselecteerd ? Color.White : KleurTekst;
      Color kleurOndert = geselecteerd ? Color.FromArgb(225, 225, 240) : KleurZacht;
      // Boven de weergavenaam, onder het adres; zonder naam alleen het adres
      string bovenRegel = g.Weergave();
      string onderRegel = item;
      // With no display name the address moves to the top line, and the bottom line shows only the
      // layer name, if there is one.
      if (bovenRegel.Length == 0) { bovenRegel = item; onderRegel = ""; }
      string lagenaam = g.Laag == "organisatie" ? Tekst("SR_ADRES_LAAG_ORG", "organisatie")
        : (g.Laag == "afdeling" ? g.Afdeling : "");
      if (lagenaam.Length > 0) onderRegel = (onderRegel.Length > 0 ? onderRegel + "  ·  " : "") + lagenaam;
      using (Font boven = new Font(this.Font, FontStyle.Regular))
      using (Font onder = new Font(this.Font.FontFamily, this.Font.Size - 1f))
      {
        // The row bounds are narrowed by S(4) on each side, and the two text lines sit at S(2) and
        // S(17) from the top.
        Rectangle kader = e.Bounds;
        kader.X += S(4);
        kader.Width -= S(8);
        TextRenderer.DrawText(e.Graphics, bovenRegel, boven, new Rectangle(kader.X, kader.Y + S(2), kader.Width, S(16)), kleurAdres,
          TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        if (onderRegel.Length > 0)
          TextRenderer.DrawText(e.Graphics, onderRegel, onder, new Rectangle(kader.X, kader.Y + S(17), kader.Width, S(15)), kleurOndert,
            TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
      }
      e.DrawFocusRectangle();
    }

    /// <summary>
    /// Returns the first profile record that starts with the address plus a semicolon, compared
    /// without case, or an empty string for a null or empty address or no match.
    /// </summary>
    private string Get_Profile_data(string emailadr)
    {
      if (emailadr != null && emailadr != "")
      {
        foreach (string it in Profiles.Items)
        {
          string scompare = it.ToUpper();
          if (scompare.StartsWith((emailadr + ";").ToUpper()))
          {
            return it;
          }
        }
      }

      return "";
    }

    /// <summary>
    /// Rebuilds the record from the lowercased address and dets[1] onward (dets[0] is ignored) and
    /// replaces the first record that starts with the address plus a semicolon.
    /// </summary>
    private void Put_Profile_data(string emailadr, string[] dets)
    {
      string profs = emailadr.ToLower();
      for (int i = 1; i < dets.Length; i++) profs += ";" + dets[i];

      if (emailadr != null && emailadr != "")
      {
        foreach (string it in Profiles.Items)
        {
          if (it.StartsWith(emailadr + ";"))
          {
            int index = Profiles.Items.IndexOf(it);
            Profiles.Items[index] = profs;
            break;
          }
        }

      }
    }

    /// <summary>
    /// Deletes the selected address. Portal addresses that belong to a department or organisation
    /// layer need admin rights and are removed from the portal for the whole layer. Other addresses
    /// are removed locally after a confirmation, and personal portal addresses are also removed
    /// from the portal.
    /// </summary>
    private void button2_Click(object sender, System.EventArgs e)
    {
      // De gekozen entry verwijderen, zo nodig ook uit het portaal...
      if (emaillst.SelectedIndex < 0)
      {
        System.Windows.Forms.MessageBox.Show(Tekst("SR_KIES_ADRES", "Selecteer eerst een e-mailadres in de lijst."), Tekst("TITSENDREADY", "Evriza SendReady"));
        return;
      }
      string act_email = emaillst.SelectedItem.ToString();
      bool eigenPortaalAdres = ObneVio.Wachtwoordportaal.IsPortaal(Get_Profile_data(act_email));
      var geg = ObneVio.Wachtwoordportaal.Gegevens(Get_Profile_data(act_email));

      // Een afdeling- of organisatieadres verwijdert u alleen waar u zelf beheerder bent...
      // ...en dan voor de hele laag, met alle leden die het adres en hun wachtwoord kwijtraken
      if (eigenPortaalAdres && geg.Laag != "persoon")
      {
        string lagenaam = geg.Laag == "organisatie" ? Tekst("SR_ADRES_LAAG_ORG", "organisatie") : geg.Afdeling;
        // Without admin rights on the layer the address stays, and the user is told they can still
        // use it.
        if (!ObneVio.Wachtwoordportaal.MagLaag(geg.Laag, geg.AfdelingId))
        {
          System.Windows.Forms.MessageBox.Show(string.Format(Tekst("SR_ADRES_GEEN_RECHT", "Dit adres is van {0}. Alleen een beheerder daarvan kan het wijzigen of verwijderen; u kunt het wel gewoon gebruiken."), lagenaam), Tekst("TITSENDREADY", "Evriza SendReady"));
          return;
        }
        string wilweg = string.Format(Tekst("SR_ADRES_DEL_LAAG_VRAAG", "{0} verwijderen voor de hele {1}?\n\nAlle leden raken het adres en het wachtwoord kwijt bij hun volgende ronde. Wilt u de klant later weer beveiligd mailen, dan kiest hij opnieuw."), act_email, lagenaam);
        if (MessageBox.Show(wilweg, Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        string orgsl, fout;
        // The local removal runs only after the portal removal succeeds; otherwise the portal's
        // error text is shown and nothing changes.
        if (!ObneVio.Wachtwoordportaal.VerwijderenUit(act_email, out orgsl, out fout))
        {
          System.Windows.Forms.MessageBox.Show(fout, Tekst("TITSENDREADY", "Evriza SendReady"));
          return;
        }
        editmode = false;
        // The index is captured before the profile is removed so the matching row can be taken out
        // of emaillst.
        int n2 = emaillst.SelectedIndex;
        remove_profile_email(act_email);
        emaillst.Items.RemoveAt(n2);
        email_adresses_save(Profiles);
        ds.lastemail = "";
        act_email = "";
        current_email = "";
        emaillst.SelectedIndex = -1;
        WerkSchermBij();
        start_timer();
        return;
      }

      // The confirmation text says whether the address stays in the portal or is removed
      // completely.
      string ask = eigenPortaalAdres
        ? string.Format(Tekst("SR_DEL_PORTAAL_VRAAG", "{0} alleen van deze pc verwijderen?\n\nHet adres blijft met wachtwoord in het portaal van uw licentie staan; collega's merken er niets van. Later weer nodig? Voeg het adres opnieuw toe: het wachtwoord komt dan vanzelf mee."), act_email)
        : string.Format(Tekst("SR_DEL_VRAAG", "E-mailadres {0} en de bijbehorende instellingen verwijderen?"), act_email);
      DialogResult dr = MessageBox.Show(ask, Tekst("TITSENDREADY", "Evriza SendReady"), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
      if (dr != DialogResult.Yes) return;

      editmode = false;
      // Het adres ook uit het portaal halen (laat de andere profielen/labels met rust)...
      if (eigenPortaalAdres) ObneVio.Wachtwoordportaal.Verwijderen(act_email);
      // Demoprofiel handmatig verwijderd - niet opnieuw aanmaken.
      if (string.Equals(act_email, "support@vendor.example", StringComparison.OrdinalIgnoreCase))
      {
        // Sets a flag in the ini when this specific address is deleted, so it is not created
        // again; a failed write is ignored.
        try { FB.winivar("SendReady", "DemoProfielVerwijderd", "1"); } catch { }
      }
      int n = emaillst.SelectedIndex;
      remove_profile_email(act_email);
      emaillst.Items.RemoveAt(n);
      email_adresses_save(Profiles);
      ds.lastemail = "";
      act_email = "";
      current_email = "";
      emaillst.SelectedIndex = -1;
      WerkSchermBij();
      start_timer();
    }

    /// <summary>
    /// Clears the address's copy data and then removes every record that starts with the address
    /// plus a semicolon, one per pass, until a pass finds none, so duplicates are removed as well.
    /// The comparison is case-sensitive.
    /// </summary>
    private void remove_profile_email(string act_email)
    {
      ObneVio.Labelkopie.Weg(act_email);
      int cnt = 0;
      string founddata = "";
      do
      {
        cnt = 0;
        founddata = "";
        foreach (string prof in Profiles.Items)
        {
          if (prof.StartsWith(act_email + ";"))
          {
            founddata = prof;
            cnt++;
          }

        }
        if (founddata.Length > 0)
        {
          Profiles.Items.Remove(founddata);
        }
      }
      while (cnt > 0);
    }

    /// <summary>
    /// An address passes only if MailAddress can parse it and its host has a dot, so a@localhost is
    /// rejected.
    /// </summary>
    private bool EmailVerify(string email)
    {
      try
      {
        System.Net.Mail.MailAddress address = new System.Net.Mail.MailAddress(email);
        return address.Host.Contains(".");
      }
      catch (Exception ex)
      {
        string fout = ex.Message;
        return false;
      }
    }
    #endregion
    // ===============================
    private int Findmystring(ListBox lb, string searchString)
    {
      // Returns the first index whose text equals the search string or starts with it plus a
      // semicolon, so the same call finds plain addresses in emaillst and full records in
      // Profiles.
      string s = lb.Name.ToString() + searchString;
      for (int it = 0; it < lb.Items.Count; it++)
      {
        string itstring = lb.Items[it].ToString();
        if (itstring == searchString || itstring.StartsWith(searchString + ";", StringComparison.Ordinal)) return it;
      }
      return -1;
    }

    /// <summary>
    /// Saves the previous address's password fields, loads the newly selected one, and reloads the
    /// template of the selected label before the screen is refreshed.
    /// </summary>
    private void emaillst_SelectedIndexChanged(object sender, System.EventArgs e)
    {
      string email = "";

      int index = emaillst.SelectedIndex;
      // De wachtwoordvelden van de vorige keuze opslaan voordat een ander adres wordt geladen
      BewaarOpenWachtwoord();
      if (index > -1)
      {
        email = emaillst.Items[index].ToString();
        ds.lastemail = emaillst.Items[index].ToString();
        act_email = email;
        button1.Enabled = false;
        Get_all_data_of(email);
        // Het sjabloon van het gekozen label automatisch laden zodra een e-mailadres wordt gekozen.
        if (lblabels.SelectedIndex > -1)
        {
          lbtekst.Clear();
          ds.emailbody = localdir + "Email_user_" + lblabels.SelectedItem.ToString() + ".rtf";
          LaadSjabloon(ds.emailbody);
        }
      }

      // De knoppen en het adresstatuslijstje volgen altijd het zojuist gekozen adres.
      WerkSchermBij();
    }

    /// <summary>
    /// The add button is enabled only when the typed address (lowercased) is not in the list yet.
    /// </summary>
    private void inpemail_MouseLeave(object sender, System.EventArgs e)
    {
      if (inpemail.Text.Length > 0)
      {
        current_email = inpemail.Text.ToLower();
        int ix = Findmystring(emaillst, current_email);
        if (ix == -1)
        {
          button1.Enabled = true;
        }
        if (ix > -1)
        {
          button1.Enabled = false;
        }
      }
    }

    /// <summary>
    /// Splits the stored record into the input fields. An unknown address gives a blank record, so
    /// every field is cleared.
    /// </summary>
    private void Get_all_data_of(string emailadr)
    {
      // De wachtwoordvelden van het vorige adres nog opslaan voordat die van dit adres worden geladen.
      BewaarOpenWachtwoord();
      editmode = false;
      string profs;

       //search for the item starting with emad...
      int n = Findmystring(Profiles, emailadr);
      // Selecting the record in Profiles also makes SelectedItem the record that is read next.
      if (n == -1)
        profs = ";;;;";
      else
      {
        Profiles.SelectedIndex = n;
        profs = Profiles.SelectedItem.ToString();
      }
      // The padding keeps items[1] through items[4] in range for short or missing records.
      profs += ";;;;;;;;";
      string[] items = profs.Split(new char[1] { ';' });
      current_email = items[0];
      act_email = items[0];
      current_label = items[1];
      if (items.Length > 1)
        tbpswd.Text = Wachtwoordveld.VeldUit(items[2]);
      else
        tbpswd.Text = "NOPASSWORD";

      if (items.Length > 1) lblabels.SelectedItem = items[1];
      current_label = items[1];
      // A status field that starts with 0 means active (index 0), and anything else, including
      // empty, means inactive.
      if (items.Length > 3)
        if (items[4].StartsWith("0"))
          status.SelectedIndex = 0;
        else
          status.SelectedIndex = 1;

      // editmode is false while the fields are being filled, so handlers fired by these
      // assignments, such as status_SelectedIndexChanged, run while it is false.
      editmode = true;
    }

       
   
    /// <summary>
    /// Runs whenever the status list changes, including when Get_all_data_of sets it.
    /// </summary>
    private void status_SelectedIndexChanged(object sender, EventArgs e)
    {
      pswd_status_changed(false);
    }
    #region Registry readings and writings
    /// <summary>
    /// Replaces the list contents with the records read by Profielopslag for regkey. A read error
    /// is shown in a message box and leaves the list as far as it got.
    /// </summary>
    private static void email_adresses_load(ListBox Profiles)
    {
      string[] tmp = new string[0];
      ListBox Labels = new ListBox();
      try
      {
        Profiles.Items.Clear();
        foreach (string olik in ObneVio.Profielopslag.Lees(regkey)) Profiles.Items.Add(olik);
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error Reading registry, email_adresses_load " + ex.Message, "RalviTra");
      }
    }

    /// <summary>
    /// Saves the list through the shared store and then reloads Profiles from the list that Bewaar
    /// returns, so the form shows the stored result and not its own copy.
    /// </summary>
    private static void email_adresses_save(ListBox Profiles)
    {
      // De portaalstanden van voor het bewaren, om de wijzigingen te kunnen loggen
      var vorige = ObneVio.Wachtwoordportaal.PortaalStanden();
      string bron = "?";
      // Records the calling method for the log; a name like <Form1_Load>b__0 is reduced to
      // Form1_Load, and any failure leaves the name as "?".
      try { var m = new System.Diagnostics.StackFrame(1).GetMethod(); if (m != null) bron = m.Name.StartsWith("<") && m.Name.IndexOf('>') > 1 ? m.Name.Substring(1, m.Name.IndexOf('>') - 1) : m.Name; } catch (System.Exception) { }
      string[] dets;
      try
      {
        var lijst = new List<string>();
        foreach (string item in Profiles.Items) lijst.Add(item);
        // Bewaren via de gedeelde opslag
        var nu = ObneVio.Profielopslag.Bewaar(regkey, lijst);
        // De adresreserve bijwerken na de wijziging
        ObneVio.Adresreserve.NaWijziging(regkey);
        Profiles.Items.Clear();
        password_cnt = 0;
        foreach (string opni in nu)
        {
          Profiles.Items.Add(opni);
          dets = opni.Split(new char[1] { ';' });
          // password_cnt counts records that have more than five fields and a password field
          // longer than two characters.
          if (dets.Length > 5)
            if (dets[2].Length > 2) password_cnt++;
        }

        // De wijzigingen in de portaalstanden loggen...
        ObneVio.Wachtwoordportaal.LogStandWijzigingen(vorige, "SendReady " + bron);
        // Profielen die van buitenaf zijn binnengekomen: de melder laten reageren
        if (ObneVio.Profielopslag.LaatsteVanBuiten.Count > 0 && naBewarenVanBuiten != null) naBewarenVanBuiten();
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error writing registry, email_adresses_save " + ex.Message, "RalviTra");
      }
    }

    /// <summary>
    /// Reads the FullData value of a single address from its own registry key (the address
    /// lowercased) and decodes it. Returns an empty string when the key is missing or reading
    /// fails.
    /// </summary>
    private static string email_adresses_load(string emailadres)
    {
      string acustomer = "";
      try
      {
        RegistryKey OurKey = Registry.CurrentUser.OpenSubKey(regkey + "\\Profiles\\Emailadr\\" + emailadres.ToLower(), true);
        if (OurKey != null)
        {
          object names = OurKey.GetValue("FullData");
          acustomer = Wachtwoordveld.RegelLezen(names.ToString());
          return acustomer;
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error Reading registry, one email_adresses_load " + ex.Message, "RalviTra");
        return "";
      }
      return "";
    }

    // De beschikbare huisstijlsets in een lijstvak zetten, met de vorige keuze geselecteerd.
    // Een virtuele standaard wordt toegevoegd als die nog niet in de lijst staat.
    private static void VulSetLijst(System.Windows.Forms.ListBox lijst)
    {
      // The previous selection is read before clearing and restored only if that name is still
      // available.
      string vorig = lijst.SelectedItem == null ? "" : lijst.SelectedItem.ToString();
      lijst.Items.Clear();
      foreach (string naam in ObneVio.FB.Get_SetNames())
        if (!string.IsNullOrEmpty(naam)) lijst.Items.Add(naam);
      // The standard set is added even though it is not stored, so it can still be picked while it
      // is virtual.
      if (IsVirtueleStandaard(ObneVio.Huisstijlset.Weergave()) && !lijst.Items.Contains(ObneVio.Huisstijlset.Weergave()))
        lijst.Items.Add(ObneVio.Huisstijlset.Weergave());
      if (vorig != "" && lijst.Items.Contains(vorig)) lijst.SelectedItem = vorig;
    }

    // Virtuele Standaard: zichtbaar, maar niet in de database opgeslagen
    internal static bool IsVirtueleStandaard(string set)
    {
      // Returns false if a set is already stored or the name is not the standard one. Otherwise
      // the set is virtual when the Setnames key or its value is missing, and any registry error
      // also counts as virtual.
      if (ObneVio.Huisstijlset.Opgeslagen() != "" || !ObneVio.Huisstijlset.IsStandaard(set)) return false;
      try
      {
        using (RegistryKey r = Registry.CurrentUser.OpenSubKey(ObneVio.FB.IniFile() + "\\Overlay_DB\\Setnames"))
          return r == null || r.GetValue(set) == null;
      }
      catch (Exception) { return true; }
    }

    // Sjablonen zonder txt-kopie: de platte tekst opnieuw uit het RTF-bestand aanmaken
    private void HerstelOntbrekendeSjablonen()
    {
      try
      {
        foreach (object item in lblabels.Items)
        {
          string lbl = item.ToString();
          string rtf = localdir + "Email_user_" + lbl + ".rtf";
          string txt = localdir + "Email_user_" + lbl + ".txt";
          // Only labels that have an RTF file but no text copy are converted, and the first error
          // ends the whole loop without a message.
          if (!File.Exists(rtf) || File.Exists(txt)) continue;
          using (RichTextBox rtb = new RichTextBox()) { rtb.LoadFile(rtf, RichTextBoxStreamType.RichText); rtb.SaveFile(txt, RichTextBoxStreamType.UnicodePlainText); }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Fills the label list from the subkey names under Profiles\Labels and then adds labels found
    /// as template files. A missing main key throws and is shown as an error.
    /// </summary>
    private static void labels_defines_load(ListBox lblabels)
    {
      try
      {
        lblabels.Items.Clear();
        RegistryKey MainKey = Registry.CurrentUser.OpenSubKey(regkey, true);
        RegistryKey ourKey = MainKey.OpenSubKey("Profiles\\Labels", true);
        if (ourKey != null)
        {
          string[] names = ourKey.GetSubKeyNames();
          foreach (string name in names)
          {
            lblabels.Items.Add(name);
          }
        }

        get_labels_from_files(lblabels);
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error reading registry, labels_defines_load " + ex.Message, "RalviTra");
      }
    }

    /// <summary>
    /// Deletes the whole Profiles\Labels tree and writes it again from the list box, so any label
    /// missing from the list disappears from the registry.
    /// </summary>
    private static void labels_defined_save(ListBox labels)
    {
      try
      {
        RegistryKey MainKey = Registry.CurrentUser.OpenSubKey(regkey, true);
        RegistryKey ourKey = MainKey.OpenSubKey("Profiles\\Labels", true);
        if (ourKey != null) MainKey.DeleteSubKeyTree("Profiles\\Labels");

        foreach (string lablab in labels.Items)
        {
          // Each label is written as a value under Labels and as its own subkey holding one value,
          // Nodata.
          FB.winivar("\\Profiles\\Labels", lablab, lablab);
          FB.winivar("\\Profiles\\Labels\\" + lablab, lablab, "Nodata");
        }
      }
      catch (Exception ex)
      {
        MessageBox.Show("Error reading registry, labels_defined_save " + ex.Message, "RalviTra");
      }
    }
    #endregion
  }
}

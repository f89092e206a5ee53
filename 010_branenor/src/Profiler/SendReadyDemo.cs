/*
 * Sets up a one-time demo for new users. BiedAan and StartOpVerzoek ask the user, then call
 * MaakAlles. MaakAlles builds, in a fixed order, a letterhead set through a helper executable,
 * settings entries for a signature, a tag and an address profile, a mail template in text and RTF,
 * and finally a minimal .docx in the Documents folder, which is then opened through the shell. The
 * two entry points share the settings flags DemoGevraagd, DemoGemaakt and DemoProfielVerwijderd
 * through ObneVio.FB. Most steps catch their own errors, so one failing part does not stop the
 * later ones. OvernemenForm is a separate dialog that shows portal addresses in a checked list and
 * returns the checked ones in Gekozen, matched by list index.
 */
using System;
using System.Windows.Forms;

namespace RalviTra
{
    /// <summary>
    /// Eenmalige kennismaking voor nieuwe gebruikers: test of Office aanwezig is en maakt, alleen met toestemming,
    /// een demo-letterheadset plus een Word-document op Mijn documenten met de tags uit de SendReady-handleiding.
    /// Niet-Office gebruikers merken er niets van want de registerlezingen falen stil.
    /// </summary>
    internal static class SendReadyDemo
    {
        /// <summary>True wanneer de gebruiker akkoord ging en de demo is aangemaakt.</summary>
        public static bool BiedAan(IWin32Window eigenaar)
        {
            // Any exception, including one from opening the document at the end, makes the method
            // return false.
            try
            {
                if (ObneVio.FB.linivar("SendReady", "DemoGevraagd", "0") == "1")
                    return false;                                  // al eerder gevraagd
                // This check comes before DemoGevraagd is written, so a computer without Word or
                // Outlook is checked again on each call and never gets the flag set.
                if (!ProgIdAanwezig("Word.Application") || !ProgIdAanwezig("Outlook.Application"))
                    return false;                                  // zonder Office is de demo zinloos

                var vraag = VraagTekst()
                            + Environment.NewLine + Environment.NewLine
                            + Tekst("SRDEMO_LATER", "Liever later? Het testdocument staat altijd onder 'Uitleg...' bovenin SendReady.");
                // The event is logged before the dialog, so "aangeboden" is recorded even if
                // showing the dialog fails.
                ObneVio.AanbodOphalen.Gebeurtenis("onboarding-srdemo", "aangeboden");
                var antwoord = MessageBox.Show(eigenaar, vraag, "Evriza PDF SendReady",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                ObneVio.FB.winivar("SendReady", "DemoGevraagd", "1");     // altijd onthouden, ook bij Nee
                if (antwoord != DialogResult.Yes)
                {
                    ObneVio.AanbodOphalen.Gebeurtenis("onboarding-srdemo", "geweigerd");
                    return false;
                }

                // MaakAlles returns the document path, or an empty string when the document could
                // not be written; the earlier demo parts may still have been created.
                string document = MaakAlles();

                ObneVio.FB.winivar("SendReady", "DemoGemaakt", "1");
                ObneVio.FB.winivar("SendReady", "DemoProfielVerwijderd", "0");
                ObneVio.AanbodOphalen.Gebeurtenis("onboarding-srdemo", "gemaakt");
                // The path is checked for existence as well, because an empty or failed path must
                // not be passed to the shell.
                if (document != "" && System.IO.File.Exists(document))
                    System.Diagnostics.Process.Start(document);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True wanneer Word en Outlook beide aanwezig zijn.</summary>
        public static bool KanDraaien()
        {
            // This uses the same two ProgID checks as BiedAan, without reading the DemoGevraagd
            // flag.
            return ProgIdAanwezig("Word.Application") && ProgIdAanwezig("Outlook.Application");
        }

        /// <summary>
        /// Op verzoek van de gebruiker: vraagt toestemming en maakt de demo, ook als die al eerder gevraagd is.
        /// </summary>
        public static bool StartOpVerzoek(IWin32Window eigenaar)
        {
            try
            {
                // Unlike BiedAan, this skips both the DemoGevraagd flag and the Office check, so
                // it can rebuild the demo any number of times.
                if (MessageBox.Show(eigenaar, VraagTekst(), "Evriza PDF SendReady",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    ObneVio.AanbodOphalen.Gebeurtenis("onboarding-srdemo", "geweigerd");
                    return false;
                }
                string document = MaakAlles();
                // The flags are written only after MaakAlles has run, so a refusal changes no
                // flags here.
                ObneVio.FB.winivar("SendReady", "DemoGevraagd", "1");
                ObneVio.FB.winivar("SendReady", "DemoGemaakt", "1");
                ObneVio.FB.winivar("SendReady", "DemoProfielVerwijderd", "0");
                ObneVio.AanbodOphalen.Gebeurtenis("onboarding-srdemo", "gemaakt");
                if (document != "" && System.IO.File.Exists(document))
                    try { System.Diagnostics.Process.Start(document); } catch (Exception) { }   // zonder programma voor .docx (hier) blijft het bij klaarzetten
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>De vraag aan de gebruiker uit de tekstbank, met de regeleinden van dit platform.</summary>
        public static string VraagTekst()
        {
            // The text bank may store line breaks as a literal backslash followed by n. For
            // example, "A\nB" stored with a real backslash first becomes a real newline, and then
            // Environment.NewLine, which is CRLF on Windows.
            return Tekst("SRDEMO_VRAAG",
                "Office is installed on this computer. Great!\n\nMay I place a Word test document in 'My Documents' and open it? In one minute you'll see what Evriza PDF SendReady can do for you.")
                .Replace("\\n", "\n").Replace("\n", Environment.NewLine);
        }

        /// <summary>Alle demo-onderdelen in volgorde: set, bevestiging, plaatje, handtekening, wachtwoord, mailsjabloon en document.</summary>
        public static string MaakAlles()
        {
            // The set name is computed once and passed to every step, so the set entry, the
            // confirmation, the profile check, the template file name and the document's TO line
            // all use the same name.
            string setnaam = DemosetNaam();
            // The set must exist before its confirmation setting is changed, which is why
            // ZorgGeenConfirm comes next.
            ZorgDemoset(setnaam);
            ZorgGeenConfirm(setnaam);
            // The image path feeds the signature and tag entries. When it is empty,
            // ZorgHandtekeningSeeds does nothing.
            string png = ZorgHelloWorldPng();
            ZorgHandtekeningSeeds(png);
            ZorgWachtwoordProfiel(setnaam);
            ZorgMailSjabloon(setnaam);
            // The document is written last, so the set, signature, tag, profile and template it
            // refers to are already in place.
            return SchrijfDemoDocument(setnaam);
        }

        /// <summary>Een sleutel uit de tekstbank, anders de terugval.</summary>
        private static string Tekst(string sleutel, string terugval)
        {
            try
            {
                string v = ObneVio.FB.trkw(sleutel);
                // A value of "*" counts as missing, just like null or empty, and the fallback text
                // is used.
                if (!string.IsNullOrEmpty(v) && v != "*") return v;
            }
            catch { }
            return terugval;
        }

        /// <summary>True wanneer de ProgID in het register staat.</summary>
        private static bool ProgIdAanwezig(string progId)
        {
            try
            {
                // Only the presence of the ProgID key under HKEY_CLASSES_ROOT is tested; the
                // application is not started. A read error counts as absent.
                using (Microsoft.Win32.RegistryKey sleutel = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(progId))
                    return sleutel != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>De naam van de demoset, met koppeltekens in plaats van spaties en puntkomma's.</summary>
        public static string DemosetNaam()
        {
            string s = Tekst("LHDEMO_SETNAME", "Demo-letterhead").Trim();
            // Semicolons are replaced because set names are stored as value names and later appear
            // after "TO:...:" in the document. For example, " My set;A " becomes "My-set-A". A
            // non-breaking space is replaced as well.
            s = s.Replace(';', '-').Replace(' ', '-').Replace('\u00A0', '-');
            // A name that trims to empty, such as all spaces, falls back to the default.
            return s.Length == 0 ? "Demo-letterhead" : s;
        }

        /// <summary>
        /// Maakt de demoset met de losse exe wanneer die nog niet bestaat en wacht daar hooguit twintig seconden op.
        /// </summary>
        private static void ZorgDemoset(string setnaam)
        {
            try
            {
                // A non-empty entry under Overlay_DB\Setnames counts as an existing set, so the
                // executable runs only when the set is missing.
                if (ObneVio.FB.linivar("Overlay_DB\\Setnames", setnaam, "") != "") return;     // bestaat al
                string exe = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                    "RensaRio.exe");
                if (!System.IO.File.Exists(exe)) return;
                // The helper is started without the shell and without a window, and only if it
                // sits next to this assembly.
                var opstart = new System.Diagnostics.ProcessStartInfo(exe, "/demoset");
                opstart.UseShellExecute = false;
                opstart.CreateNoWindow = true;
                // The wait stops after 20000 ms. If the helper is still running, it is not
                // stopped, and the later steps go on without the set.
                using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(opstart))
                    p.WaitForExit(20000);
            }
            catch { }
        }

        /// <summary>
        /// Zet de bevestiging voor de demoset uit wanneer daar nog niets voor is ingesteld.
        /// </summary>
        private static void ZorgGeenConfirm(string setnaam)
        {
            try
            {
                // An empty result means no choice is stored. Any existing value, including the
                // user's own, is left unchanged.
                if (ObneVio.Wachtwoordportaal.ConfirmSet(setnaam) == "")
                    ObneVio.Wachtwoordportaal.ZetConfirmSet(setnaam, "0");
            }
            catch { }
        }

        /// <summary>Zet het plaatje uit de resources op Mijn afbeeldingen en geeft het pad terug, of leeg.</summary>
        private static string ZorgHelloWorldPng()
        {
            string pad = "";
            try
            {
                string mijnAfb = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                // Without a Pictures folder, the empty return value makes the signature and tag
                // steps skip.
                if (string.IsNullOrEmpty(mijnAfb) || !System.IO.Directory.Exists(mijnAfb)) return "";
                pad = System.IO.Path.Combine(mijnAfb, "HelloWorld.png");
                if (!System.IO.File.Exists(pad))     // bestaat het al, dan blijft het onaangeroerd
                {
                    using (System.IO.Stream bron = typeof(SendReadyDemo).Assembly
                        .GetManifestResourceStream("RalviTra.Resources.helloworld.png"))
                    {
                        // A missing embedded resource gives an empty path, so no empty file is
                        // created.
                        if (bron == null) return "";
                        using (System.IO.Stream doel = System.IO.File.Create(pad))
                            bron.CopyTo(doel);
                    }
                }
            }
            catch { return ""; }
            return pad;
        }

        /// <summary>
        /// Het handleidingvoorbeeld: de handtekening "Hello World" en de tag helloworld met het plaatje,
        /// zonder een eigen instelling van de gebruiker te overschrijven.
        /// </summary>
        private static void ZorgHandtekeningSeeds(string png)
        {
            if (string.IsNullOrEmpty(png)) return;
            try
            {
                // The image path itself is the value name, with an empty value.
                ObneVio.FB.winivar("Sign_DB\\Sign_Files", png, "");
                string regel = "15;" + png + ";0;-99;A";
                string huidig = ObneVio.FB.linivar("Sign_DB\\String_Names\\Hello World", "Hello World", "");
                // The line is written only when nothing is stored, or when the stored value equals
                // that one other form with 0 in the fourth field. Any other value is treated as
                // the user's own and kept.
                if (huidig == "" || huidig == "15;" + png + ";0;0;A")         // geen eigen waarde overschrijven
                    ObneVio.FB.winivar("Sign_DB\\String_Names\\Hello World", "Hello World", regel);
                // The tag is checked by name only, so an existing helloworld tag that points at
                // another image keeps its definition, name and size.
                if (!TagBestaat("helloworld"))
                {
                    // The tag name and image path are stored together in the value name, separated
                    // by a semicolon. TagBestaat relies on this form.
                    ObneVio.FB.winivar("Sign_DB\\Tag_Defines", "helloworld;" + png, "");
                    ObneVio.FB.winivar("Sign_DB\\Tag_Names", "helloworld", "");
                    ObneVio.FB.winivar("Sign_DB\\Tag_Sizes", "helloworld", "5");
                }
            }
            catch { }
        }

        /// <summary>True wanneer onder Tag_Defines al een tag met deze naam staat, hoofdletterongevoelig.</summary>
        private static bool TagBestaat(string naam)
        {
            try
            {
                // This reads the registry directly under HKEY_CURRENT_USER, at the path returned
                // by FB.IniFile(null), because the tag name is only part of a value name and
                // cannot be looked up as a single key.
                using (Microsoft.Win32.RegistryKey sleutel = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    ObneVio.FB.IniFile((string)null) + "\\Sign_DB\\Tag_Defines"))
                {
                    if (sleutel == null) return false;
                    foreach (string waarde in sleutel.GetValueNames())
                    {
                        // For example, "HelloWorld;C:\p.png" gives "HelloWorld", which matches
                        // "helloworld" because case is ignored. A name without a semicolon is
                        // compared whole.
                        int scheiding = waarde.IndexOf(';');
                        string tag = scheiding < 0 ? waarde : waarde.Substring(0, scheiding);
                        if (string.Equals(tag, naam, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>Zet het demo-adresprofiel opnieuw.</summary>
        public static void HerstelProfiel()
        {
            ZorgWachtwoordProfiel(DemosetNaam());
        }

        /// <summary>
        /// Het demo-adresprofiel met wachtwoord 123123. Een ontbrekend profiel wordt aangemaakt; een bestaand profiel
        /// wordt alleen vervangen wanneer het het demowachtwoord heeft maar een ander label dan nolabel.
        /// </summary>
        private static void ZorgWachtwoordProfiel(string setnaam)
        {
            try
            {
                // The fields are, in order: address, label, demo password, a hash of that password
                // from FB.MD5Hash, and further fixed fields. The line is encoded by
                // Wachtwoordveld.RegelSchrijven before it is stored.
                string regel = "support@vendor.example;nolabel;123123;" + ObneVio.FB.MD5Hash("123123") + ";0;;Future use;Directory;MetOfZonder";
                // The stored line is decoded before it is parsed. A missing entry, or one that
                // decodes to empty, is treated as absent.
                string steel = ObneVio.Wachtwoordveld.RegelLezen(
                    ObneVio.FB.linivar("\\Profiles\\Emailadr\\support@vendor.example", "support@vendor.example", ""));
                if (steel == "")
                {
                    ObneVio.FB.winivar("\\Profiles\\Emailadr\\support@vendor.example", "support@vendor.example",
                        ObneVio.Wachtwoordveld.RegelSchrijven(regel));
                    return;
                }
                string[] velden = steel.Split(';');
                // Field 1 is the label and field 2 the password. A profile with the demo password
                // and label "mylabel" is replaced. One with label "nolabel" is kept, and so is one
                // with any other password. Lines with fewer than four fields are never replaced.
                if (velden.Length > 3 && velden[2] == "123123"
                    && !velden[1].Equals("nolabel", StringComparison.OrdinalIgnoreCase))
                    ObneVio.FB.winivar("\\Profiles\\Emailadr\\support@vendor.example", "support@vendor.example",
                        ObneVio.Wachtwoordveld.RegelSchrijven(regel));
            }
            catch { }
        }

        /// <summary>
        /// Het demo-mailsjabloon voor de demoset, als tekst en als RTF. Een sjabloon dat al de huidige demoversie is
        /// of dat niet vervangen mag worden blijft staan.
        /// </summary>
        private static void ZorgMailSjabloon(string setnaam)
        {
            try
            {
                // The folder is created if missing; CreateDirectory does nothing when it already
                // exists.
                string map = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
                System.IO.Directory.CreateDirectory(map);
                // The file name contains the set name, which DemosetNaam has already cleaned of
                // spaces and semicolons.
                string pad = System.IO.Path.Combine(map, "Email_user_" + setnaam + ".txt");
                if (System.IO.File.Exists(pad))
                {
                    // The first line must start with this exact marker, and the same marker is
                    // written at 295. Changing the version text in both places makes older demo
                    // templates eligible for rewriting.
                    if (ObneVio.Mailsjabloon.LeesBestand(pad).TrimStart().StartsWith("// Evriza SendReady demo v3"))
                        return;       // al de huidige demoversie
                    // A file that is not the current demo version is rewritten only when
                    // Mailsjabloon.MagVervangen allows it.
                    if (!ObneVio.Mailsjabloon.MagVervangen(pad))
                        return;       // een eigen sjabloon blijft staan
                }
                var sb = new System.Text.StringBuilder();
                // Per the template's own first line, lines starting with // are not sent, so this
                // marker line stays out of the mail.
                sb.AppendLine("// Evriza SendReady demo v3 - " + Tekst("SRDEMO_MAIL_OPM",
                    "Demo email template for the SendReady test document - lines starting with // are not sent."));
                sb.AppendLine("SUBJECT:" + Tekst("SRDEMO_MAIL_SUBJECT", "This email wrote itself - your SendReady demo"));
                sb.AppendLine(AanhefTag());
                sb.AppendLine();
                sb.AppendLine(Tekst("SRDEMO_MAIL_P1",
                    "No typing, no attaching, no password juggling - SendReady did all of it. The attached PDF (:ATTACHMENT:) got the letterhead, a signature in exactly the right spot and a password only the right recipient knows: 123123."));
                sb.AppendLine();
                sb.AppendLine(Tekst("SRDEMO_MAIL_P2",
                    "Now imagine this on every invoice and quotation you send. That is SendReady."));
                sb.AppendLine();
                sb.AppendLine(Tekst("SRDEMO_SLOT", "Kind regards,"));
                sb.AppendLine();
                sb.AppendLine(Tekst("SRDEMO_MAIL_AFZ", "The Evriza demo"));
                sb.AppendLine();
                sb.AppendLine(Tekst("SRDEMO_MAIL_PS",
                    "PS - everything you see here (the address, the password, the letterhead and this text) is set up in the Evriza SendReady app. That is where you arrange it for your own customers."));
                // The file is written as UTF-16 (Encoding.Unicode), which is why the RTF step
                // loads it as UnicodePlainText.
                System.IO.File.WriteAllText(pad, sb.ToString(), System.Text.Encoding.Unicode);
                try   // hetzelfde sjabloon ook als RTF
                {
                    string rtf = System.IO.Path.Combine(map, "Email_user_" + setnaam + ".rtf");
                    using (var rb = new System.Windows.Forms.RichTextBox())
                    {
                        // The plain text is turned into RTF by loading it into a hidden
                        // RichTextBox and saving it again. If this fails, only the .txt file is
                        // left.
                        rb.LoadFile(pad, System.Windows.Forms.RichTextBoxStreamType.UnicodePlainText);
                        rb.SaveFile(rtf, System.Windows.Forms.RichTextBoxStreamType.RichText);
                    }
                }
                catch { }
            }
            catch { }
        }

        /// <summary>De aanhef-marker uit de tekstbank wanneer die tussen # staat, anders #AANHEF#.</summary>
        private static string AanhefTag()
        {
            try
            {
                string v = ObneVio.FB.trkw("AANHEFTAG");
                // Only a value that both starts and ends with # is accepted. For example, "#X#" is
                // used, while "X" or "*" falls back to the default.
                if (!string.IsNullOrEmpty(v) && v != "*" && v.StartsWith("#") && v.EndsWith("#"))
                    return v;
            }
            catch { }
            return "#AANHEF#";
        }

        /// <summary>
        /// Schrijft het demodocument op Mijn documenten en geeft het pad terug, of leeg wanneer dat niet lukt.
        /// </summary>
        private static string SchrijfDemoDocument(string setnaam)
        {
            try
            {
                string mijnDocs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (string.IsNullOrEmpty(mijnDocs) || !System.IO.Directory.Exists(mijnDocs)) return "";
                // Ask Voorbeeldbrief.VrijPad for the path to use, starting from
                // SendReady-demo.docx in the Documents folder.
                string pad = ObneVio.Voorbeeldbrief.VrijPad(System.IO.Path.Combine(mijnDocs, "SendReady-demo.docx"));

                // The four empty lines come first, then the TO, CC and BCC lines. "Hello World"
                // matches the signature entry name from ZorgHandtekeningSeeds, and the last line
                // uses the tag name seeded there.
                string[] regels =
                {
                    "",
                    "",
                    "",
                    "",
                    "TO:support@vendor.example:" + setnaam,
                    "CC:showme@example.com",
                    "BCC:hide@example.com",
                    "",
                    Tekst("SRDEMO_GROET", "Hello first time user") + " <-<",
                    "",
                    Tekst("SRDEMO_KOP", "Read this first - six short steps"),
                    Tekst("SRDEMO_S1", "1. These three lines steer everything. TO and BCC are used and then removed from the PDF; CC stays."),
                    Tekst("SRDEMO_S2", "2. The name behind the address is your letterhead set. It provides the letterhead on the PDF and the text of the e-mail."),
                    Tekst("SRDEMO_S3", "3. Markers disappear. The one after the greeting becomes the salutation; under 'Hello World' your signature appears, at the tag an initial."),
                    Tekst("SRDEMO_S4", "4. The PDF gets password 123123, tied to the receiving address. No portal, no extra login - just e-mail."),
                    Tekst("SRDEMO_S5", "5. Now click 'Evriza PDF Creator' in the Office ribbon and choose the attachment icon."),
                    "",
                    Tekst("SRDEMO_SLOT", "Kind regards,"),
                    "",
                    "Hello World",
                    "",
                    ">#>helloworld-5%"
                };
                // Passing Length - 1 makes only the last line, the tag marker, right-aligned.
                SchrijfDocx(pad, regels, regels.Length - 1);
                return pad;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>Een eenvoudige Word-docx, één alinea per regel, vanaf regel rechtsVanaf rechts uitgelijnd.</summary>
        private static void SchrijfDocx(string pad, string[] regels, int rechtsVanaf)
        {
            // The XML is built by hand, so all text must pass through XmlEscape before it is
            // added.
            var body = new System.Text.StringBuilder();
            body.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
            body.Append("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>");
            for (int i = 0; i < regels.Length; i++)
            {
                // Each paragraph gets 80 twentieths of a point (4 pt) after it, and a line value
                // of 240 with auto rule, which means single spacing.
                body.Append("<w:p><w:pPr>")
                    .Append("<w:spacing w:after=\"80\" w:line=\"240\" w:lineRule=\"auto\"/>");   // enkele regelafstand
                if (i >= rechtsVanaf) body.Append("<w:jc w:val=\"right\"/>");    // rechts uitgelijnd
                body.Append("</w:pPr>");
                // An empty line becomes a paragraph with no run, which keeps the blank space
                // between lines in the document.
                if (regels[i].Length > 0)
                    body.Append("<w:r>")
                        .Append("<w:rPr><w:sz w:val=\"21\"/><w:szCs w:val=\"21\"/></w:rPr>")  // 10,5 punt (half-punten)
                        .Append("<w:t xml:space=\"preserve\">").Append(XmlEscape(regels[i])).Append("</w:t></w:r>");
                body.Append("</w:p>");
            }
            // A4 met kantlijnen van 2 centimeter (1134 twintigsten van een punt).
            body.Append("<w:sectPr><w:pgSz w:w=\"11906\" w:h=\"16838\"/>")
                .Append("<w:pgMar w:top=\"1134\" w:right=\"1134\" w:bottom=\"1134\" w:left=\"1134\" ")
                .Append("w:header=\"567\" w:footer=\"567\" w:gutter=\"0\"/></w:sectPr>")
                .Append("</w:body></w:document>");

            // Any existing file at this path is deleted, and its content lost, before the archive
            // is created.
            if (System.IO.File.Exists(pad)) System.IO.File.Delete(pad);
            // The ZipArchive must be disposed before the file is opened, because disposing writes
            // the zip directory. The using blocks end before SchrijfDemoDocument returns the path.
            using (var fs = System.IO.File.Create(pad))
            using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
            {
                // These three parts are the minimal package. The content types declare the main
                // part, and the root relations point to word/document.xml as the office document.
                SchrijfDeel(zip, "[Content_Types].xml",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                    + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                    + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                    + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                    + "</Types>");
                SchrijfDeel(zip, "_rels/.rels",
                    "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                    + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                    + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                    + "</Relationships>");
                SchrijfDeel(zip, "word/document.xml", body.ToString());
            }
        }

        private static void SchrijfDeel(System.IO.Compression.ZipArchive zip, string naam, string inhoud)
        {
            var deel = zip.CreateEntry(naam);
            // UTF8Encoding(false) writes no byte order mark, matching the UTF-8 declaration at the
            // start of each part.
            using (var schrijver = new System.IO.StreamWriter(deel.Open(), new System.Text.UTF8Encoding(false)))
                schrijver.Write(inhoud);
        }

        private static string XmlEscape(string s)
        {
            // The ampersand is replaced first, so entities made by the later replacements are not
            // escaped again. For example, "a<b&c" becomes "a&lt;b&amp;c". Quotes are left as they
            // are because the text only goes into element content.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }

    /// <summary>
    /// Een lijst van adressen in het portaal van de licentie die niet in de eigen lijst staan,
    /// om aangevinkte adressen in één keer over te nemen.
    /// </summary>
    internal class OvernemenForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// The list given to the constructor. List item i stands for adressen[i], and the Overnemen
        /// button relies on that order.
        /// </summary>
        private readonly System.Collections.Generic.List<ObneVio.Wachtwoordportaal.LicentieAdres> adressen;
        private readonly System.Windows.Forms.CheckedListBox lijst = new System.Windows.Forms.CheckedListBox();
        /// <summary>
        /// This is filled only when Overnemen is clicked. After cancelling or closing the window it
        /// stays empty.
        /// </summary>
        public System.Collections.Generic.List<ObneVio.Wachtwoordportaal.LicentieAdres> Gekozen
            = new System.Collections.Generic.List<ObneVio.Wachtwoordportaal.LicentieAdres>();

        public OvernemenForm(System.Collections.Generic.List<ObneVio.Wachtwoordportaal.LicentieAdres> adressen)
        {
            this.adressen = adressen;
            Text = Tekst("SR_PORTAAL_OVERNEMEN_KOP", "Adressen in het portaal van uw licentie");
            Font = new System.Drawing.Font("Segoe UI", 9.75f);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(560, 440);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;

            var uitleg = new System.Windows.Forms.Label();
            uitleg.SetBounds(16, 12, 528, 44);
            uitleg.Text = Tekst("SR_PORTAAL_OVERNEMEN_UITLEG",
                "Deze adressen staan in het portaal van uw licentie maar niet in uw eigen lijst: aangemeld door collega's, of hier eerder verwijderd. Vink aan wat u wilt gebruiken; het wachtwoord komt mee. De klant krijgt geen nieuwe uitnodiging.");
            Controls.Add(uitleg);
            lijst.SetBounds(16, 62, 528, 320);
            lijst.CheckOnClick = true;
            foreach (ObneVio.Wachtwoordportaal.LicentieAdres a in adressen)
            {
                // An address counts as ready when it has a non-empty password or a Versie above
                // zero. Otherwise the line names who invited it, taken from Door.
                string stand = a.Wachtwoord.Length > 0 || a.Versie > 0
                    ? Tekst("SR_PORTAAL_ST_KLAAR", "wachtwoord aanwezig")
                    : string.Format(Tekst("SR_PORTAAL_ST_WACHT", "uitgenodigd door {0}, wacht op de klant"), a.Door);
                // The displayed text is for the user only. Selections are read back by index, not
                // by parsing this text.
                lijst.Items.Add(a.Email + "   (" + stand + ")");
            }
            Controls.Add(lijst);
            var alles = new System.Windows.Forms.CheckBox();
            alles.SetBounds(16, 392, 200, 24);
            alles.Text = Tekst("SR_PORTAAL_OVERNEMEN_ALLES", "Alles aanvinken");
            // Checking or clearing this box changes every item. Clicking single items afterwards
            // does not update this checkbox.
            alles.CheckedChanged += (s, e) =>
            {
                for (int i = 0; i < lijst.Items.Count; i++) lijst.SetItemChecked(i, alles.Checked);
            };
            Controls.Add(alles);
            var neem = new System.Windows.Forms.Button();
            neem.SetBounds(344, 400, 96, 28);
            neem.Text = Tekst("SR_PORTAAL_OVERNEMEN_KNOP", "Overnemen");
            neem.Click += (s, e) =>
            {
                // Checked items are copied in list order by index, so the list must not be
                // re-sorted or filtered after it is filled.
                for (int i = 0; i < lijst.Items.Count; i++)
                    if (lijst.GetItemChecked(i)) Gekozen.Add(this.adressen[i]);
                DialogResult = System.Windows.Forms.DialogResult.OK;
                Close();
            };
            Controls.Add(neem);
            var nu = new System.Windows.Forms.Button();
            nu.SetBounds(448, 400, 96, 28);
            nu.Text = Tekst("SR_PORTAAL_VWO_NEE", "Annuleren");
            nu.Click += (s, e) => { DialogResult = System.Windows.Forms.DialogResult.Cancel; Close(); };
            Controls.Add(nu);
            // Esc triggers the same cancel handler. There is no AcceptButton, so Enter does not
            // take over the selection.
            CancelButton = nu;
        }

        /// <summary>
        /// The texts are taken from VwoForm.TekstVoor, not from SendReadyDemo.Tekst.
        /// </summary>
        private static string Tekst(string sleutel, string terugval) { return VwoForm.TekstVoor(sleutel, terugval); }
    }
}

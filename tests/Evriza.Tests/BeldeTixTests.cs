using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>014 BeldeTix.exe (signatures), run through its Main and driven in its windows; its own dialogs and the
    /// file dialog are answered in turn (Scherm.Antwoorden). Under the built-in trial.</summary>
    public class BeldeTixTests
    {
        /// <summary>
        /// Set by Begin at the start of each test. Tests of one class share it, and xUnit runs them
        /// one after another.
        /// </summary>
        static string Map;

        static void Begin() { Map = Programma.MetProef(); }

        /// <summary>A signature picture (PNG, 200 x 80), put in the library when asked.</summary>
        static string Beeld(string naam, bool inBibliotheek = true)
        {
            string pad = Path.Combine(Map, naam);
            using (Bitmap b = new Bitmap(200, 80))
            {
                // A curve, so the picture is not blank.
                using (Graphics g = Graphics.FromImage(b)) g.DrawBezier(Pens.Navy, 10, 60, 60, 10, 120, 70, 190, 20);
                b.Save(pad, System.Drawing.Imaging.ImageFormat.Png);
            }
            if (inBibliotheek)
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ini.Tak + @"\Sign_DB\Sign_Files")) k.SetValue(pad, "");
            return pad;
        }

        static string[] Waarden(string sleutel)
        {
            // A missing key reads as no values rather than null.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Ini.Tak + @"\Sign_DB\" + sleutel))
                return k == null ? new string[0] : k.GetValueNames();
        }

        /// <summary>The placements of a placement set as stored (Sign_DB\Sign_Def), in their order.</summary>
        static List<Dictionary<string, string>> Plaatsingen(string set)
        {
            // Set_Defines lists the placement names as value names. Each placement's fields live
            // under Sign_Def. Every field must be stored as a string, or the cast throws.
            return Waarden(@"Set_Defines\" + set).Select(def =>
            {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Ini.Tak + @"\Sign_DB\Sign_Def\" + def))
                    return k.GetValueNames().ToDictionary(n => n, n => (string)k.GetValue(n));
            }).ToList();
        }

        static void Klik(Control venster, string knop) { Scherm.Veld<Button>(venster, knop).PerformClick(); }

        static void Open(Form venster, string link)
        {
            LinkLabel l = Scherm.Veld<LinkLabel>(venster, link);
            // The link is fired directly with its first link, as a click would.
            Scherm.Doe(l, "OnLinkClicked", new LinkLabelLinkClickedEventArgs(l.Links[0]));
        }

        static Action<Form> Naam(string naam)
        {
            // The answer to a name prompt: the first text box, then the accept button.
            return d => { d.Controls.OfType<TextBox>().First().Text = naam; ((Button)d.AcceptButton).PerformClick(); };
        }

        /// <summary>Picks the first signature of the library.</summary>
        static void Tegel(Form bibliotheek)
        {
            Scherm.Doe(Scherm.Veld<FlowLayoutPanel>(bibliotheek, "_flow").Controls[0], "OnClick", EventArgs.Empty);
        }

        static void Sleep(Control canvas, PointF van, PointF naar)
        {
            // A drag in three events: press, a single move to the target, release. The move
            // carries click count 0.
            Scherm.Doe(canvas, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, (int)van.X, (int)van.Y, 0));
            Scherm.Doe(canvas, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, (int)naar.X, (int)naar.Y, 0));
            Scherm.Doe(canvas, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, (int)naar.X, (int)naar.Y, 0));
        }

        [Fact]
        public void HandtekeningsetNieuwHernoemdGekopieerdEnVerwijderdMetZijnVastePlekken()
        {
            Begin();
            // A set already present before the test. A new set must take it as a fixed member.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Ini.Tak + @"\Sign_DB\Set_Names")) k.SetValue("Paraaf", "");
            // The set chosen for drag and drop. It has to follow the rename.
            Ini.Zet("DragNdrop", "SignsetName", "Kantoor");
            string kopie = null;

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                // Answers are queued before the click that opens the dialog, because the dialog
                // blocks until it is answered.
                Scherm.Antwoorden.Enqueue(Naam("Kantoor"));
                Klik(venster, "btnHNieuw");
                Scherm.Veld<ListView>(venster, "lvSets").Items[0].Checked = true;
            }, venster =>
            {
                Assert.True(Handtekeningsets.Lees("Kantoor").Bevat(Setlid.Vast, "Paraaf"));
                Scherm.Antwoorden.Enqueue(Naam("Kantoor 2"));
                Klik(venster, "btnHHernoem");
                Scherm.Antwoorden.Enqueue(d => ((Button)d.AcceptButton).PerformClick());   // the name the copy is offered
                Klik(venster, "btnHKopie");
                // After the copy, _hset names the copy. That makes the copy the set deleted next.
                kopie = Scherm.Veld<string>(venster, "_hset");
                Assert.True(Handtekeningsets.Lees(kopie).Bevat(Setlid.Vast, "Paraaf"));
                Scherm.Antwoorden.Enqueue(d => d.DialogResult = DialogResult.Yes);
                Klik(venster, "btnHWeg");
            }));

            Assert.Null(Handtekeningsets.Bestaat("Kantoor"));
            Assert.True(Handtekeningsets.Lees("Kantoor 2").Bevat(Setlid.Vast, "Paraaf"));
            Assert.Equal("Kantoor 2", Ini.Lees("DragNdrop", "SignsetName"));   // where the set was chosen, it follows the rename
            // The offered copy name must differ from the original even when case is ignored.
            Assert.False(string.Equals(kopie, "Kantoor 2", StringComparison.OrdinalIgnoreCase));
            Assert.Null(Handtekeningsets.Bestaat(kopie));
            // Deleting falls back to the all-signatures setting.
            Assert.Equal(Handtekeningsets.AlleAan, Ini.Lees("Signing", "LaatsteHandtekeningset"));
        }

        [Fact]
        public void VasteplekMetEenHandtekeningDieInDeEditorVerschovenWordt()
        {
            Begin();
            string beeld = Beeld("paraaf.png");
            decimal links = 0;

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(sets =>
                {
                    Scherm.Antwoorden.Enqueue(Naam("Paraaf rechtsonder"));
                    Klik(sets, "_btnNew");
                    Scherm.Antwoorden.Enqueue(Tegel);
                    Scherm.Antwoorden.Enqueue(editor =>
                    {
                        // the new signature stands at 62% from the left, 78% from the top: drag it a fifth of the page to the left
                        Control blad = Scherm.Veld<Control>(editor, "_canvas");
                        Sleep(blad, new PointF(blad.Width * 0.64f, blad.Height * 0.79f), new PointF(blad.Width * 0.44f, blad.Height * 0.79f));
                        links = Scherm.Veld<NumericUpDown>(editor, "_numLeft").Value;
                        Scherm.Veld<ComboBox>(editor, "_cmbPages").SelectedIndex = Paginakeuze.ELKE_N;
                        // The spaces are trimmed: Range is stored as "3".
                        Scherm.Veld<TextBox>(editor, "_txtRange").Text = " 3 ";
                        ((Button)editor.AcceptButton).PerformClick();
                    });
                    Klik(Scherm.Veld<Control>(sets, "_mgr"), "btnAdd");
                    sets.Close();
                });
                Scherm.Doe(Scherm.Veld<Control>(venster, "cardSets"), "OnClick", EventArgs.Empty);
            }));

            Assert.InRange(links, 41m, 43m);
            // The space in the set name is stored as a hyphen.
            Dictionary<string, string> p = Plaatsingen("Paraaf-rechtsonder").Single();
            Assert.Equal(beeld, p["FileName"]);
            // Compared to one decimal place, since the stored value and the spin box can round
            // differently.
            Assert.Equal((double)links, double.Parse(p["Left"]), 1);
            Assert.Equal(78, double.Parse(p["Top"]), 1);
            // A new placement keeps the default scaling of 25.
            Assert.Equal("25", p["Scaling"]);
            // The stored code for the every-Nth-page choice.
            Assert.Equal("7", p["Plaatsing"]);
            Assert.Equal("3", p["Range"]);
        }

        static Action<Form> Regel(string zoektekst)
        {
            return d =>
            {
                TextBox zoek = Scherm.Veld<TextBox>(d, "_txtSearch");
                zoek.Text = zoektekst;
                Scherm.Doe(zoek, "OnLeave", EventArgs.Empty);   // the search runs again when the field is left
                Scherm.Antwoorden.Enqueue(Tegel);
                // _btnOther picks the signature from the library (Tegel is queued). _btnOk then
                // either accepts the rule or refuses it.
                Klik(d, "_btnOther");
                Klik(d, "_btnOk");
                if (d.DialogResult == DialogResult.OK) return;
                // Closing a dialog with changes asks first. Yes discards them.
                Scherm.Antwoorden.Enqueue(m => m.DialogResult = DialogResult.Yes);   // refused: throw the changes away
                d.Close();
            };
        }

        [Fact]
        public void AutomatischTekenenVindtDeZoektekstToontHemEnVerwerktDoorEvriza()
        {
            Begin();
            Beeld("handtekening.png");
            // Two pages, with the search text only on page 2.
            string brief = KleinePdf.Paginas(Path.Combine(Map, "brief.pdf"), "Geachte heer", "Jan Jansen");
            string[] treffers = null, verwerkt = null;
            bool voorbeeld = false;

            List<string> meldingen = Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(auto =>
                {
                    Scherm.Antwoorden.Enqueue(Regel("Jan Jansen"));
                    Klik(auto, "btnNew");
                    // a second rule that differs only in capitals is refused with a message
                    Scherm.Antwoorden.Enqueue(Regel("jan jansen"));
                    Klik(auto, "btnNew");
                    ListBox uitkomst = Scherm.Veld<ListBox>(auto, "lstResult");
                    // The file goes straight into the list, with no file dialog.
                    Scherm.Veld<List<string>>(auto, "_files").Add(brief);
                    Klik(auto, "btnCheck");
                    treffers = uitkomst.Items.Cast<string>().ToArray();
                    voorbeeld = Scherm.Veld<Image>(auto, "_previewImg") != null;
                    Klik(auto, "btnRun");
                    verwerkt = uitkomst.Items.Cast<string>().ToArray();
                    auto.Close();
                });
                Scherm.Doe(Scherm.Veld<Control>(venster, "cardAuto"), "OnClick", EventArgs.Empty);
            });

            Assert.StartsWith("Evriza PDF Creator", meldingen.Single());   // the refusal
            // Only one rule was stored. The capitalised duplicate left nothing behind.
            Assert.Equal(new[] { "Jan Jansen" }, Waarden(@"String_Names\Jan Jansen"));
            Assert.Equal(new[] { "Jan Jansen" }, Tekenopslag.LeesRegels().Select(r => r.Search));
            Assert.Equal("brief.pdf · pagina 2 · \"Jan Jansen\" → handtekening", treffers.Single());
            Assert.True(voorbeeld);
            // The PDF is processed in place: output path and input path are the same.
            Assert.Equal("brief.pdf  →  " + brief, verwerkt.Single());
            Assert.Equal(brief, Ini.Lees("Run", "LastCreatedFile"));
            string aanroep = File.ReadAllLines(Path.Combine(Ini.Lokaal, "standin.log")).Single(r => r.StartsWith("Evriza.exe "));
            Assert.Contains(" /f /A- /dmro=d /SignSetid=all-signatures-enabled /TagProcess", aanroep);
        }

        [Fact]
        public void TagMetEigenVoorvoegselEnEenFormaatUitDeSleepgreep()
        {
            Begin();
            string beeld = Beeld("paraaf.png");
            int maat = 0;
            string voorbeeld = null;

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(tags =>
                {
                    TextBox code = Scherm.Veld<TextBox>(tags, "txtScanId");
                    code.Text = "{SIG}";
                    // The code is taken when the field is left.
                    Scherm.Doe(code, "OnLeave", EventArgs.Empty);
                    Scherm.Veld<CheckBox>(tags, "chkScan").Checked = true;
                    Scherm.Antwoorden.Enqueue(Naam("Mike"));
                    Scherm.Antwoorden.Enqueue(Tegel);
                    Scherm.Antwoorden.Enqueue(d => { Scherm.Veld<NumericUpDown>(d, "_num").Value = 40; ((Button)d.AcceptButton).PerformClick(); });
                    Klik(tags, "btnAdd");
                    // "Formaat…" again: drag the lower right corner of the signature outwards
                    Scherm.Antwoorden.Enqueue(d =>
                    {
                        Control blad = Scherm.Veld<Control>(d, "_canvas");
                        object obj = Scherm.Veld<object>(d, "_obj");
                        RectangleF n = (RectangleF)obj.GetType().GetProperty("NormalizedBounds").GetValue(obj);
                        // Just beyond the corner (2 px right, 3 px down), where its grip sits.
                        PointF hoek = new PointF(n.Right * blad.Width + 2, n.Bottom * blad.Height + 3);   // on the corner's grip
                        Sleep(blad, hoek, new PointF(hoek.X + 40, hoek.Y + 10));
                        maat = (int)d.GetType().GetProperty("Maat").GetValue(d);
                        ((Button)d.AcceptButton).PerformClick();
                    });
                    // The first row's first button opens the size dialog queued above.
                    Scherm.Veld<Panel>(tags, "_list").Controls[0].Controls.OfType<Button>().First().PerformClick();
                    voorbeeld = Scherm.Veld<TextBox>(tags, "txtExample").Text;
                    tags.Close();
                });
                Scherm.Doe(Scherm.Veld<Control>(venster, "cardTags"), "OnClick", EventArgs.Empty);
            }));

            Assert.InRange(maat, 41, 400);
            Assert.Equal("{SIG}", Tekenopslag.ScanId);
            Assert.True(Tekenopslag.TagTekstVerwijderen);
            Tagdefinitie tag = Tekenopslag.LeesTags().Single();
            Assert.Equal(new object[] { "Mike", beeld, maat }, new object[] { tag.Name, tag.File, tag.Size });
            // The example line must equal what Stempelen builds from the stored values.
            Assert.Equal(Stempelen.TagCode("{SIG}", "Mike", maat), voorbeeld);
        }

        [Fact]
        public void TagcodeBlijftBewaardBijSluitenMetEnter()
        {
            Begin();
            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(tags =>
                {
                    // No OnLeave here: closing with Enter alone must still store the code.
                    Scherm.Veld<TextBox>(tags, "txtScanId").Text = "{SIG}";
                    ((Button)tags.AcceptButton).PerformClick();
                });
                Scherm.Doe(Scherm.Veld<Control>(venster, "cardTags"), "OnClick", EventArgs.Empty);
            }));
            Assert.Equal("{SIG}", Tekenopslag.ScanId);
        }

        [Fact]
        public void BibliotheekNeemtEenAfbeeldingOpEnHaaltHemMetBestandWeg()
        {
            Begin();
            // Kept out of the library, so the test can add it through the file dialog.
            string beeld = Beeld("logo.png", false);
            string[] tegels = null;

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(bieb =>
                {
                    Scherm.Antwoorden.Enqueue(kies =>
                    {
                        // The editable combo box of the file dialog takes the file name.
                        Scherm.Alle(kies).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = beeld;
                        ((Button)kies.AcceptButton).PerformClick();
                    });
                    Klik(bieb, "_btnAdd");
                    FlowLayoutPanel lijst = Scherm.Veld<FlowLayoutPanel>(bieb, "_flow");
                    tegels = Scherm.Alle(lijst).OfType<Label>().Select(l => l.Text).ToArray();
                    Scherm.Antwoorden.Enqueue(vraag => vraag.Controls.OfType<Button>().ElementAt(1).PerformClick());   // also the file
                    lijst.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                    bieb.Close();
                });
                Open(venster, "lnkLib");
            }));

            Assert.Equal(new[] { "logo.png" }, tegels);
            // Both the library entry and the file are gone.
            Assert.Empty(Waarden("Sign_Files"));
            Assert.False(File.Exists(beeld));
        }

        [Fact]
        public void VoorbeeldMaaktDeVoorbeeldsetMetDeEigenHandtekeningEnToontHem()
        {
            Begin();
            string eigen = Beeld("eigen.png", false);
            // The user's own signature. The example set must use it for its signature placement.
            Ini.Zet("Signtool", "LastSignatureFile", eigen);
            string naam = null;
            int rijen = 0;

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "/voorbeeld", venster =>
            {
                Control mgr = Scherm.Veld<Control>(venster, "_mgr");
                Assert.True(mgr.Visible);
                naam = Scherm.Veld<TextBox>(mgr, "txtName").Text;
                rijen = Scherm.Veld<List<Control>>(mgr, "_rows").Count;
            }));

            Assert.Equal("Voorbeeldset", naam);
            Assert.Equal(2, rijen);
            List<Dictionary<string, string>> p = Plaatsingen("Voorbeeldset");
            Assert.Equal(new[] { "1", "8" }, p.Select(x => x["Plaatsing"]));      // an initial on every page, the signature on the last
            Assert.Equal(eigen, p[1]["FileName"]);
            // The initial is a picture made by the program, so only a non-empty file is checked.
            Assert.True(new FileInfo(p[0]["FileName"]).Length > 0);
        }

        [Fact]
        public void HetKlassiekeSchermMaaktEenSetMetEenHandtekening()
        {
            Begin();
            string beeld = Beeld("paraaf.png");

            Assert.Empty(Scherm.Draai("BeldeTix.exe", "", venster =>
            {
                Scherm.Antwoorden.Enqueue(klassiek =>
                {
                    Assert.Equal("BeldeTix.Form1", klassiek.GetType().FullName);
                    Scherm.Veld<TextBox>(klassiek, "textBox1").Text = "Klassiek";
                    Klik(klassiek, "btnNieuw");
                    Scherm.Antwoorden.Enqueue(Tegel);
                    Klik(klassiek, "btnToevoegen");
                    DataGridView tabel = Scherm.Veld<DataGridView>(klassiek, "dataGridView1");
                    // Column 3 holds the scaling and column 4 the page choice. The last-page
                    // choice is stored as "8".
                    tabel.Rows[0].Cells[3].Value = "30";
                    tabel.Rows[0].Cells[4].Value = ((DataGridViewComboBoxColumn)tabel.Columns[4]).Items[Paginakeuze.LAATSTE];
                    Klik(klassiek, "btnOpslaan");
                    klassiek.Close();
                });
                Open(venster, "lnkClassic");
            }));

            Dictionary<string, string> p = Plaatsingen("Klassiek").Single();
            Assert.Equal(new[] { beeld, "30", "8" }, new[] { p["FileName"], p["Scaling"], p["Plaatsing"] });
            // A signature added here gets the default Left of 62.
            Assert.Equal(62, double.Parse(p["Left"]), 1);
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ObneVio;
using Xunit;

namespace Evriza.Tests
{
    /// <summary>011 BradeTo.exe, the dashboard, run through its Main and driven in its window by clicks on what it draws.
    /// The licence stays as it is: none (a clean HOME), or the built-in trial of NortaVio.exe /INSTALL.</summary>
    public class BradeToTests
    {
        /// <summary>Every start of BradeTo.exe is a session of its own: the form's session state starts empty.</summary>
        static List<string> Dashboard(string argumenten, params Action<Form>[] stappen)
        {
            // LoadFrom returns the assembly already loaded from that path, so static fields
            // outlive a run. They are reset here so each run starts as a new session.
            Type vorm = Assembly.LoadFrom(Path.Combine(Programma.Bin, "BradeTo.exe")).GetType("BradeTo.DashboardForm");
            foreach (string veld in new[] { "_sendReady", "_aanbodGeteld", "_aanbodAf" })
                vorm.GetField(veld, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, veld == "_sendReady" ? null : (object)false);
            return Scherm.Draai("BradeTo.exe", argumenten, stappen);
        }

        /// <summary>Clicks the middle of what the form drew last (read after a fresh paint).</summary>
        static void Klik(Form venster, Func<Rectangle> vak)
        {
            // A synchronous paint, so the rectangles the form records while drawing are current.
            venster.Refresh();
            Rectangle r = vak();
            // An empty rectangle means the thing was not drawn, and clicking it would test
            // nothing.
            Assert.False(r.IsEmpty);
            Scherm.Doe(venster, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, r.X + r.Width / 2, r.Y + r.Height / 2, 0));
        }

        static IEnumerable<object> Lijst(object bron, string veld) { return Scherm.Veld<IEnumerable>(bron, veld).Cast<object>(); }

        static IEnumerable<object> Tegels(Form venster) { return Lijst(venster, "_groepen").SelectMany(g => Lijst(g, "Tegels")); }

        static object Tegel(Form venster, string merk) { return Tegels(venster).Single(t => Scherm.Veld<string>(t, "Merk") == merk); }

        static object Stap(Form venster, string kort) { return Lijst(venster, "_onbStappen").Single(s => Scherm.Veld<string>(s, "Kort") == kort); }

        static string[] Gestart()
        {
            string log = Path.Combine(Ini.Lokaal, "standin.log");
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>The runs of this program that this test process started (Mono names them all mono-sgen).</summary>
        internal static List<Process> Kinderen(string exe)
        {
            string ik = Process.GetCurrentProcess().Id.ToString();
            return Process.GetProcesses().Where(p =>
            {
                // In /proc/<pid>/stat, after the ')' that closes the name, come " S 1234 …". Split
                // on spaces this gives "", "S", "1234", so index 2 is the parent pid. Processes
                // that exit or cannot be read are left out.
                try { return File.ReadAllText("/proc/" + p.Id + "/stat").Split(')')[1].Split(' ')[2] == ik && File.ReadAllText("/proc/" + p.Id + "/cmdline").Contains(exe); }
                catch (Exception) { return false; }
            }).ToList();
        }

        static void WachtOp(Func<bool> klaar)
        {
            // At most 100 polls 200 ms apart, about 20 seconds. A failure shows the log.
            for (int i = 0; i < 100 && !klaar(); i++) Thread.Sleep(200);
            Assert.True(klaar(), "standin.log:\n" + string.Join("\n", Gestart()));
        }

        [Fact]
        public void ElkeTegelStartZijnProgrammaUitBinEnMetExitSluitHetDashboardNaDeStart()
        {
            Ini.Schoon();
            Ini.Zet("DashBoard", "Exit", "0");
            var exes = new List<string>();
            List<string> meldingen = Dashboard("", venster =>
            {
                // Tiles with no Exe start nothing and are skipped.
                foreach (object tegel in Tegels(venster).Where(t => Scherm.Veld<string>(t, "Exe") != ""))
                {
                    string exe = Scherm.Veld<string>(tegel, "Exe");
                    exes.Add(exe);
                    Klik(venster, () => Scherm.Veld<Rectangle>(tegel, "Vak"));
                    // With Exit=0 the dashboard stays open after each start.
                    Assert.True(venster.Visible);
                    // one start at a time: stand-ins started together can lose a line of their log
                    if (File.Exists(Path.Combine(Programma.Bin, exe)))
                        WachtOp(() => Gestart().Contains(exe + " ") || Kinderen(exe).Any());
                }
                Klik(venster, () => Scherm.Veld<Rectangle>(venster, "_licInvoerVak"));
            });

            Assert.Equal(new[] { "IxveNo.exe", "TalbeNiaixer.exe", "PelriBex.exe", "TeltaNor.exe", "EvrizaSignatureTool.exe",
                "BeldeTix.exe", "RensaRio.exe", "Evriza_Setup.exe" }, exes);
            foreach (string exe in exes)
            {
                if (!File.Exists(Path.Combine(Programma.Bin, exe)))
                    Assert.Contains(meldingen, m => m.Contains(exe + "\n\nThis program was not found in the Evriza folder."));
                // The started programs are stopped here so they don't outlive the test.
                foreach (Process p in Kinderen(exe)) { p.Kill(); p.WaitForExit(); }
            }
            // The licence entry area starts the licence program.
            WachtOp(() => Gestart().Contains("Evriza_License.exe /invoeren"));
            Assert.Equal("0", Ini.Lees("DashBoard", "Exit"));

            // with DashBoard\Exit=1 the first start closes the dashboard
            Ini.Zet("DashBoard", "Exit", "1");
            bool open = false;
            // The second step never runs: the first start closes the dashboard.
            Assert.Empty(Dashboard("", venster => Klik(venster, () => Scherm.Veld<Rectangle>(Tegel(venster, "drop"), "Vak")), venster => open = true));
            Assert.False(open);
            // Two: the drop tile also starts IxveNo.exe, after the first round did.
            WachtOp(() => Gestart().Count(r => r == "IxveNo.exe ") == 2);
            Assert.Equal("1", Ini.Lees("DashBoard", "Exit"));
        }

        [Fact]
        public void DeOnboardingLijstVolgtHetGekozenDoelStartDeStapEnSluitHetDoelAfAlsDeStapKlaarIs()
        {
            Ini.Schoon();
            Assert.Empty(Dashboard("", venster =>
            {
                Assert.True(Scherm.Veld<bool>(venster, "_onbActief"));
                Assert.Equal("", Scherm.Veld<string>(venster, "_onbDoel"));
                // the goals, without "akk" (no Confirm on this licence); the fourth is "send"
                Klik(venster, () => Scherm.Veld<Rectangle[]>(venster, "_onbChipVak")[3]);
                Assert.Equal("send", Ini.Lees("Onboarding", "Doel"));
                Assert.Equal(new[] { "inst", "rsr" }, Lijst(venster, "_onbStappen").Select(s => Scherm.Veld<string>(s, "Kort")));
                Assert.Equal("rsr", Scherm.Veld<string>(venster, "_onbOpenKort"));
                Klik(venster, () => Scherm.Veld<Rectangle>(Stap(venster, "rsr"), "KnopVak"));
            }, venster =>
            {
                // the tour marks its step done in the other program; back on the dashboard the goal is done
                WachtOp(() => Gestart().Contains("IxveNo.exe /startstap:rsr"));
                Ini.Zet("Onboarding", "Klaar_rsr", "1");
                // Activation makes the dashboard read the step state again.
                Scherm.Doe(venster, "OnActivated", EventArgs.Empty);
                Assert.Equal("1", Ini.Lees("Onboarding", "DoelKlaar_send"));
                Assert.Equal("", Ini.Lees("Onboarding", "Doel"));
                Assert.Equal("", Scherm.Veld<string>(venster, "_onbDoel"));
                Assert.True(Scherm.Veld<bool>(venster, "_onbActief"));
                // closed with the cross, opened again from the footer
                Klik(venster, () => Scherm.Veld<Rectangle>(venster, "_onbSluitVak"));
                Assert.False(Scherm.Veld<bool>(venster, "_onbActief"));
                Assert.Equal("1", Ini.Lees("Onboarding", "Weg"));
                Klik(venster, () => Scherm.Veld<Rectangle>(venster, "_onbOpnieuwVak"));
                Assert.True(Scherm.Veld<bool>(venster, "_onbActief"));
                Assert.Equal("1", Ini.Lees("Onboarding", "Heropend"));
            }));
        }

        [Fact]
        public void DsigEnConfKrijgenHunVinkjeVanDeTellingVan006EnVanEenAdresMetWachtwoord()
        {
            Ini.Schoon();
            Verwerking.Ondertekend();   // as 006 counts a batch-signed PDF
            // An address stored with a password is what marks conf as done.
            Profielopslag.Bewaar(FB.IniFile(null), new[] { "anna@voorbeeld.nl;nolabel;" + Wachtwoordveld.VeldIn("Geheim-123") + ";" + FB.MD5Hash("Geheim-123") + ";0;;Future use;Directory;MetOfZonder" });
            foreach (string doel in new[] { "dsig", "conf" })
            {
                Ini.Zet("Onboarding", "Doel", doel);
                // A separate run for each goal, because the goal is set before the start.
                Assert.Empty(Dashboard("", venster => Assert.True(Scherm.Veld<bool>(Stap(venster, doel), "Klaar"), doel)));
            }
        }

        [Fact]
        public void HetAanbodbordVraagtInAanbodFormHetAdresVoorDeGidsOfVoorHetAanbodVanDeServer()
        {
            Ini.Schoon();
            // The first start is placed five days back, so the address banner shows.
            Ini.Zet("Statistiek", "EersteStart", DateTime.Now.AddDays(-5).ToString("yyyy-MM-dd"));
            List<string> meldingen = Dashboard("", venster =>
            {
                Assert.True(Scherm.Veld<bool>(venster, "_bannerMail"));
                Scherm.Antwoorden.Enqueue(aanbod =>
                {
                    Assert.Equal("The Evriza guide", aanbod.Text);
                    Scherm.Veld<TextBox>(aanbod, "txtEmail").Text = " klant@voorbeeld.nl ";
                    Scherm.Veld<CheckBox>(aanbod, "chkToestemming").Checked = true;
                    aanbod.DialogResult = DialogResult.OK;
                });
                Klik(venster, () => Scherm.Veld<Rectangle>(venster, "_bannerKnopVak"));
                Assert.False(Scherm.Veld<bool>(venster, "_bannerMail"));
            });
            Assert.Contains("Dank je - je hoort van ons.", meldingen.Single());
            Assert.Equal("klant@voorbeeld.nl", Ini.Lees("Aanbod", "Email"));
            Assert.Equal("1", Ini.Lees("Aanbod", "Toestemming"));
            Assert.Equal("1", Ini.Lees("Aanbod", "Gevraagd"));
            Assert.Contains("email=klant%40voorbeeld.nl&toestemming=1", Ini.Lees("Aanbod", "Wachtrij"));   // the server is out of reach
            // "Never again" was not ticked in this round.
            Assert.Null(Ini.Lees("Aanbod", "Nooit"));

            // today's offer of the server goes first; "never again" without an address
            Ini.Zet("Aanbod", "SrvDatum", DateTime.Now.ToString("yyyy-MM-dd"));
            Ini.Zet("Aanbod", "SrvAanbod", "{\"aanbod\":\"gids\",\"id\":\"a7\",\"titel\":\"Twee maanden extra\",\"tekst\":\"Meld je aan.\",\"knop\":\"Aanmelden\"}");
            Assert.Empty(Dashboard("", venster =>
            {
                Assert.NotNull(Scherm.Veld<object>(venster, "_bannerServer"));
                Scherm.Antwoorden.Enqueue(aanbod =>
                {
                    Assert.Equal("Twee maanden extra", aanbod.Text);
                    Assert.Contains(Scherm.Alle(aanbod), c => c.Text == "Meld je aan.");
                    Scherm.Veld<CheckBox>(aanbod, "chkNooitMeer").Checked = true;
                    aanbod.DialogResult = DialogResult.Cancel;
                });
                Klik(venster, () => Scherm.Veld<Rectangle>(venster, "_bannerKnopVak"));
                Assert.Null(Scherm.Veld<object>(venster, "_bannerServer"));
            }));
            Assert.Equal("1", Ini.Lees("Aanbod", "Nooit"));
            // Cancelling with "never again" leaves the stored address alone.
            Assert.Equal("klant@voorbeeld.nl", Ini.Lees("Aanbod", "Email"));
        }

        [Fact]
        public void DeLicentieDeVervalEnDeVersieregelVolgenDeLicentiestand()
        {
            // no licence: the trial has "ended"; the version and a newer one are named
            Ini.Schoon();
            Ini.Zet("Run", "PostInstall", "1");
            Ini.Zet("Version", "Current", "3.0.104");
            Ini.Zet("Version", "Next", "3.1.0");
            Assert.Empty(Dashboard("", venster =>
            {
                Assert.Equal("Version 3.0.104   ·   New version 3.1.0", Scherm.Veld<string>(venster, "_versie"));
                Assert.Equal("Your trial period has ended.", Scherm.Veld<string>(venster, "_proefVerlopen"));
                Assert.StartsWith("Licence valid until    ·   Licence type: Trial version   ·   Licentie van een vorige versie?", Scherm.Veld<string>(venster, "_licentie"));
                venster.Refresh();
                // No expiry area without a licence, only the licence entry area.
                Assert.True(Scherm.Veld<Rectangle>(venster, "_verlengVak").IsEmpty);
                Assert.False(Scherm.Veld<Rectangle>(venster, "_licInvoerVak").IsEmpty);
            }));

            // under the built-in trial: its end date, no "ended"; another current version reads as 3.0.104
            Programma.MetProef();
            Ini.Zet("Run", "PostInstall", "1");
            Ini.Zet("Version", "Current", "2.9");
            Assert.Empty(Dashboard("", venster =>
            {
                Assert.Equal("Version 3.0.104", Scherm.Veld<string>(venster, "_versie"));
                Assert.Equal("", Scherm.Veld<string>(venster, "_proefVerlopen"));
                // The trial ends 30 days from today, shown as dd-MM-yyyy.
                Assert.StartsWith("Licence valid until " + DateTime.Now.AddDays(30).ToString("dd-MM-yyyy") + "   ·   Licence type: Trial version", Scherm.Veld<string>(venster, "_licentie"));
                venster.Refresh();
                Assert.True(Scherm.Veld<Rectangle>(venster, "_verlengVak").IsEmpty);   // no expiry line during a trial
            }));
        }

        [Fact]
        public void DeSendReadyProefWordtGeweigerdZonderProefEnToegestaanInDeIngebouwdeProef()
        {
            // no licence, no trial: no offer on the card, the start argument does nothing, the SendReady step is refused
            Ini.Schoon();
            Ini.Zet("Onboarding", "Doel", "conf");
            List<string> meldingen = Dashboard("/sendreadyproef", venster =>
            {
                object kaart = Tegel(venster, "profiler");
                Assert.Equal("", Scherm.Veld<string>(kaart, "Aanbod"));
                Assert.Equal("", Scherm.Veld<string>(kaart, "Exe"));
                Assert.Equal("Apart product - niet actief op deze installatie", Scherm.Veld<string>(kaart, "Noot"));
                Klik(venster, () => Scherm.Veld<Rectangle>(Stap(venster, "conf"), "KnopVak"));
            });
            Assert.Equal("Evriza PDF Creator\nOK\nApart product - niet actief op deze installatie", meldingen.Single());
            Assert.Null(Ini.Lees("LicProc", "Demo_sendready"));

            // in the built-in trial the start argument asks the card's offer at once (here it is cancelled)
            Programma.MetProef();
            meldingen = Dashboard("/sendreadyproef", Enumerable.Repeat<Action<Form>>(venster => { /* the question goes first */ }, 3).ToArray());
            Assert.Contains("Wil je SendReady laten meelopen met je proefperiode?", meldingen.Single());
            Assert.Null(Ini.Lees("LicProc", "Demo_sendready"));

            // the card's button: asked, answered OK, granted; the card opens SendReady
            Assert.Empty(Dashboard("", venster =>
            {
                Scherm.Antwoorden.Enqueue(vraag => vraag.DialogResult = DialogResult.OK);
                Scherm.Antwoorden.Enqueue(keuze =>
                {
                    Assert.Equal("Evriza PDF SendReady proberen", keuze.Text);
                    // Every button must lie inside the form's client area, with none cut off.
                    Assert.All(Scherm.Alle(keuze).OfType<Button>(), b => Assert.True(keuze.ClientRectangle.Contains(keuze.RectangleToClient(b.RectangleToScreen(b.ClientRectangle)))));
                    keuze.DialogResult = DialogResult.OK;   // begin with SendReady
                });
                Klik(venster, () => Scherm.Veld<Rectangle>(Tegel(venster, "profiler"), "KnopVak"));
                Assert.Equal("Evriza_SendReady.exe", Scherm.Veld<string>(Tegel(venster, "profiler"), "Exe"));
                Assert.Equal("Evriza PDF SendReady & Tools  Dashboard", venster.Text);
            }));
            Assert.Equal("1", Ini.Lees("LicProc", "Demo_sendready"));
            // Granting the trial also sets the onboarding goal to send.
            Assert.Equal("send", Ini.Lees("Onboarding", "Doel"));
        }

        [Fact]
        public void EenLopendeLicentieaanvraagStaatInDeRegelEnWordtNagekekenEenAfgeslotenNiet()
        {
            Ini.Schoon();
            Ini.Zet("LicProcCloud", "AanvraagId", "a1");
            Ini.Zet("LicProcCloud", "AanvraagAdres", "beheer@voorbeeld.nl");
            Ini.Zet("LicProcCloud", "AanvraagOp", DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss"));
            Ini.Zet("LicProcCloud", "AanvraagStand", "wacht");
            Assert.Empty(Dashboard("", venster =>
            {
                Assert.Contains("Licentie aangevraagd bij beheer@voorbeeld.nl: wacht op goedkeuring", Scherm.Veld<string>(venster, "_licentie"));
                System.Windows.Forms.Timer klok = Scherm.Veld<System.Windows.Forms.Timer>(venster, "_aanvraagKlok");
                Assert.True(klok.Enabled);
                // The request is checked again every minute.
                Assert.Equal(60000, klok.Interval);
            }, venster =>
            {
                // the check runs on a thread of the pool, which on a busy machine can start late, behind the background work
                // (offer, revocation check, expiry and usage reports) of this and earlier windows: the window stays until the check has reported back
                for (int i = 0; i < 600 && Scherm.Veld<bool>(venster, "_aanvraagBezig"); i++) { Application.DoEvents(); Thread.Sleep(100); }
            }));
            // The check stamps today's date even when the server cannot be reached.
            WachtOp(() => (Ini.Lees("LicProcCloud", "AanvraagNakeken") ?? "").StartsWith(DateTime.Now.ToString("yyyy-MM-dd")));
            Assert.Equal("wacht", Ini.Lees("LicProcCloud", "AanvraagStand"));   // the server is out of reach: still waiting

            Ini.Zet("LicProcCloud", "AanvraagNakeken", "");
            Ini.Zet("LicProcCloud", "AanvraagStand", "afgesloten");
            Assert.Empty(Dashboard("", venster =>
                Assert.Contains("Licentie van een vorige versie?", Scherm.Veld<string>(venster, "_licentie"))));
            // A closed request is not checked: the stamp stays empty.
            Assert.Equal("", Ini.Lees("LicProcCloud", "AanvraagNakeken"));
        }
    }
}

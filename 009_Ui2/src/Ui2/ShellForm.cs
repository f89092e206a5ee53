/*
 * Runs the main editing window: one shared DocumentController is drawn by the canvas and the page
 * strip, and tabs swap their saved state in and out of that single instance instead of each owning
 * a controller. The tool rail and top bar open flyout panels that stack under the top bar. Every
 * save route funnels into the three-argument Opslaan, which checks signatures, the licence and
 * PDF/A outcomes and then reports the result. An application-wide message filter sends the mouse
 * wheel to the document under the pointer. When the window draws its own title bar, WndProc
 * reshapes the non-client area so the tab bar takes the caption's place.
 */
using TalbeNia.Signing;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RensaRio;

namespace PDFixer.Ui2
{
	/// <summary>
	/// De nieuwe vensteropbouw: het eenvoudige venster met pictogrambalk links,
	/// paginastrook rechts en een flyout-paneel bij elk gereedschap.
	/// </summary>
	internal class ShellForm : Form, IMessageFilter
	{
		/// <summary>
		/// The one controller for the whole window; CanvasHost and PageStrip receive it in the
		/// constructor, and switching tabs replaces its state through ZetToestand rather than
		/// swapping the object.
		/// </summary>
		private readonly DocumentController _doc = new DocumentController();
		private readonly DocumentInfoBalk _infoBalk = new DocumentInfoBalk();
		/// <summary>
		/// The remaining parts are assigned in the constructor; _start comes last, after handlers
		/// that may run earlier, which is why several helpers test it for null.
		/// </summary>
		private readonly TopBar _top;
		private readonly TabBalk _tabBalk;
		private readonly ToolRail _rail;
		private readonly PageStrip _strip;
		private readonly CanvasHost _canvas;
		/// <summary>
		/// Assigned only after KoppelSleepDoel has hooked the canvas, so drag handlers and refresh
		/// helpers check for null before touching it.
		/// </summary>
		private readonly StartView _start;

		/// <summary>De openstaande panelen, bovenste eerst.</summary>
		private readonly List<Flyout> _open = new List<Flyout>();

		/// <summary>Dat we al hebben uitgelegd waarom er een proefstempel op het eindresultaat staat.</summary>
		private bool _stempelUitgelegd;

		/// <summary>Dat we hebben aangeboden de demoset klaar te zetten; zo blijf je hem niet telkens aangeboden krijgen.</summary>
		private bool _demoAangeboden;

		/// <summary>Het beheervenster van briefpapiersets; zo lang dit open is, neemt het het vak rechtsboven in.</summary>
		private LetterheadManagerControl _setsBeheer;

		/// <summary>Dat de telemetrie bij het afsluiten al is verstuurd.</summary>
		private bool _telemetrieVerstuurd;

		/// <summary>Het openstaande briefpapierpaneel, zodat we bij een nieuwe vraag over briefpapier zien waar het over gaat.</summary>
		private BriefpapierFlyout _lhFlyout;

		/// <summary>Dat we al hebben gevraagd om briefpapier alvast te gebruiken; zo blijf je hem niet elke keer hetzelfde vragen.</summary>
		private bool _briefpapierVraagt;

		/// <summary>De set die je niet wilde bij het openen van dit document, zodat we hem niet opnieuw vragen.</summary>
		private string _geweigerdeSet;

		/// <summary>Bij meer sets dan dit krijgt de setkeuze een eigen zoekvak.</summary>
		private const int ZOEKDREMPEL = 8;

		/// <summary>De wenk bij het briefpapier-knopje, voor nieuwe bezoekers.</summary>
		private Wenk _wenk;

		/// <summary>De naam die boven het venster staat, ook voor de schermlezer.</summary>
		internal const string AppNaam = "SelraVio";

		/// <summary>Het tabblad dat nu in beeld staat.</summary>
		private Tabblad _actief;

		/// <summary>De open tabbladen, in de volgorde van de tabbalk.</summary>
		private readonly List<Tabblad> _tabs = new List<Tabblad>();

		/// <summary>Dichtgemaakte bestanden, laatst eerst, om ze met Ctrl+Shift+T terug te halen.</summary>
		private readonly List<Gesloten> _gesloten = new List<Gesloten>();
		/// <summary>
		/// SluitTabblad appends closed files at the end and removes index 0 once the count passes
		/// this limit; HeropenGesloten takes entries from the end.
		/// </summary>
		private const int MaxGesloten = 25;

		/// <summary>
		/// Voegtoe inserts new panels at index 0, so this is the most recently opened panel, the
		/// one Esc closes first.
		/// </summary>
		private Flyout Bovenste { get { return _open.Count > 0 ? _open[0] : null; } }

		/// <summary>
		/// Builds the window; the language is loaded first so every Vertaal call made while the
		/// window is built already sees the chosen language.
		/// </summary>
		public ShellForm()
		{
			StartTaal();
			// A failed icon lookup is only logged; the window keeps the default icon and the tab
			// bar gets whatever Icon holds.
			try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
			catch (Exception ex) { Ui2Log.Fout("venstericoon", ex); }

			Text = AppNaam;
			// Dpi scaling together with the minimum size of 900 by 560 keeps the layout usable on
			// scaled screens; OnLoad shrinks the window if 1280 by 800 does not fit.
			AutoScaleMode = AutoScaleMode.Dpi;
			StartPosition = FormStartPosition.CenterScreen;
			MinimumSize = new Size(900, 560);
			Size = new Size(1280, 800);
			BackColor = Theme.CanvasBack;
			// Lets the form see keystrokes before the focused child does; the shortcuts themselves
			// are handled in ProcessCmdKey.
			KeyPreview = true;
			AllowDrop = true;

			_canvas = new CanvasHost(_doc);
			_strip = new PageStrip(_doc);
			_rail = new ToolRail();
			_top = new TopBar();
			_tabBalk = new TabBalk { ThuisNaam = AppNaam, ThuisIcoon = Icon };

			// The add order sets the z-order of these parts; if they dock, WinForms lays out the
			// last-added control first, so the tab bar and top bar claim their edges before the
			// canvas takes what is left.
			Controls.Add(_canvas);
			Controls.Add(_strip);
			Controls.Add(_rail);
			Controls.Add(_infoBalk);
			Controls.Add(_top);
			Controls.Add(_tabBalk);

			// The home button activates the null tab, which is the start screen with an empty
			// document state.
			_top.HomeGeklikt += (s, e) => Activeer(null);
			// Called here because _tabBalk has just been created and the tab bar's events and
			// tooltips must be wired before any tab exists.
			KoppelTabBalk();
			_top.BestandGeklikt += (s, e) => OpenDialoog();
			_top.BestandMenuGevraagd += (s, e) => ToonRecentMenu();
			_top.UndoGeklikt += (s, e) => StapTerug(false);
			_top.RedoGeklikt += (s, e) => StapTerug(true);
			// Undo history changes can also change whether letterhead is applied, so both the
			// arrow buttons and the letterhead display are refreshed.
			_doc.GeschiedenisGewijzigd += (s, e) => { WerkUndoBij(); WerkBriefpapierBij(); };
			_top.ZoomUit += (s, e) => _canvas.ZoomAanpassen(-10);
			_top.ZoomIn += (s, e) => _canvas.ZoomAanpassen(10);
			_top.OpslaanGeklikt += (s, e) => ToonOpslaanMenu();
			_top.AfdrukkenGeklikt += (s, e) => Afdrukken();
			_top.HandtekeningMakenGeklikt += (s, e) => MaakHandtekening();
			_top.BriefpapierGeklikt += (s, e) => { WenkOpgevolgd(); BriefpapierAanUit(); };
			_top.BriefpapierMenuGevraagd += (s, e) => { WenkOpgevolgd(); ToonSetKeuze(); };
			_top.InstellingenGeklikt += (s, e) => ToonInstellingen();
			_top.ZoekenGeklikt += (s, e) => _canvas.ToonZoeken();
			// A licence change can arrive at any time and the handler is never detached, so it
			// checks IsDisposed and swallows errors instead of touching a closed window.
			LicentiePoort.LicentieMogelijkGewijzigd += (s, e) =>
			{
				try { if (!IsDisposed) WerkProefTekstBij(); } catch { }
			};
			_top.LicentieGeklikt += (s, e) =>
			{
				try { Telemetry.LicentieGeopendVia("bar"); } catch { }
				LicentiePoort.ToonLicentieVenster(this);
			};

			// Each rail tool toggles its panel through ToonFlyout; a rail display change only
			// needs the stack placed again.
			_rail.GereedschapGeklikt += (s, wat) => ToonFlyout(wat);
			_rail.HelpGeklikt += (s, e) => ToonHulp();
			_rail.WeergaveGewijzigd += (s, e) => PlaatsStapel();

			_strip.PaginaToevoegenGeklikt += (s, e) => PaginaToevoegen();
			_strip.NummeringGeklikt += (s, e) => Nummering();
			_strip.MeerGeklikt += (s, nr) => ToonPaginaMenu(nr);

			// Keeps the zoom percentage in the top bar in step with zooming done on the canvas by
			// wheel or keys.
			_canvas.ZoomVeranderd += (s, e) => _top.ZetZoom(_canvas.ZoomProcent);
			// Een klik op het document of de paginastrook sluit de openstaande panelen.
			_canvas.MouseDown += (s, e) => KlikBuitenFlyout(_canvas.PointToScreen(e.Location));
			_strip.MouseDown += (s, e) => KlikBuitenFlyout(_strip.PointToScreen(e.Location));

			// The controller calls this when a file needs an open password; on a repeated attempt
			// the red error line is filled, and a null result means the user cancelled.
			_doc.VraagWachtwoord = (naam, nogmaals) => VraagOpenwachtwoord(naam,
				nogmaals ? TekstFlyout.Vertaal("ui2_open_pwd_wrong", "Dat wachtwoord klopt niet. Probeer het opnieuw.") : "");
			// Both whole-document and object changes can flip the modified marker in the title and
			// tab, and the undo state.
			_doc.DocumentGewijzigd += (s, e) => { WerkTitelBij(); WerkUndoBij(); };
			_doc.ObjectenGewijzigd += (s, e) => { WerkTitelBij(); WerkUndoBij(); };
			_canvas.Overlay.ContentChanged += (s, e) => WerkUndoBij();

			// The copy effect is offered only when the drag holds at least one existing .pdf file;
			// the start view is highlighted only while no document is open.
			DragEnter += (s, e) =>
			{
				bool pdf = HeeftPdf(e);
				e.Effect = pdf ? DragDropEffects.Copy : DragDropEffects.None;
				if (pdf && !_doc.IsOpen) _start.DragActive = true;
			};
			DragLeave += (s, e) => _start.DragActive = false;
			// Every dropped PDF goes through OpenBestand, so each one gets its own tab, or
			// activates the tab that already has it.
			DragDrop += (s, e) =>
			{
				_start.DragActive = false;
				foreach (string pad in AllePdfs(e)) OpenBestand(pad);
			};
			// The canvas and its overlay are separate drop targets because drag events go to the
			// control under the pointer, not to the form behind it.
			KoppelSleepDoel(_canvas);
			KoppelSleepDoel(_canvas.Overlay);

			// The start view fills the canvas area and is brought to the front so it covers the
			// document surface while no document is open.
			_start = new StartView
			{
				Dock = DockStyle.Fill,
				Accent = Theme.Accent,
				ShowLetterhead = true,
				Font = Theme.Normaal,
				InNieuweSchil = true,
				ToonWissel = true
			};
			_canvas.Controls.Add(_start);
			_start.BringToFront();
			// Each start-screen action is counted through Tel first, so a telemetry failure can
			// never stop the action itself.
			_start.OpenClicked += (s, e) => { Tel(Telemetry.StartOpenOwn); OpenDialoog(); };
			_start.ExampleClicked += (s, e) => { Tel(Telemetry.StartOpenExample); OpenOefenbestand(); };
			_start.PracticeSignatureClicked += (s, e) => { Tel(Telemetry.StartSigPractice); StartHandtekeningOefening(); };
			_start.LetterheadDemoClicked += (s, e) => StartBriefpapierDemo();
			_start.RecentClicked += (s, pad) => { Tel(Telemetry.StartOpenRecent); OpenBestand(pad); };
			_start.AndereWeergaveClicked += (s, e) => WisselWeergave();
			_start.ApplyTranslations();

			// Initial sync of title, recent list, letterhead button and trial text, now that every
			// part exists.
			WerkTitelBij();
			WerkRecentBij();
			WerkBriefpapierBij();
			WerkProefTekstBij();

			// Het muiswiel gaat naar het document onder de muis, ook als de focus ergens anders staat.
			Application.AddMessageFilter(this);
			Ui2Log.Wiel("berichtenfilter voor het muiswiel geplaatst");
			// The filter is registered application-wide, so it must be removed when this window
			// closes or it would keep receiving messages for a closed form.
			FormClosed += (s, e) => Application.RemoveMessageFilter(this);

			// BeginInvoke on Shown defers this work until the window is visible and the message
			// loop runs; the order refreshes the demo set for the language, restores state, opens
			// command-line files, may ask for a rating, then may point at the letterhead button.
			Shown += (s, e) => BeginInvoke(new Action(() =>
			{
				LetterheadDemoSet.VerversNaTaalwissel(_doc.Bibliotheek);
				_doc.HerstelStand();
				WerkBriefpapierBij();
				OpenStartArgument();
				StoreRating.MaybeAsk(this);
				MisschienBriefpapierWijzen();
			}));
		}

		/// <summary>Een telling doorgeven; mislukt dat, dan merkt niemand het.</summary>
		private static void Tel(Action teller)
		{
			// Every exception from the counter is dropped; telemetry must never interrupt the
			// user's action.
			try { teller(); } catch (Exception) { }
		}

		protected override void OnLoad(EventArgs e)
		{
			// Example: a 1366 by 728 working area with the default 1280 by 800 window gives size
			// 1280 by 728, placed 43 pixels from the left and at the top edge.
			base.OnLoad(e);
			// Past het venster niet op het scherm, dan maken we het kleiner en zetten het in het midden.
			Rectangle werk = Screen.FromControl(this).WorkingArea;
			if (Width > werk.Width || Height > werk.Height)
			{
				Size = new Size(Math.Min(Width, werk.Width), Math.Min(Height, werk.Height));
				Location = new Point(werk.Left + (werk.Width - Width) / 2, werk.Top + (werk.Height - Height) / 2);
			}
		}

		public bool PreFilterMessage(ref Message m)
		{
			// Only WM_MOUSEWHEEL is considered; returning false for everything else lets the
			// message travel on normally.
			if (m.Msg != 0x020A) return false; // WM_MOUSEWHEEL
			try
			{
				Ui2Log.Wiel("filter: wielbericht binnen, muis op " + Cursor.Position.ToString() + ", canvas="
					+ (_canvas == null ? "(geen)" : _canvas.RectangleToScreen(_canvas.ClientRectangle).ToString()));
				// Each early false leaves the wheel to its normal target: panels and the set
				// manager scroll themselves, and points outside the canvas are not redirected.
				if (_canvas == null || !_canvas.IsHandleCreated) return false;
				if (OverEenPaneel(Cursor.Position))
				{
					Ui2Log.Wiel("  -> muis boven een flyout, die houdt zijn eigen wiel");
					return false;
				}
				if (_setsBeheer != null && _setsBeheer.Visible)
				{
					Ui2Log.Wiel("  -> setbeheer staat open");
					return false;
				}
				if (!_canvas.BevatSchermpunt(Cursor.Position))
				{
					Ui2Log.Wiel("  -> muis niet boven het canvas");
					return false;
				}
				// The wheel distance is the high word of WParam read as a signed short, so one
				// notch towards the user gives -120 rather than 65416.
				int delta = (short)((long)m.WParam >> 16);
				_canvas.WielGebruikt(delta);
				// Returning true consumes the message so the focused control does not scroll as
				// well.
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Static so the constructor can call it before any control exists; a failure is only
		/// logged, and the Vertaal calls still carry their own fallback texts.
		/// </summary>
		private static void StartTaal()
		{
			try
			{
				Settings.Init();
				Lang.Init(SuiteConfig.SuiteLanguage());
			}
			catch (Exception ex) { Ui2Log.Fout("taal starten", ex); }
		}

		/// <summary>PDF-bestanden die op de opdrachtregel zijn meegegeven, meteen openen.</summary>
		private void OpenStartArgument()
		{
			try
			{
				string[] args = Environment.GetCommandLineArgs();
				// Starts at 1 because element 0 of GetCommandLineArgs is the program itself.
				for (int i = 1; i < args.Length; i++)
				{
					// Quotes are trimmed first; only existing files ending in .pdf are opened,
					// anything else on the command line is ignored silently.
					string pad = (args[i] ?? "").Trim('"');
					if (pad.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(pad))
						OpenBestand(pad);
				}
			}
			catch { }
		}

		/// <summary>Een onderdeel laten meedoen met slepen en neerzetten van PDF-bestanden.</summary>
		private void KoppelSleepDoel(Control c)
		{
			// Drag handlers mirror those on the form, but test _start for null because they can be
			// attached before the start view exists.
			if (c == null) return;
			c.AllowDrop = true;
			c.DragEnter += (s, e) =>
			{
				bool pdf = HeeftPdf(e);
				e.Effect = pdf ? DragDropEffects.Copy : DragDropEffects.None;
				if (pdf && !_doc.IsOpen && _start != null) _start.DragActive = true;
			};
			c.DragLeave += (s, e) => { if (_start != null) _start.DragActive = false; };
			c.DragDrop += (s, e) =>
			{
				if (_start != null) _start.DragActive = false;
				foreach (string pad in AllePdfs(e)) OpenBestand(pad);
			};
		}

		private static bool HeeftPdf(DragEventArgs e)
		{
			// True only when AllePdfs finds a usable file, so a drag of only non-PDF files is
			// refused with DragDropEffects.None.
			return AllePdfs(e).Count > 0;
		}

		private static List<string> AllePdfs(DragEventArgs e)
		{
			var paden = new List<string>();
			// Returns an empty list when the drag is not a file drop or the data is not a string
			// array; names are matched on .pdf without regard to case and must exist on disk.
			if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return paden;
			var bestanden = e.Data.GetData(DataFormats.FileDrop) as string[];
			if (bestanden == null) return paden;
			foreach (string f in bestanden)
				if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && File.Exists(f)) paden.Add(f);
			return paden;
		}

		private void OpenDialoog()
		{
			// The dialog is disposed after use; cancelling opens nothing.
			using (var dlg = new OpenFileDialog())
			{
				dlg.Filter = "PDF-bestanden|*.pdf";
				dlg.Title = TekstFlyout.Vertaal("ui2_open_title", "Open PDF");
				if (dlg.ShowDialog(this) == DialogResult.OK) OpenBestand(dlg.FileName);
			}
		}

		/// <summary>Terug naar het klassieke venster; alleen als er geen niet-opgeslagen werk is.</summary>
		private void WisselWeergave()
		{
			try
			{
				// Returns silently when any tab has unsaved changes, so restarting can never
				// discard work.
				if (ErIsWerk()) return;
				try
				{
					Telemetry.ShellNaarKlassiek();
					Telemetry.UploadOnExit();
				}
				catch { }
				// Marked as sent so OnFormClosed does not upload the telemetry a second time while
				// the application restarts.
				_telemetrieVerstuurd = true;
				// The setting is written before Restart so the new process starts in the classic
				// window.
				Settings.Set("UI", "Shell", "1");
				Application.Restart();
			}
			catch (Exception ex) { Ui2Log.Fout("weergave wisselen", ex); }
		}

		private void ToonRecentMenu()
		{
			try
			{
				List<string> paden = RecentFiles.GetExisting();
				// With no recent files the button falls back to the plain open dialog instead of
				// an empty menu.
				if (paden.Count == 0) { OpenDialoog(); return; }
				var menu = new ContextMenuStrip();
				foreach (string pad in paden)
				{
					// Each menu entry captures its own path for its click handler.
					string p = pad;
					var item = new ToolStripMenuItem(Path.GetFileName(p));
					try { item.ToolTipText = Path.GetDirectoryName(p); } catch { }
					item.Click += (s, e) => OpenBestand(p);
					menu.Items.Add(item);
				}
				menu.Items.Add(new ToolStripSeparator());
				menu.Items.Add(TekstFlyout.Vertaal("ui2_open_other", "Ander bestand openen…"), null, (s, e) => OpenDialoog());
				// The menu opens just below the top bar, aligned from the right edge of the file
				// button.
				menu.Show(_top.PointToScreen(new Point(_top.BestandRechts - 40, _top.Height)));
			}
			catch (Exception ex) { Ui2Log.Fout("recentmenu", ex); }
		}

		private void MaakHandtekening()
		{
			try
			{
				// ToonFlyout toggles: when the signature panel was already open it is closed here,
				// Zoek then finds no panel, and the editor still opens with nothing to select the
				// new signature in.
				ToonFlyout(Gereedschap.Handtekening);
				OpenSignTool(Zoek<HandtekeningFlyout>(), null);
			}
			catch (Exception ex) { Ui2Log.Fout("handtekening maken", ex); }
		}

		private void OpenOefenbestand()
		{
			string pad = null;
			Cursor = Cursors.WaitCursor;
			// The practice PDF is created in the controller's temporary folder; the wait cursor is
			// reset in finally even when creation throws.
			try { pad = ExamplePdf.Create(_doc.Bibliotheek, _doc.TempMap); }
			catch (Exception ex) { Ui2Log.Fout("oefenbestand", ex); }
			finally { Cursor = Cursors.Default; }

			// A null path means creation failed; the user is warned and nothing is opened.
			if (pad == null)
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("floaderror", "Het oefenbestand kon niet worden klaargezet."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			try { Telemetry.DemoOpened(); } catch { }
			// Opened like any other file, so it gets its own tab but is kept out of the recent
			// list by VoegToeAanRecent.
			OpenBestand(pad);
		}

		private void StartHandtekeningOefening()
		{
			try { Telemetry.SigPracticeStarted(); } catch { }
			// The practice file is opened first so there is a document to sign once the editor has
			// run.
			OpenOefenbestand();
			try
			{
				string foto = AddEasePanelControl.ExtractSampleSignaturePhoto();
				// Stops quietly when no sample photo could be extracted or the editor is
				// cancelled.
				if (foto == null) return;
				using (var dlg = new SignToolForm())
				{
					dlg.InitialImagePath = foto;
					if (dlg.ShowDialog(this) != DialogResult.OK) return;
				}
				// Passing null stores the result as a new signature; its name is then selected in
				// the signature panel.
				string naam = SignatureLibrary.SaveFromSignTool(null);
				ToonFlyout(Gereedschap.Handtekening);
				var sig = Zoek<HandtekeningFlyout>();
				if (sig != null) { sig.Laad(); sig.Kies(naam); }
			}
			catch (Exception ex) { Ui2Log.Fout("handtekening-oefening", ex); }
		}

		private void StartBriefpapierDemo()
		{
			string set = null;
			Cursor = Cursors.WaitCursor;
			// Same creation pattern as the practice file, using the letterhead library instead.
			try { set = LetterheadDemoSet.EnsureCreated(_doc.Bibliotheek); }
			catch (Exception ex) { Ui2Log.Fout("briefpapier-demo", ex); }
			finally { Cursor = Cursors.Default; }

			if (set == null)
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("floaderror", "De demoset kon niet worden klaargezet."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			try { Telemetry.StartLetterhead(); } catch { }
			// The demo set becomes the chosen set, and both apply-on-save and preview are turned
			// on before the practice file opens, so the letterhead is visible on it at once.
			LetterheadStore.SetLastSet(set);
			Settings.Set("Letterhead", "ApplyOnSave", "1");
			Settings.Set("Letterhead", "ShowPreview", "1");
			OpenOefenbestand();
			WerkBriefpapierBij();
		}

		/// <summary>Wie nog geen enkele briefpapierset heeft, krijgt eenmalig de demoset aangeboden.</summary>
		private void BriefpapierDemosetAanbieden(BriefpapierFlyout paneel)
		{
			try
			{
				// Runs later through BeginInvoke, so it first checks that the panel still exists
				// and is still open.
				if (paneel == null || paneel.IsDisposed || !_open.Contains(paneel)) return;
				if (_demoAangeboden) return;
				List<string> sets = LetterheadStore.GetKiesbareSetNames();
				if (sets != null && sets.Count > 0) return;
				// Set before the question, so a No also counts as having been offered for the rest
				// of the session.
				_demoAangeboden = true;

				string vraag = TekstFlyout.Vertaal("lh_demo_offer", "Je hebt nog geen briefpapierset. Wil je onze demoset klaarzetten? Dan zie je meteen wat briefpapier doet: briefpapier, vervolgpapier, een voorblad en algemene voorwaarden.");
				if (MessageBox.Show(this, vraag, "PDFixer", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

				string set = null;
				Cursor = Cursors.WaitCursor;
				// No catch here: an exception goes to the outer catch and is logged, while finally
				// still resets the cursor and restores the controller state.
				try { set = LetterheadDemoSet.EnsureCreated(_doc.Bibliotheek); }
				finally
				{
					Cursor = Cursors.Default;
					_doc.HerstelStand();
				}
				if (set == null)
				{
					MessageBox.Show(this, TekstFlyout.Vertaal("floaderror", "De demoset kon niet worden klaargezet."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return;
				}
				try { Telemetry.StartLetterhead(); } catch { }
				// Unlike StartBriefpapierDemo this only turns on the preview; apply-on-save is
				// left as it was.
				LetterheadStore.SetLastSet(set);
				Settings.Set("Letterhead", "ShowPreview", "1");
				// The panel, the preview, the page strip and the canvas are refreshed so the new
				// set shows everywhere.
				paneel.Herlaad();
				_doc.VernieuwBriefpapierVoorbeeld();
				_strip.Vernieuw();
				_canvas.Herteken();
				WerkBriefpapierBij();
			}
			catch (Exception ex) { Ui2Log.Fout("briefpapier-demoset aanbieden", ex); }
		}

		public void OpenBestand(string pad)
		{
			// Public entry point; null or empty paths are ignored, and every file goes through the
			// tab logic.
			if (string.IsNullOrEmpty(pad)) return;
			OpenInTabblad(pad, null);
		}

		/// <summary>Een bestand laden in het tabblad dat nu actief is.</summary>
		private bool LaadInActief(string pad, string wachtwoord)
		{
			// Loads into whatever _doc holds now; OpenInTabblad has already stored and cleared the
			// previous tab before calling this.
			Cursor = Cursors.WaitCursor;
			try
			{
				// On failure the user is warned and false is returned so OpenInTabblad can put the
				// previous tab back.
				if (!_doc.Open(pad, wachtwoord))
				{
					MessageBox.Show(this, TekstFlyout.Vertaal("ui2_open_failed", "Dit bestand kon niet worden geopend."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					return false;
				}
				// Panels tied to one document close first, then zoom, strip, hint and letterhead
				// are brought up to date for the new file.
				SluitDocumentPanelen();
				_canvas.ZoomPassend();
				_strip.Vernieuw();
				SluitWenk();
				WerkBriefpapierBij();
				try { Telemetry.PdfOpened(); } catch (Exception) { }
				if (!ExamplePdf.IsExamplePath(pad)) ObneVio.Startstap.ZetKlaar("fix");   // een eigen PDF: de stap "fix" van het dashboard
				VoegToeAanRecent(pad);
				// Starts the background check of the file's signatures, which fills the info bar
				// later.
				VernieuwStatusBalk(pad);
				// XFA forms get a notice after loading.
				MeldXfa();
				// Refreshes the tab bar, although the new tab is only added to _tabs by
				// OpenInTabblad after this returns.
				WerkTabsBij();
				return true;
			}
			finally { Cursor = Cursors.Default; }
		}

		/// <summary>Een melding bij formulieren in Adobes eigen XFA-formaat.</summary>
		private void MeldXfa()
		{
			// XfaSoort 0 means no XFA, 2 means a form that can only be filled in a viewer
			// supporting XFA, and any other value is treated as a hybrid form.
			int soort = _doc.XfaSoort();
			if (soort == 0) return;
			if (soort == 2)
			{
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp, TekstFlyout.Vertaal("ui2_xfa_title", "Adobe-formulier (XFA)"),
					TekstFlyout.Vertaal("ui2_xfa_only", "Dit formulier is in Adobes eigen formaat (XFA) gemaakt en kan alleen in Adobe Acrobat of Reader worden ingevuld."), null, null, 14);
				return;
			}
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.Info, TekstFlyout.Vertaal("ui2_xfa_title", "Adobe-formulier (XFA)"),
				TekstFlyout.Vertaal("ui2_xfa_hybrid", "Dit formulier bevat ook Adobes eigen formaat (XFA). Vul je het hier in, dan wordt het een gewoon PDF-formulier dat elke lezer goed toont."), null, null, 12);
		}

		/// <summary>De ondertekeningsstatus van het bestand op de achtergrond nagaan en in de infobalk tonen.</summary>
		private void VernieuwStatusBalk(string pad)
		{
			// The bar is hidden at once so a previous file's status never stays visible while the
			// new scan runs.
			_infoBalk.Verberg();
			// Path and password are copied to locals so the background thread uses the values at
			// the moment of the call.
			string scanPad = pad;
			string scanWachtwoord = _doc.Openwachtwoord;
			System.Threading.ThreadPool.QueueUserWorkItem(_ =>
			{
				OndertekeningInfo info = null;
				// A failing scan leaves info null, and then nothing is shown.
				try { info = OndertekeningScan.Onderzoek(scanPad, scanWachtwoord); } catch { }
				try
				{
					// Back on the UI thread the result is shown only if the same file is still
					// open, so a late result for a tab that has been switched away is dropped.
					BeginInvoke(new Action(() =>
					{
						if (_doc.IsOpen && info != null && _doc.BestandsPad == scanPad) _infoBalk.ToonVoor(info);
					}));
				}
				catch { }
			});
		}

		private void VoegToeAanRecent(string pad)
		{
			try
			{
				// Example files live in a temporary folder and never enter the recent list.
				if (ExamplePdf.IsExamplePath(pad)) return;
				RecentFiles.Add(pad);
				// Refreshes the top bar count and the start view list together.
				WerkRecentBij();
			}
			catch { }
		}

		/// <summary>Panelen die bij één document horen, gaan dicht bij het wisselen van document.</summary>
		private void SluitDocumentPanelen()
		{
			// Iterates over a copy because Sluit removes panels from _open.
			foreach (Flyout f in _open.ToArray())
				if (f is NummeringFlyout || f is PaginaInvoegenFlyout || f is WatermerkFlyout) Sluit(f);
		}

		private void Afdrukken()
		{
			// Without an open document there is nothing to print.
			if (!_doc.IsOpen) return;
			// A pending edit is finished first so it is part of the printed file.
			_canvas.RondOpenBewerkingAf();
			string bestand = null;
			try
			{
				Cursor = Cursors.WaitCursor;
				// An empty result means no print file could be made, and the user is told to save
				// first.
				bestand = _doc.AfdrukBestand();
			}
			finally { Cursor = Cursors.Default; }
			if (!string.IsNullOrEmpty(bestand)) Tel(Telemetry.Afgedrukt);
			if (string.IsNullOrEmpty(bestand))
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_print_fail", "Het afdrukken is niet gelukt. Probeer het document eerst op te slaan."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}

			// The trial stamp is announced in the print dialog only when there is unapplied
			// editing work and the licence does not allow saving without a prompt.
			bool proefStempel = _doc.HeeftOngebakkenWerk && !LicentiePoort.MagOpslaanStil();
			// The print job is disposed after the dialog, whether or not printing went ahead.
			using (var taak = new AfdrukTaak(_doc, bestand, _doc.BestandsNaam))
			using (var dlg = new AfdrukForm(_doc, bestand, taak.Paginas, _doc.HuidigePagina, proefStempel))
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				try
				{
					Cursor = Cursors.WaitCursor;
					// The dialog's choices are applied to the job's document just before printing;
					// any exception is logged and shown as a print failure.
					dlg.PasToeOp(taak.Document);
					taak.Document.Print();
				}
				catch (Exception ex)
				{
					Ui2Log.Fout("afdrukken", ex);
					MessageBox.Show(this, TekstFlyout.Vertaal("ui2_print_fail", "Het afdrukken is niet gelukt. Probeer het document eerst op te slaan."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
				finally { Cursor = Cursors.Default; }
			}
		}

		/// <summary>
		/// A plain save writes over the current file when one exists.
		/// </summary>
		private void Opslaan() { Opslaan(false); }

		private void OpslaanOndertekend()
		{
			// Asks about breaking an existing signature before anything else.
			if (!OpnieuwTekenenAkkoord()) return;
			OpslaanOndertekend(null);
		}

		private void OpslaanOndertekend(DocumentController.Beveiligingswens wens)
		{
			if (!_doc.IsOpen) return;
			// Only the first placed signature is considered for the visible signing field.
			var handtekeningen = _doc.GeplaatsteHandtekeningen();
			var hs = handtekeningen.Count > 0 ? handtekeningen[0] : null;

			var opdracht = OndertekenActie.Kies(this, hs == null ? null : hs.Naam);
			// A null order means the user cancelled the certificate choice.
			if (opdracht == null) return;

			// Zichtbaar? Dan wordt dezelfde handtekening die op de pagina stond een
			// ondertekeningsveld op precies zijn eigen plek.
			bool zichtbaar = opdracht.Zichtbaar && hs != null;
			// For visible signing the signature image is held apart so it can become the signature
			// field instead of page content.
			if (zichtbaar) _doc.HoudHandtekeningApart(hs);

			_doc.Beveiliging = wens;
			// Saved as a new file with a suffix that says signed, or signed and secured when a
			// password wish is present; if that save does not happen the security wish is dropped
			// and the image goes back onto the page.
			if (!Opslaan(true, Voorstelnaam(wens != null ? "ui2_save_suffix_both" : "ui2_save_suffix_signed", wens != null ? "beveiligd en ondertekend" : "ondertekend")))
			{
				_doc.Beveiliging = null;
				if (zichtbaar) _doc.ZetHandtekeningTerug();
				return;
			}

			// Het geheim gaat mee naar het ondertekenen: anders zou dat opnieuw om het
			// wachtwoord vragen, terwijl wij hier al gevraagd hebben.
			string geheim = wens != null ? (wens.Openwachtwoord ?? "") : (string.IsNullOrEmpty(_doc.Openwachtwoord) ? null : _doc.Openwachtwoord);
			var bestand = _doc.BestandsPad;

			// Geen aparte plek voor de zichtbare handtekening gevonden: dan krijgt de
			// handtekening zijn plek op de pagina terug en wordt onzichtbaar ondertekend.
			if (zichtbaar && _doc.AparteRectPt == null)
			{
				_doc.ZetHandtekeningTerug();
				_doc.Beveiliging = wens;
				if (!Opslaan(false)) return;
				zichtbaar = false;
			}

			ZichtbaarBlok aparte = null;
			if (zichtbaar && _doc.AparteRectPt != null)
				aparte = new ZichtbaarBlok { BeeldPad = hs.BeeldPad, Naam = hs.Naam, PaginaIndex = hs.Pagina - 1, RectPt = _doc.AparteRectPt };

			// When signing fails after visible preparation, the image is put back and the file
			// saved again so the file on disk shows the signature image.
			if (!OndertekenActie.Onderteken(this, bestand, opdracht, aparte, geheim))
			{
				if (zichtbaar)
				{
					_doc.ZetHandtekeningTerug();
					_doc.Beveiliging = wens;
					Opslaan(false);
				}
				return;
			}

			// Het ondertekende bestand laden in het actieve tabblad.
			_doc.VergeetHandtekeningApart();
			LaadInActief(bestand, geheim);
			string door = "";
			// The signer's simple name is read from the certificate; if that throws, the message
			// simply omits the signer line.
			try { door = opdracht.Keuze.Cert.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false); } catch (Exception) { }
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.Gelukt,
				wens != null ? TekstFlyout.Vertaal("ui2_sign_ok_title_pwd", "Ondertekend en beveiligd") : TekstFlyout.Vertaal("ui2_sign_ok_title", "Digitaal ondertekend"),
				Path.GetFileName(bestand ?? "") + (door.Length > 0 ? "\n" + string.Format(TekstFlyout.Vertaal("ui2_sign_ok_by", "Ondertekend door {0}, met tijdstempel."), door) : ""), null, null, 8);
		}

		/// <summary>Met welke map het opslaan-dialoog opent.</summary>
		private string OpslaanBeginmap()
		{
			try
			{
				// The Documents folder is the fallback for every case where the source folder is
				// unusable.
				string documenten = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

				string bronMap = _doc.BestandsPad;
				if (string.IsNullOrEmpty(bronMap)) return documenten;

				// Een voorbeeld staat in een tijdelijke map; slaat iemand dat op, dan hoort
				// dat in zijn Documenten, niet ergens in Local AppData.
				if (ExamplePdf.IsExamplePath(bronMap)) return documenten;

				string map = Path.GetDirectoryName(bronMap);
				if (string.IsNullOrEmpty(map) || !Directory.Exists(map)) return documenten;
				// Existing folders that are system or program folders also fall back to Documents.
				if (IsSysteemmap(map)) return documenten;
				return map;
			}
			catch (Exception) { try { return Environment.GetFolderPath(Environment.SpecialFolder.Personal); } catch (Exception) { return ""; } }
		}

		private static bool IsSysteemmap(string map)
		{
			try
			{
				// A trailing backslash makes the prefix test match whole folder names:
				// C:\WindowsApps\ does not start with C:\Windows\, while C:\Windows\Temp\ does.
				string volledig = Path.GetFullPath(map).TrimEnd('\\') + "\\";

				var sysMappen = new List<string>();
				// Daarheen opslaan is altijd een vergissing, ook als de tijdelijke map
				// niet onder Local AppData valt (C:\Windows\Temp bijvoorbeeld).
				try { sysMappen.Add(Path.GetTempPath()); } catch (Exception) { }
				// Each special folder is looked up separately so one failing lookup does not drop
				// the others.
				foreach (Environment.SpecialFolder soort in new[] {
					Environment.SpecialFolder.LocalApplicationData,
					Environment.SpecialFolder.ApplicationData,
					Environment.SpecialFolder.CommonApplicationData,
					Environment.SpecialFolder.ProgramFiles,
					Environment.SpecialFolder.ProgramFilesX86,
					Environment.SpecialFolder.Windows })
				{
					try
					{
						string p = Environment.GetFolderPath(soort);
						if (!string.IsNullOrEmpty(p)) sysMappen.Add(p);
					}
					catch (Exception) { }
				}
				// De map waar PDFixer zelf staat: daar schrijven lukt vaak niet.
				try { sysMappen.Add(Program.DllDir); } catch (Exception) { }

				// Any folder below one of these roots counts as a system folder, compared without
				// regard to case; any exception gives false.
				foreach (string sm in sysMappen)
				{
					if (string.IsNullOrEmpty(sm)) continue;
					string s = Path.GetFullPath(sm).TrimEnd('\\') + "\\";
					if (volledig.StartsWith(s, StringComparison.OrdinalIgnoreCase)) return true;
				}
			}
			catch (Exception) { }
			return false;
		}

		// ------------------------------------------------------------------
		// De beveiligingsdialoog: wachtwoord en rechten.

		private string VraagOpenwachtwoord(string bestandsnaam, string nogmaals)
		{
			// Returns the entered text, possibly empty, on OK and null on Cancel; the second
			// argument is the red error line, empty on the first attempt.
			using (var dlg = new Form())
			{
				dlg.Text = TekstFlyout.Vertaal("ui2_open_pwd_title", "Wachtwoord vereist");
				dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
				dlg.StartPosition = FormStartPosition.CenterParent;
				dlg.MinimizeBox = false; dlg.MaximizeBox = false;
				dlg.ClientSize = new Size(420, 150);

				var uitleg = new Label { Text = string.Format(TekstFlyout.Vertaal("ui2_open_pwd_note", "“{0}” is beveiligd met een wachtwoord."), bestandsnaam), Bounds = new Rectangle(14, 14, 392, 34) };
				var fout = new Label { Text = nogmaals, ForeColor = Color.Firebrick, Font = Theme.Klein, Bounds = new Rectangle(14, 48, 392, 18) };
				var tb = new TextBox { UseSystemPasswordChar = true, Bounds = new Rectangle(14, 70, 392, 22) };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(248, 112, 75, 26) };
				var cancel = new Button { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(329, 112, 75, 26) };
				dlg.Controls.AddRange(new Control[] { uitleg, fout, tb, ok, cancel });
				dlg.AcceptButton = ok; dlg.CancelButton = cancel;
				// Enter accepts and Esc cancels through AcceptButton and CancelButton.
				return dlg.ShowDialog(this) == DialogResult.OK ? (tb.Text ?? "") : null;
			}
		}

		private void OpslaanMetWachtwoordEnCertificaat()
		{
			if (!_doc.IsOpen) return;
			// The re-sign question comes before the password dialog so cancelling it wastes no
			// typing.
			if (!OpnieuwTekenenAkkoord()) return;
			var wens = VraagBeveiliging();
			if (wens == null) return;
			OpslaanOndertekend(wens);
		}

		/// <summary>
		/// Ondertekenen op een ondertekend document verbreekt de eerste handtekening.
		/// PDFixer waarschuwt dan en gaat niet verder zonder dat u ja zegt; het
		/// ondertekende bestand zelf blijft ongewijzigd.
		/// </summary>
		private bool OpnieuwTekenenAkkoord()
		{
			// An unsigned document needs no confirmation.
			if (!_doc.DocumentOndertekend) return true;
			return MessageBox.Show(this,
				TekstFlyout.Vertaal("ui2_sig_resign", "Dit document is al digitaal ondertekend. Die handtekening gaat verloren en het document wordt opnieuw ondertekend met het certificaat dat u zo kiest. Het bestaande bestand blijft ongewijzigd."),
				"PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK;
		}

		/// <summary>
		/// Het formulier zelf blijft invulbaar; dit maakt een afgeleide kopie waarin
		/// de invulvelden als tekst zijn ingebakken.
		/// </summary>
		private void OpslaanPlat()
		{
			if (!_doc.IsOpen) return;
			_canvas.RondOpenBewerkingAf();
			// The licence is checked before the file dialog opens.
			if (!LicentiePoort.MagOpslaan(this)) return;

			string pad;
			using (var dlg = new SaveFileDialog())
			{
				dlg.Filter = "PDF|*.pdf";
				// Zonder eigen naam bood het dialoog het oorspronkelijke bestand aan.
				dlg.FileName = Voorstelnaam("ui2_save_suffix_flat", "plat") + ".pdf";
				dlg.InitialDirectory = OpslaanBeginmap();
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				pad = dlg.FileName;
			}

			// De platte kopie mag het invulbare formulier zelf niet overschrijven.
			if (string.Equals(Path.GetFullPath(pad), Path.GetFullPath(_doc.BestandsPad ?? ""), StringComparison.OrdinalIgnoreCase))
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_flat_same", "Kies een andere naam: de platte kopie is een apart bestand, het formulier zelf blijft invulbaar."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			int aantal;
			Cursor = Cursors.WaitCursor;
			// SchrijfPlatteKopie returns a count; a negative value means the copy was not written.
			try { aantal = _doc.SchrijfPlatteKopie(pad); } finally { Cursor = Cursors.Default; }

			if (aantal < 0)
			{
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp, TekstFlyout.Vertaal("ui2_save_failed_title", "Niet opgeslagen"),
					TekstFlyout.Vertaal("ui2_flat_failed", "De platte kopie kon niet worden opgeslagen."), null, null, 8);
				return;
			}
			// The success message shows the file name and a shortened folder from KortPad.
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.Gelukt, TekstFlyout.Vertaal("ui2_flat_done_title", "Platte kopie opgeslagen"),
				Path.GetFileName(pad) + "\n" + KortPad(Path.GetDirectoryName(pad) ?? ""), null, null, 8);
		}

		private void OpslaanAlsPdfA()
		{
			if (!_doc.IsOpen) return;
			// For a signed document the user must accept first that the PDF/A copy will not carry
			// the signature.
			if (_doc.DocumentOndertekend
				&& MessageBox.Show(this, TekstFlyout.Vertaal("ui2_pdfa_signed",
					"Dit document is digitaal ondertekend. De PDF/A-kopie die u nu opslaat bevat die handtekening niet; het ondertekende bestand blijft ongewijzigd. Wilt u archiveren én ondertekenen, sla dan eerst op als PDF/A en onderteken daarna."),
					"PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
				return;
			// Een document met bijlagen kan geen PDF/A-2 worden (die staat bijlagen
			// niet toe). U kiest zelf wat er met de bijlagen gebeurt.
			var bijlagen = _doc.PdfABijlageNamen();
			// With attachments the user chooses to keep them or remove them; a null choice cancels
			// the whole save.
			if (bijlagen.Count > 0)
			{
				var keuze = BijlageKeuzeDialoog.Vraag(this, bijlagen);
				if (keuze == null) return;
				_doc.PdfABijlagen = keuze.Value;
			}

			// The PDF/A request is set on the controller before saving; if the save does not
			// happen, the request and the attachment choice are put back to not wanted and keep.
			_doc.PdfAGewenst = true;
			if (!Opslaan(true, Voorstelnaam("ui2_save_suffix_pdfa", "PDF-A")))
			{
				_doc.PdfAGewenst = false;
				_doc.PdfABijlagen = TalbeNia.PdfA.PdfABijlagen.Behouden;
			}
		}

		/// <summary>Wat er onder aan het scherm komt te staan nadat een document is opgeslagen.</summary>
		private void MeldOpgeslagen(string pad)
		{
			// Errors while splitting the path only leave empty name and folder in the message.
			string naam = "", map = "";
			try { naam = Path.GetFileName(pad ?? ""); map = KortPad(Path.GetDirectoryName(pad ?? "") ?? ""); } catch { }
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.Gelukt,
				TekstFlyout.Vertaal("ui2_saved_title", "Opgeslagen"),
				string.Format(TekstFlyout.Vertaal("ui2_saved_text", "{0}\nin {1}"), naam, map),
				TekstFlyout.Vertaal("ui2_open_folder", "Map openen"), () =>
				{
					// The "open folder" action opens Explorer with the saved file selected.
					try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pad + "\""); }
					catch (Exception ex) { Ui2Log.Fout("map openen na opslaan", ex); }
				}, 5);
		}

		/// <summary>Een lange map ingekort tot begin en eind, voor in een melding.</summary>
		private static string KortPad(string map)
		{
			if (map.Length <= 42) return map;
			string[] delen = map.TrimEnd('\\').Split('\\');
			if (delen.Length <= 3) return map;
			string kort = delen[0] + "\\…\\" + delen[delen.Length - 2] + "\\" + delen[delen.Length - 1];
			// When even that form exceeds 48 characters only the drive and the last folder remain.
			if (kort.Length > 48) return delen[0] + "\\…\\" + delen[delen.Length - 1];
			return kort;
		}

		/// <summary>De melding na een geslaagde opslag als PDF/A, met eventuele waarschuwingen.</summary>
		private void MeldPdfA(TalbeNia.PdfA.PdfAResultaat r, string pad)
		{
			// Example: part 2 with conformance B gives PDF/A-2b; a missing conformance is treated
			// as B.
			string niveau = "PDF/A-" + r.Part.ToString() + (r.Conformance ?? "B").ToLowerInvariant();
			string naam = Path.GetFileName(pad ?? "");
			string uitleg = string.Equals(r.Conformance, "U", StringComparison.OrdinalIgnoreCase)
				? TekstFlyout.Vertaal("ui2_pdfa_ok_u", "Geschikt voor langdurig archiveren; tekst doorzoekbaar en kopieerbaar.")
				: TekstFlyout.Vertaal("ui2_pdfa_ok_b", "Geschikt voor langdurig archiveren; het document ziet er altijd hetzelfde uit.");
			// Part 3 is the level that keeps attachments, so the message mentions that they were
			// kept.
			if (r.Part == 3) uitleg += " " + TekstFlyout.Vertaal("ui2_pdfa_ok_att", "Bijlagen zijn behouden.");
			string tekst = naam + "\n" + uitleg;

			// Without warnings a plain success message is shown.
			if (r.Waarschuwingen.Count == 0)
			{
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.Gelukt, string.Format(TekstFlyout.Vertaal("ui2_pdfa_ok_title", "Opgeslagen als {0}"), niveau), tekst, null, null, 8);
				return;
			}

			var regels = new List<string>();
			// Warning texts are translated by key and duplicates are dropped before they are
			// listed behind the Details button.
			foreach (string w in r.WaarschuwingTeksten(k => TekstFlyout.Vertaal(k, null)))
				if (!regels.Contains(w)) regels.Add(w);
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp,
				string.Format(TekstFlyout.Vertaal("ui2_pdfa_ok_title_warn", "Opgeslagen als {0} - let op"), niveau), tekst,
				TekstFlyout.Vertaal("ui2_details", "Details"), () =>
					MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_pdfa_warn", "Opgeslagen als PDF/A. Let op:\n\n{0}"), "• " + string.Join("\n• ", regels)),
						"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information), 14);
		}

		/// <summary>
		/// Was het document PDF/A en is het dat na het opslaan niet meer (of op een
		/// ander niveau), dan melden we dat. Geeft true als er een melding is getoond.
		/// </summary>
		private bool MeldPdfABewaking(TalbeNia.PdfA.PdfAOpslagUitkomst o, string pad)
		{
			// Returns false, so the caller shows the normal saved message, when there is no
			// outcome or when the PDF/A claim neither lapsed nor changed level.
			if (o == null || (!o.ClaimVervallen && !o.NiveauGewijzigd)) return false;

			string naam = Path.GetFileName(pad ?? "");
			string voor = "PDF/A-" + o.PartVoor.ToString() + (o.ConformanceVoor ?? "B").ToLowerInvariant();
			// A changed level is reported before a lapsed claim and ends the check.
			if (o.NiveauGewijzigd)
			{
				string na = "PDF/A-" + o.PartNa.ToString() + (o.ConformanceNa ?? "B").ToLowerInvariant();
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp,
					string.Format(TekstFlyout.Vertaal("ui2_pdfa_ok_title_warn", "Opgeslagen als {0} - let op"), na),
					naam + "\n" + string.Format(TekstFlyout.Vertaal("ui2_pdfa_level_changed", "Dit was {0}. Na de wijziging is het {1}."), voor, na), null, null, 14);
				return true;
			}

			// This reason code marks a claim removed because of encryption; then no list of
			// reasons is shown.
			bool doorWachtwoord = o.Reden == "pdfa_claim_removed_encryption";
			string tekst = naam + "\n" + string.Format(doorWachtwoord
				? TekstFlyout.Vertaal("ui2_pdfa_gone_pwd", "Dit was {0}. PDF/A staat geen wachtwoord toe, dus deze versie is een gewone PDF.")
				: TekstFlyout.Vertaal("ui2_pdfa_gone_edit", "Dit was {0}. Na de wijziging voldoet het niet meer aan PDF/A, dus deze versie is een gewone PDF."), voor);

			// For edits, the check's reasons are translated and duplicates dropped; the Details
			// button appears only when any remain.
			var redenen = new List<string>();
			if (!doorWachtwoord && o.Controle != null)
				foreach (string r in o.Controle.RedenTeksten(k => TekstFlyout.Vertaal(k, null)))
					if (!redenen.Contains(r)) redenen.Add(r);

			string titel = TekstFlyout.Vertaal("ui2_pdfa_gone_title", "Opgeslagen, maar niet meer als PDF/A");
			if (redenen.Count == 0)
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp, titel, tekst, null, null, 14);
			else
				Terugkoppeling.Toon(this, Terugkoppeling.Soort.LetOp, titel, tekst, TekstFlyout.Vertaal("ui2_details", "Details"),
					() => MessageBox.Show(this, "• " + string.Join("\n• ", redenen), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information), 14);
			return true;
		}

		private void OpslaanMetWachtwoord()
		{
			if (!_doc.IsOpen) return;
			// Same signed-document warning as for PDF/A, pointing the user to the combined secure
			// and sign command.
			if (_doc.DocumentOndertekend
				&& MessageBox.Show(this, TekstFlyout.Vertaal("ui2_pwd_signed",
					"Dit document is digitaal ondertekend. Het beveiligde bestand dat u nu opslaat bevat die handtekening niet; het ondertekende bestand blijft ongewijzigd. Wilt u beveiligen én ondertekenen, gebruik dan \"Beveiligd opslaan, met mijn certificaat\"."),
					"PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
				return;

			var wens = VraagBeveiliging();
			if (wens == null) return;
			_doc.Beveiliging = wens;
			// On a failed or cancelled save the security wish is cleared so a later plain save is
			// not encrypted.
			if (!Opslaan(true, Voorstelnaam("ui2_save_suffix_pwd", "beveiligd")))
			{
				_doc.Beveiliging = null;
				return;
			}
			// The message differs for files with and without an open password; without one only
			// the restrictions are protected.
			Terugkoppeling.Toon(this, Terugkoppeling.Soort.Gelukt, TekstFlyout.Vertaal("ui2_pwd_ok_title", "Beveiligd opgeslagen"),
				Path.GetFileName(_doc.BestandsPad ?? "") + "\n" + (string.IsNullOrEmpty(wens.Openwachtwoord)
					? TekstFlyout.Vertaal("ui2_pwd_ok_text_open", "Beveiligd met AES-256. Iedereen kan het bestand openen; alleen de beperkingen zijn beschermd, met het tweede wachtwoord.")
					: TekstFlyout.Vertaal("ui2_pwd_ok_text", "Beveiligd met AES-256. Bewaar het wachtwoord goed: zonder is het bestand niet te openen.")), null, null, 8);
		}

		/// <summary>
		/// Voorstel voor de opslaan-als-naam: de naam van het document met een
		/// toevoeging, zodat het oorspronkelijke bestand niet wordt overschreven.
		/// </summary>
		private string Voorstelnaam(string sleutel, string terugval)
		{
			try
			{
				// An unnamed document gets a fixed base name.
				string basis = _doc.BestandsNaam ?? "";
				if (basis.Length == 0) basis = "PDFixer";
				// Staat de toevoeging er al achter, dan komt hij er niet nog eens bij.
				string toevoeging = TekstFlyout.Vertaal(sleutel, terugval);
				// An empty translation falls back to the given text.
				if (string.IsNullOrEmpty(toevoeging)) toevoeging = terugval;
				string deel = " - " + toevoeging;
				// Example: base Offerte with suffix beveiligd gives "Offerte - beveiligd"; a base
				// that already ends in that suffix is kept as it is.
				string voorstel = basis.EndsWith(deel, StringComparison.CurrentCultureIgnoreCase) ? basis : basis + deel;
				// Bestaat die naam al in de map, dan een volgnummer erachter.
				string map = OpslaanBeginmap();
				// Existing names are checked in the same folder the save dialog opens in.
				if (!string.IsNullOrEmpty(map) && Directory.Exists(map))
				{
					string fv = voorstel;
					// Example: when "Offerte - beveiligd.pdf" exists the proposal becomes "Offerte
					// - beveiligd (2)", then (3), up to (99).
					for (int nr = 2; nr < 100 && File.Exists(Path.Combine(map, fv + ".pdf")); nr++)
						fv = voorstel + " (" + nr.ToString() + ")";
					voorstel = fv;
				}
				return voorstel;
			}
			catch (Exception) { return _doc.BestandsNaam; }
		}

		/// <summary>Het venster voor wachtwoord en rechten. Geeft null bij annuleren.</summary>
		private DocumentController.Beveiligingswens VraagBeveiliging()
		{
			using (var dlg = new Form())
			{
				dlg.Text = TekstFlyout.Vertaal("ui2_pwd_title", "Document beveiligen");
				dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
				dlg.StartPosition = FormStartPosition.CenterParent;
				dlg.MinimizeBox = false; dlg.MaximizeBox = false;

				var lblOpen = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_open", "Wachtwoord om te openen") };
				var tbOpen = new TextBox { UseSystemPasswordChar = true };
				var lblHerhaal = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_again", "Herhaal het wachtwoord") };
				var tbHerhaal = new TextBox { UseSystemPasswordChar = true };
				var lblRechten = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_perms", "Wat de ontvanger mag:"), Font = Theme.Klein, ForeColor = Theme.TekstZacht };

				var cbAfdrukken = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_print", "Afdrukken toestaan"), Checked = true };
				var cbKopieren = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_copy", "Tekst kopiëren toestaan"), Checked = true };
				var cbAantekenen = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_notes", "Opmerkingen, markeringen en ondertekenen toestaan"), Checked = true };
				var cbBewerken = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_edit", "Inhoud bewerken toestaan"), Checked = true };
				var cbFormulieren = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_forms", "Formulieren invullen toestaan"), Checked = true };
				var cbOrdenen = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_assemble", "Pagina's ordenen toestaan"), Checked = true };
				var cbToegang = new CheckBox { Text = TekstFlyout.Vertaal("ui2_pwd_access", "Kopiëren voor toegankelijkheid toestaan"), Checked = true };
				// Every checkbox starts ticked, meaning all rights are granted until one is
				// unticked.
				var vinkjes = new[] { cbAfdrukken, cbKopieren, cbAantekenen, cbBewerken, cbFormulieren, cbOrdenen, cbToegang };

				// This warning becomes visible only when the accessibility right is unticked.
				var lblToegangUit = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_access_note", "Let op: dit sluit schermlezers buiten. PDF 2.0 heeft deze beperking afgeschaft en nieuwe lezers negeren hem."), ForeColor = Theme.Oranje, Font = Theme.Klein, Visible = false };
				// The owner-password fields start hidden and appear once any right is unticked.
				var lblEig = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_owner", "Wachtwoord om die beperking op te heffen"), Visible = false };
				var tbEig = new TextBox { UseSystemPasswordChar = true, Visible = false };
				var lblEigUit = new Label { Text = TekstFlyout.Vertaal("ui2_pwd_owner_note", "Moet anders zijn dan het openwachtwoord — anders heft iedereen die het bestand opent de beperking zelf op."), ForeColor = Theme.TekstZacht, Font = Theme.Klein, Visible = false };

				string uitlegDicht = TekstFlyout.Vertaal("ui2_pwd_note", "Het bestand wordt versleuteld met AES-256. Zonder dit wachtwoord is het niet meer te openen — ook niet door ons.");
				string uitlegOpen = TekstFlyout.Vertaal("ui2_pwd_note_open", "Zonder openwachtwoord kan iedereen het bestand lezen. Alleen de beperkingen zijn beveiligd, met het tweede wachtwoord.");
				var uitleg = new Label { Text = uitlegDicht, ForeColor = Theme.TekstZacht, Font = Theme.Klein };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
				var annuleren = new Button { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren"), DialogResult = DialogResult.Cancel };

				// Het venster opnieuw indelen: het tweede wachtwoord verschijnt pas als er iets is beperkt.
				EventHandler herschik = (s, e) =>
				{
					bool beperkt = vinkjes.Any(v => !v.Checked);
					lblEig.Visible = tbEig.Visible = lblEigUit.Visible = beperkt;
					lblToegangUit.Visible = !cbToegang.Checked;
					// The explanation switches to the "anyone can open" text while the open
					// password field is empty.
					uitleg.Text = (tbOpen.Text ?? "").Length > 0 ? uitlegDicht : uitlegOpen;

					int y = 14;
					lblOpen.Bounds = new Rectangle(14, y, 440, 18); y += 20;
					tbOpen.Bounds = new Rectangle(14, y, 440, 22); y += 28;
					lblHerhaal.Bounds = new Rectangle(14, y, 440, 18); y += 20;
					tbHerhaal.Bounds = new Rectangle(14, y, 440, 22); y += 36;
					lblRechten.Bounds = new Rectangle(14, y, 440, 18); y += 22;
					foreach (CheckBox v in vinkjes)
					{
						v.Bounds = new Rectangle(14, y, 440, 20); y += 22;
						// The accessibility note takes its place right below its own checkbox.
						if (v == cbToegang && lblToegangUit.Visible)
						{
							lblToegangUit.Bounds = new Rectangle(34, y, 420, 32); y += 34;
						}
					}
					y += 10;
					if (beperkt)
					{
						lblEig.Bounds = new Rectangle(14, y, 440, 18); y += 20;
						tbEig.Bounds = new Rectangle(14, y, 440, 22); y += 26;
						lblEigUit.Bounds = new Rectangle(14, y, 440, 32); y += 38;
					}
					uitleg.Bounds = new Rectangle(14, y, 440, 32); y += 44;
					ok.Bounds = new Rectangle(298, y, 75, 26);
					annuleren.Bounds = new Rectangle(379, y, 75, 26); y += 40;
					dlg.ClientSize = new Size(468, y);
				};
				// Every checkbox and the open password field trigger a relayout when they change.
				foreach (CheckBox v in vinkjes) v.CheckedChanged += herschik;
				tbOpen.TextChanged += herschik;

				var controls = new List<Control> { lblOpen, tbOpen, lblHerhaal, tbHerhaal, lblRechten };
				controls.AddRange(vinkjes);
				controls.AddRange(new Control[] { lblToegangUit, lblEig, tbEig, lblEigUit, uitleg, ok, annuleren });
				dlg.Controls.AddRange(controls.ToArray());
				dlg.AcceptButton = ok; dlg.CancelButton = annuleren;
				// Called once so the layout and texts are right before the first show.
				herschik(null, EventArgs.Empty);

				// The dialog is shown again after each validation message; a form closed by
				// ShowDialog is hidden, not disposed, so the typed values stay.
				while (true)
				{
					if (dlg.ShowDialog(this) != DialogResult.OK) return null;
					string open = tbOpen.Text ?? "";
					bool beperkt = vinkjes.Any(v => !v.Checked);
					string rechten = beperkt ? (tbEig.Text ?? "") : "";

					// Rules in order: a password is needed unless rights are restricted, both
					// entries must match, restrictions need an owner password, and that one must
					// differ from the open password.
					if (open.Length == 0 && !beperkt)
						Melding(dlg, "ui2_pwd_empty", "Vul een wachtwoord in.");
					else if (open != (tbHerhaal.Text ?? ""))
						Melding(dlg, "ui2_pwd_mismatch", "De twee wachtwoorden zijn niet gelijk.");
					else if (beperkt && rechten.Length == 0)
						Melding(dlg, "ui2_pwd_need_owner", "Vul een wachtwoord in om de beperking op te heffen. Zonder dat kan iedereen die het bestand opent hem zelf ongedaan maken.");
					else if (rechten.Length > 0 && rechten == open)
						Melding(dlg, "ui2_pwd_same", "Het tweede wachtwoord moet anders zijn dan het openwachtwoord.");
					else
					{
						// The ticked rights are turned into a permission value by the controller.
						int waarde = _doc.Rechtenwaarde(new DocumentController.Rechtenkeuze
						{
							Afdrukken = cbAfdrukken.Checked,
							Kopieren = cbKopieren.Checked,
							Aantekenen = cbAantekenen.Checked,
							Bewerken = cbBewerken.Checked,
							Formulieren = cbFormulieren.Checked,
							Ordenen = cbOrdenen.Checked,
							Toegankelijkheid = cbToegang.Checked
						});
						// Without restrictions the owner password equals the open password; for
						// example open password "abc" with all rights ticked gives owner "abc".
						return new DocumentController.Beveiligingswens { Openwachtwoord = open, Rechtenwachtwoord = rechten.Length > 0 ? rechten : open, Rechten = waarde };
					}
				}
			}
		}

		private void Melding(IWin32Window bij, string sleutel, string terugval)
		{
			// Shown with the dialog as owner so the message appears above it.
			MessageBox.Show(bij, TekstFlyout.Vertaal(sleutel, terugval), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>
		/// The shorter overloads fill in no suggested name and no prior signature decision.
		/// </summary>
		private bool Opslaan(bool alsNieuw) { return Opslaan(alsNieuw, null); }

		private bool Opslaan(bool alsNieuw, string voorstel)
		{
			return Opslaan(alsNieuw, voorstel, false);
		}

		/// <param name="handtekeningBesproken">Dat de gebruiker het verbreken van de oude handtekening al heeft gekozen.</param>
		private bool Opslaan(bool alsNieuw, string voorstel, bool handtekeningBesproken)
		{
			// Finishes a pending edit before anything is written.
			if (!_doc.IsOpen) return false;
			_canvas.RondOpenBewerkingAf();
			// Een voorbeeld kent geen eigen bestand; opslaan kan er dus alleen als nieuw bestand.
			if (!alsNieuw && ExamplePdf.IsExamplePath(_doc.BestandsPad)) alsNieuw = true;
			// When the controller reports that saving keeps the signature, the warnings about
			// breaking it are skipped; a suggested name always disables this.
			bool bewaart = voorstel == null && _doc.OpslaanBehoudtHandtekening;
			// A plain save-as of a signed document warns once; flows that pass a suggested name
			// warn on their own, and a call after the No choice below has already discussed it.
			if (alsNieuw && voorstel == null && !handtekeningBesproken
				&& _doc.DocumentOndertekend && !bewaart
				&& MessageBox.Show(this, TekstFlyout.Vertaal("ui2_saveas_sig", "Dit document is digitaal ondertekend. De kopie die u nu opslaat bevat die handtekening niet; het ondertekende bestand zelf blijft ongewijzigd."), "PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK)
				return false;
			// Een handtekening hoort bij één exacte versie van het document: over het
			// ondertekende bestand heen opslaan gebeurt alleen na een uitdrukkelijk ja.
			if (!alsNieuw && _doc.DocumentOndertekend && !bewaart && !string.IsNullOrEmpty(_doc.BestandsPad))
			{
				// Overwriting an unchanged signed document would only break the signature, so
				// nothing is saved.
				if (!_doc.HeeftOngebakkenWerk)
				{
					MessageBox.Show(this, TekstFlyout.Vertaal("ui2_save_sig_nochange", "Dit document is digitaal ondertekend en niet gewijzigd. Er is niets op te slaan; opnieuw opslaan zou de handtekening verbreken."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
					return false;
				}
				var vraag = MessageBox.Show(this,
					TekstFlyout.Vertaal("ui2_save_sig_ask", "Dit document is digitaal ondertekend. Opslaan verbreekt de handtekening.\n\nJa = toch opslaan over dit bestand heen\nNee = als nieuw bestand opslaan (het ondertekende bestand blijft staan)"),
					"PDFixer", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
				if (vraag == DialogResult.Cancel) return false;
				// No means save as a new file; the recursive call passes true so the save-as
				// warning is not shown again.
				if (vraag == DialogResult.No) return Opslaan(true, null, true);
			}
			// The licence check comes after the signature questions and before the file dialog.
			if (!LicentiePoort.MagOpslaan(this)) return false;

			string pad = _doc.BestandsPad;
			if (alsNieuw || string.IsNullOrEmpty(pad))
			{
				// The suggested name wins over the document name as the dialog's file name.
				using (var dlg = new SaveFileDialog { Filter = "PDF|*.pdf", FileName = (string.IsNullOrEmpty(voorstel) ? _doc.BestandsNaam : voorstel) + ".pdf", InitialDirectory = OpslaanBeginmap() })
				{
					if (dlg.ShowDialog(this) != DialogResult.OK) return false;
					pad = dlg.FileName;
				}
			}
			// On success the title, the recent list, the PDF/A report and the signature status are
			// refreshed.
			if (_doc.SchrijfNaar(pad))
			{
				try { Telemetry.PdfSaved(); } catch { }
				// Only a plain save-as counts as saved-as, not the special flows with a suggested
				// name.
				if (alsNieuw && voorstel == null) { try { Telemetry.PdfSavedAs(); } catch (Exception) { } }
				WerkTitelBij();
				if (alsNieuw) VoegToeAanRecent(pad);
				var pdfaW = _doc.PdfAResultaat;
				// A successful PDF/A conversion is reported and marked reported; otherwise the
				// PDF/A watch may report a lost or changed level, and only when it shows nothing
				// does the plain saved message appear.
				if (pdfaW != null && pdfaW.Gelukt) { _doc.PdfAResultaatGemeld(); MeldPdfA(pdfaW, pad); }
				else if (!MeldPdfABewaking(_doc.PdfAOpslag, pad)) MeldOpgeslagen(pad);
				VernieuwStatusBalk(pad);
				// Pas ná de meldingen hierboven.
				BeginInvoke(new Action(() => StoreRating.MaybeAsk(this)));
				return true;
			}
			var pdfa = _doc.PdfAResultaat;
			// A failed PDF/A conversion lists its reasons, without duplicates; any other failure
			// gets a general message.
			if (pdfa != null && !pdfa.Gelukt)
			{
				var redenen = new List<string>();
				foreach (var r in pdfa.RedenTeksten(k => TekstFlyout.Vertaal(k, null)))
					if (!redenen.Contains(r)) redenen.Add(r);
				MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ui2_pdfa_failed", "Dit document kan geen PDF/A worden. Het bestand is niet opgeslagen.\n\n{0}"), "• " + string.Join("\n• ", redenen)),
					"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return false;
			}
			MessageBox.Show(this, TekstFlyout.Vertaal("ui2_save_failed", "Opslaan is niet gelukt."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			return false;
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// The base handler runs first so an earlier cancel is respected; a Windows shutdown
			// skips the question.
			base.OnFormClosing(e);
			if (e.Cancel || e.CloseReason == CloseReason.WindowsShutDown) return;
			// MagVensterSluiten asks about every modified tab and cancels closing when the user
			// cancels or a save fails.
			if (!MagVensterSluiten()) e.Cancel = true;
		}

		private void PaginaToevoegen()
		{
			if (!_doc.IsOpen) return;
			// All panels close first; this panel has no tool so the stack logic ignores it and it
			// is placed beside the page strip.
			SluitFlyout();
			var f = new PaginaInvoegenFlyout(_doc);
			// After pages are inserted the strip and canvas are redrawn.
			f.Ingevoegd += (s, e) => { _strip.Vernieuw(); _canvas.Herteken(); };
			Voegtoe(f);
			PlaatsFlyoutBijStrook(f);
		}

		private void Nummering()
		{
			if (!_doc.IsOpen) return;
			SluitFlyout();
			var f = new NummeringFlyout(_doc);
			// Same pattern as inserting pages, refreshing after numbering is applied.
			f.Toegepast += (s, e) => { _strip.Vernieuw(); _canvas.Herteken(); };
			Voegtoe(f);
			PlaatsFlyoutBijStrook(f);
		}

		/// <summary>
		/// Pagina-invoegen en paginanummering staan niet boven een gereedschap maar
		/// bij de paginastrook: daar horen ze bij.
		/// </summary>
		private void PlaatsFlyoutBijStrook(Flyout f)
		{
			// Natural height first, then clipped to the space below the top bar with scrolling
			// turned on.
			f.PasHoogteAan();
			int boven = _top.Bottom + 8;
			int hoog = ClientSize.Height - boven - 8;
			if (f.Height > hoog) { f.Height = hoog; f.AutoScroll = true; }
			// The panel sits just left of the page strip but never overlaps the tool rail.
			int links = Math.Max(_rail.Right + 8, _strip.Left - f.Width - 8);
			f.Location = new Point(links, boven);
		}

		/// <summary>Het menu bij een pagina in de paginastrook.</summary>
		private void ToonPaginaMenu(int nr)
		{
			// nr is 1-based, as the move and delete items below show.
			var m = new ContextMenuStrip
			{
				Items =
				{
					{ string.Format(TekstFlyout.Vertaal("ui2_rot_page", "Pagina {0}° draaien"), 90),  null, (s, e) => _doc.RoteerPagina(nr, 90) },
					{ string.Format(TekstFlyout.Vertaal("ui2_rot_page", "Pagina {0}° draaien"), 180), null, (s, e) => _doc.RoteerPagina(nr, 180) },
					{ string.Format(TekstFlyout.Vertaal("ui2_rot_page", "Pagina {0}° draaien"), 270), null, (s, e) => _doc.RoteerPagina(nr, 270) },
					new ToolStripSeparator(),
					{ TekstFlyout.Vertaal("ui2_rot_file", "Heel bestand 90° draaien"), null, (s, e) => _doc.RoteerBestand(90) },
					new ToolStripSeparator()
				}
			};
			// Up is disabled on page 1 and down on the last page.
			m.Items.Add(TekstFlyout.Vertaal("ui2_page_up", "Pagina omhoog"), null, (s, e) => _doc.VerplaatsPagina(nr, nr - 1)).Enabled = nr > 1;
			m.Items.Add(TekstFlyout.Vertaal("ui2_page_down", "Pagina omlaag"), null, (s, e) => _doc.VerplaatsPagina(nr, nr + 1)).Enabled = nr < _doc.PaginaAantal;
			m.Items.Add(new ToolStripSeparator());
			// Deleting is disabled when only one page is left.
			m.Items.Add(TekstFlyout.Vertaal("ui2_page_del", "Pagina verwijderen"), null, (s, e) => { _doc.VerwijderPagina(nr); Tel(Telemetry.PageRemovedEen); }).Enabled = _doc.PaginaAantal > 1;
			m.Show(Cursor.Position);
		}

		/// <summary>
		/// Het openstaande paneel voor het gevraagde gereedschap sluiten, of een nieuw
		/// tonen bovenaan de stapel.
		/// </summary>
		private void ToonFlyout(Gereedschap wat)
		{
			// A second click on the same tool closes its open panel.
			foreach (Flyout f in _open)
				if (f.Bij == wat) { Sluit(f); return; }

			// Tools without a panel, such as image and OCR, do their work inside MaakFlyout and
			// return null.
			Flyout nieuw = MaakFlyout(wat);
			if (nieuw == null) return;
			nieuw.Bij = wat;
			Voegtoe(nieuw);
			PlaatsStapel();
		}

		private void Voegtoe(Flyout f)
		{
			// A panel's own close event goes through Sluit so the list, rail and stack stay
			// consistent.
			f.Gesloten += (s, e) => Sluit(f);
			f.KlapGewijzigd += (s, e) => PlaatsStapel();
			Controls.Add(f);
			f.BringToFront();
			// Index 0 is the top of the stack, which Bovenste and Zoek rely on.
			_open.Insert(0, f);
			// Het invulveld-paneel verandert wat je bij een klik op het document krijgt.
			WerkVeldModusBij();
			f.Visible = true;
			// The rail marks the tools whose panels are now open.
			WerkRailBij();
		}

		private void Sluit(Flyout f)
		{
			// Panels that were not open, or are already closed, are ignored, so a second close has
			// no effect.
			if (f == null || !_open.Contains(f)) return;
			_open.Remove(f);
			// Een pipet die nog op een kleur wachtte, stopt mee met het paneel.
			try { _canvas.Overlay.CancelColorPick(); } catch { }
			Controls.Remove(f);
			// The panel is disposed after removal; it is not reused.
			f.Dispose();
			WerkRailBij();
			PlaatsStapel();
			WerkVeldModusBij();
		}

		/// <summary>Staat het invulveld-paneel open, dan zijn invulvelden op het document objecten om te verplaatsen.</summary>
		private void WerkVeldModusBij()
		{
			bool alsObject = false;
			foreach (Flyout f in _open)
				if (f.Bij == Gereedschap.Invulveld) alsObject = true;
			// Nothing is redrawn when the mode did not change.
			if (_canvas.VeldenAlsObject == alsObject) return;
			_canvas.VeldenAlsObject = alsObject;
			_canvas.Invalidate();
		}

		/// <summary>Alle openstaande panelen sluiten.</summary>
		private void SluitFlyout()
		{
			while (_open.Count > 0) Sluit(_open[0]);
		}

		private void WerkRailBij()
		{
			var bij = new List<Gereedschap>();
			// Only panels tied to a rail tool are reported to the rail.
			foreach (Flyout f in _open) if (f.Bij.HasValue) bij.Add(f.Bij.Value);
			_rail.ZetOpen(bij);
		}

		/// <summary>Het bovenste openstaande paneel van deze soort, of null.</summary>
		private T Zoek<T>() where T : Flyout
		{
			// Search follows _open order, so the newest matching panel is found first.
			foreach (Flyout f in _open)
			{
				var t = f as T;
				if (t != null) return t;
			}
			return null;
		}

		/// <summary>Of een schermpunt boven een van de openstaande panelen valt.</summary>
		private bool OverEenPaneel(Point scherm)
		{
			// Hidden panels do not count as being under the pointer.
			foreach (Flyout f in _open)
				if (f.Visible && f.BevatSchermpunt(scherm)) return true;
			return false;
		}

		/// <summary>
		/// De openstaande panelen onder de pictogrambalk. Past de stapel niet, dan
		/// klappen de panelen eerst in tot hun kop, en pas als dat nog niet genoeg is,
		/// sluiten de onderste panelen echt.
		/// </summary>
		private void PlaatsStapel()
		{
			var stapel = new List<Flyout>();
			// Only rail-tool panels are stacked; insert, numbering and settings panels place
			// themselves.
			foreach (Flyout f in _open) if (f.Bij.HasValue) stapel.Add(f);
			if (stapel.Count == 0) return;

			int links = _rail.Right + 8;
			int boven = _top.Bottom + 8;
			int hoog = ClientSize.Height - boven - 8;

			// Pass 0 collapses panels from the bottom, the oldest, upwards; pass 1 removes panels
			// from the bottom. The fit is checked before every step because Nodig measures the
			// panels again.
			for (int pas = 0; pas < 2; pas++)
			{
				for (int i = stapel.Count - 1; i >= 0; i--)
				{
					if (Nodig(stapel, 8) <= hoog) break;
					// Example: 600 pixels of space with panels of 400 and 300 needs 708, so the
					// lower panel is collapsed first and the loop stops as soon as the total fits.
					if (pas == 0) { if (!stapel[i].Ingeklapt) stapel[i].Ingeklapt = true; }
					else if (stapel.Count > 1)
					{
						// Dit paneel past ook dan nog niet: het hoort niet meer in de stapel.
						Flyout dit = stapel[i];
						stapel.RemoveAt(i);
						_open.Remove(dit);
						Controls.Remove(dit);
						dit.Dispose();
						WerkRailBij();
					}
				}
			}

			// Panels are laid out top to bottom with 8 pixels between them; one that no longer
			// fits keeps at least its title height and gains scrolling.
			int y = boven;
			foreach (Flyout f in stapel)
			{
				f.PasHoogteAan();
				int rest = boven + hoog - y;
				if (f.Height > rest) { f.Height = Math.Max(f.TitelHoogte, rest); f.AutoScroll = true; }
				f.Location = new Point(links, y);
				y += f.Height + 8;
			}
		}

		/// <summary>Hoeveel hoogte deze panelen samen nodig hebben, met een gat ertussen.</summary>
		private static int Nodig(List<Flyout> stapel, int gat)
		{
			// Example: heights 400 and 300 with a gap of 8 give 708, since the last gap is
			// subtracted.
			int n = 0;
			foreach (Flyout f in stapel) { f.PasHoogteAan(); n += f.Height + gat; }
			return n - gat;
		}

		/// <summary>Een flyout onder de pictogrambalk plaatsen, in zijn natuurlijke hoogte.</summary>
		private void PlaatsFlyout(Flyout f)
		{
			// Places a panel under the top bar at its natural height, clipped to the window with
			// scrolling when it is too tall.
			f.PasHoogteAan();
			int links = _rail.Right + 8;
			int boven = _top.Bottom + 8;
			int hoog = ClientSize.Height - boven - 8;
			if (f.Height > hoog) { f.Height = hoog; f.AutoScroll = true; }
			f.Location = new Point(links, boven);
		}

		/// <summary>
		/// Tekst herkennen op de scans, met bevestiging en een voortgangsbalkje,
		/// want een lang document kost even.
		/// </summary>
		private void StartOcr()
		{
			// Without the language data no recognition can run.
			if (!OcrLaag.Beschikbaar())
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ocr_missing", "De taalbestanden voor tekstherkenning ontbreken (map tessdata). Installeer PDFixer opnieuw."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			if (MessageBox.Show(this, TekstFlyout.Vertaal("ocr_confirm",
					"Tekst herkennen op pagina's zonder tekstlaag (scans)?\n\nHet beeld blijft precies zoals het is; er komt alleen een onzichtbare tekstlaag bij zodat zoeken, selecteren en kopiëren gaan werken."),
					"PDFixer", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;

			// Eerst het venster tonen, dan pas rekenen: de herkenning draait in een
			// achtergrondthread en het venster wordt bijgewerkt.
			var wacht = new Form
			{
				Text = "PDFixer", FormBorderStyle = FormBorderStyle.FixedDialog,
				ControlBox = false, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(340, 64)
			};
			var regel = new Label { Text = TekstFlyout.Vertaal("ocr_busy", "Tekst herkennen…"), AutoSize = false, Bounds = new Rectangle(16, 12, 308, 20) };
			// Maximum 1 holds until the first progress report gives the real page count.
			var balk = new ProgressBar { Bounds = new Rectangle(16, 36, 308, 16), Maximum = 1 };
			wacht.Controls.Add(regel); wacht.Controls.Add(balk);

			int paginas = 0, woorden = 0; bool gelukt = false;
			// The work starts on Shown so the wait dialog is already visible; results come back
			// through the captured locals once ShowDialog returns.
			wacht.Shown += (s, e) =>
			{
				System.Threading.ThreadPool.QueueUserWorkItem(_ =>
				{
					gelukt = _doc.MaakDoorzoekbaar(delegate(int p, int n)
					{
						// Example: progress 3 of 10 sets the bar to 3 of 10 and the text to "…
						// 3/10"; updates go through the wait dialog's BeginInvoke because they
						// come from a worker thread.
						try { wacht.BeginInvoke(new Action(() => { balk.Maximum = Math.Max(1, n); balk.Value = Math.Min(p, balk.Maximum); regel.Text = TekstFlyout.Vertaal("ocr_busy", "Tekst herkennen…") + "  " + p.ToString() + "/" + n.ToString(); })); } catch { }
					}, out paginas, out woorden);
					if (gelukt && paginas > 0) Tel(() => Telemetry.OcrGebruikt());
					// Closing the wait dialog from the worker ends ShowDialog below.
					try { wacht.BeginInvoke(new Action(wacht.Close)); } catch { }
				});
			};
			wacht.ShowDialog(this);

			// Failure, no recognised pages, and success each get their own message; on success the
			// search bar opens.
			if (!gelukt)
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ocr_fail", "De tekstherkenning is niet gelukt. Probeer het opnieuw; blijft het misgaan, stuur dan feedback via Instellingen."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			if (paginas == 0) { MessageBox.Show(this, TekstFlyout.Vertaal("ocr_none", "Dit document heeft al een tekstlaag - zoeken en kopiëren werken al. Er was niets te herkennen."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
			MessageBox.Show(this, string.Format(TekstFlyout.Vertaal("ocr_done", "Klaar: {0} pagina('s) doorzoekbaar gemaakt ({1} woorden herkend). Sla het document op om het te bewaren."), paginas, woorden), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
			_canvas.ToonZoeken();
		}

		/// <summary>Een nieuw paneel voor gereedschap, of null als het gereedschap geen paneel heeft.</summary>
		private Flyout MaakFlyout(Gereedschap wat)
		{
			switch (wat)
			{
				case Gereedschap.Briefpapier:
					var lh = new BriefpapierFlyout();
					// The first of two Gewijzigd handlers refreshes the preview; the handlers run
					// in the order they were added.
					lh.Gewijzigd += (s, e) =>
					{
						WerkBriefpapierBij();
						// Een andere set of pagina betekent andere achtergronden.
						_doc.VergeetOmslagen();
						_doc.VernieuwBriefpapierVoorbeeld();
						_strip.Vernieuw();
						_canvas.Invalidate();
					};
					lh.BeheerGevraagd += (s, e) => ToonSetsBeheer();
					lh.NuToepassenGevraagd += (s, e) => BriefpapierNuToepassen();
					lh.ErafGevraagd += (s, e) => BriefpapierEraf(null);
					// Zit er al briefpapier in het document en kies je een andere set, dan
					// bieden we aan die te vervangen; een geweigerde set vragen we niet opnieuw.
					lh.Gewijzigd += (s, e) =>
					{
						// Offers to replace applied letterhead only for a new non-empty choice
						// that differs from the applied set and from the one refused earlier.
						string gekozen = lh.GekozenSet;
						if (!_doc.BriefpapierToegepast || gekozen.Length == 0 || _briefpapierVraagt
							|| gekozen == _doc.ToegepasteSet || gekozen == _geweigerdeSet) return;
						// The flag blocks a nested Gewijzigd raised while applying from asking
						// again.
						_briefpapierVraagt = true;
						try { BriefpapierNuToepassen(); }
						finally { _briefpapierVraagt = false; }
						// When the chosen set did not end up applied, it is remembered as refused
						// and not offered again for this document.
						if (_doc.ToegepasteSet != gekozen) _geweigerdeSet = gekozen;
					};
					_lhFlyout = lh;
					// The panel is told straight away whether letterhead is already in the
					// document.
					lh.ZetToegepast(_doc.BriefpapierToegepast);
					// Pas aanbieden wanneer het paneel zichtbaar staat.
					if (IsHandleCreated) BeginInvoke(new Action(() => BriefpapierDemosetAanbieden(lh)));
					return lh;
				case Gereedschap.Handtekening:
					var sig = new HandtekeningFlyout();
					sig.Plaatsen += (s, pad) => PlaatsAfbeelding(pad, true);
					sig.SignToolGevraagd += (s, e) => OpenSignTool(sig, null);
					sig.TransparantMakenGevraagd += (s, pad) => OpenSignTool(sig, pad);
					return sig;
				case Gereedschap.Tekst:
					var tk = new TekstFlyout();
					tk.TekstvakGevraagd += (s, e) => _canvas.StartTekstvak();
					tk.Plaatsen += (s, obj) =>
					{
						var bron = s as TekstFlyout;
						// Lukt het niet als tekstblok, dan komt de tekst als los object op de pagina.
						if (!_canvas.PlaatsTekstblok(obj.Text))
							_canvas.PlaatsObject(obj, bron.GeschatteMaat());
						try { Telemetry.TextAdded(); } catch { }
					};
					return tk;
				case Gereedschap.Afbeelding:
					KiesEnPlaatsAfbeelding();
					return null;
				case Gereedschap.Ocr:
					StartOcr();
					return null;
				case Gereedschap.Invulveld:
					var iv = new InvulveldFlyout();
					iv.Plaatsen += (s, obj) =>
					{
						// Sizes are fractions of the page: 0.40 by 0.10 for multi-line fields,
						// 0.18 wide for dates and 0.30 wide for the other fields.
						SizeF maat = obj.Soort == "meer" ? new SizeF(0.40f, 0.10f)
							: obj.Soort == "vink" ? new SizeF(0.024f, 0.016959619f)
							: obj.Soort == "datum" ? new SizeF(0.18f, 0.029f) : new SizeF(0.30f, 0.029f);
						_canvas.PlaatsObject(obj, maat);
						try { Telemetry.InvulveldGeplaatst(); } catch (Exception) { }
					};
					return iv;
				case Gereedschap.Symbool:
					var sym = new SymboolFlyout();
					// Een gekozen vorm staat klaar om direct over het document te trekken.
					sym.Plaatsen += (s, obj) => _canvas.ZetObjectKlaar(obj, new SizeF(0.04f, 0.028266033f));
					return sym;
				case Gereedschap.Stempel:
					var st = new StempelFlyout();
					st.Plaatsen += (s, gegevens) =>
					{
						// The first element is handed to ImageOverlayObject as the image, like a
						// path in PlaatsAfbeelding; the second becomes the stamp id.
						var obj = new ImageOverlayObject(gegevens[0]) { StampId = gegevens[1] };
						float br = 0.28f;
						// 28 percent of the page width, height from DeelHoogte so the stamp keeps
						// its proportions.
						_canvas.PlaatsObject(obj, new SizeF(br, DeelHoogte(br, obj.AspectRatio)));
						try { Telemetry.StempelGeplaatst(); } catch (Exception) { }
						try { Telemetry.PresetStampAdded(); } catch { }
					};
					return st;
				case Gereedschap.Watermerk:
					var wf = new WatermerkFlyout(_doc);
					return wf;
				case Gereedschap.Verbergen:
					var vb = new VerbergFlyout();
					vb.Plaatsen += (s, kleur) =>
					{
						// Placing a whiteout block also ends any eyedropper that was still
						// running.
						StartPipet(vb, false);
						var obj = new WhiteoutOverlayObject { FillColor = kleur };
						_canvas.PlaatsObject(obj, new SizeF(0.25f, 0.03f));
						try { Telemetry.WhiteoutAdded(); } catch { }
					};
					vb.PipetGevraagd += (s, aan) => StartPipet(vb, aan);
					return vb;
				default:
					return null;
			}
		}

		/// <summary>Een foto of handtekening op de pagina zetten.</summary>
		private void PlaatsAfbeelding(string pad, bool isHandtekening)
		{
			// Ignored without an open document or with an empty path.
			if (!_doc.IsOpen || string.IsNullOrEmpty(pad)) return;
			var obj = new ImageOverlayObject(pad);
			float br = 0.25f;
			// Placed at a quarter of the page width, height from DeelHoogte.
			_canvas.PlaatsObject(obj, new SizeF(br, DeelHoogte(br, obj.AspectRatio)));
			try
			{
				if (isHandtekening) Telemetry.SignatureAdded();
				else Telemetry.ImageAdded();
			}
			catch { }
		}

		/// <summary>De hoogte als deel van de pagina bij een gekozen breedte, zodat het beeld zijn verhouding houdt.</summary>
		private float DeelHoogte(float breedteDeel, float beeldverhouding)
		{
			// A non-positive ratio or page size falls back to the width fraction, giving a
			// square-ish fraction.
			if (beeldverhouding <= 0) return breedteDeel;
			SizeF pagina = _doc.PaginaMaat(_doc.HuidigePagina);
			if (pagina.Width <= 0 || pagina.Height <= 0) return breedteDeel;
			// Treats the ratio as width over height. Example: a 595 by 842 page, width 0.25 and
			// ratio 2 give 148.75 wide, 74.375 high, so about 0.088 of the page height.
			return breedteDeel * pagina.Width / beeldverhouding / pagina.Height;
		}

		/// <summary>Een beeldbestand kiezen en plaatsen.</summary>
		private void KiesEnPlaatsAfbeelding()
		{
			if (!_doc.IsOpen) return;
			// Only PNG, JPEG and BMP files are offered.
			using (var dlg = new OpenFileDialog { Filter = TekstFlyout.Vertaal("ui2_img_filter", "Afbeelding") + "|*.png;*.jpg;*.jpeg;*.bmp", Title = TekstFlyout.Vertaal("ae_plaatsFoto", "Afbeelding invoegen") })
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return;
				PlaatsAfbeelding(dlg.FileName, false);
			}
		}

		/// <summary>
		/// De handtekeningeditor. Het resultaat komt in de bibliotheek, niet bij een
		/// open bestand; na afloop staat de handtekening gekozen in het paneel.
		/// </summary>
		private void OpenSignTool(HandtekeningFlyout flyout, string beginBestand)
		{
			try
			{
				Telemetry.SignToolOpened();

				// De naam die in het paneel stond toen de knop gedrukt werd; bij het
				// bewerken van een bestaande handtekening blijft die naam behouden.
				string dieNaam = flyout != null ? flyout.HuidigeNaam : "";

				using (var dlg = new SignToolForm())
				{
					if (!string.IsNullOrEmpty(beginBestand)) dlg.InitialImagePath = beginBestand;
					if (dlg.ShowDialog(this) != DialogResult.OK) return;
				}

				// With a start file the existing name is kept, so making an image transparent
				// updates that signature; without one a new name is created.
				string naam = SignatureLibrary.SaveFromSignTool(string.IsNullOrEmpty(beginBestand) ? null : dieNaam);
				// The panel reloads its list and selects the saved signature.
				if (flyout != null) { flyout.Laad(); flyout.Kies(naam); }
			}
			catch (Exception ex) { Ui2Log.Fout("signtool", ex); }
		}

		/// <summary>De pipet van het verbergpaneel aan- of uitzetten op het document.</summary>
		private void StartPipet(VerbergFlyout flyout, bool aan)
		{
			OverlayCanvas ov = _canvas.Overlay;
			// Turning it off cancels the pick on the overlay and tells the panel it is done.
			if (!aan)
			{
				ov.CancelColorPick();
				flyout.PipetKlaar();
				return;
			}
			// Declared as null first so the end handler can refer to itself when unsubscribing.
			EventHandler<Color> hover = null, gekozen = null;
			EventHandler klaar = null;
			hover = (s, c) => flyout.ZetKleur(c);
			gekozen = (s, c) => flyout.ZetKleur(c);
			// All three handlers unsubscribe when the pick ends, so repeated picks do not pile up
			// handlers.
			klaar = (s, e) =>
			{
				ov.ColorHovered -= hover;
				ov.ColorPicked -= gekozen;
				ov.ColorPickEnded -= klaar;
				flyout.PipetKlaar();
			};
			ov.ColorHovered += hover;
			ov.ColorPicked += gekozen;
			ov.ColorPickEnded += klaar;
			ov.BeginColorPick();
			// The overlay gets focus so it receives input during the pick.
			ov.Focus();
		}

		// ------------------------------------------------------------------
		// Opslaan in de vensteropbouw.

		private void ToonOpslaanMenu()
		{
			// The menu is only offered with an open document.
			if (!_doc.IsOpen) return;
			var m = new ContextMenuStrip();
			m.Items.Add(TekstFlyout.Vertaal("ui2_save", "Opslaan"), null, (s, e) => Opslaan(false));
			m.Items.Add(TekstFlyout.Vertaal("ui2_save_as", "Opslaan als…"), null, (s, e) => Opslaan(true));
			m.Items.Add(new ToolStripSeparator());
			m.Items.Add(TekstFlyout.Vertaal("ui2_save_pdfa", "Opslaan als PDF/A…"), null, (s, e) => OpslaanAlsPdfA());
			// The flat copy appears only for documents with form fields, and the certificate items
			// only when signing is allowed.
			if (_doc.HeeftVelden())
				m.Items.Add(TekstFlyout.Vertaal("ui2_save_flat", "Platte kopie opslaan (niet meer invulbaar)…"), null, (s, e) => OpslaanPlat());
			m.Items.Add(TekstFlyout.Vertaal("ui2_save_pwd", "Beveiligd opslaan…"), null, (s, e) => OpslaanMetWachtwoord());
			if (OndertekenActie.Toegestaan())
			{
				m.Items.Add(TekstFlyout.Vertaal("ui2_save_signed", "Opslaan met mijn certificaat…"), null, (s, e) => OpslaanOndertekend());
				m.Items.Add(TekstFlyout.Vertaal("ui2_save_pwd_signed", "Beveiligd opslaan, met mijn certificaat…"), null, (s, e) => OpslaanMetWachtwoordEnCertificaat());
			}
			m.Items.Add(new ToolStripSeparator());
			m.Items.Add(TekstFlyout.Vertaal("ui2_preview_result", "Eindresultaat bekijken"), null, (s, e) => ToonEindresultaat());
			// Helemaal terug naar wat op schijf staat; alleen bij een document dat op schijf staat.
			if (!string.IsNullOrEmpty(_doc.BestandsPad) && System.IO.File.Exists(_doc.BestandsPad))
			{
				m.Items.Add(new ToolStripSeparator());
				m.Items.Add(TekstFlyout.Vertaal("ui2_revert", "Terugzetten naar opgeslagen versie..."), null, (s, e) => OrigineelHerladen());
			}
			// The menu opens under the top bar, 130 pixels from its right edge.
			m.Show(_top.PointToScreen(new Point(_top.Width - 130, _top.Height)));
		}

		/// <summary>
		/// Het eindresultaat in de standaardviewer, met dezelfde verwerking als bij
		/// het opslaan (zie <see cref="DocumentController.MaakVoorbeeldKopie"/>).
		/// </summary>
		private void ToonEindresultaat()
		{
			if (!_doc.IsOpen) return;
			// The trial stamp is explained once per session, and only when there is unapplied work
			// and no licence to save without a prompt.
			if (_doc.HeeftOngebakkenWerk && !LicentiePoort.MagOpslaanStil() && !_stempelUitgelegd)
			{
				_stempelUitgelegd = true;
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_preview_trial", "Je bekijkt het eindresultaat met de proefversie: er staat een stempel op omdat het document is bewerkt. Met een licentie verdwijnt die stempel."),
					TekstFlyout.Vertaal("ui2_preview_result", "Eindresultaat bekijken"), MessageBoxButtons.OK, MessageBoxIcon.Information);
			}
			Cursor = Cursors.WaitCursor;
			string pad;
			// The preview copy gets the same processing as a save; an empty path means it could
			// not be made.
			try { pad = _doc.MaakVoorbeeldKopie(); } finally { Cursor = Cursors.Default; }
			if (string.IsNullOrEmpty(pad))
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_preview_failed", "Het eindresultaat kon niet worden klaargezet."), "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				return;
			}
			try
			{
				// Buiten Windows opent Mono een bestand niet met zijn standaardprogramma: daar doet xdg-open dat.
				if (Environment.OSVersion.Platform == PlatformID.Win32NT) System.Diagnostics.Process.Start(pad);
				else System.Diagnostics.Process.Start("xdg-open", "\"" + pad + "\"");
				// Counted only when starting the viewer did not throw.
				Telemetry.ViewerOpened();
			}
			catch (Exception ex) { Ui2Log.Fout("viewer openen", ex); }
		}

		/// <summary>Het gekozen briefpapier nu in het document zetten.</summary>
		private void BriefpapierNuToepassen()
		{
			if (!_doc.IsOpen) return;
			string keuze = "";
			// The last chosen set is read for the replace question; a failure leaves an empty
			// name.
			try { keuze = LetterheadStore.GetLastSet() ?? ""; } catch { }

			// Eerst weghalen wat er al op zit, anders komen twee lagen briefpapier over elkaar.
			if (_doc.BriefpapierToegepast && !BriefpapierEraf(keuze)) return;

			Cursor = Cursors.WaitCursor;
			bool gelukt; string reden;
			// Applying reports success and, on failure, a reason code that MeldBriefpapierFout
			// turns into text.
			try { gelukt = _doc.PasBriefpapierNuToe(out reden); } finally { Cursor = Cursors.Default; }

			if (gelukt) Tel(() => Telemetry.BriefpapierToegepast());
			else if (!string.IsNullOrEmpty(reden)) MeldBriefpapierFout(this, reden);
			// A refused set is forgotten after every apply attempt; the replace handler may set it
			// again afterwards.
			_geweigerdeSet = null;

			_strip.Vernieuw();
			WerkBriefpapierBij();
		}

		/// <summary>
		/// Het briefpapier eraf nemen. Bewerkingen die daarna zijn gedaan gaan mee
		/// terug. Met een nieuwe set wordt het vervangen in plaats van alleen eraf.
		/// </summary>
		private bool BriefpapierEraf(string nieuweSet)
		{
			// Nothing applied means nothing to remove, which counts as success.
			if (!_doc.BriefpapierToegepast) return true;

			// A negative count means too much has changed to undo only the letterhead, and the
			// user is sent to the revert command.
			int later = _doc.BewerkingenNaBriefpapier();
			if (later < 0)
			{
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_lh_already_old",
					"Het briefpapier zit al in dit document, en er is sindsdien te veel gewijzigd om alleen dat nog terug te draaien. Wil je opnieuw beginnen, kies dan in het opslaan-menu \"Terugzetten naar opgeslagen versie\"."),
					"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return false;
			}

			string vraag = nieuweSet == null
				? TekstFlyout.Vertaal("ui2_lh_remove_ask", "Het briefpapier weer uit het document halen?")
				: string.Format(TekstFlyout.Vertaal("ui2_lh_replace_ask", "Het briefpapier \"{0}\" zit al in dit document. Vervangen door \"{1}\"?"), _doc.ToegepasteSet, nieuweSet);
			// Example: with 3 later edits the question warns that those 3 go back too, and the
			// icon becomes a warning.
			if (later > 0)
				vraag += "\n\n" + string.Format(TekstFlyout.Vertaal("ui2_lh_replace_later", "Let op: {0} bewerking(en) die je daarna in het document deed, gaan ook terug. Geplaatste objecten blijven staan."), later);

			if (MessageBox.Show(this, vraag, "PDFixer", MessageBoxButtons.YesNo, later > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Question) != DialogResult.Yes)
				return false;

			Cursor = Cursors.WaitCursor;
			bool gelukt;
			// The result of the rollback is returned, so a replace goes ahead only when the
			// removal worked.
			try { gelukt = _doc.ZetTerugVoorBriefpapier(); } finally { Cursor = Cursors.Default; }
			_strip.Vernieuw();
			WerkBriefpapierBij();
			return gelukt;
		}

		/// <summary>De foutcodes van het toepassen van briefpapier, in gewone taal.</summary>
		internal static void MeldBriefpapierFout(IWin32Window eigenaar, string reden)
		{
			string boodschap;
			// Reasons have the form code:detail, split at the first colon;
			// "ontbreekt:C:\map\vel.pdf" keeps the drive colon in the detail.
			int dubbele = reden.IndexOf(':');
			// A reason without a colon, or one starting with a colon, is used whole as the code.
			string code = dubbele > 0 ? reden.Substring(0, dubbele) : reden;
			string deel = dubbele > 0 ? reden.Substring(dubbele + 1) : "";
			switch (code)
			{
				case "geenset": boodschap = TekstFlyout.Vertaal("ui2_lh_err_noset", "Kies eerst een briefpapierset."); break;
				case "setweg": boodschap = string.Format(TekstFlyout.Vertaal("ui2_lh_err_setgone", "De set \"{0}\" bestaat niet meer. Kies een andere set."), deel); break;
				case "ontbreekt": boodschap = string.Format(TekstFlyout.Vertaal("ui2_lh_err_missing", "Het briefpapierbestand van deze set is niet gevonden:\n{0}\n\nKies het vel opnieuw via \"Sets beheren...\"."), deel); break;
				case "leeg": boodschap = TekstFlyout.Vertaal("ui2_lh_err_empty", "Deze set zet op geen enkele pagina van dit document briefpapier. Kijk bij \"Sets beheren...\" op welke pagina's het vel hoort."); break;
				// Unknown codes get a general message with the detail in brackets when there is
				// one.
				default: boodschap = TekstFlyout.Vertaal("ui2_lh_apply_failed", "Het briefpapier kon niet worden toegepast.") + (deel.Length > 0 ? "\n(" + deel + ")" : ""); break;
			}
			MessageBox.Show(eigenaar, boodschap, "PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
		}

		/// <summary>Opnieuw inladen van het opgeslagen bestand, na bevestiging.</summary>
		private void OrigineelHerladen()
		{
			if (!_doc.IsOpen) return;
			_canvas.RondOpenBewerkingAf();
			// The question is only asked when there are changes, and No is the default button.
			if (_doc.Gewijzigd && MessageBox.Show(this,
				TekstFlyout.Vertaal("ui2_revert_confirm",
				"Terug naar de versie die op schijf staat. Alles wat je sinds het laatste opslaan hebt gedaan gaat eruit, ook draaiingen, verwijderde pagina's en handtekeningen.\n\nWil je alleen de laatste stap terug? Gebruik dan Ongedaan maken (Ctrl+Z).\n\nTerugzetten kun je daarna zelf ook weer ongedaan maken. Doorgaan?"),
				TekstFlyout.Vertaal("ui2_revert_title", "Terugzetten naar opgeslagen versie"), MessageBoxButtons.YesNo,
				MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

			Cursor = Cursors.WaitCursor;
			// After reloading, zoom, strip and letterhead are refreshed like after opening a file.
			try { _doc.HerlaadVanSchijf(); } finally { Cursor = Cursors.Default; }
			_canvas.ZoomPassend();
			_strip.Vernieuw();
			WerkBriefpapierBij();
		}

		/// <summary>De hulppagina in de browser.</summary>
		private void ToonHulp()
		{
			string naar = "https://help.example/";
			// Opens the help page in the default browser; a failure is only logged.
			try { System.Diagnostics.Process.Start(naar); }
			catch (Exception ex) { Ui2Log.Fout("help openen", ex); }
		}

		/// <summary>Het briefpapier in het document of niet, zonder te vragen welke set.</summary>
		private void BriefpapierAanUit()
		{
			try
			{
				// Nog geen set gekozen of geen document: het paneel openen.
				if (!_doc.IsOpen || string.IsNullOrEmpty(LetterheadStore.GetLastSet()))
				{ ToonFlyout(Gereedschap.Briefpapier); return; }
				// When the setting is "1", apply-on-save and preview both become "0"; otherwise
				// both become "1", so the two always switch together.
				bool uit = Settings.Get("Letterhead", "ApplyOnSave", "0") == "1";
				Settings.Set("Letterhead", "ApplyOnSave", uit ? "0" : "1");
				Settings.Set("Letterhead", "ShowPreview", uit ? "0" : "1");
				_doc.VernieuwBriefpapierVoorbeeld();
				_strip.Vernieuw();
				WerkBriefpapierBij();
			}
			catch (Exception ex) { Ui2Log.Fout("briefpapier schakelen", ex); }
		}

		/// <summary>
		/// De setkeuze als snelmenu bij het briefpapierknopje. Vinkje bij de huidige set;
		/// bij veel sets komt er een zoekvak bij. "Sets beheren..." onderaan.
		/// </summary>
		private void ToonSetKeuze()
		{
			try
			{
				var namen = LetterheadStore.GetKiesbareSetNames();
				// Without selectable sets no menu appears.
				if (namen == null || namen.Count == 0) return;
				string huidig = LetterheadStore.GetLastSet();
				var menu = new ContextMenuStrip();
				menu.ShowImageMargin = false;
				var keuzes = new List<ToolStripMenuItem>();
				foreach (string naam in namen)
				{
					string n = naam;
					var item = new ToolStripMenuItem(n);
					// The current set gets the check mark.
					item.Checked = (n == huidig);
					item.Click += (s, e) =>
					{
						LetterheadStore.SetLastSet(n);
						// Een set kiezen zet het briefpapier ook aan.
						Settings.Set("Letterhead", "ApplyOnSave", "1");
						Settings.Set("Letterhead", "ShowPreview", "1");
						_doc.VernieuwBriefpapierVoorbeeld();
						_strip.Vernieuw();
						WerkBriefpapierBij();
					};
					menu.Items.Add(item);
					keuzes.Add(item);
				}
				// The search box appears from 9 sets on, as the threshold is 8.
				if (namen.Count > ZOEKDREMPEL)
				{
					var zoek = new ToolStripTextBox("zoekset");
					zoek.Width = 240;
					zoek.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
					zoek.TextChanged += (s, e) =>
					{
						// Items are hidden through Available, matched anywhere in the name without
						// regard to case; an empty filter shows all.
						string filter = zoek.Text;
						foreach (ToolStripMenuItem item in keuzes)
							item.Available = filter.Length == 0 || item.Text.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0;
					};
					zoek.KeyDown += (s, e) =>
					{
						if (e.KeyCode == Keys.Escape) { menu.Close(); e.SuppressKeyPress = true; return; }
						if (e.KeyCode != Keys.Enter) return;
						// Enter picks the first visible set and closes the menu.
						foreach (ToolStripMenuItem item in keuzes)
							if (item.Available) { item.PerformClick(); break; }
						menu.Close();
						e.SuppressKeyPress = true;
					};
					menu.Items.Insert(0, zoek);
					menu.Items.Insert(1, new ToolStripSeparator());
					// Focus goes to the search box once the menu is open, so typing filters at
					// once.
					menu.Opened += (s, e) => zoek.Focus();
				}
				menu.Items.Add(new ToolStripSeparator());
				menu.Items.Add(TekstFlyout.Vertaal("lh_manage", "Sets beheren…"), null, (s, e) => ToonSetsBeheer());
				menu.Show(_top.PointToScreen(new Point(_top.BriefpapierRechts, _top.Height)));
			}
			catch (Exception ex) { Ui2Log.Fout("setkeuze", ex); }
		}

		/// <summary>Het beheer van briefpapiersets, in het venster zelf.</summary>
		private void ToonSetsBeheer()
		{
			// Open panels close first because the set manager covers the same area.
			SluitFlyout();
			try
			{
				// Created once and reused; its Closed handler hides it and restores controller
				// state.
				if (_setsBeheer == null)
				{
					_setsBeheer = new LetterheadManagerControl();
					Controls.Add(_setsBeheer);
					_setsBeheer.Closed += (s, e) =>
					{
						_setsBeheer.Visible = false;
						_doc.HerstelStand();
						_doc.VernieuwBriefpapierVoorbeeld();
						_strip.Vernieuw();
						WerkBriefpapierBij();
					};
					_setsBeheer.OpenClassicRequested += (s, e) => OpenKlassiekSetbeheer(this);
				}
				// Initialised again on every show so it works with the current library and temp
				// folder, and can restore state itself.
				_setsBeheer.Init(_doc.Bibliotheek, _doc.TempMap, () => _doc.HerstelStand());
				_setsBeheer.ApplyTranslations();
				PlaatsSetsBeheer();
				_setsBeheer.ShowFor(LetterheadStore.GetLastSet());
				_setsBeheer.BringToFront();
			}
			catch (Exception ex)
			{
				Ui2Log.Fout("sets beheren", ex);
				MessageBox.Show(this, TekstFlyout.Vertaal("ui2_sets_failed", "Het setbeheer kon niet worden geopend."),
					"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>Het beheer onder de pictogrambalk, tot aan de rand rechts.</summary>
		private void PlaatsSetsBeheer()
		{
			if (_setsBeheer == null) return;
			int links = _rail.Right + 8;
			int boven = _top.Bottom + 8;
			// Fills the space right of the rail and below the top bar, but never narrower than 400
			// or lower than 300 pixels.
			_setsBeheer.SetBounds(links, boven, Math.Max(400, ClientSize.Width - links - 8), Math.Max(300, ClientSize.Height - boven - 8));
		}

		/// <summary>Het oorspronkelijke briefpapierbeheervenster, voor wie liever ziet wat hij gewend is.</summary>
		internal static void OpenKlassiekSetbeheer(IWin32Window eigenaar)
		{
			// Three candidate locations: two under the program-files folders and one in the
			// program's own folder.
			string[] kandidaten =
			{
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Evriza PDF Creator\\RensaRio.exe"),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Evriza PDF Creator\\RensaRio.exe"),
				Path.Combine(Program.DllDir, "RensaRio.exe")
			};
			foreach (string p in kandidaten)
				if (File.Exists(p))
				{
					// A start that throws moves on to the next candidate; the first one that
					// starts ends the search.
					try { System.Diagnostics.Process.Start(p, "/klassiek"); }
					catch { continue; }
					return;
				}
			// Reached only when no candidate exists or none could be started.
			MessageBox.Show(eigenaar, TekstFlyout.Vertaal("lh_noclassic", "Set-beheer is niet gevonden op deze computer."),
				"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Het instellingenpaneel, rechts onder de bovenbalk.</summary>
		private void ToonInstellingen()
		{
			SluitFlyout();
			var f = new InstellingenFlyout();
			// A language change closes all panels before the texts are reloaded.
			f.TaalGewijzigd += (s, e) => { SluitFlyout(); HerlaadTeksten(); };
			f.DiagnoseGevraagd += (s, e) => ToonDiagnose();
			f.RailTekstGewijzigd += (s, aan) => _rail.ToonTekst = aan;
			Voegtoe(f);
			// Eerst de hoogte bepalen, dan de plaats.
			f.PasHoogteAan();
			f.Location = new Point(Math.Max(_rail.Right + 8, ClientSize.Width - f.Width - 8), _top.Bottom + 8);
		}

		/// <summary>De tekst over de proefperiode in de bovenbalk bijwerken.</summary>
		private void WerkProefTekstBij()
		{
			try
			{
				// Errors are swallowed; the trial text is shown when it can be read.
				string t = LicentiePoort.TrialTekst();
				_top.ZetTrial(t);
			}
			catch { }
		}

		/// <summary>Alle teksten opnieuw laden na een taalwissel.</summary>
		private void HerlaadTeksten()
		{
			try
			{
				_top.ApplyTranslations();
				_rail.ApplyTranslations();
				_strip.ApplyTranslations();
				if (_start != null) _start.ApplyTranslations();
				WerkTitelBij();
				WerkBriefpapierBij();
				WerkProefTekstBij();
				WerkRecentBij();
				_canvas.Invalidate();
			}
			catch (Exception ex) { Ui2Log.Fout("teksten herladen", ex); }
		}

		/// <summary>Een overzicht van versie, scherm en venster, gekopieerd naar het klembord.</summary>
		private void ToonDiagnose()
		{
			// Pads each label to 14 characters and keeps longer ones whole, so "Versie" becomes
			// "Versie" plus eight spaces.
			Func<string, string, string> t = (k, terugval) => TekstFlyout.Vertaal(k, terugval).PadRight(14).Substring(0, Math.Max(14, TekstFlyout.Vertaal(k, terugval).Length));
			string titel = TekstFlyout.Vertaal("ui2_diag_title", "PDFixer — diagnose");

			var scherm = Screen.FromControl(this);
			var regels = new System.Text.StringBuilder();
			regels.AppendLine(titel);
			regels.AppendLine(t("ui2_diag_version", "Versie") + ": " + Application.ProductVersion);
			regels.AppendLine(t("ui2_diag_screen", "Scherm") + ": " + scherm.Bounds.Width + "x" + scherm.Bounds.Height
				+ "  " + TekstFlyout.Vertaal("ui2_diag_workarea", "werkgebied") + " " + scherm.WorkingArea.Width + "x" + scherm.WorkingArea.Height);
			// Het fysieke scherm, om te zien met welke schaalfactor Windows werkt.
			Size fysiek = LayoutDebug.GetPhysicalScreenSize();
			// Example: a physical width of 2560 over 1707 reported pixels gives 150 percent.
			if (!fysiek.IsEmpty)
				regels.AppendLine(t("ui2_diag_physical", "Fysiek scherm") + ": " + fysiek.Width + "x" + fysiek.Height
					+ "  (" + TekstFlyout.Vertaal("ui2_diag_applied", "toegepast") + " " + Math.Round(100.0 * fysiek.Width / Math.Max(1, scherm.Bounds.Width)) + "%)");
			regels.AppendLine(t("ui2_diag_window", "Venster") + ": " + ClientSize.Width + "x" + ClientSize.Height + "  status=" + WindowState);
			regels.AppendLine(t("ui2_diag_zones", "Zones") + ": rail=" + _rail.Width + "  strip=" + _strip.Width
				+ "  canvas=" + _canvas.Width + "x" + _canvas.Height);
			regels.AppendLine(t("ui2_diag_doc", "Document") + ": " + (_doc.IsOpen ? string.Format(TekstFlyout.Vertaal("ui2_diag_pages", "{0} pagina's, nu {1}"), _doc.PaginaAantal, _doc.HuidigePagina) : TekstFlyout.Vertaal("ui2_diag_none", "(geen)")));
			regels.AppendLine(t("ui2_diag_lang", "Taal") + ": " + Lang.ActiveLang);
			regels.AppendLine(t("ui2_diag_log", "Logboek") + ": " + Ui2Log.Pad);
			string crashPad = Program.CrashLogPad();
			bool heeftCrash = false;
			try { heeftCrash = File.Exists(crashPad); } catch { }
			// The crash log line shows its path and last write time, or the none text.
			regels.AppendLine(t("ui2_diag_crash", "Crashlog") + ": " + (heeftCrash ? crashPad + "  (" + File.GetLastWriteTime(crashPad).ToString("yyyy-MM-dd HH:mm") + ")" : TekstFlyout.Vertaal("ui2_diag_none", "(geen)")));

			// The report is copied first; the dialog only confirms it.
			try { Clipboard.SetText(regels.ToString()); } catch { }
			// With a crash log the user may open it in Notepad; otherwise only the report is
			// shown.
			if (heeftCrash)
			{
				if (MessageBox.Show(this, regels + "\r\n" + TekstFlyout.Vertaal("ui2_diag_copied", "(gekopieerd naar het klembord)") + "\r\n\r\n"
					+ TekstFlyout.Vertaal("ui2_diag_crash_open", "De crash.log nu openen?"), titel, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
				{
					try { System.Diagnostics.Process.Start("notepad.exe", "\"" + crashPad + "\""); } catch { }
				}
			}
			else
				MessageBox.Show(this, regels + "\r\n" + TekstFlyout.Vertaal("ui2_diag_copied", "(gekopieerd naar het klembord)"), titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		/// <summary>Of er iets terug te draaien is, voor de opmaak van de pijlknoppen.</summary>
		private void WerkUndoBij()
		{
			// Errors are swallowed so an early event cannot break the caller.
			try { _top.ZetUndo(_doc.KanOngedaan, _doc.KanOpnieuw); } catch { }
		}

		/// <summary>Ongedaan maken of opnieuw doen, met een korte toelichting erbij.</summary>
		private void StapTerug(bool opnieuw)
		{
			// The canvas returns a description of the step; only a non-empty one leads to a hint.
			if (!String.IsNullOrEmpty(opnieuw ? _canvas.Opnieuw() : _canvas.Ongedaan()))
				MeldOngedaan(opnieuw);
			WerkUndoBij();
		}

		/// <summary>Een dialoog om naar een paginanummer te springen (Ctrl+G of Ctrl+Shift+N).</summary>
		private void NaarPaginaVragen()
		{
			// Nothing to jump to without pages.
			if (!_doc.IsOpen || _doc.WeergaveAantal < 1) return;
			using (var dlg = new Form())
			{
				dlg.Text = TekstFlyout.Vertaal("ui2_goto_title", "Naar pagina");
				dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
				dlg.StartPosition = FormStartPosition.CenterParent;
				dlg.MinimizeBox = false; dlg.MaximizeBox = false;
				dlg.ShowInTaskbar = false;
				dlg.ClientSize = new Size(300, 104);

				var label = new Label { Text = string.Format(TekstFlyout.Vertaal("ui2_goto_label", "Paginanummer (1 tot {0})"), _doc.WeergaveAantal), Bounds = new Rectangle(14, 14, 272, 20) };
				// The range is 1 to the page count, starting at the current page but never below
				// 1.
				var num = new NumericUpDown { Minimum = 1, Maximum = _doc.WeergaveAantal, Value = System.Math.Max(1, _doc.HuidigeWeergavePagina), Bounds = new Rectangle(14, 38, 90, 24) };
				var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Bounds = new Rectangle(120, 68, 80, 26) };
				var cancel = new Button { Text = TekstFlyout.Vertaal("cert_cancel", "Annuleren"), DialogResult = DialogResult.Cancel, Bounds = new Rectangle(206, 68, 80, 26) };
				dlg.Controls.AddRange(new Control[] { label, num, ok, cancel });
				dlg.AcceptButton = ok; dlg.CancelButton = cancel;
				// The number is selected on show so typing replaces it.
				dlg.Shown += (s, e) => { num.Focus(); num.Select(0, num.Text.Length); };

				// GaNaarPagina gets the chosen number as an int.
				if (dlg.ShowDialog(this) == DialogResult.OK) _canvas.GaNaarPagina((int)num.Value);
			}
		}

		/// <summary>Een korte wenk over wat er is teruggedraaid of opnieuw gedaan.</summary>
		private void MeldOngedaan(bool opnieuw)
		{
			try
			{
				// Example: "Tekst gewijzigd (regel 2)" becomes "Tekst gewijzigd"; an empty title
				// becomes the generic edit text.
				string titel = _doc.LaatsteOngedaanWat ?? "";
				// Alleen de naam van de bewerking, zonder de toelichting tussen haakjes.
				int ha = titel.IndexOf(" (");
				if (ha > 0) titel = titel.Substring(0, ha);
				if (String.IsNullOrEmpty(titel)) titel = TekstFlyout.Vertaal("ui2_undo_edit_generic", "tekstbewerking");

				string tekst = (opnieuw
					? string.Format(TekstFlyout.Vertaal("ui2_redo_edit_text", "{0} op pagina {1} is opnieuw gedaan."), titel, _doc.LaatsteOngedaanPagina)
					: string.Format(TekstFlyout.Vertaal("ui2_undo_edit_text", "{0} op pagina {1} is teruggedraaid. Was dit niet de bedoeling, bewerk het dan opnieuw."), titel, _doc.LaatsteOngedaanPagina));

				// The hint appears under the top bar, at least 80 pixels from the left.
				Wenk.Toon(this, Math.Max(80, _top.Left + 80), _top.Bottom,
					opnieuw ? TekstFlyout.Vertaal("ui2_redo_edit_title", "Opnieuw gedaan") : TekstFlyout.Vertaal("ui2_undo_edit_title", "Ongedaan gemaakt"), tekst, 7000);
			}
			catch { }
		}

		/// <summary>Naam van de gekozen set op de briefpapierknop, en of het briefpapier aan staat.</summary>
		private void WerkBriefpapierBij()
		{
			try
			{
				// The top bar gets the chosen set name, whether letterhead is on and the number of
				// sets; the letterhead panel learns whether it is applied.
				string gekozen = LetterheadStore.GetLastSet();
				// Zonder document staat het briefpapier nooit aan.
				bool bekeken = _doc.IsOpen && Settings.Get("Letterhead", "ApplyOnSave", "0") == "1";
				var sets = LetterheadStore.GetKiesbareSetNames();
				_top.ZetBriefpapier(string.IsNullOrEmpty(gekozen) ? "" : gekozen, bekeken, sets != null ? sets.Count : 0);
				if (_lhFlyout != null && !_lhFlyout.IsDisposed) _lhFlyout.ZetToegepast(_doc.BriefpapierToegepast);
			}
			catch { }
		}

		/// <summary>Een wenk bij het briefpapier-knopje, voor wie het programma nog niet kent.</summary>
		private void MisschienBriefpapierWijzen()
		{
		}

		/// <summary>De wenk wegnemen.</summary>
		private void SluitWenk()
		{
			// Also turns off the highlight on the letterhead button.
			if (_wenk == null) return;
			_wenk.Verdwijn();
			_wenk = null;
			_top.WijsBriefpapierAan(false);
		}

		private void WenkOpgevolgd()
		{
			// Counted only when a hint was actually showing.
			if (_wenk == null) return;
			SluitWenk();
			Tel(() => Telemetry.LhHintClicked());
		}

		/// <summary>Melding voor een knop die nog niet is aangesloten.</summary>
		private void ToonNogTeBouwen(string wat)
		{
			MessageBox.Show(this, wat + " is in deze bouwfase nog niet aangesloten.",
				"PDFixer", MessageBoxButtons.OK, MessageBoxIcon.Information);
		}

		private void WerkRecentBij()
		{
			// Only existing recent files are shown; the count goes to the top bar and the list to
			// the start view.
			List<string> paden = RecentFiles.GetExisting();
			_top.ZetRecent(paden.Count);
			if (_start != null) _start.SetRecentFiles(paden);
		}

		private void WerkTitelBij()
		{
			// Top bar, rail and start view follow whether a document is open.
			_top.ZetBestand(_doc.IsOpen ? Path.GetFileName(_doc.BestandsPad) : "");
			_top.DocumentOpen(_doc.IsOpen);
			_rail.DocumentOpen(_doc.IsOpen);
			// Het beginscherm hoort bij een venster zonder document.
			if (_start != null && _start.Visible != !_doc.IsOpen)
			{
				// Terug naar het beginscherm: de lijst met recente bestanden kan intussen veranderd zijn.
				if (!_doc.IsOpen) WerkRecentBij();
				// The start view is visible only without a document; it is brought to the front
				// again when it returns.
				_start.Visible = !_doc.IsOpen;
				if (_start.Visible) _start.BringToFront();
			}
			_strip.Visible = _doc.IsOpen;
			// Example: a modified "offerte.pdf" gives "offerte.pdf *" followed by the app name;
			// without a document only the app name remains.
			Text = _doc.IsOpen ? Path.GetFileName(_doc.BestandsPad) + (_doc.Gewijzigd ? " *" : "") + " — " + AppNaam : AppNaam;
			WerkTabsBij();
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			// Also runs while the constructor sets the size; with no open panels PlaatsStapel
			// returns before touching parts that are not yet assigned.
			PlaatsStapel();
			if (_setsBeheer != null && _setsBeheer.Visible) PlaatsSetsBeheer();
		}

		// Esc, de Ctrl-sneltoetsen en de pagina-toetsen.
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Zolang een invulveld toetsen vraagt, gaan Tab, Spatie, Enter en Esc eerst naar dat veld.
			if (_canvas != null && _canvas.VeldToetsenActief)
			{
				// These keys go to the active form field first and reach the shortcuts below only
				// when the field does not use them.
				switch (keyData)
				{
					case Keys.Tab:
					case Keys.Shift | Keys.Tab:
					case Keys.Space:
					case Keys.Return:
					case Keys.Escape:
						if (_canvas.VeldToets(keyData)) return true;
						break;
				}
			}
			// Esc doet eerst wat er open staat in het canvas zelf, en pas daarna het venster.
			if (keyData == Keys.Escape && _canvas != null && _canvas.BewerkVakActief) return base.ProcessCmdKey(ref msg, keyData);
			if (keyData == Keys.Escape && _canvas != null && _canvas.TekstvakModusActief) { _canvas.TekstvakStop(); return true; }
			if (keyData == Keys.Escape && _canvas != null && _canvas.SelectieModusActief) { _canvas.SelectieModusStop(); return true; }
			if (keyData == Keys.Escape && _canvas != null && _canvas.BlokkenZichtbaar) { _canvas.VerbergBlokken(); return true; }
			if (keyData == Keys.Escape && _canvas != null && _canvas.ObjectWacht) { _canvas.VergeetWachtendObject(); return true; }
			if (keyData == Keys.Escape && _canvas != null && _canvas.VerplaatsActief) { _canvas.VerplaatsStop(); return true; }
			if (keyData == Keys.Escape && _setsBeheer != null && _setsBeheer.Visible)
			{
				_setsBeheer.Visible = false;
				// Hiding the set manager with Esc restores state like its own close.
				_doc.HerstelStand();
				WerkBriefpapierBij();
				return true;
			}
			if (keyData == Keys.Escape && Bovenste != null)
			{
				Sluit(Bovenste);
				return true;
			}
			if (keyData == (Keys.S | Keys.Control)) { Opslaan(); return true; }

			// Wisselen tussen tabbladen: Ctrl+Tab / Ctrl+PageDown vooruit, Ctrl+Shift+Tab / Ctrl+PageUp terug.
			if (keyData == (Keys.Tab | Keys.Control) || keyData == (Keys.PageDown | Keys.Control)) { VolgendTabblad(+1); return true; }
			if (keyData == (Keys.Tab | Keys.Control | Keys.Shift) || keyData == (Keys.PageUp | Keys.Control)) { VolgendTabblad(-1); return true; }
			// Ctrl+W and Ctrl+F4 close the active tab; without a tab nothing happens, but the key
			// is still taken.
			if (keyData == (Keys.W | Keys.Control) || keyData == (Keys.F4 | Keys.Control)) { if (_actief != null) SluitTabblad(_actief); return true; }
			if (keyData == (Keys.T | Keys.Shift | Keys.Control)) { HeropenGesloten(); return true; }
			if (keyData == (Keys.T | Keys.Control)) { OpenDialoog(); return true; }
			if ((keyData & Keys.Modifiers) == Keys.Alt)
			{
				// Example: Alt+3 gives 3 and selects the third tab; Alt+9 selects the last one.
				int nr = (int)(keyData & Keys.KeyCode);
				// Alt+1..Alt+9 kiest een tabblad; Alt+9 het laatste.
				if (nr >= (int)Keys.D1 && nr <= (int)Keys.D9) { NaarTabblad(nr - (int)Keys.D0); return true; }
			}

			// Kopiëren en plakken van objecten, behalve terwijl in een tekstvak wordt bewerkt.
			if (keyData == (Keys.C | Keys.Control) && _canvas != null && !_canvas.BewerkVakActief && _canvas.KopieerSelectie()) return true;
			if (keyData == (Keys.V | Keys.Control) && _canvas != null && !_canvas.BewerkVakActief && _canvas.PlakKopie()) return true;

			// Delete en Backspace verwijderen het geselecteerde object, tenzij er in een veld wordt getypt.
			if (keyData == Keys.Delete || keyData == Keys.Back)
			{
				// Delete and Backspace remove the selected object only when nobody is typing.
				if (_canvas != null && _canvas.HeeftSelectie && !TypteIemand())
				{
					_canvas.VerwijderSelectie();
					return true;
				}
			}

			if (keyData == (Keys.A | Keys.Control) && _canvas != null && _doc.IsOpen && !TypteIemand() && _canvas.SelecteerAlles()) return true;
			if (keyData == (Keys.F | Keys.Control)) { _canvas.ToonZoeken(); return true; }
			if (keyData == (Keys.O | Keys.Control)) { OpenDialoog(); return true; }
			if (keyData == (Keys.P | Keys.Control)) { Afdrukken(); return true; }
			if (keyData == (Keys.Z | Keys.Control))
			{
				// While typing, undo and redo go to the text control.
				if (TypteIemand()) return base.ProcessCmdKey(ref msg, keyData);
				StapTerug(false);
				return true;
			}
			if (keyData == (Keys.Y | Keys.Control) || keyData == (Keys.Z | Keys.Shift | Keys.Control))
			{
				if (TypteIemand()) return base.ProcessCmdKey(ref msg, keyData);
				StapTerug(true);
				return true;
			}

			// Zoom: + en - per 10 procent, 0 naar passend. Niet als er in een tekstvak wordt getypt.
			if (_doc.IsOpen && !TypteIemand())
			{
				// Modifiers are stripped, so plus, minus and 0 zoom both on their own and with
				// Ctrl.
				var toets = keyData & Keys.KeyCode;
				if (toets == Keys.Add || toets == Keys.Oemplus) { _canvas.ZoomAanpassen(10); return true; }
				if (toets == Keys.Subtract || toets == Keys.OemMinus) { _canvas.ZoomAanpassen(-10); return true; }
				if (toets == Keys.D0 || toets == Keys.NumPad0) { _canvas.ZoomPassend(); return true; }
				// Ctrl+1: ware grootte, Ctrl+2: passende breedte.
				if ((keyData & Keys.Control) == Keys.Control)
				{
					// Ctrl+1 is actual size and Ctrl+2 fits the width.
					toets = keyData & Keys.KeyCode;
					if (toets == Keys.D1 || toets == Keys.NumPad1) { _canvas.ZoomWareGrootte(); return true; }
					if (toets == Keys.D2 || toets == Keys.NumPad2) { _canvas.ZoomPassendeBreedte(); return true; }
				}

				// Springen naar paginanummer (Ctrl+G of Ctrl+Shift+N).
				if (keyData == (Keys.G | Keys.Control) || keyData == (Keys.N | Keys.Shift | Keys.Control)) { NaarPaginaVragen(); return true; }
			}

			// Pagina-navigatie. Bij een geselecteerd object zijn de pijltjes voor dat object.
			if (_doc.IsOpen && !TypteIemand())
			{
				// With an object selected, the arrow keys are passed on so the object can be
				// moved.
				bool veldien = _canvas.Overlay != null && _canvas.Overlay.SelectedObject != null;
				switch (keyData)
				{
					case Keys.Space:
					// Space and Page Down scroll forward; Page Up and Shift+Space scroll back.
					case Keys.Next: _canvas.ToetsSchuif(true, true); return true;
					case Keys.Prior:
					case Keys.Space | Keys.Shift: _canvas.ToetsSchuif(false, true); return true;
					case Keys.Home: _canvas.GaNaarPagina(1); return true;
					case Keys.End: _canvas.GaNaarPagina(_doc.WeergaveAantal); return true;
					case Keys.Right: if (!veldien) { _canvas.GaNaarPagina(_doc.HuidigeWeergavePagina + 1); return true; }
						break;
					case Keys.Left: if (!veldien) { _canvas.GaNaarPagina(_doc.HuidigeWeergavePagina - 1); return true; }
						break;
					case Keys.Down: if (!veldien) { _canvas.ToetsSchuif(true); return true; }
						break;
					case Keys.Up: if (!veldien) { _canvas.ToetsSchuif(false); return true; }
						break;
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Of er nu in een tekstvak, keuzelijst of getalveld wordt getypt; dan horen
		/// de toetsen daar en niet bij het document.
		/// </summary>
		private bool TypteIemand()
		{
			// Het tekstvak dat in het document zelf bewerkt wordt, telt ook mee.
			if (_canvas != null && _canvas.EbActief) return true;
			// Follows ActiveControl through nested containers for at most 6 levels, stopping when
			// a container has no active child or points at itself.
			Control actief = ActiveControl;
			for (int i = 0; actief != null && i < 6; i++)
			{
				if (actief is TextBoxBase || actief is ComboBox || actief is NumericUpDown) return true;
				var cc = actief as ContainerControl;
				if (cc == null || cc.ActiveControl == null || cc.ActiveControl == actief) break;
				actief = cc.ActiveControl;
			}
			return false;
		}

		protected override void OnMouseDown(MouseEventArgs e)
		{
			// Een klik naast de panelen sluit ze.
			SluitBijKlikBuiten(PointToScreen(e.Location));
			base.OnMouseDown(e);
		}

		/// <summary>Een klik buiten alle openstaande panelen sluit ze.</summary>
		private void SluitBijKlikBuiten(Point schermPunt)
		{
			if (_open.Count == 0) return;
			// All panels close together, not just the top one.
			if (!OverEenPaneel(schermPunt)) SluitFlyout();
		}

		/// <summary>Sluit de panelen bij een klik buiten ze; geeft true als er iets is gesloten.</summary>
		public bool KlikBuitenFlyout(Point schermPunt)
		{
			// Same logic as SluitBijKlikBuiten, but tells the caller whether anything was closed.
			if (_open.Count == 0) return false;
			if (OverEenPaneel(schermPunt)) return false;
			SluitFlyout();
			return true;
		}

		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			// Skipped when WisselWeergave already uploaded before the restart.
			if (!_telemetrieVerstuurd)
			{
				_telemetrieVerstuurd = true;
				try { Telemetry.UploadOnExit(); } catch (Exception) { }
			}
			// The shared controller is disposed once the window has closed.
			_doc.Dispose();
			base.OnFormClosed(e);
		}

		// ------------------------------------------------------------------
		// Tabbladen.
		//
		// Eén document staat in beeld; de andere tabbladen bewaren hun toestand
		// tot ze weer gekozen worden.

		/// <summary>Het aantal open tabbladen.</summary>
		internal int TabAantal { get { return _tabs.Count; } }

		private string PadVan(Tabblad t)
		{
			if (t == null) return "";
			// The active tab's saved state is stale until ZetActiefWeg, so its path comes from the
			// live controller.
			if (t == _actief) return _doc.BestandsPad ?? "";
			return t.Toestand != null ? t.Toestand.Pad : "";
		}

		private bool GewijzigdVan(Tabblad t)
		{
			if (t == null) return false;
			// An active tab counts as changed only when a document is open and modified.
			if (t == _actief) return _doc.IsOpen && _doc.Gewijzigd;
			return t.Toestand != null && t.Toestand.Gewijzigd;
		}

		private static bool ZelfdeBestand(string a, string b)
		{
			// Empty paths never match; "a.pdf" and ".\A.PDF" match once made full, and invalid
			// paths give false.
			if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
			try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
			catch { return false; }
		}

		private Tabblad TabVoor(string pad)
		{
			// Finds the tab holding this file, whether active or in the background.
			foreach (Tabblad t in _tabs) if (ZelfdeBestand(PadVan(t), pad)) return t;
			return null;
		}

		/// <summary>Wat er nu op het scherm staat, bewaren in het actieve tabblad.</summary>
		private void ZetActiefWeg()
		{
			if (_actief == null) return;
			// Stores the live state and view so a later Activeer can restore them, then hands the
			// stored state to LaatCachesLos.
			_actief.Toestand = _doc.BewaarToestand();
			_actief.Weergave = _canvas.BewaarWeergave();
			DocumentController.LaatCachesLos(_actief.Toestand);
		}

		/// <summary>Een tabblad in beeld brengen; null is het beginscherm.</summary>
		internal void Activeer(Tabblad t)
		{
			// The same tab, or a tab that is not in the list, changes nothing; null means the
			// start screen.
			if (t == _actief) return;
			if (t != null && !_tabs.Contains(t)) return;
			// A pending edit is finished so it is part of the stored state.
			_canvas.RondOpenBewerkingAf();
			ZetActiefWeg();
			_actief = t;
			NaWissel(t != null ? t.Toestand : DocumentController.LegeToestand(),
				t != null ? t.Weergave : null);
		}

		private void NaWissel(DocumentController.Toestand toestand, CanvasHost.Weergave weergave)
		{
			// Document-bound panels and the hint close before the new state is loaded.
			SluitDocumentPanelen();
			SluitWenk();
			_doc.ZetToestand(toestand);
			if (_doc.IsOpen) _canvas.ZetWeergave(weergave);
			_strip.Vernieuw();
			WerkBriefpapierBij();
			// A switched-in document gets its signature status checked again; the start screen
			// hides the bar.
			if (_doc.IsOpen) VernieuwStatusBalk(_doc.BestandsPad);
			else _infoBalk.Verberg();
			WerkTabsBij();
		}

		/// <summary>
		/// Een bestand openen in een nieuw tabblad, of naar het tabblad gaan als het
		/// al open is. Mislukt het openen, dan blijft het vorige tabblad in beeld.
		/// </summary>
		private bool OpenInTabblad(string pad, string wachtwoord)
		{
			Tabblad al = TabVoor(pad);
			// An already open file just activates its tab.
			if (al != null) { Activeer(al); return true; }

			_canvas.RondOpenBewerkingAf();
			Tabblad vorig = _actief;
			ZetActiefWeg();
			// Read after ZetActiefWeg, so it holds the state that was just stored.
			var stand = vorig != null ? vorig.Toestand : DocumentController.LegeToestand();
			_doc.ZetToestand(DocumentController.LegeToestand(), false);

			var nieuw = new Tabblad();
			// The new tab is made active before loading, but joins _tabs only after a successful
			// load.
			_actief = nieuw;
			if (!LaadInActief(pad, wachtwoord))
			{
				// On failure the previous tab and its state come back.
				_actief = vorig;
				_doc.ZetToestand(stand, false);
				return false;
			}
			_tabs.Add(nieuw);
			WerkTabsBij();
			return true;
		}

		/// <summary>
		/// Een tabblad sluiten, na de vraag om niet-opgeslagen wijzigingen te bewaren.
		/// Geeft false als de gebruiker annuleert.
		/// </summary>
		internal bool SluitTabblad(Tabblad t)
		{
			// An unknown tab counts as closed; the active one finishes its pending edit first.
			if (t == null || !_tabs.Contains(t)) return true;
			if (t == _actief) _canvas.RondOpenBewerkingAf();

			if (GewijzigdVan(t))
			{
				// Het tabblad eerst in beeld brengen, zodat je ziet waar de vraag over gaat.
				Activeer(t);
				// Cancelling the save question keeps the tab open and returns false.
				if (!VraagBewaren(Lang.Get("unsaved_tab"),
					"Wil je de wijzigingen in \"{0}\" opslaan voordat je het sluit?\n\nJa = opslaan en sluiten, Nee = sluiten zonder opslaan."))
					return false;
			}

			int plek = _tabs.IndexOf(t);
			// Wat verdwijnt, komt terug met Ctrl+Shift+T - dezelfde pagina, dezelfde schaal.
			var weg = new Gesloten { Pad = PadVan(t) };
			// The active tab's page and view come from the live controller, a background tab's
			// from its saved state.
			if (t == _actief)
			{
				weg.Pagina = _doc.HuidigePagina;
				weg.Weergave = _canvas.BewaarWeergave();
				_doc.Sluit();
			}
			else
			{
				weg.Pagina = t.Toestand != null ? t.Toestand.Pagina : 1;
				weg.Weergave = t.Weergave;
				_doc.SluitAchtergrond(t.Toestand);
			}
			_tabs.Remove(t);

			// Example files are not kept for reopening; an earlier entry for the same file is
			// removed first so each file appears once, newest at the end.
			if (!string.IsNullOrEmpty(weg.Pad) && !ExamplePdf.IsExamplePath(weg.Pad))
			{
				_gesloten.RemoveAll(g => ZelfdeBestand(g.Pad, weg.Pad));
				_gesloten.Add(weg);
				if (_gesloten.Count > MaxGesloten) _gesloten.RemoveAt(0);
			}

			if (t == _actief)
			{
				// Example: closing the middle tab of A, B, C activates C, which moves to that
				// index; closing the last tab activates the new last one, and with no tabs left
				// the start screen shows.
				var volgend = _tabs.Count == 0 ? null : _tabs[Math.Min(plek, _tabs.Count - 1)];
				_actief = volgend;
				NaWissel(volgend != null ? volgend.Toestand : DocumentController.LegeToestand(),
					volgend != null ? volgend.Weergave : null);
			}
			else
				WerkTabsBij();
			return true;
		}

		/// <summary>Vragen of het actieve document opgeslagen moet worden. Geeft false bij annuleren of mislukt opslaan.</summary>
		private bool VraagBewaren(string sjabloon, string standaard)
		{
			// An empty translated template falls back to the given text.
			if (string.IsNullOrEmpty(sjabloon)) sjabloon = standaard;
			string titel = Lang.Get("unsaved_title");
			if (string.IsNullOrEmpty(titel)) titel = "Niet-opgeslagen wijzigingen";
			var antwoord = MessageBox.Show(this,
				string.Format(sjabloon.Replace("\\n", "\n"), Path.GetFileName(_doc.BestandsPad)),
				titel, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);
			if (antwoord == DialogResult.Cancel) return false;
			// Cancel gives false, No gives true without saving, and Yes returns the save result.
			return antwoord != DialogResult.Yes || Opslaan(false);
		}

		/// <summary>Of het venster dicht mag; vraagt eerst om gewijzigde documenten op te slaan.</summary>
		private bool MagVensterSluiten()
		{
			// Een openstaande bewerking eerst afronden, zodat die meetelt als wijziging.
			_canvas.RondOpenBewerkingAf();
			var gewijzigd = new List<Tabblad>();
			if (_actief != null && GewijzigdVan(_actief)) gewijzigd.Add(_actief);
			// The active tab comes first, then the other modified tabs in tab order.
			gewijzigd.AddRange(_tabs.Where(t => t != _actief && GewijzigdVan(t)));

			if (gewijzigd.Count == 0) return true;

			if (gewijzigd.Count == 1)
			{
				// One modified tab gets a simple yes, no or cancel question.
				Activeer(gewijzigd[0]);
				return VraagBewaren(Lang.Get("unsaved_close"),
					"Wil je de wijzigingen in \"{0}\" opslaan voordat PDFixer afsluit?\n\nJa = opslaan en afsluiten, Nee = afsluiten zonder opslaan.");
			}

			List<Tabblad> kies;
			using (var dlg = new OpslaanVraag(gewijzigd.Select(t => PadVan(t)).ToList()))
			{
				if (dlg.ShowDialog(this) != DialogResult.OK) return false;
				// The dialog lists paths in the same order as gewijzigd, so its indexes map
				// straight back to tabs.
				kies = dlg.Gekozen.Select(i => gewijzigd[i]).ToList();
			}
			foreach (Tabblad t in kies)
			{
				Activeer(t);
				// Each chosen tab is activated and saved in turn; a failed save stops the close.
				if (!Opslaan(false)) return false;
			}
			return true;
		}

		/// <summary>Of er in een van de tabbladen niet-opgeslagen werk staat.</summary>
		private bool ErIsWerk()
		{
			if (_actief != null && _doc.IsOpen && _doc.Gewijzigd) return true;
			// Matches the check in MagVensterSluiten, but only answers yes or no.
			return _tabs.Any(t => t != _actief && GewijzigdVan(t));
		}

		private void VolgendTabblad(int richting)
		{
			// The start screen is slot 0 before the tabs.
			var volgorde = new List<Tabblad> { null };
			volgorde.AddRange(_tabs);
			int p = volgorde.IndexOf(_actief);
			// The double modulo keeps the index positive. Example: tabs A and B with the start
			// screen active and direction -1 give ((0-1)%3+3)%3 = 2, which is B.
			Activeer(volgorde[((p + richting) % volgorde.Count + volgorde.Count) % volgorde.Count]);
		}

		private void NaarTabblad(int nummer)
		{
			if (_tabs.Count == 0) return;
			// Example: with 2 tabs Alt+5 shows the start screen, while 9 or more always selects
			// the last tab.
			Activeer(nummer >= 9 ? _tabs[_tabs.Count - 1]
				: nummer <= _tabs.Count ? _tabs[nummer - 1] : null);
		}

		private void SluitAndere(Tabblad houden)
		{
			// Works on a copy and stops at the first tab where the user cancels.
			foreach (Tabblad t in _tabs.ToArray())
				if (t != houden && !SluitTabblad(t)) return;
		}

		private void SluitRechts(Tabblad vanaf)
		{
			int p = _tabs.IndexOf(vanaf);
			if (p < 0) return;
			// Closes every tab to the right of the given one, stopping when the user cancels.
			foreach (Tabblad t in _tabs.Skip(p + 1).ToArray())
				if (!SluitTabblad(t)) return;
		}

		private void HeropenGesloten()
		{
			// Bestanden die intussen verdwenen zijn, slaan we over.
			while (_gesloten.Count > 0)
			{
				// The newest entry is taken and removed before checking, so a missing file is
				// discarded and the next one is tried.
				Gesloten g = _gesloten[_gesloten.Count - 1];
				_gesloten.RemoveAt(_gesloten.Count - 1);
				if (!File.Exists(g.Pad)) continue;
				// A failed open stops the search; that entry has already been removed.
				if (!OpenInTabblad(g.Pad, null)) return;
				// The page is restored only beyond page 1, then the view.
				if (g.Pagina > 1) _doc.KiesPagina(g.Pagina);
				if (g.Weergave != null) _canvas.ZetWeergave(g.Weergave);
				return;
			}
		}

		private void VerplaatsTabblad(int van, int naar)
		{
			// Out-of-range indexes or no change are ignored.
			if (van < 0 || van >= _tabs.Count || naar < 0 || naar >= _tabs.Count || van == naar) return;
			Tabblad t = _tabs[van];
			_tabs.RemoveAt(van); _tabs.Insert(naar, t);
			WerkTabsBij();
		}

		/// <summary>Het bestand van een tabblad geselecteerd tonen in de Verkenner.</summary>
		private void ToonInVerkenner(Tabblad t)
		{
			string pad = PadVan(t);
			// Missing files are skipped silently.
			if (string.IsNullOrEmpty(pad) || !File.Exists(pad)) return;
			try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pad + "\""); }
			catch (Exception ex) { Ui2Log.Fout("tonen in verkenner", ex); }
		}

		/// <summary>Het volledige pad van een tabblad naar het klembord.</summary>
		private void KopieerPad(Tabblad t)
		{
			string pad = PadVan(t);
			if (string.IsNullOrEmpty(pad)) return;
			// Clipboard failures are only logged.
			try { Clipboard.SetText(pad); } catch (Exception ex) { Ui2Log.Fout("pad kopiëren", ex); }
		}

		/// <summary>De koppen in de tabbalk bijwerken; dubbele bestandsnamen krijgen hun map erbij.</summary>
		private void WerkTabsBij()
		{
			if (_tabBalk == null) return;
			// Paths are read through PadVan so the active tab shows its live path.
			List<string> paden = _tabs.Select(t => PadVan(t)).ToList();
			var koppen = new List<TabBalk.Kop>();
			for (int i = 0; i < _tabs.Count; i++)
			{
				string pad = paden[i];
				string naam = Path.GetFileName(pad);
				// Example: "a\offerte.pdf" and "b\offerte.pdf" become "offerte.pdf — a" and
				// "offerte.pdf — b".
				if (paden.Count(p => string.Equals(Path.GetFileName(p), naam, StringComparison.OrdinalIgnoreCase)) > 1)
				{
					try { naam = naam + " — " + Path.GetFileName(Path.GetDirectoryName(pad)); }
					catch { }
				}
				// Example files show their name instead of their temporary path.
				koppen.Add(new TabBalk.Kop { Naam = naam, Pad = ExamplePdf.IsExamplePath(pad) ? naam : pad, Gewijzigd = GewijzigdVan(_tabs[i]) });
			}
			// Index -1 marks the start screen as active.
			_tabBalk.Zet(koppen, _actief == null ? -1 : _tabs.IndexOf(_actief));
		}

		// -------------------------------------------------------------------
		// De tabs in de titelbalk. Het venster tekent dan zijn eigen titelbalk:
		// Windows houdt de randen, de tabbalk neemt de plek van de titel in.

		private bool? _eigenKader;

		/// <summary>Of we zelf de titelbalk tekenen (instelling UI/TabsInTitelbalk).</summary>
		private bool EigenKader
		{
			get
			{
				// Worked out on first use and cached, so changing the setting takes effect only on
				// the next start.
				if (_eigenKader == null)
				{
					// the own title bar lives on Windows' non-client messages (user32); elsewhere the window manager draws the frame
					try { _eigenKader = Environment.OSVersion.Platform == PlatformID.Win32NT && Settings.Get("UI", "TabsInTitelbalk", "1") != "0"; }
					catch { _eigenKader = true; }
				}
				return _eigenKader.Value;
			}
		}

		/// <summary>
		/// Field layouts that match the user32 RECT and TRACKMOUSEEVENT structures.
		/// </summary>
		private struct RECT { public int Left, Top, Right, Bottom; }
		private struct TRACKMOUSEEVENT { public int cbSize; public uint dwFlags; public IntPtr hwndTrack; public uint dwHoverTime; }

		[DllImport("user32.dll")]
		private static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);

		[DllImport("user32.dll")]
		private static extern int GetSystemMetrics(int index);

		[DllImport("user32.dll")]
		private static extern bool SetWindowPos(IntPtr hWnd, IntPtr after, int x, int y, int cx, int cy, uint flags);

		/// <summary>
		/// Exists only on newer Windows versions; RandDikte catches the missing entry point and
		/// falls back to GetSystemMetrics.
		/// </summary>
		[DllImport("user32.dll", EntryPoint = "GetSystemMetricsForDpi")]
		private static extern int GetSystemMetricsForDpi(int index, uint dpi);

		private const int WM_NCCALCSIZE = 0x0083;
		private const int WM_NCHITTEST = 0x0084;
		private const int WM_NCMOUSEMOVE = 0x00A0;
		private const int WM_NCLBUTTONDOWN = 0x00A1;
		private const int WM_NCLBUTTONUP = 0x00A2;
		private const int WM_NCLBUTTONDBLCLK = 0x00A3;
		private const int WM_NCMOUSELEAVE = 0x02A2;
		private const int WM_ACTIVATE = 0x0006;

		/// <summary>
		/// Standard Windows hit-test codes returned from WM_NCHITTEST.
		/// </summary>
		private const int HTCLIENT = 1, HTCAPTION = 2, HTMAXBUTTON = 9, HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;
		private const int SM_CYFRAME = 33, SM_CXPADDEDBORDER = 92;
		/// <summary>
		/// Whether non-client leave tracking is active, so TrackMouseEvent is requested only once
		/// until the leave message arrives.
		/// </summary>
		private bool _ncSpoor;

		/// <summary>De dikte van de vensterrand bij de huidige DPI.</summary>
		private int RandDikte()
		{
			// Frame thickness plus padded border at the window's DPI.
			try { return GetSystemMetricsForDpi(SM_CYFRAME, (uint)ObneVio.Beeld.Dpi(this)) + GetSystemMetricsForDpi(SM_CXPADDEDBORDER, (uint)ObneVio.Beeld.Dpi(this)); }
			catch (EntryPointNotFoundException) { return GetSystemMetrics(SM_CYFRAME) + GetSystemMetrics(SM_CXPADDEDBORDER); }
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Only needed when drawing the own title bar.
			if (!EigenKader) return;
			// Windows het kader laten herberekenen, zodat WM_NCCALCSIZE meteen geldt.
			SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0004 | 0x0010 | 0x0020);
		}

		/// <summary>
		/// With the own frame turned off every message takes the normal path.
		/// </summary>
		protected override void WndProc(ref Message m)
		{
			if (!EigenKader)
			{
				base.WndProc(ref m);
				return;
			}

			switch (m.Msg)
			{
				// The first rectangle in lParam is the proposed window; its top is read before the
				// default handling and put back afterwards, which removes the caption while
				// keeping side and bottom borders.
				case WM_NCCALCSIZE:
					// De titelbalk van Windows weghalen; alleen bij gemaximaliseerd een randdikte bovenaan houden.
					if (m.WParam != IntPtr.Zero)
					{
						var kader = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
						base.WndProc(ref m);
						var inhoud = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
						// A maximized window reaches past the screen edge by its frame, so the top
						// keeps one border thickness.
						inhoud.Top = kader.Top + (WindowState == FormWindowState.Maximized ? RandDikte() : 0);
						Marshal.StructureToPtr(inhoud, m.LParam, false);
						m.Result = IntPtr.Zero;
						return;
					}
					break;

				case WM_NCHITTEST:
					// Only client hits over the tab bar are reconsidered; everything else keeps
					// the default answer.
					base.WndProc(ref m);
					if ((int)m.Result != HTCLIENT || _tabBalk == null) return;
					// x and y are the low and high words of lParam as signed shorts, so monitors
					// left of or above the main one give negative values.
					var schermPunt = new Point((short)((long)m.LParam & 0xFFFF), unchecked((short)((long)m.LParam >> 16 & 0xFFFF)));
					Point punt = PointToClient(schermPunt);
					if (!_tabBalk.Bounds.Contains(punt)) return;
					Point lokaal = new Point(punt.X - _tabBalk.Left, punt.Y - _tabBalk.Top);

					// De bovenrand blijft een rand om het venster mee te vergroten.
					if (WindowState != FormWindowState.Maximized && punt.Y < RandDikte())
					{
						if (!_tabBalk.MaxKnop.Contains(lokaal))
						{
							int hoek = RandDikte() * 2;
							m.Result = (IntPtr)(punt.X < hoek ? HTTOPLEFT : punt.X >= ClientSize.Width - hoek ? HTTOPRIGHT : HTTOP);
							return;
						}
					}

					// Areas the tab bar reports as title bar drag the window; the maximize button
					// answers as HTMAXBUTTON so snap layouts work.
					if (_tabBalk.MaxKnop.Contains(lokaal)) { m.Result = (IntPtr)HTMAXBUTTON; return; }
					if (_tabBalk.IsTitelbalk(lokaal)) m.Result = (IntPtr)HTCAPTION;
					return;

				case WM_NCMOUSEMOVE:
					if (_tabBalk != null)
					{
						// wParam holds the hit-test code under the pointer.
						bool maxIn = (int)m.WParam == HTMAXBUTTON;
						if (maxIn != _tabBalk.MaxHover) { _tabBalk.MaxHover = maxIn; _tabBalk.Invalidate(); }
						if (!_ncSpoor)
						{
							// TME_NONCLIENT with TME_LEAVE asks Windows for WM_NCMOUSELEAVE.
							var spoor = new TRACKMOUSEEVENT { cbSize = Marshal.SizeOf(typeof(TRACKMOUSEEVENT)), dwFlags = 0x00000010 | 0x00000002, hwndTrack = Handle };
							_ncSpoor = TrackMouseEvent(ref spoor);
						}
					}
					break;

				case WM_NCMOUSELEAVE:
					// Leaving resets tracking and clears the button's hover and pressed looks.
					_ncSpoor = false;
					if (_tabBalk != null && (_tabBalk.MaxHover || _tabBalk.MaxIn))
					{
						_tabBalk.MaxHover = false; _tabBalk.MaxIn = false; _tabBalk.Invalidate();
					}
					break;

				case WM_NCLBUTTONDOWN:
				case WM_NCLBUTTONDBLCLK:
					// De maximaliseerknop zelf afhandelen; anders tekent Windows zijn eigen knop eroverheen.
					if ((int)m.WParam == HTMAXBUTTON && _tabBalk != null)
					{
						_tabBalk.MaxIn = true; _tabBalk.Invalidate();
						m.Result = IntPtr.Zero;
						return;
					}
					break;

				case WM_NCLBUTTONUP:
					if ((int)m.WParam == HTMAXBUTTON && _tabBalk != null)
					{
						// Toggles only when the press started on the button; releasing elsewhere
						// just clears the pressed look.
						bool ingedrukt = _tabBalk.MaxIn;
						_tabBalk.MaxIn = false; _tabBalk.Invalidate();
						if (ingedrukt) WisselMaximaal();
						m.Result = IntPtr.Zero;
						return;
					}
					if (_tabBalk != null && _tabBalk.MaxIn) { _tabBalk.MaxIn = false; _tabBalk.Invalidate(); }
					break;

				case WM_ACTIVATE:
					base.WndProc(ref m);
					// De tabbalk toont of het venster actief is.
					if (_tabBalk != null) { _tabBalk.VensterActief = ((int)m.WParam & 0xFFFF) != 0; _tabBalk.Invalidate(); }
					return;
			}

			base.WndProc(ref m);
		}

		private void WisselMaximaal()
		{
			WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
		}

		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			// Guarded because the size can change before the tab bar exists.
			if (_tabBalk == null) return;
			bool max = WindowState == FormWindowState.Maximized;
			if (_tabBalk.Gemaximaliseerd != max) { _tabBalk.Gemaximaliseerd = max; _tabBalk.Invalidate(); }
		}

		private void KoppelTabBalk()
		{
			// Tooltips are translated once here; HerlaadTeksten does not set them again.
			_tabBalk.TipNieuw = TekstFlyout.Vertaal("ui2_tab_new", "PDF openen (Ctrl+O)");
			_tabBalk.TipSluiten = TekstFlyout.Vertaal("ui2_tab_close", "Sluiten (Ctrl+W)");
			_tabBalk.TipLijst = TekstFlyout.Vertaal("ui2_tab_list", "Alle tabbladen");
			_tabBalk.TipMin = TekstFlyout.Vertaal("ui2_win_min", "Minimaliseren");
			_tabBalk.TipVenster = TekstFlyout.Vertaal("ui2_win_close", "Sluiten");
			_tabBalk.TipZoek = TekstFlyout.Vertaal("ui2_tab_search", "Zoek een tabblad");
			_tabBalk.Gewijzigd = TekstFlyout.Vertaal("ui2_tab_unsaved", "niet opgeslagen");
			// The minimize and close buttons appear only when the window draws its own title bar.
			_tabBalk.VensterKnoppenTonen = EigenKader;
			_tabBalk.AccessibleName = TekstFlyout.Vertaal("ui2_tab_list", "Alle tabbladen");

			// A negative index means the start screen.
			_tabBalk.TabGekozen += (s, i) => Activeer(i < 0 ? null : TabOp(i));
			_tabBalk.TabSluiten += (s, i) => SluitTabblad(TabOp(i));
			_tabBalk.NieuwGeklikt += (s, e) => OpenDialoog();
			_tabBalk.TabVerplaatst += (van, naar) => VerplaatsTabblad(van, naar);
			_tabBalk.MenuGevraagd += (s, i) => ToonTabMenu(TabOp(i));
			_tabBalk.MinimaliserenGeklikt += (s, e) => WindowState = FormWindowState.Minimized;
			_tabBalk.VensterSluitenGeklikt += (s, e) => Close();

			// Ook op de tabbalk kun je PDF-bestanden neerzetten.
			KoppelSleepDoel(_tabBalk);
		}

		/// <summary>
		/// Returns null for indexes outside the list.
		/// </summary>
		private Tabblad TabOp(int i) { return i < 0 || i >= _tabs.Count ? null : _tabs[i]; }

		/// <summary>Het menu bij een tabblad.</summary>
		private void ToonTabMenu(Tabblad t)
		{
			// Without a tab no menu appears.
			if (t == null) return;
			var m = new ContextMenuStrip
			{
				Items =
				{
					{ TekstFlyout.Vertaal("ui2_tab_close", "Sluiten (Ctrl+W)"), null, (s, e) => SluitTabblad(t) }
				}
			};
			// Closing others needs more than one tab, and closing to the right needs tabs right of
			// this one.
			m.Items.Add(TekstFlyout.Vertaal("ui2_tab_close_others", "Andere tabbladen sluiten"), null,
				(s, e) => SluitAndere(t)).Enabled = _tabs.Count > 1;
			m.Items.Add(TekstFlyout.Vertaal("ui2_tab_close_right", "Tabbladen rechts sluiten"), null,
				(s, e) => SluitRechts(t)).Enabled = _tabs.IndexOf(t) < _tabs.Count - 1;
			m.Items.Add(new ToolStripSeparator());
			// Path items are disabled for example files, whose temporary path would mean nothing
			// to the user.
			bool voorbeeld = ExamplePdf.IsExamplePath(PadVan(t));
			m.Items.Add(TekstFlyout.Vertaal("ui2_tab_copy_path", "Pad kopiëren"), null, (s, e) => KopieerPad(t)).Enabled = !voorbeeld;
			m.Items.Add(TekstFlyout.Vertaal("ui2_tab_folder", "Tonen in Verkenner"), null, (s, e) => ToonInVerkenner(t)).Enabled = !voorbeeld;
			m.Items.Add(new ToolStripSeparator());
			m.Items.Add(TekstFlyout.Vertaal("ui2_tab_reopen", "Gesloten tabblad heropenen (Ctrl+Shift+T)"), null,
				(s, e) => HeropenGesloten()).Enabled = _gesloten.Count > 0;
			m.Show(Cursor.Position);
		}

		/// <summary>De keuze wat er met bijlagen gebeurt bij opslaan als PDF/A. Null bij annuleren.</summary>
		private sealed class BijlageKeuzeDialoog : Form
		{
			/// <summary>
			/// Stays null when the dialog is closed another way, which the caller treats as cancel.
			/// </summary>
			private TalbeNia.PdfA.PdfABijlagen? _keus;

			public static TalbeNia.PdfA.PdfABijlagen? Vraag(IWin32Window eigenaar, List<string> namen)
			{
				using (var dlg = new BijlageKeuzeDialoog(namen))
				{
					dlg.ShowDialog(eigenaar);
					return dlg._keus;
				}
			}

			private BijlageKeuzeDialoog(List<string> namen)
			{
				Text = TekstFlyout.Vertaal("ui2_pdfa_att_title", "Document met bijlagen");
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MaximizeBox = MinimizeBox = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterParent;
				ClientSize = new Size(440, 214);

				// Example: six attachments show the first four names followed by " …".
				string lijst = string.Join(", ", namen.Count > 4 ? namen.GetRange(0, 4) : namen) + (namen.Count > 4 ? " …" : "");
				var uitleg = new Label();
				uitleg.Text = string.Format(TekstFlyout.Vertaal("ui2_pdfa_att_text", "Dit document bevat bijlagen: {0}.\n\nPDF/A-2 staat bijlagen niet toe, PDF/A-3 wel. Een bijlage kan de factuur zelf zijn, bijvoorbeeld als XML. Wat wilt u doen?"), lijst);
				uitleg.SetBounds(12, 10, 416, 100);

				var behouden = new Button();
				behouden.Text = TekstFlyout.Vertaal("ui2_pdfa_att_keep", "Bijlagen behouden (PDF/A-3, aanbevolen)");
				behouden.SetBounds(12, 114, 416, 28);
				behouden.Click += (s, e) => { _keus = TalbeNia.PdfA.PdfABijlagen.Behouden; Close(); };

				var verwijderen = new Button();
				verwijderen.Text = TekstFlyout.Vertaal("ui2_pdfa_att_remove", "Bijlagen verwijderen (PDF/A-2)");
				verwijderen.SetBounds(12, 146, 416, 28);
				verwijderen.Click += (s, e) => { _keus = TalbeNia.PdfA.PdfABijlagen.Verwijderen; Close(); };

				var annuleren = new Button();
				annuleren.Text = TekstFlyout.Vertaal("ui2_pdfa_att_cancel", "Annuleren");
				annuleren.SetBounds(12, 178, 416, 28);
				annuleren.Click += (s, e) => { _keus = null; Close(); };

				Controls.AddRange(new Control[] { uitleg, behouden, verwijderen, annuleren });
				// Enter keeps attachments and Esc cancels.
				AcceptButton = behouden;
				CancelButton = annuleren;
			}
		}

		// ------------------------------------------------------------------
		// De toestand van een tabblad en van een gesloten tabblad.

		internal sealed class Tabblad
		{
			/// <summary>
			/// Holds the saved state while the tab is in the background; for the active tab these
			/// fields are stale until ZetActiefWeg.
			/// </summary>
			internal DocumentController.Toestand Toestand;
			internal CanvasHost.Weergave Weergave;
		}

		private sealed class Gesloten
		{
			/// <summary>
			/// What Ctrl+Shift+T needs to bring a closed file back at the same page and view.
			/// </summary>
			internal string Pad;
			internal int Pagina;
			internal CanvasHost.Weergave Weergave;
		}

		/// <summary>
		/// Bij het afsluiten met meerdere gewijzigde documenten: welke moeten worden
		/// opgeslagen.
		/// </summary>
		private sealed class OpslaanVraag : Form
		{
			/// <summary>
			/// Checking on click makes one click toggle an item.
			/// </summary>
			private readonly CheckedListBox _lijst = new CheckedListBox { CheckOnClick = true, IntegralHeight = false };

			/// <summary>De indexen van de aangevinkte documenten; leeg bij "Niet opslaan".</summary>
			internal List<int> Gekozen = new List<int>();

			internal OpslaanVraag(List<string> paden)
			{
				Text = TekstFlyout.Vertaal("ui2_close_many_title", "Wijzigingen opslaan?");
				FormBorderStyle = FormBorderStyle.FixedDialog;
				MaximizeBox = MinimizeBox = false;
				ShowInTaskbar = false;
				StartPosition = FormStartPosition.CenterParent;
				AutoScaleMode = AutoScaleMode.Dpi;
				Font = Theme.Normaal;
				ClientSize = new Size(440, 260);

				var uitleg = new Label
				{
					Text = TekstFlyout.Vertaal("ui2_close_many_text", "Deze documenten hebben wijzigingen die nog niet zijn opgeslagen. Welke wil je opslaan?"),
					AutoSize = false, Location = new Point(14, 12), Size = new Size(412, 36)
				};
				_lijst.Location = new Point(14, 52);
				_lijst.Size = new Size(412, 150);
				// Every document starts checked, showing file name and folder.
				foreach (var pad in paden) _lijst.Items.Add(Path.GetFileName(pad) + "   (" + Path.GetDirectoryName(pad) + ")", true);
				var opslaan = new Button { Text = TekstFlyout.Vertaal("ui2_close_many_save", "Opslaan"), Size = new Size(100, 28), Location = new Point(110, 218) };
				var nee = new Button { Text = TekstFlyout.Vertaal("ui2_close_many_dont", "Niet opslaan"), Size = new Size(110, 28), Location = new Point(216, 218) };
				var weg = new Button { Text = TekstFlyout.Vertaal("ui2_cancel", "Annuleren"), Size = new Size(94, 28), Location = new Point(332, 218), DialogResult = DialogResult.Cancel };
				// Save collects the checked indexes in list order, so unchecking all gives the
				// same result as "Don't save".
				opslaan.Click += (s, e) => { for (int i = 0; i < _lijst.Items.Count; i++) if (_lijst.GetItemChecked(i)) Gekozen.Add(i); DialogResult = DialogResult.OK; };
				// "Don't save" also returns OK, but with no indexes.
				nee.Click += (s, e) => { Gekozen.Clear(); DialogResult = DialogResult.OK; };
				Controls.AddRange(new Control[] { uitleg, _lijst, opslaan, nee, weg });
				AcceptButton = opslaan;
				CancelButton = weg;
			}
		}
	}
}

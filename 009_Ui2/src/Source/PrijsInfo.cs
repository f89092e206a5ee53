// Prijs- en actiegegevens — standaard in deze code, optioneel bijgewerkt via een online
// prijsbestand.
//
// Veiligheidsontwerp: de standaardwaarden staan hier ingebakken, zodat PDFixer altijd een
// prijs kan tonen — ook zonder internet, zonder bestand op de site, of bij een mislukte
// download. Het online bestand kan uitsluitend WAARDEN vervangen, nooit taal: opmaak, valuta,
// btw-vermelding en schrappen van regels zitten in de vertalingen (ui.lang) en veranderen
// dus alleen met een programma-update. Elke waarde wordt op getal/datum/code gecontroleerd
// voordat hij in beeld komt; bij een afwijking gewoon de ingebakken waarde.
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;

namespace PDFixer {
	internal static class PrijsInfo {
		// Voor een introductieactie: PDFixer_prijs.txt online zetten met aantal en/of tot
		// ingevuld.
		private const string StdPrijs = "49";
		private const string StdJaren = "3";
		private const string StdAbo = "19";
		private const bool StdActie = true;
		private const string StdAantal = "100";	// introductieactie: eerste X exemplaren
		private const string StdActiePrijs = "29";
		private const string StdCode = "PFX20";
		private const string StdGarantie = "14";
		private const string StdSchaarste = "aantal";	// "aantal": bij kopen het aantal tonen
		private const string StdOver = "";		// resterend op aantal; "" = geen server-info
		private const string PRIJS_URL = "https://pdfixer.evriza.example/download/PDFixer_prijs.txt";
		private const int CACHE_DAGEN = 14;
		private const int AFTEL_DAGEN = 14;	// tot zoveel dagen voor de einddatum wordt afgeteld

		private static bool _actie = true;
		private static DateTime? _actieTot = null;

		public static string Prijs { get; private set; }
		public static string Jaren { get; private set; }
		public static string AboPrijs { get; private set; }
		public static string ActieAantal { get; private set; }	// aantal exemplaren in de actie
		public static string ActiePrijs { get; private set; }
		public static string ActieCode { get; private set; }
		public static string GarantieDagen { get; private set; }
		public static string Schaarste { get; private set; }	// "aantal" | "dagen" | "geen"
		public static string Over { get; private set; }		// wat de server nog over heeft van het aantal; "" = onbekend
		public static event EventHandler Bijgewerkt;

		/// <summary>
		/// Defaults are set first. The cache then overlays only the fields that pass validation.
		/// </summary>
		static PrijsInfo() {
			ZetStandaard();
			LeesCache();
		}

		private static void ZetStandaard() {
			Prijs = StdPrijs;
			Jaren = StdJaren;
			AboPrijs = StdAbo;
			_actie = StdActie;
			_actieTot = null;
			ActieAantal = StdAantal;
			ActiePrijs = StdActiePrijs;
			ActieCode = StdCode;
			GarantieDagen = StdGarantie;
			Schaarste = StdSchaarste;
			Over = "";
		}

		// De actie telt alleen als hij aanstaat, de einddatum niet voorbij is en het aantal
		// niet op is.
		public static bool ActieActief {
			get {
				if (!_actie) return false;
				// The end date is inclusive: on the date itself the action is still active.
				if (_actieTot != null && DateTime.Today > _actieTot.Value) return false;
				if (Over == "0") return false;     // aantal op: de hele actie, niet gedeeltelijk
				return true;
			}
		}

		/// <summary>"Eenmalig €49 … • óf €19 per jaar …" of — als de abo-prijs leeg of 0 is —
		/// alleen de eenmalige prijs.</summary>
		public static string PrijsRegel() {
			// An empty or "0" subscription price hides the subscription; only the one-time price
			// is shown.
			if (AboPrijs != "" && AboPrijs != "0")
				return Vul(Lang.Get("lic_form_price_abo"),
					"Eenmalig €{0} ({1} jaar, geen abonnement)  •  óf €{2} per jaar  —  prijzen excl. btw",
					Prijs, Jaren, AboPrijs);
			return Vul(Lang.Get("lic_form_price"),
				"Eenmalig €{0} excl. btw  •  {1} jaar geldig  •  geen abonnement",
				Prijs, Jaren);
		}

		/// <summary>Actieregel met prijs en code, plus eventueel de schaarste-tekst. Leeg als er
		/// geen actie is of de taal hem niet heeft (regel vervalt dan geheel).</summary>
		public static string ActieRegel() {
			if (!ActieActief) return "";
			string tpl = Lang.Get("lic_form_promo");
			// Even the short price-only variant is dropped when the language lacks lic_form_promo.
			// In the full template, {0} is the count, {1} the action price, {2} the normal price
			// and {3} the code.
			if (string.IsNullOrEmpty(tpl)) return "";
			// Dagenactie of zonder aantal: de prijs alléén — een "nog 2 van de 100"
			// hoort er niet in.
			string txt = (Schaarste != StdSchaarste || ActieAantal == "0")
				? Vul(Lang.Get("lic_form_promo_p"), "Introductiekorting — €{0} i.p.v. €{1} met code {2}",
				      ActiePrijs, Prijs, ActieCode)
				: Vul(tpl, null, ActieAantal, ActiePrijs, Prijs, ActieCode);
			string dg = DagenTekst();
			return dg.Length == 0 ? txt : txt + "  ·  " + dg;
		}

		/// <summary>Korte actieprijs, plus eventueel de schaarste-tekst. Leeg als er geen
		/// actie is of de taal geen actieregel heeft.</summary>
		public static string ActieKort() {
			if (!ActieActief) return "";
			if (string.IsNullOrEmpty(Lang.Get("lic_form_promo"))) return "";
			// {0} is the action price and {1} the normal price.
			string pil = Vul(Lang.Get("ui2_promo_kort"), "€{0} i.p.v. €{1}", ActiePrijs, Prijs);
			string dg = DagenTekst();
			return dg.Length == 0 ? pil : pil + "  ·  " + dg;
		}

		/// <summary>Garantieregel; leeg bij 0 dagen of als de taal hem niet heeft → regel vervalt geheel.</summary>
		public static string GarantieRegel() {
			if (GarantieDagen == "0") return "";
			string tpl = Lang.Get("lic_form_guarantee");
			if (string.IsNullOrEmpty(tpl)) return "";
			// {0} is the number of guarantee days.
			return Vul(tpl, null, GarantieDagen);
		}

		/// <summary>Schaarste-tekst: het resterende aantal, of het aantal dagen tot de einddatum.
		/// "" als schaarste uit (geen) staat, als er geen gegevens zijn, of als de einddatum
		/// voorbij of nog ver weg is.</summary>
		private static string DagenTekst() {
			if (Schaarste == "geen") return "";
			if (Schaarste == "aantal") {
				int voorraad;
				// An unknown ("") or zero remainder shows nothing. "0" has already ended the
				// action in ActieActief.
				if (!int.TryParse(Over, out voorraad) || voorraad < 1) return "";
				return voorraad == 1
					? Vul(Lang.Get("ui2_promo_over1"), "nog maar 1 beschikbaar")
					: Vul(Lang.Get("ui2_promo_over"), "nog maar {0} beschikbaar", voorraad);
			}
			// Op dagen: tel terug naar de einddatum — dezelfde datum die ActieActief ook bekijkt.
			if (_actieTot == null) return "";
			// The +1 counts the end date itself. An end date of today gives 1 ("nog 1 dag"), 13
			// days ahead gives 14, and 14 days ahead gives 15, which shows nothing.
			int dagen = (int)(_actieTot.Value - DateTime.Today).TotalDays + 1;
			if (dagen < 1 || dagen > AFTEL_DAGEN) return "";
			return dagen == 1
				? Vul(Lang.Get("ui2_promo_dag"), "nog 1 dag")
				: Vul(Lang.Get("ui2_promo_dagen"), "nog {0} dagen", dagen);
		}

		private static string Vul(string sjabloon, string terugval, params object[] waarden) {
			if (string.IsNullOrEmpty(sjabloon)) sjabloon = terugval;
			if (string.IsNullOrEmpty(sjabloon)) return "";
			// A template whose placeholders need more arguments than given is shown unformatted
			// rather than throwing.
			try { return string.Format(sjabloon, waarden); }
			catch (FormatException) { return sjabloon; }
		}

		// ------------------------------------------------------------------ online

		public static void HaalServerWaardenAsync() {
			// An environment variable overrides the built-in address.
			string url = Environment.GetEnvironmentVariable("PDFIXER_PRIJS_URL");
			if (string.IsNullOrEmpty(url)) url = PRIJS_URL;
			// Runs on a thread-pool thread. Bijgewerkt is raised there too, with a null sender, so
			// UI subscribers must marshal to the UI thread.
			ThreadPool.QueueUserWorkItem(delegate(object state) {
				try {
					WebRequest req = WebRequest.Create(url);
					// 5000 ms; a timeout ends in the catch below.
					req.Timeout = 5000;
					HttpWebRequest http = req as HttpWebRequest;
					if (http != null) http.UserAgent = "PDFixer";
					string inhoud;
					using (WebResponse resp = req.GetResponse()) {
						using (StreamReader sr = new StreamReader(resp.GetResponseStream())) {
							char[] buf = new char[2048];
							// Only what one Read call returns, at most 2048 characters, is parsed.
							int n = sr.Read(buf, 0, buf.Length);	// het prijsbestandje past in één buffer
							inhoud = new string(buf, 0, Math.Max(0, n));
						}
					}
					// The cache is written and listeners are notified only when at least one value
					// was accepted.
					if (Verwerk(inhoud)) {
						SchrijfCache();
						if (Bijgewerkt != null) Bijgewerkt(null, EventArgs.Empty);
					}
				} catch { /* geen internet, geen bestand, hangende verbinding: standaardwaarden blijven staan */ }
			});
		}

		/// <summary>Past uitsluitend geldige waarden toe op de prijsvariabelen.
		/// Onbekende of afwijkende waarden worden stil genegeerd.</summary>
		private static bool Verwerk(string tekst) {
			// Een bestand met een '<' erin (bijv. een HTML-foutpagina) wordt helemaal genegeerd.
			if (string.IsNullOrEmpty(tekst) || tekst.IndexOf('<') >= 0) return false;
			bool iets = false;
			// Trim removes a trailing '\r' from Windows line endings. Lines without '=' or with
			// nothing before it are skipped. When a key appears twice, the last valid value wins.
			foreach (string regel in tekst.Split('\n')) {
				int i = regel.IndexOf('=');
				if (i <= 0) continue;
				// Keys are case-insensitive, values are not: "schaarste=Aantal" is rejected.
				string sleutel = regel.Substring(0, i).Trim().ToLowerInvariant();
				string waarde = regel.Substring(i + 1).Trim();
				switch (sleutel) {
					case "prijs":
						if (!Cijfers(waarde, 5)) break; Prijs = waarde; iets = true; break;
					case "jaren":
						if (!Cijfers(waarde, 2)) break; Jaren = waarde; iets = true; break;
					case "aboprijs":
						if (!Cijfers(waarde, 5)) break; AboPrijs = waarde; iets = true; break;	// 0 = geen abonnement tonen
					case "actie":
						if (waarde != "0" && waarde != "1") break;
						_actie = waarde == "1"; iets = true; break;
					case "aantal":
						if (!Cijfers(waarde, 5)) break;
						ActieAantal = waarde; iets = true; break;
					case "actieprijs":
						if (!Cijfers(waarde, 5)) break; ActiePrijs = waarde; iets = true; break;
					case "code":
						if (!CodeOk(waarde)) break; ActieCode = waarde; iets = true; break;
					case "garantie":
						if (!Cijfers(waarde, 3)) break; GarantieDagen = waarde; iets = true; break;
					case "schaarste":
						if (waarde != "aantal" && waarde != "dagen" && waarde != "geen") break;
						Schaarste = waarde; iets = true; break;
					case "over":
						// An empty value is accepted and means unknown; "0" ends the action.
						if (waarde.Length != 0 && !Cijfers(waarde, 5)) break;
						Over = waarde; iets = true; break;
					case "tot":
						DateTime d;
						// Only an exact yyyy-MM-dd date is taken. An empty value clears the end
						// date; anything else leaves it unchanged.
						if (DateTime.TryParseExact(waarde, "yyyy-MM-dd",
						    CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) {
							_actieTot = d; iets = true;
						} else if (waarde.Length == 0) {
							_actieTot = null; iets = true;
						}
						break;
				}
			}
			return iets;
		}

		private static bool Cijfers(string s, int maxLen) {
			// Digits only, with no sign or separators. A maxLen of 5 allows values up to 99999.
			if (string.IsNullOrEmpty(s) || s.Length > maxLen) return false;
			foreach (char c in s) if (c < '0' || c > '9') return false;
			return true;
		}

		// Kortcode: alleen letters/cijfers, max. 20 tekens
		private static bool CodeOk(string s) {
			if (string.IsNullOrEmpty(s) || s.Length > 20) return false;
			// char.IsLetterOrDigit also accepts non-ASCII letters and digits.
			foreach (char c in s) if (!char.IsLetterOrDigit(c)) return false;
			return true;
		}

		// ------------------------------------------------------------------ cache

		private static void SchrijfCache() {
			try {
				// Stored so LeesCache can judge the cache's age.
				Settings.Set("PrijsInfo", "Datum", DateTime.Today.ToString("yyyy-MM-dd"));
				Settings.Set("PrijsInfo", "Prijs", Prijs);
				Settings.Set("PrijsInfo", "Jaren", Jaren);
				Settings.Set("PrijsInfo", "AboPrijs", AboPrijs);
				Settings.Set("PrijsInfo", "Actie", _actie ? "1" : "0");
				Settings.Set("PrijsInfo", "Aantal", ActieAantal);
				Settings.Set("PrijsInfo", "ActiePrijs", ActiePrijs);
				Settings.Set("PrijsInfo", "Code", ActieCode);
				Settings.Set("PrijsInfo", "Garantie", GarantieDagen);
				Settings.Set("PrijsInfo", "Schaarste", Schaarste);
				Settings.Set("PrijsInfo", "Over", Over);
				// An empty string means no end date, matching what Verwerk accepts.
				Settings.Set("PrijsInfo", "Tot", _actieTot == null ? "" : _actieTot.Value.ToString("yyyy-MM-dd"));
			} catch { /* cache is opportunistisch */ }
		}

		// Cache geldt maximaal CACHE_DAGEN — daarna is eerst opnieuw online kijken juister dan oud
		private static void LeesCache() {
			try {
				DateTime datum;
				if (!DateTime.TryParseExact(Settings.Get("PrijsInfo", "Datum", ""), "yyyy-MM-dd",
				    CultureInfo.InvariantCulture, DateTimeStyles.None, out datum)) return;
				// Example: a cache written 15 days ago is ignored completely, while one written 14
				// days ago still counts.
				if ((DateTime.Today - datum).TotalDays > CACHE_DAGEN) return;

				string wPrijs = Settings.Get("PrijsInfo", "Prijs", "");
				if (Cijfers(wPrijs, 5)) Prijs = wPrijs;
				string wJaren = Settings.Get("PrijsInfo", "Jaren", "");
				if (Cijfers(wJaren, 2)) Jaren = wJaren;
				string wAbo = Settings.Get("PrijsInfo", "AboPrijs", "");
				if (Cijfers(wAbo, 5)) AboPrijs = wAbo;
				// Falls back to the current value. Any stored value other than "1" switches the
				// action off.
				_actie = Settings.Get("PrijsInfo", "Actie", _actie ? "1" : "0") == "1";
				string wAantal = Settings.Get("PrijsInfo", "Aantal", "");
				if (Cijfers(wAantal, 5)) ActieAantal = wAantal;
				string wApris = Settings.Get("PrijsInfo", "ActiePrijs", "");
				if (Cijfers(wApris, 5)) ActiePrijs = wApris;
				string wCode = Settings.Get("PrijsInfo", "Code", "");
				if (CodeOk(wCode)) ActieCode = wCode;
				string wGarantie = Settings.Get("PrijsInfo", "Garantie", "");
				if (Cijfers(wGarantie, 3)) GarantieDagen = wGarantie;
				string wSchaarste = Settings.Get("PrijsInfo", "Schaarste", "");
				if (wSchaarste == "aantal" || wSchaarste == "dagen" || wSchaarste == "geen") Schaarste = wSchaarste;
				string wOver = Settings.Get("PrijsInfo", "Over", "");
				if (wOver.Length == 0 || Cijfers(wOver, 5)) Over = wOver;
				DateTime d;
				// Only a valid date is applied. An empty or invalid value keeps the null set by
				// ZetStandaard.
				if (DateTime.TryParseExact(Settings.Get("PrijsInfo", "Tot", ""), "yyyy-MM-dd",
				    CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) _actieTot = d;
			} catch { }	// onleesbare ini: standaardwaarden blijven
		}
	}
}

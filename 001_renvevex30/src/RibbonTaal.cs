using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace PeldaVex
{
	/// <summary>
	/// Vertalingen voor ribbonteksten uit Evriza_Language.dll, met terugval
	/// op de Engelse tekst.
	/// </summary>
	public static class RibbonTaal
	{
		/// <summary>
		/// Slot guards loading, Status and Herlaad.
		/// </summary>
		static readonly object Slot = new object();
		static Dictionary<string, string> _lokaal;
		static Dictionary<string, string> _engels;
		static string _bronPad = "";
		static string _land;

		public static string Status
		{
			get
			{
				lock (Slot)
				{
					if (_lokaal == null) return "nog niet geladen";
					// An empty path after loading means no candidate dll gave an enumerable table.
					if (_bronPad == "") return "GEEN taal-dll gevonden; Engelse terugval actief";
					return $"land={_land}, {_lokaal.Count} lokale + {_engels.Count} Engelse sleutels uit {_bronPad}";
				}
			}
		}

		/// <summary>
		/// De tekst voor een sleutel, in het gekozen land; bij afwezig is dan
		/// terugval op de Engelse tekst, en bij afwezig in Engels is dan
		/// terugval op het meegegeven (Engelse) basiswoord.
		/// </summary>
		public static string Vertaal(string sleutel, string terugval)
		{
			try
			{
				ZorgGeladen();
				// Keys are upper-cased invariantly here and at load time, so lookup ignores case.
				// A null key throws, which is caught, and terugval is returned.
				string K = sleutel.ToUpperInvariant();
				string uit;
				if (_lokaal.TryGetValue(K, out uit)) return uit;
				if (_engels.TryGetValue(K, out uit)) return uit;
			}
			catch (Exception ex) { Logger.GetLogger(typeof(RibbonTaal)).Error($"vertaling mislukt voor {sleutel}", ex); }
			return terugval;
		}

		/// <summary>
		/// Leegt de geladen tabellen, zodat ze bij de volgende vertaling opnieuw
		/// worden gelezen.
		/// </summary>
		public static void Herlaad()
		{
			// _land is also read again on the next load, so a changed Country setting takes
			// effect.
			lock (Slot) { _lokaal = null; _engels = null; _bronPad = ""; }
		}

		static void ZorgGeladen()
		{
			lock (Slot)
			{
				if (_lokaal != null) return;
				// The tables are assigned before reading. If reading fails, they stay partly
				// filled and are not reloaded until Herlaad.
				_lokaal = new Dictionary<string, string>();
				_engels = new Dictionary<string, string>();
				_land = LeesLand();

				foreach (string regel in LeesTaaltabel())
				{
					// Elke regel is "LLL:SLEUTEL:tekst".
					if (regel == null || regel.Length < 5 || regel.IndexOf(':') != 3) continue;
					int puntDubbel = regel.IndexOf(':', 4);
					if (puntDubbel < 0) continue;
					string land = regel.Substring(0, 3);
					// When the country is "001", every line goes to _engels and _lokaal stays
					// empty.
					if (land != _land && land != "001") continue;
					string sleutel = regel.Substring(4, puntDubbel - 4).ToUpperInvariant();

					// Tekst vanaf "No translation found" valt weg; een lege tekst
					// telt niet mee.
					string tekst = regel.Substring(puntDubbel + 1);
					// Example: "Save No translation found" becomes "Save". Text that is only the
					// marker becomes empty and is skipped.
					int doorlijn = tekst.IndexOf("No translation found", StringComparison.OrdinalIgnoreCase);
					if (doorlijn >= 0) tekst = tekst.Substring(0, doorlijn).Trim();
					if (tekst.Length == 0) continue;

					// Komt dezelfde sleutel vaker voor, dan geldt de eerste.
					var doel = land == "001" ? _engels : _lokaal;
					if (!doel.ContainsKey(sleutel)) doel.Add(sleutel, tekst);
				}
			}
		}

		/// <summary>
		/// De landcode uit HKCU (Opties\Country). Zonder waarde is dan terugval
		/// op "001" (Engels).
		/// </summary>
		static string LeesLand()
		{
			string l = RegistryHelper.ReadValue<string>(Registry.CurrentUser,
				EvrizaConstants.TalbeNiaSettingsKey + "\\Evriza\\" + EvrizaConstants.EvrizaOptiesKey,
				EvrizaConstants.EvrizaCountryKey);
			if (!string.IsNullOrEmpty(l)) return l;
			return "001";
		}

		static IEnumerable<string> LeesTaaltabel()
		{
			foreach (string pad in KandidaatPaden())
			{
				if (!File.Exists(pad)) continue;
				dynamic tabel = null;
				try
				{
					// LoadFrom keeps the dll loaded in the AppDomain; Herlaad reads it again but
					// does not unload it.
					Type uit = Assembly.LoadFrom(pad).GetType("Evriza_Language.Data");
					if (uit == null) continue;
					FieldInfo veld = uit.GetField("Alldata", BindingFlags.Public | BindingFlags.Static);
					if (veld != null) tabel = veld.GetValue(null);
				}
				catch (Exception ex)
				{
					Logger.GetLogger(typeof(RibbonTaal)).Error($"taal-dll laden mislukt: {pad}", ex);
				}
				var lijn = tabel as System.Collections.IEnumerable;
				if (lijn == null) continue;
				// Only the first file that gives an enumerable table becomes the source.
				_bronPad = pad;
				// Elke rij wordt als tekst gelezen.
				foreach (object rij in lijn)
					if (rij != null) yield return rij.ToString();
				// Later candidates are never read, even if this table held no usable lines.
				yield break;
			}
		}

		/// <summary>
		/// De kandidaten in volgorde: de bovenliggende map van de ribbon-dll,
		/// de map van de dll zelf, daarna InstallPath uit HKCU.
		/// </summary>
		static IEnumerable<string> KandidaatPaden()
		{
			string eigenMap = HulpPaden.EigenMap();
			if (eigenMap != "")
			{
				string bovenMap = "";
				try { bovenMap = Directory.GetParent(eigenMap) != null ? Directory.GetParent(eigenMap).FullName : ""; }
				catch { }
				if (bovenMap != "") yield return Path.Combine(bovenMap, "Evriza_Language.dll");
				yield return Path.Combine(eigenMap, "Evriza_Language.dll");
			}
			string installMap = RegistryHelper.ReadValue<string>(Registry.CurrentUser,
				EvrizaConstants.TalbeNiaCreatorKey, EvrizaConstants.EvrizaInstallPathKey);
			if (!string.IsNullOrEmpty(installMap))
				yield return Path.Combine(installMap, "Evriza_Language.dll");
		}
	}

	/// <summary>Padbepalingen; de programmamap via CodeBase, met terugval op Location.</summary>
	internal static class HulpPaden
	{
		/// <summary>
		/// The result is never null. It is "" when neither CodeBase nor Location can be used.
		/// </summary>
		public static string EigenMap()
		{
			try
			{
				string codeBasis = Assembly.GetExecutingAssembly().CodeBase;
				if (!string.IsNullOrEmpty(codeBasis)) return Path.GetDirectoryName(new Uri(codeBasis).LocalPath) ?? "";
			}
			catch { }
			try { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ""; }
			catch { return ""; }
		}
	}
}

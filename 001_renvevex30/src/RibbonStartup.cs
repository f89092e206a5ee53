/*
 * Makes sure the per-user registry setup exists and then logs a startup diagnostic. The first
 * EnsureInitialized call sets the static _klaar flag. It runs Evriza_PostInstall.exe hidden when
 * VersionDate is missing, and seeds the ribbon settings key when it does not exist. Errors in
 * those steps are logged and swallowed, so the diagnostic in LogOpstartControle still runs. That
 * diagnostic rereads the registry, forces the language table to load and counts the letterhead and
 * signature sets.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace PeldaVex
{
	/// <summary>
	/// Startup-taken van RenveVex.Core.
	/// </summary>
	public static class RibbonStartup
	{
		/// <summary>
		/// The flag is set before any work starts, so a first run that throws is never retried on
		/// later calls.
		/// </summary>
		static bool _klaar;

		/// <summary>
		/// Zekerstelling per sessie dat de basisregistersleutels bestaan en dat
		/// PostInstall draait.
		/// </summary>
		public static void EnsureInitialized()
		{
			if (_klaar) return;
			_klaar = true;

			try
			{
				string versie = RegistryHelper.ReadValue<string>(Registry.CurrentUser, EvrizaConstants.TalbeNiaCreatorKey, EvrizaConstants.EvrizaVersionDate);
				// A null or empty VersionDate is taken to mean PostInstall has not completed.
				if (string.IsNullOrEmpty(versie))
				{
					StartPostInstall();
				}

				// Only whether the ribbon subkey exists is checked, so an existing key with
				// missing values is left as it is.
				if (!RegistryHelper.IsRegKeyExist(Registry.CurrentUser, EvrizaConstants.TalbeNiaSettingsKey + "\\" + EvrizaConstants.RibbonKey))
				{
					ZaaiRibbonSleutels();
				}
			}
			catch (Exception ex)
			{
				// The exception is logged as fatal but not rethrown, so the diagnostic below still
				// runs.
				Logger.GetLogger(typeof(RibbonStartup)).Fatal("fout tijdens ribbon-startup", ex, "EnsureInitialized");
			}

			LogOpstartControle();
		}

		/// <summary>
		/// Schrijft een opstartcontrole naar de log.
		/// </summary>
		static void LogOpstartControle()
		{
			Logger log = Logger.GetLogger(typeof(RibbonStartup));
			try
			{
				Assembly asm = Assembly.GetExecutingAssembly();
				string eigenMap = HulpPaden.EigenMap();

				log.Info("=== Renvevex opstartcontrole ===");
				// The build time shown is the last-write time of the assembly file named by
				// CodeBase.
				log.Info($"Versie {asm.GetName().Version}, gebouwd {File.GetLastWriteTime(new Uri(asm.CodeBase).LocalPath):yyyy-MM-dd HH:mm}");
				log.Info($"Programmamap (CodeBase): {eigenMap}");
				log.Info($"Proces 64-bits: {Environment.Is64BitProcess}, .NET CLR: {Environment.Version}, OS: {Environment.OSVersion.VersionString}");

				// De VSTO-runtime (v4R, daarna v4), ook onder WOW6432Node.
				string vsto = RegistryHelper.ReadValue<string>(Registry.LocalMachine,
					@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R", "Version")
					?? RegistryHelper.ReadValue<string>(Registry.LocalMachine,
					@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4R", "Version")
					?? RegistryHelper.ReadValue<string>(Registry.LocalMachine,
					@"SOFTWARE\Microsoft\VSTO Runtime Setup\v4", "Version")
					?? RegistryHelper.ReadValue<string>(Registry.LocalMachine,
					@"SOFTWARE\WOW6432Node\Microsoft\VSTO Runtime Setup\v4", "Version");
				// The ?? chain stops at the first non-null result, so an empty string from an
				// earlier key ends the search and is reported here as not found.
				log.Info($"VSTO-runtime: {(string.IsNullOrEmpty(vsto) ? "NIET GEVONDEN" : vsto)}");

				string installPath = RegistryHelper.ReadValue<string>(Registry.CurrentUser, EvrizaConstants.TalbeNiaCreatorKey, EvrizaConstants.EvrizaInstallPathKey);
				// This is true only when the path is non-empty and Evriza.exe exists inside it.
				bool installOk = !string.IsNullOrEmpty(installPath) && File.Exists(Path.Combine(installPath, "Evriza.exe"));
				log.Info($"InstallPath: {installPath ?? "(leeg)"}, Evriza.exe aanwezig: {installOk}");
				// VersionDate is read again because PostInstall may have written it during
				// EnsureInitialized; after a 20-second timeout it can still be empty.
				string versiondate = RegistryHelper.ReadValue<string>(Registry.CurrentUser, EvrizaConstants.TalbeNiaCreatorKey, EvrizaConstants.EvrizaVersionDate);
				log.Info($"PostInstall afgerond (VersionDate): {(string.IsNullOrEmpty(versiondate) ? "NEE" : versiondate)}");

				// Het taal-bestand.
				RibbonTaal.Vertaal("NONE", "None");
				// The Vertaal call above only forces the table to load, so Status reports the
				// loaded counts and not the not-yet-loaded message.
				log.Info($"Taaltabel: {RibbonTaal.Status}");

				var handler = new TalbeNiaHandler();
				// A null set list is replaced by an empty array, so it is logged as 0.
				log.Info($"Briefpapiersets: {(ArrayList.Adapter(handler.GetLetterheadSetsFromRegistry() ?? new string[0]).Count)}, handtekeningsets: {ArrayList.Adapter(handler.GetSignatureSetsFromRegistry() ?? new string[0]).Count}");

				log.Info($"Briefpapier-toggle: {(LeesLetterheadToggle() ? "AAN" : "UIT")}");

				log.Info("=== einde opstartcontrole ===");
			}
			catch (Exception ex)
			{
				// Failures here are logged and never reach the caller.
				log.Error("opstartcontrole zelf faalde", ex);
			}
		}

		/// <summary>
		/// De toestand van de ribbon-toggle (Addletterhead); alles behalve "0"
		/// geldt als aan.
		/// </summary>
		public static bool LeesLetterheadToggle()
		{
			string v = RegistryHelper.ReadValue<string>(Registry.CurrentUser,
				EvrizaConstants.TalbeNiaSettingsKey + "\\Evriza\\Overlay",
				EvrizaConstants.EvrizaLetterHeadDefaultKey);
			// Only an exact "0" means off; a missing value (null), "" or "1" all return true.
			return v != "0";
		}

		/// <summary>
		/// Start Evriza_PostInstall.exe verborgen en wacht er hoogstens 20
		/// seconden op.
		/// </summary>
		static void StartPostInstall()
		{
			string installatieMap = HulpPaden.EigenMap();

			// PostInstall wordt eerst in de bovenliggende map gezocht, daarna
			// naast de ribbon-dll.
			string basisMap = "";
			try
			{
				// For a root folder GetParent returns null and basisMap stays "", so both
				// candidates become the same path next to the dll.
				basisMap = Directory.GetParent(installatieMap) != null ? Directory.GetParent(installatieMap).FullName : "";
			}
			catch { }
			var kandidaten = new[] {
				Path.Combine(basisMap == "" ? installatieMap : basisMap, "Evriza_PostInstall.exe"),
				Path.Combine(installatieMap, "Evriza_PostInstall.exe")
			};

			foreach (string postInstall in kandidaten)
			{
				// When no candidate exists, nothing is started and nothing is logged.
				if (!File.Exists(postInstall)) continue;
				Logger log = Logger.GetLogger(typeof(RibbonStartup));
				var process = new Process();
				process.StartInfo.FileName = postInstall;
				process.StartInfo.ErrorDialog = false;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.CreateNoWindow = true;
				try { process.Start(); }
				catch (Exception ex)
				{
					log.Fatal($"Evriza_PostInstall.exe kon niet worden gestart: {postInstall}", ex);
					// A failed start leaves the loop, so the second candidate is not tried.
					break;
				}
				// The limit is 20000 ms; on timeout the process keeps running in the background.
				if (!process.WaitForExit(20000))
				{
					log.Warn("Evriza_PostInstall.exe is na 20 s nog bezig; Word gaat door zonder te wachten.");
				}
				// Only the first candidate that starts is used, whether or not it has finished.
				return;
			}
		}

		/// <summary>
		/// Standaard-registersleutels van de ribbon zaaien.
		/// </summary>
		static void ZaaiRibbonSleutels()
		{
			// This resolves to the Settings root plus "\ribbon", the same key whose existence
			// EnsureInitialized checks.
			const string S = EvrizaConstants.TalbeNiaSettingsKey + "\\" + EvrizaConstants.RibbonKey;
			RegistryHelper.WriteValue(Registry.CurrentUser, S, EvrizaConstants.RibbonPrinterExcelSettKey, "1");
			RegistryHelper.WriteValue(Registry.CurrentUser, S, EvrizaConstants.RibbonPrinterWordSettKey, "1");

			const string PT = S + "\\" + EvrizaConstants.RibbonPrinterTranslationKey;
			// Each row holds a value name and its data, and each row is written under the
			// PrinterTranslation subkey.
			string[,] torf = {
				{ "001", "on" }, { "007", "на" }, { "031", "op" }, { "033", "Sur" },
				{ "034", "en" }, { "039", "sulla" }, { "044", "on" }, { "049", "auf" },
				{ "055", "na" }, { "062", "pada" }, { "086", "上" }
			};
			// GetLength(0) is the number of rows, here 11, so one value is written per row.
			for (int i = 0; i < torf.GetLength(0); i++)
				RegistryHelper.WriteValue(Registry.CurrentUser, PT, torf[i, 0], torf[i, 1]);
		}
	}
}

/*
 * Checks each .exe and .dll in the program's own folder against one expected signing certificate
 * and writes a report to a UTF-8 log file. Main picks the log location and lists every file with
 * its dates, flagging which expected program names were seen. It then writes the missing names,
 * and for each file a details block from GetFileInfo followed by the verdict from
 * VerifyEvrizaSignature. All output goes through Log into the shared _log writer, so text logged
 * before the writer is opened or after it is disposed is dropped. Check_of_progname must run for
 * every file before Get_missing_progs, because they share the prog_fnd flags and the miscount
 * total.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static ObneVio.FB;
using ObneVio;

namespace TorsaTor
{
	internal class Program
	{
		/// <summary>
		/// Expected file names, matched case-insensitively against the names found in the folder;
		/// index i here lines up with prog_fnd[i].
		/// </summary>
		public static string[] prognames = ObneVio.FB.fnames;
		public static int number_of_progs = 0;
		/// <summary>
		/// Entry i stays 0 until Check_of_progname sees prognames[i] in the folder, then becomes 1;
		/// only the first number_of_progs entries are used.
		/// </summary>
		public static int[] prog_fnd = new int[50];
		public static string missing_progs = "";
		/// <summary>
		/// Number of expected names reported missing, shown in the summary; it is set by
		/// Get_missing_progs, so it is 0 until that runs.
		/// </summary>
		public static int miscount = 0;

		/// <summary>
		/// Compared after removing spaces and uppercasing both sides, so a thumbprint copied with
		/// spaces or in lowercase still matches.
		/// </summary>
		private const string ExpectedThumbprint = "2D8A1A6C7C64E41FDB449B0A304450C9887CF4E9";
		/// <summary>
		/// Null until Main opens the writer and again after the finally block; Log ignores calls
		/// while it is null.
		/// </summary>
		private static StreamWriter _log;
		static void Main(string[] args)
		{
			Handtekening.Controleer();
			Foutvanger.Installeer("Evriza Ondertekenrapport", false);


			get_asm_date();


			// The folder that is scanned, and in the CC case also the folder that receives the
			// log.
			string exeDir = AppDomain.CurrentDomain.BaseDirectory;
			string log_path = "";
			string log_file_path = exeDir;

			number_of_progs = prognames.Length;

			IniFile(null);

			Program_version_date("Version_SignReport", get_asm_date());
			Program_use_count("Version_SignReport");


			// A path containing "Evriza_in_CC" puts SignReport.log next to the executable;
			// otherwise log_path stays empty and the next branch puts it under
			// LocalApplicationData\Evriza.
			if (exeDir.Contains("Evriza_in_CC")) // Evriza CC versie
			{
				log_path = exeDir;
				log_file_path = Path.Combine(log_path, "SignReport.log");
			}
			if (log_path == "") // Evriza Standalone versie
			{
				log_path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
				// CreateDirectory does nothing if the folder already exists, so repeated runs are
				// fine.
				Directory.CreateDirectory(log_path);
				log_file_path = Path.Combine(log_path, "SignReport.log");
			}

			// append is false, so each run overwrites the previous report instead of adding to it.
			_log = new StreamWriter(log_file_path, false, System.Text.Encoding.UTF8);


			// The finally block flushes and closes the log even when scanning throws, so the lines
			// written up to that point are kept.
			try
			{
				Log("=== Evriza Signature Check (lokale map) ===");
				Log($"Starttijd : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
				Log($"Map      : {exeDir}");
				Log("Verwachte certificaat thumbprint:");
				Log($"  {ExpectedThumbprint}");
				Log("");

				// Only the top folder is scanned, and the extension test ignores case: "App.EXE"
				// is included, but "App.exe.config" is not, because it does not end in .exe or
				// .dll.
				var files = Directory.GetFiles(exeDir, "*.*", SearchOption.TopDirectoryOnly)
									 .Where(f => f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
												 f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
									 .ToArray();

				int total = 0;
				int ok = 0;
				int fail = 0;

				Log($"Gevonden bestanden in :");
				Log($"Creation_date         File_last_Write_date");

				// First pass: only names and dates are listed and expected names are flagged, so
				// the missing-files list can appear before the per-file detail blocks.
				foreach (var file in files)
				{
					Check_of_progname(file);
					DateTime cr_datetime = File.GetCreationTime(file);
					DateTime wr_datetime = File.GetLastWriteTime(file);

					Log($"{cr_datetime:yyyy-MM-dd HH:mm:ss} - {wr_datetime:yyyy-MM-dd HH:mm:ss} - {Path.GetFileName(file)}");
				}

				Log("");

				// Besides returning the list, this call sets miscount, which the summary prints
				// later.
				string missingstr = Get_missing_progs();

				if (missingstr != "")
				{
					Log($"Ontbrekende bestanden :{Environment.NewLine}");
					Log($"{missingstr}");
					Log("");
				}

				// Second pass: every file gets exactly one OK or FOUT line, so total always equals
				// ok plus fail.
				foreach (var file in files)
				{
					total++;
					var fileName = Path.GetFileName(file);

					Log("==================================================");
					Log($"Bestand: {fileName}");
					Log("");
					Log(GetFileInfo(file));

					// The verdict comes only from the signature check; the file details logged
					// above it do not affect the result.
					bool ok_file = VerifyEvrizaSignature(file, out string shortMessage);
					if (ok_file)
					{
						ok++;
						Log($"Resultaat: OK   - {shortMessage}");
					}
					else
					{
						fail++;
						Log($"Resultaat: FOUT - {shortMessage}");
					}

					Log("");
				}

				Log("==================================================");
				Log("Samenvatting:");
				Log($"Totaal bestanden      : {total}");
				Log($"Geldig gesigned       : {ok}");
				Log($"Problemen             : {fail}");
				Log($"Ontbrekende bestanden : {miscount}");
				Log($"Eindtijd         : {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
			}
			finally
			{
				// Alles wegschrijven en sluiten, maar log NIET verwijderen
				if (_log != null)
				{
					_log.Flush();
					_log.Dispose();
					_log = null;
				}
			}

		}

		/// <summary>
		/// <para>Verifieert de Evriza-ondertekening van een .exe- of .dll-bestand.</para>
		/// 
		/// <para>Retourneert:</para>
		/// <list type="bullet">
		/// <item><description><c>true</c> als de digitale handtekening geldig is.</description></item>
		/// <item><description><c>false</c> als de handtekening ontbreekt of ongeldig is.</description></item>
		/// </list>
		/// </summary>
		/// <param name="filePath">Te verifieren bestand</param>
		/// <param name="shortMessage">Korte melding voor in tekstveld te tonen</param>
		/// <returns>true of false</returns>
		private static bool VerifyEvrizaSignature(string filePath, out string shortMessage)
		{
			// Controleer of bestand bestaat
			if (!File.Exists(filePath))
			{
				shortMessage = "Bestand bestaat niet";

				Log($"Bestand bestaat niet: {filePath}");
				return false;
			}

			// An unsigned file makes CreateFromSignedFile throw CryptographicException, which the
			// first catch turns into a false result carrying the exception message.
			try
			{
				// ---------------------------------------------------------------
				// 1. Certificaat ophalen uit het ondertekende bestand
				// ---------------------------------------------------------------

				X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
				// The using block disposes the certificate on every return path inside it.
				using (X509Certificate2 cert2 = new X509Certificate2(cert))
				{
					Log(GetCertificateInfo(cert2));

					// ---------------------------------------------------------------
					// 2. Thumbprint-check: gesigned met Evriza-certificaat?
					// ---------------------------------------------------------------
					string normalizedThumbprint = (cert2.Thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
					string normalizedExpected = ExpectedThumbprint.Replace(" ", "").ToUpperInvariant();

					// When the thumbprint does not match, the file fails straight away with the
					// signer's subject, and neither the hash nor the chain is checked.
					if (!string.Equals(normalizedThumbprint, normalizedExpected, StringComparison.OrdinalIgnoreCase))
					{
						shortMessage = $"Gesigned met ander certificaat: {cert2.Subject}";

						Log(shortMessage);
						return false;
					}

					// ---------------------------------------------------------------
					// 2b. Hash-check: is de inhoud sinds het ondertekenen gewijzigd?
					// ---------------------------------------------------------------
					if (!Handtekening.HashKlopt(filePath))
					{
						shortMessage = "Bestand gewijzigd na ondertekening (hash klopt niet)";

						Log(shortMessage);
						return false;
					}


					// ---------------------------------------------------------------
					// 3. Certificaatketen controleren:
					//    - Online revocatie
					//    - Vertrouwen tot root
					//    - Geen strenge tijdvalidatie: gesigned op dit moment
					// ---------------------------------------------------------------

					var chain = new X509Chain();
					// Revocation is looked up online for every chain element except the root, so
					// without network access revocation-unknown flags can appear, and those count
					// as real problems below.
					chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
					chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;

					// De tijdcontrole van het bestand is minder belangrijk hier; het Evriza-
					// certificaat hoeft niet dezelfde strenge tijd-eisen te hebben.
					chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

					// Controle van de keten op het moment van uitvoeren van het script.
					chain.ChainPolicy.VerificationTime = DateTime.UtcNow;

					// The bool returned by Build is ignored; the outcome is judged only from
					// ChainStatus, filtered below.
					chain.Build(cert2);

					// We filteren alle statussen met een andere fout dan NotTimeValid
					var realProblems = chain.ChainStatus
							.Where(s => (s.Status & ~X509ChainStatusFlags.NotTimeValid) != 0)
							.ToArray();

					// Each status has NotTimeValid masked out: NotTimeValid alone masks to 0 and
					// is ignored, but NotTimeValid together with Revoked leaves Revoked, so the
					// file fails.
					if (realProblems.Length > 0)
					{
						string problems = string.Join(" | ", realProblems.Select(s => s.Status.ToString()));

						Log($"Keten niet geldig (exclusief NotTimeValid): {problems}");
						shortMessage = $"Keten niet geldig";
						return false;
					}

					// Als alleen NotTimeValid is opgelegd, mag dit wel genoteerd worden:
					var timeProblems = chain.ChainStatus
							.Where(s => s.Status.HasFlag(X509ChainStatusFlags.NotTimeValid))
							.ToArray();

					// An expired certificate only adds this log line; the method still returns
					// true.
					if (timeProblems.Length > 0)
					{
						// Deze melding is uitsluitend informatief.
						Log("Certificaat is verlopen, maar keten verder OK (NotTimeValid genegeerd).");
					}

					Log("Certificaatketen: OK");

					// ---------------------------------------------------------------
					// 4. Alles geslaagd
					// ---------------------------------------------------------------

					shortMessage = $"Handtekening en keten zijn geldig";
					return true;
				}
			}
			catch (CryptographicException ex)
			{
				// Exceptions become a false result, so the file is counted under Problemen and not
				// reported as valid.
				shortMessage = $"Cryptografische exception melding: {ex.Message}";

				Log(shortMessage);
				return false;
			}
			catch (Exception ex)
			{
				shortMessage = $"Onbekende exception error: {ex.Message}";

				Log(shortMessage);
				return false;
			}
		}

		/// <summary>
		/// Builds a readable certificate summary for the log only; nothing in it changes the
		/// verdict.
		/// </summary>
		private static string GetCertificateInfo(X509Certificate2 cert)
		{
			string info = "";

			info += "Certificaat informatie:" + Environment.NewLine;

			info += $"  Subject      : {cert.Subject}" + Environment.NewLine;
			info += $"  Issuer       : {cert.Issuer}" + Environment.NewLine;
			info += $"  Thumbprint   : {cert.Thumbprint}" + Environment.NewLine;
			info += $"  Serienummer  : {cert.SerialNumber}" + Environment.NewLine;
			info += $"  Geldig van   : {cert.NotBefore:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine;
			info += $"  Geldig tot   : {cert.NotAfter:yyyy-MM-dd HH:mm:ss}" + Environment.NewLine;
			if (cert.HasPrivateKey)
			{
				info += $"  HasPrivKey   : True   (WAARSCHUWING: Een ondertekend bestand hoort nooit een private key bevatten!)" + Environment.NewLine;
			}
			else
			{
				info += $"  HasPrivKey   : False  (No Private Key found = OK)" + Environment.NewLine;
			}
			info += $"  KeyAlgorithm : {cert.GetKeyAlgorithm()}" + Environment.NewLine;

			info += Environment.NewLine;

			// Only the first enhanced-key-usage extension is listed; without one, a single
			// placeholder line is written.
			var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
			if (eku != null)
			{
				info += "  Enhanced Key Usages:" + Environment.NewLine;
				foreach (var oid in eku.EnhancedKeyUsages)
				{
					info += $"    • {oid.FriendlyName} ({oid.Value})" + Environment.NewLine;
				}
			}
			else
			{
				info += "  Enhanced Key Usages: (geen EKU gevonden)" + Environment.NewLine;
			}

			info += Environment.NewLine;

			return info;
		}


		/// <summary>
		/// Each of the four sections has its own try, so a failure in one section writes a single
		/// error line and the other sections still appear.
		/// </summary>
		private static  string GetFileInfo(string filePath)
		{
			var sb = new System.Text.StringBuilder();
			var fi = new FileInfo(filePath);

			sb.AppendLine("Bestandsinformatie:");
			sb.AppendLine($"  Naam          : {fi.Name}");
			sb.AppendLine($"  Grootte       : {fi.Length} bytes");

			// --- SHA-256 ----------------------------------------------
			try
			{
				using (var stream = File.OpenRead(filePath))
				using (var sha256 = System.Security.Cryptography.SHA256.Create())
				{
					var hashBytes = sha256.ComputeHash(stream);
					// BitConverter gives pairs like "AB-CD"; removing the dashes leaves 64
					// uppercase hex characters for a SHA-256 hash.
					var hashHex = BitConverter.ToString(hashBytes).Replace("-", "");
					sb.AppendLine($"  SHA256        : {hashHex}");
				}
			}
			catch (Exception ex)
			{
				sb.AppendLine($"  SHA256        : fout bij berekenen: {ex.Message}");
			}

			// --- FileVersion-info uit resources ----------------------
			try
			{
				var fvi = FileVersionInfo.GetVersionInfo(filePath);
				// The version lines are written when either version string is present; company and
				// product names are added only when they are not empty.
				if (!string.IsNullOrEmpty(fvi.FileVersion) || !string.IsNullOrEmpty(fvi.ProductVersion))
				{
					sb.AppendLine($"  FileVersion   : {fvi.FileVersion}");
					sb.AppendLine($"  ProductVersion: {fvi.ProductVersion}");
					if (!string.IsNullOrEmpty(fvi.CompanyName))
						sb.AppendLine($"  CompanyName   : {fvi.CompanyName}");
					if (!string.IsNullOrEmpty(fvi.ProductName))
						sb.AppendLine($"  ProductName   : {fvi.ProductName}");
				}
				else
				{
					sb.AppendLine("  FileVersion   : (geen versie-informatie)");
				}
			}
			catch (Exception ex)
			{
				sb.AppendLine($"  FileVersion   : fout bij uitlezen: {ex.Message}");
			}

			// --- PE-compile-timestamp (indien beschikbaar) ------------
			try
			{
				DateTime? buildTimeUtc = GetPeBuildTimeUtc(filePath);
				if (buildTimeUtc.HasValue)
					sb.AppendLine($"  BuildTime UTC : {buildTimeUtc.Value:yyyy-MM-dd HH:mm:ss}");
				else
					sb.AppendLine("  BuildTime UTC : (niet bepaald)");
			}
			catch (Exception ex)
			{
				sb.AppendLine($"  BuildTime UTC : fout bij bepalen: {ex.Message}");
			}

			// --- .NET-assembly + TargetFramework ----------------------
			try
			{
				DetectDotNetAssembly(filePath, out bool isDotNet, out string targetFramework);

				sb.AppendLine($"  IsDotNet      : {isDotNet}");

				if (isDotNet)
				{
					sb.AppendLine(
						$"  TargetFramework: {(string.IsNullOrEmpty(targetFramework) ? "(onbekend)" : targetFramework)}");
				}
				// BEWUST GEEN :
				// - klasses / assemblyname
				// - method-/void-lijst
			}
			catch (Exception ex)
			{
				sb.AppendLine($"  IsDotNet      : fout bij detectie: {ex.Message}");
			}

			sb.AppendLine();
			return sb.ToString();
		}


		/// <summary>
		/// Haalt de PE-compile time (UTC) uit het bestand, als die aanwezig is.
		/// </summary>
		private static DateTime? GetPeBuildTimeUtc(string filePath)
		{
			// A file shorter than the offsets read here throws EndOfStreamException, which the
			// caller's catch reports as an error for the BuildTime line.
			using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
			using (var br = new BinaryReader(fs))
			{
				// DOS-header: e_lfanew staat op offset 0x3C
				fs.Seek(0x3C, SeekOrigin.Begin);
				// This 32-bit value at 0x3C gives the position of the PE header; every later read
				// is relative to it.
				int peHeaderOffset = br.ReadInt32();

				// Naar begin van PE-header gaan
				fs.Seek(peHeaderOffset, SeekOrigin.Begin);

				// PE-signature: "PE\0\0"
				uint peSignature = br.ReadUInt32();
				if (peSignature != 0x00004550) // 'PE\0\0'
					return null;

				// COFF File Header: 2 (Machine) + 2 (Sections) + 4 (TimeDateStamp) ...
				// TimeDateStamp zit op: PE header + 8 bytes (na Machine + NumberOfSections)
				fs.Seek(peHeaderOffset + 8, SeekOrigin.Begin);
				// The stamp is read as seconds since 1970-01-01 UTC: 0 gives the epoch itself and
				// 86400 gives exactly one day later.
				uint timeDateStamp = br.ReadUInt32();

				// DateTime.UnixEpoch bestaat vanaf .NET Core 3.0/.NET 5
				var unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
				return unixEpoch.AddSeconds(timeDateStamp);
			}
		}

		/// <summary>
		/// Detecteert of het bestand een .NET-assembly is en probeert het TargetFramework te bepalen.
		/// </summary>
		/// <param name="filePath">Pad naar het bestand.</param>
		/// <param name="isDotNet">True als het bestand een .NET-assembly is.</param>
		/// <param name="targetFramework">Gedetecteerd TargetFramework (bijv. ".NETFramework,Version=v4.7.2").</param>
		private static void DetectDotNetAssembly(string filePath, out bool isDotNet,
		                                         out string targetFramework)
		{
			// Defaults are set first, so every exit path, including the empty catch, leaves both
			// out values defined.
			isDotNet = false;
			targetFramework = null;

			try
			{
				// 1) Probeer AssemblyName te lezen → faalt als geen .NET-assembly
				_ = AssemblyName.GetAssemblyName(filePath);
				// GetAssemblyName throws BadImageFormatException for a native DLL or EXE, which
				// lands in the first catch with isDotNet false.
				isDotNet = true;

				// 2) Nu de assembly laden en het TargetFramework-attribuut uitlezen
				var asm = Assembly.LoadFrom(filePath);
				var attrs = asm.GetCustomAttributes(typeof(TargetFrameworkAttribute), false);

				if (attrs != null && attrs.Length > 0)
				{
					// Only the first TargetFrameworkAttribute is used; an assembly without one
					// keeps targetFramework null.
					var tfAttr = (TargetFrameworkAttribute)attrs[0];
					targetFramework = tfAttr.FrameworkName;   
					// bijv. ".NETFramework,Version=v4.7.2"
				}
			}
			catch (BadImageFormatException)
			{
				// Geen .NET-assembly (bv. native DLL)
				isDotNet = false;
				targetFramework = null;
			}
			catch
			{
			}
		}


		private static void Log(string text)
		{
			// Calls made before the writer is opened or after it is disposed are dropped without
			// error.
			if (_log == null) return;

			_log.WriteLine(text);

		}

		/// <summary>
		/// Turns the executing assembly's version into a timestamp: Build counts days after
		/// 2000-01-01 and Revision counts two-second steps.
		/// </summary>
		private static string get_asm_date()
		{
			string format = "yyyy-MM-dd HH:mm:ss";

			Version version = Assembly.GetExecutingAssembly().GetName().Version;

			DateTime creation_date;

			DateTime basedate_2000_01_01 = new DateTime(2000, 01, 01);
			basedate_2000_01_01 = basedate_2000_01_01.AddDays(version.Build);

			// For example, Build 1 and Revision 1800 give one day plus 3600 seconds, which is
			// 01:00:00 on the second day after the base date.
			creation_date = basedate_2000_01_01.AddSeconds(version.Revision * 2);

			return creation_date.ToString(format);
		}

		private static void Check_of_progname(string filename)
		{
			// Both sides are uppercased, so "tool.EXE" on disk matches "Tool.exe" in the list.
			string file = Path.GetFileName(filename).ToUpper();

			for (int i = 0; i < number_of_progs; i++)
			{
				// The loop stops at the first match, so when a name appears twice in prognames
				// only the first entry is flagged and the duplicate is reported missing.
				if (prognames[i].ToUpper() == file)
				{
					prog_fnd[i] = 1;
					return;
				}
			}
		}

		/// <summary>
		/// Rebuilds the missing list from prog_fnd. For example, with expected names A, B and C and
		/// only B found, it returns "A" and "C" on separate lines and adds 2 to miscount.
		/// </summary>
		private static string Get_missing_progs()
		{
			missing_progs = "";

			for (int i = 0; i < number_of_progs; i++)
			{
				if (prog_fnd[i] != 1)
				{
					missing_progs = missing_progs + prognames[i] + Environment.NewLine;
					miscount++;
				}
			}

			return missing_progs;
		}
	}
}

/*
 * Prepares a per-user install after setup: it creates the Evriza folders under
 * LocalApplicationData, ensures two subkeys under HKCU\SOFTWARE and fills the Printer subkey with
 * paths and flags. It then records version, use count, country and reset values through the FB ini
 * calls, and merges an existing fabreasy.ini into those settings. Check_Ext then checks the pstill
 * printer install and its setup.ini, collecting its findings in a ListBox and writing them out as
 * CheckExtLog.txt. Main logs a failed registry step and returns early, skipping all later work. An
 * unexpected exception is logged and rethrown.
 */
using ObneVio;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Fabreasy_PostInstall
{
	internal class Program
	{
		private static void Main(string[] args)
		{
			Handtekening.Controleer();
			Foutvanger.Installeer("Fabreasy PostInstall", false);
			bool First_Install = true;
			string appl_dir = AppDomain.CurrentDomain.BaseDirectory;
			string localapplappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar;
			string fb = Path.Combine(localapplappdata, "Evriza");
			string p = "";
			string file_string = "";
			// Creates LocalAppData\Evriza and its Temp subfolder before any registry work;
			// CreateDirectory does nothing when a folder already exists.
			Directory.CreateDirectory(fb);
			p = Path.Combine(fb, "Temp");
			Directory.CreateDirectory(p);

			try
			{
				DateTime dt;
				dt = DateTime.Today;
				// p is reused here: from now on it holds today's date as yyyy-MM-dd, the fallback
				// value for VersionDate.
				p = dt.ToString("yyyy-MM-dd");
				RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", writable: true);
				if (registryKey != null)
				{
					// Creates the Printer subkey when it is missing; if it still cannot be opened,
					// the run is logged and ends before any later step.
					RegistryKey reg_OpenSubKey = registryKey.OpenSubKey("Evriza PDF Creator (Printer)", writable: true);
					if (reg_OpenSubKey == null)
					{
						First_Install = true;

						// nieuwe subkey maken
						RegistryKey key = registryKey.CreateSubKey("Evriza PDF Creator (Printer)");
						key.Close();
						registryKey = registryKey.OpenSubKey("Evriza PDF Creator (Printer)", writable: true);
						if (registryKey == null)
						{
							Log("sleutel 'Evriza PDF Creator (Printer)' kon niet worden gemaakt; volgende start opnieuw");
							return;
						}
					}

					// SOFTWARE is reopened because registryKey may have been replaced by a subkey
					// above.
					registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", writable: true);
					RegistryKey reg_OpenSubKeySettings = registryKey.OpenSubKey("Evriza PDF Creator (Settings)", writable: true);
					if (reg_OpenSubKeySettings == null)
					{
						First_Install = true;

						// nieuwe subkey maken
						RegistryKey key = registryKey.CreateSubKey("Evriza PDF Creator (Settings)");
						key.Close();
						registryKey = registryKey.OpenSubKey("Evriza PDF Creator (Settings)", writable: true);
						if (registryKey == null)
						{
							Log("sleutel 'Evriza PDF Creator (Settings)' kon niet worden gemaakt; volgende start opnieuw");
							return;
						}
					}

					// From here registryKey is the Printer subkey, opened writable, which receives
					// every value set below.
					registryKey = Registry.CurrentUser.OpenSubKey("SOFTWARE", writable: false);
					if (registryKey == null)
					{
						Log("HKCU\\SOFTWARE niet leesbaar; volgende start opnieuw");
						return;
					}
					registryKey = registryKey.OpenSubKey("Evriza PDF Creator (Printer)", writable: true);
					if (registryKey == null)
					{
						Log("'Evriza PDF Creator (Printer)' niet te openen; volgende start opnieuw");
						return;
					}

					// BaseDirectory ends in a separator, which is cut off; for example
					// ...\Build\Release\ gives file_string ...\Build\Release and release
					// "Release".
					file_string = appl_dir.Substring(0, appl_dir.Length - 1);
					int lastpos = file_string.LastIndexOf(@"\");
					string release = file_string.Substring(lastpos + 1);

					// The install path and EXE command are written only when the folder is not
					// named Release (case-insensitive) and Printerinstellingen.KoppelingWerkt
					// returns false.
					if (release.ToUpper() != "RELEASE" && !Printerinstellingen.KoppelingWerkt(registryKey))
					{
						registryKey.SetValue("InstallPath", file_string);
						registryKey.SetValue("BypassSaveAs", "1");
						file_string = "\"" + Path.Combine(file_string, "evriza_toolbar.exe") + "\" \"%1\"";
						registryKey.SetValue("EXE", file_string);
					}
					// An existing VersionDate is written back unchanged; today's date is stored
					// only when none exists yet.
					object value = registryKey.GetValue("VersionDate");
					if (value != null) p = value as string;
					registryKey.SetValue("VersionDate", p);
					registryKey.SetValue("LocalAppData", localapplappdata);
					registryKey.SetValue("OutputFile", Path.Combine(localapplappdata, "temp") + Path.DirectorySeparatorChar);
					registryKey.SetValue("ViewPDF", "1");
					registryKey.Close();
					string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ObneVio.dll");
					// Without ObneVio.dll next to the program, the user is told to reinstall and
					// the process ends with exit code 333.
					if (!File.Exists(dll))
					{
						MessageBox.Show("Some components are missing, reinstall !");
						Environment.Exit(333);
					}
					FB.IniFile(release);
					FB.Program_version_date("Version_PostInstall", get_asm_date());
					FB.Program_use_count("Version_PostInstall");
					FB.winivar("Loging", "First", DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss:fff"));
					// "zZz" is the default that marks a missing Opties/Country entry.
					string country = FB.linivar("Opties", "Country", "zZz");
					if (country == "zZz")
					{
						First_Install = true;
						country = getcountry();
						// Only these codes are kept; any other result of getcountry, such as 049
						// for a German culture, is stored as 001.
						if (country == "001" |
							country == "031" |
							country == "033" |
							country == "034" |
							country == "039" |
							country == "044" |
							country == "055" |
							country == "062" |
							country == "086"
							) FB.winivar("Opties", "Country", country);
						else { country = "001"; FB.winivar("Opties", "Country", country); }
					}
					if (First_Install) convert_ini();
					string check_update = FB.linivar("Product", "Version_Update", "");
					if (check_update != "") FB.winivar("Product", "Version_Update", "");
					check_update = FB.linivar("Product", "Version_UpdateID", "");
					if (check_update != "") FB.winivar("Product", "Version_UpdateID", "");
					FB.winivar("Version", "Current", @"----");
					FB.winivar("Version", "Next", @"----");
					FB.winivar("LicProc", "Message", @"");
					// Checkdated is set to 30 days before now, in dd-MM-yyyy format.
					FB.winivar("Run", "Checkdated", DateTime.Now.AddDays(-30).ToString("dd-MM-yyyy"));
					FB.Winivar_hash("LicProc", "Stop_Version", "0", "Forced_ToOld");
				}
			}
			catch (Exception ex)
			{
				// Rethrowing after logging lets the failure still end the process; the steps after
				// this block then do not run.
				Log("onverwachte fout: " + ex.Message);
				throw;
			}

			// Runs even when HKCU\SOFTWARE could not be opened, because only the early returns
			// inside the try skip it.
			string Start_stime = FB.Check_all_Files();
			FB.IniFile(null);
			FB.winivar("Run", "PostInstall", "1");
			Check_Ext();
			FB.winivar("Run", "PostInstall", "1");
			Check_Registry();
			Uitrolbeleid.Toepassen("eerste start");
		}

		// Log schrijft één regel PostInstall-voortgang naar het logbestand van de foutvanger.
		private static void Log( string regel )
		{
			// Log is called from Main only at the points where the run stops early or has failed.
			try
			{
				File.AppendAllText( Foutvanger.LogPad,
				                    DateTime.Now.ToString( "yyyy-MM-dd HH:mm:ss" ) + "  PostInstall: " + regel
				                     + Environment.NewLine );
			}
			catch ( Exception ) { }   // loggen mag nooit de installatie breken
		}

		private static string get_asm_date()
		{
			String format_string = "yyyy-MM-dd HH:mm:ss";
			Version version = Assembly.GetExecutingAssembly().GetName().Version;
			DateTime dt;

			dt = new DateTime(2000, 1, 1);
			// The version's Build number counts days from 2000-01-01 and its Revision counts
			// two-second steps; Revision 21600 gives 43200 seconds, so the time shown is 12:00:00.
			dt = dt.AddDays(version.Build);
			dt = dt.AddSeconds(version.Revision * 2);
			string dts = dt.ToString(format_string);
			return dts;
		}


		/// <summary>
		/// Copies each key of fabreasy.ini into the FB settings only when FB.linivar returns the
		/// default "xyxy" for that key, so values already set are kept; it always returns "".
		/// </summary>
		public static string convert_ini()
		{
			FB.IniFile(null);
			string fabreasy_ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza", "fabreasy.ini");
			if (File.Exists(fabreasy_ini))
			{
				string section = "";
				string[] content = System.IO.File.ReadAllLines(fabreasy_ini);
				foreach (string s in content)
				{
					if (s.Length == 0) continue;
					if (s.Substring(0, 1) == "[")
					{
						// A line starting with "[" becomes the current section, with its first and
						// last characters removed: "[Opties]" gives "Opties".
						section = s.Substring(1, s.Length - 2);
					}
					else
					{
						// Values are split at the first "=", so a value may itself contain "=";
						// lines without one are skipped.
						int equalpos = s.IndexOf("=");
						if (equalpos < 0) continue;
						string skey = s.Substring(0, equalpos);
						string value = s.Substring(equalpos + 1);
						string v = FB.linivar(section, skey, "xyxy");
						if (v == "xyxy") FB.winivar(section, skey, value);
					}
				}
			}
			return ("");
		}
		/// <summary>
		/// Maps the first two letters of the current culture's IETF tag to a three-digit code,
		/// defaulting to 001.
		/// </summary>
		public static string getcountry()
		{
			string country = "001";
			string lang = System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag.ToUpper();
			string ss = lang.Length < 2 ? "" : lang.Substring(0, 2);
			List<string> list = new List<string>();
			list.Add("001EN");  // default
			list.Add("007RU");
			list.Add("031NL");
			list.Add("033FR");
			list.Add("034ES");
			list.Add("039IT");
			list.Add("044EN");
			list.Add("049DE");
			list.Add("055PT");
			list.Add("062ID");
			list.Add("086ZH");

			// Each match overwrites country, so the last match in the list wins: "en-US" gives EN,
			// which matches both 001EN and 044EN, so the result is 044.
			foreach (string s in list)
			{ string l = s.Substring(3); if (ss == l) country = s.Substring(0, 3); }
			return country;
		}
		//===================================================================                          Fabreasy extended install
		private static string check_extended_parm()
		{
			// Returns the AtOptions value from HKCU\Software\pstill, or "" when the key or value
			// is missing or reading throws.
			Printerinstellingen.Controleer();
			try
			{
				RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"Software\pstill", false);
				object rV = rk?.GetValue("AtOptions");
				return rV == null ? "" : rV.ToString();
			}
			catch (Exception) { return ""; }
		}

		public static void Check_Registry()
		{
			// After FB.IniFile(null), passes three fixed names to FB.Del_Registry_key.
			FB.IniFile(null);
			FB.Del_Registry_key("CL_License");
			FB.Del_Registry_key("Position");
			FB.Del_Registry_key("Reclame");
		}

		/// <summary>
		/// lb is never shown; it only collects report lines, while fout collects error text for the
		/// final message box.
		/// </summary>
		public static void Check_Ext()
		{
			string ex_parm = check_extended_parm();
			ListBox lb = new System.Windows.Forms.ListBox();
			string result = "";
			string fout = "";
			string logdir = "";
			string instdir = "";
			string username = "";
			string argline = "";
			string commandline = "";
			string commandexe = "";

			username = Environment.UserName;
			string programmap = "";
			programmap = ProgramFilesx86();
			string localapplappdata = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\";
			// The path built from ProgramFilesx86 is kept in commandexe so it can be compared
			// later with the COMMAND entry from setup.ini.
			string bn = programmap + @"\fabreasy-printer\pstill\fabreasy_pstill.exe";
			if (File.Exists(bn)) { lb.Items.Add("Found : " + bn); instdir = programmap + @"\fabreasy-printer"; }
			if (!(File.Exists(bn))) { lb.Items.Add(bn + " Not Found"); fout += bn + " not found" + Environment.NewLine; }
			commandexe = bn;
			bn = programmap + @"\fabreasy-printer\setup.ini";
			if (!(File.Exists(bn))) { lb.Items.Add(bn + " not found"); fout += bn + " not found" + Environment.NewLine; }
			// All later checks, the message box and the log writes run only when setup.ini exists.
			if (File.Exists(bn))
			{
				lb.Items.Add("Found : " + bn); lb.Items.Add("");
				using (StreamReader streamReader = new StreamReader(bn))
				{
					string curLine;
					while ((curLine = streamReader.ReadLine()) != null)
					{
						// Prefixes are matched case-insensitively and the text after them is kept;
						// when a prefix occurs more than once, the last such line wins.
						if (curLine.ToUpper().StartsWith("COMMAND=")) { commandline = curLine.Trim(); commandline = commandline.Substring(8); lb.Items.Add(curLine); };
						if (curLine.ToUpper().StartsWith("ARGUMENTS=")) { argline = curLine.Trim(); argline = argline.Substring(10); lb.Items.Add(curLine); };
					}
				}
				lb.Items.Add(""); if (commandline != "") lb.Items.Add(commandline); else fout += " No Command line not found" + Environment.NewLine;
				if (argline != "") lb.Items.Add(argline); else fout += " No Argument line not found" + Environment.NewLine;
				if (File.Exists(commandline)) lb.Items.Add("Check 1 Command Line program found : " + commandline); else fout += "Command file program : " + commandline + " not found" + Environment.NewLine;
				if (commandline.ToUpper() == commandexe.ToUpper()) lb.Items.Add("Dir en command line exe zijn gelijk"); else lb.Items.Add("Dir en command line exe  ongelijk");
				lb.Items.Add("");
				// The temp folder is the text after "-T ", with @username@ replaced and cut before
				// " -o ": "-T C:\T\@username@ -o x" gives "C:\T\" followed by the user name.
				int pos1 = argline.IndexOf("-T ");
				string ltempdir = "";
				lb.Items.Add("Check 2 Argument temp dir checks");
				if (pos1 > -1)
				{
					ltempdir = argline.Substring(pos1 + 3);
					ltempdir = ltempdir.Replace("@username@", username);
					int pos2 = ltempdir.IndexOf(" -o ");
					if (pos2 > -1) ltempdir = ltempdir.Substring(0, pos2);
				}
				string temp_local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Temp";
				if (ltempdir.ToUpper() == temp_local.ToUpper()) lb.Items.Add("Argument Temp dir gelijk aan Windows Temp dir");
				argline = argline.Replace("@username@", username);
				if (argline.ToUpper().Contains(temp_local.ToUpper())) { lb.Items.Add("Argument Contains :" + temp_local); }
				else { lb.Items.Add("Argument Did not Contains :" + temp_local); };
				// Write_Test in LocalAppData\Temp writes the lines collected so far there.
				if (Directory.Exists(temp_local)) { lb.Items.Add("Argument temp dir Found      : " + temp_local); result = Write_Test(temp_local, lb); }
				else { lb.Items.Add("Argument temp dir Not_Found :" + temp_local); fout += "Argument temp directory not found " + temp_local + Environment.NewLine; }
				lb.Items.Add("");
				lb.Items.Add("Check 3 Registry entries");


				RegistryKey r2 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE", true);
				r2 = Registry.CurrentUser.OpenSubKey(@"SOFTWARE", false);
				if (r2 == null) lb.Items.Add("Registry Read of SoftwareKey failed");
				else
				{
					string fr = "Registry Read of Fabreasy OutputFile Failed.";
					r2 = r2.OpenSubKey("Evriza PDF Creator (Printer)", true);
					if (r2 == null) lb.Items.Add("Registry read of : Evriza PDF Creator (Printer) failed ");
					// OutputFile is read again through a fresh read-only key, separate from r2.
					string outfile = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\\" + "Evriza PDF Creator (Printer)", false).GetValue("OutputFile");
					if (outfile != null & outfile != "")
					{
						fr = "Registry Read of : Fabreasy Output directory = " + outfile;
						lb.Items.Add(fr);
						result = Write_Test(outfile, lb);
					}
					else
					{
						lb.Items.Add(fr);
					}
					lb.Items.Add("");
					logdir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza");
					bn = logdir + @"\CheckExtLog.txt";
					if (fout == "") lb.Items.Add("No errors found ");
				}
				if (fout != "")
				{
					lb.Items.Add("Errors found :");
					fout = "=======Post Install Errors ========" + Environment.NewLine +
						   fout;
					fout = Environment.NewLine +
						   fout + "=======Post Install errors ========";
					MessageBox.Show(fout, "Fabreasy_Postinstall");
				}
				// The last write goes to LocalAppData\Evriza, so that file holds every line
				// collected, including the results of the earlier write tests.
				result = Write_Test(logdir, lb);
			}
		}
		/// <summary>
		/// Replaces dirname\CheckExtLog.txt with the current ListBox lines; any exception turns
		/// into a failure line in both the list and the result.
		/// </summary>
		private static string Write_Test(string dirname, ListBox lb)
		{
			try
			{
				string fullname = dirname + @"\CheckExtLog.txt";
				File.Delete(fullname);
				StreamWriter streamWriter = new StreamWriter(fullname);
				foreach (var item in lb.Items)
				{
					streamWriter.WriteLine(item.ToString());
				}
				// The success line is added only after the lines are written, so it shows up in
				// later logs, not in this file.
				lb.Items.Add("Write test Succesful to file : " + dirname + @"\CheckExtLog.txt");
				streamWriter.Close();
				return "Write test Succesful to file : " + dirname + @"\CheckExtLog.txt";
			}
			catch
			{
				lb.Items.Add("Write test Failed    to file :" + dirname + @"\CheckExtLog.txt");
				return "Write test Failed    to file :" + dirname + @"\CheckExtLog.txt";
			}
		}

		/// <summary>
		/// Program Files folder for 32-bit programs
		/// </summary>
		/// <returns>ProgramFiles(x86) on a 64 bits OS, otherwise ProgramFiles</returns>
		private static string ProgramFilesx86()
		{
			// A 64-bit process, or a 32-bit process under WOW64 where PROCESSOR_ARCHITEW6432 is
			// set, gets ProgramFiles(x86).
			if (8 == IntPtr.Size
				|| (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))))
			{
				return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
			}
			return Environment.GetEnvironmentVariable("ProgramFiles");
		}
	}
}

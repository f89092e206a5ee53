/*
 * Collects recipients, subject, body lines and attachment paths, then opens a message in one of
 * two ways. SendMailPopup looks up the default mail client in the registry, starts Outlook first
 * when needed, builds a command line with MailArgumentsBuilder and launches the client.
 * SendMailDirect creates a mail item through Outlook COM automation and sends or displays it with
 * a deferred delivery time. Utils holds the registry paths and the temp folder cleanup the builder
 * uses. The Add methods must be called before either send method.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Forms;

namespace OpenMailNs
{
    internal class OpenMailMgr
    {
        private List<string> m_recipientTo = new List<string>();
        private List<string> m_recipientCc = new List<string>();
        private List<string> m_recipientBcc = new List<string>();
        private string m_subject;
        private List<string> m_attachments = new List<string>();
        private List<string> m_bodyLines= new List<string>();

        /// <summary>
        /// Null and empty values are ignored; AddSubject keeps the last non-empty value, and
        /// AddBodyLines stores the given list itself, replacing the current one.
        /// </summary>
        public void AddAttachment(string value) { if (value != null) if (value != "") m_attachments.Add(value); }
        public void AddRecipientTo(string value) { if (value != null) if (value != "") m_recipientTo.Add(value); }
        public void AddRecipientCC(string value) { if (value != null) if (value != "") m_recipientCc.Add(value); }
        public void AddRecipientBCC(string value) { if (value != null) if (value != "") m_recipientBcc.Add(value); }
        public void AddSubject(string value) { if (value != null) if (value != "") m_subject = value; }
        public void AddBodyLines(List<string> values) { m_bodyLines = values; }

        /// <summary>
        /// Milliseconds to wait for the launched client (20 s) and for Outlook to come up (30 s).
        /// </summary>
        private const int OVERDRACHT_MS = 20000;
        private const int OUTLOOK_START_MS = 30000;

        /// <summary>
        /// Always returns true; failures are reported in a message box, not thrown.
        /// </summary>
        public bool SendMailPopup()
        {
            try
            {
                string mailClientPath = "";
                MailClientType tp = DetectDefaultMailClient(ref mailClientPath);
                // Outlook is started and waited for only when the client path contains "OUTLOOK"
                // and no OUTLOOK process is running yet.
                if (mailClientPath.ToUpper().Contains("OUTLOOK"))
                    if (Process.GetProcessesByName("OUTLOOK").Count().Equals(0))
                        StartOutlookEnWacht();

                MailArgumentsBuilder maib = new MailArgumentsBuilder( tp);
                maib.To = m_recipientTo;
                maib.Cc = m_recipientCc;
                maib.Bcc = m_recipientBcc;

                maib.Subject = m_subject;

                maib.Attachments = m_attachments;

                string arguments = maib.Run(m_bodyLines);

                Process proces = Process.Start(mailClientPath, arguments);
                // Waits at most 20 seconds for the launched process to exit before returning.
                proces.WaitForExit(OVERDRACHT_MS);

            }
            catch( System.Exception e)
            {
                MessageBox.Show(e.Message, "Open Mail Error");
            }

            return true;
        }

        /// <summary>
        /// Starts Outlook, then polls every 250 ms for an OUTLOOK process with a visible main
        /// window. The stopwatch starts after WaitForInputIdle, so the total wait can approach 30 s
        /// plus 30 s. Every failure is swallowed and it returns without signalling whether Outlook
        /// came up.
        /// </summary>
        private static void StartOutlookEnWacht()
        {
            try
            {
                var p = Process.Start("outlook.exe");
                if (p == null) return;

                // optioneel: wacht tot het proces idle is (werkt meestal niet 100% betrouwbaar voor Outlook)
                try { p.WaitForInputIdle(OUTLOOK_START_MS); } catch { }

                // bepaal einde
                var sw = Stopwatch.StartNew();
                while (sw.ElapsedMilliseconds < OUTLOOK_START_MS)
                {
                    try
                    {
                        var procs = Process.GetProcessesByName("OUTLOOK"); // let op: exe-naam zonder .exe
                        foreach (var proc in procs)
                        {
                            if (proc.MainWindowHandle != IntPtr.Zero)
                            {
                                // Outlook staat open (zichtbaar venster)
                                return;
                            }
                        }
                    }
                    catch { /* proces op weg naar exit, doorlopen */ }

                    Thread.Sleep(250);
                }

                // klaar na timeout
            }
            catch
            {
                // kon niet starten
            }
        }

        /// <summary>
        /// delay is in minutes from now; a delay of 5 at 10:00 holds the message until 10:05.
        /// </summary>
        public bool SendMailDirect(int delay)
        {
            try
            {
                int delayInMinutes = delay;
                Microsoft.Office.Interop.Outlook.MailItem mailItem = this.CreateItem(OlItemType.olMailItem);
                mailItem.DeferredDeliveryTime = DateTime.Now;
                mailItem.Importance = OlImportance.olImportanceNormal;

                mailItem.DeferredDeliveryTime = DateTime.Now.AddMinutes(delayInMinutes);
                mailItem.Subject = m_subject;
                // To starts from an empty string so the loop can append to it; each address is
                // followed by ";".
                mailItem.To = "";
                foreach (string recipient in m_recipientTo)
                    if (recipient != "") mailItem.To += recipient + ";";
                foreach (string recipient in m_recipientCc)
                    if (recipient != "") mailItem.CC += recipient + ";";
                foreach (string recipient in m_recipientBcc)
                    if (recipient != "") mailItem.BCC += recipient + ";";

                foreach (string x in m_bodyLines)
                    mailItem.Body += x + Environment.NewLine;

                foreach (string attch in m_attachments)
                {
                    // olByValue embeds a copy of each file in the item.
                    mailItem.Attachments.Add((string)attch, (object)OlAttachmentType.olByValue, Type.Missing, Type.Missing);
                }

                // The following code toont the send dialoog
                if ((mailItem.To == null) | (mailItem.Subject == null) | (mailItem.Body == null))
                    mailItem.Display(Type.Missing);
                else
                    mailItem.Send();
            }
            catch (System.Exception exp)
            {
                // Any failure is rethrown as a new exception carrying only the inner message.
                throw new System.Exception("Evriza_mailer: Error occurred trying to Create an Outlook Email" + Environment.NewLine + exp.Message);
            }
            return true;
        }

        /// <summary>
        /// Creates an Outlook application object from its COM class id and asks it for a mail item;
        /// the dynamic result is converted to MailItem on return.
        /// </summary>
        private Microsoft.Office.Interop.Outlook.MailItem CreateItem(OlItemType olItemType)
        {
            Microsoft.Office.Interop.Outlook.Application x =
                (Microsoft.Office.Interop.Outlook.Application)
                Activator.CreateInstance(
                Type.GetTypeFromCLSID(new System.Guid("0006F03A-0000-0000-C000-000000000046")));

            dynamic x1 = x.CreateItem(Microsoft.Office.Interop.Outlook.OlItemType.olMailItem);
            return x1;
        }

        /// <summary>
        /// The client name is the default value of SOFTWARE\Clients\Mail, first under HKCU and then
        /// HKLM. Its shell\open\command line is split on '"', dropping empty parts, so
        /// "\"C:\\app.exe\" /x" yields the path C:\app.exe.
        /// </summary>
        private MailClientType DetectDefaultMailClient(ref string pathToExecutable)
        {
            string mailClientName = "";
            try
            {
                // A missing key makes OpenSubKey return null, and the resulting exception is
                // caught and treated as no client.
                mailClientName = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Clients\Mail").GetValue("", "");
            }
            catch
            {
                mailClientName = "";
            }
            
            if(mailClientName == null | mailClientName == "")
            {
                try
                {
                    mailClientName = (string)Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Clients\Mail").GetValue("");
                }
                catch
                {
                    mailClientName = "";
                }
            }
            if(mailClientName == null | mailClientName == "")
                throw new System.Exception("Could not detect an e-mail client on this computer.");

            string keyPath = string.Format(@"{0}\{1}\shell\open\command", Utils.HKCUMailPath, mailClientName);
            string commandLine = (string)Registry.GetValue(keyPath, "", null);
            if (string.IsNullOrEmpty(commandLine))
            {
                keyPath = string.Format(@"{0}\{1}\shell\open\command", Utils.HKLMMailPath, mailClientName);
                commandLine = (string)Registry.GetValue(keyPath, "", null);
            }

            // With no command line, the three known clients raise an error, while any other client
            // falls back to cmd.exe, which matches the generic provider's "/c start mailto:"
            // arguments.
            if (commandLine != null)
            {
                string[] splittedCmdLine = commandLine.Split(new char[] { '"' }, StringSplitOptions.RemoveEmptyEntries);

                if (splittedCmdLine.Length == 0)
                    throw new System.Exception(string.Format(
                    "Could not find path to the e-mail client {0}. Try to repair it from Control Panel and try again later.",
                    mailClientName));

                pathToExecutable = splittedCmdLine[0];
            }
            else if (mailClientName.CompareTo("Microsoft Outlook") == 0 || mailClientName.CompareTo("Mozilla Thunderbird") == 0 || mailClientName.CompareTo("Windows Live Mail") == 0)
                throw new System.Exception(string.Format(
                "Could not find path to the e-mail client {0}. Try to repair it from Control Panel and try again later.",
                mailClientName));
            else
                pathToExecutable = "cmd.exe";

            // Only these exact registry names select a specific provider; any other name becomes
            // Generic.
            if (mailClientName.CompareTo("Microsoft Outlook") == 0)
                return MailClientType.Outlook;
            else if (mailClientName.CompareTo("Mozilla Thunderbird") == 0)
                return MailClientType.Thunderbird;
            else if (mailClientName.CompareTo("Windows Live Mail") == 0)
                return MailClientType.WLM;
            else
                return MailClientType.Generic;
        }
    }

    internal class Utils
    {
        internal static string HKCUMailPath = "HKEY_CURRENT_USER\\SOFTWARE\\Clients\\Mail";
        internal static string HKLMMailPath = "HKEY_LOCAL_MACHINE\\SOFTWARE\\Clients\\Mail";
        internal static string HKCUTempFilePath = "HKEY_CURRENT_USER\\SOFTWARE\\Evriza PDF Creator (Printer)";
        /// <summary>
        /// Three hours: temp subfolders older than this are removed.
        /// </summary>
        internal static TimeSpan DefaultCleaupTimeSpan = new TimeSpan(3, 0, 0);

        /// <summary>
        /// Attributes are reset to Normal so read-only files can be deleted; subfolders are emptied
        /// recursively, then the now-empty folder is removed non-recursively.
        /// </summary>
        public static void DeleteDirectory(string directoryPath)
        {
            string[] files = System.IO.Directory.GetFiles(directoryPath);
            string[] dirs = System.IO.Directory.GetDirectories(directoryPath);

            foreach (string file in files)
            {
                System.IO.File.SetAttributes(file, System.IO.FileAttributes.Normal);
                System.IO.File.Delete(file);
            }

            foreach (string dir in dirs)
            {
                DeleteDirectory(dir);
            }

            System.IO.Directory.Delete(directoryPath, false);
        }

        /// <summary>
        /// Checks only the direct subfolders of containerPath; for example, a folder last written
        /// at 10:00 is deleted at 13:30 with a three-hour span, since 3.5 h is at least 3 h.
        /// </summary>
        public static void CleanupJunkDirectories(string containerPath, TimeSpan timeSpan)
        {
            // Fetch all the directories
            string[] dirs = Directory.GetDirectories(containerPath);
            // For each directory
            DateTime currentDateTime = DateTime.Now;
            foreach (string dir in dirs)
            {
                // Get the last write time of the directory
                DateTime dt = File.GetLastWriteTime(dir);

                // If the directory's last write time is older than the given timespan
                if ((currentDateTime - dt) >= timeSpan)
                    DeleteDirectory(dir);
            }

        }
    }
} // namespace

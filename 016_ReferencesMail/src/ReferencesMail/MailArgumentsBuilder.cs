/*
 * Builds the single command-line argument string that opens a mail client with a prepared message.
 * A provider chosen by client type supplies every fragment, and Run appends them in a fixed order:
 * start, To, Cc, Bcc, subject, body, an optional attachment, then end. Body lines that begin with
 * // or \\ after trimming are dropped. One attachment is passed by its own path; several are
 * copied into a new folder under the user's local temp area and zipped, and the zip is passed
 * instead. To, Cc, Bcc, Subject and Attachments must all be set before Run is called.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using OpenMailNs.ArgumentProviders;
using System.Security.Policy;
using System.Text;
using Microsoft.Win32;
using System.Windows.Forms;

namespace OpenMailNs
{
    internal class MailArgumentsBuilder
    {
        private MailClientType mailClient;

        public List<string> To { get; set; }
        public List<string> Cc { get; set; }
        public List<string> Bcc { get; set; }

        public string Subject { get; set; }

        public List<string> Attachments { get; set; }

        public MailArgumentsBuilder(MailClientType _mailClient)
        {
            mailClient = _mailClient;
        }

        /// <summary>
        /// The providers' fragments carry their own separators (for example "?" after To and
        /// "&amp;" after cc), so they only form a valid command line when appended in exactly this
        /// order.
        /// </summary>
        public string Run(List<string> bodyLines)
        {
            string tempZip = "";

            var arguments = new StringBuilder();
            var argumentHandler = MailClientArgumentProviderFactory.Create(mailClient);
            
            arguments.Append(argumentHandler.Start());
            arguments.Append(argumentHandler.To(this.To));
            arguments.Append(argumentHandler.Cc(this.Cc));
            arguments.Append(argumentHandler.Bcc(this.Bcc));
            arguments.Append(argumentHandler.Subject(this.Subject));
            arguments.Append(argumentHandler.StartBody());

            foreach (var line in bodyLines)
            {
                // The trimmed copy is used only to test for comment markers; the line appended to
                // the body is the original, with its leading and trailing whitespace kept.
                string l = line;

                l = l.Trim();
                if (l.StartsWith("//"))
                    continue;
                if (l.StartsWith(@"\\"))
                    continue;
                arguments.Append(argumentHandler.AddLine(line));
            }

            arguments.Append(argumentHandler.EndBody());
            
            // Attachments is read without a null check, so it must be an empty list rather than
            // null when there is nothing to attach.
            if (Attachments.Count == 1)
                tempZip = Attachments[0];
            else if (Attachments.Count > 1)
            {
                // tel records the last step reached, so the error box caption shows where the zip
                // step failed, for example "Zipper l=8" for a failed copy.
                int tel = 0;
                try
                {
                    tel = 1;
                    // The base folder comes from the LocalAppData value under HKCUTempFilePath,
                    // with "none" used when that value is absent.
                    string __tempZip = Path.Combine((string)Registry.GetValue(Utils.HKCUTempFilePath, "LocalAppData", "none"), "Temp", "Evriza");
                    Directory.CreateDirectory(__tempZip);
                    tel = 2;
                    string basepath = __tempZip;
                    tel = 3;
                    // Subfolders left by earlier calls are removed once they are three hours old
                    // (DefaultCleaupTimeSpan), so each run also clears out old zips.
                    Utils.CleanupJunkDirectories(basepath, Utils.DefaultCleaupTimeSpan);
                    tel = 4;
                    // A new GUID folder per call keeps repeated runs from reusing or overwriting
                    // each other's files.
                    string containerpath = Path.Combine(basepath, Guid.NewGuid().ToString());
                    // tempZip is set here, before the copy and zip steps, so a failure after this
                    // point still leaves it non-empty and the attachment step below still adds
                    // this path.
                    tempZip = Path.Combine(containerpath, "attachment.zip");
                    tel = 5;
                    string pdftmppath = Path.Combine(containerpath, "tmp");
                    tel = 6;
                    Directory.CreateDirectory(pdftmppath);
                    tel = 7;
                    if (!Directory.Exists(pdftmppath))
                        MessageBox.Show("Create Directory failed for : "+pdftmppath);
                    tel = 8;
                    foreach (string x in Attachments)
                        File.Copy(x, Path.Combine(pdftmppath, Path.GetFileName(x)));
                    tel = 9;
                    // The zip is written beside the tmp folder inside the container, which is why
                    // deleting tmp afterwards leaves the zip in place.
                    ZipFile.CreateFromDirectory(pdftmppath, tempZip);
                    tel = 10;
                    Utils.DeleteDirectory(pdftmppath);
                }
                catch (Exception e)
                {
                    // The error is shown and not rethrown, so Run still returns a command line,
                    // without a zip if tempZip is still empty.
                    MessageBox.Show(e.Message, "Zipper l=" + tel);
                }
            }

            if (tempZip != "")
                arguments.Append(argumentHandler.AddAttachment(tempZip));


            arguments.Append(argumentHandler.End());
            return arguments.ToString();
        }
    }
}

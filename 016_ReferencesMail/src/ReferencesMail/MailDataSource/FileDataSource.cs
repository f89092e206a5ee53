/*
 * Reads a message description from a text file: header lines up to the first SUBJECT line fill the
 * to, cc, bcc and subject fields, and every line after that becomes body text unchanged. The
 * getters return the internal lists themselves, not copies, and the attachment list is never
 * filled here, so it is always empty.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace OpenMailNs.MailDataSource
{
    internal class FileDataSource : IMailDataSource
    {
        private List<string> m_to = new List<string>();
        private List<string> m_cc = new List<string>();
        private List<string> m_bcc = new List<string>();
        private List<string> m_body = new List<string>();
        private List<string> m_attachments = new List<string>();
        /// <summary>
        /// Stays null when the file has no SUBJECT line.
        /// </summary>
        private string m_subject;

        #region IMailDataSource Members

        public void Compile(string strSource)
        {
            string[] content = File.ReadAllLines(strSource);
            // An explicit enumerator lets the second loop resume right after the subject line
            // instead of starting over.
            IEnumerator<string> lines = ((IEnumerable<string>)content).GetEnumerator();

            while (lines.MoveNext())
            {
                string l = lines.Current;
                l = l.Trim();
                if (l.StartsWith("//"))
                    continue;
                if (l.StartsWith(@"\\"))
                    continue;
                // One is added so that 0 means "no colon"; for "To:a@x" the colon is at 2 and the
                // value is taken from 3, giving "a@x". Text after the colon is not trimmed, so
                // "To: a@x" keeps the leading space.
                int indexOfFirstColon = l.IndexOf(":") + 1;
                if (indexOfFirstColon == 0)
                {
                    continue;
                }

                string key = l.ToUpper();
                // Keys are matched by prefix of the whole upper-cased line, so any line starting
                // with TO counts as a To line; BCC is still found because it does not start with
                // "CC".
                if (key.StartsWith("TO"))
                    this.m_to.Add(l.Substring(indexOfFirstColon));
                else
                if (key.StartsWith("CC"))
                    this.m_cc.Add(l.Substring(indexOfFirstColon));
                else
                if (key.StartsWith("BCC"))
                    this.m_bcc.Add(l.Substring(indexOfFirstColon));
                else
                if (key.StartsWith("SUBJECT")) { 
                    this.m_subject = l.Substring(indexOfFirstColon);
                    // Everything after the subject is body, including blank lines and lines that
                    // look like comments; with no SUBJECT line the body stays empty.
                    break;
                }
            }
            while (lines.MoveNext())
            {
                this.m_body.Add(lines.Current);
            }
        }

        public List<string> GetTo()
        {
            return this.m_to;
        }

        public List<string> GetCC()
        {
            return this.m_cc;
        }

        public List<string> GetBCC()
        {
            return this.m_bcc;
        }

        public string GetSubject()
        {
            return this.m_subject;
        }
        public List<string> GetBodyLines()
        {
            return this.m_body;
        }

        public List<string> GetAttachments()
        {
            return this.m_attachments;
        }


        #endregion
    }
}

/*
 * Four implementations of IMailClientArgumentProvider each turn recipients, subject, body lines
 * and an attachment path into command-line fragments for one kind of mail client, and the factory
 * picks one by MailClientType, falling back to the generic provider. Every fragment ends with the
 * separator the next one expects, so they rely on the builder's order: Start, To, Cc, Bcc,
 * Subject, StartBody, each line, EndBody, AddAttachment, End. The generic and WLM providers
 * percent-encode with Uri.EscapeDataString, the Outlook provider escapes only %, &, # and ", and
 * the Thunderbird provider writes values as they are apart from quotes in body lines.
 */
using System;
using System.Collections.Generic;

namespace OpenMailNs.ArgumentProviders
{
    /// <summary>
    /// Shapes a quoted mailto URL for cmd.exe, which DetectDefaultMailClient uses as the executable
    /// for clients it does not recognise.
    /// </summary>
    internal class GenericMailArgumentProvider : IMailClientArgumentProvider
    {
        public string Start()
        {
            return "/c start mailto:\"";
        }

        public string End()
        {
            return "\"";
        }

        /// <summary>
        /// Each address is escaped and followed by a comma, and the trailing comma is kept; ["a@x",
        /// "b@y"] gives "a%40x,b%40y,?".
        /// </summary>
        public string To(List<string> values)
        {
            string result = "";

            foreach (string s in values)
                result += string.Format("{0},", Uri.EscapeDataString(s));

            result += "?";

            return result;
        }

        public string Cc(List<string> values)
        {
            // "cc=" is emitted even for an empty list, giving "cc=&".
            string result = "cc=";

            foreach (string s in values)
                result += string.Format("{0},", Uri.EscapeDataString(s));

            result += "&";

            return result;
        }

        public string Bcc(List<string> values)
        {
            string result = "bcc=";

            foreach (string s in values)
                result += string.Format("{0},", Uri.EscapeDataString(s));

            result += "&";

            return result;
        }

        public string Subject(string value)
        {
            // Uri.EscapeDataString throws on null, so a subject that was never set makes this call
            // fail.
            return string.Format("subject={0}&", Uri.EscapeDataString(value));
        }

        public string AddAttachment(string path)
        {
           // Added after the body, so it starts with "&" to continue the query string.
           return string.Format("&Attachment=',{0}'", Uri.EscapeDataString(path));
        }

        public string StartBody()
        {
            return "body=";
        }

        public string EndBody()
        {
            return "";
        }

        public string AddLine(string value)
        {
            // Each line ends with an encoded CRLF, so line breaks survive inside the single URL.
            return string.Format("{0}%0D%0A", Uri.EscapeDataString(value));
        }
    }

    internal class MailClientArgumentProviderFactory
    {
        /// <summary>
        /// Any value other than the three named clients, including Generic, gets the mailto-based
        /// provider.
        /// </summary>
        public static IMailClientArgumentProvider Create(MailClientType mailClient)
        {
            switch (mailClient)
            {
                case MailClientType.Outlook:
                    return new OutlookArgumentProvider();
                case MailClientType.Thunderbird:
                    return new ThunderbirdArgumentProvider();
                case MailClientType.WLM:
                    return new WLMArgumentProvider();
                default:
                    return new GenericMailArgumentProvider();
            }
        }
    }

    /// <summary>
    /// Builds Outlook switches: everything from "/m" up to EndBody is one quoted mailto-style
    /// argument, and the attachment follows as a separate "/a" switch after that quote.
    /// </summary>
    internal class OutlookArgumentProvider : IMailClientArgumentProvider
    {
        public string Start()
        {
            return "/c ipm.note /m \"";
        }

        public string End()
        {
            // Empty because EndBody already closes the quote opened by Start, and the "/a" switch
            // must stay outside it.
            return "";
        }

        /// <summary>
        /// Addresses are joined with ";" and the trailing separator is trimmed; ["a", "b"] gives
        /// "a;b?".
        /// </summary>
        public string To(List<string> values)
        {
            string result = "";

            foreach (string s in values)
                result += string.Format("{0};", s);
            result = result.TrimEnd(new char[] { ';' });
            result += "?";

            return result;
        }

        public string Cc(List<string> values)
        {
            // An empty list emits nothing at all, unlike the other providers.
            if (values.Count == 0) return "";
            string result = "cc=";

            foreach (string s in values)
                result += string.Format("{0};", s);
            result = result.TrimEnd(new char[] { ';' });
            result += "&";

            return result;
        }

        public string Bcc(List<string> values)
        {
            if (values.Count == 0) return "";
            string result = "bcc=";

            foreach (string s in values)
                result += string.Format("{0};", s);
            result = result.TrimEnd(new char[] { ';' });
            result += "&";

            return result;
        }

        public string Subject(string value)
        {
            return string.Format("subject={0}&", Veilig(value));
        }

        /// <summary>
        /// "%" is replaced first so the "%" inside escapes added later is not escaped again; "50%
        /// &amp; more" becomes "50%25 %26 more". Null becomes an empty string.
        /// </summary>
        public static string Veilig(string value)
        {
            return (value ?? "")
                .Replace("%", "%25")
                .Replace("&", "%26")
                .Replace("#", "%23")
               .Replace("\"","%22");
        }

        public string AddAttachment(string value)
        {
            // The path is quoted but not escaped.
            return string.Format(" /a \"{0}\"", value);
        }

        public string StartBody()
        {
            return "body=";
        }

        public string EndBody()
        {
            return "\"";
        }

        public string AddLine(string value)
        {
            return string.Format("{0}%0D%0A", Veilig(value));
        }
}

    /// <summary>
    /// Builds a single quoted -compose argument of comma-separated key='value' pairs.
    /// </summary>
    internal class ThunderbirdArgumentProvider : IMailClientArgumentProvider
    {
        public string Start()
        {
            return "-compose \"";
        }

        public string End()
        {
            return "\"";
        }

        /// <summary>
        /// To separates addresses with commas, while Cc and Bcc below use semicolons; the trailing
        /// separator stays inside the quotes.
        /// </summary>
        public string To(List<string> values)
        {
            string result = "to='";

            foreach (string s in values)
                result += string.Format("{0},", s);

            result += "',";

            return result;
        }

        public string Cc(List<string> values)
        {
            string result = "cc='";

            foreach (string s in values)
                result += string.Format("{0};", s);

            result += "',";

            return result;
        }

        public string Bcc(List<string> values)
        {
            string result = "bcc='";

            foreach (string s in values)
                result += string.Format("{0};", s);

            result += "',";

            return result;
        }

        public string Subject(string value)
        {
            return string.Format("subject='{0}',", value);
        }

        public string StartBody()
        {
            return "body='";
        }

        public string EndBody()
        {
            return "'";
        }

        /// <summary>
        /// Lines are joined with &lt;BR&gt;, and quotes are turned into HTML entities so a ' or "
        /// in the text does not close the body='...' value or the outer quoted argument.
        /// </summary>
        public string AddLine(string value)
        {
            return string.Format("{0}<BR>", (value ?? "").Replace("\"", "&quot;").Replace("'", "&#39;"));
        }

        public string AddAttachment(string path)
        {
            // Follows the closing quote of the body, hence the leading comma.
            return string.Format(",attachment='{0}'", path);
        }
    }

    internal class WLMArgumentProvider : IMailClientArgumentProvider
    {
        public string Start()
        {
            return "/mailurl:\"";
        }

        public string End()
        {
            return "\"";
        }

        /// <summary>
        /// To addresses are escaped, while Cc and Bcc below are written as given.
        /// </summary>
        public string To(List<string> values)
        {
            string result = "mailto:";

            foreach (string s in values)
                result += string.Format("{0},", Uri.EscapeDataString(s)); 

            result += "?";

            return result;
        }

        public string Cc(List<string> values)
        {
            string result = "cc=";

            foreach (string s in values)
                result += string.Format("{0},", s);

            result += "&";

            return result;
        }

        public string Bcc(List<string> values)
        {
            string result = "bcc=";

            foreach (string s in values)
                result += string.Format("{0},", s);

            result += "&";

            return result;
        }

        public string Subject(string value)
        {
            return string.Format("subject={0}&", Uri.EscapeDataString(value));
        }

        public string StartBody()
        {
            return "body=";
        }

        public string EndBody()
        {
            return "";
        }

        public string AddLine(string value)
        {
            // The newline is added before escaping, so it reaches the client as %0A.
            string s = value+"\n";
            return System.Uri.EscapeDataString(s);
        }

        public string AddAttachment(string path)
        {
            // Attachments are not passed to this client; the fragment is always empty.
            return "";
        }
    }
}

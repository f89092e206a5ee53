/*
 * Declares a provider that turns each part of a mail (recipients, subject, body lines,
 * attachments, start and end markers) into a string.
 */
namespace OpenMailNs.ArgumentProviders
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal interface IMailClientArgumentProvider
    {
        string AddAttachment(string path);
        string AddLine(string value);
        string Bcc(List<string> value);
        string Cc(List<string> value);
        string End();
        string EndBody();
        string StartBody();
        string Start();
        string Subject(string value);
        string To(List<string> value);
    }
}

/*
 * Declares a source compiled from a string and read back as a subject plus lists of recipients,
 * attachments and body lines.
 */
namespace OpenMailNs.MailDataSource
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    internal interface IMailDataSource
    {
        void Compile(string strSource);
        List<string> GetAttachments();
        List<string> GetBCC();
        List<string> GetBodyLines();
        List<string> GetCC();
        string GetSubject();
        List<string> GetTo();
    }
}

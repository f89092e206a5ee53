/*
 * Enumerates mail client kinds; None is zero, so it is the enum's default value.
 */
namespace OpenMailNs
{
    using System.CodeDom.Compiler;
    using System.Runtime.CompilerServices;

    internal enum MailClientType
    {
        Generic = 4,
        None = 0,
        Outlook = 1,
        Thunderbird = 2,
        WLM = 3
    }
}

// Example of 016 ReferencesMail.dll: Mailvoorbeeld.exe <mail file> <document> <file>. FileDataSource reads the mail (lines
// TO:, CC:, BCC:, SUBJECT:, then the body); Converters turns the document into a PDF with the stand-in Word (stubs/Office);
// OpenMailMgr opens a new mail with that PDF and the file (two attachments: zipped) in the default mail client. When no
// mail client is registered, the stand-in (bin/thunderbird.exe: the Evriza.exe stand-in, which logs its arguments) is
// registered where OpenMailMgr looks: HKCU Software\Clients\Mail names it, HKLM ...\<name>\shell\open\command starts it.
using System;
using System.IO;
using Microsoft.Win32;
using OpenMailNs;
using OpenMailNs.MailDataSource;

static class Program
{
    static void Main(string[] args)
    {
        var mail = new FileDataSource();
        mail.Compile(args[0]);
        string pdf = Evriza.Converters.MS_Doc(Path.GetFullPath(args[1]));
        Console.WriteLine("PDF: " + pdf + " " + Evriza.Converters.LaatsteFout);

        const string Clients = @"SOFTWARE\Clients\Mail", Naam = "Mozilla Thunderbird";
        if ((Registry.CurrentUser.OpenSubKey(Clients)?.GetValue("") ?? Registry.LocalMachine.OpenSubKey(Clients)?.GetValue("")) == null)
        {
            Registry.CurrentUser.CreateSubKey(Clients).SetValue("", Naam);
            Registry.LocalMachine.CreateSubKey(Clients + @"\" + Naam + @"\shell\open\command")
                .SetValue("", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "thunderbird.exe") + "\" -compose \"%1\"");
        }

        var post = new OpenMailMgr();
        mail.GetTo().ForEach(post.AddRecipientTo);
        mail.GetCC().ForEach(post.AddRecipientCC);
        mail.GetBCC().ForEach(post.AddRecipientBCC);
        post.AddSubject(mail.GetSubject());
        post.AddBodyLines(mail.GetBodyLines());
        post.AddAttachment(pdf);
        post.AddAttachment(Path.GetFullPath(args[2]));
        post.SendMailPopup();
    }
}

using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ObneVio;

namespace RalviTra
{
    /// <summary>De taal van de sjabloonbewerker.</summary>
    public class dsem
    {
        public static string cur_land { get; set; }
    }

    /// <summary>
    /// Het e-mailbericht van een briefpapierset bewerken: ds.emailbody (de .txt van het label ds.lastlabel);
    /// bewaard als tekst en als RTF ernaast. Zonder eigen bericht begint het bij het standaardbericht van de taal.
    /// </summary>
    internal class EditBody : Dialoog
    {
        public List<string> AlleSets = new List<string>();
        public bool Opgeslagen;

        public EditBody() : base(Tekst("PFchaemabod", "E-mailbericht") + " - " + ds.lastlabel, 640, 460)
        {
            StartPosition = FormStartPosition.Manual;
            string pad = ds.emailbody;
            string standaard = Path.Combine(Path.GetDirectoryName(pad), "Email_user" + dsem.cur_land + ".txt");
            TextBox bericht = Voeg(new TextBox { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, Height = 360 });
            bericht.Text = File.Exists(pad) ? Mailsjabloon.LeesBestand(pad)
                : File.Exists(standaard) ? Mailsjabloon.LeesBestand(standaard) : "";
            Knop(Tekst("SR_PORTAAL_VWO_NEE", "Annuleren"), DialogResult.Cancel);
            Knop(Tekst("SR_BEWAAR", "Bewaren"), DialogResult.OK, () =>
            {
                File.WriteAllText(pad, bericht.Text, Encoding.Unicode);
                using (RichTextBox rtf = new RichTextBox { Text = bericht.Text })
                    rtf.SaveFile(Path.ChangeExtension(pad, ".rtf"), RichTextBoxStreamType.RichText);
                Opgeslagen = true;
                Sluit(DialogResult.OK);
            });
        }
    }
}

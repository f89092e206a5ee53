using System;
using System.IO;
using System.Windows.Forms;
using ObneVio;

namespace RensaRio
{
    /// <summary>
    /// Access to the per-set copy of the letter message, Email_user_&lt;set&gt;.txt,
    /// in the application's local data folder.
    /// </summary>
    public static class EmailSjabloon
    {
        private static string Map
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Evriza") + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>True when the set has a message file of its own.</summary>
        public static bool Bestaat(string set)
        {
            return !String.IsNullOrEmpty(set) && File.Exists(Map + "Email_user_" + set + ".txt");
        }

        /// <summary>
        /// The first lines of the set's message, for the preview beside the
        /// option.
        /// </summary>
        public static string Begin(string set, int regels)
        {
            if (String.IsNullOrEmpty(set)) return "";
            return Mailsjabloon.Voorbeeld(Map + "Email_user_" + set + ".txt", regels);
        }

        /// <summary>
        /// Opens the set's message for editing and returns whether it was saved.
        ///
        /// The dialog edits the language's file, Email_user&lt;land&gt;.txt. That
        /// file is set aside first. It is replaced by the set's own file when
        /// there is one, and it is put back afterwards. When the dialog reports
        /// Save, the result is copied to the set's own file, with an RTF copy
        /// beside it.
        /// </summary>
        public static bool Bewerken(string set)
        {
            if (String.IsNullOrEmpty(set)) return false;
            // With no country setting, "001" is used.
            string land = FB.linivar("Opties", "Country", "001");
            dsem.cur_land = land;
            ds.cur_land = land;
            string huidig = Map + "Email_user" + land + ".txt";
            string eigen = Map + "Email_user_" + set + ".txt";
            string bewaard = Map + "Email_user" + land + ".sav";
            string per;
            bool gezet = false;
            // The language's file is set aside while the dialog works on it and
            // put back afterwards, whatever the outcome.
            bool nieuw = !File.Exists(huidig);
            // The set's own file is only copied over the language file when that file was backed
            // up first, or did not exist. A failed backup therefore never overwrites it.
            if (!nieuw) gezet = Bestand.Kopieer(huidig, bewaard, true, out per);
            if ((gezet || nieuw) && File.Exists(eigen)) Bestand.Kopieer(eigen, huidig, true, out per);
            bool opgeslagen;
            using (var f = new edtemailForm())
            {
                f.HuidigeSet = set;
                // The dialog gets the saved original only when a backup was actually made.
                f.StandaardBestand = gezet ? bewaard : null;
                f.ShowDialog();
                opgeslagen = f.Opgeslagen;
            }
            if (opgeslagen && File.Exists(huidig))
            {
                Bestand.Kopieer(huidig, eigen, true, out per);
                try
                {
                    using (var box = new RichTextBox())
                    {
                        // The file is read as UTF-16 explicitly before being saved as RTF.
                        box.Text = File.ReadAllText(eigen, System.Text.Encoding.Unicode); // as LoadFile(UnicodePlainText), which Mono reads a byte a character
                        box.SaveFile(Map + "Email_user_" + set + ".rtf", RichTextBoxStreamType.RichText);
                    }
                }
                catch (Exception) { }
            }
            // If there was no language file before, the temporary one is deleted, so the set's
            // text does not become the language's default.
            if (gezet && File.Exists(bewaard))
            {
                Bestand.Kopieer(bewaard, huidig, true, out per);
                try { File.Delete(bewaard); } catch (Exception) { }
            }
            else if (nieuw)
            {
                try { File.Delete(huidig); } catch (Exception) { }
            }
            return opgeslagen;
        }
    }
}

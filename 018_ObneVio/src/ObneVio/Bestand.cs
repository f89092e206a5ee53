using System;
using System.IO;
using System.Threading;

namespace ObneVio
{
    /// <summary>
    /// Bestanden kopiëren, verplaatsen en vervangen met een paar nieuwe pogingen als het
    /// bestand even in gebruik is, en met een begrijpelijke reden als het niet lukt.
    /// </summary>
    public static class Bestand
    {
        /// <summary>
        /// Retry budget for IO and access errors: up to 4 tries with a 250 ms pause after each
        /// failure, so a locked file costs at most about one second of waiting.
        /// </summary>
        const int POGINGEN  = 4;
        const int WACHT_MS  = 250;

        /// <summary>
        /// Kopieert bron naar doel, tot 4 keer met 0,25 seconden wachten.
        /// </summary>
        public static bool Kopieer(string bron, string doel, bool overschrijven, out string fout)
        {
            fout = "";
            if (String.IsNullOrEmpty(bron) || String.IsNullOrEmpty(doel)) { fout = "leeg pad"; return false; }
            // A missing source gets the "not there" text, because Reden treats a null exception
            // the same as FileNotFoundException.
            if (!File.Exists(bron))                                      { fout = Reden(null, bron); return false; }
            return Probeer(() => File.Copy(bron, doel, overschrijven), doel, out fout);
        }

        /// <summary>
        /// Verplaatst bron naar doel: eerst verplaatsen, lukt dat niet dan kopiëren en
        /// verwijderen (elk met nieuwe pogingen).
        /// </summary>
        public static bool Verplaats(string bron, string doel, out string fout)
        {
            fout = "";
            if (String.IsNullOrEmpty(bron) || String.IsNullOrEmpty(doel)) { fout = "leeg pad"; return false; }
            if (!File.Exists(bron))                                      { fout = Reden(null, bron); return false; }

            // If Move fails after all retries, for example because doel already exists, the
            // fallback copies with overwriting on. Verplaats can therefore replace an existing
            // doel.
            if (Probeer(() => File.Move(bron, doel), doel, out fout)) return true;

            string eerdere;
            if (!Kopieer(bron, doel, true, out eerdere)) { fout = eerdere; return false; }
            // Even if the delete fails, the call still reports success, and bron may stay next to
            // the copy.
            try { File.Delete(bron); } catch (Exception) { /* de kopie staat er al */ }
            fout = "";
            return true;
        }

        /// <summary>
        /// Vervangt doel door het bestand bron.
        /// * doel bestaat niet → verplaatsen of kopiëren naar doel.
        /// * doel bestaat → eerst een kopie naast doel, die dan met File.Replace
        ///   de plaats van doel inneemt; lukt dat niet, dan verwijderen en verplaatsen.
        /// * bronVerplaatsen: bron wordt na afloop verwijderd.
        /// </summary>
        public static bool VervangDoor(string doel, string bron, bool bronVerplaatsen, out string fout)
        {
            fout = "";
            if (String.IsNullOrEmpty(bron) || String.IsNullOrEmpty(doel)) { fout = "leeg pad"; return false; }
            if (!File.Exists(bron))                                      { fout = Reden(null, bron); return false; }

            if (!File.Exists(doel))
                return bronVerplaatsen ? Verplaats(bron, doel, out fout) : Kopieer(bron, doel, false, out fout);

            // The copy goes into the same folder as doel so File.Replace can swap the two. An old
            // file with this name is overwritten, and the finally block always removes it.
            string naast = doel + ".fbnieuw";
            try
            {
                string eerdere;
                if (!Kopieer(bron, naast, true, out eerdere)) { fout = eerdere; return false; }

                // Vervangen zonder reservekopie.
                if (Probeer(() => File.Replace(naast, doel, null), doel, out fout))
                {
                    if (bronVerplaatsen) { try { File.Delete(bron); } catch (Exception) { } }
                    fout = "";
                    return true;
                }

                // Lukt Replace niet, dan doel verwijderen en de kopie verplaatsen.
                string naDoel;
                // Delete and Move are retried together. File.Delete does not throw for a file that
                // is already gone, so a retry after a failed Move goes straight on to the Move.
                if (!Probeer(() => { File.Delete(doel); File.Move(naast, doel); }, doel, out naDoel)) { fout = naDoel; return false; }

                if (bronVerplaatsen) { try { File.Delete(bron); } catch (Exception) { } }
                fout = "";
                return true;
            }
            finally
            {
                try { if (File.Exists(naast)) File.Delete(naast); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Only IOException (with subtypes such as FileNotFoundException) and
        /// UnauthorizedAccessException get a retry. Anything else stops at once. The last exception
        /// decides the message.
        /// </summary>
        static bool Probeer(Action actie, string doel, out string fout)
        {
            Exception ex = null;
            for (int poging = 0; poging < POGINGEN; poging++)
            {
                try { actie(); fout = ""; return true; }
                catch (IOException e)             { ex = e; Thread.Sleep(WACHT_MS); }
                catch (UnauthorizedAccessException e) { ex = e; Thread.Sleep(WACHT_MS); }
                catch (Exception e)               { ex = e; break; }   // wachten helpt hier niet
            }
            fout = Reden(ex, doel);
            return false;
        }

        /// <summary>
        /// De reden in gewone taal, op basis van de soort fout en de bestandsnaam.
        /// </summary>
        static string Reden(Exception ex, string pad)
        {
            string bestand = "";
            try { bestand = Path.GetFileName(pad ?? ""); } catch (Exception) { /* blijft leeg */ }

            // A null exception means the caller itself found the file missing.
            if (ex == null || ex is FileNotFoundException) return String.Format(T("BESTWEG", "Het bestand \"{0}\" is er niet."), bestand);
            if (ex is DirectoryNotFoundException)          return String.Format(T("BESTMAPWEG", "De map voor \"{0}\" bestaat niet; is de schijf of netwerkmap bereikbaar?"), bestand);
            if (ex is UnauthorizedAccessException)         return String.Format(T("BESTGEENRECHT", "Geen toestemming om \"{0}\" te schrijven."), bestand);
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so
            // they must be tested above this line or they would get the "in use" text.
            if (ex is IOException)                         return String.Format(T("BESTBEZET", "\"{0}\" is in gebruik door een ander programma. Sluit het daar en probeer het opnieuw."), bestand);

            return String.Format(T("BESTALGEMEEN", "\"{0}\" kon niet worden weggeschreven."), bestand);
        }

        // Vertaalde teksten via Teksten, met de Nederlandse tekst als terugval.
        static string T(string sleutel, string terugval) { return Teksten.T(sleutel, terugval); }
    }
}

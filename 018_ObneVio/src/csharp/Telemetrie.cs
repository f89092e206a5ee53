/*
 * Sends an error report to /foutmelding under ApiAdres.Stam on its own thread. Melding returns
 * without sending when the program name is empty or Wachtwoordportaal.Storing() is true. Otherwise
 * it builds the fields with Velden and posts them with a 3-second timeout. It then reports success
 * with ContactVanBuiten, or a WebException with StoringVanBuiten. Velden caps each field's length
 * and passes the kind and text through Foutmelding.Opschonen first.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace ObneVio
{
    // Foutmeldingen naar de eigen server. Het versturen gebeurt in een aparte draad, zodat een
    // melding het programma niet ophoudt.
    public static class Telemetrie
    {
        private const int TIMEOUT_MS = 3000;

        public static void Melding(string programma, string soort, string tekst)
        {
            try
            {
                if (String.IsNullOrEmpty(programma)) return;
                if (Wachtwoordportaal.Storing())
                {
                    // Ligt het eindpunt stil, dan zou een melding niets toevoegen en wel verkeer kosten.
                    Wachtwoordportaal.Log("melding: overgeslagen (storing)");
                    return;
                }
                Dictionary<String, String> velden = Velden(programma, soort, tekst);

                Thread t = new Thread(delegate()
                {
                    try
                    {
                        // TLS 1.2 is added to the enabled protocols rather than replacing them,
                        // and a failure to set it is ignored.
                        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
                        catch (Exception) { }
                        int code;
                        ApiHttp.Doe(ApiAdres.Stam + "/foutmelding", "POST", velden, TIMEOUT_MS, "YOUR_API_KEY", null, out code);
                        Wachtwoordportaal.ContactVanBuiten();
                    }
                    catch (WebException wx)
                    {
                        Wachtwoordportaal.StoringVanBuiten(wx);
                    }
                    catch (Exception) { }
                });
                // A foreground thread keeps the process alive until the post ends or times out, so
                // a report made just before exit still goes out.
                t.IsBackground = false;
                t.Name = "melding";
                t.Start();
            }
            catch (Exception) { }
        }

        public static Dictionary<String, String> Velden(String programma, String soort, String tekst)
        {
            return new Dictionary<String, String>
            {
                { "app", Kap(programma, 40) },
                { "versie", Kap(VersieVeilig(), 20) },
                { "soort", Kap(Foutmelding.Opschonen(soort), 120) },
                // Opgeschoond, anders gaan persoonsgegevens uit de melding naar buiten.
                { "melding", Kap(Foutmelding.Opschonen(tekst), 8000) },
                { "install", Aanbod.InstallId() }
            };
        }

        private static String VersieVeilig()
        {
            try { return "3.0.104"; }
            catch (Exception) { return "?"; }
        }

        private static string Kap(string s, int max)
        {
            s = s ?? "";
            // Null becomes "", and a longer string keeps its first max characters, e.g. a
            // 50-character name is cut to 40.
            return s.Length > max ? s.Substring(0, max) : s;
        }
    }
}

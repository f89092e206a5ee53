using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using ObneVio;
using TalbeNia.Signing;

namespace PDFixer.Ui2
{
    /// <summary>
    /// Ondertekenen met een eigen certificaat vanuit het opslaan-menu: kiezen
    /// (<see cref="CertificaatKiezer"/>) en daarna het opgeslagen bestand ondertekenen (PAdES),
    /// met de sleutel op de kaart of het token (PKCS#11, de PIN wordt gevraagd) of met een
    /// certificaat uit de Windows-winkel. Ondertekenen hoort bij SendReady: zonder die
    /// functie in de licentie staat het niet in het menu en gebeurt het niet.
    /// </summary>
    internal static class OndertekenActie
    {
        /// <summary>Wat de gebruiker in de kiezer koos.</summary>
        internal sealed class Opdracht
        {
            public CertKeuze Keuze;
            /// <summary>De geplaatste handtekening wordt het zichtbare ondertekeningsveld.</summary>
            public bool Zichtbaar;
        }

        private const string SECTIE = "Ondertekenen";

        public static bool Toegestaan()
        {
            try { return SetOndertekening.MagOndertekenen(); }
            catch (Exception) { return false; }
        }

        private static string T(string sleutel, string terugval)
        {
            try { string v = TekstFlyout.Vertaal(sleutel, terugval); return string.IsNullOrEmpty(v) ? terugval : v; }
            catch (Exception) { return terugval; }
        }

        /// <summary>
        /// Laat het certificaat kiezen; null bij annuleren. zichtbaarNaam is de naam van de
        /// geplaatste handtekening (null als er geen is).
        /// </summary>
        public static Opdracht Kies(IWin32Window eigenaar, string zichtbaarNaam)
        {
            if (!Toegestaan()) return null;
            using (var kiezer = new CertificaatKiezer(zichtbaarNaam))
            {
                if (kiezer.ShowDialog(eigenaar) != DialogResult.OK || kiezer.Keuze == null) return null;
                return new Opdracht { Keuze = kiezer.Keuze, Zichtbaar = zichtbaarNaam != null && kiezer.ZichtbaarGewenst };
            }
        }

        /// <summary>
        /// Ondertekent het bestand op zijn plek. geheim is het openwachtwoord van een beveiligd
        /// document (null of leeg als het niet beveiligd is). Onwaar als het niet gebeurde
        /// (PIN geannuleerd, kaart weg, fout); het bestand blijft dan zoals het was.
        /// </summary>
        public static bool Onderteken(IWin32Window eigenaar, string bestand, Opdracht opdracht, ZichtbaarBlok zichtbaar, string geheim)
        {
            if (!Toegestaan() || opdracht == null || opdracht.Keuze == null || string.IsNullOrEmpty(bestand)) return false;
            CertKeuze keuze = opdracht.Keuze;
            try
            {
                var opties = new SignOptions { Timestamp = true, Wachtwoord = geheim ?? "" };
                opties.TsaUrl = Settings.Get(SECTIE, "TsaUrl", opties.TsaUrl);
                string reden = Settings.Get(SECTIE, "Reden", "");
                if (reden.Length > 0) opties.Reason = reden;
                if (zichtbaar != null && zichtbaar.RectPt != null && zichtbaar.RectPt.Length == 4
                    && !string.IsNullOrEmpty(zichtbaar.BeeldPad) && File.Exists(zichtbaar.BeeldPad))
                {
                    opties.VisibleImage = File.ReadAllBytes(zichtbaar.BeeldPad);
                    opties.VisibleRect = (double[])zichtbaar.RectPt.Clone();
                    opties.PageIndex = Math.Max(0, zichtbaar.PaginaIndex);
                }

                byte[] bron = File.ReadAllBytes(bestand);
                byte[] ondertekend;
                if (keuze.Route == CertRoute.Kaart)
                {
                    using (var kaart = new KaartOndertekening(keuze.Kaart, null))
                    {
                        if (!kaart.Ontgrendel(eigenaar, PinVensterTeksten())) return false;
                        ondertekend = kaart.Onderteken(bron, opties);
                    }
                }
                else
                {
                    X509Certificate2 c = keuze.Windows;
                    if (c == null) return false;
                    opties.Name = c.GetNameInfo(X509NameType.SimpleName, false);
                    ondertekend = PadesSigner.Sign(bron, c, opties);
                }

                // Eerst naast het bestand schrijven, dan pas het origineel vervangen.
                string tijdelijk = bestand + ".ondertekend.tmp";
                File.WriteAllBytes(tijdelijk, ondertekend);
                File.Copy(tijdelijk, bestand, true);
                File.Delete(tijdelijk);
                CertificaatKiezer.OnthoudLaatste(keuze);
                return true;
            }
            catch (Exception ex)
            {
                Ui2Log.Fout("ondertekenen", ex);
                var kaartFout = ex as Pkcs11Exception;
                string tekst = kaartFout != null && kaartFout.Geblokkeerd
                    ? T("pin_blocked", new PinTeksten().Geblokkeerd)
                    : T("ui2_sign_fail", "Het ondertekenen is niet gelukt.") + "\n" + ex.Message;
                MessageBox.Show(eigenaar, tekst, T("ui2_sign_fail_title", "Ondertekenen"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        private static PinTeksten PinVensterTeksten()
        {
            var d = new PinTeksten();
            return new PinTeksten
            {
                Titel = T("pin_title", d.Titel),
                Uitleg = T("pin_intro", d.Uitleg),
                Kaart = T("pin_card", d.Kaart),
                Certificaat = T("pin_cert", d.Certificaat),
                Geldig = T("pin_valid", d.Geldig),
                Pincode = T("pin_pin", d.Pincode),
                Ok = T("pin_sign", d.Ok),
                Annuleren = T("pin_cancel", d.Annuleren),
                Tonen = T("pin_show", d.Tonen),
                TeKort = T("pin_short", d.TeKort),
                LaatstePoging = T("pin_lasttry", d.LaatstePoging),
                WeinigOver = T("pin_fewleft", d.WeinigOver),
                Geblokkeerd = T("pin_blocked", d.Geblokkeerd),
                ProfielVeilig = T("pin_profile_secure", d.ProfielVeilig),
                ProfielGewoon = T("pin_profile_common", d.ProfielGewoon)
            };
        }
    }
}

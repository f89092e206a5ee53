using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObneVio
{
    // Kleine, vanzelf verdwijnende melding na "Bewaren" — een uitgewist scherm
    // vertelt namelijk nooit of het opgeslagen werd.
    public class Bewaarmelder : Label
    {
        private static readonly Color Groen = Color.FromArgb(0, 140, 90);
        private static readonly Color Oranje = Color.FromArgb(190, 100, 0);

        private readonly Timer _timer = new Timer();
        private int _rechterRand = -1;   // >= 0: uitlijnen op deze rand

        public Bewaarmelder()
        {
            AutoSize = true;
            Visible = false;
            BackColor = Color.Transparent;
            ForeColor = Groen;
            _timer.Tick += (s, e) => { _timer.Stop(); Visible = false; };
        }

        public int RechterRand { get { return _rechterRand; } set { _rechterRand = value; Uitlijnen(); } }

        public void Toon(string tekst) { Zet("✓ " + tekst, Groen, 3000); }
        public void Toon() { Toon(null); }
        // Een bericht zonder vinkje, dat langer blijft staan.
        public void Meld(string tekst) { Zet(tekst, Groen, 4000); }
        public void Waarschuw(string tekst) { Zet(tekst, Oranje, 6000); }

        private void Zet(string tekst, Color kleur, int minimaal)
        {
            ForeColor = kleur;
            Text = tekst ?? "";
            Uitlijnen();
            Visible = true;
            BringToFront();
            _timer.Stop();
            _timer.Interval = Math.Min(12000, minimaal + 40 * Text.Length);
            _timer.Start();
        }

        private int _vrijLinks = -1;
        private int _rechtsMarge = -1;
        private int _boven = -1, _ruimte = -1;
        private int _uitwijkBoven = -1, _uitwijkLinks = -1;

        // De gewone hoogte, en de breedte die daar vrij is.
        public void NormalePlek(int boven, int ruimte)
        {
            _boven = boven;
            _ruimte = ruimte;
            Uitlijnen();
        }

        // Waar een melding heen gaat die breder is dan de vrije ruimte op de gewone plek.
        public void Uitwijk(int boven, int links)
        {
            _uitwijkBoven = boven;
            _uitwijkLinks = links;
            Uitlijnen();
        }

        // Gecentreerd in de ouder in plaats van links aangesloten, maar niet
        // links van de vrije rand en niet over de rechtermarge heen.
        public void Midden(int links, int rechtsMarge)
        {
            _vrijLinks = Math.Max(0, links);
            _rechtsMarge = Math.Max(0, rechtsMarge);
            _rechterRand = -1;
            Uitlijnen();
        }

        private void Uitlijnen()
        {
            if (_uitwijkBoven >= 0 && _ruimte >= 0 && Width > _ruimte)
            {
                Top = _uitwijkBoven;
                Left = _uitwijkLinks;
                return;
            }
            if (_boven >= 0) Top = _boven;
            if (_vrijLinks >= 0 && Parent != null)
            {
                int rechtsGrens = Parent.ClientSize.Width - _rechtsMarge;
                int gecentreerd = (Parent.ClientSize.Width - Width) / 2;
                Left = Math.Max(_vrijLinks, Math.Min(gecentreerd, rechtsGrens - Width));
                return;
            }
            if (_rechterRand >= 0) Left = _rechterRand - Width;
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Uitlijnen();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _timer.Dispose();
            base.Dispose(disposing);
        }
    }
}

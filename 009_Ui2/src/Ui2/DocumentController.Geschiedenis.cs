using System;
using System.Collections.Generic;
using System.Linq;

namespace PDFixer.Ui2
{
    // De geplaatste objecten per pagina en de ene geschiedenis over document- en objectstappen.
    public sealed partial class DocumentController
    {
        /// <summary>De objecten op een documentpagina (de lijst zelf; de canvas werkt erin).</summary>
        public List<PdfOverlayObject> OverlaysVan(int pagina)
        {
            if (!IsOpen || pagina < 1) return new List<PdfOverlayObject>();
            List<PdfOverlayObject> l;
            if (!_t.Overlays.TryGetValue(pagina, out l)) { l = new List<PdfOverlayObject>(); _t.Overlays[pagina] = l; }
            return l;
        }

        /// <summary>De ongedaan-maken-stapels van de objecten op een pagina.</summary>
        public OverlayCanvas.History ObjectGeschiedenis(int pagina)
        {
            OverlayCanvas.History h;
            if (!_t.Geschiedenis.TryGetValue(pagina, out h)) { h = OverlayCanvas.History.Nieuw(); _t.Geschiedenis[pagina] = h; }
            return h;
        }

        /// <summary>De pagina waar een objectgeschiedenis bij hoort.</summary>
        public int PaginaVan(OverlayCanvas.History h)
        {
            foreach (var kv in _t.Geschiedenis) if (ReferenceEquals(kv.Value, h)) return kv.Key;
            return HuidigePagina;
        }

        /// <summary>De canvas legde een objectstap vast (+1) of nam er een terug (-1).</summary>
        public void ObjectStap(OverlayCanvas.History h, int richting)
        {
            if (h == null || !IsOpen) return;
            if (richting > 0)
                NieuweStap(new Stap { Objecten = h, Pagina = PaginaVan(h), Wat = "Object" }, h);
            else
            {
                for (int i = _t.Terug.Count - 1; i >= 0; i--)
                    if (ReferenceEquals(_t.Terug[i].Objecten, h)) { _t.Terug.RemoveAt(i); break; }
                MeldGeschiedenis();
            }
        }

        /// <summary>Een nieuwe stap: alles wat opnieuw gedaan kon worden vervalt.</summary>
        private void NieuweStap(Stap s, OverlayCanvas.History behalve = null)
        {
            _t.Terug.Add(s);
            _t.Vooruit.Clear();
            if (!s.Document) _t.DocVooruit.Clear();
            foreach (var h in _t.Geschiedenis.Values) if (!ReferenceEquals(h, behalve)) h.WisRedo();
            MeldGeschiedenis();
        }

        public bool KanOngedaan { get { return IsOpen && _t.Terug.Count > 0; } }
        public bool KanOpnieuw { get { return IsOpen && _t.Vooruit.Count > 0; } }

        /// <summary>De stap die ongedaan (of opnieuw) aan de beurt is, of null.</summary>
        public Stap VolgendeStap(bool opnieuw)
        {
            if (!IsOpen) return null;
            var l = opnieuw ? _t.Vooruit : _t.Terug;
            return l.Count > 0 ? l[l.Count - 1] : null;
        }

        /// <summary>De stap is uitgevoerd: naar de andere stapel.</summary>
        public void StapUitgevoerd(Stap stap, bool opnieuw)
        {
            if (stap == null) return;
            var van = opnieuw ? _t.Vooruit : _t.Terug;
            var naar = opnieuw ? _t.Terug : _t.Vooruit;
            van.Remove(stap);
            naar.Add(stap);
            LaatsteOngedaanWat = stap.Wat;
            LaatsteOngedaanPagina = stap.Pagina;
            _t.Gewijzigd = true;
            MeldGeschiedenis();
        }

        /// <summary>Wat de laatst teruggedraaide of opnieuw gedane stap was, en op welke pagina.</summary>
        public string LaatsteOngedaanWat { get; private set; }
        public int LaatsteOngedaanPagina { get; private set; }

        /// <summary>De laatste documentbewerking terugdraaien: de vorige versie terugzetten.</summary>
        public bool BewerkingOngedaan() { return Verschuif(_t.DocTerug, _t.DocVooruit); }

        public bool BewerkingOpnieuw() { return Verschuif(_t.DocVooruit, _t.DocTerug); }

        /// <summary>De laatste stap van <paramref name="van"/> terugzetten; de huidige versie gaat naar <paramref name="naar"/>.</summary>
        private bool Verschuif(List<DocStap> van, List<DocStap> naar)
        {
            if (!IsOpen || van.Count == 0) return false;
            var s = van[van.Count - 1];
            van.RemoveAt(van.Count - 1);
            naar.Add(new DocStap { Data = _t.Data, Overlays = KopieOverlays(_t.Overlays), Wat = s.Wat, Pagina = s.Pagina });
            ZetTerug(s);
            return true;
        }

        private void ZetTerug(DocStap s)
        {
            _t.Data = s.Data;
            _t.Overlays.Clear();
            foreach (var kv in s.Overlays)
            {
                foreach (var o in kv.Value) o.PageNumber = kv.Key;
                _t.Overlays[kv.Key] = kv.Value;
            }
            if (_t.BriefpapierSet != null && _t.DocTerug.Count < _t.BriefpapierStap + 1) _t.BriefpapierSet = null;
            LaatCachesLos(_t);
            VulPaginaInfo(_t);
            _t.Gewijzigd = true;
            LaatsteOngedaanWat = s.Wat;
            LaatsteOngedaanPagina = s.Pagina;
            if (s.Pagina >= 1 && s.Pagina <= PaginaAantal) _t.Pagina = s.Pagina;
            else _t.Pagina = Math.Max(1, Math.Min(_t.Pagina, PaginaAantal));
            MeldDocument();
            MeldPagina();
        }
    }
}

/*
 * Turns a file into a captured page on the model document. Vang loads the file, merges it into the
 * model, captures a page and trims the model back to _paginas pages. It keeps each capture under
 * the file's full path, so a repeat call reuses it. On failure it returns 0 and puts the path in
 * Fout.
 */
using System.Collections.Generic;
using TalbeNia;

namespace ObneVio
{
    public sealed class Briefpapierlaag
    {
        private readonly PDFLibrary _d;
        private readonly int _model;
        private readonly int _paginas;
        private readonly Dictionary<string, int> _gevangen = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);

        public int Geladen { get; private set; }
        public string Fout = "";

        public Briefpapierlaag(PDFLibrary d, int model, int paginas)
        {
            _d = d;
            _model = model;
            _paginas = paginas;
        }

        public int Vang(string pad, bool zetOorsprong)
        {
            int capture;
            string sleutel = Sleutel(pad);
            // A repeat path returns the earlier capture without loading again. Paths are compared
            // case-insensitively after full-path expansion.
            if (_gevangen.TryGetValue(sleutel, out capture)) { _d.SelectDocument(_model); return capture; }

            if (string.IsNullOrEmpty(pad) || _d.LoadFromFile(pad, "") != 1)
            {
                Fout = pad ?? "";
                _d.SelectDocument(_model);
                return 0;
            }
            Geladen++;
            int nieuw = _d.SelectedDocument();
            if (zetOorsprong && _d.GetOrigin() == 0) _d.SetOrigin(1);
            _d.SelectDocument(_model);

            if (_d.MergeDocument(nieuw) != 1)
            {
                Fout = pad;
                try { _d.RemoveDocument(nieuw); } catch { }
                _d.SelectDocument(_model);
                return 0;
            }
            // The page at PageCount() after the merge is captured. The loop then deletes pages
            // from the end until the model is back to _paginas pages.
            capture = _d.CapturePage(_d.PageCount());
            if (capture == 0) { Fout = pad; return 0; }
            while (_d.PageCount() > _paginas) _d.DeletePages(_d.PageCount(), 1);
            _d.MarkeerCaptureAlsBriefpapier(capture);
            _gevangen[sleutel] = capture;
            return capture;
        }

        private static string Sleutel(string pad)
        {
            // If GetFullPath rejects a path, the raw text is used instead. Such a path is still
            // cached, just under its literal spelling.
            try { return System.IO.Path.GetFullPath(pad ?? ""); } catch { return pad ?? ""; }
        }
    }
}

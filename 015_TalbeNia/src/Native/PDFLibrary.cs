/*
 * Extends the PDFLibrary partial class with form-field widgets, link annotations, font scanning,
 * image embedding and page-tree editing, mostly working on the document held in the selected slot
 * _sel. Most public methods return 1, or a new id, on success and 0 on failure, and the image and
 * page-copy methods set _lastError when they catch an exception. Form fields are tracked in
 * _formFields by a 1-based id and found again through FieldDict. Images live in the slot's Draw
 * state, where one selected image is what DrawImage and FitImage place. Page copying, extraction,
 * insertion and moves edit Kids arrays and Count values directly and then call InvalidatePages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    public partial class PDFLibrary
    {
        // ---------- Formuliervelden ----------

        public int NewFormField(string title, int fieldType)
        {
            var p = Cur();
            // A current page with a real object number is required because both the widget's /P
            // entry and the page's /Annots array must refer to that page object.
            if (p == null || p.ObjNum == 0)
                return 0;

            var doc = _sel.Doc;
            // AcroForm is asked to create the form dictionary when it is missing, so the new field
            // always has a /Fields array to join.
            var acro = AcroForm(true);
            if (acro == null)
                return 0;

            // FieldType: 2 knop, 3 keuzelijst, overige tekst.
            var wd = new PdfDict();
            wd.Set("Type", new PdfName("Annot"));
            wd.Set("Subtype", new PdfName("Widget"));
            // Type codes map as 2 to a button, 3 to a choice field and any other value to a text
            // field, so an unknown code silently yields a text field.
            wd.Set("FT", new PdfName(fieldType == 2 ? "Btn" : fieldType == 3 ? "Ch" : "Tx"));
            wd.Set("T", new PdfString(title ?? ""));
            // The rectangle starts empty and only gets a real size through SetFormFieldBounds.
            wd.Set("Rect", new PdfArray(new double[] { 0, 0, 0, 0 }));
            // Annotation flag 4 is the Print bit, so the field also appears when the page is
            // printed.
            wd.Set("F", new PdfNumber(4));
            wd.Set("P", new PdfRef(p.ObjNum, 0));
            int wnum = doc.AddObject(wd);

            var fields = doc.Resolve(acro.Get("Fields")) as PdfArray;
            // An AcroForm without a /Fields entry, or with one that does not resolve to an array,
            // gets a new array set directly in the dictionary.
            if (fields == null) { fields = new PdfArray(); acro.Set("Fields", fields); }
            fields.Add(new PdfRef(wnum, 0));

            var annots = doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
            if (annots == null) { annots = new PdfArray(); p.Dict.Set("Annots", annots); }
            annots.Add(new PdfRef(wnum, 0));

            // Ids are Count + 1, so fields are numbered 1, 2, 3 in creation order; the id, not the
            // list position, is what FieldDict matches later.
            var f = new FormField { Id = _formFields.Count + 1, ObjNum = wnum };
            _formFields.Add(f);
            return f.Id;
        }

        public int FormFieldCount() => _formFields.Count;

        public string GetFormFieldTitle(int index)
        {
            var d = FieldDict(index);
            if (d == null) return "";
            // An unknown id, or a missing or non-string /T, yields an empty string rather than
            // null.
            var t = _sel.Doc.Resolve(d.Get("T")) as PdfString;
            return t != null ? t.Text : "";
        }

        /// <summary>
        /// Walks _formFields for the matching id and returns the widget dictionary from the
        /// selected document; returns null when the id is unknown, the object number is absent from
        /// Objects, or the object is not a dictionary.
        /// </summary>
        private PdfDict FieldDict(int i)
        {
            foreach (var f in _formFields)
                if (f.Id == i)
                    return _sel.Doc.Objects.ContainsKey(f.ObjNum) ? _sel.Doc.Objects[f.ObjNum] as PdfDict : null;
            return null;
        }

        public int SetFormFieldBounds(int index, double left, double top, double width, double height)
        {
            var d = FieldDict(index);
            if (d == null) return 0;

            var p = Cur();
            // RectBottomY needs a page height to turn a top coordinate into the lower edge that
            // PDF rectangles use; with no selected page the default page height stands in.
            double ph = p != null ? p.HeightPoints : PageHeightPt();
            double x0 = FromUnits(left);
            double w = FromUnits(width);
            double h = FromUnits(height);
            double y0 = RectBottomY(FromUnits(top), h, ph);

            // The rectangle is stored as lower-left and upper-right corners, e.g. x0 = 50, y0 =
            // 700, w = 100, h = 20 gives [50 700 150 720].
            d.Set("Rect", new PdfArray(new double[] { x0, y0, x0 + w, y0 + h }));
            return 1;
        }

        public int SetFormFieldValue(int index, string newValue)
        {
            var d = FieldDict(index);
            if (d == null) return 0;

            // A null value is stored as an empty string, so the field is cleared rather than left
            // with its old /V.
            d.Set("V", new PdfString(newValue ?? ""));

            // The form is not created here; NeedAppearances is raised only on an existing
            // AcroForm, asking viewers to build the field's look from /V since this code writes no
            // /AP.
            var acro = AcroForm(false);
            if (acro != null)
                acro.Set("NeedAppearances", PdfBool.True);
            return 1;
        }

        public int SetFormFieldTextSize(int index, double newTextSize)
        {
            var d = FieldDict(index);
            if (d == null) return 0;

            // The font is always reset to /Helv, so a standard font chosen earlier with
            // SetFormFieldStandardFont is replaced; "0 g" sets a black fill for the text.
            d.Set("DA", new PdfString("/Helv " + N(newTextSize) + " Tf 0 g"));
            return 1;
        }

        public int SetFormFieldStandardFont(int index, int standardFontID)
        {
            var d = FieldDict(index);
            // Ids 0 to 13 are accepted, matching the index range used on StdFontMetrics.BaseNames
            // in EnsureAcroFontResource.
            if (d == null || standardFontID < 0 || standardFontID > 13) return 0;

            // The font must exist under the form's /DR /Font before the new /DA names it,
            // otherwise the name in /DA would not resolve to a resource.
            EnsureAcroFontResource(standardFontID);

            // Grootte uit de bestaande DA (laatste getal voor Tf).
            var da = _sel.Doc.Resolve(d.Get("DA")) as PdfString;
            string size = "12";
            if (da != null)
            {
                string s = da.Text;
                // The size is the last token before " Tf": "/Helv 10 Tf 0 g" is cut to "/Helv 10",
                // split into ["/Helv", "10"], giving "10".
                int tf = s.IndexOf(" Tf");
                if (tf > 0)
                {
                    var parts = s.Substring(0, tf).Trim().Split(' ');
                    // At least two tokens are needed (font name plus size); otherwise, or when
                    // there is no /DA at all, the size stays at 12.
                    if (parts.Length >= 2) size = parts[parts.Length - 1];
                }
            }
            d.Set("DA", new PdfString("/" + AcroFontName(standardFontID) + " " + size + " Tf 0 g"));
            return 1;
        }

        public int SetFormFieldAlignment(int index, int alignment)
        {
            var d = FieldDict(index);
            if (d == null) return 0;
            d.Set("Q", new PdfNumber(alignment));
            return 1;
        }

        public int SetNeedAppearances(int newValue)
        {
            var acro = AcroForm(true);
            if (acro == null) return 0;
            acro.Set("NeedAppearances", PdfBool.Get(newValue != 0));
            return 1;
        }

        // Fontnaam in de DA-tekenreeks voor standaardfonts: "F<id>" (= resourcenaam).
        private static string AcroFontName(int stdId)
        {
            // The name serves both in the /DA text and as the key in /DR /Font, e.g. id 3 gives
            // "F3" in both places so the two stay linked.
            return "F" + stdId;
        }

        // Registreert het gekozen standaardfont als font-resource onder /DR /Font van het AcroForm.
        private void EnsureAcroFontResource(int stdId)
        {
            var doc = _sel.Doc;
            var acro = AcroForm(true);
            // Missing /DR and /Font dictionaries are created in place so the font can be
            // registered on a form that has none yet.
            var dr = doc.ResolveDict(acro.Get("DR"));
            if (dr == null) { dr = new PdfDict(); acro.Set("DR", dr); }
            var fonts = doc.ResolveDict(dr.Get("Font"));
            if (fonts == null) { fonts = new PdfDict(); dr.Set("Font", fonts); }

            string name = AcroFontName(stdId);
            // Each font id is registered only once; a second call for the same id returns here and
            // also skips the Helv check below.
            if (fonts.Has(name)) return;

            var fd = new PdfDict();
            fd.Set("Type", new PdfName("Font"));
            fd.Set("Subtype", new PdfName("Type1"));
            fd.Set("BaseFont", new PdfName(StdFontMetrics.BaseNames[stdId]));
            // Only ids below 12 get WinAnsiEncoding; ids 12 and 13 are written without an
            // /Encoding entry.
            if (stdId < 12) fd.Set("Encoding", new PdfName("WinAnsiEncoding"));
            fonts.Set(name, new PdfRef(doc.AddObject(fd), 0));

            // Zorg dat /Helv (standaard DA) ook blijft werken.
            if (!fonts.Has("Helv"))
            {
                var fh = new PdfDict();
                fh.Set("Type", new PdfName("Font"));
                fh.Set("Subtype", new PdfName("Type1"));
                fh.Set("BaseFont", new PdfName("Helvetica"));
                fh.Set("Encoding", new PdfName("WinAnsiEncoding"));
                fonts.Set("Helv", new PdfRef(doc.AddObject(fh), 0));
            }
        }

        public int SetFontFlags(int fixedPitch, int serif, int symbolic, int script, int italic, int allCap, int smallCap, int forceBold)
        {
            return 1; // zonder renderer geen doorwerkende vlaggen
        }

        // Scant de pagina-resources op font-namen (/Font); geeft het aantal (FindFonts).
        public int FindFonts()
        {
            // The list is cleared on every call, so results from an earlier page do not linger
            // when the new scan finds nothing.
            _foundFonts.Clear();
            var p = Cur();
            if (p == null)
            {
                return 0;
            }

            PdfDocument pdfDocument = _sel.Doc;
            // The page's own /Resources entry is tried first; when absent, the page's Resources
            // property serves as the fallback.
            PdfDict pdfDict = pdfDocument.ResolveDict(p.Dict.Get("Resources")) ?? ((p.Resources != null) ? pdfDocument.ResolveDict(p.Resources) : null);
            if (pdfDict == null)
            {
                return 0;
            }

            // Resource dictionaries already walked are recorded here so Form XObjects that share
            // resources, or refer back to each other, are not walked again.
            HashSet<PdfDict> seen = new HashSet<PdfDict>();
            CollectFonts(pdfDict, seen);
            return _foundFonts.Count;
        }

        /// <summary>
        /// Adds one entry per font dictionary in res, then descends into the resources of each Form
        /// XObject in res.
        /// </summary>
        private void CollectFonts(PdfDict res, HashSet<PdfDict> seen)
        {
            PdfDocument pdfDocument = _sel.Doc;
            PdfDict pdfDict = pdfDocument.ResolveDict(res.Get("Font"));
            if (pdfDict != null)
            {
                foreach (KeyValuePair<string, PdfObject> item in pdfDict.Items)
                {
                    PdfDict pdfDict2 = pdfDocument.ResolveDict(item.Value);
                    if (pdfDict2 != null)
                    {
                        // Without a /BaseFont the resource key itself is used as the font name.
                        string text = pdfDict2.NameValue("BaseFont") ?? item.Key;
                        int num = text.IndexOf('+');
                        // A subset prefix is stripped: "ABCDEF+Arial" gives "Arial"; a '+' at
                        // position 0 is kept because only positions above 0 count.
                        _foundFonts.Add((num > 0) ? text.Substring(num + 1) : text);
                    }
                }
            }

            PdfDict pdfDict3 = pdfDocument.ResolveDict(res.Get("XObject"));
            if (pdfDict3 == null)
            {
                return;
            }

            foreach (KeyValuePair<string, PdfObject> item2 in pdfDict3.Items)
            {
                PdfStream pdfStream = pdfDocument.Resolve(item2.Value) as PdfStream;
                // Only streams whose /Subtype is Form are searched; image XObjects and non-stream
                // entries are skipped.
                if (pdfStream != null && !(pdfStream.Dict.NameValue("Subtype") != "Form"))
                {
                    PdfDict pdfDict4 = pdfDocument.ResolveDict(pdfStream.Dict.Get("Resources"));
                    // seen.Add returns false for a dictionary already visited, which is what stops
                    // the recursion.
                    if (pdfDict4 != null && seen.Add(pdfDict4))
                    {
                        CollectFonts(pdfDict4, seen);
                    }
                }
            }
        }

        // Geeft een id voor de gevonden font (GetFontID).
        public int GetFontID(int index)
        {
            // Indexes are 1-based over the last FindFonts result; any index outside 1..Count
            // clears _foundSelected and gives 0.
            if (index < 1 || index > _foundFonts.Count)
            {
                _foundSelected = null;
                return 0;
            }

            // A valid index is offset by 100000, e.g. index 3 gives 100003.
            return 100000 + index;
        }

        // Voegt op de huidige pagina een link toe naar een andere pagina van het document.
        public int AddLinkToPage(double left, double top, double width, double height, int page, double position, int options)
        {
            var p = Cur();
            if (p == null)
                return 0;
            var doc = _sel.Doc;
            // The target page number is 1-based and must lie within the selected document.
            if (page < 1 || page > doc.PageCount)
                return 0;

            double x = FromUnits(left);
            double w = FromUnits(width);
            double h = FromUnits(height);
            // As with form fields, the top coordinate is turned into the rectangle's lower edge
            // using the current page's height.
            double y0 = RectBottomY(FromUnits(top), h, p.HeightPoints);

            var ad = new PdfDict();
            ad.Set("Type", new PdfName("Annot"));
            ad.Set("Subtype", new PdfName("Link"));
            ad.Set("Rect", new PdfArray(new double[] { x, y0, x + w, y0 + h }));
            // A zero border width keeps viewers from drawing a frame around the link area.
            ad.Set("Border", new PdfArray(new double[] { 0, 0, 0 }));
            var tgt = doc.Pages[page - 1];
            // The XYZ destination takes left, top and zoom; null left and zoom keep the viewer's
            // current values, and top is the position value passed through FromUnits alone, with
            // no page-height conversion.
            ad.Set("Dest", new PdfArray(
                new PdfObject[] { new PdfRef(tgt.ObjNum, 0), new PdfName("XYZ"), PdfNull.Instance,
                                  new PdfNumber(FromUnits(position)), PdfNull.Instance }));
            int anum = doc.AddObject(ad);

            var annots = doc.Resolve(p.Dict.Get("Annots")) as PdfArray;
            if (annots == null) { annots = new PdfArray(); p.Dict.Set("Annots", annots); }
            annots.Add(new PdfRef(anum, 0));

            return 1;
        }

        // ---------- Afbeeldingen ----------

        // AddImageFromFile: object voorbereiden (DCTDecode bij JPEG).
        public int AddImageFromFile(string fileName, int options)
        {
            // Any failure, whether reading the file or embedding it, gives error 4 and returns 0.
            try { return AddImageFromString(File.ReadAllBytes(fileName), options); }
            catch (Exception) { _lastError = 4; return 0; }
        }

        // AddImageFromString: afbeelding uit een bytebuffer.
        public int AddImageFromString(byte[] source, int options)
        {
            try
            {
                int wpx, hpx;
                // EmbedImage adds the image object to the selected document and reports its pixel
                // size, which ImageWidth, ImageHeight and FitImage use later.
                int num = EmbedImage(_sel.Doc, source, out wpx, out hpx);
                var img = new ImgRes
                {
                    Id = _sel.Draw.Images.Count + 1, ObjNum = num, WidthPx = wpx, HeightPx = hpx
                };
                _sel.Draw.Images.Add(img);
                // The newly added image becomes the selected one, so a following DrawImage places
                // it without a SelectImage call.
                _sel.Draw.SelectedImage = img.Id;
                return img.Id;
            }
            catch (Exception) { _lastError = 4; return 0; }
        }

        // SelectImage: die selectie blijft tot de volgende.
        public int SelectImage(int imageID)
        {
            foreach (var im in _sel.Draw.Images)
                if (im.Id == imageID) { _sel.Draw.SelectedImage = imageID; return 1; }
            return 0;
        }

        // ImageCount.
        public int ImageCount() => _sel.Draw.Images.Count;

        /// <summary>
        /// Returns the image whose id equals the selected id, or null when no image has that id.
        /// </summary>
        private ImgRes CurImage()
        {
            foreach (var im in _sel.Draw.Images)
                if (im.Id == _sel.Draw.SelectedImage) return im;
            return null;
        }

        /// <summary>
        /// Sizes are in pixels of the source image, not in page units.
        /// </summary>
        public int ImageWidth() => CurImage() != null ? CurImage().WidthPx : 0;
        public int ImageHeight() => CurImage() != null ? CurImage().HeightPx : 0;

        // DrawImage: plaatst de geselecteerde afbeelding in het opgegeven vak.
        public int DrawImage(double left, double top, double width, double height)
        {
            var im = CurImage();
            var b = Buf();
            // Both a selected image and a content buffer for the page are required; otherwise
            // nothing is drawn.
            if (im == null || b == null)
                return 0;
            double w = FromUnits(width), hgt = FromUnits(height);
            double x = Xpt(left);
            // The y of the top edge minus the height gives the lower edge, which the cm matrix
            // uses as the image origin.
            double bot = Ypt(top) - hgt;
            // The resource name is derived from the image's object number, so placing the same
            // image again reuses one /XObject entry.
            string res = EnsurePageResource("XObject", "FBim" + im.ObjNum, new PdfRef(im.ObjNum, 0));
            OpenGraphics(b);
            // The matrix [w 0 0 h x bot] stretches the image's unit square to w by h points with
            // its lower-left corner at (x, bot).
            b.Append(N(w)).Append(" 0 0 ").Append(N(hgt)).Append(' ').Append(N(x)).Append(' ')
             .Append(N(bot)).Append(" cm\n/").Append(res).Append(" Do\nQ\n");
            return 1;
        }


        // FitImage: schaalt de afbeelding proportioneel in het vak en lijnt haar uit.
        public int FitImage(double left, double top, double width, double height, int hAlign, int vAlign, int rotate)
        {
            var im = CurImage();
            // A missing image or zero pixel size returns 0 before the scale division.
            if (im == null || im.WidthPx <= 0 || im.HeightPx <= 0)
                return 0;
            double boxW = width, boxH = height;
            // The smaller ratio keeps the aspect ratio: a 200×100 pixel image in a 100×100 box
            // gives scale min(0.5, 1) = 0.5, so the drawn size is 100×50.
            double scale = Math.Min(boxW / im.WidthPx, boxH / im.HeightPx);
            double w = im.WidthPx * scale, hgt = im.HeightPx * scale;
            double x = left;
            // hAlign 1 centres and 2 aligns right; any other value keeps the left edge, e.g. width
            // 100 and drawn width 60 give an offset of 40 for right alignment.
            if (hAlign == 1) x = left + (boxW - w) / 2;
            else if (hAlign == 2) x = left + boxW - w;
            // vAlign 2 moves the image by the whole spare height and 1 by half of it; in the
            // 100×50 example, vAlign 1 gives an offset of 25.
            double yOffset = vAlign == 2 ? boxH - hgt : (vAlign == 1 ? (boxH - hgt) / 2 : 0);
            // The offset is added or subtracted depending on _origin, because top is measured in
            // the coordinate direction that setting selects.
            double y = _origin == 1 ? top + yOffset : top - yOffset;
            return DrawImage(x, y, w, hgt);
        }

        // ---------- Afbeeldingen insluiten ----------

        internal static int EmbedImage(PdfDocument doc, byte[] source, out int wpx, out int hpx)
        {
            // The first two bytes FF D8 are the JPEG start-of-image marker; every other input goes
            // through the bitmap decoder.
            if (source.Length > 3 && source[0] == 0xFF && source[1] == 0xD8)
                return EmbedJpeg(doc, source, out wpx, out hpx);
            return EmbedViaBitmap(doc, source, out wpx, out hpx);
        }

        // DCTDecode: de JPEG ongewijzigd erin plakken (CMYK krijgt een Decode-vlag).
        internal static int EmbedJpeg(PdfDocument doc, byte[] jpeg, out int wpx, out int hpx)
        {
            int comps;
            bool adobe;
            // The header gives the pixel size and component count used for /Width, /Height and
            // /ColorSpace.
            ParseJpegHeader(jpeg, out wpx, out hpx, out comps, out adobe);
            var d = new PdfDict();
            d.Set("Type", new PdfName("XObject"));
            d.Set("Subtype", new PdfName("Image"));
            d.Set("Width", new PdfNumber(wpx));
            d.Set("Height", new PdfNumber(hpx));
            d.Set("BitsPerComponent", new PdfNumber(8));
            // Four components map to CMYK and one to gray; any other count is declared as RGB.
            d.Set("ColorSpace", new PdfName(comps == 4 ? "DeviceCMYK" : (comps == 1 ? "DeviceGray" : "DeviceRGB")));
            if (comps == 4 && adobe) // Adobe-JPEG: inversie nodig (het gangbare Decode)
                d.Set("Decode", new PdfArray(new double[] { 1, 0, 1, 0, 1, 0, 1, 0 }));
            d.Set("Filter", new PdfName("DCTDecode"));
            // /Length is the raw JPEG size because the bytes are stored without re-encoding.
            d.Set("Length", new PdfNumber(jpeg.Length));
            return doc.AddObject(new PdfStream(d, jpeg));
        }

        // JPEG-header doorlopen tot het eerste frame (SOF0..SOF15, niet DHT/JPG/DAC).
        private static void ParseJpegHeader(byte[] j, out int w, out int h, out int comps, out bool adobe)
        {
            w = h = 0;
            comps = 3;
            adobe = false;
            // Scanning starts at 2 to skip the start-of-image marker already checked by
            // EmbedImage.
            int i = 2;
            while (i + 3 < j.Length)
            {
                // Bytes that are not FF are stepped over one at a time until a marker start is
                // found.
                if (j[i] != 0xFF) { i++; continue; }
                byte marker = j[i + 1];
                // These markers carry no length field, so only their two marker bytes are skipped.
                if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { i += 2; continue; }
                // The segment length is big-endian and includes its own two bytes, which is why
                // the next marker lies at i + 2 + segLen.
                int segLen = (j[i + 2] << 8) | j[i + 3];
                // Markers C0 to CF are frame headers except C4, C8 and CC, which the check
                // excludes.
                bool sof = marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;
                if (sof)
                {
                    // In a frame header the byte at i + 4 is the sample precision, followed by
                    // height, width and component count.
                    h = (j[i + 5] << 8) | j[i + 6];
                    w = (j[i + 7] << 8) | j[i + 8];
                    comps = j[i + 9];
                    return;
                }
                // An APP14 segment (marker EE) whose identifier bytes match sets the flag that
                // EmbedJpeg uses for CMYK inversion.
                if (marker == 0xEE && segLen >= 7 && j[i + 4] == 0x41 && j[i + 5] == 0x64 && j[i + 6] == 0x6F && j[i + 7] == 0x62 && j[i + 8] == 0x65)
                    adobe = true;
                // Reaching the start-of-scan marker without a frame header ends the search with
                // the exception below.
                if (marker == 0xDA) break; // scan-data begint: geen SOF gevonden
                i += 2 + segLen;
            }
            throw new PdfException("JPEG-header (SOF) niet gevonden");
        }

        // Overige bronformaten via de beelddecoder naar RGB + /SMask.
        internal static int EmbedViaBitmap(PdfDocument doc, byte[] source, out int wpx, out int hpx)
        {
            // Decoding failures surface as exceptions, which the calling image methods turn into
            // error 4.
            var bmp = Beelddecoder.NaarBgra(source);
            wpx = bmp.Breedte; hpx = bmp.Hoogte;
            int npix = wpx * hpx;
            var rgb = new byte[npix * 3];
            var mask = new byte[npix];
            bool hasAlpha = false;
            var buf = bmp.Pixels;
            int n = 0;
            for (int row = 0; row < hpx; row++)
            {
                // Rows are addressed by Stride, so any padding at the end of a decoded row is
                // skipped.
                int off = row * bmp.Stride;
                for (int x = 0; x < wpx; x++)
                {
                    int q = off + x * 4;
                    // Each pixel is read as four bytes with red at offset 2 and blue at offset 0,
                    // so they are swapped into RGB order.
                    rgb[n * 3] = buf[q + 2]; rgb[n * 3 + 1] = buf[q + 1]; rgb[n * 3 + 2] = buf[q];
                    byte a = buf[q + 3];
                    mask[n] = a;
                    // A single pixel that is not fully opaque is enough to emit a soft mask for
                    // the whole image.
                    if (a != 255) hasAlpha = true;
                    n++;
                }
            }
            var d = new PdfDict();
            d.Set("Type", new PdfName("XObject"));
            d.Set("Subtype", new PdfName("Image"));
            d.Set("Width", new PdfNumber(wpx));
            d.Set("Height", new PdfNumber(hpx));
            d.Set("BitsPerComponent", new PdfNumber(8));
            d.Set("ColorSpace", new PdfName("DeviceRGB"));
            d.Set("Filter", new PdfName("FlateDecode"));
            if (hasAlpha)
            {
                var ad = new PdfDict();
                ad.Set("Type", new PdfName("XObject"));
                ad.Set("Subtype", new PdfName("Image"));
                ad.Set("Width", new PdfNumber(wpx));
                ad.Set("Height", new PdfNumber(hpx));
                ad.Set("BitsPerComponent", new PdfNumber(8));
                ad.Set("ColorSpace", new PdfName("DeviceGray"));
                ad.Set("Filter", new PdfName("FlateDecode"));
                byte[] ac = Filters.FlateEncode(mask);
                ad.Set("Length", new PdfNumber(ac.Length));
                int anum = doc.AddObject(new PdfStream(ad, ac));
                d.Set("SMask", new PdfRef(anum, 0));
            }
            byte[] cd = Filters.FlateEncode(rgb);
            d.Set("Length", new PdfNumber(cd.Length));
            return doc.AddObject(new PdfStream(d, cd));
        }

        // ---------- Paginalijst parsen ("1-3,7,15-16") ----------

        private static List<int> ParseRange(string rangeList, int pageCount)
        {
            // Entries are separated by commas or semicolons, and any entry that fails to parse is
            // skipped without error.
            var pages = new List<int>();
            if (string.IsNullOrEmpty(rangeList))
                return pages;
            foreach (var raw in rangeList.Split(new[] { ',', ';' }))
            {
                var spec = raw.Trim();
                if (spec.Length == 0)
                    continue;
                int dash = spec.IndexOf('-');
                // A dash at position 0 is not a range separator; such an entry falls through to
                // the single-number branch, where a negative number fails the bounds check.
                if (dash > 0)
                {
                    int a, b;
                    if (int.TryParse(spec.Substring(0, dash).Trim(), out a) &&
                        int.TryParse(spec.Substring(dash + 1).Trim(), out b))
                    {
                        // Reversed and out-of-range bounds are normalised: with 5 pages, "7-3"
                        // gives 3..5 and "0-2" gives 1..2.
                        int lo = Math.Max(1, Math.Min(a, b));
                        int hi = Math.Min(pageCount, Math.Max(a, b));
                        for (int i = lo; i <= hi; i++)
                            pages.Add(i);
                    }
                }
                else
                {
                    int p;
                    // Single numbers outside 1..pageCount are dropped, and duplicates are kept, so
                    // "2,2" yields [2, 2].
                    if (int.TryParse(spec, out p) && p >= 1 && p <= pageCount)
                        pages.Add(p);
                }
            }
            return pages;
        }

        // Pagina's uit een ander document aan het actieve document koppelen: de gekozen pagina's
        // worden met hun objecten gekopieerd en achteraan in de paginaboom van het doel geplaatst.
        public int CopyPageRanges(int documentID, string rangeList)
        {
            Slot sourceSlot = null;
            // The source document is found by slot id; with no match, 0 is returned without
            // setting an error.
            foreach (var d in _docs)
                if (d.Id == documentID)
                    sourceSlot = d;
            if (sourceSlot == null)
                return 0;
            try
            {
                // Both slots go through FlushDrawing before any page is read or appended.
                FlushDrawing(sourceSlot);
                FlushDrawing(_sel);
                var source = sourceSlot.Doc;
                var pageNumbers = ParseRange(rangeList, source.PageCount);
                // A list that yields no valid page numbers returns 0 and leaves the destination
                // unchanged.
                if (pageNumbers.Count == 0)
                    return 0;
                AppendSelectedPages(_sel.Doc, source, pageNumbers);
                // The page tree was edited in place, so the page list must be invalidated before
                // it is used again.
                _sel.Doc.InvalidatePages();
                return 1;
            }
            catch (Exception) { _lastError = 8; return 0; }
        }

        // Pagina's uit het actieve document naar een NIEUW document overnemen en dat selecteren;
        // het origineel blijft ongewijzigd.
        public int ExtractPageRanges(string rangeList)
        {
            try
            {
                FlushDrawing(_sel);
                var pageNumbers = ParseRange(rangeList, _sel.Doc.PageCount);
                if (pageNumbers.Count == 0)
                    return 0;
                var target = PdfDocument.CreateNew(DefaultPageWidth, DefaultPageHeight);
                // RemoveAllPages empties whatever tree CreateNew produced so the new document
                // holds only the extracted pages.
                RemoveAllPages(target);
                AppendSelectedPages(target, _sel.Doc, pageNumbers);
                target.InvalidatePages();
                // The new document gets the next slot id and becomes the selected one; the source
                // slot stays open and unchanged.
                var slot = new Slot { Id = _nextId++, Doc = target };
                _docs.Add(slot);
                _sel = slot;
                return 1;
            }
            catch (Exception) { _lastError = 8; return 0; }
        }

        // Verwijdert alle kinderen uit de paginaboom.
        private void RemoveAllPages(PdfDocument doc)
        {
            var cat = doc.Catalog;
            var pgRoot = doc.ResolveDict(cat.Get("Pages"));
            // Only the root's own Kids are cleared and its Count reset to 0; other page objects
            // remain in the document's object table.
            var kids = doc.Resolve(pgRoot.Get("Kids")) as PdfArray;
            if (kids != null)
                kids.Items.Clear();
            pgRoot.Set("Count", new PdfNumber(0));
            doc.InvalidatePages();
        }

        // Alle paginanummers van doc op volgorde ophalen.
        private static List<int> AllPageNumbers(PdfDocument doc)
        {
            // Returns 1..PageCount in order, e.g. [1, 2, 3] for a three-page document.
            var list = new List<int>(doc.PageCount);
            for (int i = 1; i <= doc.PageCount; i++)
                list.Add(i);
            return list;
        }

        // Kopieert de gekozen pagina's van src (met hun objectgraaf) achteraan in de paginaboom van dst;
        // overgeërfde MediaBox, Resources en Rotate worden op de kopie zelf gezet.
        private static void AppendSelectedPages(PdfDocument dst, PdfDocument src, List<int> pageNumbers)
        {
            var dstCat = dst.Catalog;
            if (dstCat == null)
                throw new PdfException("doeldocument zonder Catalog");
            var dstPages = dstCat.Get("Pages");
            var dstRoot = dst.ResolveDict(dstPages);
            if (dstRoot == null)
                throw new PdfException("doeldocument zonder paginaboom");
            var kids = dst.Resolve(dstRoot.Get("Kids")) as PdfArray;
            if (kids == null)
            {
                kids = new PdfArray();
                dstRoot.Set("Kids", kids);
            }
            // The same memo dictionary is handed to every CopyGraph call in this batch, so its
            // object mapping carries over from page to page.
            var memo = new Dictionary<int, int>();
            int added = 0;
            foreach (var pn in pageNumbers)
            {
                // Numbers outside the source range are skipped instead of failing the whole copy.
                if (pn < 1 || pn > src.PageCount)
                    continue;
                var srcPage = src.Pages[pn - 1];
                var newRef = CopyGraph(src, new PdfRef(srcPage.ObjNum, 0), dst, memo) as PdfRef;
                if (newRef == null)
                    continue;
                var newDict = dst.ResolveDict(newRef);
                if (newDict != null)
                {
                    // The copy is hung directly under the destination root, so Parent is set to
                    // the Catalog's Pages entry.
                    newDict.Set("Parent", dstPages);
                    // Attributes the source page may have inherited from its old tree are put on
                    // the copy, since the new parent does not supply them.
                    if (!newDict.Has("MediaBox"))
                        newDict.Set("MediaBox", srcPage.MediaBox);
                    if (!newDict.Has("Resources") && srcPage.Resources != null)
                        newDict.Set("Resources", CopyGraph(src, srcPage.Resources, dst, memo));
                    if (!newDict.Has("Rotate") && srcPage.Rotate != 0)
                        newDict.Set("Rotate", new PdfNumber(srcPage.Rotate));
                }
                // Pages go to the end of the root Kids, and only pages actually appended are
                // counted for BumpCount.
                kids.Add(newRef);
                added++;
            }
            BumpCount(dst, dstRoot, added);
        }

        // Lege pagina's vóór startPage invoegen, in het formaat van de referentiepagina;
        // daarna wordt de pagina na de ingevoegde geselecteerd.
        public int InsertPages(int startPage, int pageCount)
        {
            if (pageCount < 1)
                return 0;
            var doc = _sel.Doc;
            int n = doc.PageCount;
            // startPage is clamped to 1..n+1, where n + 1 means appending after the last page.
            if (startPage < 1) startPage = 1;
            if (startPage > n + 1) startPage = n + 1;
            // The reference page is the one at startPage, or the last page when appending; with no
            // pages at all, the default size is used.
            var refPage = n > 0 ? doc.Pages[Math.Min(startPage, n) - 1] : null;
            double cw = refPage != null ? refPage.WidthPoints : DefaultPageWidth;
            double ch = refPage != null ? refPage.HeightPoints : DefaultPageHeight;
            var catalog = doc.Catalog;
            var pagesRootRef = catalog.Get("Pages");
            var pagesRoot = doc.ResolveDict(pagesRootRef);
            // When inserting before an existing page, the new pages go into that page's own
            // parent, which need not be the root in a nested tree.
            if (startPage <= n)
            {
                pagesRootRef = refPage.Dict.Get("Parent");
                pagesRoot = doc.ResolveDict(pagesRootRef);
            }
            var kids = doc.Resolve(pagesRoot.Get("Kids")) as PdfArray;
            if (kids == null)
                return 0;
            // Appending uses the end of the root Kids; otherwise the new pages go at the reference
            // page's index so they come before it.
            int at = startPage <= n ? KidIndex(kids, refPage.ObjNum) : kids.Count;
            if (at < 0)
                return 0;
            for (int i = 0; i < pageCount; i++)
            {
                var page = new PdfDict();
                page.Set("Type", new PdfName("Page"));
                page.Set("MediaBox", new PdfArray(new double[] { 0, 0, cw, ch }));
                // Each new page gets its own empty resource dictionary.
                page.Set("Resources", new PdfDict());
                page.Set("Parent", pagesRootRef);
                int num = doc.AddObject(page);
                kids.Items.Insert(at + i, new PdfRef(num, 0));
            }
            BumpCount(doc, pagesRoot, pageCount);
            doc.InvalidatePages();
            // The page after the inserted block is selected: with 3 pages, startPage 2 and
            // pageCount 2, page 4 (the former page 2) is selected; when appending with startPage
            // 4, 6 exceeds the new count of 5 and is clamped to 5.
            _sel.Page = startPage + pageCount;
            if (_sel.Page > doc.PageCount)
                _sel.Page = doc.PageCount;
            return 1;
        }

        // Verplaatst de huidige pagina naar newPosition.
        public int MovePage(int newPosition)
        {
            var doc = _sel.Doc;
            int n = doc.PageCount;
            // Both the target position and the selected page must lie within 1..n.
            if (newPosition < 1 || newPosition > n || _sel.Page < 1 || _sel.Page > n)
                return 0;
            var pg = doc.Pages[_sel.Page - 1];
            var parent = doc.ResolveDict(pg.Dict.Get("Parent"));
            if (parent == null)
                return 0;
            var kids = doc.Resolve(parent.Get("Kids")) as PdfArray;
            if (kids == null)
                return 0;
            int from = -1;
            for (int i = 0; i < kids.Count; i++)
            {
                var e = kids[i] as PdfRef;
                if (e != null && e.Num == pg.ObjNum)
                {
                    from = i;
                    break;
                }
            }
            if (from < 0)
                return 0;
            // The target position is found through the page currently there, and through that
            // page's parent, which may differ from the moving page's parent.
            var tgt = doc.Pages[newPosition - 1];
            var tparentRef = tgt.Dict.Get("Parent");
            var tparent = doc.ResolveDict(tparentRef);
            var tkids = tparent != null ? doc.Resolve(tparent.Get("Kids")) as PdfArray : null;
            if (tkids == null)
                return 0;
            int to = KidIndex(tkids, tgt.ObjNum);
            if (to < 0)
                return 0;
            // Moving forward inserts after the target page, and removing from the same array
            // shifts later indexes down by one: with [A,B,C,D], moving page 1 to 3 gives from 0
            // and to 2, then 3, then 2, ending as [B,C,A,D].
            if (newPosition > _sel.Page) to++;
            if (tkids == kids && from < to) to--;
            var item = kids[from];
            kids.Items.RemoveAt(from);
            tkids.Items.Insert(to, item);
            // When the page crosses to another parent, its Parent entry and both parents' Count
            // values are adjusted.
            if (tparent != parent)
            {
                pg.Dict.Set("Parent", tparentRef);
                BumpCount(doc, parent, -1);
                BumpCount(doc, tparent, 1);
            }
            // The selection index _sel.Page is left as it was, so afterwards it refers to
            // whichever page now holds the old position.
            doc.InvalidatePages();
            return 1;
        }

        /// <summary>
        /// Matches Kids entries by object number only; entries that are not references are ignored
        /// and -1 means not found.
        /// </summary>
        private static int KidIndex(PdfArray kids, int objNum)
        {
            for (int i = 0; i < kids.Count; i++)
            {
                var e = kids[i] as PdfRef;
                if (e != null && e.Num == objNum)
                    return i;
            }
            return -1;
        }

        // ---------- Paginaformaat ----------

        public int SetPageSize(string paperName)
        {
            var p = Cur();
            if (p == null || paperName == null)
                return 0;
            double[] s;
            // The trimmed name is looked up in Papers; an unknown name returns 0 and changes
            // nothing.
            if (!Papers.TryGetValue(paperName.Trim(), out s))
                return 0;
            p.Dict.Set("MediaBox", new PdfArray(new double[] { 0, 0, s[0], s[1] }));
            // Any existing CropBox is removed so it cannot limit the visible area to the old size.
            p.Dict.Remove("CropBox");
            _sel.Doc.InvalidatePages();
            return 1;
        }

        // ---------- PDF/A ----------

        // Verslag van de laatste PDF/A / PDF/UA-beoordeling (null = geen).
        public string LastPdfAReport { get; private set; }

        // Gestructureerd resultaat van de laatste beoordeling / uitgevoerd herstel (null = geen).
        public TalbeNia.PdfA.PdfAResultaat LastPdfAResult { get; private set; }

        // Bijlagebeleid voor PDF/A-uitvoer.
        public TalbeNia.PdfA.PdfABijlagen PdfABijlagenBeleid { get; set; }
    }
}

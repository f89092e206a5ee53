/*
 * Draws small line-art icons into a caller's Graphics by mapping a 24-unit design grid onto a
 * given rectangle. Teken handles tools (Gereedschap) and TekenActie handles toolbar actions
 * (Actie). Each saves the smoothing mode and graphics state, then translates and scales so that
 * grid coordinates land inside the rectangle. It builds a round-capped pen and a solid brush in
 * the requested colour, dispatches on the value, and restores the Graphics. The private helpers
 * each draw one tool icon with the shared pen and brush, and make thicker or thinner pens locally
 * where a stroke needs them; nothing is kept between calls.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PDFixer.Ui2
{
    // Kleine, lijntekening-iconen voor de rail en de werkbalk van het bewerkscherm. We tekenen ze
    // zelf in plaats van font-iconen te laden; ze volgen één lijn-dikte en -tint, wat rustiger is.
    internal static class RailIcoon
    {
        // De acties die meerdere gereedschappen of vlakken delen (de werkbalk boven het document).
        internal enum Actie
        {
            /// <summary>
            /// Every member listed here has a case in TekenActie's switch, so a value added later
            /// without a case would draw an empty icon.
            /// </summary>
            Draaien, Verwijderen, Meer, Pipet, Bewerken, Kruis, Printer, Zoeken,
            UitlijnLinks, UitlijnMidden, UitlijnRechts, Verdelen, LaagOnder, LaagBoven, ZelfdeMaat,
        }

        // Tekent het icoon van een gereedschap in de rechthoek `vak`, in de opgegeven kleur.
        public static void Teken(Graphics g, Gereedschap wat, Rectangle vak, Color kleur)
        {
            // Anti-aliasing is switched on before Save, so Restore alone would bring back
            // AntiAlias. The caller's earlier mode is therefore kept here and reapplied after
            // Restore.
            SmoothingMode nSm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Alles is in een 24-er raster getekend; schaal mee.
            GraphicsState st = g.Save();
            // The translate comes before the scale, so the offset stays in device units while all
            // later coordinates are grid units.
            g.TranslateTransform(vak.X, vak.Y);
            // The shorter side sets the scale and the division is in float. A 32x32 box gives s =
            // 1.333, so grid point (12,12) lands 16 pixels in. A 40x24 box gives s = 1, and the
            // icon sits in the left 24 pixels without centring.
            float s = Math.Min(vak.Width, vak.Height) / 24f;
            g.ScaleTransform(s, s);
            // Pen width is in grid units and scales with s, so 1.6 becomes about 2.1 pixels in a
            // 32-pixel box. Both pen and brush are disposed when the switch ends.
            using (Pen pen = new Pen(kleur, 1.6f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush vul = new SolidBrush(kleur))
            {
                // A Gereedschap value without a case draws nothing. Symbool and Ocr take only the
                // pen.
                switch (wat)
                {
                    case Gereedschap.Handtekening: Handtekening(g, pen, vul); break;
                    case Gereedschap.Tekst: Tekst(g, pen, vul); break;
                    case Gereedschap.Afbeelding: Afbeelding(g, pen, vul); break;
                    case Gereedschap.Invulveld: Invulveld(g, pen, vul); break;
                    case Gereedschap.Symbool: Symbool(g, pen); break;
                    case Gereedschap.Stempel: Stempel(g, pen, vul); break;
                    case Gereedschap.Verbergen: Verbergen(g, pen, vul); break;
                    case Gereedschap.Watermerk: Watermerk(g, pen, vul); break;
                    case Gereedschap.Briefpapier: Briefpapier(g, pen, vul); break;
                    case Gereedschap.Ocr: Ocr(g, pen); break;
                }
            }
            // Restoring the saved state undoes the translate and scale, so later drawing by the
            // caller uses its own coordinates again.
            g.Restore(st);
            g.SmoothingMode = nSm;
        }

        // Tekent een icoon voor een actie van de werkbalk (pijl om te draaien, kruis, ...).
        public static void TekenActie(Graphics g, Actie wat, Rectangle vak, Color kleur)
        {
            SmoothingMode nSm = g.SmoothingMode;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            GraphicsState st = g.Save();
            g.TranslateTransform(vak.X, vak.Y);
            float s = Math.Min(vak.Width, vak.Height) / 24f;
            g.ScaleTransform(s, s);
            // Action icons use a 1.8 pen, slightly heavier than the 1.6 of the tool icons.
            using (Pen pen = new Pen(kleur, 1.8f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (SolidBrush vul = new SolidBrush(kleur))
            {
                switch (wat)
                {
                    case Actie.Draaien:
                        // Een boog met een pijlpunt.
                        g.DrawArc(pen, 5f, 5f, 14f, 14f, 120f, 250f);
                        // The filled triangle sits at the upper right near the open end of the
                        // arc. The arc starts at 120 degrees and sweeps 250 degrees, which leaves
                        // a gap there.
                        g.FillPolygon(vul, new PointF[] { new PointF(19f, 3f), new PointF(20.5f, 9.5f), new PointF(14f, 8f) });
                        break;
                    case Actie.LaagOnder:
                    case Actie.LaagBoven:
                        // Twee lagen boven elkaar: de bedoelde laag gevuld, de andere alleen omlijnd.
                        PointF[] achter = new PointF[] { new PointF(12f, 10.5f), new PointF(21f, 15.5f), new PointF(12f, 20.5f), new PointF(3f, 15.5f) };
                        PointF[] voor = new PointF[] { new PointF(12f, 3.5f), new PointF(21f, 8.5f), new PointF(12f, 13.5f), new PointF(3f, 8.5f) };
                        // The back diamond is drawn first so the front diamond's outline paints
                        // over it where they overlap, between y 10.5 and 13.5. Only the layer
                        // named by the action is filled.
                        if (wat == Actie.LaagOnder) { g.FillPolygon(vul, achter); g.DrawPolygon(pen, achter); }
                        else g.DrawPolygon(pen, achter);
                        if (wat == Actie.LaagBoven) { g.FillPolygon(vul, voor); g.DrawPolygon(pen, voor); }
                        else g.DrawPolygon(pen, voor);
                        break;
                    case Actie.Verwijderen:
                        // A waste bin: the lid line, two slanted handle strokes, an open-topped
                        // body, and two thinner ribs.
                        g.DrawLine(pen, 4.5f, 6.5f, 19.5f, 6.5f);
                        g.DrawLine(pen, 9.5f, 6.5f, 10.5f, 4f);
                        g.DrawLine(pen, 14.5f, 6.5f, 13.5f, 4f);
                        g.DrawLines(pen, new PointF[] { new PointF(6.5f, 6.5f), new PointF(7.5f, 20f), new PointF(16.5f, 20f), new PointF(17.5f, 6.5f) });
                        // This thinner pen has default flat caps, unlike the shared pen.
                        using (Pen lijn = new Pen(kleur, 1.2f))
                        {
                            g.DrawLine(lijn, 10f, 9.5f, 10.4f, 17f);
                            g.DrawLine(lijn, 14f, 9.5f, 13.6f, 17f);
                        }
                        break;
                    case Actie.Pipet:
                        // Een pipet: buisje, knijpkop en een druppel.
                        g.DrawLine(pen, 4f, 20f, 11.5f, 12.5f);
                        g.DrawLine(pen, 9.5f, 10.5f, 13.5f, 14.5f);
                        // This heavier stroke is the squeeze bulb. The pen is created and disposed
                        // for this single line.
                        using (Pen dik = new Pen(kleur, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                            g.DrawLine(dik, 13f, 7f, 17f, 11f);
                        g.DrawLine(pen, 16f, 4f, 20f, 8f);
                        g.FillEllipse(vul, 3.2f, 18.5f, 3f, 3f);
                        break;
                    case Actie.Bewerken:
                        // Een potlood: schacht van onder naar boven.
                        g.DrawLines(pen, new PointF[] { new PointF(4f, 20f), new PointF(5.5f, 15.5f), new PointF(16f, 5f), new PointF(19f, 8f), new PointF(8.5f, 18.5f), new PointF(4f, 20f) });
                        g.DrawLine(pen, 14f, 7f, 17f, 10f);
                        break;
                    case Actie.Kruis:
                        // Both strokes use this 2.2 pen; the shared pen is not used for the cross.
                        using (Pen dik = new Pen(kleur, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                        {
                            g.DrawLine(dik, 6.5f, 6.5f, 17.5f, 17.5f);
                            g.DrawLine(dik, 17.5f, 6.5f, 6.5f, 17.5f);
                        }
                        break;
                    case Actie.Printer:
                        // Een printer: papierbak boven, behuizing met uitvoer en een lampje.
                        g.DrawLines(pen, new PointF[] { new PointF(7f, 9f), new PointF(7f, 3.5f), new PointF(17f, 3.5f), new PointF(17f, 9f) });
                        // The housing is one closed polyline. It steps in from x 5-19 to x 7-17
                        // below y 16, forming the output tray that reaches down to 20.5.
                        g.DrawLines(pen, new PointF[] { new PointF(5f, 9f), new PointF(19f, 9f), new PointF(19f, 16f), new PointF(17f, 16f),
                            new PointF(17f, 20.5f), new PointF(7f, 20.5f), new PointF(7f, 16f), new PointF(5f, 16f), new PointF(5f, 9f) });
                        using (Pen lijn = new Pen(kleur, 1.2f))
                            g.DrawLine(lijn, 9.5f, 17.5f, 14.5f, 17.5f);
                        g.FillEllipse(vul, 15.6f, 11f, 2f, 2f);
                        break;
                    case Actie.Meer:
                        // Drie gevulde stippen onder elkaar.
                        g.FillEllipse(vul, 10.4f, 4.5f, 3.2f, 3.2f);
                        g.FillEllipse(vul, 10.4f, 10.4f, 3.2f, 3.2f);
                        g.FillEllipse(vul, 10.4f, 16.3f, 3.2f, 3.2f);
                        break;
                    case Actie.UitlijnLinks:
                        // Een lijn links, balkjes die rechts uitsteken.
                        g.DrawLine(pen, 4f, 3.5f, 4f, 20.5f);
                        g.DrawLine(pen, 7.5f, 7f, 19f, 7f);
                        g.DrawLine(pen, 7.5f, 12f, 14f, 12f);
                        g.DrawLine(pen, 7.5f, 17f, 17f, 17f);
                        break;
                    case Actie.UitlijnMidden:
                        g.DrawLine(pen, 12f, 3.5f, 12f, 20.5f);
                        g.DrawLine(pen, 5f, 7f, 19f, 7f);
                        g.DrawLine(pen, 8f, 12f, 16f, 12f);
                        g.DrawLine(pen, 6.5f, 17f, 17.5f, 17f);
                        break;
                    case Actie.UitlijnRechts:
                        g.DrawLine(pen, 20f, 3.5f, 20f, 20.5f);
                        g.DrawLine(pen, 5f, 7f, 16.5f, 7f);
                        g.DrawLine(pen, 10f, 12f, 16.5f, 12f);
                        g.DrawLine(pen, 7f, 17f, 16.5f, 17f);
                        break;
                    case Actie.ZelfdeMaat:
                        // Twee vlakken met dezelfde breedte.
                        g.DrawRectangle(pen, 3.5f, 6.5f, 7f, 11f);
                        g.DrawRectangle(pen, 13.5f, 6.5f, 7f, 11f);
                        g.DrawLine(pen, 3.5f, 3f, 20.5f, 3f);
                        g.DrawLine(pen, 3.5f, 1.5f, 3.5f, 4.5f);
                        g.DrawLine(pen, 20.5f, 1.5f, 20.5f, 4.5f);
                        break;
                    case Actie.Verdelen:
                        // Drie balkjes met gelijke tussenruimte.
                        g.DrawLine(pen, 4f, 3.5f, 20f, 3.5f);
                        g.DrawLine(pen, 4f, 20.5f, 20f, 20.5f);
                        g.FillRectangle(vul, 7f, 6.5f, 10f, 2.2f);
                        g.FillRectangle(vul, 7f, 10.9f, 10f, 2.2f);
                        g.FillRectangle(vul, 7f, 15.3f, 10f, 2.2f);
                        break;
                    case Actie.Zoeken:
                        // The lens has its centre near (9.75,9.25) and a radius of 5.25. The
                        // handle starts about on its edge at 45 degrees and runs to the lower
                        // right.
                        g.DrawEllipse(pen, 4.5f, 4f, 10.5f, 10.5f);
                        using (Pen dik = new Pen(kleur, 2.2f))
                            g.DrawLine(dik, 13.6f, 13.1f, 19f, 18.6f);
                        break;
                }
            }
            g.Restore(st);
            g.SmoothingMode = nSm;
        }

        // Een kronkelend handtekening-streepje.
        private static void Handtekening(Graphics g, Pen pen, Brush vul)
        {
            // DrawBeziers needs one start point plus three points per curve, so these seven points
            // make two joined cubic curves.
            g.DrawBeziers(pen, new PointF[] {
                new PointF(2f, 15f), new PointF(5f, 2f), new PointF(8f, 20f), new PointF(11f, 11f), new PointF(14f, 3f), new PointF(15f, 19f), new PointF(22f, 9f) });
            // The baseline runs the full grid width under the signature stroke.
            g.DrawLine(pen, 2f, 21f, 22f, 21f);
        }

        // Een hoofdletter T.
        private static void Tekst(Graphics g, Pen pen, Brush vul)
        {
            // The letter strokes use a heavier round-capped pen than the shared one, so the T
            // stands out from the cursor drawn after it.
            using (Pen dik = new Pen(pen.Color, 2.2f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                // De bovenste streep en de steel.
                dik.Width = 2.4f;
                g.DrawLine(dik, 4f, 5f, 17f, 5f);
                g.DrawLine(dik, 10.5f, 5f, 10.5f, 19f);
            }
            // Een tekstcursor rechts van de letter.
            g.DrawLine(pen, 20f, 8f, 20f, 19f);
            // Short horizontal caps at the top and bottom turn the vertical line into a text
            // cursor.
            g.DrawLine(pen, 18.5f, 8f, 21.5f, 8f);
            g.DrawLine(pen, 18.5f, 19f, 21.5f, 19f);
        }

        // Een afbeelding met bergen en een zon.
        private static void Afbeelding(Graphics g, Pen pen, Brush vul)
        {
            g.DrawRectangle(pen, 3f, 5f, 18f, 14f);
            g.FillEllipse(vul, 7f, 8f, 3.4f, 3.4f);
            g.DrawLines(pen, new PointF[] { new PointF(4f, 17.5f), new PointF(9.5f, 12f), new PointF(13f, 15.5f), new PointF(16f, 12.5f), new PointF(20f, 17.5f) });
        }

        // Een kader met een onderstreping, als invulveld.
        private static void Invulveld(Graphics g, Pen pen, Brush vul)
        {
            // The field border is dashed with a lighter 1.4 pen, so it reads as an empty frame.
            using (Pen vaag = new Pen(pen.Color, 1.4f) { DashStyle = DashStyle.Dash })
                g.DrawRectangle(vaag, 3f, 6f, 18f, 8f);
            // This short vertical stroke is an input caret inside the box. The solid line below
            // stands for the field's underline.
            g.DrawLine(pen, 5f, 11f, 5f, 9f);
            g.DrawLine(pen, 3f, 18f, 13f, 18f);
        }

        // Een vinkje en een kruisje naast elkaar.
        private static void Symbool(Graphics g, Pen pen)
        {
            // Only this locally made 2.2 pen is used. The icon has no filled parts, so Teken
            // passes no brush.
            using (Pen dik = new Pen(pen.Color, 2.2f) { LineJoin = LineJoin.Round, StartCap = LineCap.Round, EndCap = LineCap.Round })
            {
                g.DrawLines(dik, new PointF[] { new PointF(2f, 12f), new PointF(6f, 16.5f), new PointF(12f, 6f) });
                g.DrawLine(dik, 15f, 9f, 22f, 18f);
                g.DrawLine(dik, 22f, 9f, 15f, 18f);
            }
        }

        // Een stempel.
        private static void Stempel(Graphics g, Pen pen, Brush vul)
        {
            g.DrawLines(pen, new PointF[] { new PointF(9f, 4f), new PointF(15f, 4f), new PointF(16.5f, 11f), new PointF(7.5f, 11f), new PointF(9f, 4f) });
            g.FillRectangle(vul, 4f, 12f, 16f, 3.2f);
            g.DrawLine(pen, 5f, 19f, 19f, 19f);
        }

        // OCR: een vertaling van (scannend) beeld naar tekst.
        private static void Ocr(Graphics g, Pen pen)
        {
            // Vier hoekjes: een scan-raam.
            g.DrawLines(pen, new PointF[] { new PointF(8f, 3f), new PointF(4f, 3f), new PointF(4f, 7f) });
            // The remaining three corners mirror the first one around the grid centre, each with
            // 4-unit arms.
            g.DrawLines(pen, new PointF[] { new PointF(16f, 3f), new PointF(20f, 3f), new PointF(20f, 7f) });
            g.DrawLines(pen, new PointF[] { new PointF(4f, 17f), new PointF(4f, 21f), new PointF(8f, 21f) });
            g.DrawLines(pen, new PointF[] { new PointF(20f, 17f), new PointF(20f, 21f), new PointF(16f, 21f) });
            // The text lines use the same width as the shared pen but with default flat caps. The
            // last line is shorter, like the end of a paragraph.
            using (Pen dun = new Pen(pen.Color, 1.6f))
            {
                g.DrawLine(dun, 7.5f, 9f, 16.5f, 9f);
                g.DrawLine(dun, 7.5f, 12f, 16.5f, 12f);
                g.DrawLine(dun, 7.5f, 15f, 13f, 15f);
            }
        }

        // Tekstregels met een gevulde balk eroverheen.
        private static void Verbergen(Graphics g, Pen pen, Brush vul)
        {
            // The text lines are at y 5, 9 and 21, leaving room between y 9 and 21 for the bar.
            using (Pen vaag = new Pen(pen.Color, 1.6f))
            {
                g.DrawLine(vaag, 3f, 5f, 21f, 5f);
                g.DrawLine(vaag, 3f, 9f, 15f, 9f);
                g.DrawLine(vaag, 3f, 21f, 18f, 21f);
            }
            // The filled bar covers y 13 to 18.5, standing for a hidden line of text between the
            // visible ones.
            g.FillRectangle(vul, 2f, 13f, 20f, 5.5f);
        }

        // Een pagina met een schuine streep als watermerk.
        private static void Watermerk(Graphics g, Pen pen, Brush vul)
        {
            // A page outline with two thin text lines. A thick round-capped diagonal from lower
            // left to upper right crosses the page as the watermark.
            g.DrawRectangle(pen, 4f, 3f, 16f, 19f);
            using (Pen vaag = new Pen(pen.Color, 1f))
            {
                g.DrawLine(vaag, 6.5f, 7f, 17.5f, 7f);
                g.DrawLine(vaag, 6.5f, 17f, 17.5f, 17f);
            }
            using (Pen dik = new Pen(pen.Color, 2.6f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                g.DrawLine(dik, 6f, 18.5f, 18f, 6.5f);
        }

        /// <summary>
        /// Draws a page outline with a filled header block at the top, two thin body lines, and a
        /// filled footer strip near the bottom edge.
        /// </summary>
        private static void Briefpapier(Graphics g, Pen pen, Brush vul)
        {
            g.DrawRectangle(pen, 4f, 3f, 16f, 19f);
            g.FillRectangle(vul, 6f, 5.5f, 9f, 2.6f);
            using (Pen vaag = new Pen(pen.Color, 1f))
            {
                g.DrawLine(vaag, 6f, 12f, 18f, 12f);
                g.DrawLine(vaag, 6f, 14.5f, 15f, 14.5f);
            }
            g.FillRectangle(vul, 6f, 18.5f, 12f, 1.6f);
        }
    }
}

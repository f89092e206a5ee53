using System.Collections.Generic;

namespace TalbeNia.Bewerken
{
    /// <summary>
    /// Een inhoudsstroom van een pagina of van een formulier-XObject, met zijn opdrachten
    /// en bronnen.
    /// </summary>
    public sealed class Stroom
    {
        public int               Index;
        public Cos.PdfRef        Ref;              // indirect object
        public Cos.PdfStream     Object;           // oorspronkelijk object
        public byte[]            Inhoud;           // ongecomprimeerd
        public List<Opdracht>    Opdrachten;       // de tokens
        public Cos.PdfDict       Bronnen;          // /Resources
        public Stroom            Ouder;            // bovenliggende stroom (null bij pagina-inhoud)
        public string            VormNaam;         // naam van de xObject in de bronnen

        /// <summary>Index in de inhoud van de pagina.</summary>
        public int InhoudIndex = -1;
        /// <summary>Opdracht in de bovenliggende stroom.</summary>
        public int OuderOpdracht = -1;

        /// <summary>
        /// Only page-content streams lack a parent, so every stream with an Ouder is a form.
        /// </summary>
        public bool IsVorm => Ouder != null;
        public bool IsBriefpapier
        {
            get
            {
                // Walks from this stream up through every parent, so a form nested anywhere inside
                // a form with role Briefpapier also counts; page content is never a form and never
                // matches.
                for (Stroom s = this; s != null; s = s.Ouder)
                    if (s.IsVorm && s.Object != null
                        && s.Object.Dict.NameValue("EvrizaRol") == "Briefpapier")
                        return true;
                return false;
            }
        }

        /// <summary>
        /// Pad vanaf de pagina-inhoud, bv. "inhoud[0]>/Fm1>/Fm2": dit formulier zit ín dat
        /// formulier ín de pagina-inhoud.
        /// </summary>
        public string Pad
        {
            get
            {
                // Recursion stops at the page-content stream, whose Ouder is null; Fm2 inside Fm1
                // inside content 0 gives "inhoud[0]>/Fm1>/Fm2".
                if (Ouder != null) return Ouder.Pad + ">/" + VormNaam;
                return "inhoud[" + Index + "]";
            }
        }
    }

    /// <summary>Adres van een opdracht in de pagina-inhoud</summary>
    public struct Plek : System.IEquatable<Plek>
    {
        public Stroom Stroom;
        public int Opdracht;

        public Plek(Stroom s, int o) { Stroom = s; Opdracht = o; }

        /// <summary>
        /// Streams compare by reference, so two Stroom objects with the same content are different
        /// places.
        /// </summary>
        public bool Equals(Plek p) => ReferenceEquals(Stroom, p.Stroom) && Opdracht == p.Opdracht;
        public override bool Equals(object o) => o is Plek && Equals((Plek)o);
        /// <summary>
        /// Equal values share one Stroom and so one Index, which gives equal hashes; different
        /// streams with the same Index only collide.
        /// </summary>
        public override int GetHashCode() => (Stroom != null ? Stroom.Index * 100003 : 0) ^ Opdracht;
    }

    /// <summary>Eén glyph (grafeem) op de pagina, met al zijn metrics.</summary>
    public sealed class Glyph
    {
        // ── inhoud ──
        public string Tekst = "";                   // unicode (ToUnicode); leeg = onbekend
        public int    Code;                         // ruwe tekenreekscode
        public Lettertype Lettertype;
        public string FontNaam;

        // ── oorsprong ──
        public Stroom Stroom;
        public int Opdracht;                        // index in Stroom.Opdrachten
        public int Element;                         // 0..n-1
        public int ByteOffset;                      // bereik in de stroominhoud
        public int ByteLengte;
        public int Tonen;

        // ── meetkunde (pagina-eenheden, boven-oorsprong) ──
        public double X, Y;                         // start basispunt
        public double EindX, EindY;                 // start volgende glyph
        public double Links, Onder, Rechts, Boven;  // bounding-box
        public double Hoek;                         // graden, linksom positief
        public double Korps;                        // absolute tekstgrootte (Tfs×|Tm|)

        // ── tekst-toestand ──
        public double Tfs, Tc, Tw, Th, Ts;
        public int Tr;                              // renderstand

        /// <summary>Niet intekenen.</summary>
        public bool Leeg;
        /// <summary>
        /// Render modes 3 and 7 paint nothing (7 only adds to the clip path), so those glyphs count
        /// as invisible, as does Leeg.
        /// </summary>
        public bool Zichtbaar => !Leeg && Tr != 3 && Tr != 7;

        // ── kleur / structuur ──
        public int KleurRgb;                        // 0xRRGGBB
        public bool Clip;
        public string Tag;
        public int Mcid = -1;
        public List<Plek> Markeringen;
        /// <summary>Tekstmatrix en transformatiematrix.</summary>
        public double[] Tm, Ctm;
        public List<Plek> KleurOps, GsOps;          // regels die hier gelden
        public Plek? Et;                             // de ET die het BT-blok afsluit (of null)
        public Plek? McidEinde;                      // de EMC van deze markering

        public double[] ClipVak;
        public int      ClipSoort;

        public override string ToString() => "'" + Tekst + "' @" + X.ToString("0.0") + "," + Y.ToString("0.0");
    }

    /// <summary>Plek van een ander pagina-element dan tekst</summary>
    public sealed class PaginaElement
    {
        public int    Soort;
        public int    Volgorde;        // volgorde in de paginastroom
        public Stroom Stroom;
        public int    Eerste, Laatste;
        public double Links, Onder, Rechts, Boven;
        public double[] Ctm, ClipVak;
        public int ClipSoort;
        public string Naam;
        public bool Inline;
        public int  GroepBegin = -1, GroepEind = -1;
        public Stroom GroepStroom;
        public double[] GroepCtm, GroepClipVak;
        public int GroepClipSoort;
    }

    /// <summary>Grafische toestand op een punt in de stroom: transformatie en uitsnede.</summary>
    public sealed class PuntStaat
    {
        public double[] Ctm, ClipVak;
        public int ClipSoort;
    }
}

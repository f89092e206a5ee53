/*
 * Turns PDF glyph names and single-byte character codes into Unicode code points. A static table
 * maps each listed glyph name to its code point. Three 256-slot arrays map WinAnsi, MacRoman and
 * Standard codes to glyph names. A code lookup first finds the glyph name, then resolves it
 * through the same lookup used for free-standing names. Names missing from the table are still
 * read when they follow the uniXXXX or uXXXX pattern, and every table is built once during the
 * type's static initialisation, before any public method runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TalbeNia
{
    /// <summary>
    /// Glyphnamen van de Adobe Glyph List en de drie eenbyte-basiscoderingen van PDF
    /// (WinAnsi, MacRoman, Standard): naam of code naar Unicode. Alleen de namen die in
    /// die coderingen voorkomen (plus de ff-ligaturen); andere namen via uniXXXX / uXXXX.
    /// </summary>
    internal static class AglNamen
    {
        // naam en Unicode (hex) per paar
        private const string Lijst =
            "A 41 AE C6 Aacute C1 Acircumflex C2 Adieresis C4 Agrave C0 Aring C5 Atilde C3 B 42 C 43 Ccedilla C7 " +
            "D 44 E 45 Eacute C9 Ecircumflex CA Edieresis CB Egrave C8 Eth D0 Euro 20AC F 46 G 47 H 48 I 49 " +
            "Iacute CD Icircumflex CE Idieresis CF Igrave CC J 4A K 4B L 4C Lslash 141 M 4D N 4E Ntilde D1 O 4F " +
            "OE 152 Oacute D3 Ocircumflex D4 Odieresis D6 Ograve D2 Oslash D8 Otilde D5 P 50 Q 51 R 52 S 53 " +
            "Scaron 160 T 54 Thorn DE U 55 Uacute DA Ucircumflex DB Udieresis DC Ugrave D9 V 56 W 57 X 58 Y 59 " +
            "Yacute DD Ydieresis 178 Z 5A Zcaron 17D a 61 aacute E1 acircumflex E2 acute B4 adieresis E4 ae E6 " +
            "agrave E0 ampersand 26 aring E5 asciicircum 5E asciitilde 7E asterisk 2A at 40 atilde E3 b 62 " +
            "backslash 5C bar 7C braceleft 7B braceright 7D bracketleft 5B bracketright 5D breve 2D8 brokenbar A6 " +
            "bullet 2022 c 63 caron 2C7 ccedilla E7 cedilla B8 cent A2 circumflex 2C6 colon 3A comma 2C copyright " +
            "A9 currency A4 d 64 dagger 2020 daggerdbl 2021 degree B0 dieresis A8 divide F7 dollar 24 dotaccent " +
            "2D9 dotlessi 131 e 65 eacute E9 ecircumflex EA edieresis EB egrave E8 eight 38 ellipsis 2026 emdash " +
            "2014 endash 2013 equal 3D eth F0 exclam 21 exclamdown A1 f 66 ff FB00 ffi FB03 ffl FB04 fi FB01 five " +
            "35 fl FB02 florin 192 four 34 fraction 2044 g 67 germandbls DF grave 60 greater 3E guillemotleft AB " +
            "guillemotright BB guilsinglleft 2039 guilsinglright 203A h 68 hungarumlaut 2DD hyphen 2D i 69 iacute " +
            "ED icircumflex EE idieresis EF igrave EC j 6A k 6B l 6C less 3C logicalnot AC lslash 142 m 6D macron " +
            "AF mu B5 multiply D7 n 6E nbspace A0 nine 39 ntilde F1 numbersign 23 o 6F oacute F3 ocircumflex F4 " +
            "odieresis F6 oe 153 ogonek 2DB ograve F2 one 31 onehalf BD onequarter BC onesuperior B9 ordfeminine " +
            "AA ordmasculine BA oslash F8 otilde F5 p 70 paragraph B6 parenleft 28 parenright 29 percent 25 " +
            "period 2E periodcentered B7 perthousand 2030 plus 2B plusminus B1 q 71 question 3F questiondown BF " +
            "quotedbl 22 quotedblbase 201E quotedblleft 201C quotedblright 201D quoteleft 2018 quoteright 2019 " +
            "quotesinglbase 201A quotesingle 27 r 72 registered AE ring 2DA s 73 scaron 161 section A7 semicolon " +
            "3B seven 37 sfthyphen AD six 36 slash 2F space 20 sterling A3 t 74 thorn FE three 33 threequarters " +
            "BE threesuperior B3 tilde 2DC trademark 2122 two 32 twosuperior B2 u 75 uacute FA ucircumflex FB " +
            "udieresis FC ugrave F9 underscore 5F v 76 w 77 x 78 y 79 yacute FD ydieresis FF yen A5 z 7A zcaron " +
            "17E zero 30";

        // codes 32..126: gelijk in WinAnsi en MacRoman; Standard heeft quoteright (39) en quoteleft (96)
        private const string Ascii =
            "space exclam quotedbl numbersign dollar percent ampersand quotesingle parenleft parenright asterisk " +
            "plus comma hyphen period slash zero one two three four five six seven eight nine colon semicolon " +
            "less equal greater question at A B C D E F G H I J K L M N O P Q R S T U V W X Y Z bracketleft " +
            "backslash bracketright asciicircum underscore grave a b c d e f g h i j k l m n o p q r s t u v w x " +
            "y z braceleft bar braceright asciitilde";

        // codes 127..255; "." = geen teken
        private const string HoogWinAnsi =
            "bullet Euro bullet quotesinglbase florin quotedblbase ellipsis dagger daggerdbl circumflex " +
            "perthousand Scaron guilsinglleft OE bullet Zcaron bullet bullet quoteleft quoteright quotedblleft " +
            "quotedblright bullet endash emdash tilde trademark scaron guilsinglright oe bullet zcaron Ydieresis " +
            "space exclamdown cent sterling currency yen brokenbar section dieresis copyright ordfeminine " +
            "guillemotleft logicalnot hyphen registered macron degree plusminus twosuperior threesuperior acute " +
            "mu paragraph periodcentered cedilla onesuperior ordmasculine guillemotright onequarter onehalf " +
            "threequarters questiondown Agrave Aacute Acircumflex Atilde Adieresis Aring AE Ccedilla Egrave " +
            "Eacute Ecircumflex Edieresis Igrave Iacute Icircumflex Idieresis Eth Ntilde Ograve Oacute " +
            "Ocircumflex Otilde Odieresis multiply Oslash Ugrave Uacute Ucircumflex Udieresis Yacute Thorn " +
            "germandbls agrave aacute acircumflex atilde adieresis aring ae ccedilla egrave eacute ecircumflex " +
            "edieresis igrave iacute icircumflex idieresis eth ntilde ograve oacute ocircumflex otilde odieresis " +
            "divide oslash ugrave uacute ucircumflex udieresis yacute thorn ydieresis";
        /// <summary>
        /// MacRoman slots from code 127 upward, one space-separated word per code; each "." becomes
        /// an empty slot, so that code yields -1.
        /// </summary>
        private const string HoogMacRoman =
            ". Adieresis Aring Ccedilla Eacute Ntilde Odieresis Udieresis aacute agrave acircumflex adieresis " +
            "atilde aring ccedilla eacute egrave ecircumflex edieresis iacute igrave icircumflex idieresis ntilde " +
            "oacute ograve ocircumflex odieresis otilde uacute ugrave ucircumflex udieresis dagger degree cent " +
            "sterling section bullet paragraph germandbls registered copyright trademark acute dieresis . AE " +
            "Oslash . plusminus . . yen mu . . . . . ordfeminine ordmasculine . ae oslash questiondown exclamdown " +
            "logicalnot . florin . . guillemotleft guillemotright ellipsis space Agrave Atilde Otilde OE oe " +
            "endash emdash quotedblleft quotedblright quoteleft quoteright divide . ydieresis Ydieresis fraction " +
            "currency guilsinglleft guilsinglright fi fl daggerdbl periodcentered quotesinglbase quotedblbase " +
            "perthousand Acircumflex Ecircumflex Aacute Edieresis Egrave Iacute Icircumflex Idieresis Igrave " +
            "Oacute Ocircumflex . Ograve Uacute Ucircumflex Ugrave dotlessi circumflex tilde macron breve " +
            "dotaccent ring cedilla hungarumlaut ogonek caron";
        /// <summary>
        /// Standard's high half begins with a long run of empty slots. Its low half is copied from
        /// the shared ASCII list and then patched in the static constructor, so codes 39 and 96
        /// differ from the other two encodings.
        /// </summary>
        private const string HoogStandard =
            ". . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . . exclamdown cent sterling " +
            "fraction yen florin section currency quotesingle quotedblleft guillemotleft guilsinglleft " +
            "guilsinglright fi fl . endash dagger daggerdbl periodcentered . paragraph bullet quotesinglbase " +
            "quotedblbase quotedblright guillemotright ellipsis perthousand . questiondown . grave acute " +
            "circumflex tilde macron breve dotaccent dieresis . ring cedilla . hungarumlaut ogonek caron emdash . " +
            ". . . . . . . . . . . . . . . AE . ordfeminine . . . . Lslash Oslash OE ordmasculine . . . . . ae . " +
            ". . dotlessi . . lslash oslash oe germandbls . . . .";

        /// <summary>
        /// Glyph name to code point, compared ordinally so "a" and "A" stay distinct; filled from
        /// Lijst in the static constructor.
        /// </summary>
        private static readonly Dictionary<string, int> Namen = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Static field initialisers run before the static constructor body, so these arrays
        /// already exist when the constructor patches StandardNamen. They hold names, not code
        /// points, and need Namen only at lookup time.
        /// </summary>
        private static readonly string[] WinAnsiNamen = Codering(HoogWinAnsi), MacRomanNamen = Codering(HoogMacRoman),
            StandardNamen = Codering(HoogStandard);

        static AglNamen()
        {
            // Lijst alternates name and hex value, so splitting on single spaces puts names at
            // even indices and values at the following odd ones.
            string[] d = Lijst.Split(' ');
            // The loop stops before a trailing unpaired word, and a repeated name keeps its last
            // value; for example "Euro 20AC" stores Euro as 0x20AC.
            for (int i = 0; i + 1 < d.Length; i += 2) Namen[d[i]] = int.Parse(d[i + 1], NumberStyles.HexNumber);
            // Standard differs from the shared ASCII row only at these two codes, so they are
            // overwritten after Codering has filled the row.
            StandardNamen[39] = "quoteright";
            StandardNamen[96] = "quoteleft";
        }

        /// <summary>
        /// Builds a 256-slot code-to-name table: codes 32 to 126 come from the shared Ascii list
        /// and codes from 127 up from the encoding's own list. Codes 0 to 31, and any slot the
        /// lists do not reach, stay null.
        /// </summary>
        private static string[] Codering(string hoog)
        {
            var namen = new string[256];
            string[] a = Ascii.Split(' '), h = hoog.Split(' ');
            // Ascii starts at space, so word i lands at code 32 + i; for example "A" is word 33
            // and goes to code 65.
            for (int i = 0; i < a.Length; i++) namen[32 + i] = a[i];
            // The "." placeholder is stored as null so that Uit can reject the code without doing
            // a name lookup.
            for (int i = 0; i < h.Length; i++) namen[127 + i] = h[i] == "." ? null : h[i];
            return namen;
        }

        /// <summary>Unicode van een glyphnaam; -1 als de naam onbekend is.</summary>
        public static int Unicode(string naam)
        {
            if (string.IsNullOrEmpty(naam)) return -1;
            // A suffix after the first dot is dropped, so "a.sc" resolves as "a". A leading dot
            // (punt == 0) is kept, so ".notdef" is looked up whole and ends as -1.
            int punt = naam.IndexOf('.');
            if (punt > 0) naam = naam.Substring(0, punt);
            int cp;
            // Table names take precedence over the patterns below, so names such as "uacute" or
            // "u" are never read as hex.
            if (Namen.TryGetValue(naam, out cp)) return cp;
            // Only the exact seven-character uniXXXX form, e.g. "uni20AC" gives 0x20AC. A
            // seven-character "uni" name with bad hex returns -1 here and never reaches the u
            // pattern.
            if (naam.Length == 7 && naam.StartsWith("uni", StringComparison.Ordinal)) return Hex(naam.Substring(3));
            // The u form with four to six hex digits, e.g. "u1F600" gives 0x1F600.
            if (naam.Length >= 5 && naam.Length <= 7 && naam[0] == 'u') return Hex(naam.Substring(1));
            return -1;
        }

        private static int Hex(string s)
        {
            int cp;
            // Plain hex without sign or prefix; any non-hex text gives -1.
            if (!int.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out cp)) return -1;
            // Only Unicode scalar values pass: above 0x10FFFF or inside the surrogate range D800
            // to DFFF gives -1. Six hex digits reach at most 0xFFFFFF, so the result is never
            // negative.
            return cp > 0x10FFFF || (cp >= 0xD800 && cp <= 0xDFFF) ? -1 : cp;
        }

        /// <summary>
        /// The three encoding lookups differ only in the table handed to Uit.
        /// </summary>
        public static int WinAnsi(int code) { return Uit(WinAnsiNamen, code); }
        public static int MacRoman(int code) { return Uit(MacRomanNamen, code); }
        public static int Standard(int code) { return Uit(StandardNamen, code); }

        private static int Uit(string[] codering, int code)
        {
            // Codes outside 0 to 255 and empty slots give -1. Otherwise the slot's name goes
            // through Unicode, so a name absent from Namen also gives -1.
            return code >= 0 && code < 256 && codering[code] != null ? Unicode(codering[code]) : -1;
        }
    }
}

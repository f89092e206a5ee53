/*
 * Plain data records for drawing into a document. DocDraw holds the selected font and image
 * numbers, lists of font, image and captured resources, and a map from integer keys to PageDraw
 * entries. Each PageDraw holds an active stream, a wrapped flag and a list of StreamBuf entries,
 * and each StreamBuf pairs a stream with a byte prefix and a text builder.
 */
using System.Collections.Generic;
using System.Text;
using TalbeNia.Cos;

namespace TalbeNia
{
    internal sealed class DocDraw
    {
        public int SelectedFont;
        public int SelectedImage;
        public readonly List<FontRes> Fonts = new List<FontRes>();
        public readonly List<PDFLibrary.ImgRes> Images = new List<PDFLibrary.ImgRes>();
        public readonly Dictionary<int, PageDraw> PageDraws = new Dictionary<int, PageDraw>();
        public readonly List<PDFLibrary.CapRes> Captured = new List<PDFLibrary.CapRes>();

        internal sealed class FontRes
        {
            public int Id, StdId, ObjNum;
            /// <summary>
            /// The null-forgiving defaults leave these fields null until they are assigned.
            /// </summary>
            public string Name = null!;
            public double[] Widths = null!;
            public TrueTypeFont Ttf = null!;
            public PdfDict FontDict = null!;
            public PdfDict Descriptor = null!;
            public int FontFileNum;
            public bool DeelsetVerouderd;
            public double Height = 1;
            /// <summary>
            /// A set, so adding the same number twice keeps only one entry.
            /// </summary>
            public readonly HashSet<int> Gebruikt = new HashSet<int>();
        }
    }

    internal sealed class PageDraw
    {
        public PdfStream Active = null!;
        public bool Wrapped;
        public readonly List<StreamBuf> Bufs = new List<StreamBuf>();
    }

    internal sealed class StreamBuf
    {
        public PdfStream Stream = null!;
        /// <summary>
        /// Starts as an empty array, not null, so it can be read before anything is assigned.
        /// </summary>
        public byte[] Prefix = new byte[0];
        public StringBuilder Sb = new StringBuilder();
    }
}

/*
 * Declares the states a signature tool can be in, from initializing to saving and undo.
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace PDFixer
{
    internal enum SignToolStatus
    {
        Initialize, SelectImage, SkipCrop, Crop, SelectRegion,
        RegionSelected, Color, SaveSign, Undo
    }
}

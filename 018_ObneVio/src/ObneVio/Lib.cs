/*
 * Holds the program's version constants and two enumerations: the kinds of member in a set, and
 * the kinds of match found in an e-mail subject.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
namespace ObneVio
{
    public static class Versie
    {
        public const string Nummer = "3.0.104";
        public const string Datum = "2026-11-03 00:00:00";
    }

    public enum Setlid
    {
        Vast = 0,
        Regel = 1,
        Tag = 2
    }

    /// <summary>
    /// Soort treffer gevonden in het onderwerp van een e-mail
    /// </summary>
    public enum TrefferSoort
    {
        /// <summary>
        /// Each member has an explicit integer, so reordering the members does not change their
        /// values.
        /// </summary>
        Regel = 0,
        Tag = 1,
        TagOnbekend = 2,
        TagOngeldig = 3,
        RegelBijna = 4,
        TagNietInSet = 5
    }
}

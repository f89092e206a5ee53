/*
 * Holds state shared across the whole process as static members only, so every form reads and
 * writes the same values without passing them around.
 */
using System.Collections.Generic;

namespace PelriBex
{
    public class SharedState
    {
        /// <summary>
        /// The string properties and the _auth fields start as null until some caller assigns them.
        /// </summary>
        public static string dland { get; set; }
        public static string outdir { get; set; }
        public static string cur_land { get; set; }
        public static string Setup_auth;
        public static string Toggle_auth;
        public static string SavePDF_auth;
        public static string PrintPDF_auth;
        public static string EmailPDF_auth;
        public static string MagicWand_auth;
        public static string Buy_auth;
        public static string Help_auth;
        public static string Sets_auth;
        public static string setid { get; set; }
        /// <summary>
        /// The lists are created when the type loads, so they start empty rather than null.
        /// </summary>
        public static List<string> readyfiles = new List<string>();
        public static List<string> usedfiles = new List<string>();
        public static List<string> alldata = new List<string>();
        public static List<string> OverlaySetsDb = new List<string>();
    }
}

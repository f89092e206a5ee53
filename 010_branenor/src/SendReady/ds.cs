using System.Drawing;

namespace RalviTra
{
    /// <summary>Wat Form1 en zijn vensters delen: taal, het gekozen adres en label, het sjabloon en de vensterplek.</summary>
    public class ds
    {
        /// <summary>
        /// All members are static: every window in the process reads and writes one shared value.
        /// </summary>
        public static string cur_land { get; set; }
        public static string emailbody { get; set; }
        public static string lastemail { get; set; }
        public static string lastlabel { get; set; }
        public static Point mypoint { get; set; }
        public static int mysizew { get; set; }
        public static int mysizeh { get; set; }
    }
}

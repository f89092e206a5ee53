using System;
using System.Security.Cryptography;

namespace ObneVio
{
    /// <summary>
    /// Spoor-id per aanroep, thread-statisch zodat gelijktijdige aanroepen niet door elkaar kruisen (W3C traceparent-formaat).
    /// </summary>
    public static class Spoor
    {
        /// <summary>
        /// Each thread has its own value. Code running on a different thread does not see it.
        /// </summary>
        [ThreadStatic]
        private static string _laatste;
        public static string Laatste { get { return _laatste ?? ""; } }

        internal static string Nieuw(out string traceparent)
        {
            var id = Hex(16);
            var span = Hex(8);
            // Version 00, a 16-byte trace id, an 8-byte span id, and flag 01 (sampled).
            traceparent = "00-" + id + "-" + span + "-01";
            // Only the trace id is kept; the span id is not stored.
            _laatste = id;
            return id;
        }

        private static string Hex(int bytes)
        {
            var b = new byte[bytes];
            using (var r = RandomNumberGenerator.Create())
                r.GetBytes(b);
            // een nul-id is op de wire ongeldig; dan maar 1
            if (Array.TrueForAll(b, x => x == 0)) b[0] = 1;
            return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant();
        }
    }
}

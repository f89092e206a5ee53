/*
 * Builds DER encodings by hand: Tlv puts a tag byte and a length from Length in front of the
 * content bytes, and OctetString and Sequence wrap raw bytes or already encoded items in tags 0x04
 * and 0x30.
 */
using System.Collections.Generic;

namespace TalbeNia.Signing {
    /// <summary>DER-primitieven: tag-lengte-waarde, OCTET STRING en SEQUENCE.</summary>
    internal static class Der {
        // Lengte in DER-codering.
        private static byte[] Length(int n) {
            // Short form: a length from 0 to 127 is its own single byte.
            if (n < 128) return new[] { (byte)n };
            var l = new List<byte>();
            // Long form: big-endian length bytes, led by 0x80 plus their count, e.g. 300 gives 82
            // 01 2C.
            for (int v = n; v > 0; v >>= 8) l.Insert(0, (byte)(v & 0xFF));
            l.Insert(0, (byte)(0x80 | l.Count));
            return l.ToArray();
        }
        private static byte[] Tlv(byte tag, byte[] content) {
            byte[] len = Length(content.Length);
            var b = new byte[1 + len.Length + content.Length];
            b[0] = tag;
            System.Array.Copy(len, 0, b, 1, len.Length);
            System.Array.Copy(content, 0, b, 1 + len.Length, content.Length);
            return b;
        }
        public static byte[] OctetString(byte[] content) { return Tlv(0x04, content); }
        /// <summary>
        /// Each item must already be a full TLV encoding; they are joined in the given order.
        /// </summary>
        public static byte[] Sequence(params byte[][] items) {
            var l = new List<byte>();
            foreach (var i in items) l.AddRange(i);
            return Tlv(0x30, l.ToArray());
        }
    }
}

/*
 * Reports which smart card readers currently hold a card through the Windows PC/SC functions in
 * winscard.dll. LezersMetKaart opens a user-scope context, lists the readers in two calls (size
 * first, then data), splits the returned multi-string into names, asks the state of all readers
 * once without waiting, and keeps those flagged present. Every failure or exception yields an
 * empty list, and the context is released in the finally block whenever one was obtained.
 * KaartAanwezig reduces that list to a yes or no.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TalbeNia.Signing {
    /// <summary>
    /// Controleert via de Windows smartcard-API (SCardListReaders en
    /// SCardGetStatusChange) of er in een kaartlezer een kaart zit.
    /// </summary>
    public static class Kaartlezer {
        /// <summary>
        /// Sequential Unicode layout mirroring the native reader-state record; the ATR buffer has a
        /// fixed 36 bytes so the marshaller can copy it inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SCARD_READERSTATE {
            public string szReader;
            public IntPtr pvUserData;
            public uint   dwCurrentState;
            public uint   dwEventState;
            public uint   cbAtr;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)]
            public byte[] rgbAtr;
        }

        private const uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// UNAWARE as the known state makes the call report the current state directly; bit 0x20 in
        /// the returned state means a card is in the reader.
        /// </summary>
        private const uint SCARD_STATE_UNAWARE = 0x0000;
        private const uint SCARD_STATE_PRESENT = 0x0020;
        private const int SCARD_S_SUCCESS = 0;

        [DllImport("winscard.dll")] private static extern int SCardEstablishContext(uint dwScope, IntPtr r1, IntPtr r2, out IntPtr ctx);
        [DllImport("winscard.dll")] private static extern int SCardReleaseContext(IntPtr ctx);
        [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
        private static extern int SCardListReaders(IntPtr ctx, string groups,
                                                   [Out] char[] readers, ref uint size);
        [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
        private static extern int SCardGetStatusChange(IntPtr ctx, uint timeout,
                                                       [In, Out] SCARD_READERSTATE[] states, uint count);

        /// <summary>Lijst van lezers die momenteel een kaart melden. Leeg bij geen lezer of een fout.</summary>
        public static List<string> LezersMetKaart() {
            var uit = new List<string>();
            IntPtr ctx = IntPtr.Zero;
            try {
                if (SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out ctx) != SCARD_S_SUCCESS)
                    return uit;
                uint size = 0;
                // The first call passes no buffer and only receives the needed size in characters;
                // zero means no readers.
                if (SCardListReaders(ctx, null, null, ref size) != SCARD_S_SUCCESS || size==0) return uit;
                var buf = new char[size];
                if (SCardListReaders(ctx, null, buf, ref size) != SCARD_S_SUCCESS) return uit;

                // Lezernamen uit de multi-string-buffer halen.
                var namen = new List<string>();
                int start=0;
                // Names are NUL-separated and the list ends in an extra NUL, e.g. "A\0B\0\0"
                // yields A and B; empty pieces are skipped.
                for (int i=0;i<size;i++) {
                    if (buf[i]=='\0') {
                        if (i>start) namen.Add(new string(buf,start,i-start));
                        start = i+1;
                    }
                }
                if (namen.Count==0) return uit;

                var states = new SCARD_READERSTATE[namen.Count];
                for (int i=0;i<namen.Count;i++) {
                    states[i].szReader = namen[i];
                    states[i].dwCurrentState = SCARD_STATE_UNAWARE;
                    // Every ATR array must be exactly 36 bytes to match the fixed-size
                    // marshalling.
                    states[i].rgbAtr = new byte[36];
                }
                // Timeout 0 returns immediately with the present state instead of waiting for a
                // change.
                if (SCardGetStatusChange(ctx, 0, states, (uint)states.Length) != SCARD_S_SUCCESS) return uit;
                foreach (var st in states) if ((st.dwEventState & SCARD_STATE_PRESENT)!=0) uit.Add(st.szReader);
                return uit;
            } catch {
                return uit;
            } finally {
                // A failing release is swallowed so it cannot replace the list being returned.
                if (ctx!=IntPtr.Zero) try { SCardReleaseContext(ctx); } catch {}
            }
        }

        /// <summary>
        /// An error reads as false, the same as no card.
        /// </summary>
        public static bool KaartAanwezig() { return LezersMetKaart().Count>0; }
    }
}

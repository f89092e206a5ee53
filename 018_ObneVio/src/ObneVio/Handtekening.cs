/*
 * Checks the Authenticode signature of the running program's entry assembly, or of this assembly
 * when there is none, and writes one result line to Licentielog. The checks run in a fixed order
 * and stop at the first failure: the signing certificate's thumbprint against a fixed value, then
 * WinVerifyTrust for the file hash, then a chain build with online revocation checking. Any
 * exception in these checks, such as one from a file without a signature, is turned into a logged
 * message.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ObneVio
{
    /// <summary>
    /// Controleert de code-handtekening van het draaiende programma (het certificaat van Evriza, de hash en de keten, zoals
    /// TorsaTor dat per bestand doet) en legt de uitkomst vast in het licentielog. Het programma loopt altijd door.
    /// </summary>
    public static class Handtekening
    {
        /// <summary>
        /// Compared case-insensitively with the signing certificate's thumbprint.
        /// </summary>
        private const string VerwachteThumbprint = "2D8A1A6C7C64E41FDB449B0A304450C9887CF4E9";

        public static void Controleer()
        {
            string uitkomst;
            // Location is the file on disk that the signature is read from.
            string bestand = (Assembly.GetEntryAssembly() ?? typeof(Handtekening).Assembly).Location;
            try
            {
                // Both certificate objects come from the file's embedded signature; the outer one
                // is disposed at the end.
                using (X509Certificate2 cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(bestand)))
                {
                    if (!string.Equals(cert.Thumbprint, VerwachteThumbprint, StringComparison.OrdinalIgnoreCase))
                        uitkomst = "ander certificaat: " + cert.Subject;
                    else if (!HashKlopt(bestand))
                        uitkomst = "gewijzigd na ondertekening (hash klopt niet)";
                    else
                        using (X509Chain keten = new X509Chain())
                        {
                            // Revocation is checked online for every certificate in the chain
                            // except the root.
                            keten.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                            keten.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
                            // The return value of Build is not used; only status entries with
                            // flags other than NotTimeValid count, so an expired certificate alone
                            // still gives "OK".
                            keten.Build(cert);
                            string[] fouten = keten.ChainStatus.Where(s => (s.Status & ~X509ChainStatusFlags.NotTimeValid) != 0)
                                .Select(s => s.Status.ToString()).ToArray();
                            uitkomst = fouten.Length == 0 ? "OK" : "keten niet geldig: " + string.Join(" | ", fouten);
                        }
                }
            }
            catch (Exception ex)
            {
                // Any exception, including a failure to read a signature, is logged as not signed
                // with its message.
                uitkomst = "niet ondertekend (" + ex.Message + ")";
            }
            // Only the file name, not the full path, goes into the log line.
            Licentielog.Schrijf("handtekening " + System.IO.Path.GetFileName(bestand) + ": " + uitkomst);
        }

        /// <summary>
        /// Of de inhoud van het ondertekende bestand nog bij de ondertekende hash past (WinVerifyTrust, Authenticode):
        /// false als het bestand na het ondertekenen gewijzigd is. Certificaat en keten controleren de aanroepers zelf.
        /// </summary>
        public static bool HashKlopt(string bestand)
        {
            // cbStruct carries the struct size, as the native call expects.
            var info = new WintrustBestand { cbStruct = (uint)Marshal.SizeOf(typeof(WintrustBestand)), pcwszFilePath = bestand };
            // The file info must be passed by pointer, so it is copied into unmanaged memory.
            IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustBestand)));
            try
            {
                Marshal.StructureToPtr(info, pInfo, false);
                var data = new WintrustGegevens
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WintrustGegevens)),
                    dwUIChoice = 2,         // WTD_UI_NONE
                    fdwRevocationChecks = 0, // WTD_REVOKE_NONE
                    dwUnionChoice = 1,      // WTD_CHOICE_FILE
                    pFile = pInfo
                };
                // Only TRUST_E_BAD_DIGEST gives false; any other result, including other trust
                // failures, gives true.
                return WinVerifyTrust(IntPtr.Zero, WintrustActionGenericVerifyV2, ref data) != TRUST_E_BAD_DIGEST;
            }
            finally
            {
                // Frees the unmanaged copy of the path string made by StructureToPtr before the
                // block itself is released.
                Marshal.DestroyStructure(pInfo, typeof(WintrustBestand));
                Marshal.FreeHGlobal(pInfo);
            }
        }

        private const int TRUST_E_BAD_DIGEST = unchecked((int)0x80096010);
        private static readonly Guid WintrustActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// Unicode marshals the path as a wide-character string pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustBestand
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// The field order must match the native trust-data layout, because the struct is passed by
        /// reference unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WintrustGegevens
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// LPStruct passes the GUID by pointer, as the native signature requires.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WintrustGegevens pWVTData);
    }
}

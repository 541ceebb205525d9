using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;

namespace JalsaVia.Services
{
    /// <summary>
    /// Verifies that a file on disk carries an Authenticode signature
    /// issued to the expected publisher.
    /// </summary>
    public static class AuthenticodeVerifier
    {
        public const string CrewSignerName = "NORTHWIND TRADERS CORP";

        // Thumbprints of certificates this build trusts when Windows cannot
        // build a trusted chain for an otherwise valid signature.
        private static readonly string[] PinnedCrewThumbprints =
        [
            "DA87DB455529A01B23F4242E4D3C91A70B94539C",
        ];

        private const int CertEUntrustedRoot = unchecked((int)0x800B0109);
        private const int CertEChaining = unchecked((int)0x800B010A);

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustData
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

        /// <summary>Returns null when the signature is valid and the signer is the expected publisher;
        /// otherwise a short reason string. Never throws for an unreadable file —
        /// an unreadable file is "not signed by the publisher". A non-null <paramref name="warning"/>
        /// is set when trust could not be confirmed by the OS but the publisher/signature
        /// checks still passed - the caller should surface it as a warning, not a failure.</summary>
        public static string CheckSignedByCrew(string filePath, out string? warning)
        {
            warning = null;
            int rc = VerifyTrust(filePath);

            string? signerName;
            string? thumbprint;
            try
            {
                using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
                signerName = cert.GetNameInfo(X509NameType.SimpleName, false);
                thumbprint = cert.Thumbprint;
            }
            catch (Exception ex)
            {
                return rc != 0
                    ? $"signature is missing or invalid (WinVerifyTrust 0x{rc:X8})"
                    : $"could not read the signing certificate: {ex.Message}";
            }

            if (!string.Equals(signerName?.Trim(), CrewSignerName, StringComparison.OrdinalIgnoreCase))
                return $"signed by \"{signerName}\", not {CrewSignerName}";

            if (rc == 0)
                return null;

            // The signer matches but the OS did not trust the certificate's chain;
            // this is accepted only for a pinned certificate.
            if (rc == CertEUntrustedRoot || rc == CertEChaining)
            {
                bool pinned = Array.Exists(PinnedCrewThumbprints,
                    t => string.Equals(t, thumbprint, StringComparison.OrdinalIgnoreCase));
                if (pinned)
                {
                    warning = $"Windows could not verify the certificate chain (0x{rc:X8}); " +
                              $"accepted because it is Northwind's pinned certificate {thumbprint}.";
                    return null;
                }
            }

            return $"signature is missing or invalid (WinVerifyTrust 0x{rc:X8})";
        }

        private static int VerifyTrust(string filePath)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = filePath,
            };
            IntPtr pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, pFileInfo, false);

            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,                     // WTD_UI_NONE
                fdwRevocationChecks = 0,            // no revocation fetch
                dwUnionChoice = 1,                  // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwStateAction = 1,                  // WTD_STATEACTION_VERIFY
                dwProvFlags = 0x00000010,           // WTD_REVOCATION_CHECK_NONE
            };
            IntPtr pData = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            try
            {
                Marshal.StructureToPtr(data, pData, false);
                int rc = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pData);

                data.dwStateAction = 2;             // WTD_STATEACTION_CLOSE
                data.hWVTStateData = Marshal.PtrToStructure<WinTrustData>(pData).hWVTStateData;
                Marshal.StructureToPtr(data, pData, true);
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, pData);

                return rc;
            }
            finally
            {
                Marshal.FreeHGlobal(pData);
                Marshal.DestroyStructure<WinTrustFileInfo>(pFileInfo);
                Marshal.FreeHGlobal(pFileInfo);
            }
        }
    }
}

/*
 * Checks a file's Authenticode trust and signer. TryVerifySignature runs VerifyFile with
 * whole-chain revocation checking, retries without it only on a revocation-unavailable code, then
 * requires a resource-supplied name in the signer subject. VerifyFile marshals the path and trust
 * structures into unmanaged memory for WinVerifyTrust and frees them in a finally block.
 * CheckPeCertificateTable stands apart: it reads PE headers directly to see whether the security
 * data directory is empty.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace App.Dialogs
{
    // Verifies a file's Authenticode signature. WinVerifyTrust validates the signature and its certificate chain
    // without showing any UI; if revocation information can't be obtained the check is repeated without revocation
    // checking. After validation, the signer certificate's subject is checked for the expected publisher name.
    internal static class CodeSignatureVerifier
    {
        internal const string ExpectedPublisher = "EvsaRia Labs";

        /// <summary>
        /// Field order and sizes must match the Win32 WINTRUST_FILE_INFO layout; nint fields keep
        /// pointer width right in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustFileInfo
        {
            public uint StructSize;
            public nint FilePath;
            public nint FileHandle;
            public nint KnownSubject;
        }

        /// <summary>
        /// Mirrors WINTRUST_DATA field by field; reordering or dropping a field would shift every
        /// later offset WinVerifyTrust reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct TrustData
        {
            public uint StructSize;
            public nint ParentWindow;
            public nint PolicyCallbackData;
            public uint UiChoice;
            public uint RevocationChecks;
            public uint UnionChoice;
            public nint FileInfoPointer;
            public uint StateAction;
            public nint StateData;
            public nint UrlReference;
            public uint ProviderFlags;
            public uint UiContext;
        }

        [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint window, ref System.Guid action, ref TrustData data);

        public static bool TryVerifySignature(string path, out string error)
        {
            // The failure message is set first so every early return below leaves one in place;
            // only the success path replaces it.
            error = Picker.Pick(Resources.Strings.oxw(), Resources.Strings.oxx());

            int result = VerifyFile(path, true);
            // Only the two revocation codes trigger the retry; any other nonzero result is final.
            if (IsRevocationUnavailable(result)) result = VerifyFile(path, false);
            if (result != 0) return false;

            try
            {
                // CreateFromSignedFile throws when the file carries no signature, which the catch
                // turns into false.
                using (X509Certificate2 signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    // A case-insensitive substring match, so a subject containing the name
                    // anywhere passes.
                    if (signer.Subject.IndexOf(Resources.Strings.oxy(), System.StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        error = Picker.Pick(Resources.Strings.oxz(), Resources.Strings.oya()) + Resources.Strings.oxy() + Picker.Pick(Resources.Strings.oyb(), Resources.Strings.oyc());
                        return false;
                    }
                } // Dispose releases the unmanaged CertContext held by the X509Certificate2.
            }
            catch { return false; }

            error = Resources.Strings.lkn();
            return true;
        }

        // True when the file is a PE image whose certificate table (the Authenticode signature slot) is absent or empty.
        public static bool CheckPeCertificateTable(string path)
        {
            try
            {
                using (System.IO.FileStream stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D) return false;

                    stream.Position = 60;
                    int peOffset = reader.ReadInt32();
                    // The offset must leave room for the 4-byte PE signature and the 20-byte COFF
                    // header, 24 bytes in all.
                    if (peOffset <= 0 || peOffset > stream.Length - 24) return false;

                    stream.Position = peOffset;
                    if (reader.ReadUInt32() != 0x00004550) return false; // "PE\0\0"

                    long optionalHeader = peOffset + 24;
                    stream.Position = optionalHeader;
                    ushort magic = reader.ReadUInt16();
                    // The optional-header magic separates PE32 from PE32+; the 64-bit format
                    // widens earlier fields, moving the data directory from offset 96 to 112.
                    long dataDirectory = magic switch
                    {
                        0x010B => optionalHeader + 96,
                        0x020B => optionalHeader + 112,
                        _ => -1
                    };
                    if (dataDirectory < 0) return false;

                    stream.Position = optionalHeader + (magic == 0x010B ? 92 : 108); // NumberOfRvaAndSizes
                    // With four or fewer directory entries, entry 4 does not exist, so the table
                    // counts as absent.
                    if (reader.ReadUInt32() <= 4) return true;

                    stream.Position = dataDirectory + 32; // DataDirectory[4] = IMAGE_DIRECTORY_ENTRY_SECURITY
                    // Each directory entry is 8 bytes, an address then a size; the address is
                    // skipped and only a zero size matters.
                    reader.ReadUInt32();
                    return reader.ReadUInt32() == 0;
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The two HRESULTs WinVerifyTrust returns when revocation status could not be checked or
        /// the revocation server was offline.
        /// </summary>
        private static bool IsRevocationUnavailable(int result) => result == unchecked((int)0x800B010E) || result == unchecked((int)0x80092013);

        private static int VerifyFile(string path, bool checkRevocation)
        {
            System.Guid action = new System.Guid(Resources.Strings.oyd());
            TrustFileInfo fileInfo = new TrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<TrustFileInfo>(),
                FilePath = Marshal.StringToHGlobalUni(path),
                FileHandle = System.IntPtr.Zero,
                KnownSubject = System.IntPtr.Zero
            };

            // TrustData refers to the file info by pointer, so the struct is copied into unmanaged
            // memory that stays valid across both WinVerifyTrust calls.
            nint fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<TrustFileInfo>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

                TrustData data = new TrustData
                {
                    StructSize = (uint)Marshal.SizeOf<TrustData>(),
                    UiChoice = 0x00000002, // WTD_UI_NONE
                    RevocationChecks = checkRevocation ? 0x00000001u : 0x00000000u, // WTD_REVOKE_WHOLECHAIN / WTD_REVOKE_NONE
                    UnionChoice = 0x00000001, // WTD_CHOICE_FILE
                    FileInfoPointer = fileInfoPointer,
                    StateAction = 0x00000001, // WTD_STATEACTION_VERIFY
                    ProviderFlags = 0x00000100  // WTD_SAFER_FLAG
                };

                int result = WinVerifyTrust(System.IntPtr.Zero, ref action, ref data);

                // A verify call can leave provider state in StateData; a second call with the
                // close action releases it.
                if (data.StateData != System.IntPtr.Zero)
                {
                    data.StateAction = 0x00000002; // WTD_STATEACTION_CLOSE
                    data.FileInfoPointer = System.IntPtr.Zero;
                    WinVerifyTrust(System.IntPtr.Zero, ref action, ref data);
                }

                return result;
            }
            finally
            {
                // Both the struct block and the path string are unmanaged and are freed here
                // whatever WinVerifyTrust returned.
                Marshal.FreeHGlobal(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfo.FilePath);
            }
        }
    }
}

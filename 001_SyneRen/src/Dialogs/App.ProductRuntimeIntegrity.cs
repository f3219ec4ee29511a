/*
 * Checks Windows executables. VerifyFileSignature asks WinVerifyTrust whether a file's signature
 * is valid, then requires the signer certificate's subject to contain a string-table value.
 * IsExecutableImage reads the PE headers directly instead. VerifyTrust owns all unmanaged memory
 * for one WinVerifyTrust round and closes the verification state it opens. A revocation failure is
 * retried once without revocation checking, so a validly signed file can still pass when
 * revocation cannot be confirmed.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Resources;

namespace Dialogs;

internal static class SignatureVerifier
{
    internal const string ExpectedSubject = "EvsaRia Labs";
    public static bool VerifyFileSignature(string path, out string error)
    {
        // The error starts as a generic localized message, so every false return without a more
        // specific message carries it; only success clears it.
        error = Localizer.Choose(StringTable.oba(), StringTable.obb());
        var result = VerifyTrust(path, true);
        // Only the two status codes IsRevocationFailure recognises trigger the retry; any other
        // nonzero result is final.
        if (IsRevocationFailure(result))
        {
            result = VerifyTrust(path, false);
        }

        if (result != 0)
        {
            return false;
        }

        try
        {
            // CreateFromSignedFile throws when the file carries no signer certificate, and the
            // catch turns that into false.
            using var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path));
            if (!certificate.Subject.Contains(StringTable.obc(), StringComparison.OrdinalIgnoreCase))
            {
                error = Localizer.Choose(StringTable.obd(), StringTable.obe()) + StringTable.obc() + Localizer.Choose(StringTable.obf(), StringTable.obg());
                return false;
            }
        }
        catch
        {
            return false;
        }

        error = StringTable.GetString15();
        return true;
    }
    /// <summary>
    /// Returns true only for a file of at least 64 bytes with a DOS header, a PE signature at the
    /// offset stored at byte 60, and a PE32 (267) or PE32+ (523) optional header. Even then, it is
    /// true only when there are at most four data-directory entries or the fifth entry, the
    /// certificate table, has size zero, so an image carrying a certificate table yields false. Any
    /// read error also yields false.
    /// </summary>
    public static bool IsExecutableImage(string path)
    {
        try
        {
            using var stream = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.Read);
            using var reader = new System.IO.BinaryReader(stream);
            if (stream.Length < 64 || reader.ReadUInt16() != 0x5A4D)
            {
                return false;
            }

            stream.Position = 60;
            var peHeaderOffset = reader.ReadInt32();
            // The offset must leave room for the 4-byte signature and the 20-byte file header,
            // hence the 24.
            if (peHeaderOffset <= 0 || peHeaderOffset > stream.Length - 24)
            {
                return false;
            }

            stream.Position = peHeaderOffset;
            if (reader.ReadUInt32() != 17744)
            {
                return false;
            }

            var optionalHeaderOffset = peHeaderOffset + 24L;
            stream.Position = optionalHeaderOffset;
            var magic = reader.ReadUInt16();
            // Data directories start 96 bytes into a PE32 optional header and 112 into a PE32+
            // one, because PE32+ widens several fields to 8 bytes.
            var dataDirectoryOffset = magic switch
            {
                267 => optionalHeaderOffset + 96,
                523 => optionalHeaderOffset + 112,
                _ => -1
            };
            if (dataDirectoryOffset < 0)
            {
                return false;
            }

            // The directory-entry count sits 4 bytes before the data directories; with four or
            // fewer entries there is no certificate-table entry to read.
            stream.Position = optionalHeaderOffset + (magic == 267 ? 92 : 108);
            if (reader.ReadUInt32() <= 4)
            {
                return true;
            }

            // Each directory entry is 8 bytes, so +32 lands on entry index 4; its address is
            // skipped and only its size is tested.
            stream.Position = dataDirectoryOffset + 32;
            _ = reader.ReadUInt32();
            return reader.ReadUInt32() == 0;
        }
        catch
        {
            return false;
        }
    }
    private static bool IsRevocationFailure(int result)
    {
        return result == unchecked((int)0x800B010E) || result == unchecked((int)0x80092013);
    }
    private static int VerifyTrust(string path, bool checkRevocation)
    {
        // The action GUID selects the verification policy WinVerifyTrust applies.
        var actionId = new System.Guid(StringTable.obh());
        var fileInfo = new WintrustFileInfo
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = Marshal.StringToHGlobalUni(path)
        };
        // Both the path string and this struct live in unmanaged memory and are freed in finally,
        // whatever WinVerifyTrust returns or throws.
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
            var trustData = new WintrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = 2,
                fdwRevocationChecks = (uint)(checkRevocation ? 1 : 0),
                dwUnionChoice = 1,
                pFile = fileInfoPointer,
                dwStateAction = 1,
                dwProvFlags = 0x00000100
            };
            // State action 1 performs the verification and may leave state data open in
            // hWVTStateData.
            var result = WinVerifyTrust(nint.Zero, ref actionId, ref trustData);
            // A second call with state action 2 releases the state the first call opened; its
            // return value is ignored.
            if (trustData.hWVTStateData != nint.Zero)
            {
                trustData.dwStateAction = 2;
                trustData.pFile = nint.Zero;
                _ = WinVerifyTrust(nint.Zero, ref actionId, ref trustData);
            }

            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfo.pcwszFilePath);
        }
    }
    [DllImport("wintrust.dll", EntryPoint = "WinVerifyTrust", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int WinVerifyTrust(nint hwnd, ref System.Guid actionId, ref WintrustData trustData);
    /// <summary>
    /// Sequential layout and field order must match the native structures, because the native side
    /// reads fields by offset and checks cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        public nint pcwszFilePath;
        public nint hFile;
        public nint pgKnownSubject;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WintrustData
    {
        public uint cbStruct;
        public nint pPolicyCallbackData;
        public nint pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public nint pFile;
        public uint dwStateAction;
        public nint hWVTStateData;
        public nint pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
    }
}

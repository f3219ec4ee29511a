using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Resources;

namespace Imaging
{
    /// <summary>
    /// Protects sensitive per-user data with Windows DPAPI (CurrentUser scope). Protection is bound
    /// to the user profile and the machine; it is per-user by design — a file encrypted under one
    /// Windows user cannot be read by another.
    /// </summary>
    internal static class ProtectedFileStore
    {
        // 4-byte magic marking a DPAPI-protected payload, so a legacy plaintext file can be detected
        // and migrated transparently.
        private static readonly byte[] Magic = { (byte)'J', (byte)'S', 0x01, 0x02 };

        /// <summary>Serializes <paramref name="value"/>, DPAPI-protects it, writes it and marks the
        /// file hidden.</summary>
        public static void SaveProtected<T>(string path, T value)
        {
            string plain = JsonSerializer.Serialize(value);
            // The entropy depends on the machine and user names, so renaming either makes earlier
            // files undecryptable and the load returns null.
            byte[] payload = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), GetOptionalEntropy(), DataProtectionScope.CurrentUser);
            byte[] framed = new byte[Magic.Length + payload.Length];
            Buffer.BlockCopy(Magic, 0, framed, 0, Magic.Length);
            Buffer.BlockCopy(payload, 0, framed, Magic.Length, payload.Length);

            string dir = Path.GetDirectoryName(path)!;
            Directory.CreateDirectory(dir);
            if (File.Exists(path))
            {
                // Clear hidden/system attributes so the file can be overwritten.
                try { File.SetAttributes(path, FileAttributes.Normal); } catch { }
            }
            File.WriteAllBytes(path, framed);
            try { File.SetAttributes(path, FileAttributes.Hidden | FileAttributes.System); } catch { }
            // Also ensure the containing folder is hidden so the per-user store does not appear in
            // casual Explorer listings.
            try
            {
                var folderAttrs = File.GetAttributes(dir);
                File.SetAttributes(dir, folderAttrs | FileAttributes.Hidden);
            }
            catch { }
        }

        /// <summary>Reads and unprotects a DPAPI-protected JSON file. Also accepts a plaintext
        /// (pre-hardening) file so existing files keep loading; the next
        /// <see cref="SaveProtected{T}"/> rewrites them protected. Returns <c>null</c> when the
        /// file is missing or cannot be decrypted/parsed.</summary>
        public static T? LoadProtected<T>(string path) where T : class
        {
            if (!File.Exists(path)) return null;
            try
            {
                byte[] data = File.ReadAllBytes(path);
                // The length must exceed the magic size, so a file holding only the four magic
                // bytes falls through to the text branches.
                if (data.Length > Magic.Length && data.AsSpan(0, Magic.Length).SequenceEqual(Magic))
                {
                    byte[] payload = ProtectedData.Unprotect(data[Magic.Length..], GetOptionalEntropy(), DataProtectionScope.CurrentUser);
                    return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(payload));
                }
                // Legacy: allow migration from older versions that used to write plain text.
                string text = File.ReadAllText(path);
                // Accept the transitional prefixed Base64 framing as well; a real DPAPI-protected
                // blob is handled above.
                if (text.StartsWith(StringTable.LegacyProtectedPrefix(), StringComparison.Ordinal))
                {
                    // This older framing was protected with no entropy, so it still decrypts after
                    // a machine or user rename.
                    byte[] blob = ProtectedData.Unprotect(Convert.FromBase64String(text.Substring(StringTable.LegacyProtectedPrefix().Length)), null, DataProtectionScope.CurrentUser);
                    return JsonSerializer.Deserialize<T>(Encoding.UTF8.GetString(blob));
                }
                // Plaintext JSON is read only when it begins as an object. Any other text returns
                // null.
                if (text.TrimStart().StartsWith(StringTable.JsonObjectStart()))
                    return JsonSerializer.Deserialize<T>(text);
            }
            catch { /* unreadable / corrupt */ }
            return null;
        }

        // Optional entropy bound to an app-specific constant, the machine and the user, so the
        // protected blob is useless even if copied onto another box.
        private static byte[] GetOptionalEntropy()
        {
            // Hashing gives a fixed 32-byte entropy whatever the length of the names.
            string seed = StringTable.EntropyPrefix() + Environment.MachineName + StringTable.EntropySeparator() + Environment.UserName;
            return SHA256.HashData(Encoding.UTF8.GetBytes(seed));
        }
    }
}

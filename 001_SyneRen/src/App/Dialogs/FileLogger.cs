using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace App.Dialogs
{
    // Diagnostic log used to troubleshoot failures that only reproduce on end-user machines. Appends one line per
    // entry to a dated file under the local application data folder; details are flattened to a single line and
    // truncated.
    internal static class FileLogger
    {
        private static readonly object WriteLock = new object();

        private static string LogDirectory => System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), Resources.Strings.lou(), Resources.Strings.oxs());

        public static void WriteLog(string operation, string detail = null)
        {
            try
            {
                // CreateDirectory does nothing when the folder exists, so calling it on every
                // write also recovers if the folder is deleted between writes.
                System.IO.Directory.CreateDirectory(LogDirectory);
                string line = System.DateTime.UtcNow.ToString(Resources.Strings.oxt()) + Resources.Strings.nyt() + operation + Resources.Strings.nyt() + Sanitize(detail);
                // The lock only serializes appends within this process, so entries from concurrent
                // threads don't interleave inside a line.
                lock (WriteLock)
                {
                    System.IO.File.AppendAllText(System.IO.Path.Combine(LogDirectory, System.DateTime.UtcNow.ToString(Resources.Strings.oxu()) + Resources.Strings.oxv()), line + System.Environment.NewLine);
                }
            }
            catch
            {
                // A logging failure must never disrupt the viewer itself.
            }
        }

        // Stable non-reversible reference for a raw path/UID; returns a placeholder when input is empty.
        public static string ShortHash(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return Resources.Strings.luz();
            // 12 hex characters are the first 6 bytes (48 bits) of the SHA-256 digest. Trimming
            // first makes " a " and "a" give the same reference.
            return System.Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw.Trim()))).Substring(0, 12);
        }

        private static string Sanitize(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return Resources.Strings.lkn();
            // Tabs and line breaks are replaced so an entry can never span more than one line of
            // the file.
            string flattened = text.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
            // Longer details are cut to their first 240 characters.
            if (flattened.Length > 240) flattened = flattened.Substring(0, 240);
            return flattened;
        }
    }
}

/*
 * Appends one-line diagnostic entries to a log file under the user's local application data
 * folder, and reduces text to a short SHA-256 fingerprint. WriteLog passes the detail through
 * Sanitize, names the file from the current UTC time, and appends under a shared lock. Every
 * failure is swallowed, so logging never throws to its caller.
 */
using Resources;

namespace Dialogs;

internal static class DiagnosticLog
{
    public static void WriteLog(string message, string detail = null)
    {
        try
        {
            Directory.CreateDirectory(LogFolder);
            var line = DateTime.UtcNow.ToString(StringTable.oax()) + StringTable.ncp() + message + StringTable.ncp() + Sanitize(detail);
            lock (SyncRoot)
            {
                // The lock is a static object, so it serializes appends only within this process.
                File.AppendAllText(Path.Combine(LogFolder, DateTime.UtcNow.ToString(StringTable.oay()) + StringTable.oaz()), line + Environment.NewLine);
            }
        }
        catch
        {
        }
    }
    public static string ComputeShortHash(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return StringTable.GetString287();
        }

        // Trimming first makes " abc " and "abc" hash alike; the 12 uppercase hex digits are the
        // first 6 of the 32 hash bytes.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(raw.Trim()))).Substring(0, 12);
    }
    private static string LogFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.oaw());
    private static string Sanitize(string s)
    {
        if (string.IsNullOrWhiteSpace(s))
        {
            return StringTable.GetString15();
        }

        // Replacing tabs and line breaks with spaces keeps each entry on one line; the result is
        // then capped at 240 characters.
        var flattened = s.Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ');
        if (flattened.Length > 240)
        {
            flattened = flattened.Substring(0, 240);
        }

        return flattened;
    }
    private static readonly object SyncRoot = new();
}

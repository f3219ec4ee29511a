/*
 * Keeps JSON report files in a per-user local folder and, when a shared data folder is configured,
 * mirrors them there. LoadReport reconciles the two copies, and SaveReport writes the shared copy
 * first and the local copy last. A shared-folder error in any method starts a 30-second back-off
 * during which GetSharedDir returns null, so callers fall back to the local copy. Reports saved in
 * that window carry SharedPending, so FlushPendingReports or a later LoadReport can push them.
 * LoadReport, SaveReport and UpdateReport share one reentrant lock, so UpdateReport can call the
 * other two while holding it.
 */
namespace Imaging;

using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Resources;

/// <summary>
/// Reports on disk: a local copy per user, mirrored to the shared data folder when one
/// is set. After a failure the shared folder is left alone for 30 seconds.
/// </summary>
internal static class ReportStore
{
    /// <summary>
    /// Indented output; properties that are null are left out of the file, and missing properties
    /// keep their initializer values when read back.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private static readonly object SyncRoot = new object();

    /// <summary>
    /// While DateTime.Now is before this, the shared folder is skipped; MinValue means there is no
    /// back-off.
    /// </summary>
    private static DateTime sharedRetryAfter = DateTime.MinValue;

    /// <summary>
    /// Message of the most recent shared-folder exception; it becomes null again after any
    /// successful shared access.
    /// </summary>
    public static string? LastSharedError { get; private set; }

    /// <summary>
    /// Local store under the per-user local application data folder; it is created on the first
    /// local write.
    /// </summary>
    public static string RootDir =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetString126(), StringTable.GetReportsFolderName());

    /// <summary>
    /// True whenever a shared folder is configured, even while the back-off is active.
    /// </summary>
    public static bool SharedEnabled => !string.IsNullOrWhiteSpace(AppSettings.Load().SharedDataFolder);

    /// <summary>The shared report folder, or null if none is set or it failed recently.</summary>
    private static string? GetSharedDir()
    {
        string folder = AppSettings.Load().SharedDataFolder;
        if (string.IsNullOrWhiteSpace(folder)) return null;
        // During back-off the folder is reported as unavailable, so no shared access is attempted.
        if (DateTime.Now < sharedRetryAfter) return null;
        return Path.Combine(folder.Trim(), StringTable.GetReportsFolderName());
    }

    private static void MarkSharedFailure(Exception ex)
    {
        LastSharedError = ex.Message;
        // Example: a failure at 10:00:00 makes GetSharedDir return null until 10:00:30.
        sharedRetryAfter = DateTime.Now.AddSeconds(30);
    }

    private static void ClearSharedFailure()
    {
        LastSharedError = null;
        sharedRetryAfter = DateTime.MinValue;
    }

    public static string BuildCacheKey(string uid, string part1, string part2, string part3)
    {
        // A non-blank uid wins and the three parts are ignored; each key kind gets its own prefix.
        if (!string.IsNullOrWhiteSpace(uid))
            return StringTable.GetUidKeyPrefix() + Sanitize(uid);

        string separator = StringTable.GetKeySeparator();
        string key = $"{part1}{separator}{part2}{separator}{part3}";
        return StringTable.GetFallbackKeyPrefix() + Sanitize(key);
    }

    public static Report? LoadReport(string key)
    {
        lock (SyncRoot)
        {
            // A missing or unreadable local file gives null here rather than an exception.
            Report? local = SafeRead(LocalPath(key));
            string? sharedDir = GetSharedDir();
            if (sharedDir == null) return local;

            Report? shared;
            try
            {
                string sharedPath = Path.Combine(sharedDir, key + StringTable.GetReportFileExtension());
                shared = File.Exists(sharedPath) ? ReadFile(sharedPath) : null;
                ClearSharedFailure();
            }
            catch (Exception ex)
            {
                // I/O or JSON errors on the shared copy start the back-off and fall back to the
                // local copy.
                MarkSharedFailure(ex);
                return local;
            }

            if (local != null)
            {
                // Local wins when shared has no copy, or when local is pending and its SavedAt
                // sorts after shared's. It is pushed, then rewritten locally to keep the
                // SharedPending value WriteShared set. A local copy that is not pending loses to
                // shared even if newer.
                if (shared == null || local.SharedPending && IsNewer(local, shared))
                {
                    WriteShared(sharedDir, key, local);
                    WriteLocal(key, local);
                    return local;
                }
            }

            if (shared == null) return null;

            // Shared wins: it is cached locally as not pending; a failed local write is ignored
            // because the shared copy is still returned.
            shared.SharedPending = false;
            try
            {
                WriteLocal(key, shared);
            }
            catch { }
            return shared;
        }
    }

    /// <summary>
    /// Reads only the shared copy, without the lock; returns null when the folder is unavailable or
    /// the file is missing or unreadable.
    /// </summary>
    public static Report? TryLoadShared(string key)
    {
        string? sharedDir = GetSharedDir();
        if (sharedDir == null) return null;
        try
        {
            string sharedPath = Path.Combine(sharedDir, key + StringTable.GetReportFileExtension());
            Report? report = File.Exists(sharedPath) ? ReadFile(sharedPath) : null;
            ClearSharedFailure();
            return report;
        }
        catch (Exception ex)
        {
            MarkSharedFailure(ex);
            return null;
        }
    }

    public static string? GetReportCreator(string key)
    {
        string? sharedDir = GetSharedDir();
        if (sharedDir != null)
        {
            try
            {
                string sharedPath = Path.Combine(sharedDir, key + StringTable.GetReportFileExtension());
                // A shared file that exists decides the answer even if its creator is null;
                // otherwise the method falls through to the local copy.
                ClearSharedFailure();
                if (File.Exists(sharedPath))
                    return ReadFile(sharedPath)?.ReportCreator;
            }
            catch (Exception ex)
            {
                MarkSharedFailure(ex);
            }
        }

        Report? local = SafeRead(LocalPath(key));
        if (local == null) return null;
        return local.ReportCreator;
    }

    public static void SaveReport(string key, Report report)
    {
        lock (SyncRoot)
        {
            // Stamped first so both copies carry the same SavedAt, which IsNewer later compares.
            report.SavedAt = DateTime.Now.ToString(StringTable.GetTimestampFormat());
            // Without a usable shared dir, the report is marked pending only if a folder is
            // configured, that is, during back-off.
            string? sharedDir = GetSharedDir();
            if (sharedDir != null)
                WriteShared(sharedDir, key, report);
            else
                report.SharedPending = SharedEnabled;
            // Written last so it records the final SharedPending; exceptions from this write reach
            // the caller.
            WriteLocal(key, report);
        }
    }

    public static Report UpdateReport(string key, Action<Report> update)
    {
        lock (SyncRoot)
        {
            // The lock spans load, update and save, so no other save lands in between; a missing
            // report starts as a new Report.
            Report report = LoadReport(key) ?? new Report();
            update(report);
            SaveReport(key, report);
            return report;
        }
    }

    public static bool DeleteReport(string key)
    {
        try
        {
            // Only the local copy is deleted; a missing file or any error gives false.
            string path = LocalPath(key);
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static bool ReportExists(string key)
    {
        return File.Exists(LocalPath(key));
    }

    /// <summary>Pushes local reports still waiting for the shared folder. Returns how many were tried.</summary>
    public static int FlushPendingReports()
    {
        // The count is the number of pending reports handed to LoadReport, not the number that
        // reached the shared folder.
        if (GetSharedDir() == null || !Directory.Exists(RootDir)) return 0;

        int count = 0;
        foreach (string file in Directory.EnumerateFiles(RootDir, StringTable.GetReportSearchPattern()))
        {
            Report? report = SafeRead(file);
            if (report != null && report.SharedPending)
            {
                LoadReport(Path.GetFileNameWithoutExtension(file));
                count++;
                // A failed push starts the back-off, so the loop stops instead of trying the
                // remaining files.
                if (GetSharedDir() == null) break;
            }
        }
        return count;
    }

    private static void WriteShared(string sharedDir, string key, Report report)
    {
        try
        {
            Directory.CreateDirectory(sharedDir);
            // Cleared before serializing so the shared copy is stored as not pending; it is
            // restored on failure so the following WriteLocal records it.
            report.SharedPending = false;
            WriteAtomic(Path.Combine(sharedDir, key + StringTable.GetReportFileExtension()), report);
            ClearSharedFailure();
        }
        catch (Exception ex)
        {
            report.SharedPending = true;
            MarkSharedFailure(ex);
        }
    }

    private static void WriteLocal(string key, Report report)
    {
        Directory.CreateDirectory(RootDir);
        WriteAtomic(LocalPath(key), report);
    }

    private static void WriteAtomic(string path, Report report)
    {
        // The machine name keeps machines writing to the same shared folder from using the same
        // temp file.
        string tempPath = path + StringTable.GetString198() + Environment.MachineName + StringTable.GetTempFileSuffix();
        File.WriteAllText(tempPath, JsonSerializer.Serialize(report, JsonOptions));
        // The overwriting move replaces the target in one step, so readers see the old file or the
        // complete new one.
        File.Move(tempPath, path, true);
    }

    private static Report? ReadFile(string path)
    {
        return JsonSerializer.Deserialize<Report>(File.ReadAllText(path), JsonOptions);
    }

    private static Report? SafeRead(string path)
    {
        try
        {
            // Any read or parse error becomes null, so a corrupt file looks like no file.
            return File.Exists(path) ? ReadFile(path) : null;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsNewer(Report a, Report b)
    {
        // Ordinal comparison of SavedAt strings; a null on either side is replaced by the same
        // fallback string.
        return string.CompareOrdinal(a.SavedAt ?? StringTable.GetString15(), b.SavedAt ?? StringTable.GetString15()) > 0;
    }

    private static string LocalPath(string key)
    {
        return Path.Combine(RootDir, key + StringTable.GetReportFileExtension());
    }

    private static string Sanitize(string value)
    {
        // Example: "a/b " becomes "a_b". Invalid file-name characters become underscores, the
        // result is trimmed and capped at 120 characters, and an empty result falls back to the
        // default key.
        string result = new string(value.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
        if (result.Length > 120) result = result.Substring(0, 120);
        if (!string.IsNullOrEmpty(result)) return result;
        return StringTable.GetDefaultReportKey();
    }
}

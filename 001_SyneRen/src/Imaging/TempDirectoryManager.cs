using System;
using System.Collections.Generic;
using System.IO;

namespace Imaging;

/// <summary>
/// Tracks temporary directories and deletes them on cleanup.
/// </summary>
internal static class TempDirectoryManager
{
    /// <summary>
    /// Guarded by syncRoot; the same path may be registered twice.
    /// </summary>
    private static readonly List<string> trackedDirectories = new();
    private static readonly object syncRoot = new();

    /// <summary>Registers a directory for later removal.</summary>
    public static void TrackDirectory(string path)
    {
        lock (syncRoot)
        {
            trackedDirectories.Add(path);
        }
    }

    /// <summary>
    /// Best-effort deletion of every registered directory. Safe to call more than
    /// once (missing directories are skipped).
    /// </summary>
    public static void DeleteTrackedDirectories()
    {
        List<string> snapshot;
        lock (syncRoot)
        {
            // Deletion runs on a copy outside the lock, so slow disk work does not block
            // TrackDirectory. The list is never cleared.
            snapshot = new List<string>(trackedDirectories);
        }

        foreach (string dir in snapshot)
        {
            try
            {
                // Each directory is in its own try, so one locked folder does not stop the others.
                if (Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
            }
            catch
            {
                // Best-effort: failures are ignored.
            }
        }
    }

    /// <summary>
    /// Deletes immediate children of <paramref name="parent"/> whose last-write
    /// time is older than <paramref name="olderThan"/>.
    /// </summary>
    public static void DeleteOldSubdirectories(string parent, TimeSpan olderThan)
    {
        try
        {
            if (!Directory.Exists(parent))
                return;

            // A zero olderThan deletes every child written before now.
            DateTime cutoffUtc = DateTime.UtcNow - olderThan;
            foreach (string child in Directory.EnumerateDirectories(parent))
            {
                try
                {
                    // Only the directory's own timestamp is checked, and it may not change when
                    // files deeper down change.
                    if (Directory.GetLastWriteTimeUtc(child) < cutoffUtc)
                        Directory.Delete(child, recursive: true);
                }
                catch
                {
                    // Skip entries we can't stat/delete (locked, removed meanwhile).
                }
            }
        }
        catch
        {
            // Best-effort: failures are ignored.
        }
    }
}

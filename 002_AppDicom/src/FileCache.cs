using System.Security.Cryptography;
using System.Text;

namespace App.Dicom;

/// <summary>
/// Local content-addressed cache of source DICOM files for snappy repeated
/// opening/viewing. The source path is the cache key: identity is a hash of
/// the (case-insensitive) source path, and a cached copy is reused only when its
/// size+timestamp still match the source. Copies are raw byte
/// duplicates of the source file.
///
/// The cache never modifies the source; on any error it returns the original
/// source path unchanged.
/// </summary>
internal static class FileCache
{
    /// <summary>
    /// The cache lives per user under LocalApplicationData; ClearCache deletes this whole directory.
    /// </summary>
    private static readonly string CacheDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StringTable.GetStringSegment099(), StringTable.GetStringSegment198());

    /// <summary>
    /// Returns a local cache copy of <paramref name="sourcePath"/> when caching
    /// is enabled and applies to the path, creating it on first use, or the
    /// source path unchanged otherwise.
    /// </summary>
    public static string ResolveLocalPath(string sourcePath, bool enabled)
    {
        if (!enabled || string.IsNullOrWhiteSpace(sourcePath))
        {
            return sourcePath;
        }

        try
        {
            if (!global::Dialogs.LoadingProfile.PathIsOnNetwork(sourcePath))
            {
                return sourcePath;
            }

            // Files already inside the cache directory are returned as they are, so a cache copy
            // is never copied again. The check is a case-insensitive prefix match.
            if (sourcePath.StartsWith(CacheDir, StringComparison.OrdinalIgnoreCase))
            {
                // already our own cache copy
                return sourcePath;
            }

            if (!File.Exists(sourcePath))
            {
                return sourcePath;
            }

            Directory.CreateDirectory(CacheDir);
            string id = Key(sourcePath);
            string ext = Path.GetExtension(sourcePath);
            if (string.IsNullOrEmpty(ext))
            {
                ext = StringTable.GetStringSegment196();
            }
            string cachePath = Path.Combine(CacheDir, id + ext);
            FileInfo srcInfo = new(sourcePath);

            if (File.Exists(cachePath))
            {
                FileInfo cached = new(cachePath);
                // A copy is reused only when its size matches and its write time is within 2
                // seconds, which allows for coarse timestamp resolution such as FAT's. A source
                // edit that keeps both the same goes undetected.
                if (cached.Length == srcInfo.Length
                    && Math.Abs((cached.LastWriteTimeUtc - srcInfo.LastWriteTimeUtc).TotalSeconds) < 2)
                {
                    return cachePath;
                }
            }

            // Fresh (or size/time-mismatched) copy from the source.
            using (FileStream src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 131072, FileOptions.SequentialScan))
            using (FileStream dst = new FileStream(cachePath, FileMode.Create, FileAccess.Write, FileShare.None, 131072, FileOptions.SequentialScan))
            {
                src.CopyTo(dst);
            }

            // The source timestamp is copied so the next freshness check matches. If this step
            // fails, the file is copied again on every call.
            try { File.SetLastWriteTimeUtc(cachePath, srcInfo.LastWriteTimeUtc); } catch { }
            return cachePath;
        }
        catch
        {
            return sourcePath;
        }
    }

    private static string Key(string sourcePath)
    {
        // Lowercasing makes paths that differ only in case share one entry. The first 16 bytes of
        // the hash give 32 hex characters.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(sourcePath.ToLowerInvariant()));
        return Convert.ToHexString(hash.AsSpan(0, 16));
    }

    /// <summary>Total bytes currently held by the local cache.</summary>
    public static long GetCacheSize()
    {
        try
        {
            if (!Directory.Exists(CacheDir))
            {
                return 0;
            }
            long total = 0;
            // Sizes of files that vanish or cannot be read are skipped, so the total can come out
            // low.
            foreach (string f in Directory.EnumerateFiles(CacheDir, StringTable.GetStringSegment197(), SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(f).Length;
                }
                catch
                {
                }
            }
            return total;
        }
        catch
        {
            return 0;
        }
    }

    public static void ClearCache()
    {
        try
        {
            if (Directory.Exists(CacheDir))
            {
                // This is a recursive delete. Any failure is swallowed, which can leave the cache
                // partly deleted.
                Directory.Delete(CacheDir, true);
            }
        }
        catch
        {
        }
    }
}

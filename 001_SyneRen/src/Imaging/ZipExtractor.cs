using System;
using System.IO;
using System.IO.Compression;
using Dialogs;
using Resources;

namespace Imaging
{
    /// <summary>
    /// Hardened ZIP extraction. Plain ZipFile.ExtractToDirectory writes every archive entry to disk
    /// with no inspection of what is in it — a malicious / corrupted archive can drive oversized
    /// writes, entries that point OUTSIDE the intended folder (the classic Zip-Slip escape), or an
    /// unbounded number of entries. We refuse those up front.
    /// </summary>
    internal static class ZipExtractor
    {
        // A sane ceiling on how many entries one archive may hold, to avoid an archive that
        // would pass the disk-space check yet still take forever to drain in pathological cases.
        private const int MaxEntries = 500_000;

        // Never let the archive's uncompressed payload exceed the available disk by more than
        // this slack — lets normal archives through while stopping pathological ones.
        private const long DiskHeadroom = 1024L * 1024 * 1024; // 1 GB

        /// <summary>Extracts <paramref name="zipPath"/> into <paramref name="destDir"/>, refusing
        /// traversal, an oversized payload, or too many entries. Throws <see cref="InvalidDataException"/>
        /// on a bad archive and <see cref="IOException"/> if the declared payload cannot plausibly fit
        /// on the destination volume.</summary>
        public static void ExtractArchive(string zipPath, string destDir, System.Threading.CancellationToken ct = default)
        {
            string fullDest = Path.GetFullPath(destDir);
            Directory.CreateDirectory(fullDest);
            // The trailing separator makes the prefix check below reject a sibling such as
            // "C:\data2" when the destination is "C:\data".
            string fullDestWithSep = fullDest.EndsWith(Path.DirectorySeparatorChar) ? fullDest : fullDest + Path.DirectorySeparatorChar;

            using var zip = ZipFile.OpenRead(zipPath);

            if (zip.Entries.Count > MaxEntries)
                throw new InvalidDataException(Localizer.Choose(
                    string.Concat(StringTable.ZipTooManyEntriesStart(), zip.Entries.Count.ToString(StringTable.CountFormat()), StringTable.ZipTooManyEntriesEnd()),
                    string.Concat(StringTable.ZipTooManyEntriesStartAlt(), zip.Entries.Count.ToString(StringTable.CountFormat()), StringTable.ZipTooManyEntriesEndAlt())));

            long totalUncompressed = 0;
            foreach (var entry in zip.Entries)
            {
                // A negative declared length cannot be trusted as a size, so it fails the archive
                // before any byte is written.
                if (entry.Length < 0) throw new InvalidDataException(Localizer.Choose(StringTable.ZipInvalidEntrySize(), StringTable.ZipInvalidEntrySizeAlt()));
                totalUncompressed += entry.Length;
                // Summing many large lengths can wrap past long.MaxValue into a negative total;
                // that is treated as a bad archive too.
                if (totalUncompressed < 0) throw new InvalidDataException(Localizer.Choose(StringTable.ZipInvalidEntrySize(), StringTable.ZipInvalidEntrySizeAlt()));
            }

            long freeBytes = AvailableDiskBytes(fullDest);
            // A free-space result of -1 means unknown, so the check is skipped. Example: 10 GB
            // free allows at most 9 GB of declared payload.
            if (freeBytes >= 0 && totalUncompressed > freeBytes - DiskHeadroom)
                throw new IOException(Localizer.Choose(
                    string.Concat(StringTable.ZipNotEnoughSpaceStart(), (totalUncompressed / (1024 * 1024)).ToString(StringTable.CountFormat()), StringTable.ZipNotEnoughSpaceMiddle(), (freeBytes / (1024 * 1024)).ToString(StringTable.CountFormat()), StringTable.ZipNotEnoughSpaceEnd()),
                    string.Concat(StringTable.ZipNotEnoughSpaceStartAlt(), (totalUncompressed / (1024 * 1024)).ToString(StringTable.CountFormat()), StringTable.ZipNotEnoughSpaceMiddleAlt(), (freeBytes / (1024 * 1024)).ToString(StringTable.CountFormat()), StringTable.ZipNotEnoughSpaceEndAlt())));

            byte[] buffer = new byte[81920];
            foreach (var entry in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                // GetFullPath resolves any ".." in the entry name, so an entry like "../x" lands
                // outside the destination and fails the prefix test.
                string target = Path.GetFullPath(Path.Combine(fullDest, entry.FullName));
                if (!target.StartsWith(fullDestWithSep, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException(Localizer.Choose(StringTable.ZipPathOutsideFolder(), StringTable.ZipPathOutsideFolderAlt()));

                // Entries whose names end in a slash are folders and carry no data to copy.
                if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                {
                    Directory.CreateDirectory(target);
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var inStream = entry.Open();
                using var outStream = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None);
                long written = 0;
                int read;
                // The declared length is only a claim from the archive; counting the bytes
                // actually read stops an entry that inflates past it.
                while ((read = inStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    written += read;
                    if (written > entry.Length)
                        throw new InvalidDataException(Localizer.Choose(StringTable.ZipEntryTooLarge(), StringTable.ZipEntryTooLargeAlt()));
                    outStream.Write(buffer, 0, read);
                    // Cancellation is checked per buffer so that one very large entry can still be
                    // stopped part way through.
                    ct.ThrowIfCancellationRequested();
                }
            }
        }

        /// <summary>
        /// Returns -1 when the root or drive cannot be determined, for example for some network
        /// paths, and callers read that as unknown.
        /// </summary>
        private static long AvailableDiskBytes(string dir)
        {
            try
            {
                string root = Path.GetPathRoot(dir) ?? "";
                if (string.IsNullOrEmpty(root)) return -1;
                var drive = new DriveInfo(root);
                return drive.AvailableFreeSpace;
            }
            catch { return -1; }
        }
    }
}

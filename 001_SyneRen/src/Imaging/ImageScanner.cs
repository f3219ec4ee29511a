using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Imaging
{
    /// <summary>
    /// Walks a folder tree for candidate DICOM files. Which of them really are DICOM is decided
    /// later, when their headers are read.
    /// </summary>
    internal sealed class ImageScanner
    {
        private static readonly HashSet<string> DicomExtensions = new(StringComparer.OrdinalIgnoreCase) { ".dcm", ".dicom", ".dic" };

        /// <summary>True for the DICOM file extensions, whose files may lack the Part 10 preamble.</summary>
        public static bool HasImageExtension(string path)
        {
            return DicomExtensions.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// Lists every file under <paramref name="folderPath"/>, one entry per folder that holds
        /// files, folders and files in natural order. Unreadable folders are skipped.
        /// </summary>
        public List<(string Folder, List<string> Files)> FindImageSeries(string folderPath, CancellationToken cancellationToken, IProgress<string>? progress)
        {
            var result = new List<(string Folder, List<string> Files)>();
            var pending = new Stack<string>();
            pending.Push(folderPath);
            while (pending.Count > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var folder = pending.Pop();
                List<string> files, subfolders;
                try
                {
                    files = Directory.EnumerateFiles(folder).ToList();
                    subfolders = Directory.EnumerateDirectories(folder).ToList();
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    continue;
                }
                if (files.Count > 0)
                {
                    files.Sort(CompareNatural);
                    result.Add((folder, files));
                    progress?.Report(folder);
                }
                // Pushed in reverse so the folders are visited in natural order.
                subfolders.Sort((a, b) => CompareNatural(b, a));
                foreach (var sub in subfolders) pending.Push(sub);
            }
            return result;
        }

        /// <summary>
        /// Orders names with their digit runs compared as numbers and the rest without regard to
        /// case, so "IM2" sorts before "IM10".
        /// </summary>
        public static int CompareNatural(string? a, string? b)
        {
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int si = i, sj = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    var da = a.AsSpan(si, i - si).TrimStart('0');
                    var db = b.AsSpan(sj, j - sj).TrimStart('0');
                    if (da.Length != db.Length) return da.Length.CompareTo(db.Length);
                    int digits = da.SequenceCompareTo(db);
                    if (digits != 0) return Math.Sign(digits);
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            int rest = (a.Length - i).CompareTo(b.Length - j);
            return rest != 0 ? rest : string.CompareOrdinal(a, b);
        }
    }
}

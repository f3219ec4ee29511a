using System.IO;
using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Media;
using Imaging;
using SyneRen.Services;

namespace Dialogs;

/// <summary>
/// Writes a DICOM export: each study's instances are optionally de-identified by the
/// supplied <see cref="DicomDeidentifier"/>, saved as Part 10 files grouped under a
/// patient/study/series folder tree, and a <c>DICOMDIR</c> is written at the export
/// root when requested.
/// </summary>
internal static class DicomExporter
{
    /// <summary>
    /// Writes the copies into <paramref name="destination"/>, de-identifying each with
    /// <paramref name="deidentifier"/> when one is supplied, and returns per-file counts.
    /// Video series and missing files are not exported; a per-file read, de-identification
    /// or write error counts as a read error without aborting the batch.
    /// </summary>
    public static Task<ExportResult> ExportAsync(
        string destination,
        IReadOnlyList<StudyViewModel> copies,
        DicomExportSyntax syntax,
        bool writeDicomDir,
        DicomDeidentifier? deidentifier = null,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
        // Offload from the UI dispatcher.
        => Task.Run(() =>
        {
            if (copies.Count == 0)
            {
                throw new InvalidOperationException(
                    Localizer.GetString("Export.Exception.NothingToWriteBody"));
            }

            // Copies are often one physical file indexed twice; writing the destination twice
            // would have the second copy silently overwrite the first.
            var candidates = new List<(string Added, string RelativeDir, string FileName)>();
            var uniquePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var patientRoots = new Dictionary<string, string>(StringComparer.Ordinal);
            var studyDirs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var study in copies)
            {
                // The unit separator keeps ID "AB" with name "C" apart from ID "A" with name "BC".
                var subjectKey = study.PatientId + '\u001f' + study.PatientName;
                if (!patientRoots.TryGetValue(subjectKey, out var patientRoot))
                {
                    // Folder names are hex ordinals with at least one digit: the 10th patient gets
                    // "_A" and the 16th gets "_10".
                    patientRoots[subjectKey] = patientRoot = $"_{patientRoots.Count + 1:X1}";
                }

                var studyKey = subjectKey + '\u001f' + study.StudyInstanceUid;
                if (!studyDirs.TryGetValue(studyKey, out var studyDir))
                {
                    // The count runs before the new key is stored and only over this patient's
                    // studies, so study folders restart at ST1 for each patient. For example, a
                    // patient's third study gets ST3.
                    studyDirs[studyKey] = studyDir = $"ST{studyDirs.Count(kv => kv.Key.StartsWith(subjectKey + '\u001f', StringComparison.Ordinal)) + 1:X1}";
                }

                var seriesOrdinal = 0;
                foreach (var series in study.Series)
                {
                    if (series.IsExternalVideo)
                    {
                        continue;
                    }

                    // A path is kept only at its first occurrence in the whole batch and only if
                    // it exists now, so a file shared by two copies lands in just the first series
                    // that lists it.
                    var instanceFiles = series.Instances.Select(static i => i.FilePath).Where(p => File.Exists(p) && uniquePaths.Add(p)).ToList();
                    if (instanceFiles.Count == 0)
                    {
                        continue;
                    }

                    // The ordinal advances only for series that produced files, so skipped video
                    // or empty series leave no gaps in the SE numbering.
                    var seriesDir = Path.Combine("PACSCLNT", patientRoot, studyDir, $"SE{++seriesOrdinal:X1}");
                    var instanceOrdinal = 0;
                    foreach (var filePath in instanceFiles)
                    {
                        // Instance names reuse the hex scheme, so the 11th file becomes IM"B".
                        candidates.Add((filePath, seriesDir, $"IM{++instanceOrdinal:X1}"));
                    }
                }
            }

            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(
                    Localizer.GetString("Export.Exception.NoDicomSeriesBody"));
            }

            Directory.CreateDirectory(destination);
            var dir = writeDicomDir
                ? new DicomDirectory(true)
                : null;
            int index = 0, recodeFailures = 0, dirAdded = 0, readErrors = 0, nonImage = 0, burnedIn = 0;

            foreach (var (filePath, relativeDir, fileName) in candidates)
            {
                ct.ThrowIfCancellationRequested();
                // Progress is reported every 20 files and once for the last file. A batch of 45
                // reports at 20, 40 and 45.
                if (++index % 20 == 0 || index == candidates.Count)
                {
                    progress?.Report(Localizer.FormatDatasetValue(
                        "Catalog.FileCountOf",
                        Localizer.FormatCount(index),
                        Localizer.FormatCount(candidates.Count)));
                }

                var targetDir = Path.Combine(destination, relativeDir);
                var targetFile = Path.Combine(targetDir, fileName);

                DicomFile file;
                try
                {
                    // ReadAll — every element, pixel data included, is loaded so the file can be
                    // re-encoded and saved independently of the source.
                    file = DicomFile.Open(filePath, FellowOakDicom.FileReadOption.ReadAll);
                }
                catch
                {
                    readErrors++;
                    continue;
                }

                // This runs before de-identification, so empty meta UIDs are filled from the
                // dataset as read.
                DicomFileMetaMirror(file);

                if (deidentifier is not null)
                {
                    // GetSkipReason only decides whether the instance may be exported. Deidentify
                    // is run only when nothing is skipped. Skipped instances are counted
                    // separately and never written.
                    switch (deidentifier.GetSkipReason(file.Dataset))
                    {
                        case DeidSkipReason.NonImage: nonImage++; continue;
                        case DeidSkipReason.BurnedIn: burnedIn++; continue;
                        default:
                            try
                            {
                                deidentifier.Deidentify(file);
                            }
                            catch
                            {
                                readErrors++;
                                continue;
                            }
                            break;
                    }
                }

                var targetTransferSyntax = ResolveTransferSyntax(file, syntax);
                if (targetTransferSyntax is not null)
                {
                    try
                    {
                        // On failure `file` keeps the dataset as read, so the save below still has
                        // valid content.
                        file = file.Clone(targetTransferSyntax);
                    }
                    catch
                    {
                        // The file is still written in its original transfer syntax.
                        recodeFailures++;
                    }
                }

                try
                {
                    Directory.CreateDirectory(targetDir);
                    file.Save(targetFile);
                }
                catch
                {
                    readErrors++;
                    continue;
                }

                if (dir is not null)
                {
                    try
                    {
                        // DICOMDIR file IDs are separated by backslashes whatever the host
                        // separator is.
                        dir.AddFile(file, Path.Combine(relativeDir, fileName).Replace('/', '\\'));
                        dirAdded++;
                    }
                    catch
                    {
                        // A non-conforming file stays out of the catalogue but keeps its
                        // tree presence.
                    }
                }
            }

            // With no catalogued entry, no DICOMDIR is saved at all, even when one was requested.
            if (dir is not null && dirAdded > 0)
            {
                progress?.Report(Localizer.GetString("Progress.Export.WritingDicomDir"));
                dir.Save(Path.Combine(destination, "DICOMDIR"));
            }

            return new ExportResult(
                index - readErrors - nonImage - burnedIn,
                recodeFailures,
                dirAdded,
                readErrors,
                nonImage,
                burnedIn);
        }, ct);

    /// <summary>The transfer syntax to clone into, or <see langword="null"/> for "leave the file
    /// exactly as it is".</summary>
    private static DicomTransferSyntax? ResolveTransferSyntax(DicomFile file, DicomExportSyntax syntax)
    {
        var ts = file.Dataset.InternalTransferSyntax;
        var hasPixels = file.Dataset.Contains(DicomTag.PixelData);
        switch (syntax)
        {
            case DicomExportSyntax.Uncompressed:
                // A file already in Explicit VR Little Endian is not cloned. Any other syntax,
                // compressed ones included, is decoded to it.
                return ts == DicomTransferSyntax.ExplicitVRLittleEndian ? null : DicomTransferSyntax.ExplicitVRLittleEndian;
            case DicomExportSyntax.LosslessJpeg:
                // Already encapsulated pixel data and datasets without pixels are left as they
                // are. Only native pixel data is recompressed.
                return hasPixels && !ts.IsEncapsulated ? DicomTransferSyntax.JPEGProcess14SV1 : null; // SV1 = lossless
            default:
                return null;
        }
    }

    private static void DicomFileMetaMirror(DicomFile file)
    {
        var ds = file.Dataset;
        var meta = file.FileMetaInfo;
        // Only an absent or empty meta value is replaced. A present one is kept even if it differs
        // from the dataset.
        if (meta.GetSingleValueOrDefault(DicomTag.MediaStorageSOPClassUID, string.Empty).Length == 0
            && ds.TryGetSingleValue(DicomTag.SOPClassUID, out DicomUID classUid))
        {
            meta.MediaStorageSOPClassUID = classUid;
        }

        if (meta.GetSingleValueOrDefault(DicomTag.MediaStorageSOPInstanceUID, string.Empty).Length == 0
            && ds.TryGetSingleValue(DicomTag.SOPInstanceUID, out DicomUID instanceUid))
        {
            meta.MediaStorageSOPInstanceUID = instanceUid;
        }
    }
}

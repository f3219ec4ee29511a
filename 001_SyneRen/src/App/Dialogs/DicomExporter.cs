/*
 * Exports DICOM studies to a folder tree in two passes. The first pass walks each study's
 * non-video series, drops missing or already-seen files, and gives every file a numbered patient,
 * study and series folder plus a numbered file name. The second pass opens each file, fills in its
 * meta header, optionally de-identifies it, changes its transfer syntax when the chosen setting
 * asks for it, saves it and adds it to an optional DICOM directory index. Per-file problems only
 * raise counters, which are returned in the ExportResult, and cancellation is checked before each
 * file.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Media;
using App.Core;
using SyneRen.Services;


namespace App.Dialogs;

internal static class DicomExporter
{
    /// <summary>
    /// Copies the images of <paramref name="studies"/> to <paramref name="outputDirectory"/>
    /// in numbered patient/study/series folders, optionally de-identified via
    /// <paramref name="deidentifier"/>, transcoded to <paramref name="syntax"/> and
    /// indexed in a DICOM directory. Runs off the UI thread; throws when there is
    /// nothing to export. Unreadable or failing files are counted and skipped.
    /// </summary>
    public static Task<ExportResult> ExportAsync(string outputDirectory, IReadOnlyList<PatientStudy> studies,
        SyneRen.Services.DicomExportSyntax syntax, bool createMediaIndex, Deidentifier? deidentifier = null,
        IProgress<string>? progress = null, CancellationToken cancellationToken = default)
        => Task.Run(() => Export(outputDirectory, studies, syntax, createMediaIndex, deidentifier, progress, cancellationToken), cancellationToken);

    /// <summary>
    /// Collects every file first, so the total is known for progress messages and the empty check
    /// runs before anything is written.
    /// </summary>
    private static ExportResult Export(string outputDirectory, IReadOnlyList<PatientStudy> studies,
        SyneRen.Services.DicomExportSyntax syntax, bool createMediaIndex, Deidentifier? deidentifier, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (studies.Count == 0)
            throw new InvalidOperationException(Picker.Pick(Resources.Strings.ozx(), Resources.Strings.ozy()));

        // Each entry holds the source path, the folder relative to the output directory and the
        // target file name.
        var sources = new List<(string Source, string Folder, string FileName)>();
        // Case-insensitive, so a file reached again through another series or study, even with
        // different casing, is exported only once, under its first folder.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var patientKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        var studyKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (PatientStudy study in studies)
        {
            string patientKey = study.PatientId + Resources.Strings.lxm() + study.PatientName;
            if (!patientKeys.TryGetValue(patientKey, out string? patientDir))
                patientKeys[patientKey] = patientDir = Resources.Strings.nds() + (patientKeys.Count + 1).ToString(Resources.Strings.ozz());
            string studyKey = patientKey + Resources.Strings.lxm() + study.StudyInstanceUid;
            if (!studyKeys.TryGetValue(studyKey, out string? studyDir))
                studyKeys[studyKey] = studyDir = Resources.Strings.maw() + (studyKeys.Count(item => item.Key.StartsWith(patientKey + Resources.Strings.lxm(), StringComparison.Ordinal)) + 1).ToString(Resources.Strings.ozz());

            // Series folder counter, reset for each study.
            int instanceNumber = 0;

            // Image series only: external videos are not exported.
            foreach (Series seriesRecord in study.Series)
            {
                if (seriesRecord.IsExternalVideo)
                    continue;

                List<string> paths = seriesRecord.Instances.Select(static instance => instance.FilePath)
                                                           .Where(path => File.Exists(path) && seen.Add(path))
                                                           .ToList();

                // A series whose files are all missing or already taken gets no folder, so series
                // numbers have no gaps.
                if (paths.Count == 0)
                    continue;

                instanceNumber++;
                string folder = Path.Combine(Resources.Strings.oyo(), patientDir, studyDir,
                    Resources.Strings.paa() + instanceNumber.ToString(Resources.Strings.ozz()));

                int fileNumber = 0;

                foreach (string path in paths)
                {
                    // File numbers start at 1 in each series and follow the order of the series'
                    // instances.
                    sources.Add((path, folder, Resources.Strings.nbq() + (++fileNumber).ToString(Resources.Strings.pab())));
                }
            }
        }

        if (sources.Count == 0)
            throw new InvalidOperationException(Picker.Pick(Resources.Strings.pac(), Resources.Strings.pad()));

        // The output directory is created only once there is at least one file to export.
        Directory.CreateDirectory(outputDirectory);

        var index = createMediaIndex ? new FellowOakDicom.Media.DicomDirectory(true) : null;

        int indexed = 0;
        int recompressed = 0;
        int failed = 0;
        int skippedNonImage = 0;
        int skippedBurnedIn = 0;
        int itemIndex = 0;   // overall progress counter

        for (int i = 0; i < sources.Count; i++)
        {
            (string source, string folder, string fileName) = sources[i];
            cancellationToken.ThrowIfCancellationRequested();

            itemIndex++;

            // Reports before the file is processed, every 20th file and at the last one. With 45
            // files, reports come at 20, 40 and 45.
            if (itemIndex % 20 == 0 || itemIndex == sources.Count)
                progress?.Report(Picker.Pick(
                    $"{Resources.Strings.pae()}{itemIndex}{Resources.Strings.ltq()}{sources.Count}",
                    $"{Resources.Strings.paf()}{itemIndex}{Resources.Strings.ltq()}{sources.Count}"));

            string directory = Path.Combine(outputDirectory, folder);
            string destPath = Path.Combine(directory, fileName);

            FellowOakDicom.DicomFile file;

            // Files that cannot be opened are counted as failed and skipped.
            try { file = FellowOakDicom.DicomFile.Open(source, FellowOakDicom.FileReadOption.ReadAll); }
            catch { failed++; continue; }

            // Runs before de-identification and saving, so the written file and its index entry
            // carry the media storage UIDs.
            EnsureMediaStorageIdentity(file);

            if (deidentifier is not null)
            {
                // Any reason other than these two falls through to de-identification.
                switch (deidentifier.GetSkipReason(file.Dataset))
                {
                    case SyneRen.Services.DeidSkipReason.NonImage: skippedNonImage++;  continue;
                    case SyneRen.Services.DeidSkipReason.BurnedIn: skippedBurnedIn++;  continue;
                }

                try { deidentifier.Deidentify(file); }
                catch { failed++; continue; }
            }

            // A null target keeps the file's current transfer syntax.
            FellowOakDicom.DicomTransferSyntax? target = GetTargetSyntax(file, syntax);

            if (target is not null)
            {
                try { file = file.Clone(target); }
                catch { recompressed++; } // fall back to the original syntax for this file
            }

            try
            {
                // Folders are created only when a file is actually written to them, so a folder
                // whose files all fail or are skipped is never created.
                Directory.CreateDirectory(directory);
                file.Save(destPath);
            }
            catch { failed++; continue; }

            if (index is not null)
            {
                try
                {
                    // The entry path is relative to the output directory, with every '/' turned
                    // into a backslash, since DICOM directory file IDs use backslashes between
                    // components.
                    index.AddFile(file, Path.Combine(folder, fileName).Replace('/', '\\'));
                    indexed++;
                } catch { } // only the media index entry is lost; the file itself is saved
            }
        }

        // The index file is written only when at least one entry was added.
        if (index is not null && indexed > 0)
        {
            progress?.Report(Picker.Pick(Resources.Strings.pag(), Resources.Strings.pah()));
            index.Save(Path.Combine(outputDirectory, Resources.Strings.pai()));
        }

        // Exported count = processed files minus failures and both kinds of skips. A cancelled run
        // throws before reaching this point and returns no result.
        return new ExportResult(itemIndex - failed - skippedNonImage - skippedBurnedIn, recompressed, indexed, failed, skippedNonImage, skippedBurnedIn);
    }

    /// <summary>The target Transfer Syntax for a given <see cref="SyneRen.Services.DicomExportSyntax"/> setting, or null to keep the file's own.</summary>
    private static FellowOakDicom.DicomTransferSyntax? GetTargetSyntax(FellowOakDicom.DicomFile file, SyneRen.Services.DicomExportSyntax syntax)
    {
        // Already-encapsulated syntaxes are never re-targeted by the lossless JPEG setting, so
        // files that are already compressed keep their encoding.
        FellowOakDicom.DicomTransferSyntax current = file.Dataset.InternalTransferSyntax;
        bool hasPixelData = file.Dataset.Contains(FellowOakDicom.DicomTag.PixelData);

        return syntax switch
        {
            SyneRen.Services.DicomExportSyntax.Uncompressed =>
                current == FellowOakDicom.DicomTransferSyntax.ExplicitVRLittleEndian ? null : FellowOakDicom.DicomTransferSyntax.ExplicitVRLittleEndian,
            SyneRen.Services.DicomExportSyntax.LosslessJpeg =>
                hasPixelData && !current.IsEncapsulated
                    ? FellowOakDicom.DicomTransferSyntax.JPEGProcess14SV1
                    : null,
            _ => null,
        };
    }

    private static void EnsureMediaStorageIdentity(FellowOakDicom.DicomFile file)
    {
        // Fills the media storage SOP class/instance UIDs from the dataset when the
        // file meta information lacks them.
        FellowOakDicom.DicomDataset dataset = file.Dataset;
        FellowOakDicom.DicomFileMetaInformation meta = file.FileMetaInfo;

        // A meta value of zero length counts as missing. When the dataset has no SOP Class UID
        // either, the meta stays unchanged.
        if (meta.GetSingleValueOrDefault(FellowOakDicom.DicomTag.MediaStorageSOPClassUID, Resources.Strings.lkn()).Length == 0
            && dataset.TryGetSingleValue(FellowOakDicom.DicomTag.SOPClassUID, out FellowOakDicom.DicomUID classUid))
        {
            meta.MediaStorageSOPClassUID = classUid;
        }

        // The same rule applies to the instance UID, which is checked on its own, so one UID can
        // be filled while the other is kept.
        if (meta.GetSingleValueOrDefault(FellowOakDicom.DicomTag.MediaStorageSOPInstanceUID, Resources.Strings.lkn()).Length == 0
            && dataset.TryGetSingleValue(FellowOakDicom.DicomTag.SOPInstanceUID, out FellowOakDicom.DicomUID instanceUid))
        {
            meta.MediaStorageSOPInstanceUID = instanceUid;
        }
    }
}

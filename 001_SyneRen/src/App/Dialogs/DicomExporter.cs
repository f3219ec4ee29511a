using FellowOakDicom;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.Media;
using App.Core;
using SyneRen.Services;


namespace App.Dialogs;

/// <summary>
/// De-identifies DICOM files for export with fo-dicom's <see cref="FellowOakDicom.DicomAnonymizer"/>,
/// using the PS3.15 Basic Profile with the Retain Patient Characteristics option.
/// <list type="bullet">
///   <item><description>Patient name and ID are replaced by one generated token per patient,
///   consistent across all files handled by the same instance.</description></item>
///   <item><description>Species, breed and neutered status are restored after the anonymizer runs.</description></item>
///   <item><description>Study/series descriptions and protocol name are restored unless they
///   contain a name or identifier found in the dataset.</description></item>
///   <item><description>Responsible person/organization, breed registration, other patient
///   names/IDs, address and telephone data are removed, as are overlay and curve groups and
///   the source/sending/receiving addressing in the file meta information.</description></item>
///   <item><description>Images that are not images, or that appear to carry burned-in
///   annotations, are reported by <see cref="GetSkipReason(FellowOakDicom.DicomDataset)"/>
///   so the caller can leave them out.</description></item>
/// </list>
/// </summary>
internal sealed class Deidentifier
{
    private const string ProfileName = "VetSlice: PS3.15 Basic Profile, Retain Patient Chars";

    // Free-text descriptions restored after anonymization unless they contain an identity hint.
    private static readonly FellowOakDicom.DicomTag[] DescriptionTags = new FellowOakDicom.DicomTag[]
    {
        DicomTag.StudyDescription, DicomTag.SeriesDescription, DicomTag.ProtocolName,
    };

    // Patient characteristics restored after anonymization.
    private static readonly FellowOakDicom.DicomTag[] RetainedPatientTags = new FellowOakDicom.DicomTag[]
    {
        DicomTag.PatientSpeciesDescription, DicomTag.PatientSpeciesCodeSequence,
        DicomTag.PatientBreedDescription, DicomTag.PatientBreedCodeSequence,
        DicomTag.PatientSexNeutered,        // retained: clinically relevant (spayed/neutered status)
    };

    // Identifying attributes removed after anonymization.
    private static readonly FellowOakDicom.DicomTag[] RemovedTags = new FellowOakDicom.DicomTag[]
    {
        DicomTag.ResponsiblePerson, DicomTag.ResponsiblePersonRole,
        DicomTag.ResponsibleOrganization,
        DicomTag.BreedRegistrationSequence,
        DicomTag.OtherPatientIDsSequence, DicomTag.OtherPatientNames,
        DicomTag.PatientAddress, DicomTag.PatientTelephoneNumbers,
        DicomTag.PatientMotherBirthName,
    };

    private readonly FellowOakDicom.DicomAnonymizer anonymizer;
    private readonly bool screenBurnedIn;
    private readonly Dictionary<string, string> anonymousIds = new(StringComparer.Ordinal);

    public Deidentifier(bool screenBurnedIn)
    {
        FellowOakDicom.DicomAnonymizer.SecurityProfile profile =
            FellowOakDicom.DicomAnonymizer.SecurityProfile.LoadProfile(null,
                FellowOakDicom.DicomAnonymizer.SecurityProfileOptions.BasicProfile
                | FellowOakDicom.DicomAnonymizer.SecurityProfileOptions.RetainPatientChars);

        anonymizer = new FellowOakDicom.DicomAnonymizer(profile);
        this.screenBurnedIn = screenBurnedIn;
    }

    /// <summary>
    /// Whether <paramref name="dataset"/> should be left out of the export because
    /// it's not an image or appears to carry burned-in annotations.
    /// </summary>
    public SyneRen.Services.DeidSkipReason GetSkipReason(FellowOakDicom.DicomDataset dataset)
    {
        // Non-images are skipped whether or not burned-in screening is on.
        if (!dataset.Contains(DicomTag.PixelData))
            return SyneRen.Services.DeidSkipReason.NonImage;

        // With screening off, every image passes.
        if (!screenBurnedIn)
            return SyneRen.Services.DeidSkipReason.None;
        // A missing attribute falls back to a default and is compared case-insensitively after
        // trimming.
        if (string.Equals(dataset.GetSingleValueOrDefault(DicomTag.BurnedInAnnotation, Resources.Strings.lkn()).Trim(), Resources.Strings.oyz(), StringComparison.OrdinalIgnoreCase))
            return SyneRen.Services.DeidSkipReason.BurnedIn;

        // Only metadata is inspected: modality and SOP class families that are
        // typically screen captures are treated as carrying burned-in text.
        string modality = dataset.GetSingleValueOrDefault(DicomTag.Modality, Resources.Strings.lkn()).Trim().ToUpperInvariant();

        bool modalityImpliesBurnedIn;

        // Modality is trimmed and upper-cased first, so these comparisons are exact.
        if (modality == Resources.Strings.oza() ||
            modality == Resources.Strings.ozb() ||
            modality == Resources.Strings.ozc() ||
            modality == Resources.Strings.ozd() ||
            modality == Resources.Strings.oze() ||
            modality == Resources.Strings.ozf())
            modalityImpliesBurnedIn = true;
        else
            modalityImpliesBurnedIn = false;

        if (modalityImpliesBurnedIn)
            return SyneRen.Services.DeidSkipReason.BurnedIn;

        string sopClass = dataset.GetSingleValueOrDefault(DicomTag.SOPClassUID, Resources.Strings.lkn()).Trim();

        // Matches one SOP class exactly, or any class sharing the given prefix (ordinal).
        if (sopClass == Resources.Strings.ozg() || sopClass.StartsWith(Resources.Strings.ozh(), StringComparison.Ordinal))
            return SyneRen.Services.DeidSkipReason.BurnedIn;

        return SyneRen.Services.DeidSkipReason.None;
    }

    /// <summary>Runs the anonymizer over one file.</summary>
    public void Deidentify(FellowOakDicom.DicomFile file)
    {
        FellowOakDicom.DicomDataset dataset = file.Dataset;

        // Hints are read before the anonymizer runs, because it replaces or removes these names
        // and IDs.
        List<string> identityHints = CollectIdentityHints(dataset,
            DicomTag.PatientName, DicomTag.PatientID,
            DicomTag.ResponsiblePerson, DicomTag.ResponsibleOrganization,
            DicomTag.InstitutionName,
            DicomTag.ReferringPhysicianName, DicomTag.OtherPatientNames,
            DicomTag.AccessionNumber);

        // Holds copies of attributes to put back after anonymization; validation is off so
        // restored values are added as read.
        var clean = new FellowOakDicom.DicomDataset().NotValidated();

        // Captured before AnonymizeInPlace, which would otherwise drop or blank these
        // characteristics.
        foreach (FellowOakDicom.DicomTag tag in RetainedPatientTags)           // keep these: real patient data
        {
            if (dataset.Contains(tag))
                clean.Add(dataset.GetDicomItem<FellowOakDicom.DicomItem>(tag));
        }

        foreach (FellowOakDicom.DicomTag tag in DescriptionTags)           // descriptions: keep unless they name the patient
        {
            string value = dataset.GetSingleValueOrDefault(tag, Resources.Strings.lkn());

            // A description is dropped when it is blank or contains any hint as a substring,
            // ignoring case. For example, hint "Max" also drops "Maxilla view".
            if (!string.IsNullOrWhiteSpace(value) && !ContainsAnyHint(value, identityHints))
                clean.Add(dataset.GetDicomItem<FellowOakDicom.DicomItem>(tag));
        }

        // Files with the same patient ID and name share a key and so get the same token.
        string patientKey = dataset.GetSingleValueOrDefault(DicomTag.PatientID, Resources.Strings.lkn())
                          + Resources.Strings.lxm() + dataset.GetSingleValueOrDefault(DicomTag.PatientName, Resources.Strings.lkn());

        // Tokens are numbered by the order in which patients are first met, starting at 1.
        // Numbering restarts for each Deidentifier instance.
        if (!anonymousIds.TryGetValue(patientKey, out string? anonymous))
            anonymousIds[patientKey] = anonymous = Resources.Strings.ozi() + (anonymousIds.Count + 1).ToString(Resources.Strings.ozj());

        // The shared profile is set per file before anonymizing. Together with anonymousIds this
        // is mutable instance state, so calls on one instance should not overlap.
        anonymizer.Profile.PatientName = anonymous;
        anonymizer.Profile.PatientID = anonymous;
        anonymizer.AnonymizeInPlace(file);

        // Addressing of the source, sending and receiving systems in the file meta information.
        FellowOakDicom.DicomFileMetaInformation fileMeta = file.FileMetaInfo;
        fileMeta.Remove(DicomTag.SourceApplicationEntityTitle);
        fileMeta.Remove(DicomTag.SendingApplicationEntityTitle);
        fileMeta.Remove(DicomTag.ReceivingApplicationEntityTitle);
        fileMeta.Remove(DicomTag.SourcePresentationAddress);
        fileMeta.Remove(DicomTag.SendingPresentationAddress);
        fileMeta.Remove(DicomTag.ReceivingPresentationAddress);
        fileMeta.Remove(DicomTag.PrivateInformationCreatorUID);
        fileMeta.Remove(DicomTag.PrivateInformation);

        foreach (FellowOakDicom.DicomTag tag in RemovedTags)
            dataset.Remove(tag);

        // Overlay (60xx) and curve (50xx) groups can carry burned-in style annotations.
        dataset.Remove(static item =>
            ((item.Tag.Group & 0xFF01) == 0x6000) ||
            ((item.Tag.Group & 0xFF01) == 0x5000));

        // Restored last so the anonymizer and the removals above cannot undo the retained values.
        foreach (FellowOakDicom.DicomItem item in clean)
            dataset.AddOrUpdate(item);

        dataset.AddOrUpdate(DicomTag.PatientIdentityRemoved, Resources.Strings.oyz());

        dataset.AddOrUpdate(DicomTag.DeidentificationMethod, Resources.Strings.ozk());
        dataset.AddOrUpdate(new FellowOakDicom.DicomSequence(DicomTag.DeidentificationMethodCodeSequence,
            CreateCode(Resources.Strings.ozl(), Resources.Strings.ozm()), CreateCode(Resources.Strings.ozn(), Resources.Strings.ozo())));
    }

    private static FellowOakDicom.DicomDataset CreateCode(string value, string meaning)
    {
        var item = new FellowOakDicom.DicomDataset();

        item.Add(DicomTag.CodeValue, value);
        item.Add(DicomTag.CodingSchemeDesignator, Resources.Strings.ozp());
        item.Add(DicomTag.CodeMeaning, meaning);

        return item;
    }

    private static List<string> CollectIdentityHints(FellowOakDicom.DicomDataset dataset, params FellowOakDicom.DicomTag[] tags)
    {
        var values = new List<string>();

        foreach (FellowOakDicom.DicomTag tag in tags)
        {
            if (!dataset.Contains(tag))
                continue;

            string[] tagValues;

            // Values that cannot be read as strings are ignored rather than failing the file.
            try { tagValues = dataset.GetValues<string>(tag); }
            catch { continue; }

            foreach (string value in tagValues)
            {
                if (string.IsNullOrWhiteSpace(value))
                    continue;

                values.Add(value.Trim());
                // The full value and its parts split on '^', space, '=', ',' and '/' are kept. For
                // example, "Smith^Rex" gives "Smith^Rex", "Smith" and "Rex". Parts shorter than 2
                // characters are dropped, since they would match almost any description.
                values.AddRange(value.Split(new[] { '^', ' ', '=', ',', '/' }, StringSplitOptions.RemoveEmptyEntries)
                                     .Select(static part => part.Trim())
                                     .Where(static part => part.Length >= 2));
            }
        }

        // Duplicates are removed ignoring case.
        return values.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    private static bool ContainsAnyHint(string value, List<string> identityHints)
        => identityHints.Any(hint => value.Contains(hint, StringComparison.OrdinalIgnoreCase));
}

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

    private static ExportResult Export(string outputDirectory, IReadOnlyList<PatientStudy> studies,
        SyneRen.Services.DicomExportSyntax syntax, bool createMediaIndex, Deidentifier? deidentifier, IProgress<string>? progress, CancellationToken cancellationToken)
    {
        if (studies.Count == 0)
            throw new InvalidOperationException(Picker.Pick(Resources.Strings.ozx(), Resources.Strings.ozy()));

        var sources = new List<(string Source, string Folder, string FileName)>();
        // Paths are compared case-insensitively, so a file listed by several series or studies is
        // exported once, at its first occurrence.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var patientKeys = new Dictionary<string, string>(StringComparer.Ordinal);
        var studyKeys = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (PatientStudy study in studies)
        {
            string patientKey = study.PatientId + Resources.Strings.lxm() + study.PatientName;
            // Patient folders are numbered by first appearance of each distinct ID and name pair.
            if (!patientKeys.TryGetValue(patientKey, out string? patientDir))
                patientKeys[patientKey] = patientDir = Resources.Strings.nds() + (patientKeys.Count + 1).ToString(Resources.Strings.ozz());
            string studyKey = patientKey + Resources.Strings.lxm() + study.StudyInstanceUid;
            // Study numbers count only this patient's existing study keys, so they restart at 1
            // for each patient. For example, patient A's studies get 1 and 2, and patient B's
            // first study gets 1.
            if (!studyKeys.TryGetValue(studyKey, out string? studyDir))
                studyKeys[studyKey] = studyDir = Resources.Strings.maw() + (studyKeys.Count(item => item.Key.StartsWith(patientKey + Resources.Strings.lxm(), StringComparison.Ordinal)) + 1).ToString(Resources.Strings.ozz());

            int instanceNumber = 0;

            // Image series only: external videos are not exported.
            foreach (Series seriesRecord in study.Series)
            {
                if (seriesRecord.IsExternalVideo)
                    continue;

                // File.Exists runs before seen.Add, so missing files are never recorded as seen.
                List<string> paths = seriesRecord.Instances.Select(static instance => instance.FilePath)
                                                           .Where(path => File.Exists(path) && seen.Add(path))
                                                           .ToList();

                if (paths.Count == 0)
                    continue;

                // Incremented only after a series yields files, so skipped videos and empty series
                // leave no gaps in folder numbers.
                instanceNumber++;
                string folder = Path.Combine(Resources.Strings.oyo(), patientDir, studyDir,
                    Resources.Strings.paa() + instanceNumber.ToString(Resources.Strings.ozz()));

                int fileNumber = 0;

                foreach (string path in paths)
                {
                    sources.Add((path, folder, Resources.Strings.nbq() + (++fileNumber).ToString(Resources.Strings.pab())));
                }
            }
        }

        // Also thrown when every path was missing, a duplicate or a video.
        if (sources.Count == 0)
            throw new InvalidOperationException(Picker.Pick(Resources.Strings.pac(), Resources.Strings.pad()));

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
            // Checked before each file; files already written stay on disk and no result is
            // returned.
            cancellationToken.ThrowIfCancellationRequested();

            itemIndex++;

            // Reports every 20th file and the last one. For example, 45 files report at 20, 40 and
            // 45.
            if (itemIndex % 20 == 0 || itemIndex == sources.Count)
                progress?.Report(Picker.Pick(
                    $"{Resources.Strings.pae()}{itemIndex}{Resources.Strings.ltq()}{sources.Count}",
                    $"{Resources.Strings.paf()}{itemIndex}{Resources.Strings.ltq()}{sources.Count}"));

            string directory = Path.Combine(outputDirectory, folder);
            string destPath = Path.Combine(directory, fileName);

            FellowOakDicom.DicomFile file;

            try { file = FellowOakDicom.DicomFile.Open(source, FellowOakDicom.FileReadOption.ReadAll); }
            catch { failed++; continue; }

            // Runs before de-identification, so the meta values come from the source dataset's
            // UIDs.
            EnsureMediaStorageIdentity(file);

            if (deidentifier is not null)
            {
                // Screening happens only when de-identifying; otherwise non-images are exported
                // too.
                switch (deidentifier.GetSkipReason(file.Dataset))
                {
                    case SyneRen.Services.DeidSkipReason.NonImage: skippedNonImage++;  continue;
                    case SyneRen.Services.DeidSkipReason.BurnedIn: skippedBurnedIn++;  continue;
                }

                try { deidentifier.Deidentify(file); }
                catch { failed++; continue; }
            }

            FellowOakDicom.DicomTransferSyntax? target = GetTargetSyntax(file, syntax);

            if (target is not null)
            {
                // Clone returns a new file. On failure the de-identified file is saved in its own
                // syntax.
                try { file = file.Clone(target); }
                catch { recompressed++; } // fall back to the original syntax for this file
            }

            try
            {
                // Folders are created lazily, so a series whose files all fail or are skipped gets
                // no folder.
                Directory.CreateDirectory(directory);
                file.Save(destPath);
            }
            catch { failed++; continue; }

            if (index is not null)
            {
                try
                {
                    // Index entries are relative to the output directory and always use backslash
                    // separators.
                    index.AddFile(file, Path.Combine(folder, fileName).Replace('/', '\\'));
                    indexed++;
                } catch { } // only the media index entry is lost; the file itself is saved
            }
        }

        // The index file is written only if at least one entry was added.
        if (index is not null && indexed > 0)
        {
            progress?.Report(Picker.Pick(Resources.Strings.pag(), Resources.Strings.pah()));
            index.Save(Path.Combine(outputDirectory, Resources.Strings.pai()));
        }

        // itemIndex equals sources.Count here. For example, 100 sources with 3 failed, 5 non-image
        // and 2 burned-in give 90 files.
        return new ExportResult(itemIndex - failed - skippedNonImage - skippedBurnedIn, recompressed, indexed, failed, skippedNonImage, skippedBurnedIn);
    }

    /// <summary>The target Transfer Syntax for a given <see cref="SyneRen.Services.DicomExportSyntax"/> setting, or null to keep the file's own.</summary>
    private static FellowOakDicom.DicomTransferSyntax? GetTargetSyntax(FellowOakDicom.DicomFile file, SyneRen.Services.DicomExportSyntax syntax)
    {
        FellowOakDicom.DicomTransferSyntax current = file.Dataset.InternalTransferSyntax;
        bool hasPixelData = file.Dataset.Contains(FellowOakDicom.DicomTag.PixelData);

        // A null result means no clone is made.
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

        // Only empty fields are filled; existing meta values are kept.
        if (meta.GetSingleValueOrDefault(FellowOakDicom.DicomTag.MediaStorageSOPClassUID, Resources.Strings.lkn()).Length == 0
            && dataset.TryGetSingleValue(FellowOakDicom.DicomTag.SOPClassUID, out FellowOakDicom.DicomUID classUid))
        {
            meta.MediaStorageSOPClassUID = classUid;
        }

        if (meta.GetSingleValueOrDefault(FellowOakDicom.DicomTag.MediaStorageSOPInstanceUID, Resources.Strings.lkn()).Length == 0
            && dataset.TryGetSingleValue(FellowOakDicom.DicomTag.SOPInstanceUID, out FellowOakDicom.DicomUID instanceUid))
        {
            meta.MediaStorageSOPInstanceUID = instanceUid;
        }
    }
}

/// <summary>Summary of a <see cref="DicomExporter.ExportAsync"/> call.</summary>
internal sealed record ExportResult(int Files, int Kept, int Indexed, int Failed,
    int SkippedNonImage = 0, int SkippedBurnedIn = 0);

using FellowOakDicom;
using SyneRen.Services;

namespace Dialogs;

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
internal class DicomDeidentifier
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

    public DicomDeidentifier(bool screenBurnedIn)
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

/// <summary>Summary of a <see cref="DicomExporter.ExportAsync"/> call.</summary>
internal sealed record ExportResult(int Files, int Kept, int Indexed, int Failed,
    int SkippedNonImage = 0, int SkippedBurnedIn = 0);

/// <summary>The de-identifier the export dialog hands to <see cref="DicomExporter.ExportAsync"/>.</summary>
internal sealed class ExportContext(bool skipBurnedIn) : DicomDeidentifier(skipBurnedIn);

/*
 * Reads one file's DICOM header into a flat ScanResult record used for listing and grouping, and
 * never lets an exception reach the caller. LoadAsync opens the file in a retry loop where each
 * attempt has its own timeout. Files without a recognised image extension first have a fixed
 * signature checked. The code then reads tags through GetTagValue and the normalising helpers to
 * fill the record. Any failure, including cancellation, ends as a result with Ok false.
 * ScanResult's two Effective properties pick the first non-blank of several fields.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Imaging;
using Resources;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;

namespace Dialogs;

internal sealed class DicomFileScanner
{
    /// <summary>
    /// Immutable record filled once by LoadAsync. Every string property starts at a StringTable
    /// fallback, so a tag that is never read does not leave null. Modality starts at the
    /// unknown-modality text and NumberOfFrames at 1. Ok is true only on a result LoadAsync built
    /// in full; failure results carry only FilePath.
    /// </summary>
    public sealed class ScanResult
    {
        public required string FilePath { get; init; }
        public string SeriesInstanceUid { get; init; } = StringTable.GetString15();
        public string StudyInstanceUid { get; init; } = StringTable.GetString15();
        public string PatientName { get; init; } = StringTable.GetString15();
        public string PatientId { get; init; } = StringTable.GetString15();
        public string StudyDescription { get; init; } = StringTable.GetString15();
        public string StudyDate { get; init; } = StringTable.GetString15();
        public string SeriesDate { get; init; } = StringTable.GetString15();
        public string AcquisitionDate { get; init; } = StringTable.GetString15();
        public string StationName { get; init; } = StringTable.GetString15();
        public string Manufacturer { get; init; } = StringTable.GetString15();
        public string ManufacturerModelName { get; init; } = StringTable.GetString15();
        public string InstitutionName { get; init; } = StringTable.GetString15();
        public string DeviceSerialNumber { get; init; } = StringTable.GetString15();
        public string Modality { get; init; } = StringTable.GetUnknownModality();
        public string SeriesDescription { get; init; } = StringTable.GetString15();
        public string ImageType { get; init; } = StringTable.GetString15();
        public string DiffusionLabel { get; init; } = StringTable.GetString15();
        public string SeriesNumber { get; init; } = StringTable.GetString15();
        public string SeriesTime { get; init; } = StringTable.GetString15();
        public string StudyTime { get; init; } = StringTable.GetString15();
        public string SopClassUid { get; init; } = StringTable.GetString15();
        public int InstanceNumber { get; init; }
        public double? ImagePositionX { get; init; }
        public double? ImagePositionY { get; init; }
        public double? ImagePositionZ { get; init; }
        public double? SliceLocation { get; init; }
        public bool HasPixelData { get; init; }
        public int NumberOfFrames { get; init; } = 1;
        public bool Ok { get; init; }

        /// <summary>
        /// Falls back from study to series to acquisition date, treating whitespace-only as
        /// missing. For example, if StudyDate is blank and SeriesDate is set, SeriesDate is
        /// returned even when AcquisitionDate also has a value.
        /// </summary>
        public string EffectiveDate
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StudyDate)) return StudyDate;
                if (!string.IsNullOrWhiteSpace(SeriesDate)) return SeriesDate;
                if (!string.IsNullOrWhiteSpace(AcquisitionDate)) return AcquisitionDate;
                return StringTable.GetString15();
            }
        }

        /// <summary>
        /// Priority is station name, then model name, serial number, manufacturer and institution;
        /// the first value that is not blank or whitespace wins.
        /// </summary>
        public string EffectiveMachine
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(StationName)) return StationName;
                if (!string.IsNullOrWhiteSpace(ManufacturerModelName)) return ManufacturerModelName;
                if (!string.IsNullOrWhiteSpace(DeviceSerialNumber)) return DeviceSerialNumber;
                if (!string.IsNullOrWhiteSpace(Manufacturer)) return Manufacturer;
                if (!string.IsNullOrWhiteSpace(InstitutionName)) return InstitutionName;
                return StringTable.GetString15();
            }
        }
    }

    /// <summary>
    /// Every string tag in LoadAsync goes through this one call, so a change to text decoding in
    /// DicomTextRecovery affects every field of the result.
    /// </summary>
    private static string GetTagValue(DicomDataset dataset, DicomTag tag)
    {
        return DicomTextRecovery.ReadBestString(dataset, tag);
    }

    /// <summary>
    /// Trims each value of the multi-valued ImageType and joins them with the StringTable
    /// separator; a null entry becomes the fallback string. A missing tag, an empty value list or
    /// any read error gives the fallback string.
    /// </summary>
    private static string GetImageTypeText(DicomDataset dataset)
    {
        try
        {
            if (!dataset.Contains(DicomTag.ImageType)) return StringTable.GetString15();
            var values = dataset.GetValues<string>(DicomTag.ImageType);
            if (values == null || values.Length == 0) return StringTable.GetString15();
            var cleaned = new string[values.Length];
            for (var i = 0; i < values.Length; i++)
                cleaned[i] = (values[i] ?? StringTable.GetString15()).Trim();
            return string.Join(StringTable.GetImageTypeSeparator(), cleaned);
        }
        catch
        {
            return StringTable.GetString15();
        }
    }

    /// <summary>
    /// Checks ImageType tokens for a label first, then falls back to a numeric b-value. Any
    /// exception in either stage yields the fallback string rather than failing the scan.
    /// </summary>
    private static string GetDiffusionLabel(DicomDataset dataset)
    {
        try
        {
            var imageType = GetImageTypeText(dataset);
            if (imageType.Length > 0)
            {
                foreach (var part in imageType.Split('\\', StringSplitOptions.None))
                {
                    var token = part.Trim().ToUpperInvariant();
                    // The ADC test runs before the weighted tests, so a token that matches both
                    // gives the ADC label. Tokens are checked in order and the first match
                    // returns.
                    if (token.Contains(StringTable.GetAdcMarker())) return StringTable.GetAdcLabel();
                    if (token == StringTable.GetDiffusionWeightedLabel() || token.StartsWith(StringTable.GetDiffusionWeightedPrefix(), StringComparison.Ordinal) || token.EndsWith(StringTable.GetDiffusionWeightedSuffix(), StringComparison.Ordinal))
                        return StringTable.GetDiffusionWeightedLabel();
                }
            }

            // The b-value sources are tried in a fixed order: the standard DiffusionBValue tag,
            // then private elements in groups 0x2001, 0x0019 and 0x0043. The first source that
            // yields a number wins.
            double? value = null;
            if (dataset.TryGetSingleValue(DicomTag.DiffusionBValue, out double diffusionB))
                value = diffusionB;
            if (!value.HasValue) value = TryReadPrivateDsElementDouble(dataset, 0x2001, 0x03);
            if (!value.HasValue) value = TryReadPrivateDsElementDouble(dataset, 0x0019, 0x0C);
            if (!value.HasValue)
            {
                var raw = TryReadPrivateDsElementDouble(dataset, 0x0043, 0x39);
                if (raw.HasValue)
                {
                    var v = raw.Value;
                    // Values at or above 1e9 are reduced modulo 1e9, so 1000001000 becomes 1000;
                    // smaller values pass through unchanged.
                    value = v >= 1e9 ? v % 1e9 : v;
                }
            }

            // Accepts only 0 to 100000 inclusive and rejects NaN. Math.Round uses banker's
            // rounding, so 999.6 gives the prefix plus "1000" and 500.5 gives "500".
            if (!value.HasValue || double.IsNaN(value.Value) || value.Value < 0 || value.Value > 100000)
                return StringTable.GetString15();
            return StringTable.GetBValuePrefix() + Math.Round(value.Value).ToString(CultureInfo.InvariantCulture);
        }
        catch
        {
            return StringTable.GetString15();
        }
    }

    /// <summary>
    /// Returns the first element in dataset iteration order that sits in the given group, has the
    /// given low byte and a high byte of 0x10 or more, and parses as a number. For group 0x0019
    /// with low byte 0x0C, both 0x100C and 0x110C qualify, whichever private block they belong to.
    /// Text parsing is tried first, then a typed read. A candidate that fails both is skipped in
    /// favour of the next match, and null means none matched.
    /// </summary>
    private static double? TryReadPrivateDsElementDouble(DicomDataset dataset, ushort group, byte elementLow)
    {
        foreach (var item in dataset)
        {
            var tag = item.Tag;
            if (tag.Group != group) continue;
            if ((tag.Element & 0xFF) != elementLow) continue;
            if (tag.Element >> 8 < 0x10 || tag.Element >> 8 > 0xFF) continue;
            if (item is not DicomElement elem || elem.Count == 0) continue;
            try
            {
                if (double.TryParse((elem.Get<string>(0) ?? StringTable.GetString15()).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    return parsed;
            }
            catch
            {
            }

            try
            {
                return elem.Get<double>(0);
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Trims the text, removes two StringTable substrings and keeps at most the first 6 characters.
    /// A result of 10 characters keeps its first 6, and anything shorter is returned whole.
    /// </summary>
    private static string NormalizeTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return StringTable.GetString15();
        value = value.Trim().Replace(StringTable.GetString324(), StringTable.GetString15()).Replace(StringTable.GetString198(), StringTable.GetString15());
        if (value.Length < 6) return value;
        return value.Substring(0, 6);
    }

    /// <summary>
    /// Only a value of at least 8 characters that starts with a digit is stripped of two substrings
    /// and cut to 8. The length test runs before stripping, so a stripped result shorter than 8 is
    /// returned as is. Any other value is returned trimmed but otherwise unchanged.
    /// </summary>
    private static string NormalizeDcmDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return StringTable.GetString15();
        value = value.Trim();
        if (value.Length >= 8 && char.IsDigit(value[0]))
        {
            var stripped = value.Replace(StringTable.GetString287(), StringTable.GetString15()).Replace(StringTable.GetString198(), StringTable.GetString15());
            return stripped.Length >= 8 ? stripped.Substring(0, 8) : stripped;
        }
        return value;
    }

    /// <summary>
    /// A typed integer read comes first, then a text parse using the StringTable default text. Only
    /// counts above 1 are accepted, so a missing, zero, negative or unparseable value gives 1.
    /// </summary>
    private static int GetNumberOfFrames(DicomDataset dataset)
    {
        try
        {
            if (dataset.TryGetSingleValue(DicomTag.NumberOfFrames, out int n) && n > 1)
                return n;
        }
        catch
        {
        }

        try
        {
            if (int.TryParse(dataset.GetSingleValueOrDefault(DicomTag.NumberOfFrames, StringTable.GetDefaultFrameCountText()), out int n))
                if (n > 1) return n;
        }
        catch
        {
        }

        return 1;
    }

    /// <summary>
    /// A null or empty UID counts as an image class. Four plain prefixes mark non-image classes,
    /// and a fifth prefix counts only when the UID also contains the marker.
    /// </summary>
    private static bool IsNonImageSopClass(string sopClassUid)
    {
        if (string.IsNullOrEmpty(sopClassUid)) return false;
        if (sopClassUid.StartsWith(StringTable.GetNonImageSopPrefix1(), StringComparison.Ordinal)) return true;
        if (sopClassUid.StartsWith(StringTable.GetNonImageSopPrefix2(), StringComparison.Ordinal)) return true;
        if (sopClassUid.StartsWith(StringTable.GetNonImageSopPrefix3(), StringComparison.Ordinal)) return true;
        if (sopClassUid.StartsWith(StringTable.GetNonImageSopPrefix4(), StringComparison.Ordinal)) return true;
        if (sopClassUid.Contains(StringTable.GetNonImageSopMarker()) && sopClassUid.StartsWith(StringTable.GetNonImageSopPrefix5(), StringComparison.Ordinal))
            return true;
        return false;
    }

    public async Task<ScanResult> LoadAsync(string sourcePath, CancellationToken cancellationToken = default)
    {
        try
        {
            // These defaults apply when ViewerSettings.Load throws; a successful load replaces
            // both values.
            var ioTimeoutSeconds = 20;
            var maxIoRetries = 1;
            try
            {
                var tuning = ViewerSettings.Load();
                ioTimeoutSeconds = tuning.IoTimeoutSeconds;
                maxIoRetries = tuning.MaxIoRetries;
            }
            catch
            {
            }

            DicomFile? file = null;
            Exception? lastOpenError = null;
            // The attempt count is the retry count plus one, with a floor of one. MaxIoRetries 1
            // gives 2 attempts, and a negative value gives 1.
            var maxOpenTries = Math.Max(1, maxIoRetries + 1);
            var outerAttempt = 0;
            while (outerAttempt < maxOpenTries && file == null)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // A fresh linked source for each attempt makes the timeout apply per attempt.
                    // A timeout of 0 or less sets no limit, leaving only the caller's token.
                    using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    if (ioTimeoutSeconds > 0)
                        linkedCts.CancelAfter(TimeSpan.FromSeconds(ioTimeoutSeconds));
                    // FileShare.ReadWrite lets the file open even while another process holds it
                    // for writing.
                    await using FileStream stream = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
                    // If the signature check fails, the method returns Ok false from inside the
                    // loop, so no further attempts are made.
                    if (!ImageScanner.HasImageExtension(sourcePath))
                    {
                        // The 132 bytes are a 128-byte preamble plus four signature bytes. The
                        // loop repeats reads because a single ReadAsync can return fewer bytes
                        // than requested, and an early end of stream leaves read below 132.
                        var header = new byte[132];
                        var read = 0;
                        while (read < header.Length)
                        {
                            var n = await stream.ReadAsync(header.AsMemory(read, header.Length - read), linkedCts.Token);
                            if (n <= 0) break;
                            read += n;
                        }

                        if (read < 132 || header[128] != 0x44 || header[129] != 0x49 || header[130] != 0x43 || header[131] != 0x4D)
                        {
                            return new ScanResult { FilePath = sourcePath, Ok = false };
                        }

                        // Rewinds so the parser below sees the file from its first byte, preamble
                        // included.
                        stream.Seek(0, SeekOrigin.Begin);
                    }

                    // The linked timeout token is passed only to this read. When it returns null,
                    // DicomFile.OpenAsync parses the file stream directly instead of a read-only
                    // memory copy.
                    var tryMem = await DicomStreamReader.TryReadToMemoryAsync(stream, linkedCts.Token);
                    if (tryMem != null)
                        file = await DicomFile.OpenAsync(new MemoryStream(tryMem, writable: false), FileReadOption.SkipLargeTags);
                    else
                        file = await DicomFile.OpenAsync(stream, FileReadOption.SkipLargeTags);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation the caller did not request can only come from the per-attempt
                    // timeout. It is recorded as a TimeoutException and the next attempt starts
                    // without the 80 ms pause.
                    lastOpenError = new TimeoutException(Localizer.Choose(StringTable.GetOpenTimeoutText(), StringTable.GetOpenTimeoutTextAlt()) + sourcePath);
                }
                catch (Exception ex)
                {
                    lastOpenError = ex;
                    // This catch also receives a cancellation the caller requested. In that case
                    // Task.Delay throws, or the next loop check throws, and the outer catch turns
                    // it into Ok false.
                    if (outerAttempt + 1 < maxOpenTries)
                        await Task.Delay(80, cancellationToken);
                }

                outerAttempt++;
            }

            // The outer catch also catches this throw, so a file that never opened still returns a
            // result with Ok false rather than an exception.
            if (file == null)
                throw lastOpenError ?? new IOException(Localizer.Choose(StringTable.GetOpenFailedText(), StringTable.GetOpenFailedTextAlt()) + sourcePath);

            cancellationToken.ThrowIfCancellationRequested();
            var dataset = file.Dataset;
            var instanceNumber = 0;
            // InstanceNumber stays 0 when the tag text does not parse as an integer.
            int.TryParse(GetTagValue(dataset, DicomTag.InstanceNumber), out instanceNumber);

            double? imagePositionX = null, imagePositionY = null, imagePositionZ = null, sliceLocation = null;
            try
            {
                // The position text is split on backslash and each coordinate is parsed on its
                // own, so one coordinate can stay null while the others are set. Fewer than three
                // parts leave all three null.
                var ipp = GetTagValue(dataset, DicomTag.ImagePositionPatient);
                if (!string.IsNullOrEmpty(ipp))
                {
                    var ippParts = ipp.Split('\\');
                    if (ippParts.Length >= 3)
                    {
                        if (double.TryParse(ippParts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var vx)) imagePositionX = vx;
                        if (double.TryParse(ippParts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var vy)) imagePositionY = vy;
                        if (double.TryParse(ippParts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var vz)) imagePositionZ = vz;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var slText = GetTagValue(dataset, DicomTag.SliceLocation);
                if (double.TryParse(slText, NumberStyles.Float, CultureInfo.InvariantCulture, out var vSl)) sliceLocation = vSl;
            }
            catch
            {
            }

            var sopClass = GetTagValue(dataset, DicomTag.SOPClassUID);
            // The modality is upper-cased once and reused both for the Modality field and for the
            // pixel-data decision.
            var modalityForPv = GetTagValue(dataset, DicomTag.Modality).ToUpperInvariant();
            // Pixel data is assumed unless any of three checks clears it: a non-image SOP class,
            // one of six listed modalities, or a directory file.
            var hasPixelData = !IsNonImageSopClass(sopClass);
            if (modalityForPv == StringTable.GetNonImageModality1() || modalityForPv == StringTable.GetNonImageModality2() || modalityForPv == StringTable.GetNonImageModality3()
                || modalityForPv == StringTable.GetNonImageModality4() || modalityForPv == StringTable.GetNonImageModality5() || modalityForPv == StringTable.GetNonImageModality6())
                hasPixelData = false;
            // The directory test passes on either the media storage class UID in the file meta
            // information or a DirectoryRecordSequence in the dataset.
            if (file.FileMetaInfo.GetSingleValueOrDefault(DicomTag.MediaStorageSOPClassUID, StringTable.GetString15()) == StringTable.GetMediaStorageDirectoryUid()
                || file.Dataset.Contains(DicomTag.DirectoryRecordSequence))
                hasPixelData = false;

            // StudyTime and the three dates are normalised, but SeriesTime is stored as read.
            // PatientName has its delimiter replaced and is trimmed.
            return new ScanResult
            {
                FilePath = sourcePath,
                SeriesInstanceUid = GetTagValue(dataset, DicomTag.SeriesInstanceUID),
                StudyInstanceUid = GetTagValue(dataset, DicomTag.StudyInstanceUID),
                PatientName = GetTagValue(dataset, DicomTag.PatientName).Replace(StringTable.GetPatientNameDelimiter(), StringTable.GetString323()).Trim(),
                PatientId = GetTagValue(dataset, DicomTag.PatientID),
                StudyDescription = GetTagValue(dataset, DicomTag.StudyDescription),
                StudyDate = NormalizeDcmDate(GetTagValue(dataset, DicomTag.StudyDate)),
                SeriesDate = NormalizeDcmDate(GetTagValue(dataset, DicomTag.SeriesDate)),
                AcquisitionDate = NormalizeDcmDate(GetTagValue(dataset, DicomTag.AcquisitionDate)),
                StationName = GetTagValue(dataset, DicomTag.StationName),
                Manufacturer = GetTagValue(dataset, DicomTag.Manufacturer),
                ManufacturerModelName = GetTagValue(dataset, DicomTag.ManufacturerModelName),
                InstitutionName = GetTagValue(dataset, DicomTag.InstitutionName),
                DeviceSerialNumber = GetTagValue(dataset, DicomTag.DeviceSerialNumber),
                Modality = string.IsNullOrEmpty(modalityForPv) ? StringTable.GetUnknownModality() : modalityForPv,
                SeriesDescription = GetTagValue(dataset, DicomTag.SeriesDescription),
                ImageType = GetImageTypeText(dataset),
                DiffusionLabel = GetDiffusionLabel(dataset),
                SeriesNumber = GetTagValue(dataset, DicomTag.SeriesNumber),
                SeriesTime = GetTagValue(dataset, DicomTag.SeriesTime),
                StudyTime = NormalizeTime(GetTagValue(dataset, DicomTag.StudyTime)),
                SopClassUid = sopClass,
                InstanceNumber = instanceNumber,
                ImagePositionX = imagePositionX,
                ImagePositionY = imagePositionY,
                ImagePositionZ = imagePositionZ,
                SliceLocation = sliceLocation,
                NumberOfFrames = GetNumberOfFrames(dataset),
                HasPixelData = hasPixelData,
                Ok = true
            };
        }
        catch
        {
            // Any exception, including cancellation, ends here as a result that carries only the
            // path with Ok false.
            return new ScanResult { FilePath = sourcePath, Ok = false };
        }
    }
}

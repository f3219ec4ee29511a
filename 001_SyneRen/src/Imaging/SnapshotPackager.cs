/*
 * Turns a study's measurement shots and key images into a manifest of series and SOP instance
 * UIDs, stores it gzipped in a private DICOM tag, and maps a manifest back onto a loaded study.
 * BuildManifest resolves each in-memory shot and key image to a SOP UID, and SaveManifest
 * compresses the result into a dataset. On the way back, LoadManifest or LoadManifestFromFile
 * recovers the document and ResolveManifest finds each referenced instance again by file name or
 * by reading headers. On the PACS side, FindSeriesAsync runs a C-FIND against a series UID
 * computed by DeriveSeriesUid, and RetrieveInstanceAsync runs a C-MOVE to a temporary local
 * listener and then reads the file it drops into InboxDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Dialogs;
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using Resources;

namespace Imaging;

/// <summary>Measurement snapshot handling: a study's shots and key images are written as references
/// (series / SOP instance UIDs, never pixels) into a gzipped JSON manifest held in a private DICOM tag,
/// bound back onto a loaded study, and found / retrieved on the PACS.</summary>
internal static class SnapshotPackager
{
    public const string MeasurementsSeriesName = "VetSlice Measurements";
    public const string DefaultPortText = "9099";
    private const string InboxStudyDescription = "VETSLICE WORK";
    private const int CarrierMaxAttempts = 10;

    /// <summary>
    /// Null properties are left out of the JSON, both in the saved manifest and in the bytes
    /// ComputeSelectionHash fingerprints.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull };

    /// <summary>Handoff folder under the temp root where retrieved manifests land.</summary>
    public static string InboxDir => Path.Combine(TempFolders.TempRoot, StringTable.pct());

    // ----- serialization (references, never embedded pixels) -----

    public static WorkDocument BuildManifest(StudyViewModel study, Report session)
    {
        // Stamps the document with the save time in UTC, the machine name and the configured
        // author before any references are added.
        var file = new WorkDocument
        {
            SavedAtUtc = DateTime.UtcNow,
            Computer = Environment.MachineName,
            Author = AppSettings.Load().AuthorName,
        };
        // SOP UIDs are cached per file path and shared by both loops, so an image that carries
        // several shots and a key image has its header read once.
        var paths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sh in session.Shots)
        {
            // Shots without items are skipped, and so are shots whose key no longer points at a
            // loaded image.
            if (sh.Items.Count == 0 || !TryResolveShot(study, sh, out var series, out int index, out int frame)) continue;
            string sop = SopOf(series.Instances[index], paths);
            // An empty SOP means the header could not be read, and the shot is left out rather
            // than saved with a reference that cannot be resolved.
            if (sop.Length == 0) continue;
            file.Shots.Add(new WorkDocument.ShotRecord
            {
                SeriesUid = series.SeriesInstanceUid, Sop = sop, Frame = frame, Items = sh.Items,
            });
        }
        foreach (var ki in session.KeyImages)
        {
            // Key images that resolve to nothing by file name, instance number or index are left
            // out of the manifest.
            if (TryResolveKeyImage(study, ki) is not { } hit) continue;
            string sop = SopOf(hit.series.Instances[hit.index], paths);
            if (sop.Length == 0) continue;
            file.KeyImages.Add(new WorkDocument.KeyImageRecord
            {
                SeriesUid = hit.series.SeriesInstanceUid, Sop = sop, Frame = ki.FrameIndex,
                InstanceNumber = ki.InstanceNumber,
            });
        }
        return file;
    }

    public static void SaveManifest(DicomDataset ds, WorkDocument file)
    {
        // The document is serialized to UTF-8 and then gzipped in memory, and the compressed bytes
        // become the tag value.
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(file, Json);
        using var ms = new MemoryStream();
        // leaveOpen keeps the memory stream usable after the gzip stream closes; closing it inside
        // this block writes the gzip trailer before ToArray reads the buffer.
        using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            gz.Write(raw);
        var creator = DicomDictionary.Default.GetPrivateCreator(StringTable.pcu());
        // GetPrivateTag places element 0x0001 of group 0x0073 into the private block reserved for
        // this creator, so save and load address the same element.
        var tag = ds.GetPrivateTag(new DicomTag(0x0073, 0x0001, creator));
        // AddOrUpdate replaces any earlier manifest in the dataset instead of adding a second
        // copy.
        ds.AddOrUpdate(new DicomOtherByte(tag, ms.ToArray()));
    }

    public static WorkDocument? LoadManifest(DicomDataset ds)
    {
        // Any failure, whether a missing creator, corrupt gzip or bad JSON, ends in null rather
        // than an exception.
        try
        {
            var creator = DicomDictionary.Default.GetPrivateCreator(StringTable.pcu());
            var tag = ds.GetPrivateTag(new DicomTag(0x0073, 0x0001, creator));
            if (!ds.Contains(tag)) return null;
            byte[] bytes = ds.GetValues<byte>(tag);
            if (bytes == null || bytes.Length == 0) return null;
            using var gz = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress);
            using var ms = new MemoryStream();
            gz.CopyTo(ms);
            var file = JsonSerializer.Deserialize<WorkDocument>(ms.ToArray(), Json);
            // A document that deserializes but carries an unexpected Format value is rejected the
            // same way as a corrupt one.
            return file != null && file.Format == StringTable.pcs() ? file : null;
        }
        catch { return null; }
    }

    public static WorkDocument? LoadManifestFromFile(string path)
    {
        // The whole file is read, not just the header, because the manifest is a large binary
        // element.
        try { return LoadManifest(DicomFile.Open(path, FileReadOption.ReadAll).Dataset); }
        catch { return null; }
    }

    /// <summary>
    /// Both the Modality and the SeriesDescription have to equal their expected values; a match on
    /// one alone is not enough.
    /// </summary>
    public static bool IsMatchingSeries(DicomDataset ds)
        => ds.GetSingleValueOrDefault(DicomTag.Modality, StringTable.GetString15()) == StringTable.ozx()
           && ds.GetSingleValueOrDefault(DicomTag.SeriesDescription, StringTable.GetString15()) == StringTable.ozz();

    /// <summary>
    /// A dataset without a SOP instance UID gets a fresh GUID instead, so the inbox file name still
    /// exists and stays unique.
    /// </summary>
    public static string BuildInboxPath(DicomDataset ds)
        => Path.Combine(InboxDir, SafeFileToken(ds.GetSingleValueOrDefault(DicomTag.SOPInstanceUID,
            Guid.NewGuid().ToString(StringTable.mzy())))) + StringTable.osi();

    // ----- resolution -----

    /// <summary>Resolve a shot back to its series, image index and frame from its "series|index|frame" key,
    /// falling back to the shot's own series UID when the key's series is not loaded.</summary>
    internal static bool TryResolveShot(StudyViewModel study, Shot sh, out DicomSeries series, out int index, out int frame)
    {
        series = null!;
        index = -1;
        frame = 0;
        // A key such as "1.2.3|4|2" yields series 1.2.3, image index 4 and frame 2, while
        // "1.2.3|4" yields frame 0.
        var parts = (sh.ShotKey ?? StringTable.GetString15()).Split('|');
        // A missing or non-numeric index part fails the whole resolve.
        if (parts.Length < 2 || !int.TryParse(parts[1], out index)) return false;
        // When the frame part does not parse, TryParse sets frame to 0, so the first frame is
        // used.
        if (parts.Length >= 3) int.TryParse(parts[2], out frame);
        series = study.Series.FirstOrDefault(s => s.SeriesInstanceUid == parts[0])
              ?? study.Series.FirstOrDefault(s => s.SeriesInstanceUid == sh.SeriesUid)!;
        // The index is checked against the instance count because images may have been removed
        // since the key was written.
        return series != null && index >= 0 && index < series.Instances.Count;
    }

    /// <summary>Resolve a key image by file name within its series or a series derived from it, else by
    /// instance number, else by image index within its own series.</summary>
    internal static (DicomSeries series, int index)? TryResolveKeyImage(StudyViewModel study, KeyImage ki)
    {
        // Candidate series are the key image's own series plus any whose UID starts with that UID
        // and the derived-series separator.
        foreach (var s in study.Series.Where(s => s.SeriesInstanceUid == ki.SeriesUid
                                                || s.SeriesInstanceUid.StartsWith(ki.SeriesUid + StringTable.GetString198(), StringComparison.Ordinal)))
        {
            // A file-name match is tried in every candidate series, including derived ones.
            for (int i = 0; i < s.Instances.Count; i++)
                if (!string.IsNullOrEmpty(ki.FileName)
                    && string.Equals(s.Instances[i].FileName, ki.FileName, StringComparison.OrdinalIgnoreCase))
                    return (s, i);
            // The instance-number and index fallbacks apply only to the exact series, because
            // positions in a derived series need not line up with the source.
            if (s.SeriesInstanceUid != ki.SeriesUid) continue;
            // An instance number of 0 is treated as unknown and skips that lookup.
            if (ki.InstanceNumber != 0)
                for (int i = 0; i < s.Instances.Count; i++)
                    if (s.Instances[i].InstanceNumber == ki.InstanceNumber) return (s, i);
            if (ki.ImageIndex >= 0 && ki.ImageIndex < s.Instances.Count) return (s, ki.ImageIndex);
        }
        return null;
    }

    /// <summary>SOP instance UID of an imported instance, memoized per file path (key refs repeat).</summary>
    private static string SopOf(DicomInstance inst, Dictionary<string, string> cache)
    {
        // Failed reads are cached too, so a bad file is opened only once per cache.
        if (cache.TryGetValue(inst.FilePath, out var sop)) return sop;
        // SkipLargeTags avoids loading pixel data when only the UID is needed.
        try { sop = DicomFile.Open(inst.FilePath, FileReadOption.SkipLargeTags).Dataset
                    .GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15()); }
        catch { sop = StringTable.GetString15(); }
        cache[inst.FilePath] = sop;
        return sop;
    }

    /// <summary>Strips a derived-series suffix so a derived series still resolves to its source series.</summary>
    private static string BaseSeriesOf(string uid)
    {
        // The first suffix found at a valid position wins, and the UID is cut just before it.
        foreach (string suffix in new[] { StringTable.lre(), StringTable.lrf() })
        {
            int i = uid.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
            // The suffix counts only when it is not at the very start and is followed by the end
            // of the UID or by a '.', so it is not matched inside a longer component.
            if (i > 0 && (i + suffix.Length == uid.Length || uid[i + suffix.Length] == '.'))
                return uid[..i];
        }
        return uid;
    }

    /// <summary>File-name-safe token from a SOP instance UID.</summary>
    private static string SafeFileToken(string name)
    {
        var sb = new StringBuilder(name.Length);
        // Every character other than a letter, digit, '.' or '-' becomes '_', so a dotted UID
        // passes through unchanged.
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '.' || c == '-' ? c : '_');
        return sb.ToString();
    }

    /// <summary>Content fingerprint of a report's shots and key images.</summary>
    public static string ComputeSelectionHash(Report session)
    {
        // SHA-256 over the shots JSON, one zero byte and the key images JSON; the separator stops
        // content moving between the two lists from producing the same byte stream.
        using var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(session.Shots, Json));
        hash.AppendData(new byte[] { 0 });
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(session.KeyImages, Json));
        // Only the first 16 hex characters, that is 8 digest bytes, are kept as the fingerprint.
        return Convert.ToHexString(hash.GetHashAndReset())[..16];
    }

    /// <summary>Rebind a manifest's references to a loaded study: (kept shots, kept key
    /// images, count of items dropped because their image is gone). Never mutates the manifest.</summary>
    public static (List<Shot> items, List<KeyImage> keys, int dropped) ResolveManifest(WorkDocument file, StudyViewModel study)
    {
        // Per-series maps from SOP UID to instance index, shared by every ResolveSop call in this
        // pass.
        var sopIndexes = new Dictionary<DicomSeries, Dictionary<string, int>>();
        int dropped = 0;
        var items = new List<Shot>();
        foreach (var sh in file.Shots)
        {
            // An unresolved shot adds its item count to dropped, so the total counts measurements
            // rather than shots.
            if (ResolveSop(study, sh.SeriesUid, sh.Sop, ref sopIndexes) is not { } hit) { dropped += sh.Items.Count; continue; }
            var series = hit.series;
            // The rebuilt shot key uses the series the instance was actually found in, which may
            // be a derived series rather than the saved one.
            items.Add(new Shot
            {
                SeriesUid = series.SeriesInstanceUid,
                ShotKey = $"{series.SeriesInstanceUid}{StringTable.lgi()}{hit.index}{StringTable.lgi()}{sh.Frame}",
                Items = sh.Items,
            });
        }
        var keys = new List<KeyImage>();
        foreach (var ki in file.KeyImages)
        {
            // Each unresolved key image adds exactly one to dropped.
            if (ResolveSop(study, ki.SeriesUid, ki.Sop, ref sopIndexes) is not { } hit) { dropped++; continue; }
            // Instance number and file name come from the current instance, so later
            // TryResolveKeyImage calls can use its fast paths.
            var inst = hit.series.Instances[hit.index];
            keys.Add(new KeyImage
            {
                SeriesUid = hit.series.SeriesInstanceUid, ImageIndex = hit.index,
                InstanceNumber = inst.InstanceNumber, FileName = inst.FileName, FrameIndex = ki.Frame,
            });
        }
        return (items, keys, dropped);
    }

    /// <summary>Find the instance whose SOP UID matches, searching the exact series, else its source series
    /// and the series derived from it. Instances not yet seen get their SOP read once and memoized per resolve pass.</summary>
    private static (DicomSeries series, int index)? ResolveSop(
        StudyViewModel study, string seriesUid, string sop,
        ref Dictionary<DicomSeries, Dictionary<string, int>> sopIndexes)
    {
        // Exact series first; only when that series is absent are the source series and its
        // derived series searched.
        var candidates = study.Series.Where(s => s.SeriesInstanceUid == seriesUid).ToList();
        // For example, a saved UID with a derived suffix falls back to its base UID and to every
        // series whose UID starts with that base plus the separator.
        if (candidates.Count == 0) candidates = study.Series.Where(s => s.SeriesInstanceUid.StartsWith(BaseSeriesOf(seriesUid) + StringTable.GetString198(), StringComparison.Ordinal)
                                                                    || s.SeriesInstanceUid == BaseSeriesOf(seriesUid)).ToList();
        foreach (var s in candidates)
        {
            // Fast path: an instance whose file name is the sanitized SOP UID with the stored-file
            // extension matches without any header being read.
            var fileToken = CStoreService.SanitizeFileName(sop) + StringTable.osi();
            for (int i = 0; i < s.Instances.Count; i++)
                if (string.Equals(s.Instances[i].FileName, fileToken, StringComparison.OrdinalIgnoreCase))
                    return (s, i);
            // Slow path reads every instance header of the series once; the map is kept in the
            // shared sopIndexes dictionary so later shots and key images in the same pass reuse it.
            if (!sopIndexes.TryGetValue(s, out var map))
            {
                map = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < s.Instances.Count; i++)
                    try
                    {
                        string sopUid = DicomFile.Open(s.Instances[i].FilePath, FileReadOption.SkipLargeTags)
                            .Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15());
                        // TryAdd keeps the first index when two files carry the same SOP UID;
                        // files that cannot be read are skipped without ending the scan.
                        if (sopUid.Length > 0) map.TryAdd(sopUid, i);
                    }
                    catch { }
                sopIndexes[s] = map;
            }
            // A miss here moves on to the next candidate series before null is returned.
            if (map.TryGetValue(sop, out int idx)) return (s, idx);
        }
        return null;
    }

    // ----- PACS -----

    /// <summary>Stable numeric UID derived from a study UID: SHA-256 of a fixed context plus the UID, its first
    /// 16 bytes read as an unsigned integer behind a fixed prefix.</summary>
    public static string DeriveSeriesUid(string studyUid)
    {
        string trimmed = studyUid.Trim();
        // Prefixing a fixed context string keeps this digest apart from other hashes of the same
        // study UID, and trimming makes padded UIDs give the same result.
        byte[] idBytes = Encoding.ASCII.GetBytes(StringTable.pcv() + trimmed);
        byte[] digest = System.Security.Cryptography.SHA256.HashData(idBytes);
        // 17 bytes with the first left at zero; after the reversal that zero becomes the high byte
        // of the little-endian BigInteger, so the value is never negative.
        byte[] buffer = new byte[17];
        Array.Copy(digest, 0, buffer, 1, 16);
        // The reversal makes digest byte 0 the most significant, so the 16 bytes are read
        // big-endian as an unsigned 128-bit number.
        Array.Reverse(buffer);
        return StringTable.pbx() + new BigInteger(buffer).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string FormatInstanceKey(string prefix, string instanceNumber)
    {
        string text = (instanceNumber ?? StringTable.GetString15()).Trim();
        // A non-numeric instance number is kept as its trimmed text, while a numeric one is
        // normalized, so " 007" becomes "7".
        if (!long.TryParse(text, out long number)) return prefix + StringTable.lij() + text;
        return prefix + StringTable.lij() + number.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static int SecondsSinceEpoch2020()
        => (int)Math.Clamp((DateTime.UtcNow - new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds, 1d, int.MaxValue);

    /// <summary>C-FIND for the derived measurements series of a study; returns the instance with the highest
    /// instance number, or null when none was found.</summary>
    public static async Task<PacsResult?> FindSeriesAsync(ClientSettings settings, string studyUid, string patientId, CancellationToken cancellationToken = default)
    {
        string seriesUid = DeriveSeriesUid(studyUid);
        string? latestSop = null;
        // Starts at the smallest long so the first pending match always wins.
        long latestNumber = long.MinValue;
        // An image-level query filtered by study and derived series UID; the empty SOP UID and
        // instance number elements ask the PACS to return them.
        var request = new DicomCFindRequest(DicomQueryRetrieveLevel.Image, DicomPriority.Medium);
        request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, StringTable.rdr());
        if (!string.IsNullOrWhiteSpace(patientId))
            request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
        request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
        request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
        request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, StringTable.GetString15());
        request.Dataset.AddOrUpdate(DicomTag.InstanceNumber, StringTable.GetString15());
        request.OnResponseReceived += (_, response) =>
        {
            // Only pending responses carry matches; the final success or failure status has no
            // dataset to read.
            if (response.Status.State != DicomState.Pending || response.Dataset == null) return;
            string sop = response.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, StringTable.GetString15());
            if (sop.Length == 0) return;
            // An instance number that is missing or does not parse counts as 0.
            long.TryParse(response.Dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, StringTable.lvh()).Trim(), out long number);
            // Ties keep the earlier response, because only a strictly higher number replaces the
            // current choice.
            if (latestSop == null || number > latestNumber)
            {
                latestSop = sop;
                latestNumber = number;
            }
        };
        // Handlers run during the send, so latestSop is final once this await returns.
        await SendRequestAsync(settings, request, cancellationToken);
        return latestSop == null
            ? null
            : new PacsResult(seriesUid, latestSop, latestNumber.ToString(System.Globalization.CultureInfo.InvariantCulture), StringTable.GetString15());
    }

    /// <summary>C-MOVE of one instance to the local listener, then waits briefly for the file in the inbox.
    /// Returns the loaded manifest, or null and a short failure text.</summary>
    public static async Task<(WorkDocument? document, string error)> RetrieveInstanceAsync(PacsResult instance, string studyUid, string patientId, CancellationToken cancellationToken = default)
    {
        var settings = ClientSettings.Load();
        string path = Path.Combine(InboxDir, SafeFileToken(instance.SopUid) + StringTable.osi());
        // A file already in the inbox whose instance number matches is read straight away, and no
        // network call is made.
        if (ExportFileValidator.MatchesFileInstance(path, instance.InstanceNumber))
            return (LoadManifestFromFile(path), StringTable.GetString15());
        Directory.CreateDirectory(InboxDir);
        IDicomServer? server = null;
        try
        {
            string? moveStatus = null;
            // If the listener cannot be started, for instance because the port is taken, the move
            // is still sent, and an already running receiver may store the file.
            try { server = DicomServerFactory.Create<CStoreService>(settings.LocalListenPort); }
            catch { server = null; }
            var request = new DicomCMoveRequest(settings.LocalAeTitle, studyUid, instance.SeriesUid, instance.SopUid, DicomPriority.Medium);
            if (!string.IsNullOrWhiteSpace(patientId))
                request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
            request.OnResponseReceived += (_, response) =>
            {
                // Only a failure status is recorded, and its text is appended to the error message
                // when no file appears.
                if (response.Status.State == DicomState.Failure)
                    moveStatus = response.Status.ToString();
            };
            var client = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle, settings.RemoteAeTitle);
            client.ServiceOptions.MaxPDULength = 65536;
            client.ClientOptions.AssociationRequestTimeoutInMs = 15000;
            await client.AddRequestAsync(request);
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The whole association is capped at 20 seconds, on top of the caller's token.
            cts.CancelAfter(TimeSpan.FromSeconds(20));
            await client.SendAsync(cts.Token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);
            // After the send, the file is polled for at most 20 times 100 ms, about two seconds,
            // because storing on the listener side can finish after the move response.
            for (int i = 0; i < 20 && !File.Exists(path); i++)
                await Task.Delay(100, cancellationToken);
            if (!File.Exists(path))
                return (null, moveStatus != null
                    ? Localizer.Choose(StringTable.rny(), StringTable.rnz()) + moveStatus
                    : Localizer.Choose(StringTable.rnw(), StringTable.rnx()));
            return (LoadManifestFromFile(path), StringTable.GetString15());
        }
        catch (Exception ex)
        {
            // Timeouts, cancellation and network errors all come back as text instead of being
            // thrown.
            return (null, Localizer.Choose(StringTable.rny(), StringTable.rnz()) + ex.Message);
        }
        finally
        {
            // The listener lives only for this call and is disposed even when the move fails;
            // errors from disposing it are ignored.
            try { server?.Dispose(); }
            catch { }
        }
    }

    private static async Task SendRequestAsync(ClientSettings settings, DicomCFindRequest request, CancellationToken cancellationToken)
    {
        // The character set is added only when one is configured and it differs from the value
        // this comparison treats as the default.
        if (!string.IsNullOrWhiteSpace(settings.CharacterSet)
            && !string.Equals(settings.CharacterSet, StringTable.pcd(), StringComparison.OrdinalIgnoreCase))
            request.Dataset.AddOrUpdate(DicomTag.SpecificCharacterSet, settings.CharacterSet);
        var client = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle, settings.RemoteAeTitle);
        // C-FIND uses a smaller PDU limit and a 10-second overall cap, shorter than the move's.
        client.ServiceOptions.MaxPDULength = 16384;
        client.ClientOptions.AssociationRequestTimeoutInMs = 15000;
        await client.AddRequestAsync(request);
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(10));
        await client.SendAsync(cts.Token, DicomClientCancellationMode.ImmediatelyReleaseAssociation);
    }
}

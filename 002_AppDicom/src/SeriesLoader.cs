/*
 * Scans a folder for DICOM files, reads their headers in parallel under a concurrency limit, and
 * assembles the successful ones into a list of studies, each holding ordered series of image
 * instances. LoadStudiesAsync gets file lists from _fileScanner.ym and fills a header array by
 * index. A background ticker can publish partial trees while that runs. It then builds the final
 * tree and puts a study of the files IsVideoFile accepts, up to two folder levels down, in front.
 * ReadHeadersAsync builds the same tree from a caller-owned dictionary of headers, parsing only
 * paths it does not hold yet. BuildPatientTree does the grouping: pixel-bearing headers become
 * series keyed by UID, frame type and image labels, files are ordered by position, and series are
 * grouped into studies by study UID or by date, patient and machine.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using App;

namespace App.Dicom;

/// <summary>
/// Parses DICOM files and returns structured patient/study/series data.
/// </summary>
internal sealed partial class SeriesLoader
{
    private readonly NameComparer _fileScanner = new NameComparer();
    private readonly DicomReader _reader = new DicomReader();

    /// <summary>
    /// Entries compare ignoring case, so a membership test matches whatever letter case the input
    /// uses.
    /// </summary>
    private static readonly HashSet<string> VideoFileTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        StringTable.GetStringSegment207(),
        StringTable.GetStringSegment290(),
        StringTable.GetStringSegment210(),
        StringTable.GetStringSegment211(),
        StringTable.GetStringSegment208(),
        StringTable.GetStringSegment209(),
        StringTable.GetStringSegment291(),
        StringTable.GetStringSegment292(),
        StringTable.GetStringSegment293()
    };

    /// <summary>
    /// LoadStudiesAsync overwrites this with policy.HeaderConcurrency on every call, and the parse
    /// limit itself is read from the policy rather than from this property.
    /// </summary>
    public int MaxConcurrency { get; set; } = 6;

    public async Task<IReadOnlyList<StudyGroup>> LoadStudiesAsync(string folderPath, IProgress<string>? progress = null, CancellationToken ct = default, LoadOptions? policy = null, Action<IReadOnlyList<StudyGroup>>? onIncremental = null)
    {
        // When no policy is passed, one is obtained from LoadOptions.zr with the folder path, so
        // every later step can read its concurrency and delay settings.
        if (policy == null)
            policy = LoadOptions.zr(folderPath, null);

        MaxConcurrency = policy.HeaderConcurrency;
        progress?.Report(MessageFormatter.pw(StringTable.GetStringSegment422(), StringTable.GetStringSegment423()) + policy.zr());

        // Each element's Item2 holds file paths. They are flattened and deduplicated ignoring
        // case, so a file listed under two folders is parsed only once and the count reported
        // below matches the work done.
        var seriesFolders = await Task.Run(() => _fileScanner.ym(folderPath, ct, progress), ct);
        var allFiles = seriesFolders
            .SelectMany(s => s.Item2)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        progress?.Report(MessageFormatter.pw(
            $"{StringTable.GetStringSegment424()}{allFiles.Count}{StringTable.GetStringSegment425()}{policy.zr()}{StringTable.GetStringSegment036()}",
            $"{StringTable.GetStringSegment426()}{allFiles.Count}{StringTable.GetStringSegment427()}{policy.zr()}{StringTable.GetStringSegment036()}"));

        // An empty folder returns at once: no semaphore, no ticker and no video search run.
        if (allFiles.Count == 0)
            return Array.Empty<StudyGroup>();

        // Each parse task writes only its own slot, so the array needs no lock. Slots stay null
        // until their parse finishes, which is why every reader of this array filters out nulls.
        var headers = new DicomReader.DicomDataset2[allFiles.Count];
        // Math.Max keeps at least one permit, so a setting of zero or less still lets one parse
        // run at a time instead of blocking for ever.
        using var sem = new SemaphoreSlim(Math.Max(1, policy.HeaderConcurrency));
        int completed = 0;
        int total = allFiles.Count;

        async Task ParseOneAsync(int idx, string fp)
        {
            // The wait sits outside the try: a cancelled wait has taken no permit, so it must not
            // release one, and it is not counted as completed.
            await sem.WaitAsync(ct);
            try
            {
                // The result of _reader.tu for this path is stored at the file's index, so headers
                // keeps the order of allFiles.
                headers[idx] = await _reader.tu(fp, ct);
                if (policy.DelayBetweenFilesMs > 0)
                    await Task.Delay(policy.DelayBetweenFilesMs, ct);
            }
            finally
            {
                sem.Release();
                // The count is raised in finally, so a parse that throws after taking a permit
                // still counts. Progress fires every tenth file and on the last, so 25 files
                // report at 10, 20 and 25.
                var done = Interlocked.Increment(ref completed);
                if (done % 10 == 0 || done == total)
                    progress?.Report(MessageFormatter.pw(
                        $"{StringTable.GetStringSegment455()}{done}{StringTable.GetStringSegment395()}{total}",
                        $"{StringTable.GetStringSegment456()}{done}{StringTable.GetStringSegment395()}{total}"));
            }
        }

        // Periodically rebuilds the tree from the headers read so far
        async Task RunTickerAsync()
        {
            // Starts at -1 so the first non-zero count always triggers a rebuild.
            int lastReportedCount = -1;
            while (!ct.IsCancellationRequested)
            {
                // Volatile.Read pairs with the Interlocked increments in ParseOneAsync, so the
                // loop sees the latest count and not a cached one.
                int currentCount = Volatile.Read(ref completed);
                if (currentCount != lastReportedCount && currentCount > 0)
                {
                    lastReportedCount = currentCount;
                    try
                    {
                        // Parse tasks may still be writing while this runs. Unfilled slots are
                        // null and failed reads are not Ok, so both are skipped and only finished,
                        // successful headers go into the partial tree.
                        var currentBatch = headers.Where(f => f != null && f.Ok).ToList();
                        if (currentBatch.Count > 0)
                        {
                            var patients = BuildPatients(currentBatch);
                            // The ticker is only started when onIncremental is not null, so the
                            // null-forgiving operator holds. A rebuild or callback that throws is
                            // ignored, and the next tick tries again.
                            onIncremental!(patients);
                        }
                    }
                    catch { }
                }
                // The check follows the rebuild, so once every file is done one last snapshot
                // holding all headers is published before the loop ends.
                if (currentCount >= total) break;
                try
                {
                    // The ticker polls every 600 ms. Cancellation makes the delay throw, and the
                    // catch then ends the loop.
                    await Task.Delay(600, ct);
                }
                catch
                {
                    break;
                }
            }
        }

        var tasks = new Task[allFiles.Count];
        for (int i = 0; i < allFiles.Count; i++)
        {
            // A for loop shares one variable across iterations, so the index and path are copied
            // first and each closure keeps its own pair.
            int idx = i;
            string fp = allFiles[i];
            tasks[i] = Task.Run(() => ParseOneAsync(idx, fp), ct);
        }

        Task? tickerTask = null;
        if (onIncremental != null)
            tickerTask = Task.Run(() => RunTickerAsync(), ct);

        // WhenAll rethrows if any parse failed or was cancelled. The check after it turns a
        // cancellation that raced the last completions into an exception before any tree is built.
        await Task.WhenAll(tasks);
        ct.ThrowIfCancellationRequested();

        if (tickerTask != null)
        {
            // All parses are done here, so the ticker ends after its final snapshot. Awaiting it
            // means no incremental callback runs after the final tree is built, and its errors are
            // ignored.
            try { await tickerTask; } catch { }
        }

        // The final tree is built from every successful header. SeriesMeta is kept only for the
        // series count in the last progress message.
        var result = BuildPatientTree(headers.Where(f => f != null && f.Ok).ToList());
        var studies = result.Patients;

        try
        {
            // Any failure in the video search or in building the video study is swallowed by the
            // surrounding catch, so the DICOM studies are still returned.
            var videos = FindVideoFiles(folderPath, ct);
            if (videos.Count > 0)
            {
                // The synthetic study's UID is a fixed prefix plus the folder path, so loading the
                // same folder again gives it the same identity.
                var videoStudy = new StudyGroup
                {
                    StudyInstanceUid = StringTable.GetStringSegment428() + folderPath,
                    PatientName = MessageFormatter.pw(StringTable.GetStringSegment365(), StringTable.GetStringSegment366()),
                    PatientId = StringTable.GetStringSegment019(),
                    StudyDate = StringTable.GetStringSegment019(),
                    StudyDescription = MessageFormatter.pw(
                        $"{StringTable.GetStringSegment429()}{videos.Count}{StringTable.GetStringSegment430()}",
                        $"{StringTable.GetStringSegment431()}{videos.Count}{StringTable.GetStringSegment432()}"),
                    Modality = StringTable.GetStringSegment433(),
                    Machine = StringTable.GetStringSegment019(),
                    IsVideoStudy = true
                };

                // Series numbers run from 1 in the order FindVideoFiles returned, for example 1, 2
                // and 3 for three files.
                int number = 0;
                foreach (var video in videos)
                {
                    number++;
                    // Each file becomes one series keyed by a prefix plus its full path and
                    // flagged as external video. NumberOfFrames is 0 because no header is read for
                    // it.
                    videoStudy.Series.Add(new SeriesGroup
                    {
                        SeriesInstanceUid = StringTable.GetStringSegment434() + video,
                        Modality = StringTable.GetStringSegment433(),
                        Description = Path.GetFileName(video),
                        SeriesNumber = number.ToString(),
                        FolderPath = Path.GetDirectoryName(video) ?? StringTable.GetStringSegment019(),
                        IsCine = true,
                        IsExternalVideo = true,
                        ExternalVideoPath = video,
                        NumberOfFrames = 0
                    });
                }

                // It is inserted after BuildPatientTree has sorted the DICOM studies by date, so
                // the video study always comes first and is never removed by that method's
                // empty-study filter.
                studies.Insert(0, videoStudy);
                progress?.Report(MessageFormatter.pw(
                    $"{StringTable.GetStringSegment435()}{videos.Count}{StringTable.GetStringSegment436()}",
                    $"{StringTable.GetStringSegment437()}{videos.Count}{StringTable.GetStringSegment438()}"));
            }
        }
        catch { }

        progress?.Report(MessageFormatter.pw(
            $"{StringTable.GetStringSegment439()}{studies.Count}{StringTable.GetStringSegment440()}{result.SeriesMeta.Count}{StringTable.GetStringSegment441()}{allFiles.Count}{StringTable.GetStringSegment442()}",
            $"{StringTable.GetStringSegment443()}{studies.Count}{StringTable.GetStringSegment444()}{result.SeriesMeta.Count}{StringTable.GetStringSegment445()}{allFiles.Count}{StringTable.GetStringSegment446()}"));

        return studies;
    }

    /// <summary>
    /// headers is a cache owned by the caller and keyed by file path. Only paths missing from it
    /// are parsed, and failed reads are never stored, so they are tried again on the next call.
    /// </summary>
    public async Task<IReadOnlyList<StudyGroup>> ReadHeadersAsync(string folderPath, Dictionary<string, DicomReader.DicomDataset2> headers, LoadOptions policy, CancellationToken ct)
    {
        string[] files;
        try
        {
            // If the folder cannot be listed, the file list is empty, but the headers already
            // cached still produce a tree below.
            files = Directory.EnumerateFiles(folderPath, StringTable.GetStringSegment421(), SearchOption.AllDirectories).ToArray();
        }
        catch
        {
            files = Array.Empty<string>();
        }

        var pending = new List<string>();
        // Every access to headers in this method locks the dictionary itself, because the parse
        // tasks below add entries concurrently.
        lock (headers)
        {
            foreach (var file in files)
            {
                if (!headers.ContainsKey(file))
                    pending.Add(file);
            }
        }

        if (pending.Count > 0)
        {
            // The same permit floor as LoadStudiesAsync applies, but here there is no per-file
            // delay and no progress reporting.
            using var sem = new SemaphoreSlim(Math.Max(1, policy.HeaderConcurrency));
            await Task.WhenAll(pending.Select(fp => Task.Run(async () =>
            {
                // The wait is outside the try so a cancelled wait releases nothing. Cancellation
                // or a parse error surfaces from WhenAll, and headers parsed before that stay in
                // the cache.
                await sem.WaitAsync(ct);
                try
                {
                    var meta = await _reader.tu(fp, ct);
                    if (meta.Ok)
                    {
                        lock (headers)
                        {
                            headers[fp] = meta;
                        }
                    }
                }
                finally
                {
                    sem.Release();
                }
            }, ct)).ToArray());
        }

        List<DicomReader.DicomDataset2> ready;
        lock (headers)
        {
            // Entries for files no longer on disk are not removed here, so they remain in the tree
            // while the caller keeps them.
            ready = headers.Values.Where(f => f.Ok).ToList();
        }
        return BuildPatientTree(ready).Patients;
    }

    public async Task<IReadOnlyList<SeriesGroup>> LoadSeriesAsync(string folderPath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Uses the default policy and no incremental callback. The flattened list also holds the
        // video series from the synthetic study, if LoadStudiesAsync added one.
        var studies = await LoadStudiesAsync(folderPath, progress, ct);
        return studies.SelectMany(s => s.Series).ToList();
    }

    private List<StudyGroup> BuildPatients(List<DicomReader.DicomDataset2> files)
        => BuildPatientTree(files).Patients;

    // Method to get patients along with the internal metadata
    private (List<StudyGroup> Patients, List<(SeriesGroup Series, DicomReader.DicomDataset2 Meta)> SeriesMeta) BuildPatientTree(List<DicomReader.DicomDataset2> files)
    {
        // Files without pixel data or without a series UID are left out of this count.
        // FileGroupIdFor uses UID grouping only for UIDs found here and falls back to date,
        // machine or folder keys otherwise.
        var seriesFileCounts = files
            .Where(f => f.HasPixelData && !string.IsNullOrWhiteSpace(f.SeriesInstanceUid))
            .GroupBy(f => f.SeriesInstanceUid, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

        // The signature is the UID plus one of two suffixes picked by IsMultiFrame, so
        // single-frame and multi-frame files under one UID are tracked as separate series.
        string SignatureOf(DicomReader.DicomDataset2 f)
            => f.SeriesInstanceUid + (IsMultiFrame(f) ? StringTable.GetStringSegment268() : StringTable.GetStringSegment267());

        // A series whose images carry more than one image-type component is split per component
        var componentLabels = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Files whose ImageType yields no label are skipped and do not count toward a split.
        foreach (var f in files)
        {
            if (!f.HasPixelData || string.IsNullOrWhiteSpace(f.SeriesInstanceUid)) continue;
            var label = SplitComponentLabel(f);
            if (label.Length == 0) continue;
            var signature = SignatureOf(f);
            if (!componentLabels.TryGetValue(signature, out var set))
                componentLabels[signature] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(label);
        }
        // A series is split only when its files show two or more distinct labels, ignoring case.
        // Labels {A, B} split the series, while {A} alone leaves it whole.
        var multiOrganSeries = componentLabels
            .Where(kv => kv.Value.Count > 1)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Likewise for series with more than one diffusion label
        var diffusionLabels = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            if (!f.HasPixelData || string.IsNullOrWhiteSpace(f.SeriesInstanceUid) || f.DiffusionLabel.Length == 0) continue;
            var signature = SignatureOf(f);
            if (!diffusionLabels.TryGetValue(signature, out var set))
                diffusionLabels[signature] = set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            set.Add(f.DiffusionLabel);
        }
        // Same rule for diffusion labels: one repeated label does not split, two distinct ones do.
        var multiDiffusionSeries = diffusionLabels
            .Where(kv => kv.Value.Count > 1)
            .Select(kv => kv.Key)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Builds the suffix for split series. Example: a series split both ways, with component X
        // and diffusion B1 on a file, gives X, the separator, then B1. When the component label
        // equals the diffusion label in a diffusion-split series it is left out, so the text is
        // not doubled.
        string DescribeLabels(DicomReader.DicomDataset2 f)
        {
            if (string.IsNullOrWhiteSpace(f.SeriesInstanceUid)) return StringTable.GetStringSegment019();
            string signature = SignatureOf(f);
            var parts = new List<string>(2);
            if (multiOrganSeries.Contains(signature))
            {
                string disamb = SplitComponentLabel(f);
                if (disamb.Length > 0 && (!multiDiffusionSeries.Contains(signature) || !disamb.Equals(f.DiffusionLabel, StringComparison.OrdinalIgnoreCase))) parts.Add(disamb);
            }
            if (multiDiffusionSeries.Contains(signature) && f.DiffusionLabel.Length > 0) parts.Add(f.DiffusionLabel);

            return string.Join(StringTable.GetStringSegment031(), parts);
        }

        string FileGroupIdFor(DicomReader.DicomDataset2 f, bool multiFrame)
        {
            string groupId;
            // With a counted UID the group is UID plus frame-type suffix plus any split labels, so
            // each split label gets its own group.
            if (!string.IsNullOrWhiteSpace(f.SeriesInstanceUid) && seriesFileCounts.TryGetValue(f.SeriesInstanceUid, out var count) && count >= 1)
            {
                groupId = StringTable.GetStringSegment417() + f.SeriesInstanceUid + (multiFrame ? StringTable.GetStringSegment268() : StringTable.GetStringSegment267());
                string labels = DescribeLabels(f);
                if (labels.Length > 0)
                    groupId = groupId + StringTable.GetStringSegment418() + labels;
            }
            else
            {
                string date = f.EffectiveDate;
                string machine = f.EffectiveMachine;
                string description = (f.SeriesDescription ?? StringTable.GetStringSegment019()).Trim();
                string number = (f.SeriesNumber ?? StringTable.GetStringSegment019()).Trim();
                string separator = StringTable.GetStringSegment094();
                // Without a usable UID, files group by date and machine if either is known, adding
                // series number and description when one of them is set. Otherwise they group by
                // folder, modality, number and description, so files with no UID and no date still
                // separate by folder.
                if (!string.IsNullOrEmpty(date) || !string.IsNullOrEmpty(machine))
                {
                    groupId = string.IsNullOrEmpty(description) && string.IsNullOrEmpty(number)
                        ? $"{StringTable.GetStringSegment419()}{date}{separator}{machine}{separator}{f.Modality}"
                        : $"{StringTable.GetStringSegment419()}{date}{separator}{machine}{separator}{f.Modality}{separator}{number}{separator}{description}";
                }
                else
                {
                    groupId = $"{StringTable.GetStringSegment420()}{Path.GetDirectoryName(f.FilePath)}{separator}{f.Modality}{separator}{number}{separator}{description}";
                }
                groupId += multiFrame ? StringTable.GetStringSegment268() : StringTable.GetStringSegment267();
            }
            return groupId;
        }

        string BuildGroupKey(string fallback, DicomReader.DicomDataset2 f, bool multiFrame)
        {
            // Files without a series UID use the given fallback. Otherwise the key has the same
            // form as the series key built further down for groups that are not per-study, so
            // legacy keys line up with ordinary keys.
            if (string.IsNullOrWhiteSpace(f.SeriesInstanceUid)) return fallback;
            string labels = DescribeLabels(f);
            return f.SeriesInstanceUid + (multiFrame ? StringTable.GetStringSegment276() : StringTable.GetStringSegment275()) +
                   (labels.Length > 0 ? StringTable.GetStringSegment152() + labels.Replace(' ', '.') : StringTable.GetStringSegment019());
        }

        // Group ids compare ignoring case. seriesByFile keeps, for per-study-modality files only,
        // the group id each file would have had on its own.
        var fileGroups = new Dictionary<string, List<DicomReader.DicomDataset2>>(StringComparer.OrdinalIgnoreCase);
        var seriesByFile = new Dictionary<DicomReader.DicomDataset2, string>();

        foreach (var f in files)
        {
            // Headers without pixel data are dropped here and appear in no series.
            if (!f.HasPixelData) continue;

            bool multiFrame = IsMultiFrame(f);
            string groupId = FileGroupIdFor(f, multiFrame);
            // For the one modality IsPerStudyModality accepts, all single-frame files of a study
            // are merged into one group under the study key, while each multi-frame file gets its
            // own group keyed by its path.
            if (IsPerStudyModality(f.Modality))
            {
                seriesByFile[f] = groupId;
                groupId = multiFrame ? StringTable.GetStringSegment270() + f.FilePath : StringTable.GetStringSegment269() + StudyKeyFor(f);
            }

            if (!fileGroups.TryGetValue(groupId, out var list))
            {
                fileGroups[groupId] = list = new List<DicomReader.DicomDataset2>();
            }
            list.Add(f);
        }

        // Per-study files are regrouped by their original group id and sorted by position.
        // Per-file multi-frame groups use this to find their place in the original series.
        var filesBySeries = seriesByFile
            .GroupBy(kv => kv.Value)
            .ToDictionary(g => g.Key, g =>
            {
                var ordered = g.Select(kv => kv.Key).ToList();
                ordered.Sort(CompareDicomLocations);
                return ordered;
            });

        var seriesMeta = new List<(SeriesGroup Series, DicomReader.DicomDataset2 Meta)>();

        foreach (var kvp in fileGroups)
        {
            string id = kvp.Key;
            var gFiles = kvp.Value;
            // A group is per-study only if its id carries the per-study prefix, so the path-keyed
            // multi-frame groups never count as per-study.
            bool perStudy = id.StartsWith(StringTable.GetStringSegment269(), StringComparison.OrdinalIgnoreCase);
            string? mainLabel = null;

            if (perStudy)
            {
                // If every file in a per-study group came from one original series, the group is
                // treated as an ordinary series under that series' id.
                if (gFiles.Select(f => seriesByFile[f]).Distinct().Count() == 1)
                {
                    perStudy = false;
                    mainLabel = seriesByFile[gFiles[0]];
                }
            }

            Dictionary<string, int>? legacyKeyMap = null;
            // Each original series is ordered by position and its files get the key groupKey,
            // separator, index. The merged list is then re-sorted, and legacyKeyMap maps each old
            // key to the file's new index. Example: series A (number 2) with a0 and a1, and series
            // B (number 1) with b0, merge as b0, a0, a1, so B's key with 0 maps to 0, and A's keys
            // with 0 and 1 map to 1 and 2.
            if (perStudy)
            {
                var legacyKeys = new Dictionary<DicomReader.DicomDataset2, string>();
                foreach (var grouping in gFiles.GroupBy(f => seriesByFile[f]))
                {
                    var ordered = grouping.ToList();
                    ordered.Sort(CompareDicomLocations);
                    string groupKey = BuildGroupKey(grouping.Key, ordered[0], ordered.Any(IsMultiFrame));
                    for (int i = 0; i < ordered.Count; i++)
                        legacyKeys[ordered[i]] = groupKey + StringTable.GetStringSegment094() + i.ToString();
                }

                // First-appearance order of UIDs, taken before the sort, breaks ties between
                // series with equal numbers.
                var seriesOrder = gFiles.Select(f => f.SeriesInstanceUid).Distinct().ToList();
                gFiles.Sort((left, right) =>
                {
                    // Unparsable series numbers become int.MaxValue and sort last.
                    int c = SeriesNumberOf(left).CompareTo(SeriesNumberOf(right));
                    if (c != 0) return c;
                    c = seriesOrder.IndexOf(left.SeriesInstanceUid).CompareTo(seriesOrder.IndexOf(right.SeriesInstanceUid));
                    if (c != 0) return c;
                    // The operands are swapped, so multi-frame files come before single-frame ones
                    // within a series.
                    c = IsMultiFrame(right).CompareTo(IsMultiFrame(left));
                    return c == 0 ? CompareDicomLocations(left, right) : c;
                });

                legacyKeyMap = new Dictionary<string, int>(StringComparer.Ordinal);
                for (int i = 0; i < gFiles.Count; i++)
                {
                    if (legacyKeys.TryGetValue(gFiles[i], out var legacyKey))
                        legacyKeyMap[legacyKey] = i;
                }
            }
            else
            {
                gFiles.Sort(CompareDicomLocations);
            }

            string? forcedKey = null;
            // A multi-frame per-study file keeps its original series id as mainLabel. A forced key
            // and one legacy entry are made only when that series has other files.
            if (id.StartsWith(StringTable.GetStringSegment270(), StringComparison.OrdinalIgnoreCase))
            {
                var file = gFiles[0];
                string seriesId = seriesByFile[file];
                mainLabel = seriesId;
                // This entry always exists, because every file in a path-keyed group was added to
                // seriesByFile.
                var seriesFiles = filesBySeries[seriesId];
                if (seriesFiles.Count > 1)
                {
                    string groupKey = BuildGroupKey(seriesId, seriesFiles[0], true);
                    int position = seriesFiles.IndexOf(file);
                    // Instance numbers are used only if all are non-zero and distinct. Otherwise
                    // the 1-based position in location order is used: numbers 5, 5, 7 are not
                    // unique, so the second file by position gets 2.
                    bool uniqueNumbers = seriesFiles.All(f => f.InstanceNumber != 0)
                        && seriesFiles.Select(f => f.InstanceNumber).Distinct().Count() == seriesFiles.Count;
                    int number = uniqueNumbers ? file.InstanceNumber : position + 1;
                    // The forced key replaces '|' with '_', and its one legacy entry points the
                    // old indexed key at index 0, the only file in this group.
                    forcedKey = (groupKey + StringTable.GetStringSegment271() + number.ToString()).Replace('|', '_');
                    legacyKeyMap = new Dictionary<string, int>(StringComparer.Ordinal)
                    {
                        [groupKey + StringTable.GetStringSegment094() + position.ToString()] = 0
                    };
                }
            }

            var firstFile = gFiles[0];

            // Frame count for the whole series
            bool hasCine = gFiles.Any(IsMultiFrame);
            // Single-frame files count as one frame. For example frame counts 0, 1 and 30 give 30.
            int maxInst = gFiles.Max(f => f.NumberOfFrames > 1 ? f.NumberOfFrames : 1);
            // A file can be multi-frame by SOP class while its NumberOfFrames is 0 or 1. Then the
            // raw maximum is taken, and the Math.Max with 2 further down still marks the series as
            // having at least 2 frames.
            if (hasCine && maxInst < 2)
                maxInst = gFiles.Max(f => f.NumberOfFrames);

            // The description comes from the first file after sorting. When it is blank, three
            // listed modalities fall back to the modality, optionally joined with the series
            // number. Other modalities get a prefix plus the series number, or the fallback string
            // when the number is blank.
            var seriesDesc = TextSanitizer.SanitizeText(firstFile.SeriesDescription, true);
            if (string.IsNullOrWhiteSpace(seriesDesc))
            {
                var mod = (firstFile.Modality ?? StringTable.GetStringSegment019()).ToUpperInvariant();
                seriesDesc = (mod == StringTable.GetStringSegment115() || mod == StringTable.GetStringSegment110() || mod == StringTable.GetStringSegment272())
                    ? (string.IsNullOrWhiteSpace(firstFile.SeriesNumber) ? mod : mod + StringTable.GetStringSegment273() + firstFile.SeriesNumber)
                    : (string.IsNullOrWhiteSpace(firstFile.SeriesNumber) ? StringTable.GetStringSegment019() : StringTable.GetStringSegment274() + firstFile.SeriesNumber);
            }

            // Merged per-study groups get no label suffix, because their files come from different
            // series.
            string expectedLabelDisplay = perStudy ? StringTable.GetStringSegment019() : DescribeLabels(firstFile);
            if (expectedLabelDisplay.Length > 0)
                seriesDesc = string.IsNullOrWhiteSpace(seriesDesc) ? expectedLabelDisplay : seriesDesc + StringTable.GetStringSegment031() + expectedLabelDisplay;

            string key;
            // A group without a UID uses its original series id if it has one, else its group id.
            // Otherwise the key is UID, frame suffix and labels with spaces turned into dots, the
            // same form BuildGroupKey gives.
            if (!perStudy)
            {
                if (string.IsNullOrWhiteSpace(firstFile.SeriesInstanceUid))
                    key = mainLabel ?? id;
                else
                    key = firstFile.SeriesInstanceUid + (hasCine ? StringTable.GetStringSegment276() : StringTable.GetStringSegment275()) +
                          (expectedLabelDisplay.Length > 0 ? StringTable.GetStringSegment152() + expectedLabelDisplay.Replace(' ', '.') : StringTable.GetStringSegment019());
            }
            else
            {
                key = (!string.IsNullOrWhiteSpace(firstFile.StudyInstanceUid) ? firstFile.StudyInstanceUid : firstFile.SeriesInstanceUid) + StringTable.GetStringSegment277();
            }

            // If both the study and series UIDs are empty, the per-study key is just its suffix,
            // so the group id is used instead.
            if (string.IsNullOrWhiteSpace(key) || key == StringTable.GetStringSegment277()) key = id;

            if (forcedKey != null)
                key = forcedKey;

            var series = new SeriesGroup
            {
                LegacyKeyMap = legacyKeyMap,
                SeriesInstanceUid = key,
                Modality = firstFile.Modality ?? StringTable.GetStringSegment019(),
                Description = seriesDesc,
                SeriesNumber = firstFile.SeriesNumber,
                FolderPath = Path.GetDirectoryName(firstFile.FilePath) ?? StringTable.GetStringSegment019(),
                StudyDate = firstFile.StudyDate ?? StringTable.GetStringSegment019(),
                SeriesDate = firstFile.SeriesDate ?? StringTable.GetStringSegment019(),
                PatientId = firstFile.PatientId ?? StringTable.GetStringSegment019(),
                StudyTime = firstFile.StudyTime ?? StringTable.GetStringSegment019(),
            };

            // Build instances
            int counter = 0;
            // Instances follow the sorted file order.
            foreach (var meta in gFiles)
            {
                int instNum = meta.InstanceNumber;
                // The counter advances only for zero-numbered files, so numbers 0, 7, 0 become 1,
                // 7, 2.
                if (instNum == 0) instNum = ++counter;

                series.Instances.Add(new ImageInstance
                {
                    FilePath = meta.FilePath,
                    InstanceNumber = instNum,
                    SliceLocation = meta.SliceLocation,
                    Frames = meta.NumberOfFrames > 0 ? meta.NumberOfFrames : 0
                });
            }

            // Series without any multi-frame file always report exactly one frame.
            series.NumberOfFrames = hasCine ? Math.Max(maxInst, 2) : 1;
            series.IsCine = hasCine;

            // The first file's metadata decides which study this series joins.
            seriesMeta.Add((series, firstFile));
        }

        // Build patient tree
        var patientDict = new Dictionary<string, StudyGroup>(StringComparer.OrdinalIgnoreCase);
        foreach (var seriesMeta2 in seriesMeta)
        {
            var s = seriesMeta2.Series;
            var firstMeta = seriesMeta2.Meta;
            // Group by study UID if available, otherwise by date, patient and machine
            string patientKey;
            // Series with the same study UID share one study. Without a UID, the key is date,
            // patient id, name and machine, the same fields StudyKeyFor uses for merging.
            if (!string.IsNullOrWhiteSpace(firstMeta.StudyInstanceUid))
            {
                patientKey = StringTable.GetStringSegment278() + firstMeta.StudyInstanceUid;
            }
            else
            {
                patientKey = $"{StringTable.GetStringSegment278()}{firstMeta.EffectiveDate}{StringTable.GetStringSegment094()}{firstMeta.PatientId}{StringTable.GetStringSegment094()}{firstMeta.PatientName}{StringTable.GetStringSegment094()}{firstMeta.EffectiveMachine}";
            }

            if (!patientDict.TryGetValue(patientKey, out var patient))
            {
                patient = new StudyGroup
                {
                    StudyInstanceUid = firstMeta.StudyInstanceUid,
                    PatientName = firstMeta.PatientName,
                    PatientId = firstMeta.PatientId,
                    StudyDate = firstMeta.EffectiveDate,
                    StudyDescription = firstMeta.StudyDescription,
                    Modality = firstMeta.Modality,
                    Machine = firstMeta.EffectiveMachine,
                };
                patientDict[patientKey] = patient;
            }

            // Later series fill a name, description or modality that the first series left blank,
            // but never replace one already set.
            if (string.IsNullOrWhiteSpace(patient.PatientName) && !string.IsNullOrWhiteSpace(firstMeta.PatientName))
                patient.PatientName = firstMeta.PatientName;
            if (string.IsNullOrWhiteSpace(patient.StudyDescription) && !string.IsNullOrWhiteSpace(firstMeta.StudyDescription))
                patient.StudyDescription = firstMeta.StudyDescription;
            if (string.IsNullOrWhiteSpace(patient.Modality))
                patient.Modality = firstMeta.Modality;

            patient.Series.Add(s);
        }

        foreach (var p in patientDict.Values)
        {
            // Cine and external-video series sort first, then by numeric series number (unparsable
            // as 9999), description and first instance number. The list is cleared and refilled,
            // so the study's own Series collection is kept.
            var sortedSeries = p.Series.OrderByDescending(IsVideoContainer)
                .ThenBy(s => { int n; return int.TryParse(s.SeriesNumber, out n) ? n : 9999; })
                .ThenBy(s => s.Description)
                .ThenBy(s => s.Instances.Count > 0 ? s.Instances[0].InstanceNumber : 0)
                .ToList();
            p.Series.Clear();
            foreach (var s in sortedSeries) p.Series.Add(s);
            p.ani();
        }

        // StudyDate is compared as text, newest first, with patient name breaking ties.
        var result = patientDict.Values
            .OrderByDescending(p => p.StudyDate).ThenBy(p => p.PatientName).ToList();

        foreach (var p in result)
        {
            // External-video series are removed, and studies left with no series are dropped
            // unless marked as a video study.
            var realSeries = p.Series.Where(IsRealImageSeries).ToList();
            p.Series.Clear();
            foreach (var s in realSeries) p.Series.Add(s);
        }
        result.RemoveAll(p => p.Series.Count == 0 && !p.IsVideoStudy);

        return (result, seriesMeta);
    }

    private static bool IsVideoContainer(SeriesGroup series)
        => series.IsCine || series.IsExternalVideo;

    private static bool IsRealImageSeries(SeriesGroup series)
        => !series.IsExternalVideo;

    private static bool IsPerStudyModality(string modality)
        => string.Equals((modality ?? StringTable.GetStringSegment019()).Trim(), StringTable.GetStringSegment140(), StringComparison.OrdinalIgnoreCase);

    private static string StudyKeyFor(DicomReader.DicomDataset2 f)
    {
        // Without a study UID, the key is the same date, patient and machine tuple used for the
        // study key in BuildPatientTree.
        if (string.IsNullOrWhiteSpace(f.StudyInstanceUid))
            return $"{f.EffectiveDate}{StringTable.GetStringSegment094()}{f.PatientId}{StringTable.GetStringSegment094()}{f.PatientName}{StringTable.GetStringSegment094()}{f.EffectiveMachine}";
        return f.StudyInstanceUid;
    }

    private static int SeriesNumberOf(DicomReader.DicomDataset2 f)
        => int.TryParse((f.SeriesNumber ?? StringTable.GetStringSegment019()).Trim(), out var n) ? n : int.MaxValue;

    private static bool IsMultiFrame(DicomReader.DicomDataset2 f)
    {
        // More than one frame is enough. Otherwise the SOP class UID is checked against five
        // prefixes, so a file can be multi-frame even when its frame count is 0 or 1.
        if (f.NumberOfFrames > 1) return true;
        string sopClass = f.SopClassUid ?? StringTable.GetStringSegment019();
        return sopClass.StartsWith(StringTable.GetStringSegment279(), StringComparison.Ordinal)
            || sopClass.StartsWith(StringTable.GetStringSegment280(), StringComparison.Ordinal)
            || sopClass.StartsWith(StringTable.GetStringSegment281(), StringComparison.Ordinal)
            || sopClass.StartsWith(StringTable.GetStringSegment282(), StringComparison.Ordinal)
            || sopClass.StartsWith(StringTable.GetStringSegment283(), StringComparison.Ordinal);
    }

    private static bool IsCineCapableModality(string modality, string sopClassUid)
    {
        string mod = (modality ?? StringTable.GetStringSegment019()).Trim().ToUpperInvariant();
        if (mod == StringTable.GetStringSegment140()
            || mod == StringTable.GetStringSegment168()
            || mod == StringTable.GetStringSegment169()
            || mod == StringTable.GetStringSegment284()
            || mod == StringTable.GetStringSegment285()
            || mod == StringTable.GetStringSegment286()
            || mod == StringTable.GetStringSegment287()
            || mod == StringTable.GetStringSegment288()
            || mod == StringTable.GetStringSegment289()
            || mod == StringTable.GetStringSegment141())
            return true;

        if (!string.IsNullOrEmpty(sopClassUid))
        {
            if (sopClassUid.StartsWith(StringTable.GetStringSegment279(), StringComparison.Ordinal)) return true;
            if (sopClassUid.StartsWith(StringTable.GetStringSegment280(), StringComparison.Ordinal)) return true;
        }
        return false;
    }

    private static List<string> FindVideoFiles(string folder, CancellationToken ct)
    {
        var files = new List<string>();

        // The root is depth 0. Files are read at depths 0 to 2, but folders at depth 2 are not
        // descended, so the search covers three levels.
        void Collect(string dir, int depth)
        {
            if (depth > 2) return;
            // A cancellation exception is not caught inside Collect. It ends the whole walk, and
            // the outer catch swallows it, so a partial list is still sorted and returned.
            ct.ThrowIfCancellationRequested();
            try
            {
                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    ct.ThrowIfCancellationRequested();
                    if (IsVideoFile(file)) files.Add(file);
                }
                if (depth < 2)
                {
                    foreach (var sub in Directory.EnumerateDirectories(dir))
                        Collect(sub, depth + 1);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (IOException) { }
        }

        try
        {
            Collect(folder, 0);
        }
        catch { }

        // The result is ordered with NameComparer.ym, so video series numbering is repeatable for
        // the same folder.
        files.Sort(NameComparer.ym);
        return files;
    }

    // Fourth backslash-separated component of ImageType, if it is a short identifier
    private static string SplitComponentLabel(DicomReader.DicomDataset2 f)
    {
        string imageType = f.ImageType;
        if (string.IsNullOrEmpty(imageType)) return StringTable.GetStringSegment019();

        int component = 0;
        int start = 0;
        // The loop runs one step past the end so the last component, which has no trailing
        // backslash, is also closed.
        for (int i = 0; i <= imageType.Length; i++)
        {
            if (i < imageType.Length && imageType[i] != '\\') continue;

            // Only the fourth component, index 3, is checked. For X\Y\Z\ABC_1 this returns ABC_1,
            // while X\Y\Z and X\Y\Z\ (empty) return the fallback.
            if (component == 3)
            {
                int length = i - start;
                // Labels of 1 to 24 ASCII letters, digits or underscores are accepted. Anything
                // else gives the fallback, so it never creates a split.
                if (length < 1 || length > 24) return StringTable.GetStringSegment019();
                for (int j = start; j < i; j++)
                {
                    char c = imageType[j];
                    bool valid = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                    if (!valid) return StringTable.GetStringSegment019();
                }
                return imageType.Substring(start, length);
            }
            component++;
            start = i + 1;
        }
        return StringTable.GetStringSegment019();
    }

    /// <summary>
    /// Orders files along the axis where they differ most, then by slice location, instance number
    /// and file name. Example: (0,0,5) and (0,1,2) differ most in z (3), so the first sorts after
    /// the second.
    /// </summary>
    private static int CompareDicomLocations(DicomReader.DicomDataset2 a, DicomReader.DicomDataset2 b)
    {
        double dx = Math.Abs(a.ImagePositionX.GetValueOrDefault() - b.ImagePositionX.GetValueOrDefault());
        double dy = Math.Abs(a.ImagePositionY.GetValueOrDefault() - b.ImagePositionY.GetValueOrDefault());
        double dz = Math.Abs(a.ImagePositionZ.GetValueOrDefault() - b.ImagePositionZ.GetValueOrDefault());

        if (a.ImagePositionX.HasValue && b.ImagePositionX.HasValue
            && a.ImagePositionY.HasValue && b.ImagePositionY.HasValue
            && a.ImagePositionZ.HasValue && b.ImagePositionZ.HasValue)
        {
            // Ties between axes prefer z, then y, then x. Differences of 0.0001 or less count as
            // equal and fall through to the next rule.
            if (dz >= dx && dz >= dy && dz > 0.0001)
                return a.ImagePositionZ.Value.CompareTo(b.ImagePositionZ.Value);
            if (dy >= dx && dy > 0.0001)
                return a.ImagePositionY.Value.CompareTo(b.ImagePositionY.Value);
            if (dx > 0.0001)
                return a.ImagePositionX.Value.CompareTo(b.ImagePositionX.Value);
        }
        else if (a.ImagePositionZ.HasValue && b.ImagePositionZ.HasValue
                 && Math.Abs(a.ImagePositionZ.Value - b.ImagePositionZ.Value) > 0.0001)
        {
            return a.ImagePositionZ.Value.CompareTo(b.ImagePositionZ.Value);
        }

        if (a.SliceLocation.HasValue && b.SliceLocation.HasValue
            && Math.Abs(a.SliceLocation.Value - b.SliceLocation.Value) > 0.0001)
            return a.SliceLocation.Value.CompareTo(b.SliceLocation.Value);

        // Zero means no instance number, so it never takes part. Files with equal numbers go on to
        // the file-name comparison.
        if (a.InstanceNumber != 0 && b.InstanceNumber != 0 && a.InstanceNumber != b.InstanceNumber)
            return a.InstanceNumber.CompareTo(b.InstanceNumber);

        return NameComparer.ym(Path.GetFileName(a.FilePath), Path.GetFileName(b.FilePath));
    }
}

/*
 * Turns a folder tree of image files into an ordered list of studies, each holding series of
 * sorted instances. LoadStudiesAsync finds candidate files with the image scanner and reads every
 * header through the file scanner under a semaphore. It can hand partial study lists to a callback
 * from a polling worker while reads are still running. It then groups the readable headers and
 * adds a study for any video files it finds. LoadStudiesWithCacheAsync instead keeps headers in a
 * caller-owned dictionary keyed by path, so repeated calls read only new files. Both paths end in
 * GroupIntoStudies, which splits series by image type and diffusion label, buckets and sorts
 * instances, builds series, and groups them by study UID or a date/patient/machine key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dialogs;
using Resources;
using ScanResult = Dialogs.DicomFileScanner.ScanResult;

namespace Imaging
{
    /// <summary>
    /// Discovers DICOM files under a folder tree, reads their headers in
    /// parallel and assembles them into studies and series.
    /// </summary>
    internal sealed partial class SeriesLoader
    {
        /// <summary>
        /// Used only to discover candidate files in step 1 of LoadStudiesAsync.
        /// </summary>
        private readonly ImageScanner _imageScanner = new();

        /// <summary>
        /// Reads one file's header into a ScanResult; both load methods call it from many tasks at
        /// once.
        /// </summary>
        private readonly DicomFileScanner _fileScanner = new();
        /// <summary>
        /// LoadStudiesAsync overwrites this from the profile; the semaphores in both load methods
        /// are sized from policy.HeaderConcurrency, not from this property.
        /// </summary>
        public int MaxConcurrency { get; set; } = 6;

        /// <summary>
        /// Case-insensitive set of series descriptions taken from the string table.
        /// </summary>
        private static readonly HashSet<string> PriorityDescriptions = new(StringComparer.OrdinalIgnoreCase) { StringTable.osr(), StringTable.phc(), StringTable.osu(), StringTable.osv(), StringTable.oss(), StringTable.ost(), StringTable.phd(), StringTable.phe(), StringTable.phf() };

        /// <summary>
        /// When no profile is passed, one is derived from the folder. An empty discovery result
        /// returns an empty list before any header is read. Cancellation surfaces as an exception
        /// once the reads finish. The onIncremental callback runs on a thread-pool thread and each
        /// time receives a freshly built partial list.
        /// </summary>
        public async Task<IReadOnlyList<StudyViewModel>> LoadStudiesAsync(
            string folderPath,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default,
            LoadingProfile? policy = null,
            Action<IReadOnlyList<StudyViewModel>>? onIncremental = null)
        {
            // The default profile is created from the folder path alone; the second argument is
            // null.
            policy ??= LoadingProfile.Create(folderPath, null);
            MaxConcurrency = policy.HeaderConcurrency;
            progress?.Report(Localizer.Choose(StringTable.roj(), StringTable.rok()) + policy.Describe());

            // Step 1. Discover candidate image files.
            var indexReport = await Task.Run(() => _imageScanner.FindImageSeries(folderPath, cancellationToken, progress), cancellationToken);

            // A file listed under several index entries is read once; the comparison ignores case,
            // so "A.dcm" and "a.dcm" collapse into one path.
            var allPaths = indexReport.SelectMany(f => f.Item2).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            progress?.Report(Localizer.Choose(StringTable.rol() + allPaths.Count + StringTable.rom() + policy.Describe() + StringTable.GetString153(), StringTable.ron() + allPaths.Count + StringTable.roo() + policy.Describe() + StringTable.GetString153()));

            // Returning here also skips the video-file search, so a folder with no candidate image
            // files yields no video study either.
            if (allPaths.Count == 0)
                return Array.Empty<StudyViewModel>();

            // Step 2. Parse headers with bounded concurrency.
            var headersArray = new ScanResult[allPaths.Count];
            // The count is at least 1, so a profile concurrency of 0 or less still lets one read
            // run. The using disposes the semaphore when the method ends, after all tasks have
            // completed.
            using var semaphore = new SemaphoreSlim(Math.Max(1, policy.HeaderConcurrency));
            // parsed is shared by all read tasks (Interlocked increment) and the stream worker
            // (Volatile read); total is fixed for the whole run.
            int parsed = 0, total = allPaths.Count;

            // One task is created per file up front; the semaphore alone limits how many reads are
            // in progress at once.
            var tasks = new Task[allPaths.Count];
            for (int i = 0; i < allPaths.Count; i++)
            {
                // The loop variable is copied so each lambda captures its own index and path
                // rather than the shared, mutating i.
                int index = i;
                string path = allPaths[i];
                tasks[i] = Task.Run(async () =>
                {
                    // The wait sits outside the try, so Release runs only after a slot was
                    // actually acquired. A cancelled wait throws without releasing and without
                    // counting the file.
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        // Each task writes only its own slot, so the writes need no lock. A slot
                        // stays null when its read throws.
                        headersArray[index] = await _fileScanner.LoadAsync(path, cancellationToken);
                        // The optional delay runs while the slot is still held, so it paces reads
                        // per slot rather than adding idle time afterwards.
                        if (policy.DelayBetweenFilesMs > 0)
                            await Task.Delay(policy.DelayBetweenFilesMs, cancellationToken);
                    }
                    finally
                    {
                        semaphore.Release();
                        // Runs in finally, so files whose read threw still count toward progress.
                        // Progress fires every tenth file and on the last: with total 25, reports
                        // come at 10, 20 and 25.
                        int doneCount = Interlocked.Increment(ref parsed);
                        if (doneCount % 10 == 0 || doneCount == total)
                            progress?.Report(Localizer.Choose(StringTable.rrk() + doneCount + StringTable.lmp() + total, StringTable.rrl() + doneCount + StringTable.lmp() + total));
                    }
                }, cancellationToken);
            }

            // Step 2b. Publish partial study lists while parsing is still in flight.
            Task? streamWorker = null;
            // The polling worker exists only when a callback is supplied; otherwise no partial
            // aggregation cost is paid.
            if (onIncremental != null)
            {
                streamWorker = Task.Run(async () =>
                {
                    // Starting at -1 guarantees that the first non-zero count differs and is
                    // published.
                    int publishedParsed = -1;
                    while (!cancellationToken.IsCancellationRequested)
                    {
                        int currentParsed = Volatile.Read(ref parsed);
                        // Republishes only when the count has moved since the last publish, and
                        // never before the first file has finished.
                        if (currentParsed != publishedParsed && currentParsed > 0)
                        {
                            publishedParsed = currentParsed;
                            try
                            {
                                // Reads slots that other tasks may still be filling; the pattern
                                // skips null slots and headers whose Ok is false.
                                var partialValid = headersArray.Where(d => d is { Ok: true }).ToList();
                                if (partialValid.Count > 0)
                                {
                                    // Each publish regroups every valid header from scratch, so
                                    // its cost grows with the number parsed.
                                    var partialStudies = BuildStudies(partialValid);
                                    onIncremental(partialStudies);
                                }
                            }
                            catch
                            {
                                // Ignore partial aggregation errors; final aggregation remains authoritative.
                            }
                        }

                        // The exit check follows the publish, so the snapshot taken at the final
                        // count is delivered before the worker stops.
                        if (currentParsed >= total)
                            break;

                        try
                        {
                            // Polls every 600 ms. Cancellation makes the delay throw, which is
                            // caught and ends the loop.
                            await Task.Delay(600, cancellationToken);
                        }
                        catch
                        {
                            break;
                        }
                    }
                }, cancellationToken);
            }

            // A fault from any header read propagates from here, before the stream worker is
            // awaited.
            await Task.WhenAll(tasks);
            // Surfaces cancellation even when every task happened to complete before the token was
            // observed.
            cancellationToken.ThrowIfCancellationRequested();

            if (streamWorker != null)
            {
                try
                {
                    // Allow the stream worker to observe the final snapshot and exit cleanly.
                    await streamWorker;
                }
                catch
                {
                    // Ignore stream-worker cancellation/shutdown race.
                }
            }

            // Step 3. Aggregate the headers into studies and series.
            var validHeaders = headersArray.Where(d => d is { Ok: true }).ToList();
            // The series list is used only for the count in the final progress message.
            var (studies, validSeries) = GroupIntoStudies(validHeaders);

            // Video files stored in the folder are offered as an extra study
            // whose series point at the external video files.
            try
            {
                // Searches the folder and up to two levels below; any failure is swallowed by the
                // surrounding catch.
                var plainFiles = FindVideoFiles(folderPath, cancellationToken);
                if (plainFiles.Count > 0)
                {
                    // The UID is a table prefix plus the folder path, so each loaded folder gets a
                    // distinct video study UID.
                    var syntheticStudy = new StudyViewModel
                    {
                        StudyInstanceUid = StringTable.rop() + folderPath,
                        PatientName = Localizer.Choose(StringTable.ptt(), StringTable.ptu()),
                        PatientId = StringTable.GetString15(),
                        StudyDate = StringTable.GetString15(),
                        StudyDescription = Localizer.Choose(StringTable.roq() + plainFiles.Count + StringTable.ror(), StringTable.ros() + plainFiles.Count + StringTable.rot()),
                        Modality = StringTable.rou(),
                        Machine = StringTable.GetString15(),
                        IsVideoStudy = true
                    };
                    // Video series are numbered 1, 2, 3 in the natural order returned by
                    // FindVideoFiles.
                    int videoN = 0;
                    foreach (var vid in plainFiles)
                    {
                        videoN++;
                        syntheticStudy.Series.Add(new DicomSeries
                        {
                            SeriesInstanceUid = StringTable.rov() + vid,
                            Modality = StringTable.rou(),
                            Description = Path.GetFileName(vid),
                            SeriesNumber = videoN.ToString(),
                            FolderPath = Path.GetDirectoryName(vid) ?? StringTable.GetString15(),
                            IsCine = true,
                            IsExternalVideo = true,
                            ExternalVideoPath = vid,
                            NumberOfFrames = 0
                        });
                    }
                    // Inserted after GroupIntoStudies has already sorted the studies, so the video
                    // study stays first regardless of its date.
                    studies.Insert(0, syntheticStudy);
                    progress?.Report(Localizer.Choose(StringTable.row() + plainFiles.Count + StringTable.rox(), StringTable.roy() + plainFiles.Count + StringTable.roz()));
                }
            }
            catch
            {
                // Never let the video study break a normal DICOM import.
            }

            // Reports the study count, the number of series built and the number of files found.
            progress?.Report(Localizer.Choose(StringTable.rpa() + studies.Count + StringTable.qec() + validSeries.Count + StringTable.rpb() + allPaths.Count + StringTable.lhd(), StringTable.rcw() + studies.Count + StringTable.qee() + validSeries.Count + StringTable.qez() + allPaths.Count + StringTable.rpc()));
            return studies;
        }

        /// <summary>
        /// Reads the headers of every file under <paramref name="folderPath"/>
        /// that is not yet in <paramref name="liveHeaders"/>, adds the readable
        /// ones to it and groups all cached headers into studies.
        /// </summary>
        public async Task<IReadOnlyList<StudyViewModel>> LoadStudiesWithCacheAsync(
            string folderPath,
            Dictionary<string, ScanResult> liveHeaders,
            LoadingProfile policy, CancellationToken cancellationToken)
        {
            // Step 1: list every file in the folder tree.
            string[] allPaths;
            // Uses a search pattern from the string table. Any enumeration failure yields an empty
            // list, and only headers already cached get grouped.
            try { allPaths = Directory.EnumerateFiles(folderPath, StringTable.riq(), SearchOption.AllDirectories).ToArray(); }
            catch { allPaths = Array.Empty<string>(); }

            // Skip files whose headers are already cached.
            var unparsedPaths = new List<string>();
            // Every access to the dictionary locks on the dictionary itself, so other code sharing
            // it must lock the same object.
            lock (liveHeaders)
            {
                foreach (var p in allPaths)
                {
                    // Paths are matched using whatever comparer the caller gave the dictionary.
                    if (!liveHeaders.ContainsKey(p))
                        unparsedPaths.Add(p);
                }
            }

            // Step 2: parse the missing headers with bounded concurrency.
            if (unparsedPaths.Count > 0)
            {
                // Same floor of one concurrent read as in LoadStudiesAsync; disposed after WhenAll
                // completes.
                using var semaphore = new SemaphoreSlim(Math.Max(1, policy.HeaderConcurrency));
                // ToArray forces every task to start immediately; the semaphore throttles the
                // actual reads.
                var enrichTasks = unparsedPaths.Select(path => Task.Run(async () =>
                {
                    await semaphore.WaitAsync(cancellationToken);
                    try
                    {
                        var h = await _fileScanner.LoadAsync(path, cancellationToken);
                        // Unreadable files are not cached, so every later call tries to read them
                        // again.
                        if (h.Ok)
                        {
                            // Concurrent tasks add to the shared dictionary only under its lock.
                            lock (liveHeaders) { liveHeaders[path] = h; }
                        }
                    }
                    finally { semaphore.Release(); }
                }, cancellationToken)).ToArray();

                await Task.WhenAll(enrichTasks);
            }

            // Snapshot the combined header set for aggregation.
            List<ScanResult> allHeaders;
            lock (liveHeaders)
            {
                // The snapshot is taken under the lock so that grouping runs without holding it.
                allHeaders = liveHeaders.Values.Where(h => h.Ok).ToList();
            }

            // Headers cached by earlier calls are grouped together with the new ones; the series
            // list is discarded.
            var (studies, _) = GroupIntoStudies(allHeaders);
            return studies;
        }

        /// <summary>
        /// Loads all studies of a folder and returns their series as one list.
        /// </summary>
        public async Task<IReadOnlyList<DicomSeries>> LoadSeriesAsync(
            string folderPath,
            IProgress<string>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Runs without a profile or incremental callback; the video study's series are part of
            // the flattened result.
            var studies = await LoadStudiesAsync(folderPath, progress, cancellationToken, null, null);
            return studies.SelectMany(s => s.Series).ToList();
        }

        /// <summary>
        /// Used by the incremental worker, which needs only the studies.
        /// </summary>
        private List<StudyViewModel> BuildStudies(List<ScanResult> headers)
        {
            return GroupIntoStudies(headers).Studies;
        }

        /// <summary>
        /// Groups raw headers into series and the series into studies.
        /// </summary>
        private (List<StudyViewModel> Studies, List<(DicomSeries Series, ScanResult Header)> ValidSeries) GroupIntoStudies(List<ScanResult> headers)
        {
            // Number of headers per series instance UID.
            var seriesInstanceCounts = headers
                .Where(h => h.HasPixelData && !string.IsNullOrWhiteSpace(h.SeriesInstanceUid))
                .GroupBy(h => h.SeriesInstanceUid)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

            // Series that mix more than one image type value.
            var seriesImageTypes = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Image-type tokens are collected per key of series UID plus frame-kind suffix, so
            // multi-frame and single-frame objects sharing a UID are tracked apart.
            foreach (var h in headers)
            {
                if (!h.HasPixelData || string.IsNullOrWhiteSpace(h.SeriesInstanceUid))
                    continue;
                var imageType = GetImageTypeToken(h);
                if (imageType.Length == 0)
                    continue;
                // The suffix is one of two string-table entries, chosen by IsMultiFrame.
                string modKey = h.SeriesInstanceUid + (IsMultiFrame(h) ? StringTable.pgj() : StringTable.pgi());
                if (!seriesImageTypes.TryGetValue(modKey, out var set))
                    seriesImageTypes[modKey] = set = new(StringComparer.OrdinalIgnoreCase);
                set.Add(imageType);
            }

            var mixedImageTypeSeriesKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in seriesImageTypes)
            {
                // For example, tokens "M" and "P" under one key mark it as mixed, and those
                // headers are later split into separate series.
                if (kvp.Value.Count > 1)
                    mixedImageTypeSeriesKeys.Add(kvp.Key);
            }

            // Series that mix more than one diffusion label.
            var seriesDiffusionLabels = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            // Same per-key collection as above, for diffusion labels; headers with an empty label
            // are ignored.
            foreach (var h in headers)
            {
                if (!h.HasPixelData || string.IsNullOrWhiteSpace(h.SeriesInstanceUid) || h.DiffusionLabel.Length == 0)
                    continue;
                string modKey = h.SeriesInstanceUid + (IsMultiFrame(h) ? StringTable.pgj() : StringTable.pgi());
                if (!seriesDiffusionLabels.TryGetValue(modKey, out var set))
                    seriesDiffusionLabels[modKey] = set = new(StringComparer.OrdinalIgnoreCase);
                set.Add(h.DiffusionLabel);
            }

            var multiDiffusionSeriesUids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in seriesDiffusionLabels)
            {
                if (kvp.Value.Count > 1)
                    multiDiffusionSeriesUids.Add(kvp.Key);
            }

            // Builds the sub-label that splits a mixed series; it is empty unless the header's key
            // is mixed. Example: a key mixed only in image type with token "M" gives "M". When
            // both are mixed and the token equals the diffusion label (for example both "B1000"),
            // the token is skipped so the label appears only once.
            string GetSeriesKey(ScanResult h)
            {
                // Headers without a series UID never get a sub-label.
                if (string.IsNullOrWhiteSpace(h.SeriesInstanceUid))
                    return StringTable.GetString15();
                var modKey = h.SeriesInstanceUid + (IsMultiFrame(h) ? StringTable.pgj() : StringTable.pgi());
                var parts = new List<string>(2);

                if (mixedImageTypeSeriesKeys.Contains(modKey))
                {
                    var t = GetImageTypeToken(h);
                    if (t.Length > 0 &&
                        (!multiDiffusionSeriesUids.Contains(modKey) ||
                         !t.Equals(h.DiffusionLabel, StringComparison.OrdinalIgnoreCase)))
                        parts.Add(t);
                }
                if (multiDiffusionSeriesUids.Contains(modKey) && h.DiffusionLabel.Length > 0)
                    parts.Add(h.DiffusionLabel);

                return string.Join(StringTable.GetString323(), parts);
            }

            // Computes the bucket key. Headers with a series UID are keyed by prefix, UID,
            // frame-kind suffix and any sub-label. Headers without one fall back to date, machine
            // and modality, plus number and description when either exists; when both date and
            // machine are empty, the containing folder is used instead.
            string GetEntryKey(ScanResult h, bool baseOnly)
            {
                string baseCategory;
                if (!string.IsNullOrWhiteSpace(h.SeriesInstanceUid) && seriesInstanceCounts.TryGetValue(h.SeriesInstanceUid, out var count) && count >= 1)
                {
                    baseCategory = StringTable.lmr() + h.SeriesInstanceUid + (baseOnly ? StringTable.pgj() : StringTable.pgi());
                    var subLabel = GetSeriesKey(h);
                    if (subLabel.Length > 0) baseCategory += StringTable.rog() + subLabel;
                }
                else
                {
                    // Effective date and machine come from ScanResult properties.
                    string sd = h.EffectiveDate;
                    string sm = h.EffectiveMachine;
                    string sdesc = (h.SeriesDescription ?? StringTable.GetString15()).Trim();
                    string snum = (h.SeriesNumber ?? StringTable.GetString15()).Trim();
                    if (!string.IsNullOrEmpty(sd) || !string.IsNullOrEmpty(sm))
                    {
                        // Without series number and description, the key covers only date, machine
                        // and modality, so such files from the same acquisition context share one
                        // bucket.
                        baseCategory = string.IsNullOrEmpty(sdesc) && string.IsNullOrEmpty(snum)
                             ? StringTable.roh() + sd + StringTable.lgi() + sm + StringTable.lgi() + h.Modality
                             : StringTable.roh() + sd + StringTable.lgi() + sm + StringTable.lgi() + h.Modality + StringTable.lgi() + snum + StringTable.lgi() + sdesc;
                    }
                    else
                    {
                        // Here the folder is part of the key, so files in different folders never
                        // merge into one bucket.
                        baseCategory = StringTable.roi() + Path.GetDirectoryName(h.FilePath) + StringTable.lgi() + h.Modality + StringTable.lgi() + snum + StringTable.lgi() + sdesc;
                    }
                    // The frame-kind suffix keeps multi-frame and single-frame files of the same
                    // fallback key in separate buckets.
                    baseCategory += baseOnly ? StringTable.pgj() : StringTable.pgi();
                }
                return baseCategory;
            }

            // Builds the key used for legacy instance mapping. It is the series UID, a frame
            // marker and the dotted sub-label (spaces become '.'); the fallback is returned when
            // the UID is blank.
            string GetSubgroupKey(string fallback, ScanResult h, bool baseOnly)
            {
                if (string.IsNullOrWhiteSpace(h.SeriesInstanceUid)) return fallback;
                var subLabel = GetSeriesKey(h);
                return h.SeriesInstanceUid + (baseOnly ? StringTable.lrf() : StringTable.lre()) + (subLabel.Length > 0 ? StringTable.GetString198() + subLabel.Replace(' ', '.') : StringTable.GetString15());
            }

            // Sort headers into buckets; ultrasound headers are pooled per
            // file (multi-frame) or per study (single frame).
            var buckets = new Dictionary<string, List<ScanResult>>(StringComparer.OrdinalIgnoreCase);
            // Records each ultrasound header's ordinary entry key, because its bucket key is
            // replaced below.
            var seriesKeyByFile = new Dictionary<ScanResult, string>();
            foreach (var h in headers)
            {
                // Headers without pixel data never reach a bucket, so they produce no series.
                if (!h.HasPixelData)
                    continue;
                bool multiFrame = IsMultiFrame(h);
                var key = GetEntryKey(h, multiFrame);
                // Ultrasound files are rebucketed: each multi-frame file alone, single-frame files
                // pooled per study. Two cine loops and three stills from one study give two
                // one-file buckets and one three-file bucket.
                if (IsUltrasound(h.Modality))
                {
                    seriesKeyByFile[h] = key;
                    key = multiFrame ? StringTable.pgl() + h.FilePath : StringTable.pgk() + GetStudyKey(h);
                }
                if (!buckets.TryGetValue(key, out var bucket))
                    buckets[key] = bucket = new List<ScanResult>();
                bucket.Add(h);
            }

            // Ultrasound files are regrouped by their original entry key and sorted, so a
            // multi-frame file can find its siblings and its position among them.
            var filesBySeriesKey = seriesKeyByFile
                .GroupBy(kvp => kvp.Value)
                .ToDictionary(g => g.Key, g =>
                {
                    var list = g.Select(kvp => kvp.Key).ToList();
                    list.Sort(CompareInstances);
                    return list;
                });

            var validSeries = new List<(DicomSeries Series, ScanResult Header)>();
            foreach (var (bucketKey, files) in buckets)
            {
                // A bucket is pooled when its key carries the per-study prefix.
                bool pooled = bucketKey.StartsWith(StringTable.pgk(), StringComparison.OrdinalIgnoreCase);
                string? seriesKey = null;

                // If every pooled still shares one original series key, the bucket is treated as
                // that ordinary series, and that key serves as its fallback UID.
                if (pooled && files.Select(h => seriesKeyByFile[h]).Distinct().Count() == 1)
                {
                    pooled = false;
                    seriesKey = seriesKeyByFile[files[0]];
                }

                // For pooled buckets, maps "subgroup key, separator, index within original series"
                // to the file's index in the pooled order. Example: series A (number 2) has stills
                // a0 and a1, and series B (number 1) has b0. After sorting, B's entry with index 0
                // maps to 0, A's 0 maps to 1 and A's 1 maps to 2.
                Dictionary<string, int>? legacyKeyMap = null;
                if (pooled)
                {
                    var legacyKeys = new Dictionary<ScanResult, string>();
                    foreach (var group in files.GroupBy(h => seriesKeyByFile[h]))
                    {
                        var members = group.ToList();
                        members.Sort(CompareInstances);
                        string subgroupKey = GetSubgroupKey(group.Key, members[0], members.Any(IsMultiFrame));
                        for (int n = 0; n < members.Count; n++)
                            legacyKeys[members[n]] = subgroupKey + StringTable.lgi() + n.ToString();
                    }

                    // First-appearance order of series UIDs, used as the tie-break when series
                    // numbers are equal.
                    var seriesOrder = files.Select(h => h.SeriesInstanceUid).Distinct().ToList();
                    // Orders pooled files by series number (unparsable last), then
                    // first-appearance order, then multi-frame before single-frame (b is compared
                    // to a), then instance order.
                    files.Sort((a, b) =>
                    {
                        int result = GetSeriesNumber(a).CompareTo(GetSeriesNumber(b));
                        if (result != 0) return result;
                        result = seriesOrder.IndexOf(a.SeriesInstanceUid).CompareTo(seriesOrder.IndexOf(b.SeriesInstanceUid));
                        if (result != 0) return result;
                        result = IsMultiFrame(b).CompareTo(IsMultiFrame(a));
                        return result == 0 ? CompareInstances(a, b) : result;
                    });

                    legacyKeyMap = new Dictionary<string, int>(StringComparer.Ordinal);
                    for (int n = 0; n < files.Count; n++)
                    {
                        // Files without a legacy key are left out of the map.
                        if (legacyKeys.TryGetValue(files[n], out var legacyKey))
                            legacyKeyMap[legacyKey] = n;
                    }
                }
                else
                {
                    // Ordinary buckets only need instance order.
                    files.Sort(CompareInstances);
                }

                // A multi-frame ultrasound file that shares its series with
                // other files becomes a series of its own.
                string? splitSeriesUid = null;
                // This bucket holds exactly one multi-frame ultrasound file; its original series
                // key becomes the fallback UID.
                if (bucketKey.StartsWith(StringTable.pgl(), StringComparison.OrdinalIgnoreCase))
                {
                    var file = files[0];
                    var fileSeriesKey = seriesKeyByFile[file];
                    seriesKey = fileSeriesKey;
                    var siblings = filesBySeriesKey[fileSeriesKey];
                    // A new UID is made only when the file's original series has other files; a
                    // lone file keeps the normal UID.
                    if (siblings.Count > 1)
                    {
                        string subgroupKey = GetSubgroupKey(fileSeriesKey, siblings[0], true);
                        int position = siblings.IndexOf(file);
                        // Instance numbers are used when all are non-zero and distinct; otherwise
                        // the 1-based position is used. Numbers 3, 5, 7 give the middle file 5;
                        // numbers 0, 2, 2 give the second file 2.
                        bool distinctNumbers = siblings.All(h => h.InstanceNumber != 0) &&
                                               siblings.Select(h => h.InstanceNumber).Distinct().Count() == siblings.Count;
                        int ordinal = distinctNumbers ? file.InstanceNumber : position + 1;
                        // Any '|' in the composed UID is replaced by '_'.
                        splitSeriesUid = (subgroupKey + StringTable.pgm() + ordinal.ToString()).Replace('|', '_');
                        // The file's old key in its original series maps to index 0 of its own
                        // series.
                        legacyKeyMap = new Dictionary<string, int>(StringComparer.Ordinal)
                        {
                            [subgroupKey + StringTable.lgi() + position.ToString()] = 0
                        };
                    }
                }

                var first = files[0];
                bool isMultiFrame = files.Any(IsMultiFrame);
                int frameCount = files.Max(h => h.NumberOfFrames <= 1 ? 1 : h.NumberOfFrames);
                if (isMultiFrame && frameCount < 2)
                    frameCount = files.Max(h => h.NumberOfFrames);

                // If the sanitized description is blank, three modalities from the table fall back
                // to "modality, separator, number"; any other modality gets a table prefix plus
                // the number, or empty when there is no number.
                string description = TextSanitizer.SanitizeText(first.SeriesDescription, true);
                if (string.IsNullOrWhiteSpace(description))
                {
                    string modality = (first.Modality ?? StringTable.GetString15()).ToUpperInvariant();
                    if (modality == StringTable.mqq() || modality == StringTable.mqr() || modality == StringTable.pgn())
                        description = string.IsNullOrWhiteSpace(first.SeriesNumber) ? modality : modality + StringTable.pgo() + first.SeriesNumber;
                    else
                        description = string.IsNullOrWhiteSpace(first.SeriesNumber) ? StringTable.GetString15() : StringTable.pgp() + first.SeriesNumber;
                }

                // Pooled series span several original series, so they get no sub-label.
                string subLabel = pooled ? StringTable.GetString15() : GetSeriesKey(first);
                if (subLabel.Length > 0)
                    description = string.IsNullOrWhiteSpace(description) ? subLabel : description + StringTable.GetString323() + subLabel;

                string seriesUid;
                if (!pooled)
                {
                    // Appending the frame marker and dotted sub-label gives each split part of a
                    // mixed series its own UID. Without a series UID, the ultrasound series key or
                    // the bucket key is used.
                    seriesUid = string.IsNullOrWhiteSpace(first.SeriesInstanceUid)
                        ? seriesKey ?? bucketKey
                        : first.SeriesInstanceUid + (isMultiFrame ? StringTable.lrf() : StringTable.lre()) + (subLabel.Length > 0 ? StringTable.GetString198() + subLabel.Replace(' ', '.') : StringTable.GetString15());
                }
                else
                {
                    // A pooled series is identified by its study UID (or series UID) plus a table
                    // suffix.
                    seriesUid = (!string.IsNullOrWhiteSpace(first.StudyInstanceUid) ? first.StudyInstanceUid : first.SeriesInstanceUid) + StringTable.pgq();
                }
                // A UID that is blank or only the suffix is replaced by the unique bucket key.
                if (string.IsNullOrWhiteSpace(seriesUid) || seriesUid == StringTable.pgq())
                    seriesUid = bucketKey;
                if (splitSeriesUid != null)
                    seriesUid = splitSeriesUid;

                var series = new DicomSeries
                {
                    LegacyKeyMap = legacyKeyMap,
                    SeriesInstanceUid = seriesUid,
                    Modality = first.Modality ?? StringTable.GetString15(),
                    Description = description,
                    SeriesNumber = first.SeriesNumber,
                    FolderPath = Path.GetDirectoryName(first.FilePath) ?? StringTable.GetString15(),
                    StudyDate = first.StudyDate ?? StringTable.GetString15(),
                    SeriesDate = first.SeriesDate ?? StringTable.GetString15(),
                    PatientId = first.PatientId ?? StringTable.GetString15(),
                    StudyTime = first.StudyTime ?? StringTable.GetString15()
                };

                // Instances numbered 0 get consecutive numbers in sorted order, independent of
                // real numbers: 0, 4, 0 become 1, 4, 2.
                int autoNumber = 0;
                foreach (var h in files)
                {
                    series.Instances.Add(new DicomInstance
                    {
                        FilePath = h.FilePath,
                        InstanceNumber = h.InstanceNumber == 0 ? ++autoNumber : h.InstanceNumber,
                        SliceLocation = h.SliceLocation,
                        Frames = h.NumberOfFrames > 0 ? h.NumberOfFrames : 0
                    });
                }
                // Multi-frame series report at least 2 frames. Single-frame series report 1
                // however many files they hold.
                series.NumberOfFrames = isMultiFrame ? Math.Max(frameCount, 2) : 1;
                series.IsCine = isMultiFrame;
                // The first header in sorted order later supplies the study fields.
                validSeries.Add((series, first));
            }

            // Create studies and group series into them.
            var studies = new Dictionary<string, StudyViewModel>(StringComparer.OrdinalIgnoreCase);

            foreach (var (series, header) in validSeries)
            {
                // Study key is a table prefix plus the study UID, or plus date, patient id,
                // patient name and machine when there is no UID.
                var studyKey = !string.IsNullOrWhiteSpace(header.StudyInstanceUid)
                    ? StringTable.pgr() + header.StudyInstanceUid
                    : StringTable.pgr() + header.EffectiveDate + StringTable.lgi() + header.PatientId + StringTable.lgi() + header.PatientName + StringTable.lgi() + header.EffectiveMachine;

                // The first series of a study sets its fields; later series only fill blanks
                // below.
                if (!studies.TryGetValue(studyKey, out var study))
                {
                    study = new StudyViewModel
                    {
                        StudyInstanceUid = header.StudyInstanceUid,
                        PatientName = header.PatientName,
                        PatientId = header.PatientId,
                        StudyDate = header.EffectiveDate,
                        StudyDescription = header.StudyDescription,
                        Modality = header.Modality,
                        Machine = header.EffectiveMachine
                    };
                    studies[studyKey] = study;
                }

                // Fill in study fields that are still missing.
                if (string.IsNullOrWhiteSpace(study.PatientName) && !string.IsNullOrWhiteSpace(header.PatientName))
                    study.PatientName = header.PatientName;
                if (string.IsNullOrWhiteSpace(study.StudyDescription) && !string.IsNullOrWhiteSpace(header.StudyDescription))
                    study.StudyDescription = header.StudyDescription;
                // Modality is refilled whenever it is blank, even from a blank header value.
                if (string.IsNullOrWhiteSpace(study.Modality))
                    study.Modality = header.Modality;

                study.Series.Add(series);
            }

            // Cine and video series first, then by series number, description and first instance.
            foreach (var study in studies.Values)
            {
                // Series with unparsable numbers sort as 9999, after ordinary numbers.
                var ordered = study.Series
                    .OrderByDescending(s => s.IsCine || s.IsExternalVideo)
                    .ThenBy(s => int.TryParse(s.SeriesNumber, out var number) ? number : 9999)
                    .ThenBy(s => s.Description)
                    .ThenBy(s => s.Instances.Count > 0 ? s.Instances[0].InstanceNumber : 0)
                    .ToList();
                // The collection is cleared and refilled in place, then the study's own SortSeries
                // is applied.
                study.Series.Clear();
                foreach (var s in ordered) study.Series.Add(s);
                study.SortSeries();
            }

            // Studies are sorted by date in descending string order, then by patient name.
            var orderedStudies = studies.Values
                .OrderByDescending(s => s.StudyDate)
                .ThenBy(s => s.PatientName)
                .ToList();

            // Drop external video series and studies left without series.
            foreach (var study in orderedStudies)
            {
                // External video series are removed here. The video study from LoadStudiesAsync is
                // added after this method returns, so it keeps its series.
                var remaining = study.Series.Where(x => !x.IsExternalVideo).ToList();
                study.Series.Clear();
                foreach (var s in remaining)
                {
                    study.Series.Add(s);
                }
            }
            // Empty studies are dropped unless flagged as video studies.
            orderedStudies.RemoveAll(d => d.Series.Count == 0 && !d.IsVideoStudy);

            // The series list covers every bucket, including series whose study is later
            // reordered.
            return (orderedStudies, validSeries);
        }

        private static bool IsUltrasound(string mod)
        {
            // A null modality is replaced by a table entry before trimming; the comparison ignores
            // case.
            return string.Equals((mod ?? StringTable.GetString15()).Trim(), StringTable.mqs(), StringComparison.OrdinalIgnoreCase);
        }

        private static string GetStudyKey(ScanResult h)
        {
            // The same composite fallback as the study key, without the prefix, so stills lacking
            // a study UID pool by date, patient and machine.
            if (string.IsNullOrWhiteSpace(h.StudyInstanceUid))
                return h.EffectiveDate + StringTable.lgi() + h.PatientId + StringTable.lgi() + h.PatientName + StringTable.lgi() + h.EffectiveMachine;
            return h.StudyInstanceUid;
        }

        /// <summary>
        /// Series number for sorting; unparsable numbers sort last.
        /// </summary>
        private static int GetSeriesNumber(ScanResult h)
        {
            // int.MaxValue makes unparsable numbers sort after any real number.
            if (!int.TryParse((h.SeriesNumber ?? StringTable.GetString15()).Trim(), out var n)) return int.MaxValue;
            return n;
        }

        /// <summary>
        /// Whether the header describes a multi-frame object.
        /// </summary>
        private static bool IsMultiFrame(ScanResult h)
        {
            // Multi-frame means more than one frame or a SOP class UID starting with any of five
            // table prefixes.
            if (h.NumberOfFrames > 1) return true;
            string sopClass = h.SopClassUid ?? StringTable.GetString15();
            if (sopClass.StartsWith(StringTable.pgs(), StringComparison.Ordinal)) return true;
            if (sopClass.StartsWith(StringTable.pgt(), StringComparison.Ordinal)) return true;
            if (sopClass.StartsWith(StringTable.pgu(), StringComparison.Ordinal)) return true;
            if (sopClass.StartsWith(StringTable.pgv(), StringComparison.Ordinal)) return true;
            if (sopClass.StartsWith(StringTable.pgw(), StringComparison.Ordinal)) return true;
            return false;
        }

        private static bool IsCineModality(string mod, string imageType)
        {
            // True for ten modality codes from the table, or for an image type starting with
            // either of two table prefixes.
            string modLocal = (mod ?? StringTable.GetString15()).Trim().ToUpperInvariant();
            if (modLocal == StringTable.mqs() || modLocal == StringTable.onw() || modLocal == StringTable.onx() ||
                modLocal == StringTable.ocg() || modLocal == StringTable.pgx() || modLocal == StringTable.pgy() ||
                modLocal == StringTable.pgz() || modLocal == StringTable.pha() || modLocal == StringTable.phb() ||
                modLocal == StringTable.oeo()) return true;
            if (!string.IsNullOrEmpty(imageType))
            {
                if (imageType.StartsWith(StringTable.pgs(), StringComparison.Ordinal)) return true;
                if (imageType.StartsWith(StringTable.pgt(), StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Collects video files up to two folder levels below <paramref name="folderPath"/>,
        /// sorted in natural order.
        /// </summary>
        private static List<string> FindVideoFiles(string folderPath, CancellationToken cancellationToken)
        {
            var files = new List<string>();
            try
            {
                // The bare catch also absorbs cancellation, so a cancelled search returns the
                // files found so far, still sorted.
                CollectFiles(folderPath, 0);
            }
            catch
            {
            }
            files.Sort(ImageScanner.CompareNatural);
            return files;

            void CollectFiles(string folder, int depth)
            {
                // Depths 0 to 2 cover the root folder and two levels below it.
                if (depth > 2)
                    return;
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    foreach (var file in Directory.EnumerateFiles(folder))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Only file extensions are checked; content is not inspected.
                        if (IsVideoFile(file))
                            files.Add(file);
                    }
                    if (depth < 2)
                    {
                        // Subfolders are entered only above the depth limit; an inaccessible
                        // folder is skipped without stopping its siblings.
                        foreach (var directory in Directory.EnumerateDirectories(folder))
                            CollectFiles(directory, depth + 1);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Compared case-insensitively, so ".MP4" matches.
        /// </summary>
        private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase) { ".mp4", ".m4v", ".mov", ".avi", ".wmv", ".mkv", ".mpg", ".mpeg" };

        /// <summary>True for the video container files that are listed beside the DICOM series.</summary>
        public static bool IsVideoFile(string path) => VideoExtensions.Contains(Path.GetExtension(path));

        /// <summary>
        /// Returns the fourth backslash-separated ImageType value if it is a
        /// short alphanumeric token, otherwise an empty string.
        /// </summary>
        private static string GetImageTypeToken(ScanResult h)
        {
            // Example: "ORIGINAL\PRIMARY\M\ND" gives "ND", the value at index 3. A value with only
            // three parts gives empty.
            string imageType = h.ImageType;
            if (string.IsNullOrEmpty(imageType)) return StringTable.GetString15();

            int tokenIndex = 0;
            int tokenStart = 0;
            // Running to Length inclusive treats the string end as a final separator, so the last
            // value is checked.
            for (int i = 0; i <= imageType.Length; i++)
            {
                if (i < imageType.Length && imageType[i] != '\\')
                    continue;

                if (tokenIndex == 3)
                {
                    int len = i - tokenStart;
                    // The token must be 1 to 24 characters of ASCII letters, digits or '_';
                    // anything else gives empty.
                    if (len < 1 || len > 24)
                        return StringTable.GetString15();
                    for (int k = tokenStart; k < i; k++)
                    {
                        char c = imageType[k];
                        bool ok = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_';
                        if (!ok)
                            return StringTable.GetString15();
                    }
                    return imageType.Substring(tokenStart, len);
                }
                tokenIndex++;
                tokenStart = i + 1;
            }

            return StringTable.GetString15();
        }

        /// <summary>
        /// Sort comparer for DICOM instances: image position along the dominant axis,
        /// then slice location, then instance number, then file name.
        /// </summary>
        private static int CompareInstances(ScanResult a, ScanResult b)
        {
            // Missing coordinates count as 0 in these differences.
            double dx = Math.Abs((a.ImagePositionX ?? 0) - (b.ImagePositionX ?? 0));
            double dy = Math.Abs((a.ImagePositionY ?? 0) - (b.ImagePositionY ?? 0));
            double dz = Math.Abs((a.ImagePositionZ ?? 0) - (b.ImagePositionZ ?? 0));

            if (a.ImagePositionX.HasValue && b.ImagePositionX.HasValue &&
                a.ImagePositionY.HasValue && b.ImagePositionY.HasValue &&
                a.ImagePositionZ.HasValue && b.ImagePositionZ.HasValue)
            {
                // The axis with the largest difference decides, with ties favouring Z then Y. For
                // a at (0,0,10) and b at (0,1,5), dz=5 wins, so b sorts first.
                if (dz >= dx && dz >= dy && dz > 0.0001) return a.ImagePositionZ!.Value.CompareTo(b.ImagePositionZ!.Value);
                if (dy >= dx && dy > 0.0001) return a.ImagePositionY!.Value.CompareTo(b.ImagePositionY!.Value);
                if (dx > 0.0001) return a.ImagePositionX!.Value.CompareTo(b.ImagePositionX!.Value);
            }
            else if (a.ImagePositionZ.HasValue && b.ImagePositionZ.HasValue &&
                     Math.Abs(a.ImagePositionZ.Value - b.ImagePositionZ.Value) > 0.0001)
            {
                // Without full positions, Z alone is used when both have it and they differ by
                // more than 0.0001.
                return a.ImagePositionZ.Value.CompareTo(b.ImagePositionZ.Value);
            }

            if (a.SliceLocation.HasValue && b.SliceLocation.HasValue &&
                Math.Abs(a.SliceLocation.Value - b.SliceLocation.Value) > 0.0001)
            {
                // Slice locations decide only when both exist and differ by more than 0.0001.
                return a.SliceLocation.Value.CompareTo(b.SliceLocation.Value);
            }

            // Instance numbers are compared only when both are non-zero and different.
            if (a.InstanceNumber != 0 && b.InstanceNumber != 0 && a.InstanceNumber != b.InstanceNumber)
                return a.InstanceNumber.CompareTo(b.InstanceNumber);

            // The final tie-break compares file names in natural order.
            return ImageScanner.CompareNatural(Path.GetFileName(a.FilePath), Path.GetFileName(b.FilePath));
        }
    }
}

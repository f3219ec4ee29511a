/*
 * Builds and attaches thumbnails to series groups. LoadAllAsync and LoadAroundAsync only work out
 * an index window and hand it to LoadRangeAsync, which walks that window in order and skips series
 * that already have a thumbnail. Each decode is registered in a lock-guarded dictionary of running
 * tasks, so overlapping range calls await the same task. The caller that registered a task removes
 * it when finished. ClearThumbnails nulls the results, so the next range pass decodes them again.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Dicom;

/// <summary>
/// Produces each series' thumbnail by decoding one instance, loading the visible range plus a
/// few series ahead. Concurrent requests for the same instance share one decode.
/// </summary>
internal sealed class ThumbnailLoader
{
    /// <summary>
    /// Longest edge of a thumbnail in pixels; smaller images are never enlarged because the scale
    /// is capped at 1.
    /// </summary>
    public int DecodeSize { get; set; } = 80;
    public int VisibleEstimate { get; set; } = 8;
    public int PrefetchExtra { get; set; } = 5;

    /// <summary>
    /// Keys compare case-insensitively, and an entry lives only while its registering call awaits
    /// it.
    /// </summary>
    private readonly Dictionary<string, Task<BitmapSource?>> _inflight = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _sync = new();

    public async Task LoadAllAsync(IReadOnlyList<SeriesGroup> seriesList, IProgress<string>? progress = null,
        CancellationToken token = default, LoadOptions? policy = null)
    {
        policy ??= LoadOptions.Create(StringTable.GetStringSegment019(), null);
        if (!policy.EnableThumbnails)
        {
            progress?.Report(MessageFormatter.Combine(StringTable.GetStringSegment449(), StringTable.GetStringSegment450()));
            return;
        }
        // Worked case: locally 8 visible plus 5 extra gives 13 series; on a network path min(8, 6)
        // plus 2 gives 8, both then capped by ThumbnailMaxSeries and the list size.
        int extra = policy.IsNetworkPath ? 2 : PrefetchExtra;
        int visible = policy.IsNetworkPath ? Math.Min(VisibleEstimate, 6) : VisibleEstimate;
        int count = Math.Min(seriesList.Count, Math.Min(policy.ThumbnailMaxSeries, Math.Max(1, visible + extra)));
        progress?.Report(MessageFormatter.Combine(
            $"{StringTable.GetStringSegment451()}{count}{StringTable.GetStringSegment452()}",
            $"{StringTable.GetStringSegment453()}{count}{StringTable.GetStringSegment454()}"));
        await LoadRangeAsync(seriesList, 0, count, progress, token, policy);
    }

    public async Task LoadAroundAsync(IReadOnlyList<SeriesGroup> seriesList, int first,
        IProgress<string>? progress = null, CancellationToken token = default, LoadOptions? policy = null)
    {
        if (seriesList.Count == 0)
            return;
        policy ??= LoadOptions.Create(StringTable.GetStringSegment019(), null);
        // With first = 10 the window is 8 up to 23, clipped to the list; unlike LoadAllAsync, no
        // network-path reduction is applied here.
        int start = Math.Max(0, first - 2);
        int end = Math.Min(seriesList.Count, first + VisibleEstimate + PrefetchExtra);
        await LoadRangeAsync(seriesList, start, end, progress, token, policy);
    }

    public async Task LoadRangeAsync(IReadOnlyList<SeriesGroup> seriesList, int start, int end,
        IProgress<string>? progress = null, CancellationToken token = default, LoadOptions? policy = null)
    {
        policy ??= LoadOptions.Create(StringTable.GetStringSegment019(), null);
        if (!policy.EnableThumbnails) return;
        // Clamping turns out-of-range or reversed bounds into an empty loop instead of an index
        // exception.
        start = Math.Clamp(start, 0, seriesList.Count);
        end = Math.Clamp(end, start, seriesList.Count);
        // One slice cache serves every decode in this call and is dropped afterwards.
        DicomSliceCache sliceCache = new(1);
        int loaded = 0;
        for (int si = start; si < end; si++)
        {
            token.ThrowIfCancellationRequested();
            SeriesGroup series = seriesList[si];
            // The Count check also guards the Instances[Count / 2] lookup on the next line.
            if (series.IsExternalVideo || series.Thumbnail != null || series.Count == 0) continue;
            string flightKey = series.SeriesInstanceUid + StringTable.GetStringSegment094() + series.Instances[series.Count / 2].FilePath;
            bool owns = false;
            Task<BitmapSource?> flight;
            // Lookup and insert happen under one lock so only a single caller starts the decode
            // for a key; owns records which caller must remove the entry.
            lock (_sync)
            {
                if (!_inflight.TryGetValue(flightKey, out flight!))
                {
                    flight = DecodeThumbnailAsync(series, sliceCache, token, policy);
                    _inflight[flightKey] = flight;
                    owns = true;
                }
            }
            try
            {
                BitmapSource? thumbnail = await flight;
                // DecodeThumbnailAsync turns any exception, including the owner's cancellation,
                // into null, so a sharing caller whose own token is still live retries once with
                // it.
                if (thumbnail == null && !owns && !token.IsCancellationRequested)
                    thumbnail = await DecodeThumbnailAsync(series, sliceCache, token, policy);
                if (thumbnail == null) continue;
                series.Thumbnail = thumbnail;
                // Progress is reported only on every third attached thumbnail.
                if (++loaded % 3 == 0)
                    progress?.Report(MessageFormatter.Combine($"{StringTable.GetStringSegment447()}{loaded}",
                        $"{StringTable.GetStringSegment448()}{loaded}"));
            }
            finally
            {
                // Only the owner removes the entry, so it is removed exactly once; a failed decode
                // leaves no entry, and a later pass tries again.
                if (owns)
                    lock (_sync) _inflight.Remove(flightKey);
            }
        }
    }

    /// <summary>
    /// Decodes the series' representative instance (the first one of a cine, otherwise the middle
    /// one), scales it down to <see cref="DecodeSize"/> and applies the flip and rotation of its
    /// image plane. Returns null when nothing could be decoded.
    /// </summary>
    private async Task<BitmapSource?> DecodeThumbnailAsync(SeriesGroup series, DicomSliceCache sliceCache,
        CancellationToken token, LoadOptions policy)
    {
        try
        {
            bool cine = series.IsCine;
            string instPath = series.Instances[cine ? 0 : series.Count / 2].FilePath;
            string cachedPath = FileCache.GetCachedPath(instPath, false);
            RenderedSlice? dec = await sliceCache.LoadSliceAsync(cachedPath, null, null, token, 0);
            if (dec?.Bitmap == null) return null;
            // The decoded file can report more frames than the grouped metadata did; the series is
            // updated and becomes cine when it has more than one frame.
            if (dec.NumberOfFrames > series.NumberOfFrames)
            {
                series.NumberOfFrames = dec.NumberOfFrames;
                series.IsCine = dec.NumberOfFrames > 1;
            }
            BitmapSource bmp = dec.Bitmap;
            double maxDim = DecodeSize;
            // Example: 512×256 with DecodeSize 80 gives min(0.156, 0.3125) = 0.156, i.e. 80×40;
            // Math.Max(1, …) keeps a zero dimension from dividing by zero.
            double scale = Math.Min(maxDim / Math.Max(1, bmp.PixelWidth), maxDim / Math.Max(1, bmp.PixelHeight));
            if (scale > 1.0) scale = 1.0;
            (bool flipH, bool flipV, int rotate) =
                ImagePlane.FindBestOrientation(ImagePlane.Open(cachedPath), false, false, 0);
            TransformGroup transform = new();
            // A negative scale mirrors the image along that axis while shrinking it.
            transform.Children.Add(new ScaleTransform(flipH ? -scale : scale, flipV ? -scale : scale));
            if (rotate % 360 != 0) transform.Children.Add(new RotateTransform(rotate));
            BitmapSource thumbnail = BitmapFrame.Create(new TransformedBitmap(bmp, transform));
            // Freezing the bitmap lets it be used from threads other than the one that created it.
            thumbnail.Freeze();
            return thumbnail;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A null list is ignored; cleared series are decoded again on their next range load.
    /// </summary>
    public static void ClearThumbnails(IEnumerable<SeriesGroup> seriesList)
    {
        if (seriesList == null) return;
        foreach (SeriesGroup series in seriesList)
            series.Thumbnail = null;
    }
}

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dialogs;
using Resources;

namespace Imaging
{
    // Renders series thumbnails from a representative instance of each series and assigns them to
    // DicomSeries.Thumbnail. Each image is decoded through DicomImageLoader, scaled down to
    // DecodeSize and flipped/rotated by a TransformGroup.
    internal sealed class ThumbnailLoader
    {
        // Thumbnail decode size in pixels.
        public int DecodeSize { get; set; } = 80;

        // How far ahead of the start index thumbnails are rendered.
        public int VisibleEstimate { get; set; } = 8;
        /// <summary>
        /// Extra series rendered past the visible estimate; on network paths the capped overload
        /// uses 2 instead of this value.
        /// </summary>
        public int PrefetchExtra { get; set; } = 5;

        // Renders thumbnails from the start of the list, limited to VisibleEstimate + PrefetchExtra
        // series (fewer on network paths) and to ThumbnailMaxSeries.
        public async Task PrefetchAsync(IReadOnlyList<DicomSeries> seriesList, IProgress<string> progress = null, CancellationToken cancellationToken = default, LoadingProfile policy = null)
        {
            policy ??= LoadingProfile.Create(StringTable.GetString15(), null);
            if (!policy.EnableThumbnails)
            {
                progress?.Report(Localizer.Choose(StringTable.ThumbnailsDisabledText(), StringTable.ThumbnailsDisabledTextAlt()));
                return;
            }

            // Network paths shrink the window, so with defaults 8 + 5 = 13 local series become 6 +
            // 2 = 8.
            int prefetchSlice = policy.IsNetworkPath ? 2 : PrefetchExtra;
            int visibleSlice = policy.IsNetworkPath ? Math.Min(VisibleEstimate, 6) : VisibleEstimate;
            // At least one series is planned even if both slices are zero, then the count is
            // capped by the profile limit and the list length.
            int cap = Math.Min(seriesList.Count, Math.Min(policy.ThumbnailMaxSeries, Math.Max(1, visibleSlice + prefetchSlice)));
            progress?.Report(Localizer.Choose(
                $"{StringTable.ThumbnailPlanPrefix()}{cap}{StringTable.ThumbnailPlanSuffix()}",
                $"{StringTable.ThumbnailPlanPrefixAlt()}{cap}{StringTable.ThumbnailPlanSuffixAlt()}"));
            await PrefetchAsync(seriesList, 0, cap, progress, cancellationToken, policy);
        }

        // Renders thumbnails for a window around `centerIndex`: centerIndex - 2 .. centerIndex + VisibleEstimate + PrefetchExtra.
        public async Task PrefetchThumbnailsAsync(IReadOnlyList<DicomSeries> seriesList, int centerIndex, IProgress<string> progress = null, CancellationToken cancellationToken = default, LoadingProfile policy = null)
        {
            if (seriesList.Count == 0) return;
            policy ??= LoadingProfile.Create(StringTable.GetString15(), null);
            int start = Math.Max(0, centerIndex - 2);
            int end = Math.Min(seriesList.Count, centerIndex + VisibleEstimate + PrefetchExtra);
            await PrefetchAsync(seriesList, start, end, progress, cancellationToken, policy);
        }

        // Renders thumbnails for the series in [startIndex, endIndex), clamped to the list. In-flight renders are
        // deduplicated by series UID and file path.
        public async Task PrefetchAsync(IReadOnlyList<DicomSeries> seriesList, int startIndex, int endIndex, IProgress<string> progress = null, CancellationToken cancellationToken = default, LoadingProfile policy = null)
        {
            // The windowed overload never checks EnableThumbnails itself, so this check is what
            // stops it when thumbnails are disabled.
            policy ??= LoadingProfile.Create(StringTable.GetString15(), null);
            if (!policy.EnableThumbnails) return;
            int start = Math.Clamp(startIndex, 0, seriesList.Count);
            // Clamping end to start turns an inverted range into an empty loop instead of an
            // error.
            int end = Math.Clamp(endIndex, start, seriesList.Count);

            // One loader is shared by every render in this call.
            var loader = new DicomImageLoader(1);
            int done = 0;
            for (int i = start; i < end; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                DicomSeries series = seriesList[i];
                // Series that already have a thumbnail are skipped, so repeated scroll calls only
                // render what is missing.
                if (series.IsExternalVideo || series.Thumbnail != null || series.Count == 0) continue;
                // The key uses the middle instance's path even for cine series, which render frame
                // 0, so it identifies the series rather than the exact file decoded.
                string key = string.Concat(series.SeriesInstanceUid, StringTable.SeriesKeySeparator(), series.Instances[series.Count / 2].FilePath);
                bool owns = false;
                Task<BitmapSource> inFlight;
                lock (inFlightLock)
                {
                    if (!inFlightThumbnails.TryGetValue(key, out inFlight))
                    {
                        // The task is created inside the lock, so two callers can never both start
                        // a decode for the same key.
                        inFlight = RenderThumbnailAsync(series, loader, cancellationToken, policy);
                        inFlightThumbnails[key] = inFlight;
                        owns = true;
                    }
                }
                try
                {
                    BitmapSource thumbnail = await inFlight;
                    // A shared task can come back null, for example when another caller cancelled
                    // it, so a non-owner retries once with its own token.
                    if (thumbnail == null && !owns && !cancellationToken.IsCancellationRequested)
                        thumbnail = await RenderThumbnailAsync(series, loader, cancellationToken, policy);
                    if (thumbnail == null) continue;

                    series.Thumbnail = thumbnail;
                    done++;
                }
                finally
                {
                    // Only the caller that started the task removes its entry; removing it
                    // afterwards lets a failed or cleared thumbnail be rendered again later.
                    if (owns)
                    {
                        lock (inFlightLock) inFlightThumbnails.Remove(key);
                    }
                }
                // Progress is reported every third success; it also fires while done is 0 after
                // skipped series.
                if (done % 3 == 0)
                    progress?.Report(Localizer.Choose($"{StringTable.ThumbnailProgressText()}{done}", $"{StringTable.ThumbnailProgressTextAlt()}{done}"));
            }
        }

        private readonly object inFlightLock = new();

        // Decodes the series' representative instance (first frame for cine, middle instance
        // otherwise) into a small flipped/rotated BitmapSource.
        private async Task<BitmapSource> RenderThumbnailAsync(DicomSeries s, DicomImageLoader loader, CancellationToken ct, LoadingProfile policy)
        {
            try
            {
                int idx = s.IsCine ? 0 : s.Count / 2;
                string path = s.Instances[idx].FilePath;

                string localPath = FileCache.ResolveLocalPath(path, false);
                var loaded = await loader.LoadImageAsync(localPath, null, null, ct, 0);

                if (loaded?.Bitmap == null) return null;

                // Frame counts only grow here, so a better-informed earlier value is never
                // replaced by a smaller one.
                if (loaded.NumberOfFrames > s.NumberOfFrames)
                {
                    s.NumberOfFrames = loaded.NumberOfFrames;
                    s.IsCine = loaded.NumberOfFrames > 1;
                }

                BitmapSource decoded = loaded.Bitmap;
                double target = DecodeSize;
                // The smaller ratio keeps the aspect ratio, e.g. 512x256 with 80 gives 0.156,
                // about 80x40; Max(1, …) avoids dividing by zero.
                double scale = Math.Min(target / Math.Max(1, decoded.PixelWidth),
                                         target / Math.Max(1, decoded.PixelHeight));
                // Images already smaller than DecodeSize are never enlarged.
                if (scale > 1d) scale = 1d;

                var (flipHp, flipVp, rot) = ImageGeometry.FindBestOrientation(ImageGeometry.LoadFromFile(localPath), false, false, 0);
                var tg = new TransformGroup();
                tg.Children.Add(new ScaleTransform(flipHp ? -scale : scale, flipVp ? -scale : scale));
                if (rot % 360 != 0) tg.Children.Add(new RotateTransform(rot));
                BitmapFrame thumbnail = BitmapFrame.Create(new TransformedBitmap(decoded, tg));
                // Freezing lets the bitmap be used on the UI thread although it was built
                // elsewhere.
                thumbnail.Freeze();
                return thumbnail;
            }
            catch
            {
                return null;
            }
        }

        // Drops every cached thumbnail (call when a new image set loads). Static so callers
        // don't need to keep an instance around.
        public static void ClearThumbnails(IEnumerable<DicomSeries> seriesList)
        {
            if (seriesList == null) return;
            foreach (var s in seriesList) s.Thumbnail = null;
        }

        // De-duplicates thumbnail decodes: a series whose thumbnail is already in flight reuses
        // that task instead of decoding the same file twice.
        private readonly Dictionary<string, Task<BitmapSource>> inFlightThumbnails = new(StringComparer.OrdinalIgnoreCase);
    }
}

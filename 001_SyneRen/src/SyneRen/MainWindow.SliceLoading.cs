/*
 * Decodes and shows the image for a viewport's current slice or frame, then updates that
 * viewport's pixel data, bitmap, overlay text and scroll bar, and the window-wide labels when it
 * is the current cell. It has three load paths: LoadPlaybackFrameAsync for playback,
 * ShowSeriesAsync for a full load with metadata, spacing and fallbacks, and RenderAsync, which is
 * lighter and driven by a caller's cancellation token. LoadInstanceAsync selects a series and then
 * calls ShowSeriesAsync. Each path clamps vs.imageIndex, resolves the file path and calls
 * imageLoader.LoadImageAsync with vs.trackIndex. Each also checks once the await resumes whether
 * its result is stale, using a playback generation, the vs.page counter or cancellation.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Loads one playback frame. gen is the playback generation the caller captured. If
        /// playback has stopped or the generation has moved on, the method returns before decoding
        /// and again after it, so an older frame cannot overwrite a newer one. Any exception is
        /// swallowed by the empty catch.
        /// </summary>
        private async Task LoadPlaybackFrameAsync(ViewState vs, int gen)
        {
            if (vs.series == null || vs.series.Count == 0) return;
            if (!IsPlaybackActive || gen != PlaybackGeneration) return;

            // Count is at least 1 here because of the guard above, so the range is valid; for
            // example, imageIndex 12 in a 10-image series becomes 9.
            vs.imageIndex = Math.Clamp(vs.imageIndex, 0, vs.series.Count - 1);
            var framePath = vs.series.Instances[vs.imageIndex].FilePath;
            // Passes false, whereas ShowSeriesAsync passes the loading profile's UseLocalCache
            // setting.
            framePath = FileCache.ResolveLocalPath(framePath, false);
            vs.filePath = framePath;
            try
            {
                // Window width and center are forced only while the user drags, so the values
                // being dragged are kept; otherwise null leaves the choice to the loader.
                double? explicitWW = vs.isDragging ? vs.windowWidth : (double?)null;
                double? explicitWC = vs.isDragging ? vs.windowLevel : (double?)null;
                var decoded = await imageLoader.LoadImageAsync(
                    framePath, explicitWW, explicitWC,
                    CancellationToken.None, vs.trackIndex);
                // Repeats the check from before the await, because playback may have stopped or
                // restarted during decoding.
                if (!IsPlaybackActive || gen != PlaybackGeneration) return;
                if (decoded is null) return;
                // A multi-frame file marks the series as cine and records its frame count on both
                // the view state and the series.
                if (decoded.NumberOfFrames > 1)
                {
                    vs.frameCount             = decoded.NumberOfFrames;
                    vs.series.NumberOfFrames  = decoded.NumberOfFrames;
                    vs.series.IsCine          = true;
                }

                var bitmap = decoded.Bitmap;
                if (vs.isReady) bitmap = InvertColors(bitmap);

                LoadPixelData(vs, decoded);

                // Re-apply overlays after async cine frame load
                if (vs.visuals.Count > 0 && vs.row > 0 && vs.column > 0
                    && TryGetViewportSize(vs, out var iw1, out var ih1))
                    MapUnmappedElements(vs.visuals, iw1, ih1, vs.row, vs.column);

                vs.previewImage.Source = bitmap;
                vs.topLeftText.Text    = FormatImageLabel(vs, vs.frameCount);

                // isTracking is set while the scroll bar is changed in code and is cleared in
                // finally, even if a setter throws.
                if (vs.scrollBar != null && vs.frameCount > 1)
                {
                    vs.isTracking = true;
                    try
                    {
                        // With 30 frames the range is 0..29; Math.Max keeps the maximum at 0 or
                        // above.
                        vs.scrollBar.Maximum = Math.Max(0, vs.frameCount - 1);
                        vs.scrollBar.Value   = vs.trackIndex;
                    }
                    finally { vs.isTracking = false; }
                }

                if (vs == GetCurrentCell())
                    ImageIndexText.Text = $"{vs.trackIndex + 1}{StringTable.GetString515()}{vs.frameCount}";
            }
            catch { }
        }

        /// <summary>
        /// Full display of the slice at vs.imageIndex. explicitWl, or an ongoing drag, forces the
        /// current window values onto the decode. On an empty series it logs a message, and only
        /// when the series is not null. A null decode shows the welcome screen if the loader
        /// reported this path as unsupported; otherwise it tries TryLoadSeriesAsync, and if that
        /// fails it sets an error status. A timeout shows a cancellation status, and any other
        /// exception is logged.
        /// </summary>
        private async Task ShowSeriesAsync(ViewState vs, bool explicitWl)
        {
            if (vs.series == null || vs.series.Count == 0)
            {
                if (vs.series != null)
                    AppendLog(vs, Localizer.Choose(StringTable.GetString3841(), StringTable.GetString3842()));
                return;
            }

            try
            {
                // ApplyViewState runs before the index is clamped and the file is decoded.
                ApplyViewState(vs);
                vs.imageIndex = Math.Clamp(vs.imageIndex, 0, vs.series.Count - 1);

                var filePath = vs.series.Instances[vs.imageIndex].FilePath;
                // When loadingProfile is null, the local cache is used.
                filePath = FileCache.ResolveLocalPath(filePath, loadingProfile?.UseLocalCache ?? true);
                vs.filePath = filePath;

                statusText.Text = vs.series?.IsCine == true
                    ? Localizer.Choose(
                        $"{StringTable.GetString3845()}{vs.trackIndex + 1}{StringTable.GetString252()}{Math.Max(vs.frameCount, 1)}{StringTable.GetString153()}",
                        $"{StringTable.GetString3846()}{vs.trackIndex + 1}{StringTable.GetString252()}{Math.Max(vs.frameCount, 1)}{StringTable.GetString153()}")
                    : Localizer.Choose(StringTable.GetString3843(), StringTable.GetString3844());

                // Cine series get 180 seconds to decode, and the others get 45 seconds; the same
                // token also limits the TryLoadSeriesAsync fallback.
                int cineLoadTimeoutSec = vs.series?.IsCine == true ? 180 : 45;
                using (var loadCts = new CancellationTokenSource(TimeSpan.FromSeconds(cineLoadTimeoutSec)))
                {
                    double? explicitWW = (explicitWl || vs.isDragging) ? vs.windowWidth : (double?)null;
                    double? explicitWC = (explicitWl || vs.isDragging) ? vs.windowLevel : (double?)null;

                    // vs.page acts as a decode generation. If another call increments it while
                    // this decode is awaited, this result is dropped at the check below.
                    int decodeGen = ++vs.page;
                    var decoded = await imageLoader.LoadImageAsync(
                        filePath, explicitWW, explicitWC,
                        loadCts.Token, vs.trackIndex);

                    if (decodeGen != vs.page || vs.series == null) return;

                    if (decoded is not null)
                    {
                        var bitmap = decoded.Bitmap;
                        if (vs.isReady) bitmap = InvertColors(bitmap);

                        LoadPixelData(vs, decoded);
                        vs.previewImage.Source = null;
                        vs.previewImage.Source = bitmap;
                        ApplyTransforms(vs);

                        // The decoder's window values are adopted only when none were forced, so a
                        // forced or dragged window is kept.
                        if (!explicitWl && !vs.isDragging)
                        {
                            vs.windowWidth = decoded.WindowWidth;
                            vs.windowLevel = decoded.WindowCenter;
                        }

                        // Spacing is read from the file. If none is found or the row spacing is 0
                        // or less, it falls back to vs.Geometry, which at this point still holds
                        // the geometry of the previously shown file, because it is reloaded only
                        // further down.
                        var (primaryRs, primaryCs, primaryHas) = PixelSpacingReader.ReadPixelSpacing(filePath);
                        vs.scaleX   = primaryRs;
                        vs.scaleY   = primaryCs;
                        vs.hasFocus = primaryHas;
                        if (!primaryHas || primaryRs <= 0)
                        {
                            var geom = vs.Geometry;
                            if (geom != null && geom.Valid && geom.RowSpacing > 0)
                            {
                                vs.scaleX   = geom.RowSpacing;
                                vs.scaleY   = geom.ColSpacing;
                                vs.hasFocus = true;
                            }
                        }

                        // For a cine label, IsCineSeries uses the decoded frame count; otherwise
                        // the larger count is used, for example 40 stored and 1 decoded gives 40.
                        // vs.frameCount is not yet updated from this decode at this point.
                        bool isCine = vs.series.IsCine || decoded.NumberOfFrames > 1;
                        vs.topLeftText.Text = isCine
                            ? FormatImageLabel(vs, IsCineSeries(vs) ? decoded.NumberOfFrames : Math.Max(decoded.NumberOfFrames, vs.frameCount)) + StringTable.GetString3849() + decoded.SeriesNumber
                            : $"{StringTable.GetString514()}{vs.imageIndex + 1}{StringTable.GetString252()}{vs.series.Count}{StringTable.GetString3849()}{decoded.SeriesNumber}";

                        UpdateLabelText(vs);
                        if (vs == GetCurrentCell())
                        {
                            UpdateHighlight();
                            UpdateReportIndicator();
                        }

                        // Overlay metadata
                        var seriesTitle = ResolveSeriesTitle(vs, decoded.SeriesDescription);
                        // Blank parts are left out before joining, so missing tags leave no empty
                        // lines.
                        vs.topRightText.Text = string.Join(StringTable.GetString130(), new[]
                        {
                            BuildOverlayText(decoded.PatientName, decoded.PatientAge, decoded.PatientSex),
                            TextSanitizer.SanitizeText(decoded.PatientId, true),
                            TextSanitizer.SanitizeText(decoded.StudyDate, true),
                            TextSanitizer.SanitizeText(decoded.InstitutionName, true),
                            TextSanitizer.SanitizeText((decoded.Modality + StringTable.GetString323() + seriesTitle).Trim(), true)
                        }.Where(s => !string.IsNullOrWhiteSpace(s)));
                        // The bottom-left label shows level then width, while the secondary label
                        // below shows width then level, both rounded.
                        vs.bottomLeftText.Text = $"{StringTable.GetString628()}{Math.Round(vs.windowLevel)}{StringTable.GetString629()}{Math.Round(vs.windowWidth)}";
                        vs.bottomRightText.Text = seriesTitle;

                        // Active-viewport labels
                        if (vs == GetCurrentCell())
                        {
                            ImageIndexText.Text = $"{vs.imageIndex + 1}{StringTable.GetString515()}{vs.series.Count}";
                            SecondaryWwwcLabel.Text = $"{StringTable.GetString630()}{Math.Round(vs.windowWidth)}{StringTable.GetString631()}{Math.Round(vs.windowLevel)}";
                            var seriesLabelText = string.Join(StringTable.GetString181(), new[]
                            {
                                decoded.StudyDate,
                                TextSanitizer.SanitizeText(decoded.StudyDescription, true),
                                decoded.Modality
                            }.Where(s => !string.IsNullOrWhiteSpace(s)));
                            if (!string.IsNullOrWhiteSpace(decoded.PatientName))
                                patientNameText.Text = BuildOverlayText(decoded.PatientName, decoded.PatientAge, decoded.PatientSex);
                            headerLineText.Text = seriesLabelText;
                        }
                        statusText.Text = $"{vs.series.Description}{StringTable.GetString181()}{vs.imageIndex + 1}{StringTable.GetString252()}{vs.series.Count}";

                        if (decoded != null)
                        {
                            // frameCount is at least 1, and the series frame count only grows.
                            // trackIndex is clamped to the decoded frame, so FrameIndex 50 with 40
                            // frames becomes 39.
                            vs.frameCount = Math.Max(1, decoded.NumberOfFrames);
                            if (vs.series != null && decoded.NumberOfFrames > vs.series.NumberOfFrames)
                                vs.series.NumberOfFrames = decoded.NumberOfFrames;
                            if (vs.series != null && decoded.NumberOfFrames > 1)
                                vs.series.IsCine = true;
                            vs.trackIndex = Math.Clamp(decoded.FrameIndex, 0, vs.frameCount - 1);
                        }
                        UpdateSliceScroll(vs);
                        RefreshAnnotations(vs);
                        UpdateOverlayVisibility();
                        // Geometry is refreshed only after the spacing fallback above has read the
                        // old value.
                        vs.Geometry = ImageGeometry.LoadFromFile(filePath);
                        // In the fuse phase, the un-inverted decoded bitmap is passed on, not the
                        // possibly inverted one shown in the viewport.
                        if (RegistrationPhaseField == RegPhase.Fuse)
                            await ApplyBitmapAsync(vs, decoded.Bitmap);
                        if (IsCursor3DMode && CursorPatientPoint != null)
                            PlaceCrosshairForTile(vs);
                        RedrawIntersectionLines();
                    }
                    else if (string.Equals(imageLoader.UnsupportedPath, filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        ShowWelcomeOnce();
                    }
                    else if (!await TryLoadSeriesAsync(vs, explicitWl, loadCts.Token))
                    {
                        statusText.Text = Localizer.Choose(StringTable.GetString3847(), StringTable.GetString3848());
                    }
                }
            }
            catch (OperationCanceledException)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString3850(), StringTable.GetString3851());
            }
            catch (Exception ex)
            {
                AppendLog(vs, ex.ToString());
                statusText.Text = Localizer.Choose(StringTable.GetString3852(), StringTable.GetString3853());
            }
        }

        /// <summary>
        /// A lighter re-render of the current slice. After the decode it throws
        /// OperationCanceledException when the token is cancelled instead of returning, and it has
        /// no outer catch. Patient overlay text is rewritten only when seriesCache holds the
        /// series.
        /// </summary>
        private async Task RenderAsync(ViewState vs, CancellationToken cancellationToken)
        {
            if (vs.series == null || vs.series.Count == 0) return;

            vs.imageIndex = Math.Clamp(vs.imageIndex, 0, vs.series.Count - 1);
            var filePath = vs.series.Instances[vs.imageIndex].FilePath;
            filePath = FileCache.ResolveLocalPath(filePath, false);
            vs.filePath = filePath;

            double? explicitWW = vs.isDragging ? vs.windowWidth : (double?)null;
            double? explicitWC = vs.isDragging ? vs.windowLevel : (double?)null;
            var decoded = await imageLoader.LoadImageAsync(
                filePath, explicitWW, explicitWC,
                cancellationToken, vs.trackIndex);
            // Cancellation is checked after the await, so a cancelled render never touches the
            // view.
            cancellationToken.ThrowIfCancellationRequested();
            if (decoded == null) return;

            var bitmap = decoded.Bitmap;
            if (vs.isReady) bitmap = InvertColors(bitmap);

            LoadPixelData(vs, decoded);
            vs.previewImage.Source = bitmap;

            if (!vs.isDragging)
            {
                vs.windowWidth = decoded.WindowWidth;
                vs.windowLevel = decoded.WindowCenter;
            }

            bool isCine = vs.series.IsCine || decoded.NumberOfFrames > 1;
            if (isCine)
            {
                // For a cine series, IsCineSeries takes the decoded frame count, at least 1;
                // otherwise the larger of the stored and decoded counts is kept.
                vs.frameCount = IsCineSeries(vs)
                    ? Math.Max(1, decoded.NumberOfFrames)
                    : Math.Max(vs.frameCount, decoded.NumberOfFrames);
                vs.topLeftText.Text = FormatImageLabel(vs, vs.frameCount) + StringTable.GetString3849() + decoded.SeriesNumber;
            }
            else
            {
                vs.topLeftText.Text = $"{StringTable.GetString514()}{vs.imageIndex + 1}{StringTable.GetString252()}{vs.series.Count}{StringTable.GetString3849()}{decoded.SeriesNumber}";
            }

            UpdateLabelText(vs);
            // Without a seriesCache entry, the top-right and bottom-right text from an earlier
            // load stays as it is.
            if (seriesCache.ContainsKey(vs.series))
            {
                vs.topRightText.Text = string.Join(StringTable.GetString130(), new[]
                {
                    BuildOverlayText(decoded.PatientName, decoded.PatientAge, decoded.PatientSex),
                    TextSanitizer.SanitizeText(decoded.PatientId, true),
                    TextSanitizer.SanitizeText(decoded.StudyDate, true),
                    TextSanitizer.SanitizeText(decoded.InstitutionName, true),
                    TextSanitizer.SanitizeText((decoded.Modality + StringTable.GetString323() + decoded.SeriesDescription).Trim(), true)
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                vs.bottomRightText.Text = TextSanitizer.SanitizeText(decoded.SeriesDescription, true);
            }
            vs.bottomLeftText.Text = $"{StringTable.GetString628()}{Math.Round(vs.windowLevel)}{StringTable.GetString629()}{Math.Round(vs.windowWidth)}";

            if (vs == GetCurrentCell())
            {
                ImageIndexText.Text = isCine
                    ? $"{vs.trackIndex + 1}{StringTable.GetString515()}{vs.frameCount}"
                    : $"{vs.imageIndex + 1}{StringTable.GetString515()}{vs.series.Count}";
                SecondaryWwwcLabel.Text = $"{StringTable.GetString630()}{Math.Round(vs.windowWidth)}{StringTable.GetString631()}{Math.Round(vs.windowLevel)}";
            }

            // IsCineSeries hands scroll updates to UpdateSliceScroll; other series set the scroll
            // bar directly here.
            if (IsCineSeries(vs))
            {
                UpdateSliceScroll(vs);
            }
            else
            {
                vs.isTracking = true;
                try
                {
                    if (vs.scrollBar != null)
                    {
                        // With isDirtyFlag on a non-cine series the position is mirrored, for
                        // example Maximum 99 and imageIndex 10 give 89. The value is written only
                        // when it differs by more than 0.1.
                        double value = isCine ? vs.trackIndex : vs.imageIndex;
                        if (vs.isDirtyFlag && !isCine)
                            value = vs.scrollBar.Maximum - value;
                        if (Math.Abs(vs.scrollBar.Value - value) > 0.1)
                            vs.scrollBar.Value = value;
                    }
                }
                finally { vs.isTracking = false; }
            }

            RefreshAnnotations(vs);
            try
            {
                // Geometry load failures are ignored, so the previous geometry stays in place.
                if (!string.IsNullOrEmpty(filePath))
                    vs.Geometry = ImageGeometry.LoadFromFile(filePath);
            }
            catch { }

            // Intersection lines are redrawn only when the lines checkbox is checked, unlike
            // ShowSeriesAsync, which always redraws them.
            if (LinesCheckBox?.IsChecked == true)
                RedrawIntersectionLines();
            if (IsCursor3DMode && CursorPatientPoint != null)
                PlaceCrosshairForTile(vs);
        }

        /// <summary>
        /// Puts series into slot selectedIndex and then works on the current cell. sliceIndex is
        /// clamped to the series, so -3 becomes 0. The ongoing drag state is passed to
        /// ShowSeriesAsync as explicitWl.
        /// </summary>
        private async Task LoadInstanceAsync(DicomSeries series, int sliceIndex)
        {
            await SelectSeriesAtAsync(selectedIndex, series);

            var viewer = GetCurrentCell();
            if (viewer.series == null || viewer.series.Count == 0)
                return;

            viewer.imageIndex = Math.Clamp(sliceIndex, 0, viewer.series.Count - 1);
            await ShowSeriesAsync(viewer, viewer.isDragging);
            UpdateSliceScroll(viewer);
            UpdateCineVisibility();
        }
    }
}

/*
 * Loads a licensed session or a source folder into the main window, builds key-image thumbnails
 * and opens key-image series, and finishes mouse drags and wheel input on a viewer pane. A folder
 * load scans the path, merges the found studies into loadedStudies by study UID, rebuilds
 * loadedSeries and shows the first series in the requested slot. Mouse-up reads and resets the
 * shared dragMode, DragPane, PointMarker, measureLine and AnchorPoint fields left by an earlier
 * drag. Each status message comes from Localizer.Choose with two string-table variants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    /// <summary>
    /// Builds the thumbnail of a key image from its source frame; failures leave the thumbnail unchanged.
    /// </summary>
    private async Task SaveKeyImageAsync(KeyImage2 keyImage)
    {
        try
        {
            // An out-of-range index returns before any loading. For example, index 5 with 5
            // instances keeps the old thumbnail.
            if (keyImage.ImageIndex < 0 || keyImage.ImageIndex >= keyImage.Series.Instances.Count)
            {
                return;
            }
            string filePath = keyImage.Series.Instances[keyImage.ImageIndex].FilePath;
            // With no loading profile, the local cache is used.
            string localPath = FileCache.ResolveLocalPath(filePath, loadingProfile?.UseLocalCache ?? true);
            DicomImageLoader.LoadedImage image = await imageLoader.LoadImageAsync(localPath, null, null, default, keyImage.FrameIndex);
            if (image != null)
            {
                // Orientation is worked out from geometry read from the same local file, starting
                // from no flips and zero rotation, so the thumbnail is flipped and rotated to
                // match that file.
                var (flipHorizontal, flipVertical, rotation) = ImageGeometry.FindBestOrientation(ImageGeometry.LoadFromFile(localPath), false, false, 0);
                keyImage.Thumbnail = CreateFlippedThumbnail(image.Bitmap, flipHorizontal, flipVertical, rotation);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Elements that disc mode hides. This window's markup names none of them, so they stay null
    /// and ActivateLicensedSession skips them.
    /// </summary>
    private UIElement ayg, avt;

    private async void ActivateLicensedSession()
    {
        // Without an active license nothing changes, not even the title.
        if (!LicenseManager.IsActive)
        {
            return;
        }
        try
        {
            Title = StringTable.qfy();
            // This inner try lets a failure while hiding elements pass without stopping the
            // session load below.
            try
            {
                if (ayg != null)
                {
                    ayg.Visibility = Visibility.Collapsed;
                }
                if (avt != null)
                {
                    avt.Visibility = Visibility.Collapsed;
                }
            }
            catch
            {
            }
            string sessionPath = LicenseManager.gem();
            // A null session path puts a message in the status bar and ends before any folder is
            // loaded.
            if (sessionPath == null)
            {
                statusText.Text = Localizer.Choose(StringTable.qfz(), StringTable.qga());
                return;
            }
            statusText.Text = Localizer.Choose(StringTable.qgb(), StringTable.qgc());
            await LoadFolderAsync(sessionPath, true);
            // These two status updates run only after LoadFolderAsync completes without throwing.
            statusText.Text = Localizer.Choose(StringTable.qgd(), StringTable.qge());
            SetStatusText(false, Localizer.Choose(StringTable.qgf(), StringTable.qgg()));
        }
        catch (Exception ex)
        {
            // Any exception from the title, path lookup or folder load ends here, with its message
            // appended to the status text.
            statusText.Text = Localizer.Choose(StringTable.qgh(), StringTable.qgi()) + ex.Message;
        }
    }

    /// <summary>
    /// Scans a source folder, merges the found studies into the study list and shows the first series.
    /// </summary>
    private async Task ApplyFolderChangeAsync(string sourcePath, int slot, bool isRefresh)
    {
        try
        {
            LoadingProfile profile = LoadingProfile.Create(sourcePath, viewerSettings);
            new DicomImageLoader(profile.DecodeConcurrency).ApplySettings(profile);
            if (!isRefresh)
            {
                SetStatusText(true, Localizer.Choose(StringTable.qgj(), StringTable.qgk()) + profile.Describe());
            }
            // Only a first load reports scan progress; a refresh runs without progress messages.
            IProgress<string>? progress = isRefresh ? null : new Progress<string>(ShowDebugMessage);
            IReadOnlyList<StudyViewModel> studies;
            if (isRefresh)
            {
                // A refresh reuses a per-path scan dictionary with case-insensitive keys, created
                // empty on the first refresh of that path, so every later refresh of the same path
                // passes the same dictionary.
                if (!folderScanCache.TryGetValue(sourcePath, out var scanned))
                {
                    folderScanCache[sourcePath] = scanned = new Dictionary<string, DicomFileScanner.ScanResult>(StringComparer.OrdinalIgnoreCase);
                }
                studies = await seriesLoader.LoadStudiesWithCacheAsync(sourcePath, scanned, profile, CancellationToken.None);
            }
            else
            {
                studies = await seriesLoader.LoadStudiesAsync(sourcePath, progress, CancellationToken.None, profile, null);
            }
            // Video studies are dropped before merging.
            List<StudyViewModel> newStudies = studies.Where(DelegateCache.Instance.IsNotVideoStudyB).ToList();
            // When nothing remains, loadedStudies is left unchanged; only a first load reports
            // this.
            if (newStudies.Count == 0)
            {
                if (!isRefresh)
                {
                    SetStatusText(false, Localizer.Choose(StringTable.qgl(), StringTable.qgm()));
                }
                return;
            }
            // Merging goes by case-insensitive study UID. With loaded A,B and new B',C, thumbnails
            // are copied from B to B', and the list becomes A, B', C: kept studies first, then new
            // ones.
            HashSet<string> studyUids = new HashSet<string>(newStudies.Select(s => s.StudyInstanceUid), StringComparer.OrdinalIgnoreCase);
            CopyThumbnailsBetweenStudies(loadedStudies.Where(s => studyUids.Contains(s.StudyInstanceUid)), newStudies);
            List<StudyViewModel> merged = loadedStudies.Where(s => !studyUids.Contains(s.StudyInstanceUid)).ToList();
            merged.AddRange(newStudies);
            loadedStudies = merged;
            // loadedSeries is rebuilt from the merged studies before positions, the study list and
            // key images are refreshed.
            loadedSeries = loadedStudies.SelectMany(s => s.Series).ToList();
            RebindPositions();
            RefreshStudyList(true, isRefresh);
            ResolveKeyImages();
            StudyViewModel firstStudy = newStudies[0];
            DicomSeries? firstSeries = firstStudy.Series.FirstOrDefault(DelegateCache.Instance.IsNotExternalVideoC);
            // With no non-video series, or a slot outside viewers, no series is selected.
            if (firstSeries != null && slot >= 0 && slot < viewers.Count)
            {
                ViewState view = viewers[slot];
                bool sameStudy = view.series != null && FindStudyForSeries(view.series)?.StudyInstanceUid == firstStudy.StudyInstanceUid;
                // A refresh only fills an empty slot. A first load replaces the slot's series
                // unless that series already belongs to the same study.
                if (isRefresh ? view.series == null : !sameStudy)
                {
                    await SelectSeriesAtAsync(slot, firstSeries);
                }
            }
            if (!isRefresh)
            {
                SetStatusText(false, Localizer.Choose(
                    $"{StringTable.qeb()}{loadedStudies.Count}{StringTable.qec()}{loadedSeries.Count}{StringTable.qgn()}",
                    $"{loadedStudies.Count}{StringTable.qee()}{loadedSeries.Count}{StringTable.qgo()}"));
            }
            // Background work is started without awaiting it, so this method returns while it
            // runs.
            RunBackgroundWorkAsync(CancellationToken.None, profile);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported in the status bar in both modes.
            SetStatusText(false, Localizer.Choose(StringTable.mrr(), StringTable.qfa()));
        }
        catch (Exception ex) when (isRefresh)
        {
            // Refresh errors go only to the status text; first-load errors also show a dialog with
            // the exception type, message and any inner message.
            statusText.Text = Localizer.Choose(StringTable.qgp(), StringTable.qgq()) + ex.Message;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.GetType().Name + StringTable.GetString130() + ex.Message + (ex.InnerException != null ? StringTable.GetString130() + ex.InnerException.Message : StringTable.GetString15()), Localizer.Choose(StringTable.qgr(), StringTable.qgs()));
            SetStatusText(false, Localizer.Choose(StringTable.qfd(), StringTable.qfe()) + ex.Message);
        }
    }

    /// <summary>
    /// Ends the current drag: window/level, ellipse, freehand or arrow measurement.
    /// </summary>
    private async void HandleMouseUpAsync(ViewState view, MouseButtonEventArgs e)
    {
        // The mode is read and reset first, so dragMode already reads None while the awaits below
        // are pending.
        DragMode mode = dragMode;
        dragMode = DragMode.None;
        if (view.frameBorder.IsMouseCaptured)
        {
            view.frameBorder.ReleaseMouseCapture();
        }
        // Ellipse, freehand and arrow drags started in another pane are finished in DragPane,
        // whose capture is also released. A window/level drag finishes on the pane that raised the
        // event.
        bool redirect = DragPane != null && DragPane != view;
        if (redirect)
        {
            redirect = mode == DragMode.Ellipse || mode == DragMode.Freehand || mode == DragMode.Arrow;
        }
        if (redirect)
        {
            view = DragPane!;
            if (view.frameBorder.IsMouseCaptured)
            {
                view.frameBorder.ReleaseMouseCapture();
            }
        }
        if (mode == DragMode.Wwwc)
        {
            // Window/level redraws this pane. When IsPrimaryOptionChecked is set, the result is
            // also passed on through PropagateWindowLevelAsync.
            view.isDragging = true;
            await ShowSeriesAsync(view, true);
            if (IsPrimaryOptionChecked)
            {
                await PropagateWindowLevelAsync(view);
            }
        }
        else if (mode == DragMode.Ellipse && PointMarker != null)
        {
            double left = Canvas.GetLeft(PointMarker);
            double top = Canvas.GetTop(PointMarker);
            // An unset Canvas position reads as NaN and is treated as 0.
            if (double.IsNaN(left))
            {
                left = 0;
            }
            if (double.IsNaN(top))
            {
                top = 0;
            }
            double width = PointMarker.Width;
            double height = PointMarker.Height;
            try
            {
                view.canvas.Children.Remove(PointMarker);
            }
            catch
            {
            }
            PointMarker = null;
            view.dragEnd = null;
            // A box under 5 in either dimension counts as a click. For example, a 3×40 box places
            // a mean marker at AnchorPoint, or at the pointer if none was stored. A point outside
            // the image only sets a status message.
            if (width < 5 || height < 5)
            {
                Point point = AnchorPoint ?? e.GetPosition(view.canvas);
                if (TryViewportToImage(view, point.X, point.Y, out double imageX, out double imageY))
                {
                    DrawMeanMarker(view, point, imageX, imageY);
                }
                else
                {
                    statusText.Text = Localizer.Choose(StringTable.mmq(), StringTable.mmr());
                }
            }
            else
            {
                try
                {
                    // Statistics errors go to the status text instead of escaping this async void
                    // handler.
                    DrawEllipseStatistics(view, left, top, width, height);
                }
                catch (Exception ex)
                {
                    statusText.Text = Localizer.Choose(StringTable.qgt(), StringTable.qgu()) + ex.Message;
                }
            }
            // AnchorPoint is cleared after both the marker and statistics branches.
            AnchorPoint = null;
        }
        else if (mode == DragMode.Freehand)
        {
            FinishFreehand(view);
        }
        else if (mode == DragMode.Arrow && measureLine != null && view.dragStart.HasValue)
        {
            double x1 = measureLine.X1;
            double y1 = measureLine.Y1;
            double x2 = measureLine.X2;
            double y2 = measureLine.Y2;
            try
            {
                view.canvas.Children.Remove(measureLine);
            }
            catch
            {
            }
            measureLine = null;
            view.dragStart = null;
            double dx = x2 - x1;
            double dy = y2 - y1;
            // The squared length is compared with 25, so the arrow must be at least 5 long. For
            // example, dx 3 and dy 4 give 25 and draw the arrow; shorter drags only set a status
            // message.
            if (dx * dx + dy * dy >= 25)
            {
                DrawArrow(view, new Point(x1, y1), new Point(x2, y2));
            }
            else
            {
                statusText.Text = Localizer.Choose(StringTable.qgv(), StringTable.qgw());
            }
        }
        // DragPane is cleared for every mode, including None.
        DragPane = null;
    }

    /// <summary>
    /// Mouse wheel: Ctrl zooms the viewport, otherwise steps through the slices.
    /// </summary>
    private async void HandleMouseWheelAsync(ViewState view, MouseWheelEventArgs e)
    {
        // While a dialog is open, the wheel is consumed and nothing else changes.
        if (IsDialogOpen)
        {
            statusText.Text = Localizer.Choose(StringTable.lqa(), StringTable.lqb());
            e.Handled = true;
            return;
        }
        ApplyCellState(view.slotIndex);
        if (CursorPatientPoint != null)
        {
            ResetViewportOverlays();
        }
        // Only Control on its own zooms; Ctrl+Shift falls through to slice stepping.
        if (Keyboard.Modifiers == ModifierKeys.Control)
        {
            // Each event zooms by 10% whatever the size of Delta, clamped to 0.05–30. For example,
            // 29×1.1 = 31.9 becomes 30.
            view.zoom = Math.Clamp(view.zoom * (e.Delta > 0 ? 1.1 : 0.9), 0.05, 30.0);
            ApplyTransforms(view);
            if (IsSecondaryOptionChecked)
            {
                PropagateSeriesState(view);
            }
            e.Handled = true;
            return;
        }
        // Wheel down (negative Delta) moves forward one slice. The event is marked handled only
        // when StepSliceAsync returns true.
        if (await StepSliceAsync(view, e.Delta < 0 ? 1 : -1))
        {
            e.Handled = true;
        }
    }

    private async Task LoadSeriesImagesAsync(DicomSeries series)
    {
        // The series is shown in the currently selected slot.
        await SelectSeriesAtAsync(selectedIndex, series);
    }

    /// <summary>
    /// Opens the key-image series of the study that holds the given key image, positioned on that image.
    /// </summary>
    private async Task ApplyKeyImageAsync(KeyImage2 keyImage)
    {
        // Playback and media are stopped before the lookup, even when no study is found.
        StopPlayback();
        UnloadMedia();
        StudyViewModel study = FindStudyForKey(keyImage.Series);
        if (study == null || study.KeyImages.Count == 0)
        {
            return;
        }
        // A key image missing from the study list gives -1, which becomes 0.
        int index = Math.Max(0, study.KeyImages.IndexOf(keyImage));
        DicomSeries keySeries = CreateKeySeries(study);
        // The index is clamped to the key series. For example, 7 with 5 entries becomes 4, and an
        // empty series gives 0.
        index = Math.Min(index, Math.Max(0, keySeries.Count - 1));
        await LoadInstanceAsync(keySeries, index);
        // The status shows the 1-based position and the series count.
        statusText.Text = Localizer.Choose(
            $"{StringTable.qgx()}{index + 1}{StringTable.GetString252()}{keySeries.Count}",
            $"{StringTable.qgy()}{index + 1}{StringTable.GetString252()}{keySeries.Count}");
    }
}

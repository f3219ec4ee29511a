/*
 * Implements the main window's viewer actions: applying a window level/width preset to the current
 * cell, changing the grid layout while keeping each cell's series and slice, drawing a fused
 * fixed/moving overlay, loading a series into a cell, and exporting the loaded studies to a
 * folder. Several actions call PushUndoState before they change a cell, then redraw it through
 * ShowSeriesAsync. Cells are held in the shared viewers list, in grid order. FixedImage,
 * MovingImage and movingImageIndex keep their values between fusion calls, so the moving slice is
 * reloaded only when its index changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Dialogs;
using Imaging;
using Microsoft.Win32;
using Resources;

namespace SyneRen;

internal partial class MainWindow
{
    /// <summary>
    /// Applies a preset window to the current cell and does nothing when that cell has no series.
    /// Setting isDragging marks the cell as having its own window, which ApplyBitmapAsync passes to
    /// the loader only when it is set.
    /// </summary>
    private async Task ShowMessageAsync(double level, double width, string label)
    {
        ViewState slice = GetCurrentCell();
        if (slice.series == null)
            return;

        PushUndoState();
        slice.windowLevel = level;
        // Width is floored at 1, so a zero or negative preset cannot reach the renderer. The
        // status text still shows the width that was requested.
        slice.windowWidth = Math.Max(1.0, width);
        slice.isDragging = true;
        await ShowSeriesAsync(slice, true);

        // The window is copied to other cells only after the current cell has been redrawn.
        if (IsPrimaryOptionChecked)
            await PropagateWindowLevelAsync(slice);

        statusText.Text = string.Concat(
            StringTable.WindowPresetStatusPrefix(),
            label,
            StringTable.WindowPresetStatusLevelPart(),
            level.ToString(StringTable.GetString171()),
            StringTable.WindowPresetStatusWidthPart(),
            width.ToString(StringTable.GetString171()));
    }

    /// <summary>
    /// Carries cells over by position. Going from 2x2 to 1x2 keeps cells 0 and 1 and drops 2 and 3.
    /// Going to a larger grid leaves the added cells empty.
    /// </summary>
    private async Task MoveToIndexAsync(int rows, int columns)
    {
        if (gridRows == rows && gridColumns == columns)
            return;

        PushUndoState();
        // The snapshot is taken before RebuildGrid so the loop below can restore each cell's
        // series and slice index.
        var previous = viewers.Select(v => (v.series, v.imageIndex)).ToList();

        gridRows = rows;
        gridColumns = columns;
        UpdateLabels();
        RebuildGrid();

        for (int i = 0; i < viewers.Count && i < previous.Count; i++)
        {
            // A cell that was empty stays empty and is not rendered.
            if (previous[i].series == null)
                continue;

            viewers[i].series = previous[i].series;
            viewers[i].imageIndex = previous[i].imageIndex;
            await ShowSeriesAsync(viewers[i], false);
        }
    }

    /// <summary>
    /// Shows the cell's fixed slice blended with the matching moving slice and writes the blend and
    /// slice numbers into the cell's corner label.
    /// </summary>
    private async Task ApplyBitmapAsync(ViewState slice, BitmapSource bitmap)
    {
        // Outside the Fuse phase, or with any input missing, the cell is left untouched.
        if (RegistrationPhaseField != RegPhase.Fuse || MovingSeries == null || slice.series == null || bitmap == null)
            return;

        try
        {
            FixedImage = bitmap;
            // The fixed slice's distance from FusedFixedIndex is applied to FusedMovingIndex, so both
            // series step together from their paired positions; the result is clamped to the
            // moving series. Example: imageIndex 12, FusedFixedIndex 10, FusedMovingIndex 5 gives moving
            // slice 7.
            int offset = slice.imageIndex - FusedFixedIndex;
            int targetIndex = Math.Clamp(FusedMovingIndex + offset, 0, MovingSeries.Count - 1);

            if (MovingImage == null || targetIndex != movingImageIndex)
            {
                string path = FileCache.ResolveLocalPath(MovingSeries.Instances[targetIndex].FilePath, loadingProfile?.UseLocalCache ?? true);
                // An explicit window is passed only when the cell has one. Otherwise both values
                // are null.
                double? width = slice.isDragging ? slice.windowWidth : null;
                double? level = slice.isDragging ? slice.windowLevel : null;

                // The load is cancelled after 20 seconds. When no bitmap comes back, the method
                // returns before composing, so the preview keeps its previous image.
                using (var cancelSource = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                {
                    var loaded = await imageLoader.LoadImageAsync(path, width, level, cancelSource.Token, 0);
                    if (loaded?.Bitmap == null)
                        return;

                    MovingImage = loaded.Bitmap;
                    // movingImageIndex is updated only after a successful load, so a failed load
                    // retries next time.
                    movingImageIndex = targetIndex;
                }
            }

            slice.previewImage.Source = ImageComposer.Compose(FixedImage, MovingImage, fuseBlendWeight, MatchOffsetX, MatchOffsetY);

            if (slice.bottomLeftText != null)
            {
                // With fuseBlendWeight 0.3 the label shows 70 and 30. Slice numbers are shown
                // 1-based, so index 12 appears as 13.
                slice.bottomLeftText.Text = string.Concat(
                    StringTable.FusionLabelPrefix(),
                    (100.0 * (1.0 - fuseBlendWeight)).ToString(StringTable.GetString171()),
                    StringTable.FusionLabelBlendPart(),
                    (100.0 * fuseBlendWeight).ToString(StringTable.GetString171()),
                    StringTable.FusionLabelFixedIndexPart(),
                    (slice.imageIndex + 1).ToString(),
                    StringTable.FusionLabelMovingIndexPart(),
                    (movingImageIndex + 1).ToString());
            }
        }
        catch (Exception ex)
        {
            // An exception from loading or composing is shown in the status bar rather than passed
            // to the caller.
            statusText.Text = Localizer.Choose(StringTable.FusionErrorPrefixA(), StringTable.FusionErrorPrefixB()) + ex.Message;
        }
    }

    /// <summary>
    /// Puts a series into the cell at index. External videos are handed to the media player. Other
    /// series first try to restore a saved position; failing that, the cell is reset and drawn from
    /// its first image.
    /// </summary>
    private async Task SelectSeriesAtAsync(int index, DicomSeries series)
    {
        var context = new SelectionContext { Series = series, Owner = this };

        CloseActiveDialog();
        StopPlayback();
        // Media is unloaded only for non-video series; video series load their file through
        // LoadFile instead.
        if (!context.Series.IsExternalVideo)
            UnloadMedia();

        if (context.Series.IsExternalVideo)
        {
            // The cell is assigned only for a valid index, but the video file is loaded even when
            // the index is out of range.
            if (index >= 0 && index < viewers.Count)
            {
                viewers[index].series = context.Series;
                ApplyCellState(index);
            }

            if (!string.IsNullOrEmpty(context.Series.ExternalVideoPath))
                LoadFile(context.Series.ExternalVideoPath);

            UpdateCineVisibility();
            return;
        }

        if (index < 0 || index >= viewers.Count)
            return;

        ViewState slice = viewers[index];

        // When IsSelecting is false, a saved entry for this series, or failing that one keyed by
        // its study's group key, is restored through ApplyPositionAsync. The method then returns
        // without resetting the cell.
        if (!IsSelecting)
        {
            var closure = new SelectionClosure { Context = context };
            SeriesEntry entry = annotations.FirstOrDefault(closure.Context.IsSeries);
            if (entry != null)
            {
                await ApplyPositionAsync(index, entry, closure.Context.Series);
                return;
            }

            StudyViewModel study = FindStudyForSeries(closure.Context.Series);
            closure.Uid = study != null ? StudyGroupKey(study) : null;
            if (!string.IsNullOrEmpty(closure.Uid))
            {
                SeriesEntry match = annotations.FirstOrDefault(closure.HasUid);
                if (match != null)
                {
                    await ApplyPositionAsync(index, match, closure.Context.Series);
                    return;
                }
            }
        }

        if (!IsSelecting)
            SaveSelectedState();

        // Undo is recorded only when a series is replaced, so filling an empty cell adds no undo
        // step.
        if (slice.series != null)
            PushUndoState();

        slice.series = context.Series;
        slice.imageIndex = 0;
        slice.trackIndex = 0;
        slotStartSlices[slice.slotIndex] = 0;
        // A cine series gets at least one frame even when NumberOfFrames is 0 or negative. Any
        // other series has exactly one frame.
        slice.frameCount = context.Series.IsCine ? Math.Max(1, context.Series.NumberOfFrames) : 1;
        slice.isDragging = false;
        slice.zoom = 1.0;
        slice.panX = slice.panY = 0.0;
        slice.phase = 0;
        slice.isLoaded = slice.isBusy = slice.isReady = false;
        ResetAnnotations(slice, false);
        ResetViewportOverlays();
        ApplyCellState(index);
        // isMarked is cleared before rendering, and orientation is applied afterward only if it is
        // still false.
        slice.isMarked = false;

        await ShowSeriesAsync(slice, false);

        if (!slice.isMarked)
            ApplyOrientation(slice);

        UpdateCineVisibility();

        // The thumbnail update, 3D-cursor refresh aside, and cine start are skipped while
        // IsSelecting is true.
        if (!IsSelecting)
            AddOrUpdateThumbnail(slice);

        if (IsCursor3DMode)
            RefreshComparisonCandidates();

        if (!IsSelecting)
            MaybeStartCine(slice);
    }

    /// <summary>
    /// Exports every loaded study into a new path under a folder the user picks. The path name
    /// holds the first study's patient name and the current time. Progress is reported, and the
    /// result is shown when the export finishes.
    /// </summary>
    private async void OnRefreshAsync(object sender, RoutedEventArgs e)
    {
        if (!LicenseGate.IsLicensedOrPrompt(this))
            return;

        if (loadedStudies == null || loadedStudies.Count == 0)
        {
            MessageBox.Show(
                Localizer.Choose(StringTable.ExportNoStudiesMessageA(), StringTable.ExportNoStudiesMessageB()),
                Localizer.Choose(StringTable.ExportCaptionA(), StringTable.ExportCaptionB()));
            return;
        }

        var dialog = new OpenFolderDialog
        {
            Title = Localizer.Choose(StringTable.ExportFolderTitleA(), StringTable.ExportFolderTitleB())
        };
        if (!dialog.ShowDialog().GetValueOrDefault())
            return;

        string folder = dialog.FolderName;
        string patientName = StringTable.ExportDefaultPatientName();
        // If anything fails while cleaning the name, the default name from the string table is
        // kept.
        try
        {
            string name = loadedStudies[0].PatientName;
            if (!string.IsNullOrWhiteSpace(name))
            {
                // Each character that is invalid in a file name becomes '_', then the name is
                // trimmed and cut to 40 characters. For example, "A:B " becomes "A_B".
                foreach (char invalid in Path.GetInvalidFileNameChars())
                    name = name.Replace(invalid, '_');

                patientName = name.Trim();
                if (patientName.Length > 40)
                    patientName = patientName.Substring(0, 40);
            }
        }
        catch
        {
        }

        string stamp = DateTime.Now.ToString(StringTable.ExportTimestampFormat());
        // The path is the folder plus a prefix, the cleaned name, a separator and the timestamp.
        string filePath = Path.Combine(folder, string.Concat(StringTable.ExportFolderPrefix(), patientName, StringTable.FileNameSeparator(), stamp));

        try
        {
            SetStatusText(true, Localizer.Choose(StringTable.ExportRunningStatusA(), StringTable.ExportRunningStatusB()));
            // Because this Progress is created on the UI thread, its reports are posted back to
            // that thread, so ShowErrorMessage can update controls.
            var progress = new Progress<string>(ShowErrorMessage);
            string result = await ViewerExporter.ExportSeriesAsync(filePath, loadedStudies.ToList(), progress, default);

            SetStatusText(false, Localizer.Choose(StringTable.ExportDoneStatusA(), StringTable.ExportDoneStatusB()));
            MessageBox.Show(
                string.Concat(
                    Localizer.Choose(StringTable.ExportDoneMessageA(), StringTable.ExportDoneMessageB()),
                    filePath,
                    Localizer.Choose(
                        string.Concat(StringTable.ExportResultPrefixA(), result, StringTable.ExportResultSuffixA()),
                        string.Concat(StringTable.ExportResultPrefixB(), result, StringTable.ExportResultSuffixB()))),
                Localizer.Choose(StringTable.ExportDoneCaptionA(), StringTable.ExportDoneCaptionB()));

            try
            {
                // Runs the command from the string table with the export path as its argument.
                // Launch failures are ignored because the export has already succeeded.
                var startInfo = new ProcessStartInfo(StringTable.ExportOpenFolderCommand());
                startInfo.ArgumentList.Add(filePath);
                Process.Start(startInfo);
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            // A failed export clears the running status and shows the exception message in a
            // dialog.
            SetStatusText(false, Localizer.Choose(StringTable.ExportFailedStatusA(), StringTable.ExportFailedStatusB()));
            MessageBox.Show(ex.Message, Localizer.Choose(StringTable.ExportErrorCaptionA(), StringTable.ExportErrorCaptionB()));
        }
    }
}

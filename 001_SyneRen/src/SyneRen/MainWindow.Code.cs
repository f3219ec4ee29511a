/*
 * Keeps the grid of image viewers in step with one another, toggles key images, loads a viewer's
 * image with a fallback search over nearby slices, keeps an undo stack, and accepts dropped files.
 * Scrolling one viewer moves every other viewer that has a series. Viewers in the same study are
 * matched by patient-space position. Viewers in other studies are matched by slice offset from the
 * start slices stored per slot in slotStartSlices. Undo entries come in three kinds, all on one
 * stack, and ApplyUndoAsync restores each kind differently. Most paths end by writing a localized
 * message to statusText.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Resources;
using Dialogs;
using Imaging;

namespace SyneRen
{
    partial class MainWindow
    {
        /// <summary>
        /// Makes every other viewer follow the given one, then renders only the viewers whose slice
        /// changed, all at once. Nothing happens when the viewer has no series or while playback is
        /// active.
        /// </summary>
        private async Task RefreshSeriesAsync(ViewState view)
        {
            if (view.series == null || IsPlaybackActive) return;
            // slotStartSlices holds each slot's starting slice. For viewers showing another study, it
            // is the reference for scrolling by relative offset. A slot's first value is stored
            // only when it is missing, so later scrolling measures from that origin.
            if (slotStartSlices.Count == 0)
                SaveSliceIndices();
            if (!slotStartSlices.ContainsKey(view.slotIndex))
                slotStartSlices[view.slotIndex] = view.imageIndex;

            var geometry = view.Geometry;
            // The stored geometry is reloaded from the image file only when it is missing or
            // invalid and a path is known. It is read again on the next line because the property
            // may now hold a new object.
            if (geometry == null || !geometry.Valid)
            {
                if (!string.IsNullOrEmpty(view.filePath))
                    view.Geometry = ImageGeometry.LoadFromFile(view.filePath);
            }
            geometry = view.Geometry;
            // The image centre in patient coordinates is used when geometry is valid; otherwise
            // the volume mapper's sample for the current index is used, and that may still be
            // null.
            double[] position = geometry != null && geometry.Valid ? geometry.ImageCenter() : null;
            if (position == null)
                position = GetVolumeMapper(view.series).GetSample(view.imageIndex);

            var changed = new List<ViewState>();
            foreach (var other in viewers)
            {
                if (ReferenceEquals(other, view) || other.series == null || other.series.Count == 0) continue;
                int target;
                if (IsSameStudy(view.series, other.series))
                {
                    // In the same study the shared position is mapped to the other series' index.
                    // Without a position, the same index number is used.
                    target = position != null
                        ? GetVolumeMapper(other.series).GetIndex(position)
                        : view.imageIndex;
                }
                else
                {
                    // The other viewer's start slice is recorded the first time it is seen, so its
                    // origin stays fixed while this viewer keeps scrolling.
                    if (!slotStartSlices.ContainsKey(other.slotIndex))
                        slotStartSlices[other.slotIndex] = other.imageIndex;
                    int origin = slotStartSlices.TryGetValue(view.slotIndex, out var saved) ? saved : view.imageIndex;
                    int otherOrigin = slotStartSlices[other.slotIndex];
                    int? match = FindMatchingSlice(view, origin, other, otherOrigin);
                    // FindMatchingSlice takes priority; if it returns null, the other viewer moves
                    // by the same offset. Example: origin 10, current 14, other origin 3, giving
                    // target 3 + (14 - 10) = 7.
                    target = match ?? otherOrigin + (view.imageIndex - origin);
                }
                // Keeps the target inside the other series, so an offset that runs past either end
                // stops at slice 0 or Count - 1.
                target = Math.Clamp(target, 0, other.series.Count - 1);
                // A viewer that still has no image is also queued, so empty panes get drawn even
                // when the index is unchanged; trackIndex restarts at 0 whenever a viewer is
                // queued.
                if (target != other.imageIndex || other.previewImage.Source == null)
                {
                    other.imageIndex = target;
                    other.trackIndex = 0;
                    changed.Add(other);
                }
            }
            if (changed.Count == 0) return;

            try
            {
                // Any exception from the renders is swallowed, so a failed frame never reaches the
                // caller.
                await Task.WhenAll(changed.Select(RenderFrameAsync));
            }
            catch { }
        }

        /// <summary>
        /// Copies the origin viewer's width and level to each other viewer that has a series,
        /// redrawing them one at a time. Setting isDragging makes the loader in this file pass
        /// those values on and keep them, instead of taking the image's own window.
        /// </summary>
        private async Task PropagateWindowLevelAsync(ViewState origin)
        {
            foreach (var view in viewers)
            {
                if (ReferenceEquals(view, origin) || view.series == null) continue;
                view.windowWidth = origin.windowWidth;
                view.windowLevel = origin.windowLevel;
                view.isDragging = true;
                await ShowSeriesAsync(view, true);
            }
        }

        /// <summary>
        /// Takes one of two paths. If the viewer shows a series found in seriesCache, the key image
        /// at that index is removed from its study. Otherwise the current frame is toggled in the
        /// matching study's key image list: it is removed if present and added if not.
        /// </summary>
        private async void ToggleKeyImageAsync(ViewState view)
        {
            var filter = new FrameRangeFilter();
            filter.Frame = view;
            if (filter.Frame.series != null && seriesCache.TryGetValue(filter.Frame.series, out var cached))
            {
                int index = filter.Frame.imageIndex;
                // An index outside the cached series leaves everything unchanged and sets no
                // status text.
                if (index < 0 || index >= cached.Series.Count) return;
                var keyImage = cached.Series[index];
                var study = cached.Study;
                study.KeyImages.Remove(keyImage);
                // The removal message gets an extra note when the removed key image had already
                // been saved.
                statusText.Text = Localizer.Choose(StringTable.KeyImageRemovedA(), StringTable.KeyImageRemovedB())
                    + (keyImage.IsSaved
                        ? Localizer.Choose(StringTable.KeyImageSavedNoteA(), StringTable.KeyImageSavedNoteB())
                        : StringTable.GetString15());
                // After removal the viewer shows the key image now at the same position, clamped
                // to the new count. Example: removing index 4 of 5 gives Min(4, 3) = 3, the last
                // one. When none remain, the source series instance of the removed image is loaded
                // instead.
                if (study.KeyImages.Count > 0)
                    await ApplyKeyImageAsync(study.KeyImages[Math.Min(index, study.KeyImages.Count - 1)]);
                else
                    await LoadInstanceAsync(keyImage.Series, keyImage.ImageIndex);
                RefreshAllLabels();
                return;
            }

            // External video, empty series and missing series cannot hold key images, so only a
            // status message is shown.
            if (filter.Frame.series == null || filter.Frame.series.IsExternalVideo || filter.Frame.series.Count == 0)
            {
                statusText.Text = Localizer.Choose(StringTable.NoImageForKeyA(), StringTable.NoImageForKeyB());
                return;
            }
            var target = FindStudyForKey(filter.Frame.series);
            // A series with no study found is ignored without any message.
            if (target == null) return;
            // The filter holds the slice index and the frame index of the viewer. The first key
            // image its MatchesFrameRange accepts counts as this frame's existing entry.
            filter.StartIndex = filter.Frame.imageIndex;
            filter.EndIndex = GetFrameIndex(filter.Frame);
            var existing = target.KeyImages.FirstOrDefault(filter.MatchesFrameRange);
            if (existing != null)
            {
                target.KeyImages.Remove(existing);
                statusText.Text = Localizer.Choose(StringTable.KeyImageRemovedA(), StringTable.KeyImageRemovedB())
                    + (existing.IsSaved
                        ? Localizer.Choose(StringTable.KeyImageSavedNote2A(), StringTable.KeyImageSavedNote2B())
                        : StringTable.GetString15());
            }
            else
            {
                var added = new KeyImage2
                {
                    Series = filter.Frame.series,
                    ImageIndex = filter.StartIndex,
                    FrameIndex = filter.EndIndex
                };
                // The thumbnail is built from the bitmap currently shown, together with the
                // viewer's isLoaded, isBusy and phase flags.
                added.Thumbnail = CreateFlippedThumbnail(filter.Frame.previewImage.Source as BitmapSource,
                    filter.Frame.isLoaded, filter.Frame.isBusy, filter.Frame.phase);
                InsertKeyImageSorted(target, added);
                statusText.Text = Localizer.Choose(
                    StringTable.KeyImageAddedPrefixA() + added.Label + StringTable.KeyImageAddedSuffixA(),
                    StringTable.KeyImageAddedPrefixB() + added.Label + StringTable.KeyImageAddedSuffixB());
            }
            RefreshAllLabels();
        }

        /// <summary>
        /// Tries slices outward from the current index, alternating next and previous, and stops at
        /// the first one that loads. Example: Count 5, start 3 tries 4, 2, 1, 0. The starting index
        /// itself is not tried. Returns false for an empty series or when every candidate fails.
        /// </summary>
        private async Task<bool> TryLoadSeriesAsync(ViewState view, bool preserveWindow, CancellationToken token)
        {
            if (view.series == null || view.series.Count == 0) return false;
            int start = view.imageIndex;
            for (int step = 1; step < view.series.Count; step++)
            {
                foreach (int candidate in new[] { start + step, start - step })
                {
                    if (candidate < 0 || candidate >= view.series.Count) continue;
                    // Cancellation is checked outside the try block, so it ends the whole search
                    // instead of being skipped like a failed candidate.
                    token.ThrowIfCancellationRequested();
                    string filePath = view.series.Instances[candidate].FilePath;
                    try
                    {
                        // The viewer's window values are passed only when they must be kept.
                        // Otherwise null is passed, and the image's own width and center are
                        // adopted below.
                        double? width = preserveWindow || view.isDragging ? view.windowWidth : null;
                        double? level = preserveWindow || view.isDragging ? view.windowLevel : null;
                        var image = await imageLoader.LoadImageAsync(filePath, width, level, token, 0);
                        // A null image or any exception moves on to the next candidate.
                        if (image == null) continue;

                        view.imageIndex = candidate;
                        view.filePath = filePath;
                        BitmapSource bitmap = image.Bitmap;
                        // When isReady is set, the shown bitmap is the colour-inverted copy.
                        if (view.isReady)
                            bitmap = InvertColors(bitmap);
                        LoadPixelData(view, image);
                        view.previewImage.Source = bitmap;
                        ApplyTransforms(view);
                        if (!preserveWindow && !view.isDragging)
                        {
                            view.windowWidth = image.WindowWidth;
                            view.windowLevel = image.WindowCenter;
                        }

                        // hasFocus records whether the file provided pixel spacing.
                        var (spacingX, spacingY, hasSpacing) = PixelSpacingReader.ReadPixelSpacing(filePath);
                        view.scaleX = spacingX;
                        view.scaleY = spacingY;
                        view.hasFocus = hasSpacing;

                        // A single-frame, non-cine image shows "index/count" with the series
                        // number. Otherwise the frame label uses the image's frame count for cine
                        // series, or the larger of the image and viewer frame counts.
                        view.topLeftText.Text = !view.series.IsCine && image.NumberOfFrames <= 1
                            ? $"{StringTable.ImageLabelPrefix()}{view.imageIndex + 1}{StringTable.GetString252()}{view.series.Count}{StringTable.SeriesNumberSeparator()}{image.SeriesNumber}"
                            : FormatImageLabel(view, IsCineSeries(view) ? image.NumberOfFrames : Math.Max(image.NumberOfFrames, view.frameCount))
                              + StringTable.SeriesNumberSeparator() + image.SeriesNumber;

                        string title = ResolveSeriesTitle(view, image.SeriesDescription);
                        // Blank overlay fields are dropped before joining, so missing patient or
                        // study data leaves no empty separators.
                        view.topRightText.Text = string.Join(StringTable.GetString130(), new[]
                        {
                            BuildOverlayText(image.PatientName, image.PatientAge, image.PatientSex),
                            TextSanitizer.SanitizeText(image.PatientId, true),
                            TextSanitizer.SanitizeText(image.StudyDate, true),
                            TextSanitizer.SanitizeText(image.InstitutionName, true),
                            TextSanitizer.SanitizeText((image.Modality + StringTable.GetString323() + title).Trim(), true)
                        }.Where(DelegateCache.Instance.IsNonBlank));
                        view.bottomLeftText.Text = $"{StringTable.WindowLevelLabel()}{Math.Round(view.windowLevel)}{StringTable.WindowWidthLabel()}{Math.Round(view.windowWidth)}";
                        view.bottomRightText.Text = title;
                        statusText.Text = $"{view.series.Description}{StringTable.GetString181()}{view.imageIndex + 1}{StringTable.GetString252()}{view.series.Count}";
                        UpdateSliceScroll(view);
                        UpdateLabelText(view);
                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }

        /// <summary>
        /// Records the grid layout and every viewer's display state, so undo can put them back.
        /// </summary>
        private void PushUndoState()
        {
            // The layout reuses general-purpose fields: start is the row count, end the column
            // count, step the selected cell, isReversed the 3D cursor mode and values the cursor
            // point. ApplyUndoAsync reads them back with the same mapping.
            var layout = new ImageHandle { start = gridRows, end = gridColumns, step = selectedIndex, isReversed = IsCursor3DMode, values = CursorPatientPoint };
            foreach (var view in viewers)
            {
                // The snapshot fields map as x to zoom, y to panX, width to panY, height to window
                // width and level to window level. The restore loop relies on this exact mapping.
                layout.slices.Add(new CellSnapshot
                {
                    series = view.series,
                    index = view.imageIndex,
                    x = view.zoom,
                    y = view.panX,
                    width = view.panY,
                    height = view.windowWidth,
                    level = view.windowLevel,
                    isActive = view.isDragging,
                    isVisible = view.isLoaded,
                    isSelected = view.isBusy,
                    isLocked = view.isReady,
                    slot = view.phase,
                });
            }
            undoStack.Push(new UndoEntry { Kind = UndoKind.State, Target = layout, Position = selectedIndex });
        }

        /// <summary>
        /// Marks the start of a measurement on a viewer: undo removes every annotation attached
        /// after this point (their ids are above the stamp).
        /// </summary>
        private void PushUndoMeasurement(ViewState view)
        {
            // With no viewer given, the selected cell index is stored as the target.
            undoStack.Push(new UndoEntry { Kind = UndoKind.Measurement, Position = view?.slotIndex ?? selectedIndex, Stamp = LastAnnotationId });
        }

        private void PushUndoAction(Action revert, string description)
        {
            // This entry carries its own revert delegate and the status text to show once it runs.
            undoStack.Push(new UndoEntry { Kind = UndoKind.MeasRevert, Revert = revert, Description = description });
        }

        /// <summary>
        /// Pops one entry and handles it by kind. Revert entries run their delegate. Measurement
        /// entries prune newer annotations and clear in-progress drawing. State entries restore the
        /// grid, every viewer and the cursor mode.
        /// </summary>
        private async Task ApplyUndoAsync()
        {
            if (undoStack.Count == 0)
            {
                statusText.Text = Localizer.Choose(StringTable.NothingToUndoA(), StringTable.NothingToUndoB());
                return;
            }
            var entry = undoStack.Pop();
            if (entry.Kind == UndoKind.MeasRevert)
            {
                entry.Revert?.Invoke();
                statusText.Text = entry.Description ?? Localizer.Choose(StringTable.UndoneA(), StringTable.UndoneB());
                return;
            }
            if (entry.Kind == UndoKind.Measurement)
            {
                // If the stored position no longer names a viewer, pruning is skipped, but the
                // tool and drag state are still reset.
                if (entry.Position >= 0 && entry.Position < viewers.Count)
                {
                    var view = viewers[entry.Position];
                    PruneStaleEntries(entry.Stamp);
                    view.dragStart = null;
                    if (measureLine != null)
                    {
                        try
                        {
                            view.canvas.Children.Remove(measureLine);
                        }
                        catch { }
                        measureLine = null;
                    }
                    statusText.Text = Localizer.Choose(StringTable.MeasurementUndoneA(), StringTable.MeasurementUndoneB());
                }
                activeTool = Tool.Select;
                RefreshToolbar();
                dragMode = DragMode.None;
                DragPane = null;
                return;
            }
            // The entry has already been popped here, so a state entry without a layout is
            // discarded.
            if (entry.Target == null)
            {
                statusText.Text = Localizer.Choose(StringTable.NothingToUndoA(), StringTable.NothingToUndoB());
                return;
            }

            // IsRestoringUndo stays set for the whole restore and is cleared in finally, even if a
            // step throws.
            IsRestoringUndo = true;
            try
            {
                var layout = entry.Target;
                // The grid is rebuilt only when the row or column count differs from the saved
                // one.
                bool gridChanged = layout.start != gridRows || !(layout.end == gridColumns);
                gridRows = layout.start;
                gridColumns = layout.end;
                if (frameLabel != null)
                    UpdateLabels();
                if (gridChanged)
                    RebuildGrid();

                // Only as many viewers as both lists hold are restored; any extra viewers keep
                // their current state.
                for (int i = 0; i < Math.Min(viewers.Count, layout.slices.Count); i++)
                {
                    var view = viewers[i];
                    var snapshot = layout.slices[i];
                    view.series = snapshot.series;
                    view.imageIndex = snapshot.index;
                    view.zoom = snapshot.x;
                    view.panX = snapshot.y;
                    view.panY = snapshot.width;
                    view.windowWidth = snapshot.height;
                    view.windowLevel = snapshot.level;
                    view.isDragging = snapshot.isActive;
                    view.isLoaded = snapshot.isVisible;
                    view.isBusy = snapshot.isSelected;
                    view.isReady = snapshot.isLocked;
                    view.phase = snapshot.slot;
                    // The saved isDragging flag is passed on so the reload keeps the restored
                    // window values.
                    if (view.series != null)
                        await ShowSeriesAsync(view, snapshot.isActive);
                    ApplyTransforms(view);
                }

                // Example: with no viewers the selection becomes 0, not -1.
                selectedIndex = Math.Clamp(layout.step, 0, Math.Max(0, viewers.Count - 1));
                UpdateCellBorders();
                // If the selected annotation entry points at a different series from the same
                // study as the current cell, it is moved to the current series and its labels are
                // refreshed.
                if (selectedEntryIndex >= 0 && selectedEntryIndex < annotations.Count)
                {
                    var currentSeries = GetCurrentCell()?.series;
                    if (currentSeries != null)
                    {
                        var seriesEntry = annotations[selectedEntryIndex];
                        if (seriesEntry != null)
                        {
                            var oldSeries = seriesEntry.series;
                            if (oldSeries != null && !ReferenceEquals(oldSeries, currentSeries)
                                && FindStudyForSeries(oldSeries)?.StudyInstanceUid == FindStudyForSeries(currentSeries)?.StudyInstanceUid)
                            {
                                seriesEntry.series = currentSeries;
                                UpdateThumbnailLabels(seriesEntry);
                            }
                        }
                    }
                }

                IsCursor3DMode = layout.isReversed;
                CursorPatientPoint = layout.values;
                // A restored 3D cursor with a point re-syncs all viewers to it; otherwise every
                // crosshair is hidden.
                if (IsCursor3DMode && CursorPatientPoint != null)
                {
                    await SyncViewersToCursorAsync(-1);
                }
                else
                {
                    foreach (var view in viewers)
                        SetCrosshairVisible(view, false);
                }

                if (SelectToolButton != null)
                {
                    SelectToolButton.FontWeight = IsCursor3DMode ? FontWeights.Bold : FontWeights.SemiBold;
                    SelectToolButton.Background = IsCursor3DMode
                        ? new SolidColorBrush(Color.FromRgb(42, 77, 134))
                        : new SolidColorBrush(Color.FromRgb(42, 42, 42));
                    SelectToolButton.BorderBrush = new SolidColorBrush(Color.FromRgb(85, 85, 85));
                    SelectToolButton.BorderThickness = new Thickness(1);
                    SelectToolButton.Foreground = Brushes.White;
                }

                activeTool = Tool.Select;
                try
                {
                    // The owning canvas of the measure line and point marker is not tracked, so
                    // removal is tried on every canvas and failures are ignored.
                    if (measureLine != null)
                    {
                        foreach (var view in viewers)
                        {
                            try
                            {
                                view.canvas.Children.Remove(measureLine);
                            }
                            catch { }
                        }
                        measureLine = null;
                    }
                    if (PointMarker != null)
                    {
                        foreach (var view in viewers)
                        {
                            try
                            {
                                view.canvas.Children.Remove(PointMarker);
                            }
                            catch { }
                        }
                        PointMarker = null;
                    }
                    foreach (var view in viewers)
                    {
                        view.dragStart = null;
                        view.dragEnd = null;
                    }
                    dragMode = DragMode.None;
                    DragPane = null;
                }
                catch { }

                RefreshToolbar();
                statusText.Text = Localizer.Choose(StringTable.LayoutRestoredA(), StringTable.LayoutRestoredB());
            }
            finally
            {
                IsRestoringUndo = false;
            }
        }

        /// <summary>
        /// Drops without a file list are left unhandled; file drops are marked handled before the
        /// paths are loaded.
        /// </summary>
        private async void OnFileDropAsync(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            e.Handled = true;
            var paths = (string[])e.Data.GetData(DataFormats.FileDrop);
            await LoadDroppedPathsAsync(paths);
        }
    }
}

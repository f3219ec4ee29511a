/*
 * Handles the registration window's user actions. AlignAsync runs automatic registration on a
 * thread-pool task and writes the six resulting parameters back into movingTransform.
 * CompareAsync, allowed only in the Compare phase, asks for projection options and computes a
 * subtraction volume, which opens in a linked render window or a new MPR window.
 * RegisterVolumesAsync loads two series in parallel and opens the window. The nested handler
 * classes keep per-viewport or per-slider state and forward mouse, wheel, resize and slider events
 * to the owning window. StateApplier restores a saved snapshot while isLoading is set, and
 * WindowCleanup detaches linked render windows.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class RegistrationMprWindow : Window
{
    /// <summary>
    /// Pushes an undo snapshot first, then runs only when both volumes match the same one of two
    /// modalities. While the run is in progress, PreviousSliceButton is disabled and relabelled,
    /// and the finally block restores it. Because the method is async void, any failure must be
    /// handled inside; the catch block turns it into status text.
    /// </summary>
    private async void AlignAsync()
    {
        PushUndoSnapshot();
        // isTargetSelected keeps a second alignment from starting while one is running. The
        // finally block clears it on every path after it is set, including the early return when
        // ComputeMovingSearchBox yields no seedA.
        if (isTargetSelected) return;

        // useFallbackRange is true only when both volumes match the first modality. Only in that
        // case may a second attempt through Register be made with the fixed 500 and 3000
        // arguments.
        bool useFallbackRange = ModalityMatches(Volume, StringTable.mqq()) && ModalityMatches(movingVolume, StringTable.mqq());
        bool otherModality = ModalityMatches(Volume, StringTable.mqr()) && ModalityMatches(movingVolume, StringTable.mqr());
        // A mixed pair, such as Volume matching the first modality and movingVolume the second,
        // leaves both flags false. The method then returns before isTargetSelected is set, so the
        // finally block never runs and the button is left as it was.
        if (!useFallbackRange && !otherModality)
        {
            SetStatusText(Localizer.Choose(StringTable.qry(), StringTable.qrz()));
            return;
        }

        isTargetSelected = true;
        if (PreviousSliceButton != null)
        {
            PreviousSliceButton.IsEnabled = false;
            PreviousSliceButton.Content = Localizer.Choose(StringTable.qsa(), StringTable.qsb());
        }
        // The status text shown during alignment depends on whether crop editing is active.
        SetStatusText(IsCropEditing ? Localizer.Choose(StringTable.qsc(), StringTable.qsd()) : Localizer.Choose(StringTable.pmk(), StringTable.mfw()));

        try
        {
            // ComputeMovingSearchBox returns seedB and sets seedA through the out parameter. Only seedA is checked
            // for a value.
            var seedB = ComputeMovingSearchBox(out var seedA);
            if (!seedA.HasValue)
            {
                SetStatusText(Localizer.Choose(StringTable.qse(), StringTable.qsf()));
                return;
            }

            // The six parameters are copied into locals on the UI thread. The Task.Run body then
            // works on fixed values and does not read movingTransform while the user may change
            // it.
            double translateX = movingTransform.translateX;
            double translateY = movingTransform.translateY;
            double translateZ = movingTransform.translateZ;
            double rotateX = movingTransform.rotateX;
            double rotateY = movingTransform.rotateY;
            double rotateZ = movingTransform.rotateZ;

            ImageRegistration.RegistrationResult result = await Task.Run(() =>
            {
                var first = ImageRegistration.RegisterVolumes(Volume, movingVolume, seedA, seedB, translateX, translateY, translateZ, rotateX, rotateY, rotateZ);
                // The first result is kept when it succeeded, when fallback is not allowed, or
                // when it is flagged OutOfRange. For example, if both volumes match the first
                // modality and the first attempt fails without OutOfRange, the second call runs.
                if (first.Success || !useFallbackRange || first.OutOfRange)
                    return first;
                return ImageRegistration.Register(Volume, movingVolume, seedA, seedB, 500d, 3000d, translateX, translateY, translateZ, rotateX, rotateY, rotateZ);
            });

            // On failure, movingTransform is left unchanged and the result's message is appended
            // to the status prefix.
            if (!result.Success)
            {
                SetStatusText(Localizer.Choose(StringTable.qsg(), StringTable.qsh()) + result.Message);
                return;
            }

            // All six parameters are written back before UpdateCropBox, ResetCache and
            // RefreshViews run, so those calls see the new alignment.
            movingTransform.translateX = result.TranslationX;
            movingTransform.translateY = result.TranslationY;
            movingTransform.translateZ = result.TranslationZ;
            movingTransform.rotateX = result.RotationX;
            movingTransform.rotateY = result.RotationY;
            movingTransform.rotateZ = result.RotationZ;
            UpdateCropBox();
            ResetCache();
            RefreshViews(true);
            SetStatusText(result.Message);
        }
        catch (Exception ex)
        {
            // Catches exceptions from ComputeMovingSearchBox and from the registration task, which
            // the await rethrows here.
            SetStatusText(Localizer.Choose(StringTable.qsi(), StringTable.qsj()) + ex.Message);
        }
        finally
        {
            isTargetSelected = false;
            if (PreviousSliceButton != null)
            {
                PreviousSliceButton.IsEnabled = true;
                PreviousSliceButton.Content = Localizer.Choose(StringTable.pmk(), StringTable.mfw());
            }
        }
    }

    /// <summary>
    /// Returns at once while isDisposed is set. The flag is set for the length of the subtraction
    /// and cleared in finally, so a second comparison cannot start during one.
    /// </summary>
    private async void CompareAsync()
    {
        if (isDisposed) return;
        if (currentPhase != RegPhase.Compare)
        {
            SetStatusText(Localizer.Choose(StringTable.qsk(), StringTable.qsl()));
            return;
        }

        // If both volumes match, bothMatch is true. If neither matches, the method continues with
        // bothMatch false. If exactly one matches, the comparison is refused.
        bool bothMatch = VolumeProjection.IsModalityMatch(Volume) && VolumeProjection.IsModalityMatch(movingVolume);
        if (!bothMatch && (VolumeProjection.IsModalityMatch(Volume) || VolumeProjection.IsModalityMatch(movingVolume)))
        {
            SetStatusText(Localizer.Choose(StringTable.qsm(), StringTable.qsn()));
            return;
        }

        // The value defaults to true, and any exception from HasConsistentSlope is discarded, so
        // the dialog then receives true.
        bool consistentSlope = true;
        try
        {
            consistentSlope = VolumeProjection.HasConsistentSlope(Volume, movingVolume, movingTransform, bothMatch);
        }
        catch
        {
        }

        var dialog = new OpenOptionsWindow(Volume.Label, movingVolume.Label, consistentSlope, bothMatch) { Owner = this };
        // A cancelled dialog, returning false or null, ends the method before any state changes.
        if (dialog.ShowDialog() != true) return;

        isDisposed = true;
        CenterButton.IsEnabled = false;
        // The alignment is cloned so that the background computation sees a fixed snapshot and not
        // later edits to movingTransform.
        SliceTransform alignment = movingTransform.Clone();
        VolumeProjection.ProjectionOptions options = dialog.Options;
        // Progress<string> captures the current synchronization context when it is constructed, so
        // reports from the background task are posted back to SetStatusText.
        var progress = new Progress<string>(SetStatusText);
        // The sample dimensions of the fixed volume are read before the computation and used when
        // a render window is linked.
        var dimensions = VolumeProjection.GetSampleDimensions(Volume);
        Volume? result = null;

        try
        {
            SetStatusText(Localizer.Choose(StringTable.qso(), StringTable.qsp()));
            // Runs with CancellationToken.None, so the subtraction cannot be cancelled once
            // started.
            result = await Task.Run(() => VolumeProjection.ComputeSubtraction(Volume, movingVolume, alignment, options, progress, CancellationToken.None));
        }
        catch (Exception ex)
        {
            SetStatusText(Localizer.Choose(StringTable.qsq(), StringTable.qsr()) + ex.Message);
        }
        finally
        {
            // The finally block runs before result is checked, so CenterButton is re-enabled even
            // when the subtraction failed.
            isDisposed = false;
            CenterButton.IsEnabled = true;
        }

        // result stays null when an exception was caught or when ComputeSubtraction returned null.
        if (result == null) return;

        // Comparing OpenTarget with a table string decides between a linked render window and a
        // separate MPR window.
        if (dialog.OpenTarget == StringTable.msc())
        {
            // The render window is placed 40 units right of and below this window.
            var renderWindow = new VolumeRenderWindow(result) { Left = Left + 40d, Top = Top + 40d };
            OpenLinkedWindow(renderWindow, dimensions);
            renderWindow.Show();
            SyncWindows(true);
        }
        else
        {
            // Opens on the middle slice: 101 slices give index 50 and 1 slice gives 0. The new
            // window takes this window's Owner rather than this window.
            new MprWindow(result, Math.Max(0, (result.VoxelCountZ - 1) / 2), false) { Owner = Owner }.Show();
        }

        // Two status strings that include the result's voxel counts are built, and
        // Localizer.Choose picks one of them.
        string first = StringTable.qss() + result.VoxelCountX + StringTable.lne() + result.VoxelCountY + StringTable.lne() + result.VoxelCountZ;
        string second = StringTable.qst() + result.VoxelCountX + StringTable.lne() + result.VoxelCountY + StringTable.lne() + result.VoxelCountZ;
        SetStatusText(Localizer.Choose(first, second));
    }

    /// <summary>
    /// Returns null when licensing is refused, when loading throws, or when either volume is null,
    /// so callers must handle null. On success the window is already shown when it is returned.
    /// </summary>
    internal static async Task<RegistrationMprWindow?> RegisterVolumesAsync(Window owner, DicomSeries firstSeries, DicomSeries secondSeries, Action<string> status)
    {
        var reporter = new StatusReporter { ReportSink = status };
        if (!LicenseGate.IsLicensedOrPrompt(owner))
            return null;

        // Progress for the first series goes to ReportMeasurement and for the second to
        // ReportPosition.
        var firstProgress = new Progress<string>(reporter.ReportMeasurement);
        var secondProgress = new Progress<string>(reporter.ReportPosition);
        // Each load gets half the processor count, with at least 1. For example, 8 processors give
        // 4 threads per series and 1 processor gives 1.
        int threads = Math.Max(1, Environment.ProcessorCount / 2);

        Volume firstVolume, secondVolume;
        try
        {
            reporter.ReportSink?.Invoke(Localizer.Choose(StringTable.qsu(), StringTable.qsv()));
            Task<Volume> firstTask = Volume.LoadAsync(firstSeries, firstProgress, CancellationToken.None, 400000000L, threads);
            Task<Volume> secondTask = Volume.LoadAsync(secondSeries, secondProgress, CancellationToken.None, 400000000L, threads);
            // If either load faults, the await throws into the catch. After WhenAll, reading
            // Result does not block, because both tasks have completed.
            await Task.WhenAll(firstTask, secondTask);
            firstVolume = firstTask.Result;
            secondVolume = secondTask.Result;
        }
        catch (Exception ex)
        {
            reporter.ReportSink?.Invoke(Localizer.Choose(StringTable.qsw(), StringTable.qsx()) + ex.Message);
            return null;
        }

        if (firstVolume == null || secondVolume == null)
        {
            reporter.ReportSink?.Invoke(Localizer.Choose(StringTable.qsy(), StringTable.qsz()));
            return null;
        }

        var window = new RegistrationMprWindow(firstVolume, secondVolume) { Owner = owner };
        window.Show();
        return window;
    }

    private sealed partial class ViewportHandlers
    {
        /// <summary>
        /// Records the panel and the press point in Frame coordinates. OnLeftButtonReleased later
        /// uses them to tell a click from a drag.
        /// </summary>
        internal void OnRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            Owner.SelectPanel(ComponentIndex);
            Owner.draggedPanelIndex = ComponentIndex;
            Owner.handlePoint = e.GetPosition(Frame);
            Owner.HandleMouseDown(ComponentIndex, e, MouseButton.Right);
        }

        /// <summary>
        /// Acts only when the changed button is the middle one and returns at once for any other
        /// button.
        /// </summary>
        internal void OnLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
                return;
            Owner.SelectPanel(ComponentIndex);
            Owner.HandleMouseDown(ComponentIndex, e, MouseButton.Middle);
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            Owner.UpdateCursor(ComponentIndex, e);
            Owner.UpdateMeasureLine(ComponentIndex, e);
            Owner.OnViewMouseMove(ComponentIndex, e);
            Owner.HandleViewportDrag(ComponentIndex, e);
        }

        internal void OnButtonDown(object sender, MouseButtonEventArgs e)
        {
            Owner.EndDrag(ComponentIndex);
        }

        internal void OnLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Middle)
                Owner.EndDrag(ComponentIndex);
        }

        /// <summary>
        /// A release counts as a click when it is on the pressed panel and within 4 units of the
        /// press point on each axis. For example, a press at (100,100) and a release at (103,96) is
        /// a click, but a release at (105,100) is not.
        /// </summary>
        internal void OnLeftButtonReleased(object sender, MouseButtonEventArgs e)
        {
            Owner.EndDrag(ComponentIndex);
            Point position = e.GetPosition(Frame);
            bool isClick = Owner.draggedPanelIndex == ComponentIndex
                && Math.Abs(position.X - Owner.handlePoint.X) <= 4d
                && Math.Abs(position.Y - Owner.handlePoint.Y) <= 4d;
            // draggedPanelIndex is reset to -1 so that a later release is not compared with a
            // stale press.
            Owner.draggedPanelIndex = -1;
            // A click while the Length or Ellipse tool is active cancels that tool.
            if (isClick && (Owner.activeTool is Tool.Length or Tool.Ellipse))
                Owner.CancelCurrentTool();
        }

        internal void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            Owner.SelectPanel(ComponentIndex);
            Owner.HandleSliceWheel(ComponentIndex, e);
        }

        /// <summary>
        /// Shares IsPressed with RefreshAfterResize. Whichever runs first lays out handles,
        /// refreshes and clears the flag, so the other returns and several size changes lead to one
        /// refresh.
        /// </summary>
        internal void OnRefreshTick(object sender, EventArgs e)
        {
            if (!IsPressed)
                return;
            IsPressed = false;
            Owner.LayoutPlaneHandles(ComponentIndex);
            Owner.RefreshView(ComponentIndex);
        }

        internal void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Math.Max keeps the overlay at least 1 by 1 when the frame has zero size.
            OverlayCanvas.Width = Math.Max(1d, Frame.ActualWidth);
            OverlayCanvas.Height = Math.Max(1d, Frame.ActualHeight);
            IsPressed = true;
            // The delegate is created once and cached in ClickAction. Queuing at Loaded priority
            // runs the refresh after the pending layout pass rather than inside the SizeChanged
            // handler.
            Owner.Dispatcher.BeginInvoke(ClickAction ??= RefreshAfterResize, DispatcherPriority.Loaded);
        }

        internal void RefreshAfterResize()
        {
            if (!IsPressed)
                return;
            IsPressed = false;
            Owner.LayoutPlaneHandles(ComponentIndex);
            Owner.RefreshView(ComponentIndex);
        }
    }

    private sealed class HandleContext
    {
        public string PanelName;
        public ViewportHandlers Handlers;

        /// <summary>
        /// Forwards the click to BeginHandleDrag with this context's slot index and panel name.
        /// </summary>
        internal void OnViewportClick(object sender, MouseButtonEventArgs e)
        {
            Handlers.Owner.BeginHandleDrag(Handlers.SlotIndex, e, PanelName);
        }
    }

    private sealed class SliderValueHandler
    {
        public RegistrationMprWindow Window;
        public bool IsSecondary;
        public Slider ValueSlider;
        public int SliderIndex;

        /// <summary>
        /// IsSecondary chooses whether the moving or the fixed window level is updated. In
        /// comparison mode the sliders are synced and all views are refreshed; otherwise only this
        /// slider's view is refreshed.
        /// </summary>
        internal void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While Window.isSyncingWindowSliders is set, value changes are ignored and nothing is refreshed.
            if (Window.isSyncingWindowSliders)
                return;

            if (IsSecondary)
                Window.movingWindowLevel = ValueSlider.Value;
            else
                Window.fixedWindowLevel = ValueSlider.Value;

            if (Window.isComparing)
            {
                Window.SyncWindowSliders();
                Window.ResetCache();
                Window.RefreshViews(true);
            }
            else
            {
                Window.ResetCache();
                Window.RefreshView(SliderIndex, true, false);
            }

            string text;
            if (!IsSecondary)
            {
                // The level is formatted with the format string from GetString171 and combined
                // with one of two prefixes chosen by Localizer.Choose.
                string valueText = Window.fixedWindowLevel.ToString(StringTable.GetString171());
                text = Localizer.Choose(StringTable.qru() + valueText, StringTable.qrv() + valueText);
            }
            else
            {
                string valueText = Window.movingWindowLevel.ToString(StringTable.GetString171());
                text = Localizer.Choose(StringTable.qrw() + valueText, StringTable.qrx() + valueText);
            }
            Window.SetStatusText(text);
        }
    }

    private sealed class SliceSliderHandler
    {
        public RegistrationMprWindow Window;
        public int ViewIndex;
        public Slider TrackSlider;

        internal void OnSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // While Window.isUpdatingSliders is set, slider changes do not move the cursor.
            if (Window.isUpdatingSliders)
                return;
            Window.MoveCursor(ViewIndex, TrackSlider.Value);
        }

        /// <summary>
        /// Sets both interaction flags, then jumps the slider to the clicked point, measured from
        /// the bottom. For example, with height 200, a click at y 50 and a range of 0 to 100,
        /// fraction is 0.75 and the value becomes 75. A height of 1 or less gives Minimum.
        /// </summary>
        internal void OnTrackMouseDown(object sender, MouseButtonEventArgs e)
        {
            Window.isRotationActive = true;
            Window.isOpacityActive = true;
            if (sender is not Slider slider)
                return;
            Point position = e.GetPosition(slider);
            double fraction = slider.ActualHeight > 1d ? 1d - position.Y / slider.ActualHeight : 0d;
            slider.Value = slider.Minimum + fraction * (slider.Maximum - slider.Minimum);
        }

        /// <summary>
        /// Clears both flags and redraws all views once the press ends.
        /// </summary>
        internal void OnTrackMouseUp(object sender, MouseButtonEventArgs e)
        {
            Window.isOpacityActive = false;
            Window.isRotationActive = false;
            Window.RefreshViews(true);
        }

        /// <summary>
        /// Leaving always clears isOpacityActive but redraws only if rotation was still active, so
        /// a leave after a mouse-up does not redraw a second time.
        /// </summary>
        internal void OnTrackMouseLeave(object sender, MouseEventArgs e)
        {
            Window.isOpacityActive = false;
            if (!Window.isRotationActive)
                return;
            Window.isRotationActive = false;
            Window.RefreshViews(true);
        }
    }

    /// <summary>
    /// Holds a snapshot of phase, view geometry, window levels, alignment and both crop boxes. Each
    /// array is read at indexes 0 to 2, so each must have at least three elements.
    /// </summary>
    private sealed class StateApplier
    {
        public RegistrationMprWindow Window;
        public RegPhase Phase;
        public bool SavedCropEditing;
        public double SavedCropFractionX;
        public double SavedCropFractionY;
        public double SavedCropFractionZ;
        public double SavedCenterX;
        public double SavedCenterY;
        public double SavedCenterZ;
        public double SavedCursorX;
        public double SavedCursorY;
        public double SavedCursorZ;
        public double SavedZoom;
        public double SavedFixedWindowWidth;
        public double SavedFixedWindowLevel;
        public double SavedMovingWindowWidth;
        public double SavedMovingWindowLevel;
        public SliceTransform Alignment;
        public bool SavedComparing;
        public bool SavedEllipseReady;
        public double[] SavedViewOriginsX;
        public double[] SavedViewOriginsY;
        public double[] SavedViewOriginsZ;
        public double[] SavedPanelCenters;
        public double[] SavedOffsetValues;
        public bool[] SavedDefaultFlipX;
        public bool[] SavedDefaultFlipY;
        public double[] SavedPanOffsetsX;
        public double[] SavedPanOffsetsY;
        public bool SavedCropEnabled;
        public double SavedCropMinX;
        public double SavedCropMaxX;
        public double SavedCropMinY;
        public double SavedCropMaxY;
        public double SavedCropMinZ;
        public double SavedCropMaxZ;
        public bool SavedMovingCropEnabled;
        public double SavedMovingCropMinX;
        public double SavedMovingCropMaxX;
        public double SavedMovingCropMinY;
        public double SavedMovingCropMaxY;
        public double SavedMovingCropMinZ;
        public double SavedMovingCropMaxZ;

        /// <summary>
        /// isLoading stays set for the whole restore and is cleared in finally, even if a step
        /// throws. Plain fields are restored first, then the per-view arrays, then the crops, and
        /// the UI and views are refreshed last.
        /// </summary>
        internal void ApplySavedState()
        {
            Window.isLoading = true;
            try
            {
                Window.currentPhase = Phase;
                Window.IsCropEditing = SavedCropEditing;
                Window.CropFractionX = SavedCropFractionX;
                Window.CropFractionY = SavedCropFractionY;
                Window.CropFractionZ = SavedCropFractionZ;
                Window.CenterX = SavedCenterX;
                Window.CenterY = SavedCenterY;
                Window.CenterZ = SavedCenterZ;
                Window.CursorX = SavedCursorX;
                Window.CursorY = SavedCursorY;
                Window.CursorZ = SavedCursorZ;
                Window.zoomScale = SavedZoom;
                Window.fixedWindowWidth = SavedFixedWindowWidth;
                Window.fixedWindowLevel = SavedFixedWindowLevel;
                Window.movingWindowWidth = SavedMovingWindowWidth;
                Window.movingWindowLevel = SavedMovingWindowLevel;
                // The display window width and level are restored from the same saved values as
                // fixedWindowWidth and fixedWindowLevel.
                Window.displayWindowWidth = SavedFixedWindowWidth;
                Window.displayWindowLevel = SavedFixedWindowLevel;
                // The alignment is applied through CopyFrom on the existing movingTransform object
                // instead of replacing the field.
                Window.movingTransform.CopyFrom(Alignment);
                Window.isComparing = SavedComparing;
                Window.ellipseReady = SavedEllipseReady;

                for (int i = 0; i < 3; i++)
                {
                    Window.ViewOriginsX[i] = SavedViewOriginsX[i];
                    Window.ViewOriginsY[i] = SavedViewOriginsY[i];
                    Window.ViewOriginsZ[i] = SavedViewOriginsZ[i];
                    Window.panelCenters[i] = SavedPanelCenters[i];
                    Window.offsetValuesA[i] = SavedOffsetValues[i];
                    Window.defaultFlipX[i] = SavedDefaultFlipX[i];
                    Window.defaultFlipY[i] = SavedDefaultFlipY[i];
                    Window.panOffsetsX[i] = SavedPanOffsetsX[i];
                    Window.panOffsetsY[i] = SavedPanOffsetsY[i];
                    // The opacity slider shows panelCenters scaled by 100, so 0.35 becomes 35. A
                    // null slider is skipped, but the plane transform is still applied.
                    if (Window.opacitySliders[i] != null)
                        Window.opacitySliders[i].Value = Window.panelCenters[i] * 100d;
                    Window.ApplyPlaneTransform(i);
                }

                // A crop flag that is false resets that volume's crop instead of setting it.
                if (SavedCropEnabled)
                    Window.Volume.SetCrop(SavedCropMinX, SavedCropMaxX, SavedCropMinY, SavedCropMaxY, SavedCropMinZ, SavedCropMaxZ);
                else
                    Window.Volume.ResetCrop();

                if (SavedMovingCropEnabled)
                    Window.movingVolume.SetCrop(SavedMovingCropMinX, SavedMovingCropMaxX, SavedMovingCropMinY, SavedMovingCropMaxY, SavedMovingCropMinZ, SavedMovingCropMaxZ);
                else
                    Window.movingVolume.ResetCrop();

                // Clears the active view and the hovered handle, so no earlier interaction carries
                // over into the restored state.
                Window.ActiveViewIndex = -1;
                Window.hoverHandle = StringTable.GetString15();

                // ColorBorder is shown only in FovSetup, and NextSliceButton is disabled only in
                // Compare.
                if (Window.ColorBorder != null)
                    Window.ColorBorder.Visibility = Phase == RegPhase.FovSetup ? Visibility.Visible : Visibility.Collapsed;

                if (Window.NextSliceButton != null)
                {
                    Window.NextSliceButton.IsEnabled = Phase != RegPhase.Compare;
                    Window.NextSliceButton.Content = Phase == RegPhase.Compare
                        ? Localizer.Choose(StringTable.mwt(), StringTable.mwu())
                        : Localizer.Choose(StringTable.mfy(), StringTable.mfz());
                }

                Window.TitleText.Text = Phase == RegPhase.Compare
                    ? Localizer.Choose(StringTable.mwv(), StringTable.mww())
                    : string.Concat(StringTable.mtp(), Window.Volume.Label, StringTable.mtq(), Window.movingVolume.Label);

                // These run after every field is restored, so tool state, edit controls and views
                // reflect the complete snapshot.
                Window.UpdateToolState();
                Window.RefreshEditControls();
                Window.ResetCache();
                Window.RefreshViews(true);
                Window.SetStatusText(Localizer.Choose(StringTable.qng(), StringTable.mfc()));
            }
            finally
            {
                Window.isLoading = false;
            }
        }
    }

    private sealed class WindowCleanup
    {
        public RegistrationMprWindow Window;
        public VolumeRenderWindow ClosingWindow;
        public Predicate<(VolumeRenderWindow, (int, int, int), EventHandler)> WindowMatcher;

        internal void OnOwnerClosed(object sender, EventArgs e)
        {
            // Removes every entry whose window is ClosingWindow. The predicate is created once and
            // cached in WindowMatcher.
            Window.LinkedWindows.RemoveAll(WindowMatcher ??= MatchesClosingWindow);
            Window.UpdateLinkButtonState();
        }

        internal bool MatchesClosingWindow((VolumeRenderWindow, (int, int, int), EventHandler) entry)
        {
            return entry.Item1 == ClosingWindow;
        }

        internal void RaiseCloseRequested()
        {
            // Invokes OnHighlightClick with this window as the sender and a new RoutedEventArgs.
            Window.OnHighlightClick(Window, new RoutedEventArgs());
        }

        /// <summary>
        /// Iterates over a copy of LinkedWindows, and for each window removes its stored Closed
        /// handler, clears LinkedCursorToggle and resets its cursor voxel. Exceptions from
        /// SetCursorVoxel are discarded so that one window cannot stop the cleanup of the rest; the
        /// list is emptied afterwards.
        /// </summary>
        internal void OnOwnerClosing(object sender, EventArgs e)
        {
            foreach (var entry in Window.LinkedWindows.ToList())
            {
                VolumeRenderWindow linked = entry.Item1;
                EventHandler closedHandler = entry.Item3;
                linked.Closed -= closedHandler;
                linked.LinkedCursorToggle = null;
                try
                {
                    linked.SetCursorVoxel(null, null, null);
                }
                catch
                {
                }
            }
            Window.LinkedWindows.Clear();
        }
    }

    /// <summary>
    /// ApplySavedState, CompareAsync and the button states test currentPhase against these values.
    /// </summary>
    private enum RegPhase
    {
        FovSetup,
        Match,
        Compare,
    }

    /// <summary>
    /// OnLeftButtonReleased cancels only the Length and Ellipse tools on a click.
    /// </summary>
    private enum Tool
    {
        Select,
        Align,
        Pan,
        Zoom,
        Rot2d,
        Wwwc,
        Length,
        Ellipse,
        Crosshair,
        PolEdit,
        PolBrush,
    }

    private struct ViewSlot
    {
        public RegistrationMprWindow Window;
        public int Index;
    }
}

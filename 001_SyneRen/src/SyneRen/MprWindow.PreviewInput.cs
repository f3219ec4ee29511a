/*
 * Turns pane mouse input into calls on the owning MprWindow, and provides small helper objects
 * that carry state for event handlers: posting status text, cleaning up after a linked render
 * window closes, editing text inline, and reacting to slice-slider changes. A right press records
 * its pane and position, and the matching release checks them to tell a click from a drag.
 * MprStateRestorer holds a snapshot of the whole view (planes, per-pane zoom, pan, rotation and
 * flip, annotations, window/level, crop) and writes it back in one pass. Two static factories
 * check the license and the series, load a Volume, show the window and report the voxel dimensions
 * through a progress callback.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;

namespace SyneRen;

using Dialogs;
using Imaging;
using Resources;

internal partial class MprWindow : Window
{
    private sealed partial class PaneView
    {
        /// <summary>
        /// The pane becomes active first, and shape selection gets the first chance at the press;
        /// the generic press handler runs only when TrySelectShape returns false.
        /// </summary>
        internal void OnPreviewLeftDown(object sender, MouseButtonEventArgs e)
        {
            owner.SetActivePane(sliceIndex);
            if (owner.TrySelectShape(sliceIndex, e))
                return;
            owner.OnPanelMouseDown(sliceIndex, e, MouseButton.Left);
        }

        /// <summary>
        /// Records this pane and the press position relative to its clipper, so OnClickRelease can
        /// later decide whether the release was a click on the same pane.
        /// </summary>
        internal void OnPreviewRightDown(object sender, MouseButtonEventArgs e)
        {
            owner.SetActivePane(sliceIndex);
            owner.SyncedPaneIndex = sliceIndex;
            owner.LastPoint = e.GetPosition(owner.PaneClippers[sliceIndex]);
            owner.OnPanelMouseDown(sliceIndex, e, MouseButton.Right);
        }

        internal void OnPreviewMiddleDown(object sender, MouseButtonEventArgs e)
        {
            // The handler can receive presses of other buttons, so anything but the middle button
            // is ignored before the pane is activated.
            if (e.ChangedButton != MouseButton.Middle)
                return;
            owner.SetActivePane(sliceIndex);
            owner.OnPanelMouseDown(sliceIndex, e, MouseButton.Middle);
        }

        internal void OnPreviewMouseMove(object sender, MouseEventArgs e)
        {
            owner.ShowPointerProbe(sliceIndex, e);
            owner.OnPanelMouseMove(sliceIndex, e);
        }

        /// <summary>
        /// Ends the interaction on this pane without the click detection done in OnClickRelease.
        /// </summary>
        internal void OnSliceRelease(object sender, MouseButtonEventArgs e)
        {
            owner.HandleViewMouseUp(sliceIndex);
        }

        /// <summary>
        /// A release counts as a click only if the last right press was on this pane and the
        /// pointer moved at most 4 units on each axis. Example: press at (100,100), release at
        /// (103,96) is a click; release at (105,100) is not.
        /// </summary>
        internal void OnClickRelease(object sender, MouseButtonEventArgs e)
        {
            owner.HandleViewMouseUp(sliceIndex);
            Point position = e.GetPosition(owner.PaneClippers[sliceIndex]);
            bool isClick = owner.SyncedPaneIndex == sliceIndex
                && Math.Abs(position.X - owner.LastPoint.X) <= 4.0
                && Math.Abs(position.Y - owner.LastPoint.Y) <= 4.0;
            // Resetting to -1 consumes the recorded press, so a second release without a new right
            // press is not taken as a click.
            owner.SyncedPaneIndex = -1;
            // After a click, not a drag, while a drawing tool is active, SelectTool is called.
            if (isClick && owner.activeTool is Tool.Length or Tool.Ellipse or Tool.Angle or Tool.Arrow or Tool.Text)
                owner.SelectTool();
        }

        internal void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The pane is activated before the wheel is handled, so the scroll applies to the pane
            // under the pointer.
            owner.SetActivePane(sliceIndex);
            owner.OnPaneMouseWheel(sliceIndex, e);
        }
    }

    /// <summary>
    /// Binds a tool button to its pane so the press starts a panel drag with that pane's ViewIndex
    /// and this tool name.
    /// </summary>
    private sealed class HandleView
    {
        public string toolName;
        public PaneView parent;

        internal void OnToolButtonDown(object sender, MouseButtonEventArgs e)
        {
            parent.owner.BeginPanelDrag(parent.ViewIndex, e, toolName);
        }
    }

    private sealed class StatusPoster
    {
        public MprWindow window;
        public string text;

        /// <summary>
        /// Each target control is null-checked on its own, so any that exist get updated. A null
        /// text falls back to StringTable.GetString15(), and the footer and sidebar are made
        /// visible.
        /// </summary>
        internal void ApplyStatus()
        {
            if (window.HintText != null)
                window.HintText.Text = text ?? StringTable.GetString15();
            if (window.FooterText != null)
            {
                window.FooterText.Text = text ?? StringTable.GetString15();
                window.FooterText.Visibility = Visibility.Visible;
            }
            if (window.SidebarBorder != null)
                window.SidebarBorder.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Links one VolumeRenderWindow to this MPR window so its close and dispose events can update
    /// the window's list of synced windows.
    /// </summary>
    private sealed class ClosedWindowCleaner
    {
        public MprWindow window;
        public VolumeRenderWindow renderWindow;
        public Predicate<(VolumeRenderWindow, Volume, EventHandler)> removalPredicate;

        internal void OnRenderWindowClosed(object sender, EventArgs e)
        {
            // The predicate is built on first use and kept. RemoveAll drops every tuple whose
            // first item is this render window, whatever its Volume or handler, and the
            // open-windows state is then refreshed.
            window.SyncedWindows.RemoveAll(removalPredicate ??= IsForRenderWindow);
            window.UpdateOpenWindowsState();
        }

        internal bool IsForRenderWindow((VolumeRenderWindow, Volume, EventHandler) entry)
        {
            return entry.Item1 == renderWindow;
        }

        internal void RefreshAfterClose()
        {
            // Passes the window itself as sender, with fresh event args, to ToggleVrCursorSync.
            window.ToggleVrCursorSync(window, new RoutedEventArgs());
        }

        internal void OnRenderWindowDisposed(object sender, EventArgs e)
        {
            window.CloseVolumeWindows();
        }
    }

    private sealed class InlineEditorState
    {
        public TextBox textBox;
        public MprWindow window;

        internal void OnTextBoxLoaded(object sender, RoutedEventArgs e)
        {
            // Focuses the box once it is loaded, so typing goes into it straight away.
            textBox.Focus();
        }

        internal void OnTextBoxKeyDown(object sender, KeyEventArgs e)
        {
            // Enter commits and Escape cancels. Both mark the key handled so it goes no further,
            // and other keys pass through to the box.
            if (e.Key == Key.Enter)
            {
                window.CommitInlineEdit();
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Escape)
            {
                window.CancelInlineEdit();
                e.Handled = true;
            }
        }

        internal void OnTextBoxLeave(object sender, RoutedEventArgs e)
        {
            // Losing focus commits rather than cancels, so clicking elsewhere keeps the typed
            // text.
            window.CommitInlineEdit();
        }
    }

    private sealed class SliderChangeHandler
    {
        public MprWindow window;
        public int axis;
        public Slider slider;

        internal void OnSliderValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Skips changes made while the window is itself syncing slider values, so those
            // updates do not feed back into the crosshair.
            if (window.isSyncingSliders)
                return;
            // On an oblique plane the slider change is divided by the normal component along the
            // slider's axis: Z for axis 0, X for axis 1, Y otherwise. Example: slider 10 to 12
            // with nz = 0.5 steps 4 along the normal.
            if (window.IsObliquePlane(axis))
            {
                window.GetPlaneNormal(axis, out double nx, out double ny, out double nz);
                double component = axis == 0 ? nz : axis == 1 ? nx : ny;
                // When the component is 0.2 or less, the division would give large steps (0.1
                // turns a change of 2 into 20), so the code falls through and sets the crosshair
                // coordinate directly.
                if (Math.Abs(component) > 0.2)
                {
                    window.StepAlongNormal(axis, (e.NewValue - e.OldValue) / component);
                    window.ApplySliceChange(axis);
                    return;
                }
            }
            // Axis mapping as above: 0 sets Z, 1 sets X, and any other value sets Y.
            if (axis == 0)
                window.crosshairZ = slider.Value;
            else if (axis == 1)
                window.crosshairX = slider.Value;
            else
                window.crosshairY = slider.Value;
            window.ApplySliceChange(axis);
        }
    }

    private sealed class SliceCleanup
    {
        public HashSet<UIElement> excludedElements;

        /// <summary>
        /// Returns true for elements outside the excluded set.
        /// </summary>
        internal bool IsNotExcluded(UIElement element)
        {
            return !excludedElements.Contains(element);
        }
    }

    /// <summary>
    /// Every per-pane array, savedAnnotations included, must have at least three entries, because
    /// RestoreState indexes panes 0 to 2.
    /// </summary>
    private sealed class MprStateRestorer
    {
        public MprWindow window;
        public MprPhase phase;
        public bool savedCropEditing;
        public double savedCropFractionX;
        public double savedCropFractionY;
        public double savedCropFractionZ;
        public double savedCropCenterX;
        public double savedCropCenterY;
        public double savedCropCenterZ;
        public double savedCrosshairX;
        public double savedCrosshairY;
        public double savedCrosshairZ;
        public double[] savedPlaneOriginX;
        public double[] savedPlaneOriginY;
        public double[] savedPlaneOriginZ;
        public double[] savedPaneZoom;
        public double[] savedPanePanX;
        public double[] savedPanePanY;
        public double[] savedPaneAngle;
        public bool[] savedPaneFlipH;
        public bool[] savedPaneFlipV;
        public double[] savedPaneCrosshairAngle;
        public List<Annotation>[] savedAnnotations;
        public double savedAxis0X;
        public double savedAxis0Y;
        public double savedAxis0Z;
        public double savedAxis1X;
        public double savedAxis1Y;
        public double savedAxis1Z;
        public double savedAxis2X;
        public double savedAxis2Y;
        public double savedAxis2Z;
        public double savedWindowWidth;
        public double savedWindowLevel;
        public bool savedCropEnabled;
        public double savedCropMinX;
        public double savedCropMaxX;
        public double savedCropMinY;
        public double savedCropMaxY;
        public double savedCropMinZ;
        public double savedCropMaxZ;

        internal void RestoreState()
        {
            // IsPanning stays set for the whole restore and is cleared in finally, so an exception
            // cannot leave it on.
            window.IsPanning = true;
            try
            {
                window.phase = phase;
                window.isCropEditing = savedCropEditing;
                window.CropFractionX = savedCropFractionX;
                window.CropFractionY = savedCropFractionY;
                window.CropFractionZ = savedCropFractionZ;
                window.CropCenterX = savedCropCenterX;
                window.CropCenterY = savedCropCenterY;
                window.CropCenterZ = savedCropCenterZ;
                window.crosshairX = savedCrosshairX;
                window.crosshairY = savedCrosshairY;
                window.crosshairZ = savedCrosshairZ;
                for (int i = 0; i < 3; i++)
                {
                    window.PlaneOriginX[i] = savedPlaneOriginX[i];
                    window.PlaneOriginY[i] = savedPlaneOriginY[i];
                    window.PlaneOriginZ[i] = savedPlaneOriginZ[i];
                    window.PaneZoom[i] = savedPaneZoom[i];
                    window.PanePanX[i] = savedPanePanX[i];
                    window.PanePanY[i] = savedPanePanY[i];
                    window.PaneAngle[i] = savedPaneAngle[i];
                    window.PaneFlipH[i] = savedPaneFlipH[i];
                    window.PaneFlipV[i] = savedPaneFlipV[i];
                    window.PaneCrosshairAngle[i] = savedPaneCrosshairAngle[i];
                    // The selection is cleared before the pane's annotation elements are taken off
                    // its overlay canvas. A missing canvas is skipped through the
                    // null-conditional.
                    window.ClearSelection();
                    foreach (Annotation annotation in window.PaneAnnotations[i])
                    {
                        foreach (UIElement element in annotation.Elements)
                            window.overlayCanvases[i]?.Children.Remove(element);
                    }
                    // The live list is cleared and refilled with references from the saved list;
                    // the saved list itself is not changed.
                    window.PaneAnnotations[i].Clear();
                    window.PaneAnnotations[i].AddRange(savedAnnotations[i]);
                }
                window.Axis0X = savedAxis0X;
                window.Axis0Y = savedAxis0Y;
                window.Axis0Z = savedAxis0Z;
                window.Axis1X = savedAxis1X;
                window.Axis1Y = savedAxis1Y;
                window.Axis1Z = savedAxis1Z;
                window.Axis2X = savedAxis2X;
                window.Axis2Y = savedAxis2Y;
                window.Axis2Z = savedAxis2Z;
                window.windowWidth = savedWindowWidth;
                window.windowLevel = savedWindowLevel;
                // Without a saved crop the crop is reset, so no crop from the view being
                // replaced carries over.
                if (savedCropEnabled)
                    window.volume.SetCrop(savedCropMinX, savedCropMaxX, savedCropMinY, savedCropMaxY, savedCropMinZ, savedCropMaxZ);
                else
                    window.volume.ResetCrop();
                // Drag state is reset, with -1 meaning no pane, so a drag in progress does not
                // carry into the restored view.
                window.CropDragPane = -1;
                window.CropDragHandle = StringTable.GetString15();
                window.DragMode = StringTable.GetString15();
                window.DragPane = -1;
                // The overlay border shows only in FovSetup. The apply button is enabled in
                // FovSetup and otherwise left as it was.
                if (window.OverlayBorder != null)
                    window.OverlayBorder.Visibility = phase == MprPhase.FovSetup ? Visibility.Visible : Visibility.Collapsed;
                if (window.ApplyButton != null && phase == MprPhase.FovSetup)
                    window.ApplyButton.IsEnabled = true;
                // Interaction mode, overlay text and status are refreshed only after all fields
                // are written, so they read the restored values.
                window.ApplyInteractionMode();
                window.UpdateOverlayText();
                window.PostStatusText(Localizer.Choose(StringTable.qng(), StringTable.mfc()));
            }
            finally
            {
                window.IsPanning = false;
            }
        }
    }

    private enum MprPhase
    {
        FovSetup,
        Ready
    }

    private enum Tool { Select, Pan, Zoom, Wwwc, Length, Ellipse, Rotate, Rot2d, Angle, Arrow, Text, Crosshair }

    // ── Pencereyi aç ────────────────────────────────────────────────────────

    public static async Task<MprWindow> OpenWindowAsync(
        Window owner,
        DicomSeries series,
        int sliceHint,
        Action<string> onProgress)
    {
        // A failed license check returns null without a progress message.
        if (!LicenseGate.IsLicensedOrPrompt(owner))
            return null;
        // Cine and external-video series are rejected, and so are series with fewer than two
        // images, each with its own message.
        if (series.IsCine || series.IsExternalVideo)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnh(), StringTable.qni()));
            return null;
        }
        if (series.Count < 2)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnj(), StringTable.qnk()));
            return null;
        }
        // Progress<string> forwards each report to onProgress on the synchronization context
        // captured when it is constructed.
        Progress<string> iProgress = new Progress<string>(text => onProgress?.Invoke(text));
        Volume builtVolume;
        try
        {
            // The load cannot be cancelled, and the byte limit passed here is shared with
            // OpenWithFovSetupAsync. Any exception is turned into a progress message plus null instead
            // of being rethrown.
            builtVolume = await Volume.LoadAsync(series, iProgress, CancellationToken.None, 400000000L, 0);
        }
        catch (Exception ex)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnl(), StringTable.qnm()) + ex.Message);
            return null;
        }
        // A null load result is reported separately from a thrown exception.
        if (builtVolume == null)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnn(), StringTable.qno()));
            return null;
        }
        // Starts at the middle slice: 5 slices give index 2, 4 give 1, and Math.Max keeps the
        // index from going below 0.
        int num = Math.Max(0, (builtVolume.VoxelCountZ - 1) / 2);
        // The constructor flag is false here and true in OpenWithFovSetupAsync.
        MprWindow mpr = new MprWindow(builtVolume, num, false)
        {
            Owner = owner
        };
        // Show is non-modal, so the window is returned while it stays open.
        mpr.Show();
        Action<string> action1 = onProgress;
        if (action1 != null)
        {
            // The message is a prefix followed by X, Y and Z voxel counts joined by the same
            // separator, and Localizer.Choose picks one of the two variants.
            string msg1 = $"{StringTable.qnp()}{builtVolume.VoxelCountX}{StringTable.lne()}{builtVolume.VoxelCountY}{StringTable.lne()}{builtVolume.VoxelCountZ}";
            string msg2 = $"{StringTable.qnq()}{builtVolume.VoxelCountX}{StringTable.lne()}{builtVolume.VoxelCountY}{StringTable.lne()}{builtVolume.VoxelCountZ}";
            action1(Localizer.Choose(msg1, msg2));
        }
        return mpr;
    }

    public static async Task<MprWindow> OpenWithFovSetupAsync(
        Window owner,
        DicomSeries series,
        int sliceHint,
        Action<string> onProgress)
    {
        // Runs the same checks, load and error reporting as OpenWindowAsync, with different
        // message strings.
        if (!LicenseGate.IsLicensedOrPrompt(owner))
            return null;
        if (series.IsCine || series.IsExternalVideo)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnr(), StringTable.qns()));
            return null;
        }
        if (series.Count < 2)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnt(), StringTable.qnu()));
            return null;
        }
        Progress<string> iProgress = new Progress<string>(text => onProgress?.Invoke(text));
        Volume builtVolume;
        try
        {
            builtVolume = await Volume.LoadAsync(series, iProgress, CancellationToken.None, 400000000L, 0);
        }
        catch (Exception ex)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnv(), StringTable.qnw()) + ex.Message);
            return null;
        }
        if (builtVolume == null)
        {
            onProgress?.Invoke(Localizer.Choose(StringTable.qnx(), StringTable.qny()));
            return null;
        }
        int num = Math.Max(0, (builtVolume.VoxelCountZ - 1) / 2);
        MprWindow mpr = new MprWindow(builtVolume, num, true);
        // With an owner, the new window takes its owner and window state. Its size is copied only
        // when the owner is in Normal state, using ActualWidth/ActualHeight when above 80 and
        // Width/Height otherwise, for example when the owner has not yet been laid out. Without an
        // owner, default size and state are kept.
        if (owner != null)
        {
            mpr.Owner = owner;
            mpr.WindowState = owner.WindowState;
            if (owner.WindowState == WindowState.Normal)
            {
                mpr.Width = owner.ActualWidth > 80.0 ? owner.ActualWidth : owner.Width;
                mpr.Height = owner.ActualHeight > 80.0 ? owner.ActualHeight : owner.Height;
            }
        }
        mpr.Show();
        Action<string> action1 = onProgress;
        if (action1 != null)
        {
            string msg1 = $"{StringTable.qnz()}{builtVolume.VoxelCountX}{StringTable.lne()}{builtVolume.VoxelCountY}{StringTable.lne()}{builtVolume.VoxelCountZ}";
            string msg2 = $"{StringTable.qoa()}{builtVolume.VoxelCountX}{StringTable.lne()}{builtVolume.VoxelCountY}{StringTable.lne()}{builtVolume.VoxelCountZ}";
            action1(Localizer.Choose(msg1, msg2));
        }
        return mpr;
    }

}

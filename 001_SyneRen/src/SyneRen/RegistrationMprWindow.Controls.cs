/*
 * Builds the window's control tree in code and keeps three slice views and any linked render
 * windows in step with one shared cursor held as CursorX/CursorY/CursorZ in voxel coordinates.
 * Cursor data runs both ways: DragCrosshair turns a pointer position in a view back into voxel
 * coordinates, RefreshView projects the cursor forward with ProjectToView to place that view's
 * crosshair, and SyncWindows sends the cursor, shifted by each window's origin, to linked windows.
 * ReadViewMetrics is the shared step that supplies sizes, plane axes, spacing and scale to
 * ProjectToView, DragCrosshair and ComputeSliceBounds, so the forward and inverse mappings agree.
 * The remaining members handle toggle buttons, the colour popup, status text and small nested
 * handler classes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen {
    internal partial class RegistrationMprWindow : Window {
        /// <summary>
        /// GetAxisColor picks these crosshair colours: axis 0 gets sourceLineColor, axis 1 gets
        /// targetLineColor, and any other axis gets otherLineColor.
        /// </summary>
        private static readonly Color sourceLineColor = Color.FromRgb(255, 179, 128);
        private static readonly Color targetLineColor = Color.FromRgb(34, 211, 238);
        private static readonly Color otherLineColor = Color.FromRgb(217, 236, 92);

        /// <summary>
        /// The IsComponentLoaded guard makes a second call return early, so controls are not
        /// rebuilt and handlers are not subscribed twice. Three horizontal panels are built: two
        /// docked at the top in the order added and one at the bottom, with RootGrid filling the
        /// remaining space. Each panel's child order is its left-to-right order on screen. Each
        /// button is wired to the handler named on its Click line, which is not always the handler
        /// its name suggests. PreviewKeyDown is a tunnelling event, so the window sees keys before
        /// the focused child does.
        /// </summary>
        public void InitializeComponent() {
            if (IsComponentLoaded) {
                return;
            }
            IsComponentLoaded = true;
            PreviewKeyDown += OnWindowKeyDown;

            ScreenshotPanel = new StackPanel { Orientation = Orientation.Horizontal };
            TitleText = new TextBlock();
            ZoomOutButton = new Button();
            ZoomOutButton.Click += OnToolButtonClick;
            ZoomInButton = new Button();
            ZoomInButton.Click += OnToolButtonClick;
            PanButton = new Button();
            PanButton.Click += OnToolButtonClick;
            ResetViewButton = new Button();
            ResetViewButton.Click += OnRotateClockwiseClick;
            RotateLeftButton = new Button();
            RotateLeftButton.Click += OnRotateCounterClockwiseClick;
            RotateRightButton = new Button();
            RotateRightButton.Click += OnFlipHorizontalClick;
            TiltUpButton = new Button();
            TiltUpButton.Click += OnFlipVerticalClick;
            TiltDownButton = new Button();
            TiltDownButton.Click += OnToolButtonClick;
            SliceUpButton = new Button();
            SliceUpButton.Click += OnToolButtonClick;
            OverlayLabel = new TextBlock();
            OverlayToggleButton = new Button { Content = OverlayLabel };
            OverlayToggleButton.Click += OnOverlayClick;
            SyncLabel = new TextBlock();
            SyncToggleButton = new Button { Content = SyncLabel };
            SyncToggleButton.Click += OnSyncClick;
            PreviousSliceButton = new Button();
            PreviousSliceButton.Click += OnAutoAlignClick;
            NextSliceButton = new Button();
            NextSliceButton.Click += OnMatchButtonClick;
            CenterButton = new Button();
            CenterButton.Click += OnCompareClickedAsync;
            HighlightToggleButton = new Button();
            HighlightToggleButton.Click += OnHighlightClick;
            CrosshairDragButton = new Button();
            CrosshairDragButton.Click += OnApplySavedClick;
            MeasureButton = new Button();
            MeasureButton.Click += OnResetClick;
            ScreenshotPanel.Children.Add(TitleText);
            ScreenshotPanel.Children.Add(ZoomOutButton);
            ScreenshotPanel.Children.Add(ZoomInButton);
            ScreenshotPanel.Children.Add(PanButton);
            ScreenshotPanel.Children.Add(ResetViewButton);
            ScreenshotPanel.Children.Add(RotateLeftButton);
            ScreenshotPanel.Children.Add(RotateRightButton);
            ScreenshotPanel.Children.Add(TiltUpButton);
            ScreenshotPanel.Children.Add(TiltDownButton);
            ScreenshotPanel.Children.Add(SliceUpButton);
            ScreenshotPanel.Children.Add(OverlayToggleButton);
            ScreenshotPanel.Children.Add(SyncToggleButton);
            ScreenshotPanel.Children.Add(PreviousSliceButton);
            ScreenshotPanel.Children.Add(NextSliceButton);
            ScreenshotPanel.Children.Add(CenterButton);
            ScreenshotPanel.Children.Add(HighlightToggleButton);
            ScreenshotPanel.Children.Add(CrosshairDragButton);
            ScreenshotPanel.Children.Add(MeasureButton);

            ToolbarPanel = new StackPanel { Orientation = Orientation.Horizontal };
            ResolutionComboBox = new ComboBox();
            ResolutionComboBox.SelectionChanged += OnResolutionChanged;
            ColorButton = new Button();
            ColorButton.Click += ToggleSetupMode;
            ColorBorder = new Border { Child = ColorButton };
            CloseButton = new Button();
            CloseButton.Click += EnterMatchPhase;
            StatusText = new TextBlock();
            FitButton = new Button();
            FitButton.Click += OnToolButtonClick;
            FullscreenButton = new Button();
            FullscreenButton.Click += OnToolButtonClick;
            ToolbarPanel.Children.Add(ResolutionComboBox);
            ToolbarPanel.Children.Add(ColorBorder);
            ToolbarPanel.Children.Add(CloseButton);
            ToolbarPanel.Children.Add(StatusText);
            ToolbarPanel.Children.Add(FitButton);
            ToolbarPanel.Children.Add(FullscreenButton);

            FooterPanel = new StackPanel { Orientation = Orientation.Horizontal };
            ColorSwatch = new Ellipse { Width = 14d, Height = 14d };
            InfoButton = new Button { Content = ColorSwatch };
            InfoButton.Click += OnColorPopupClick;
            SwatchPanel = new WrapPanel();
            ColorPopup = new Popup { Child = SwatchPanel, PlacementTarget = InfoButton };
            SpacingComboBox = new ComboBox();
            SpacingComboBox.SelectionChanged += OnThicknessChanged;
            HelpButton = new Button();
            HelpButton.Click += OnSettingsClick;
            FooterPanel.Children.Add(InfoButton);
            FooterPanel.Children.Add(ColorPopup);
            FooterPanel.Children.Add(SpacingComboBox);
            FooterPanel.Children.Add(HelpButton);

            RootGrid = new Grid();

            var layout = new DockPanel();
            DockPanel.SetDock(ScreenshotPanel, Dock.Top);
            layout.Children.Add(ScreenshotPanel);
            DockPanel.SetDock(ToolbarPanel, Dock.Top);
            layout.Children.Add(ToolbarPanel);
            DockPanel.SetDock(FooterPanel, Dock.Bottom);
            layout.Children.Add(FooterPanel);
            layout.Children.Add(RootGrid);
            Content = layout;
        }

        /// <summary>
        /// Registers a render window whose voxel coordinates are offset from this window's by
        /// origin. The WindowCleanup object ties the two windows together. The same closedHandler
        /// delegate is subscribed to the linked window's Closed event and stored in LinkedWindows,
        /// so that exact instance is available for later unsubscription.
        /// </summary>
        private void OpenLinkedWindow(VolumeRenderWindow win, (int, int, int) origin) {
            var cleanup = new WindowCleanup { Window = this, ClosingWindow = win };
            EventHandler closedHandler = cleanup.OnOwnerClosed;
            cleanup.ClosingWindow.Closed += closedHandler;
            cleanup.ClosingWindow.LinkedCursorToggle = cleanup.RaiseCloseRequested;
            LinkedWindows.Add((cleanup.ClosingWindow, origin, closedHandler));
            UpdateLinkButtonState();
            // A tuple holding NaN never compares equal to a real state, so the next unforced
            // SyncWindows call still pushes the cursor to the newly added window.
            LastSyncState = (double.NaN, double.NaN, double.NaN, false);
            // The owner's Closed event is hooked only once, through the first WindowCleanup
            // created; later links are only added to LinkedWindows.
            if (!IsCloseHookAttached) {
                IsCloseHookAttached = true;
                Closed += cleanup.OnOwnerClosing;
            }
        }

        /// <summary>
        /// Sends the shared cursor to each linked window. Nothing is sent if there are no linked
        /// windows, or if neither the position nor the visibility flag has changed and force is
        /// false. The cursor is shown only when both sync and highlight are on; otherwise nulls are
        /// sent to hide it. Example: cursor (120, 80, 40) and origin (100, 50, 0) give the linked
        /// window voxel (20, 30, 40). An exception from one window is swallowed, so the remaining
        /// windows are still updated.
        /// </summary>
        private void SyncWindows(bool force = false) {
            if (LinkedWindows.Count == 0) {
                return;
            }
            bool showCursor = IsSyncOn && IsHighlightOn;
            var state = (CursorX, CursorY, CursorZ, showCursor);
            // The state includes showCursor, so toggling sync or highlight counts as a change even
            // when the position stays the same.
            if (!force && state == LastSyncState) {
                return;
            }
            LastSyncState = state;
            foreach (var (window, origin, _) in LinkedWindows) {
                try {
                    if (showCursor) {
                        window.SetCursorVoxel(CursorX - origin.Item1, CursorY - origin.Item2, CursorZ - origin.Item3);
                    } else {
                        window.SetCursorVoxel(null, null, null);
                    }
                } catch {
                }
            }
        }

        /// <summary>
        /// The button is enabled only while at least one window is linked. The null check allows
        /// this to run before InitializeComponent has created the button.
        /// </summary>
        private void UpdateLinkButtonState() {
            if (HighlightToggleButton != null) {
                HighlightToggleButton.IsEnabled = LinkedWindows.Count > 0;
            }
        }

        /// <summary>
        /// Flips highlight and restyles the button: bold on blue when on, semibold on grey when
        /// off. Sync is forced so linked windows show or hide their cursor immediately.
        /// </summary>
        private void OnHighlightClick(object sender, RoutedEventArgs e) {
            IsHighlightOn = !IsHighlightOn;
            if (HighlightToggleButton != null) {
                HighlightToggleButton.FontWeight = IsHighlightOn ? FontWeights.Bold : FontWeights.SemiBold;
                HighlightToggleButton.Background = IsHighlightOn ? new SolidColorBrush(Color.FromRgb(42, 77, 134)) : new SolidColorBrush(Color.FromRgb(42, 42, 42));
            }
            SyncWindows(true);
            SetStatusText(IsHighlightOn
                ? Localizer.Choose(StringTable.HighlightOnText(), StringTable.HighlightOnTextAlt())
                : Localizer.Choose(StringTable.HighlightOffText(), StringTable.HighlightOffTextAlt()));
        }

        /// <summary>
        /// Updates one view's crosshair. It syncs linked windows first and stops if that view's
        /// overlay canvas or horizontal line has not been created yet. Crosshair lines and the
        /// centre dot are visible only while IsSyncOn. When visible, they are coloured by plane
        /// axis, scaled for zoom, and centred on the projected cursor.
        /// </summary>
        private void RefreshView(int index) {
            SyncWindows(false);
            if (overlayCanvases[index] == null || HorizontalLines[index] == null) {
                return;
            }
            // Sizes are floored at 1 so a view not yet laid out, with width or height 0, still
            // yields positive dimensions.
            PositionAxisLabels(index, Math.Max(1d, viewBorders[index]?.ActualWidth ?? 1d), Math.Max(1d, viewBorders[index]?.ActualHeight ?? 1d));
            bool visible = IsSyncOn;
            HorizontalLines[index].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            VerticalLines[index].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (CenterDots[index] != null) {
                CenterDots[index].Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            }
            if (!visible) {
                return;
            }
            double width = Math.Max(1d, viewBorders[index]?.ActualWidth ?? 1d);
            double height = Math.Max(1d, viewBorders[index]?.ActualHeight ?? 1d);
            ProjectToView(index, width, height, out double x, out double y);
            GetPlaneAxes(index, out _, out _, out _, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            // The horizontal line runs along the plane's u vector and the vertical line along v.
            // Each takes the colour GetAxisColor gives for the axis DominantAxis picks from that
            // vector.
            Color horizontalColor = GetAxisColor(DominantAxis(ux, uy, uz));
            Color verticalColor = GetAxisColor(DominantAxis(vx, vy, vz));
            HorizontalLines[index].Stroke = new SolidColorBrush(horizontalColor);
            VerticalLines[index].Stroke = new SolidColorBrush(verticalColor);
            UpdateStrokeScale(index);
            // The radius is read after UpdateStrokeScale so it matches the zoom-scaled dot. With
            // no dot it defaults to 5.
            double radius = (CenterDots[index]?.Width ?? 10d) / 2d;
            SetLineEndpoints(HorizontalLines[index], x, y, 1d, 0d, width, height);
            SetLineEndpoints(VerticalLines[index], x, y, 0d, 1d, width, height);
            if (CenterDots[index] != null) {
                Canvas.SetLeft(CenterDots[index], x - radius);
                Canvas.SetTop(CenterDots[index], y - radius);
                Panel.SetZIndex(CenterDots[index], 80);
            }
            // The dot sits at z-index 80, above the lines at 70.
            Panel.SetZIndex(HorizontalLines[index], 70);
            Panel.SetZIndex(VerticalLines[index], 70);
        }

        /// <summary>
        /// Thickness is inversely proportional to zoomScale. At zoomScale 2, lines are 0.7 thick
        /// and the dot is 5 wide with a 0.5 stroke. A zoomScale at or below 1e-6 is treated as 1 to
        /// avoid dividing by a near-zero value.
        /// </summary>
        private void UpdateStrokeScale(int index) {
            double scale = zoomScale > 1e-06 ? 1d / zoomScale : 1d;
            if (HorizontalLines[index] != null) {
                HorizontalLines[index].StrokeThickness = 1.4 * scale;
            }
            if (VerticalLines[index] != null) {
                VerticalLines[index].StrokeThickness = 1.4 * scale;
            }
            Ellipse dot = CenterDots[index];
            if (dot != null) {
                dot.Width = dot.Height = 10d * scale;
                dot.StrokeThickness = 1d * scale;
            }
        }

        /// <summary>
        /// Projects the 8 corners of the crop box onto this view's plane and returns the centre and
        /// size of their bounding rectangle in screen units. The box is centred on CenterX/Y/Z with
        /// a half-extent of CropFraction times voxel count over 2, at least 1 voxel. Example:
        /// CropFractionX 0.5 and VoxelCountX 200 give halfX 50. The incoming width and height are
        /// replaced by ReadViewMetrics' values.
        /// </summary>
        private void ComputeSliceBounds(int index, double width, double height, out double centerX, out double centerY, out double boxWidth, out double boxHeight) {
            // EnsureCenter runs before CenterX, CenterY and CenterZ are read below.
            EnsureCenter();
            ReadViewMetrics(index, out width, out height, out double scaleX, out double scaleY, out double spacingU, out double spacingV,
                out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            double halfX = Math.Max(1d, CropFractionX * Volume.VoxelCountX / 2d);
            double halfY = Math.Max(1d, CropFractionY * Volume.VoxelCountY / 2d);
            double halfZ = Math.Max(1d, CropFractionZ * Volume.VoxelCountZ / 2d);
            double originX = ViewOriginsX[index];
            double originY = ViewOriginsY[index];
            double originZ = ViewOriginsZ[index];
            // Starting from infinities lets the first corner set both the minimum and the maximum.
            double minX = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double minY = double.PositiveInfinity;
            double maxY = double.NegativeInfinity;
            double[] xs = { CenterX - halfX, CenterX + halfX };
            double[] ys = { CenterY - halfY, CenterY + halfY };
            double[] zs = { CenterZ - halfZ, CenterZ + halfZ };
            foreach (double cornerX in xs) {
                foreach (double cornerY in ys) {
                    foreach (double cornerZ in zs) {
                        double u = (cornerX - originX) * ux + (cornerY - originY) * uy + (cornerZ - originZ) * uz;
                        double v = (cornerX - originX) * vx + (cornerY - originY) * vy + (cornerZ - originZ) * vz;
                        // This is the same projection as ProjectToView: view centre plus the
                        // offset along the axis, divided by spacing to get samples, times pixels
                        // per sample.
                        double screenX = width / 2d + u / Math.Max(1e-09, spacingU) * scaleX;
                        double screenY = height / 2d + v / Math.Max(1e-09, spacingV) * scaleY;
                        if (screenX < minX) {
                            minX = screenX;
                        }
                        if (screenX > maxX) {
                            maxX = screenX;
                        }
                        if (screenY < minY) {
                            minY = screenY;
                        }
                        if (screenY > maxY) {
                            maxY = screenY;
                        }
                    }
                }
            }
            centerX = (minX + maxX) / 2d;
            centerY = (minY + maxY) / 2d;
            // Each dimension has a minimum of 24 pixels, so a tiny or flat crop box still produces
            // a visible box.
            boxWidth = Math.Max(24d, maxX - minX);
            boxHeight = Math.Max(24d, maxY - minY);
        }

        /// <summary>
        /// Measures a view: it prefers the overlay canvas size and falls back to the view border
        /// when the canvas is under 4 pixels. Spacing comes from Volume.ComputeSliceSpacingCore
        /// over a samples-by-samples grid. Scale is pixels per sample, using the smaller fit so
        /// both axes share one scale. Example: a 600x400 canvas with SampleCount 256 gives
        /// min(2.34, 1.5625) = 1.5625.
        /// </summary>
        private void ReadViewMetrics(int index, out double width, out double height, out double scaleX, out double scaleY, out double spacingU, out double spacingV,
            out double ux, out double uy, out double uz, out double vx, out double vy, out double vz) {
            width = Math.Max(1d, overlayCanvases[index]?.ActualWidth ?? 0d);
            height = Math.Max(1d, overlayCanvases[index]?.ActualHeight ?? 0d);
            if (width < 4d) {
                width = Math.Max(1d, viewBorders[index]?.ActualWidth ?? 1d);
            }
            if (height < 4d) {
                height = Math.Max(1d, viewBorders[index]?.ActualHeight ?? 1d);
            }
            GetPlaneAxes(index, out _, out _, out _, out ux, out uy, out uz, out vx, out vy, out vz);
            // A SampleCount below 2 is raised to 2.
            int samples = Math.Max(2, SampleCount);
            Volume.ComputeSliceSpacingCore(ViewOriginsX[index], ViewOriginsY[index], ViewOriginsZ[index], ux, uy, uz, vx, vy, vz, samples, samples, out spacingU, out spacingV, 1d, 1d, null);
            double scale = Math.Min(width / samples, height / samples);
            // A scale below 1e-9 is replaced by 1, so later divisions by scale stay finite.
            if (scale < 1e-09) {
                scale = 1d;
            }
            scaleX = scale;
            scaleY = scale;
        }

        /// <summary>
        /// Finds the cursor's screen point in a view. The cursor's offset from the view origin,
        /// dotted with u and v, gives in-plane distances, which are converted to pixels and
        /// measured from the view centre. Example: u = (1, 0, 0), spacingU 1, scale 2, cursor 10
        /// voxels along x, width 600 gives x = 300 + 20 = 320.
        /// </summary>
        private void ProjectToView(int index, double width, double height, out double x, out double y) {
            ReadViewMetrics(index, out width, out height, out double scaleX, out double scaleY, out double spacingU, out double spacingV,
                out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            double dx = CursorX - ViewOriginsX[index];
            double dy = CursorY - ViewOriginsY[index];
            double dz = CursorZ - ViewOriginsZ[index];
            double u = dx * ux + dy * uy + dz * uz;
            double v = dx * vx + dy * vy + dz * vz;
            x = width / 2d + u / Math.Max(1e-09, spacingU) * scaleX;
            y = height / 2d + v / Math.Max(1e-09, spacingV) * scaleY;
        }

        /// <summary>
        /// Does the inverse of ProjectToView. The pixel offset from the centre, divided by scale
        /// and multiplied by spacing, gives distances du and dv along u and v. Continuing the
        /// example, point.X 320 gives du = 20 / 2 * 1 = 10. The normal n = u × v, and the cursor's
        /// current depth along n is kept, so the cursor moves only within the current slice plane.
        /// </summary>
        private void DragCrosshair(int index, Point point) {
            ReadViewMetrics(index, out double width, out double height, out double scaleX, out double scaleY, out double spacingU, out double spacingV,
                out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
            double du = (point.X - width / 2d) / scaleX * spacingU;
            double dv = (point.Y - height / 2d) / scaleY * spacingV;
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            double depth = (CursorX - ViewOriginsX[index]) * nx + (CursorY - ViewOriginsY[index]) * ny + (CursorZ - ViewOriginsZ[index]) * nz;
            // Each coordinate is clamped to [0, count - 1]. Math.Max(0, ...) keeps the upper bound
            // at 0 or more, so Math.Clamp never gets a minimum above its maximum, even for an
            // empty axis.
            CursorX = Math.Clamp(ViewOriginsX[index] + ux * du + vx * dv + nx * depth, 0d, Math.Max(0, Volume.VoxelCountX - 1));
            CursorY = Math.Clamp(ViewOriginsY[index] + uy * du + vy * dv + ny * depth, 0d, Math.Max(0, Volume.VoxelCountY - 1));
            CursorZ = Math.Clamp(ViewOriginsZ[index] + uz * du + vz * dv + nz * depth, 0d, Math.Max(0, Volume.VoxelCountZ - 1));
        }

        /// <summary>
        /// Normalises the direction, falling back to horizontal when it is near zero length. The
        /// line then extends twice the larger view dimension each way, so it spans the whole view
        /// wherever the point lies inside it. Example: 600x400 gives a reach of 1200, and a
        /// horizontal line runs from x - 1200 to x + 1200.
        /// </summary>
        private static void SetLineEndpoints(Line line, double x, double y, double dirX, double dirY, double width, double height) {
            double length = Math.Sqrt(dirX * dirX + dirY * dirY);
            if (length < 1e-09) {
                dirX = 1d;
                dirY = 0d;
                length = 1d;
            }
            dirX /= length;
            dirY /= length;
            double reach = Math.Max(width, height) * 2d;
            line.X1 = x - dirX * reach;
            line.Y1 = y - dirY * reach;
            line.X2 = x + dirX * reach;
            line.Y2 = y + dirY * reach;
        }

        /// <summary>
        /// Refreshes all three views, then sets the on/off text and bold weight of the overlay and
        /// sync buttons. Each view's RefreshView calls SyncWindows unforced, so only the first call
        /// can send anything.
        /// </summary>
        private void RefreshLabels() {
            for (int i = 0; i < 3; i++) {
                RefreshView(i);
            }
            if (OverlayLabel != null) {
                OverlayLabel.Text = IsOverlayOn ? StringTable.OnLabel() : StringTable.OffLabel();
            }
            if (OverlayToggleButton != null) {
                OverlayToggleButton.FontWeight = IsOverlayOn ? FontWeights.Bold : FontWeights.Normal;
            }
            if (SyncLabel != null) {
                SyncLabel.Text = IsSyncOn ? StringTable.OnLabel() : StringTable.OffLabel();
            }
            if (SyncToggleButton != null) {
                SyncToggleButton.FontWeight = IsSyncOn ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private void OnColorPopupClick(object sender, RoutedEventArgs e) {
            if (ColorPopup != null) {
                ColorPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Swatch buttons carry a colour string in Tag, which ColorConverter parses. A parse
        /// failure is ignored and the previous colour is kept. The popup closes in every case.
        /// </summary>
        private void OnColorSwatchClick(object sender, RoutedEventArgs e) {
            if (sender is Button button && button.Tag is string tag) {
                try {
                    var color = (Color)ColorConverter.ConvertFromString(tag);
                    SwatchColor = color;
                    if (ColorSwatch != null) {
                        ColorSwatch.Fill = new SolidColorBrush(color);
                    }
                } catch {
                }
            }
            if (ColorPopup != null) {
                ColorPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// LineThickness changes only when the selected item's content parses. Otherwise the old
        /// value stays.
        /// </summary>
        private void OnThicknessChanged(object sender, SelectionChangedEventArgs e) {
            if (SpacingComboBox?.SelectedItem is ComboBoxItem item && LineThicknessMenu.TryParseThickness(item.Content, out double thickness)) {
                LineThickness = thickness;
            }
        }

        private void OnOverlayClick(object sender, RoutedEventArgs e) {
            IsOverlayOn = !IsOverlayOn;
            RefreshLabels();
            SetStatusText(IsOverlayOn ? Localizer.Choose(StringTable.OverlayOnText(), StringTable.OverlayOnTextAlt()) : StringTable.OverlayOffText());
        }

        /// <summary>
        /// RefreshLabels follows, because RefreshView reads IsSyncOn to show or hide crosshairs.
        /// </summary>
        private void OnSyncClick(object sender, RoutedEventArgs e) {
            IsSyncOn = !IsSyncOn;
            RefreshLabels();
            SetStatusText(IsSyncOn
                ? Localizer.Choose(StringTable.SyncOnText(), StringTable.SyncOnTextAlt())
                : Localizer.Choose(StringTable.SyncOffText(), StringTable.SyncOffTextAlt()));
        }

        private void SetStatusText(string text) {
            StatusText.Text = text;
        }

        /// <summary>
        /// SourceInitialized is raised once the native window handle exists, which is the point at
        /// which dark mode is applied.
        /// </summary>
        private void OnSourceInitialized(object sender, EventArgs e) {
            WindowHelper.ApplyDarkMode(this);
        }

        /// <summary>
        /// The primary text has a prefix, the value and a suffix. The secondary text has no suffix.
        /// Both use the same number format, and Localizer.Choose picks one.
        /// </summary>
        private void ShowCoordinates(double value) {
            string primary = StringTable.CoordinatePrefix() + value.ToString(StringTable.CoordinateFormat()) + StringTable.CoordinateSuffix();
            string secondary = StringTable.CoordinatePrefixAlt() + value.ToString(StringTable.CoordinateFormat());
            SetStatusText(Localizer.Choose(primary, secondary));
        }

        /// <summary>
        /// A negative ActiveViewIndex means no view is active, so nothing is refreshed.
        /// </summary>
        private void OnViewClicked(object sender, MouseButtonEventArgs e) {
            if (ActiveViewIndex >= 0) {
                RefreshViewState(ActiveViewIndex);
            }
        }

        /// <summary>
        /// An exception from LayoutSettings.SyncPanel is swallowed, so loading continues.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e) {
            try {
                LayoutSettings.SyncPanel(ScreenshotPanel, StringTable.mcq());
            } catch {
            }
        }

        private void OnResetClick2(object sender, RoutedEventArgs e) {
            RefreshViews(true);
            EnterFovSetup();
        }

        /// <summary>
        /// IsHitTestVisible false lets mouse input pass through the line to the elements beneath.
        /// The thickness of 1.4 matches the base value in UpdateStrokeScale.
        /// </summary>
        internal static Line CreateCrosshairLine(Color color) {
            return new Line {
                Stroke = new SolidColorBrush(color),
                StrokeThickness = 1.4,
                IsHitTestVisible = false
            };
        }

        internal static TextBlock CreateLabel() {
            return new TextBlock {
                FontSize = 16d,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(245, 215, 110)),
                IsHitTestVisible = false
            };
        }

        private void OnViewHovered(object sender, MouseEventArgs e) {
            ClearCrosshair();
        }

        /// <summary>
        /// Measuring with infinite space makes DesiredSize report the text's natural single-pass
        /// width.
        /// </summary>
        internal static double MeasureTextWidth(TextBlock text) {
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return text.DesiredSize.Width;
        }

        /// <summary>
        /// The cursor rectangle gets Cross or SizeAll, and it is assigned only when it differs from
        /// the current cursor. The border and overlay canvas are set to Cross only in cross mode
        /// and are left unchanged otherwise.
        /// </summary>
        private void ApplyCursorState(bool crossCursor, ref ViewSlot slot) {
            Cursor cursor = crossCursor ? Cursors.Cross : Cursors.SizeAll;
            if (CursorRectangles[slot.Index] != null && CursorRectangles[slot.Index].Cursor != cursor) {
                CursorRectangles[slot.Index].Cursor = cursor;
            }
            if (!crossCursor) {
                return;
            }
            viewBorders[slot.Index].Cursor = Cursors.Cross;
            if (overlayCanvases[slot.Index] != null) {
                overlayCanvases[slot.Index].Cursor = Cursors.Cross;
            }
        }

        /// <summary>
        /// Runs only while crop editing is on, laying out handles in all three views.
        /// </summary>
        private void RefreshCrosshairs() {
            if (!IsCropEditing) {
                return;
            }
            for (int i = 0; i < 3; i++) {
                LayoutPlaneHandles(i);
            }
        }

        /// <summary>
        /// Highlighted buttons are bold, with a blue background and a 2-pixel light-blue border.
        /// Others are normal weight on grey with a 1-pixel border. Text is white in both states.
        /// </summary>
        internal static void ApplyButtonHighlight(Button button, bool highlighted) {
            if (button == null) {
                return;
            }
            button.FontWeight = highlighted ? FontWeights.Bold : FontWeights.Normal;
            button.Background = highlighted ? new SolidColorBrush(Color.FromRgb(42, 77, 134)) : new SolidColorBrush(Color.FromRgb(42, 42, 42));
            button.BorderBrush = highlighted ? new SolidColorBrush(Color.FromRgb(106, 164, 240)) : new SolidColorBrush(Color.FromRgb(58, 58, 58));
            button.BorderThickness = new Thickness(highlighted ? 2 : 1);
            button.Foreground = Brushes.White;
        }

        /// <summary>
        /// Case-insensitive prefix test: modality "ct" matches a volume whose Modality is "CT". A
        /// null Modality gives false.
        /// </summary>
        internal static bool ModalityMatches(Volume volume, string modality) {
            return volume.Modality?.StartsWith(modality, StringComparison.OrdinalIgnoreCase) ?? false;
        }

        internal static Color GetAxisColor(int axis) {
            switch (axis) {
            case 1:
                return targetLineColor;
            case 0:
                return sourceLineColor;
            }
            return otherLineColor;
        }

        /// <summary>
        /// Drag and click state for one annotation. Children starts as an empty list, never null.
        /// </summary>
        private sealed class AnnotationState {
            public int ViewIndex;
            public bool IsDragging;
            public int ClickCount;
            public Point StartPoint;
            public Point CurrentPoint;
            public Line GuideLine;
            public TextBlock Label;
            public List<UIElement> Children = new List<UIElement>();
        }

        /// <summary>
        /// OnSliderMouseDown jumps the slider to the clicked fraction of its width. Example: width
        /// 200, click at x 50, range 0 to 100 gives 25. A width of 1 or less gives Minimum. Handled
        /// stays false so the slider's own handling still runs.
        /// </summary>
        private sealed class SliderClickHandler {
            public static MouseButtonEventHandler MouseDownHandler;
            public static Func<ViewerMenuItem, bool> ItemFilter;
            public static readonly SliderClickHandler Instance = new SliderClickHandler();

            internal void OnSliderMouseDown(object sender, MouseButtonEventArgs e) {
                if (!(sender is Slider slider)) {
                    return;
                }
                Point position = e.GetPosition(slider);
                double ratio = slider.ActualWidth > 1d ? position.X / slider.ActualWidth : 0d;
                slider.Value = slider.Minimum + ratio * (slider.Maximum - slider.Minimum);
                e.Handled = false;
            }

            /// <summary>
            /// Ordinal, case-sensitive prefix match on the item Id.
            /// </summary>
            internal bool MatchesSeriesPrefix(ViewerMenuItem item) {
                return item.Id.StartsWith(StringTable.SeriesItemPrefix(), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Each report is prefixed with a localised label and forwarded to ReportSink. Nothing
        /// happens while ReportSink is null.
        /// </summary>
        private sealed class StatusReporter {
            public Action<string> ReportSink;

            internal void ReportMeasurement(string text) {
                ReportSink?.Invoke(Localizer.Choose(StringTable.MeasurementPrefix(), StringTable.MeasurementPrefixAlt()) + text);
            }

            internal void ReportPosition(string text) {
                ReportSink?.Invoke(Localizer.Choose(StringTable.PositionPrefix(), StringTable.PositionPrefixAlt()) + text);
            }
        }

        private sealed partial class ViewportHandlers {
            /// <summary>
            /// SlotIndex keys the drag and mouse-up handlers; ComponentIndex keys the slider and
            /// panel handlers.
            /// </summary>
            public int SlotIndex;
            public int ComponentIndex;
            public Border Frame;
            public bool IsPressed;
            public Canvas OverlayCanvas;
            public RegistrationMprWindow Owner;
            public MouseEventHandler MoveHandler;
            public MouseButtonEventHandler ButtonHandler;
            public Action ClickAction;

            internal void OnMouseDown(object sender, MouseButtonEventArgs e) {
                Owner.BeginHandleDrag(SlotIndex, e, StringTable.GetString1123());
            }

            /// <summary>
            /// Moves are forwarded only while this slot is the owner's active view, so moves over
            /// other views during a drag are ignored.
            /// </summary>
            internal void OnMouseDrag(object sender, MouseEventArgs e) {
                if (Owner.ActiveViewIndex == SlotIndex) {
                    Owner.HandleHandleDrag(SlotIndex, e);
                }
            }

            internal void OnMouseUp(object sender, MouseButtonEventArgs e) {
                Owner.RefreshViewState(SlotIndex);
            }

            internal void OnDragMove(object sender, MouseEventArgs e) {
                if (Owner.ActiveViewIndex == SlotIndex) {
                    Owner.HandleHandleDrag(SlotIndex, e);
                }
            }

            internal void OnPreviewMouseUp(object sender, MouseButtonEventArgs e) {
                Owner.RefreshViewState(SlotIndex);
            }

            /// <summary>
            /// Slider percent becomes a fraction, so 50 gives 0.5. The ellipse cursor is redrawn
            /// only when this component holds the crosshair and its IsAxisPrimary result has
            /// changed.
            /// </summary>
            internal void OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
                bool wasPrimary = Owner.IsAxisPrimary(ComponentIndex);
                Owner.panelCenters[ComponentIndex] = e.NewValue / 100d;
                Owner.UpdateInfoText(ComponentIndex);
                if (Owner.crosshairViewIndex == ComponentIndex && wasPrimary != Owner.IsAxisPrimary(ComponentIndex)) {
                    Owner.UpdateEllipseCursor(ComponentIndex, Owner.crosshairPosition);
                }
            }

            /// <summary>
            /// The panel is selected first. If TrySelectLineAt hits a line, handling stops;
            /// otherwise the press is handled as a left-button mouse down.
            /// </summary>
            internal void OnPreviewMouseDown(object sender, MouseButtonEventArgs e) {
                Owner.SelectPanel(ComponentIndex);
                if (Owner.TrySelectLineAt(ComponentIndex, e)) {
                    return;
                }
                Owner.HandleMouseDown(ComponentIndex, e, MouseButton.Left);
            }
        }
    }
}

/*
 * Handles viewer toolbar actions and the overlays drawn over each viewport. These cover flipping a
 * cell, switching a 3D cursor select mode that shows crosshairs, a two-click match-point flow that
 * records a normalized offset between slots 0 and 1, the settings dialog, a one-item right-click
 * menu keyed by button name, and reference lines where other viewports' image planes cross each
 * viewport. Per-view geometry is loaded lazily from the image file. Intersection endpoints and
 * projected cursor points are found in image pixels and then mapped to canvas coordinates by the
 * same fit-and-center transform. The state shared across these methods is the viewers list,
 * selectedIndex, IsCursor3DMode, CursorPatientPoint and the registration fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow
    {
        private void OnFlipHorizontalClick(object sender, RoutedEventArgs e)
        {
            var v = GetCurrentCell();
            // A horizontal flip toggles isLoaded and mirrors phase around 360: 90 becomes 270, and
            // 0 stays 0 because 360 % 360 is 0. ApplyTransforms then applies the updated cell
            // state.
            v.isLoaded = !v.isLoaded;
            v.phase = (360 - v.phase) % 360;
            ApplyTransforms(v);
        }
        private void OnFlipVerticalClick(object sender, RoutedEventArgs e)
        {
            var v = GetCurrentCell();
            // The vertical flip toggles isBusy instead of isLoaded but mirrors phase in the same
            // way.
            v.isBusy = !v.isBusy;
            v.phase = (360 - v.phase) % 360;
            ApplyTransforms(v);
        }

        private void OnSelectToolClick(object sender, RoutedEventArgs e)
        {
            // The mode is toggled before the button is restyled, so the bold weight and the fill
            // chosen below reflect the new state.
            IsCursor3DMode = !IsCursor3DMode;
            if (SelectToolButton != null)
            {
                SelectToolButton.FontWeight = IsCursor3DMode ? FontWeights.Bold : FontWeights.SemiBold;
                SelectToolButton.Background = IsCursor3DMode
                    ? new SolidColorBrush(Color.FromRgb(0x2A, 0x4D, 0x86))
                    : new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
                SelectToolButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
                SelectToolButton.BorderThickness = new Thickness(1);
                SelectToolButton.Foreground = Brushes.White;
            }

            // Overlays are cleared on both transitions, so no crosshair from a previous cursor
            // point survives turning the mode on or off.
            ResetViewportOverlays();
            if (IsCursor3DMode)
            {
                // Turning the mode on also makes Select the active tool and starts background
                // processing of multi-frame series through RefreshComparisonCandidates.
                activeTool = Tool.Select;
                RefreshToolbar();
                statusText.Text = Localizer.Choose(StringTable.SelectOnStatus(), StringTable.SelectOnStatusAlt());
                RefreshComparisonCandidates();
            }
            else
            {
                statusText.Text = StringTable.SelectOffStatus();
            }
        }

        private void ResetViewportOverlays()
        {
            // Dropping the cursor point matters because PlaceCrosshairForTile and
            // RefreshSelectionOverlay hide crosshairs whenever CursorPatientPoint is null.
            CursorPatientPoint = null;
            foreach (var v in viewers)
                SetCrosshairVisible(v, false);
        }

        private void ExitSelectTool()
        {
            // This is a no-op outside select mode, so it can be called from anywhere without
            // restyling the button or overwriting the status text.
            if (!IsCursor3DMode) return;

            IsCursor3DMode = false;
            // Clear crosshair from all viewports
            ResetViewportOverlays();

            if (SelectToolButton != null)
            {
                SelectToolButton.FontWeight = FontWeights.SemiBold;
                SelectToolButton.Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x2A));
                SelectToolButton.BorderBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));
                SelectToolButton.BorderThickness = new Thickness(1);
                SelectToolButton.Foreground = Brushes.White;
            }

            statusText.Text = StringTable.SelectOffStatus();
        }

        private static string BuildSeriesLabel(DicomSeries series)
        {
            // A blank or whitespace description falls back to the modality. A label longer than 22
            // characters keeps its first 20 plus the ellipsis string, so a 25-character
            // description becomes 20 characters and an ellipsis, while a 22-character one is left
            // whole.
            string label = string.IsNullOrWhiteSpace(series.Description) ? series.Modality : series.Description;
            if (label.Length > 22)
                label = label.Substring(0, 20) + StringTable.Ellipsis();
            return label;
        }

        private void SetLayoutButtonState(bool isActive)
        {
            // A null button is tolerated, because this can be called before the toolbar exists.
            if (LayoutButton == null) return;
            LayoutButton.FontWeight = isActive ? FontWeights.Bold : FontWeights.SemiBold;
            LayoutButton.Background = isActive
                ? new SolidColorBrush(Color.FromRgb(0x2A, 0x4D, 0x86))
                : Brushes.Transparent;
        }

        private void ResetRegistration()
        {
            // Every registration field returns to its idle value, so a later Match phase starts
            // with no series, images or picked points.
            RegistrationPhaseField = RegPhase.Off;
            IsPickingMatchPoints = false;
            FixedSeries = MovingSeries = null;
            FixedImage = MovingImage = null;
            MatchFixedPoint = MatchMovingPoint = null;
            movingImageIndex = -1;
            if (ResultBorder != null)
                ResultBorder.Visibility = Visibility.Collapsed;
            SetLayoutButtonState(false);
            if (viewers.Count > 0 && viewers[0].series != null)
                _ = ShowSeriesAsync(viewers[0], false);
            statusText.Text = Localizer.Choose(StringTable.MatchResetStatus(), StringTable.MatchResetStatusAlt());
        }

        private void OnConfirmMatchClick(object sender, RoutedEventArgs e)
        {
            // Point picking can only start during the Match phase. Clearing both points means the
            // next click on slot 0 begins a new pair.
            if (RegistrationPhaseField != RegPhase.Match) return;
            IsPickingMatchPoints = true;
            MatchFixedPoint = MatchMovingPoint = null;
            statusText.Text = Localizer.Choose(StringTable.MatchPromptStatus(), StringTable.MatchPromptStatusAlt());
            if (SecondaryStatusText != null)
                SecondaryStatusText.Text = Localizer.Choose(StringTable.MatchPromptHint(), StringTable.MatchPromptHintAlt());
        }

        private void HandleMatchPointClick(ViewState view, Point point)
        {
            // Clamping the canvas size to at least 1 avoids dividing by zero before layout has
            // sized the canvas. The click is stored in 0..1 fractions of the canvas.
            var w = Math.Max(1, view.canvas.ActualWidth);
            var h = Math.Max(1, view.canvas.ActualHeight);
            Point click = new Point(point.X / w, point.Y / h);
            // The first point is accepted only from slot 0 and only while none is stored. Clicks
            // on slot 1 before that fall through both branches and are ignored.
            if (view.slotIndex == 0 && MatchFixedPoint == null)
            {
                MatchFixedPoint = click;
                statusText.Text = Localizer.Choose(StringTable.FirstPointStatus(), StringTable.FirstPointStatusAlt());
                return;
            }
            if (view.slotIndex == 1 && MatchFixedPoint != null)
            {
                // The second point is accepted only from slot 1. The offset is fixed minus moving,
                // so fixed (0.40, 0.50) and moving (0.35, 0.60) give X 0.05 and Y -0.10.
                MatchMovingPoint = click;

                // Track accumulated translation
                MatchOffsetX = MatchFixedPoint.Value.X - click.X;
                MatchOffsetY = MatchFixedPoint.Value.Y - click.Y;
                // Picking ends here, and both points stay stored until OnConfirmMatchClick or
                // ResetRegistration clears them.
                IsPickingMatchPoints = false;
                statusText.Text = Localizer.Choose(StringTable.OffsetPrefix() + MatchOffsetX.ToString(StringTable.GetString175()) + StringTable.OffsetSeparator() + MatchOffsetY.ToString(StringTable.GetString175()) + StringTable.OffsetSuffix(),
                    StringTable.OffsetPrefixAlt() + MatchOffsetX.ToString(StringTable.GetString175()) + StringTable.OffsetSeparator() + MatchOffsetY.ToString(StringTable.GetString175()) + StringTable.OffsetSuffixAlt());
                if (SecondaryStatusText != null)
                    SecondaryStatusText.Text = Localizer.Choose(StringTable.MatchDoneHint(), StringTable.MatchDoneHintAlt());
            }
        }

        private void OnResetClick(object sender, RoutedEventArgs e)
        {
            ResetRegistration();
        }

        // -------- Settings --------

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            ShowSettings(null);
        }

        private void ShowSettings(string focusShortcutKey)
        {
            // If no main layout has been saved yet, the current LeftPanel arrangement is captured
            // and saved first, so the dialog always has a stored layout to start from.
            var layout = LayoutSettings.Load();
            if (layout.Main.Count == 0)
            {
                layout.Main = LayoutSettings.ReadLayout(LeftPanel);
                layout.Save();
            }
            var dialog = new SettingsWindow(shortcuts, viewerSettings, focusShortcutKey) { Owner = this };
            // Nothing is changed when the dialog is cancelled or returns null; GetValueOrDefault
            // turns null into false.
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                shortcuts = dialog.ResultShortcuts;
                viewerSettings = dialog.ResultNetwork;
                // Unless colors are kept per tool, the accent is reset to the default before
                // ApplyToolColor repaints with it.
                if (!ColorStore.PerTool)
                    accentColor = ColorSettings.GetDefaultColor();
                ApplyToolColor();
                // The layout is read again from storage rather than reusing the copy loaded above,
                // so anything saved after that load is what gets applied.
                LayoutSettings.ApplyLayout(LeftPanel, LayoutSettings.Load().Main);
            }
        }

        private void OnViewportRightClick(object sender, MouseButtonEventArgs e)
        {
            var state = new ContextMenuState();
            state.PanelHost = this;
            // The click may land on a template part or a text element inside a button, so the walk
            // goes up to the nearest ButtonBase. Unnamed buttons, and buttons without an entry in
            // contextMenuEntries, get no menu.
            ButtonBase button = FindAncestorButton(e.OriginalSource as DependencyObject);
            if (button == null || string.IsNullOrEmpty(button.Name))
                return;
            // The dictionary lookup writes straight into state.TagPair, which the menu header and
            // the OnTagButtonClick handler then both use.
            if (!contextMenuEntries.TryGetValue(button.Name, out state.TagPair))
                return;
            var menu = new ContextMenu { PlacementTarget = button, Placement = PlacementMode.Bottom };
            var item = new MenuItem
            {
                Header = Localizer.Choose(StringTable.MenuPrefix() + state.TagPair.Item2, StringTable.MenuPrefixAlt() + state.TagPair.Item2)
            };
            item.Click += state.OnTagButtonClick;
            menu.Items.Add(item);
            menu.IsOpen = true;
            // Marking the event handled stops it from routing further after this menu has opened.
            e.Handled = true;
        }

        private static ButtonBase FindAncestorButton(DependencyObject element)
        {
            while (element != null)
            {
                if (element is ButtonBase button)
                    return button;
                // The visual parent is used only for Visual or Visual3D elements. For content
                // elements, or when the visual parent is null, the logical parent is used instead,
                // so the walk can still leave text runs inside a button.
                DependencyObject parent = element is Visual || element is Visual3D ? VisualTreeHelper.GetParent(element) : null;
                if (parent == null)
                    parent = LogicalTreeHelper.GetParent(element);
                element = parent;
            }
            return null;
        }

        // -------- Orientation and plane intersections --------

        private static ViewOrientation ClassifyOrientation(ImageGeometry g)
        {
            // Classify by the dominant axis of the plane normal.
            if (g == null || !g.Valid) return ViewOrientation.Unknown;
            // The orientation comes from the largest absolute component of the plane normal. For
            // example, (0.1, 0.2, 0.97) is Axial. On ties, z is checked first, then x, then y, and
            // a largest component under 0.5 counts as Oblique.
            double[] r = g.NormalVector();
            double rx = Math.Abs(r[0]), ry = Math.Abs(r[1]), rz = Math.Abs(r[2]);
            if (Math.Max(rx, Math.Max(ry, rz)) < 0.5) return ViewOrientation.Oblique;
            if (rz >= rx && rz >= ry) return ViewOrientation.Axial;
            if (rx >= ry && rx >= rz) return ViewOrientation.Sagittal;
            if (ry >= rx && ry >= rz) return ViewOrientation.Coronal;
            return ViewOrientation.Oblique;
        }

        private void OnShowLinesClick(object sender, RoutedEventArgs e)
        {
            RedrawIntersectionLines();
        }

        // Projects the other viewports' image planes onto each viewport as finite segments.
        private void RedrawIntersectionLines()
        {
            // Lines are always cleared first, so unticking the checkbox removes lines that are
            // already drawn before the early return.
            foreach (var f in viewers)
                ClearIntersectionLines(f);
            if (LinesCheckBox?.IsChecked != true)
                return;
            // Geometry is ensured for every viewer up front, because each one serves both as a
            // target view and as a source of lines for the others.
            foreach (var dn in viewers)
                EnsureGeometry(dn);
            for (int i = 0; i < viewers.Count; i++)
            {
                var v = viewers[i];
                // The selected viewport never receives lines; only the other viewports show where
                // planes cross them.
                if (i == selectedIndex)
                    continue;
                var srcGeom = v.Geometry;
                if (srcGeom == null || !srcGeom.Valid || v.previewImage.Source == null)
                    continue;
                FitCanvasToViewport(v);
                // The selected viewport is tried first as a source, then the rest in index order.
                var storder = new List<int>();
                if (selectedIndex >= 0 && selectedIndex < viewers.Count && selectedIndex != i)
                    storder.Add(selectedIndex);
                for (int j = 0; j < viewers.Count; j++)
                    if (j != i && j != selectedIndex)
                        storder.Add(j);
                foreach (var src in storder)
                {
                    var other = viewers[src];
                    var og = other.Geometry;
                    if (og == null || !og.Valid)
                        continue;
                    // Parallel or nearly parallel planes have no usable crossing, so they produce
                    // no line.
                    if (AreNearlyParallel(og, srcGeom))
                        continue;
                    if (!TryGetIntersectionEndpoints(og, srcGeom, out Point p1, out Point p2))
                        continue;
                    if (!TryImageToCanvas(v, p1.X, p1.Y, out double ax, out double ay))
                        continue;
                    if (!TryImageToCanvas(v, p2.X, p2.Y, out double bx, out double byy))
                        continue;
                    // A line from the selected viewport is drawn thicker and more opaque. Once it
                    // is drawn, the break skips every other source for this target, so other lines
                    // appear only when the selected plane yields no segment here.
                    bool isActive = src == selectedIndex;
                    var seg = new System.Windows.Shapes.Line {
                        X1 = ax,
                        Y1 = ay,
                        X2 = bx,
                        Y2 = byy,
                        Stroke = new SolidColorBrush(Color.FromRgb(0xF5, 0xD7, 0x6E)),
                        StrokeThickness = isActive ? 2.0 : 1.2,
                        IsHitTestVisible = false,
                        Opacity = isActive ? 0.98 : 0.75
                    };
                    // A Z-index of 500 keeps reference lines above the image but below the
                    // crosshair parts, which use 999 and 1000.
                    System.Windows.Controls.Panel.SetZIndex(seg, 500);
                    v.canvas.Children.Add(seg);
                    // Each segment is also recorded in guides, so ClearIntersectionLines can later
                    // remove exactly these children.
                    v.guides.Add(seg);
                    if (isActive)
                        break;
                }
            }
        }

        private static void EnsureGeometry(ViewState view)
        {
            if (view.series == null)
                return;
            // A missing file path is filled from the instance at imageIndex, clamped to
            // 0..Count-1, so an out-of-range index still picks the first or last instance.
            if (string.IsNullOrEmpty(view.filePath) && view.series.Count > 0)
            {
                int index = Math.Clamp(view.imageIndex, 0, view.series.Count - 1);
                view.filePath = view.series.Instances[index].FilePath;
            }
            var g = view.Geometry;
            if (g == null || !g.Valid)
            {
                if (!string.IsNullOrEmpty(view.filePath))
                {
                    // A load failure is swallowed and leaves the previous geometry in place;
                    // callers check Valid before using it.
                    try { view.Geometry = ImageGeometry.LoadFromFile(view.filePath); } catch { }
                }
            }
            var gg = view.Geometry;
            // A geometry that is valid but has no positive row or column count gets its dimensions
            // from the preview bitmap, with Rows set to PixelHeight and Cols to PixelWidth. The
            // edge sampling in TryGetIntersectionEndpoints depends on those dimensions.
            if (gg != null && gg.Valid && (gg.Rows <= 0 || gg.Cols <= 0))
            {
                var src = view.previewImage.Source as BitmapSource;
                if (src != null)
                {
                    view.Geometry = new ImageGeometry
                    {
                        Origin = gg.Origin,
                        RowCos = gg.RowCos,
                        ColCos = gg.ColCos,
                        RowSpacing = gg.RowSpacing,
                        ColSpacing = gg.ColSpacing,
                        Rows = src.PixelHeight,
                        Cols = src.PixelWidth,
                        Valid = true
                    };
                }
            }
        }

        private static bool AreNearlyParallel(ImageGeometry a, ImageGeometry b)
        {
            // Parallel planes: normals nearly aligned.
            try
            {
                var ar = a.NormalVector();
                var br = b.NormalVector();
                // The absolute dot product treats opposite normals as parallel. If the normals are
                // unit length, 0.95 means within about 18 degrees.
                double dot = Math.Abs(ar[0] * br[0] + ar[1] * br[1] + ar[2] * br[2]);
                return dot > 0.95;
            }
            catch { return false; }
        }

        private static void ClearIntersectionLines(ViewState view)
        {
            foreach (var l in view.guides)
                view.canvas.Children.Remove(l);
            view.guides.Clear();
        }

        private static bool TryGetIntersectionEndpoints(ImageGeometry a, ImageGeometry b, out Point start, out Point end)
        {
            start = end = default;
            // b is the target view's geometry, so the collected points are pixel coordinates in
            // b's image. Callers pass them straight to TryImageToCanvas for that view.
            var search = new IntersectionSearchState { AnchorStart = b, AnchorEnd = a, Points = new List<Point>() };
            // Sample the four image edges of b.
            int aw = Math.Max(2, search.AnchorStart.Cols);
            int ah = Math.Max(2, search.AnchorStart.Rows);
            const int samples = 64;
            CollectZeroCrossings(0, 0, aw - 1, 0, samples, ref search);
            CollectZeroCrossings(0, ah - 1, aw - 1, ah - 1, samples, ref search);
            CollectZeroCrossings(0, 0, 0, ah - 1, samples, ref search);
            CollectZeroCrossings(aw - 1, 0, aw - 1, ah - 1, samples, ref search);

            var unique = new List<Point>();
            foreach (var pt in search.Points)
            {
                var anchor = new PointDeduplicator { ClickAnchor = pt };
                // A point is kept only if IsNearAnchor matches none of the points already kept, so
                // crossings found on shared corners or by neighbouring samples collapse into one.
                if (!unique.Any(anchor.IsNearAnchor)) unique.Add(anchor.ClickAnchor);
            }
            if (unique.Count < 2) return false;

            double best = -1;
            int bestI = 0, bestJ = 1;
            // The segment uses the farthest-apart pair of kept points. For example, (0,10),
            // (50,10) and (100,10) give (0,10) to (100,10), with a squared distance of 10000.
            for (int i = 0; i < unique.Count; i++)
                for (int j = i + 1; j < unique.Count; j++)
                {
                    double dx = unique[i].X - unique[j].X;
                    double dy = unique[i].Y - unique[j].Y;
                    double d2 = dx * dx + dy * dy;
                    if (d2 > best)
                    {
                        best = d2;
                        bestI = i;
                        bestJ = j;
                    }
                }
            start = unique[bestI];
            end = unique[bestJ];
            // Endpoints are still written on failure, but the result is true only when they lie
            // more than 1 pixel apart.
            return best > 1.0;
        }

        private void ToggleCheckBoxWithStatus(CheckBox checkBox)
        {
            if (checkBox == null) return;
            // A null (indeterminate) state counts as unchecked, so it toggles to checked.
            checkBox.IsChecked = !(checkBox.IsChecked ?? false);
            statusText.Text = checkBox.Content + StringTable.GetString276() + ((checkBox.IsChecked ?? false) ? StringTable.OnText() : StringTable.OffText());
        }

        // -------- Crosshair projection --------

        private void RefreshComparisonCandidates()
        {
            var candidates = new ComparisonCandidatesState();
            candidates.ProcessHost = this;
            // Only distinct multi-frame series from the current viewers are processed. When there
            // are none, no background task is started.
            candidates.ItemsToProcess = viewers.Select(v => v.series).Where(DelegateCache.Instance.IsMultiFrameSeries).Distinct().ToList();
            if (candidates.ItemsToProcess.Count == 0) return;
            // The processing runs on the thread pool and is not awaited, so the click handler
            // returns immediately.
            _ = Task.Run(candidates.ProcessAllItems);
        }

        // Recompute projected crosshair coords for a single viewport from cached 3D state.
        private void PlaceCrosshairForTile(ViewState view)
        {
            // The crosshair is hidden unless select mode is on, a cursor point exists and the view
            // has at least one image.
            if (!IsCursor3DMode || CursorPatientPoint == null || view.series == null || view.series.Count == 0)
            {
                SetCrosshairVisible(view, false);
                return;
            }

            ImageGeometry g = view.Geometry;
            if (g == null || !g.Valid)
            {
                var path = view.filePath;
                // When no file path is recorded, the path comes from the instance at the clamped
                // imageIndex, as in EnsureGeometry.
                if (string.IsNullOrEmpty(path))
                    path = view.series.Instances[Math.Clamp(view.imageIndex, 0, view.series.Count - 1)].FilePath;
                try { view.Geometry = ImageGeometry.LoadFromFile(path); } catch { }
            }
            g = view.Geometry;
            if (g == null || !g.Valid) { SetCrosshairVisible(view, false); return; }

            // The cursor point is projected into this slice's image pixels; the third component is
            // discarded and only x and y are mapped to the canvas.
            var (x, y, _) = g.ProjectToSlice(CursorPatientPoint);
            if (TryImageToCanvas(view, x, y, out double dx, out double dy))
                PositionCrosshair(view, dx, dy);
            else
                SetCrosshairVisible(view, false);
        }

        private void RefreshSelectionOverlay()
        {
            if (!IsCursor3DMode || CursorPatientPoint == null)
            {
                foreach (var v in viewers)
                    SetCrosshairVisible(v, false);
                return;
            }
            // The viewers are synchronized without awaiting; the discard lets this stay a
            // synchronous refresh.
            _ = SyncViewersToCursorAsync(-1);
        }

        private static void FitCanvasToViewport(ViewState v)
        {
            // The canvas is sized to the overlay grid, or to the frame border when there is no
            // grid. A size of 1 or less is ignored, so an unmeasured element cannot collapse the
            // canvas to zero.
            double cw = v.overlayGrid?.ActualWidth ?? v.frameBorder.ActualWidth;
            double ch = v.overlayGrid?.ActualHeight ?? v.frameBorder.ActualHeight;
            if (cw > 1) v.canvas.Width = cw;
            if (ch > 1) v.canvas.Height = ch;
        }

        private static bool TryGetViewportSize(ViewState v, out double cw, out double ch)
        {
            // Sources are tried in order: overlay grid, canvas actual size, canvas set size, frame
            // border. For example, with no grid, a canvas ActualWidth of 0 and a NaN Width, the
            // frame border width is used.
            cw = v.overlayGrid != null && v.overlayGrid.ActualWidth > 1.0 ? v.overlayGrid.ActualWidth : 0;
            ch = v.overlayGrid != null && v.overlayGrid.ActualHeight > 1.0 ? v.overlayGrid.ActualHeight : 0;
            if (cw <= 1) cw = v.canvas.ActualWidth > 1.0 ? v.canvas.ActualWidth : v.canvas.Width;
            if (ch <= 1) ch = v.canvas.ActualHeight > 1.0 ? v.canvas.ActualHeight : v.canvas.Height;
            if (double.IsNaN(cw) || cw <= 1) cw = v.frameBorder.ActualWidth;
            if (double.IsNaN(ch) || ch <= 1) ch = v.frameBorder.ActualHeight;
            return cw > 1 && ch > 1;
        }

        // Display pixel → image pixel (image scaled uniformly to fit and centered in the canvas).
        private static bool TryViewportToImage(ViewState v, double px, double py, out double ix, out double iy)
        {
            ix = iy = 0;
            FitCanvasToViewport(v);
            if (v.previewImage.Source is not BitmapSource src) return false;
            if (!TryGetViewportSize(v, out double cw, out double ch)) return false;
            int sw = src.PixelWidth, sh = src.PixelHeight;
            if (sw <= 0 || sh <= 0) return false;
            // The image is scaled uniformly to fit and centered. For an 800x600 canvas and a
            // 512x512 image, the scale is min(1.5625, 1.171875) = 1.171875, the drawn width is 600
            // and offsetX is 100. A click at (400,300) therefore maps to image pixel (256,256).
            double scale = Math.Min(cw / sw, ch / sh);
            if (scale < 1e-12) return false;
            double drawW = sw * scale, drawH = sh * scale;
            double offsetX = (cw - drawW) / 2.0, offsetY = (ch - drawH) / 2.0;
            ix = (px - offsetX) / scale;
            iy = (py - offsetY) / scale;
            return true;
        }

        // Image pixel → display pixel (inverse of TryViewportToImage).
        private static bool TryImageToCanvas(ViewState v, double ix, double iy, out double px, out double py)
        {
            px = py = 0;
            FitCanvasToViewport(v);
            if (v.previewImage.Source is not BitmapSource src) return false;
            if (!TryGetViewportSize(v, out double cw, out double ch)) return false;
            int sw = src.PixelWidth, sh = src.PixelHeight;
            if (sw <= 0 || sh <= 0) return false;
            double scale = Math.Min(cw / sw, ch / sh);
            if (scale < 1e-12) return false;
            double drawW = sw * scale, drawH = sh * scale;
            double offsetX = (cw - drawW) / 2.0, offsetY = (ch - drawH) / 2.0;
            // This is the same fit as in TryViewportToImage, applied forward: with that example's
            // numbers, image pixel (0,0) lands at canvas (100,0).
            px = offsetX + ix * scale;
            py = offsetY + iy * scale;
            return true;
        }

        // Helpers that delegate to the fit-aware ones.
        private static bool TryMapToViewport(ViewState v, double ix, double iy, out double px, out double py)
            => TryViewportToImage(v, ix, iy, out px, out py);

        private static bool TryMapToCanvas(ViewState v, double px, double py, out double ix, out double iy)
            => TryImageToCanvas(v, px, py, out ix, out iy);

        private static void PositionCrosshair(ViewState v, double px, double py)
        {
            if (v.horizontalGuide == null || v.verticalGuide == null || v.cursorDot == null) return;
            FitCanvasToViewport(v);
            if (!TryGetViewportSize(v, out double cw, out double ch)) return;
            // The horizontal guide spans the full viewport width at py, and the vertical guide
            // spans the full height at px, so together they cross at the point.
            v.horizontalGuide.X1 = 0;
            v.horizontalGuide.Y1 = py;
            v.horizontalGuide.X2 = cw;
            v.horizontalGuide.Y2 = py;
            v.verticalGuide.X1 = px;
            v.verticalGuide.Y1 = 0;
            v.verticalGuide.X2 = px;
            v.verticalGuide.Y2 = ch;
            // The dot's top-left corner is placed 3 units up and left of the point.
            System.Windows.Controls.Canvas.SetLeft(v.cursorDot, px - 3);
            System.Windows.Controls.Canvas.SetTop(v.cursorDot, py - 3);
            // The guides use Z-index 999 and the dot 1000, so the crosshair draws above the
            // reference lines at 500.
            System.Windows.Controls.Panel.SetZIndex(v.horizontalGuide, 999);
            System.Windows.Controls.Panel.SetZIndex(v.verticalGuide, 999);
            System.Windows.Controls.Panel.SetZIndex(v.cursorDot, 1000);
            SetCrosshairVisible(v, true);
        }

        private static void SetCrosshairVisible(ViewState view, bool visible)
        {
            // Collapsed rather than Hidden is used, and each crosshair part is null-checked,
            // because a view may lack any of them.
            var visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            if (view.horizontalGuide != null) view.horizontalGuide.Visibility = visibility;
            if (view.verticalGuide != null) view.verticalGuide.Visibility = visibility;
            if (view.cursorDot != null) view.cursorDot.Visibility = visibility;
        }
    }
}

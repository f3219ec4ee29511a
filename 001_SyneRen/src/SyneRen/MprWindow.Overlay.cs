/*
 * Builds permanent arrow, text and point-probe annotations on the pane overlays, maps pane screen
 * positions into volume coordinates, and returns the window to the select tool. An arrow
 * annotation is a Line plus a triangle that DrawArrowHead computes, and both go into an Annotation
 * in PaneAnnotations. Text editing keeps one open TextBox, recorded in the CoordinateInput and
 * FocusedPaneIndex fields; CommitInlineEdit turns non-empty text into a label annotation, and
 * CancelInlineEdit just removes the box. The screen mapping fits the RenderWidth by RenderHeight
 * image into the pane, measures offsets from the centre, and scales them by the steps from
 * ComputeSliceSpacingCore along the plane axes u and v.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using Dialogs;
using Resources;

// ============================================================================
// MprWindow: ведение/отрисовка инструментов
// ============================================================================

namespace SyneRen
{
    internal partial class MprWindow
    {
        // ============================================================
        // Наконечник стрелки
        // ============================================================
        private static void DrawArrowHead(Polygon head, Point start, Point end)
        {
            // The triangle is built from the direction of the line and has its tip at end.
            double dx = end.X - start.X;
            double dy = end.Y - start.Y;
            double length = Math.Sqrt(dx * dx + dy * dy);
            if (length < 1e-6)
            {
                // A zero-length line has no direction, so the head becomes an empty polygon
                // instead of dividing by zero.
                head.Points = new PointCollection();
                return;
            }

            double unitX = dx / length;
            double unitY = dy / length;

            // The base centre lies 10 units back from the tip, and the base corners lie 6 units
            // each side of it along the perpendicular. For example, start (0,0) and end (20,0)
            // give a base centre of (10,0) and corners (10,6) and (10,-6).
            var head0 = new Point(end.X - unitX * 10, end.Y - unitY * 10);
            var perp = new Point(-unitY, unitX);
            var left = new Point(head0.X + perp.X * 6, head0.Y + perp.Y * 6);
            var right = new Point(head0.X - perp.X * 6, head0.Y - perp.Y * 6);

            head.Points = new PointCollection { end, left, right };
        }

        // ============================================================
        // Линия-стрелка как аннотация проекции
        // ============================================================
        private void DrawLineAnnotation(int pane, Point start, Point end)
        {
            var brush = new SolidColorBrush(OverlayColor);
            double thickness = Math.Max(0.5, LineThickness);
            // Hit testing is off on both the line and the head, so clicks still reach the pane.
            var line = new Line { X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y, Stroke = brush, StrokeThickness = thickness, IsHitTestVisible = false };
            var head = new Polygon { Fill = brush, IsHitTestVisible = false };
            DrawArrowHead(head, start, end);

            var annotation = new Annotation
            {
                Caption = FormatSliceIndex(pane),
                Opacity = thickness
            };
            annotation.Elements.Add(line);
            annotation.Elements.Add(head);
            // The annotation is added to the pane list before AttachPanelElements(pane) is called.
            PaneAnnotations[pane].Add(annotation);

            AttachPanelElements(pane);
            // Localizer.Choose selects one of two message variants, and both end with the
            // annotation caption.
            PostStatusText(Localizer.Choose(StringTable.GetString1188() + annotation.Caption, StringTable.GetString1189() + annotation.Caption));
        }

        // ============================================================
        // Создание поля ввода текстовой аннотации
        // ============================================================
        private void BeginInlineEdit(int pane, Point position)
        {
            // The handlers are attached to the editor object, which holds the window and the
            // TextBox, so those events act on this window.
            var editor = new InlineEditorState();
            editor.window = this;
            // An editor that is still open is committed first, so at most one text box exists at a
            // time.
            if (CoordinateInput != null)
                CommitInlineEdit();

            TextBox textBox = new()
            {
                MinWidth = 80,
                FontSize = 14,
                Foreground = new SolidColorBrush(OverlayColor),
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                BorderBrush = new SolidColorBrush(OverlayColor),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(2)
            };
            editor.textBox = textBox;

            Canvas.SetLeft(editor.textBox, position.X);
            Canvas.SetTop(editor.textBox, position.Y);
            // The box is added to the pane's overlay canvas without a null check, so
            // overlayCanvases[pane] must exist here.
            overlayCanvases[pane].Children.Add(editor.textBox);

            // Label transforms are updated after the box is added so that it is included in the
            // update.
            UpdateLabelTransforms(pane);
            // These two fields record the open editor, and CommitInlineEdit and CancelInlineEdit
            // read them to find the box and its pane.
            CoordinateInput = editor.textBox;
            FocusedPaneIndex = pane;
            editor.textBox.Loaded += editor.OnTextBoxLoaded;
            editor.textBox.KeyDown += editor.OnTextBoxKeyDown;
            editor.textBox.LostFocus += editor.OnTextBoxLeave;
            PostStatusText(Localizer.Choose(StringTable.GetString1190(), StringTable.GetString1191()));
        }

        // ============================================================
        // Завершение текстового аннотационного поля
        // ============================================================
        private void CommitInlineEdit()
        {
            if (CoordinateInput == null) return;

            TextBox textBox = CoordinateInput;
            int pane = FocusedPaneIndex;
            // Both fields are cleared before the box is removed, so any nested call to
            // CommitInlineEdit made during the removal returns at the null check.
            CoordinateInput = null;
            FocusedPaneIndex = -1;

            // Null text falls back to the GetString15 value, and surrounding whitespace is
            // trimmed, so text made only of spaces counts as empty.
            string text = textBox.Text?.Trim() ?? StringTable.GetString15();
            // The position is read before removal, and the finished label is placed at the same
            // canvas coordinates the box had.
            double left = Canvas.GetLeft(textBox);
            double top = Canvas.GetTop(textBox);

            try
            {
                // With a pane of -1 the indexer throws, and the catch absorbs it; the pane < 0
                // test below then stops the method.
                overlayCanvases[pane].Children.Remove(textBox);
            }
            catch
            {
            }

            // Empty text or an unknown pane makes the box disappear without creating an
            // annotation.
            if (string.IsNullOrEmpty(text) || pane < 0) return;

            var label = new TextBlock
            {
                Text = text,
                Foreground = new SolidColorBrush(OverlayColor),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(label, left);
            Canvas.SetTop(label, top);

            var annotation = new Annotation { Caption = FormatSliceIndex(pane) };
            annotation.Elements.Add(label);
            PaneAnnotations[pane].Add(annotation);

            AttachPanelElements(pane);
            PostStatusText(Localizer.Choose(StringTable.GetString1192(), StringTable.GetString1193()) + annotation.Caption);
        }

        // ============================================================
        // Отмена активного текстового аннотационного поля
        // ============================================================
        private void CancelInlineEdit()
        {
            // Cancelling discards the typed text, and no annotation is created.
            if (CoordinateInput == null) return;

            try
            {
                // Any exception from the removal, including a bad FocusedPaneIndex, is swallowed,
                // and the fields are still reset below.
                overlayCanvases[FocusedPaneIndex].Children.Remove(CoordinateInput);
            }
            catch
            {
            }

            CoordinateInput = null;
            FocusedPaneIndex = -1;
        }

        // ============================================================
        // Возврат к инструменту выбора
        // ============================================================
        private void SelectTool()
        {
            // The tool is switched before the overlays are cleared, so UpdateToolButtons and the
            // status line reflect Select.
            activeTool = Tool.Select;

            ClearAllTransientOverlays();
            UpdateToolButtons();
            PostStatusText(Localizer.Choose(StringTable.GetString598(), StringTable.GetString599()));
        }

        // ============================================================
        // Очистка всех временных элементов инструментов
        // ============================================================
        private void ClearAllTransientOverlays()
        {
            // Each Clear method resets DragMode only for its own mode. CancelInlineEdit runs last
            // and drops any open text box without keeping its text.
            ClearPointMarkers();
            ClearRoiEllipse();
            ClearProbes();
            ClearAngleArms();
            CancelInlineEdit();
        }

        // ============================================================
        // Физическая длина экранного смещения в проекции
        // ============================================================
        private double GetDepthFromScreenDelta(int pane, double deltaX, double deltaY)
        {
            // The panes' ActualWidth and ActualHeight are raised to at least 1, so a pane that has
            // not been laid out does not produce a zero scale.
            double width = Math.Max(1, PaneClippers[pane].ActualWidth);
            double height = Math.Max(1, PaneClippers[pane].ActualHeight);
            // The uniform fit scale maps image pixels to screen pixels. For example, an 800x600
            // pane with a 400x400 image gives min(2, 1.5) = 1.5, so a 30-pixel screen delta
            // becomes 20 image pixels.
            double scale = Math.Min(width / RenderWidth, height / RenderHeight);
            if (scale < 0.000001) scale = 1.0;

            GetPlaneTransform(pane, out double uX, out double uY, out double uZ, out double vX, out double vY, out double vZ);
            GetPaneScaleFactors(pane, out double scaleX, out double scaleY);

            volume.ComputeSliceSpacingCore(PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane], uX, uY, uZ, vX, vY, vZ, RenderWidth, RenderHeight, out double stepX, out double stepY, scaleX, scaleY, ComputeSliceSpan(pane));
            // Screen deltas are divided by the fit scale and multiplied by the per-pixel steps
            // along u and v. The combined 3D vector is then passed to volume.PhysicalLength.
            double imageDx = deltaX / scale * stepX;
            double imageDy = deltaY / scale * stepY;

            return volume.PhysicalLength(
                uX * imageDx + vX * imageDy,
                uY * imageDx + vY * imageDy,
                uZ * imageDx + vZ * imageDy);
        }

        // ============================================================
        // Перевод точки экрана проекции в координаты объёма
        // ============================================================
        private bool TryMapScreenToVolume(int pane, double screenX, double screenY, out double volumeX, out double volumeY, out double volumeZ)
        {
            // The out values are zeroed first, so they hold defined values on every path.
            volumeX = volumeY = volumeZ = 0;
            double width = Math.Max(1, PaneClippers[pane].ActualWidth);
            double height = Math.Max(1, PaneClippers[pane].ActualHeight);
            double scale = Math.Min(width / RenderWidth, height / RenderHeight);
            if (scale < 0.000001) scale = 1.0;

            // Offsets are measured from the pane centre. For example, in an 800x600 pane with
            // scale 1.5, the screen point (500,300) gives an offset of (66.67, 0).
            double offsetX = (screenX - width / 2.0) / scale;
            double offsetY = (screenY - height / 2.0) / scale;

            GetPlaneTransform(pane, out double uX, out double uY, out double uZ, out double vX, out double vY, out double vZ);
            GetPaneScaleFactors(pane, out double scaleX, out double scaleY);

            volume.ComputeSliceSpacingCore(PlaneOriginX[pane], PlaneOriginY[pane], PlaneOriginZ[pane], uX, uY, uZ, vX, vY, vZ, RenderWidth, RenderHeight, out double stepX, out double stepY, scaleX, scaleY, ComputeSliceSpan(pane));

            // The plane origin corresponds to the pane centre. Each volume coordinate is the
            // origin plus u times the scaled X offset plus v times the scaled Y offset.
            volumeX = PlaneOriginX[pane] + uX * (offsetX * stepX) + vX * (offsetY * stepY);
            volumeY = PlaneOriginY[pane] + uY * (offsetX * stepX) + vY * (offsetY * stepY);
            volumeZ = PlaneOriginZ[pane] + uZ * (offsetX * stepX) + vZ * (offsetY * stepY);
            return true;
        }

        // ============================================================
        // Точечный замер значения объёма
        // ============================================================
        private void DrawPointProbe(int pane, Point position)
        {
            // A false result leaves the pane unchanged and only posts a status message.
            if (!TryMapScreenToVolume(pane, position.X, position.Y, out double volumeX, out double volumeY, out double volumeZ))
            {
                PostStatusText(Localizer.Choose(StringTable.GetString1194(), StringTable.GetString1195()));
                return;
            }

            // The volume is sampled trilinearly at the continuous mapped position, and
            // GetString171 formats both the value and the coordinates.
            double value = volume.SampleTrilinear(volumeX, volumeY, volumeZ);
            string format = StringTable.GetString171();
            string text = StringTable.GetString1196() + value.ToString(format);

            // The crosshair is 12 units wide and 12 units tall, centred on the click point, and
            // its label is offset 8 units right and 10 units up.
            var horizontal = new Line { X1 = position.X - 6, Y1 = position.Y, X2 = position.X + 6, Y2 = position.Y, Stroke = new SolidColorBrush(OverlayColor), StrokeThickness = Math.Max(0.5, LineThickness), IsHitTestVisible = false };
            var vertical = new Line { X1 = position.X, Y1 = position.Y - 6, X2 = position.X, Y2 = position.Y + 6, Stroke = new SolidColorBrush(OverlayColor), StrokeThickness = Math.Max(0.5, LineThickness), IsHitTestVisible = false };
            var label = new TextBlock { Text = text, Foreground = new SolidColorBrush(OverlayColor), FontSize = 14, FontWeight = FontWeights.SemiBold, IsHitTestVisible = false };
            Canvas.SetLeft(label, position.X + 8);
            Canvas.SetTop(label, position.Y - 10);

            var annotation = new Annotation { Caption = FormatSliceIndex(pane) };
            annotation.Elements.Add(horizontal);
            annotation.Elements.Add(vertical);
            annotation.Elements.Add(label);
            // The annotation is stored in the pane list and attached in the same order as the
            // other annotation builders use.
            PaneAnnotations[pane].Add(annotation);

            AttachPanelElements(pane);
            PostStatusText(StringTable.GetString643() + value.ToString(format) + StringTable.GetString1102() + volumeX.ToString(format) + StringTable.GetString1103() + volumeY.ToString(format) + StringTable.GetString1103() + volumeZ.ToString(format) + StringTable.GetString1197() + annotation.Caption);
        }
    }
}

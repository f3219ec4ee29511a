/*
 * Removes the in-progress shapes of several drawing tools and builds finished angle annotations.
 * Each Clear method walks the three pane overlay canvases and removes the shared element fields it
 * owns from each canvas. It nulls those fields only after the loop, then resets DragMode to the
 * GetString15 value only when DragMode still holds that tool's own mode string, so another tool's
 * drag mode is left alone. DrawAngleMeasurement gets the angle from ComputeAngleDegrees, wraps two
 * arm lines and a label in an Annotation stored in PaneAnnotations, and then calls
 * AttachPanelElements for that pane.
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
        // Отрисовка линий проекции с текущим углом
        // ============================================================
        private void DrawRotationMarker(int pane, double screenX, double screenY)
        {
            // The marker lines are drawn through the pane centre point given, tilted by the screen
            // angle in degrees that ComputeViewAngle derives for this pane.
            DrawPaneLines(pane, screenX, screenY, ComputeViewAngle(pane));
        }

        // ============================================================
        // Удаление линии измерения и её подписи
        // ============================================================
        private void ClearPointMarkers()
        {
            // Panes are indexed 0 to 2, and a pane whose overlay canvas slot is null is skipped.
            // Any exception from Remove is swallowed, so the loop still reaches the remaining
            // panes.
            for (int pane = 0; pane < 3; pane++)
            {
                if (overlayCanvases[pane] == null) continue;
                if (MeasureLine != null) try
                    {
                        overlayCanvases[pane].Children.Remove(MeasureLine);
                    }
                    catch
                    {
                    }

                if (MeasureLabel != null) try
                    {
                        overlayCanvases[pane].Children.Remove(MeasureLabel);
                    }
                    catch
                    {
                    }
            }

            // The fields are cleared only after every pane has been visited, so each canvas still
            // gets the chance to drop the same element instance.
            MeasureLine = null;
            MeasureLabel = null;
            AnchorPoint = null;
            HoveredPointIndex = -1;
            // DragMode is reset only if it is still this tool's mode, so clearing markers never
            // cancels a drag started by a different tool.
            if (DragMode == StringTable.GetString205())
                DragMode = StringTable.GetString15();
        }

        // ============================================================
        // Удаление временного эллипса
        // ============================================================
        private void ClearRoiEllipse()
        {
            for (int pane = 0; pane < 3; pane++)
            {
                // The null check on AnchorDot is repeated per pane because the field is nulled
                // only after the loop.
                if (overlayCanvases[pane] != null && AnchorDot != null)
                {
                    try
                    {
                        overlayCanvases[pane].Children.Remove(AnchorDot);
                    }
                    catch
                    {
                    }
                }
            }

            AnchorDot = null;
            SecondAnchorPoint = null;
            // The same reset rule applies here, keyed to the GetString203 mode, which
            // HandleViewMouseUp also uses for the AnchorDot drag.
            if (DragMode == StringTable.GetString203())
                DragMode = StringTable.GetString15();
        }

        // ============================================================
        // Геометрия измерения угла
        // ============================================================
        private static double ComputeAngleDegrees(Point first, Point vertex, Point last)
        {
            // Угол в вершине vertex между лучами vertex→first и vertex→last, в градусах 0..180.
            double ax = first.X - vertex.X, ay = first.Y - vertex.Y;
            // Both arms become vectors relative to the vertex, and the angle follows from their
            // normalised dot product.
            double cx = last.X - vertex.X, cy = last.Y - vertex.Y;
            double lengthA = Math.Sqrt(ax * ax + ay * ay);
            double lengthC = Math.Sqrt(cx * cx + cy * cy);
            // An arm shorter than 1e-6 has no direction, so 0 is returned instead of dividing by a
            // zero length.
            if (lengthA < 1e-6 || lengthC < 1e-6)
                return 0;
            // For example, first (10,0), vertex (0,0) and last (0,10) give a dot product of 0, a
            // cosine of 0 and a result of 90 degrees.
            double cosine = (ax * cx + ay * cy) / (lengthA * lengthC);
            // Rounding can push the quotient slightly past ±1, where Math.Acos returns NaN, so the
            // cosine is clamped first.
            cosine = Math.Clamp(cosine, -1.0, 1.0);
            return Math.Acos(cosine) * 180.0 / Math.PI;
        }

        // ============================================================
        // Удаление маркеров и линий угла со всех проекций
        // ============================================================
        private void ClearProbes()
        {
            for (int pane = 0; pane < 3; pane++)
            {
                if (overlayCanvases[pane] != null)
                {
                    // MarkerLines may hold any number of lines, and each one is tried on every
                    // canvas.
                    foreach (var line in MarkerLines)
                        try
                        {
                            overlayCanvases[pane].Children.Remove(line);
                        }
                        catch
                        {
                        }

                    if (AngleLine != null) try
                        {
                            overlayCanvases[pane].Children.Remove(AngleLine);
                        }
                        catch
                        {
                        }

                    if (AngleLabel != null) try
                        {
                            overlayCanvases[pane].Children.Remove(AngleLabel);
                        }
                        catch
                        {
                        }
                }
            }

            // Both lists are emptied after the canvas loop, so markers are not left behind on some
            // panes.
            MarkerLines.Clear();
            MarkerPoints.Clear();
            AngleLine = null;
            AngleLabel = null;
            SelectedPointIndex = -1;
            // The reset is again limited to this tool's own mode string, GetString644, which
            // HandleViewMouseUp also keeps alive across a mouse release.
            if (DragMode == StringTable.GetString644())
                DragMode = StringTable.GetString15();
        }

        // ============================================================
        // Отрисовка угла (две линии + подпись)
        // ============================================================
        private void DrawAngleMeasurement(int pane, Point first, Point vertex, Point last)
        {
            // The angle is computed once and used for both the label and the status text, so the
            // two always agree.
            double angle = ComputeAngleDegrees(first, vertex, last);
            var brush = new SolidColorBrush(OverlayColor);
            // Thickness never drops below 0.5; for example, a LineThickness of 0.2 is drawn as
            // 0.5.
            double thickness = Math.Max(0.5, LineThickness);

            // Hit testing is off on every piece of the annotation, so mouse events keep reaching
            // the pane beneath it.
            var firstArm = new Line
            {
                X1 = first.X,
                Y1 = first.Y,
                X2 = vertex.X,
                Y2 = vertex.Y,
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            };

            var secondArm = new Line
            {
                X1 = vertex.X,
                Y1 = vertex.Y,
                X2 = last.X,
                Y2 = last.Y,
                Stroke = brush,
                StrokeThickness = thickness,
                IsHitTestVisible = false
            };

            var label = new TextBlock
            {
                Text = angle.ToString(StringTable.GetString173()) + StringTable.GetString229(),
                Foreground = brush,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            // The label sits 8 units right of the vertex and 8 units above it.
            Canvas.SetLeft(label, vertex.X + 8);
            Canvas.SetTop(label, vertex.Y - 8);

            var annotation = new Annotation
            {
                Caption = FormatSliceIndex(pane),
                Opacity = thickness
            };
            annotation.Elements.Add(firstArm);
            annotation.Elements.Add(secondArm);
            annotation.Elements.Add(label);
            // The annotation joins the pane's list before AttachPanelElements(pane) runs.
            PaneAnnotations[pane].Add(annotation);

            AttachPanelElements(pane);
            // The status uses the same GetString173 format as the label, followed by the
            // annotation caption from FormatSliceIndex.
            PostStatusText(StringTable.GetString645() + angle.ToString(StringTable.GetString173()) + StringTable.GetString1187() + annotation.Caption);
        }

        // ============================================================
        // Удаление линии-стрелки и её наконечника
        // ============================================================
        private void ClearAngleArms()
        {
            // Despite the method name, this removes ProbeLine and ArrowHead, the in-progress arrow
            // that HandleViewMouseUp handles under the GetString673 mode.
            for (int pane = 0; pane < 3; pane++)
            {
                if (overlayCanvases[pane] != null)
                {
                    if (ProbeLine != null) try
                        {
                            overlayCanvases[pane].Children.Remove(ProbeLine);
                        }
                        catch
                        {
                        }

                    if (ArrowHead != null) try
                        {
                            overlayCanvases[pane].Children.Remove(ArrowHead);
                        }
                        catch
                        {
                        }
                }
            }

            // AngleVertex is cleared together with the line because HandleViewMouseUp reads it as
            // the arrow's start point.
            ProbeLine = null;
            ArrowHead = null;
            AngleVertex = null;
            if (DragMode == StringTable.GetString673())
                DragMode = StringTable.GetString15();
        }
    }
}

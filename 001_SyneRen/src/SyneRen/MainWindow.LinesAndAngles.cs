/*
 * Runs click-driven measurements on image panels: an angle between two lines, a distance ruler, a
 * VHS variant that adds a second line, and crosshair markers. Each mouse handler moves a per-tool
 * step counter (TpaClickStep or VhsVlasClickStep) and stores each click twice, as a canvas point
 * for drawing and as an image point for the math, in window fields shared between steps. Both
 * flows hold their rubber-band preview in the shared measureLine and previewLabel fields. Finished
 * shapes are grouped into an Annotation, pushed to undo and attached to the view. Physical values
 * use pixel spacing taken from the file or the image geometry and cached on the ViewState.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    /// <summary>
    /// Medições sobre a imagem: ângulo entre duas linhas, réguas de distância,
    /// ferramenta VHS e marcadores em cruz.
    /// </summary>
    internal partial class MainWindow
    {
        // ---------------- Medição de ângulo entre duas linhas ----------------

        /// <summary>Cancela a medição de linhas em curso num painel.</summary>
        private void CancelLineDrawing(ViewState view)
        {
            // Removes everything the angle flow has put on the canvas so far: the preview, the
            // dashed first-line placeholder (which also leaves the overlay registry and the
            // selection) and the pending overlay. Each removal is wrapped in try/catch so a failed
            // detach does not stop the rest of the cleanup.
            if (measureLine != null)
            {
                try { view.canvas.Children.Remove(measureLine); } catch { }
                measureLine = null;
            }
            if (previewLabel != null)
            {
                try { view.canvas.Children.Remove(previewLabel); } catch { }
                previewLabel = null;
            }
            // Clearing dragStart makes the endpoint steps (1 and 3) in HandleLineClick ignore
            // clicks until a start step sets it again.
            view.dragStart = null;
            if (FirstLinePlaceholder != null)
            {
                RemoveAnnotation(view, FirstLinePlaceholder);
                FirstLinePlaceholder = null;
            }
            ClearPendingOverlay();
        }

        private void HandleLineClick(ViewState view, MouseButtonEventArgs e)
        {
            // A right-click cancels the measurement at any step. Buttons other than left and right
            // are ignored just below.
            if (e.ChangedButton == MouseButton.Right)
            {
                CancelLineDrawing(view);
                statusText.Text = Localizer.Choose(StringTable.GetString409(), StringTable.GetString410());
                return;
            }
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A click that does not map onto the image only updates the status text and leaves
            // TpaClickStep unchanged, so the user can simply click again.
            Point viewPoint = e.GetPosition(view.canvas);
            if (!TryViewportToImage(view, viewPoint.X, viewPoint.Y, out double ix, out double iy))
            {
                statusText.Text = Localizer.Choose(StringTable.GetString411(), StringTable.GetString412());
                return;
            }
            Point image = new Point(ix, iy);

            // TpaClickStep drives a four-click flow: 0 starts line 1, 1 ends it, 2 starts line 2 and
            // 3 ends it and draws the angle. The dragStart check keeps a stale state without a
            // preview start from taking the next click as an endpoint.
            if (TpaClickStep == 0)
            {
                view.dragStart = viewPoint;
                view.lastPoint = image;
                ShowPreview(view, viewPoint);
                TpaClickStep = 1;
                statusText.Text = Localizer.Choose(StringTable.GetString413(), StringTable.GetString414());
                return;
            }
            // If dragStart was cleared while the step is still 1, no branch below matches and the
            // click is ignored.
            if (TpaClickStep == 1 && view.dragStart.HasValue)
            {
                startViewPoint = view.dragStart.Value;
                startImagePoint = view.lastPoint;
                endViewPoint = viewPoint;
                endImagePoint = image;
                ClearPreview(view);
                // The placeholder is an attached annotation with its own undo entry. It is tracked
                // in FirstLinePlaceholder so that step 3 or a cancel can remove it.
                FirstLinePlaceholder = DrawLineAnnotation(view, startViewPoint, endViewPoint);
                TpaClickStep = 2;
                statusText.Text = Localizer.Choose(StringTable.GetString415(), StringTable.GetString416());
                return;
            }
            if (TpaClickStep == 2)
            {
                view.dragStart = viewPoint;
                view.lastPoint = image;
                ShowPreview(view, viewPoint);
                TpaClickStep = 3;
                statusText.Text = Localizer.Choose(StringTable.GetString417(), StringTable.GetString418());
                return;
            }
            if (TpaClickStep == 3 && view.dragStart.HasValue)
            {
                secondStartViewPoint = view.dragStart.Value;
                secondStartImagePoint = view.lastPoint;
                secondEndViewPoint = viewPoint;
                secondEndImagePoint = image;
                ClearPreview(view);
                // The placeholder is removed because DrawAngleMeasurement draws the first line
                // again as part of the final annotation.
                if (FirstLinePlaceholder != null)
                {
                    RemoveAnnotation(view, FirstLinePlaceholder);
                    FirstLinePlaceholder = null;
                }
                // TpaClickStep is not reset here. It relies on ClearPendingOverlay to do this.
                DrawAngleMeasurement(view);
                ClearPendingOverlay();
            }
        }

        /// <summary>Desenha a primeira linha (tracejada) enquanto se espera pela segunda.</summary>
        private Annotation DrawLineAnnotation(ViewState view, Point start, Point end)
        {
            PushUndoMeasurement(view);
            // Tool colour slot 0 is the same slot DrawAngleMeasurement uses for the first line, so
            // the placeholder and the final line share a colour.
            var brush = new SolidColorBrush(ColorStore.GetToolColorOrDefault(0, accentColor));
            // Thickness is floored at 0.5 and divided by GetCurrentScale, the same pattern used by
            // every stroke in this file.
            double thickness = Math.Max(0.5, lineThickness);
            var line = new Line
            {
                X1 = start.X, Y1 = start.Y, X2 = end.X, Y2 = end.Y,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            var label = new TextBlock
            {
                Text = Localizer.Choose(StringTable.GetString419(), StringTable.GetString420()),
                Foreground = brush,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            PositionLabelOnLine(view, label, start, end, 0);

            // The annotation's opacity field receives the line thickness, as in the other builders
            // here.
            var annotation = new Annotation
            {
                comment = StringTable.GetString389(),
                color = accentColor,
                opacity = thickness
            };
            annotation.visuals.Add(line);
            annotation.visuals.Add(label);
            AttachItem(view, annotation);
            statusText.Text = Localizer.Choose(StringTable.GetString421(), StringTable.GetString422());
            return annotation;
        }

        private void RemoveAnnotation(ViewState view, Annotation annotation)
        {
            // Annotations are grouped in view.overlays under their label key. A group that becomes
            // empty is removed, so the dictionary keeps no empty lists.
            if (view.overlays.TryGetValue(annotation.label, out var list))
            {
                list.Remove(annotation);
                if (list.Count == 0)
                {
                    view.overlays.Remove(annotation.label);
                }
            }
            // Every visual is detached from both the canvas and the view's visual list, so no
            // shape of the annotation stays behind.
            foreach (UIElement element in annotation.visuals)
            {
                try { view.canvas.Children.Remove(element); } catch { }
                view.visuals.Remove(element);
            }
            // The selection is cleared only when it refers to this exact instance.
            if (ReferenceEquals(view.selectedAnnotation, annotation))
            {
                view.selectedAnnotation = null;
            }
        }

        /// <summary>
        /// Ângulo (graus, 0–90) entre a perpendicular da primeira linha e a segunda linha,
        /// com as coordenadas escaladas pelo espaçamento de pixel.
        /// </summary>
        private static double AngleBetween(Point a1, Point a2, Point b1, Point b2, double sx = 1, double sy = 1)
        {
            // Multiplying by sx and sy turns pixel deltas into physical deltas, so the angle is
            // measured in physical space. For example, sx = 0.5 and sy = 1 turn the pixel delta
            // (10,10) into (5,10).
            double dx = (a2.X - a1.X) * sx;
            double dy = (a2.Y - a1.Y) * sy;
            double lenA = Math.Sqrt(dx * dx + dy * dy);
            // A line shorter than 1e-6 has no direction, so the result falls back to 0. The second
            // line gets the same check below.
            if (lenA < 1e-6)
            {
                return 0;
            }
            // (nx, ny) is the unit normal of the first line: its direction rotated by 90 degrees.
            double nx = -(dy / lenA);
            double ny = dx / lenA;

            double ex = (b2.X - b1.X) * sx;
            double ey = (b2.Y - b1.Y) * sy;
            double lenB = Math.Sqrt(ex * ex + ey * ey);
            if (lenB < 1e-6)
            {
                return 0;
            }
            double ux = ex / lenB;
            double uy = ey / lenB;
            // The clamp keeps Acos from getting values just outside [-1,1] through rounding, and
            // Abs folds opposite directions together, so the result lies in 0–90. With unit
            // spacing, a first line (0,0)-(10,0) has normal (0,1) and a second line (0,0)-(10,10)
            // has unit (0.707,0.707), so the dot is 0.707 and the angle is 45. A second line
            // parallel to the first gives 90; one along the normal gives 0.
            return Math.Acos(Math.Abs(Math.Clamp(nx * ux + ny * uy, -1, 1))) * 180 / Math.PI;
        }

        private void DrawAngleMeasurement(ViewState view)
        {
            // The same spacing scales both the angle value and the direction of the drawn normal.
            var (sx, sy) = GetPixelSpacing(view, true);
            double angle = AngleBetween(startImagePoint, endImagePoint, secondStartImagePoint, secondEndImagePoint, sx, sy);

            // len1 and len2 stay in image pixels. They size the drawn normal and the apex distance
            // limit.
            double dx1 = endImagePoint.X - startImagePoint.X;
            double dy1 = endImagePoint.Y - startImagePoint.Y;
            double len1 = Math.Sqrt(dx1 * dx1 + dy1 * dy1);
            double px = dx1 * sx;
            double py = dy1 * sy;
            double physicalLen = Math.Sqrt(px * px + py * py);

            // Direção da perpendicular à primeira linha, em pixels da imagem.
            double nx = 1;
            double ny = 0;
            // The physical normal (-py, px) is mapped back to pixels by dividing by sx and sy,
            // then renormalised. With sx equal to sy this is just the pixel normal. A degenerate
            // first line keeps the default (1,0).
            if (physicalLen > 1e-9)
            {
                double tx = -py / physicalLen / sx;
                double ty = px / physicalLen / sy;
                double tl = Math.Sqrt(tx * tx + ty * ty);
                if (tl > 1e-12)
                {
                    nx = tx / tl;
                    ny = ty / tl;
                }
            }

            double dx2 = secondEndImagePoint.X - secondStartImagePoint.X;
            double dy2 = secondEndImagePoint.Y - secondStartImagePoint.Y;
            double len2 = Math.Sqrt(dx2 * dx2 + dy2 * dy2);

            // The apex is where the two infinite lines meet, which need not be on either segment.
            // Parallel lines fall back to the first line's start.
            Point apex = IntersectLines(startImagePoint, endImagePoint, secondStartImagePoint, secondEndImagePoint) ?? startImagePoint;
            // An intersection more than max(len1,len2)*6+200 pixels from the first start, as
            // nearly parallel lines produce, is replaced by that start point. For example, lengths
            // 50 and 30 give a limit of 500.
            double limit = Math.Max(len1, len2) * 6 + 200;
            double ax = apex.X - startImagePoint.X;
            double ay = apex.Y - startImagePoint.Y;
            if (Math.Sqrt(ax * ax + ay * ay) > limit)
            {
                apex = startImagePoint;
            }

            // The normal is drawn centred on the apex with a total length of 1.1 times the longer
            // line. A 50 px line gives half = 27.5, so the normal spans 55 px; two zero-length
            // lines use 60 * 0.55 = 33.
            double half = Math.Max(len1, len2);
            if (half < 1e-6)
            {
                half = 60;
            }
            half *= 0.55;
            Point normalStart = new Point(apex.X - nx * half, apex.Y - ny * half);
            Point normalEnd = new Point(apex.X + nx * half, apex.Y + ny * half);

            // All seven points must map onto the canvas. If any one fails, the method returns with
            // a status message before PushUndoMeasurement, so no undo entry or visual is added.
            if (!TryImageToCanvas(view, apex.X, apex.Y, out double cx, out double cy)
                || !TryImageToCanvas(view, startImagePoint.X, startImagePoint.Y, out double firstX1, out double firstY1)
                || !TryImageToCanvas(view, endImagePoint.X, endImagePoint.Y, out double firstX2, out double firstY2)
                || !TryImageToCanvas(view, normalStart.X, normalStart.Y, out double normalX1, out double normalY1)
                || !TryImageToCanvas(view, normalEnd.X, normalEnd.Y, out double normalX2, out double normalY2)
                || !TryImageToCanvas(view, secondStartImagePoint.X, secondStartImagePoint.Y, out double secondX1, out double secondY1)
                || !TryImageToCanvas(view, secondEndImagePoint.X, secondEndImagePoint.Y, out double secondX2, out double secondY2))
            {
                statusText.Text = Localizer.Choose(StringTable.GetString411(), StringTable.GetString412());
                return;
            }

            Point center = new Point(cx, cy);
            PushUndoMeasurement(view);
            // Colour slots 0, 1 and 2 mark the first line, the normal and the second line. The
            // arc, the vertex and the label reuse the second line's brush.
            var firstBrush = new SolidColorBrush(ColorStore.GetToolColorOrDefault(0, accentColor));
            var normalBrush = new SolidColorBrush(ColorStore.GetToolColorOrDefault(1, accentColor));
            var secondBrush = new SolidColorBrush(ColorStore.GetToolColorOrDefault(2, accentColor));
            double thickness = Math.Max(0.5, lineThickness);

            var firstLine = new Line
            {
                X1 = firstX1, Y1 = firstY1, X2 = firstX2, Y2 = firstY2,
                Stroke = firstBrush,
                StrokeThickness = thickness / GetCurrentScale(),
                StrokeDashArray = new DoubleCollection { 4, 3 },
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            var normalLine = new Line
            {
                X1 = normalX1, Y1 = normalY1, X2 = normalX2, Y2 = normalY2,
                Stroke = normalBrush,
                StrokeThickness = thickness / GetCurrentScale(),
                StrokeDashArray = new DoubleCollection { 2, 2 },
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            var secondLine = new Line
            {
                X1 = secondX1, Y1 = secondY1, X2 = secondX2, Y2 = secondY2,
                Stroke = secondBrush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            var vertex = new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = secondBrush,
                Stroke = secondBrush,
                IsHitTestVisible = false
            };
            // The 6 px vertex dot is offset by half its size so that it is centred on the apex.
            Canvas.SetLeft(vertex, center.X - 3);
            Canvas.SetTop(vertex, center.Y - 3);

            // Both directions are taken in canvas space, from the apex to the normal's end and to
            // the second line's end.
            Vector normalDir = Normalize(new Point(normalX2 - center.X, normalY2 - center.Y));
            Vector secondDir = Normalize(new Point(secondX2 - center.X, secondY2 - center.Y));
            Vector opposite = new Vector(-secondDir.X, -secondDir.Y);
            // The arc runs from the normal to whichever of the second line's direction or its
            // reverse gives a non-negative dot product. It therefore spans at most 90 degrees,
            // mirroring the Abs fold in AngleBetween.
            Vector arcEnd = normalDir.X * secondDir.X + normalDir.Y * secondDir.Y >= 0 ? secondDir : opposite;
            // The arc radius is 18 + 2 * thickness, so a thickness of 1 gives 20 px.
            Polyline arc = CreateArc(center, normalDir, arcEnd, 18 + thickness * 2);
            arc.Stroke = secondBrush;
            arc.StrokeThickness = thickness / GetCurrentScale();

            // The sweep is wrapped into [-π, π] the same way CreateArc does it, so its midpoint is
            // the bisector of the drawn arc. The label sits 16 px beyond the arc along that
            // bisector, at 36 px for a thickness of 1.
            double startAngle = Math.Atan2(normalDir.Y, normalDir.X);
            double sweep = Math.Atan2(arcEnd.Y, arcEnd.X) - startAngle;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            while (sweep < -Math.PI) sweep += 2 * Math.PI;
            double mid = startAngle + sweep / 2;
            double radius = 18 + thickness * 2 + 16;
            Point labelPos = new Point(center.X + radius * Math.Cos(mid), center.Y + radius * Math.Sin(mid));

            string text = StringTable.GetString423() + angle.ToString(StringTable.GetString173()) + StringTable.GetString229();
            var label = new TextBlock
            {
                Text = text,
                Foreground = secondBrush,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            // The label's top-left corner is placed 10 px up and to the left of the computed
            // point.
            Canvas.SetLeft(label, labelPos.X - 10);
            Canvas.SetTop(label, labelPos.Y - 10);

            // The final annotation owns all six shapes, so RemoveAnnotation takes the whole
            // measurement off in one call.
            var annotation = new Annotation
            {
                comment = StringTable.GetString424(),
                color = secondBrush.Color,
                opacity = thickness
            };
            annotation.visuals.Add(firstLine);
            annotation.visuals.Add(normalLine);
            annotation.visuals.Add(secondLine);
            annotation.visuals.Add(arc);
            annotation.visuals.Add(vertex);
            annotation.visuals.Add(label);
            AttachItem(view, annotation);
            SelectToolWithStatus(text);
        }

        /// <summary>Interseção das retas a1-a2 e b1-b2 (null se paralelas).</summary>
        private static Point? IntersectLines(Point a1, Point a2, Point b1, Point b2)
        {
            // denom is the 2D cross product of the two direction vectors. Near zero it means the
            // lines are parallel or one of them is degenerate.
            double denom = (a1.X - a2.X) * (b1.Y - b2.Y) - (a1.Y - a2.Y) * (b1.X - b2.X);
            if (Math.Abs(denom) < 1e-9)
            {
                return null;
            }
            // t is the parameter along a1→a2, so the point can lie outside the first segment.
            // Example: a = (0,0)-(10,0) and b = (5,-5)-(5,5) give denom 100, t = 0.5 and the point
            // (5,0).
            double t = ((a1.X - b1.X) * (b1.Y - b2.Y) - (a1.Y - b1.Y) * (b1.X - b2.X)) / denom;
            return new Point(a1.X + t * (a2.X - a1.X), a1.Y + t * (a2.Y - a1.Y));
        }

        private static Vector Normalize(Point p)
        {
            double len = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            // The negated comparison also catches a NaN length, which falls back to the unit x
            // vector just as a zero length does.
            if (!(len > 1e-6))
            {
                return new Vector(1, 0);
            }
            return new Vector(p.X / len, p.Y / len);
        }

        /// <summary>Arco de <paramref name="from"/> até <paramref name="to"/> pelo lado mais curto.</summary>
        private static Polyline CreateArc(Point center, Vector from, Vector to, double radius)
        {
            double start = Math.Atan2(from.Y, from.X);
            // A raw difference of Atan2 angles can exceed π. Wrapping it makes the arc take the
            // shorter way round: from 170° to -170° it sweeps +20° rather than -340°.
            double sweep = Math.Atan2(to.Y, to.X) - start;
            while (sweep > Math.PI) sweep -= 2 * Math.PI;
            while (sweep < -Math.PI) sweep += 2 * Math.PI;

            var points = new PointCollection();
            // Fifteen points (i = 0..14) give fourteen straight segments that approximate the arc.
            for (int i = 0; i <= 14; i++)
            {
                double t = start + sweep * i / 14;
                points.Add(new Point(center.X + radius * Math.Cos(t), center.Y + radius * Math.Sin(t)));
            }
            return new Polyline { Points = points, IsHitTestVisible = false };
        }

        // ---------------- Réguas e ferramenta VHS ----------------

        private void ClearCrosshair()
        {
            // Clearing the crosshair also resets VhsVlasClickStep, so any tool cancel restarts the
            // tool flow at step 0.
            VhsVlasClickStep = 0;
            // crosshairElements is one list shared by all panels, so each element is removed from
            // every non-null viewer's canvas, with any removal exception swallowed.
            if (crosshairElements.Count > 0)
            {
                foreach (ViewState viewer in viewers)
                {
                    if (viewer == null) continue;
                    foreach (UIElement element in crosshairElements)
                    {
                        try { viewer.canvas.Children.Remove(element); } catch { }
                    }
                }
                crosshairElements.Clear();
            }
        }

        private void CancelToolDrawing(ViewState view)
        {
            // Unlike CancelLineDrawing, this leaves dimensions that DrawDimension already attached
            // on the canvas. It removes the preview and the crosshair, and ClearCrosshair also
            // resets VhsVlasClickStep to 0.
            if (measureLine != null)
            {
                try { view.canvas.Children.Remove(measureLine); } catch { }
                measureLine = null;
            }
            if (previewLabel != null)
            {
                try { view.canvas.Children.Remove(previewLabel); } catch { }
                previewLabel = null;
            }
            view.dragStart = null;
            ClearCrosshair();
        }

        private void HandleVhsVlasClick(ViewState view, Tool tool, MouseButtonEventArgs e)
        {
            // Any tool other than Tool.Vhs follows the shorter single-line ruler flow.
            bool vhs = tool == Tool.Vhs;
            if (e.ChangedButton == MouseButton.Right)
            {
                CancelToolDrawing(view);
                statusText.Text = vhs
                    ? Localizer.Choose(StringTable.GetString427(), StringTable.GetString428())
                    : Localizer.Choose(StringTable.GetString425(), StringTable.GetString426());
                return;
            }
            if (e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A click outside the image only updates the status text and leaves VhsVlasClickStep
            // unchanged.
            Point viewPoint = e.GetPosition(view.canvas);
            if (!TryViewportToImage(view, viewPoint.X, viewPoint.Y, out double ix, out double iy))
            {
                statusText.Text = (vhs ? StringTable.GetString430() : StringTable.GetString429())
                    + Localizer.Choose(StringTable.GetString274(), StringTable.GetString275());
                return;
            }
            Point image = new Point(ix, iy);

            // The step numbers differ by tool. A ruler uses 0–1 for the line, 2 for the marker and
            // 3 to confirm. VHS adds a second line at 2–3, then uses 4 for the marker and 5 to
            // confirm. A secondLineStep of -1 is never reached because VhsVlasClickStep starts at 0
            // and only increases.
            int first = 0;
            int secondLineStep = vhs ? 2 : -1;
            int markerStep = vhs ? 4 : 2;
            int confirmStep = vhs ? 5 : 3;

            if (VhsVlasClickStep == first)
            {
                view.dragStart = viewPoint;
                view.lastPoint = image;
                ShowPreview(view, viewPoint);
                VhsVlasClickStep = first + 1;
                statusText.Text = vhs
                    ? Localizer.Choose(StringTable.GetString433(), StringTable.GetString434())
                    : Localizer.Choose(StringTable.GetString431(), StringTable.GetString432());
                return;
            }
            // If dragStart was cleared while the step is 1, no branch below matches for either
            // tool and the click is ignored.
            if (VhsVlasClickStep == first + 1 && view.dragStart.HasValue)
            {
                toolStartViewPoint = view.dragStart.Value;
                primaryStart = view.lastPoint;
                toolEndViewPoint = viewPoint;
                primaryEnd = image;
                ClearPreview(view);
                // The first line is attached as an annotation right away. Its length is taken
                // again through MeasureDistance, which falls back to pixel distance when no
                // spacing is known, and kept in primaryLength.
                DrawDimension(view, toolStartViewPoint, toolEndViewPoint, primaryStart, primaryEnd,
                    vhs ? StringTable.GetString226() : Localizer.Choose(StringTable.GetString435(), StringTable.GetString436()));
                primaryLength = MeasureDistance(view, primaryStart, primaryEnd);
                VhsVlasClickStep = first + 2;
                statusText.Text = vhs
                    ? Localizer.Choose(StringTable.GetString439(), StringTable.GetString440())
                    : Localizer.Choose(StringTable.GetString437(), StringTable.GetString438());
                return;
            }
            if (vhs && VhsVlasClickStep == secondLineStep)
            {
                view.dragStart = viewPoint;
                view.lastPoint = image;
                ShowPreview(view, viewPoint);
                VhsVlasClickStep = secondLineStep + 1;
                statusText.Text = Localizer.Choose(StringTable.GetString441(), StringTable.GetString442());
                return;
            }
            if (vhs && VhsVlasClickStep == secondLineStep + 1 && view.dragStart.HasValue)
            {
                secondToolStartViewPoint = view.dragStart.Value;
                secondToolStartImagePoint = view.lastPoint;
                secondToolEndViewPoint = viewPoint;
                secondToolEndImagePoint = image;
                ClearPreview(view);
                DrawDimension(view, secondToolStartViewPoint, secondToolEndViewPoint, secondToolStartImagePoint, secondToolEndImagePoint, StringTable.GetString443());
                secondToolLength = MeasureDistance(view, secondToolStartImagePoint, secondToolEndImagePoint);
                VhsVlasClickStep = markerStep;
                statusText.Text = Localizer.Choose(StringTable.GetString444(), StringTable.GetString445());
                return;
            }
            // The marker click draws a crosshair only, not an annotation, and records its image
            // point in anchorStart.
            if (VhsVlasClickStep == markerStep)
            {
                markerViewPoint = viewPoint;
                anchorStart = image;
                DrawCrosshair(view, viewPoint);
                VhsVlasClickStep = confirmStep;
                statusText.Text = (vhs ? StringTable.GetString430() : StringTable.GetString429())
                    + Localizer.Choose(StringTable.GetString446(), StringTable.GetString447());
                return;
            }
            // The confirm click stores anchorEnd and passes the collected fields to
            // BuildMeasurement. The step counter is not changed here.
            if (VhsVlasClickStep == confirmStep)
            {
                confirmViewPoint = viewPoint;
                anchorEnd = image;
                BuildMeasurement(view, vhs);
            }
        }

        /// <summary>Linha e rótulo provisórios a partir do primeiro clique.</summary>
        private void ShowPreview(ViewState view, Point p)
        {
            // The preview starts as a zero-length line at the click. Neither element is
            // hit-testable, so neither blocks the next click on the canvas. Both are kept in
            // measureLine and previewLabel so that ClearPreview or the cancel methods can remove
            // them.
            measureLine = new Line
            {
                X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y,
                Stroke = CreateColorBrush(),
                StrokeThickness = Math.Max(0.5, lineThickness) / GetCurrentScale(),
                IsHitTestVisible = false
            };
            previewLabel = new TextBlock
            {
                Text = StringTable.GetString448(),
                Foreground = CreateColorBrush(),
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = false
            };
            view.canvas.Children.Add(measureLine);
            view.canvas.Children.Add(previewLabel);
            // The label is counter-scaled after it is added and positioned at the click with
            // offsets 8 and -8.
            ApplyCounterScale(previewLabel, view);
            PositionLabelAtPoint(view, previewLabel, p, 8, -8);
        }

        private void ClearPreview(ViewState view)
        {
            // This does the same removal as the cancel methods but leaves placeholders and the
            // crosshair alone. Because dragStart is cleared, a later endpoint step proceeds only
            // after a start step has set it again.
            if (measureLine != null)
            {
                try { view.canvas.Children.Remove(measureLine); } catch { }
                measureLine = null;
            }
            if (previewLabel != null)
            {
                try { view.canvas.Children.Remove(previewLabel); } catch { }
                previewLabel = null;
            }
            view.dragStart = null;
        }

        /// <summary>Pequena cruz de 12 px no ponto indicado.</summary>
        private void DrawCrosshair(ViewState view, Point p)
        {
            // Each arm extends 6 canvas units from the point, 12 in total. The lines are tracked
            // in crosshairElements, not in an annotation, so only ClearCrosshair removes them.
            SolidColorBrush brush = CreateColorBrush();
            double thickness = Math.Max(0.5, lineThickness);
            var horizontal = new Line
            {
                X1 = p.X - 6, Y1 = p.Y, X2 = p.X + 6, Y2 = p.Y,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = false
            };
            var vertical = new Line
            {
                X1 = p.X, Y1 = p.Y - 6, X2 = p.X, Y2 = p.Y + 6,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = false
            };
            view.canvas.Children.Add(horizontal);
            view.canvas.Children.Add(vertical);
            crosshairElements.Add(horizontal);
            crosshairElements.Add(vertical);
        }

        /// <summary>Régua com marcas nas pontas; devolve o comprimento medido.</summary>
        private double DrawDimension(ViewState view, Point viewStart, Point viewEnd, Point imageStart, Point imageEnd, string title)
        {
            // Undo is pushed first and the spacing is resolved before the length is computed, so
            // view.scaleX and view.scaleY are up to date when they are used.
            PushUndoMeasurement(view);
            ResolveSpacing(view);
            // The length always goes through the view's scales, whether or not calibration was
            // found. FormatMeasurement receives view.hasFocus together with the value.
            double length = PixelSpacingReader.Distance(imageStart.X, imageStart.Y, imageEnd.X, imageEnd.Y, view.scaleX, view.scaleY);
            SolidColorBrush brush = CreateColorBrush();
            double thickness = Math.Max(0.5, lineThickness);
            // The tick half-length is 4 + 2 * thickness, so a thickness of 1 gives ticks 12 px
            // long in total.
            double tick = 4 + thickness * 2;

            double dx = viewEnd.X - viewStart.X;
            double dy = viewEnd.Y - viewStart.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            // The ticks are perpendicular to the line in canvas space. A zero-length line falls
            // back to direction (1,0), which gives vertical ticks.
            double ux = len > 1e-6 ? dx / len : 1;
            double nx = -(len > 1e-6 ? dy / len : 0);
            double ny = ux;

            var line = new Line
            {
                X1 = viewStart.X, Y1 = viewStart.Y, X2 = viewEnd.X, Y2 = viewEnd.Y,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            var startTick = new Line
            {
                X1 = viewStart.X - nx * tick, Y1 = viewStart.Y - ny * tick,
                X2 = viewStart.X + nx * tick, Y2 = viewStart.Y + ny * tick,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = false
            };
            var endTick = new Line
            {
                X1 = viewEnd.X - nx * tick, Y1 = viewEnd.Y - ny * tick,
                X2 = viewEnd.X + nx * tick, Y2 = viewEnd.Y + ny * tick,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = false
            };
            var label = new TextBlock
            {
                Text = title + StringTable.GetString276() + FormatMeasurement(length, view.hasFocus),
                Foreground = brush,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            PositionLabelOnLine(view, label, viewStart, viewEnd, 0);

            var annotation = new Annotation
            {
                comment = StringTable.GetString449(),
                color = accentColor,
                opacity = thickness
            };
            annotation.visuals.Add(line);
            annotation.visuals.Add(startTick);
            annotation.visuals.Add(endTick);
            annotation.visuals.Add(label);
            AttachItem(view, annotation);
            statusText.Text = title + StringTable.GetString276() + label.Text;
            return length;
        }

        /// <summary>Obtém o espaçamento de pixel do ficheiro ou, em alternativa, da geometria.</summary>
        private void ResolveSpacing(ViewState view)
        {
            // File spacing takes priority: it is stored, and hasFocus is set, only when the reader
            // finds both values and both are positive. The file is read on every call, and nothing
            // in this method sets hasFocus back to false.
            if (!string.IsNullOrEmpty(view.filePath))
            {
                var (rowSpacing, colSpacing, found) = PixelSpacingReader.ReadPixelSpacing(view.filePath);
                if (found && rowSpacing > 0 && colSpacing > 0)
                {
                    view.scaleX = rowSpacing;
                    view.scaleY = colSpacing;
                    view.hasFocus = true;
                }
            }
            // The image geometry is consulted only when no usable spacing is stored yet. In both
            // branches scaleX takes the row spacing and scaleY the column spacing, which
            // ComputeDimensionEnds reads back in the same way.
            if (!view.hasFocus || view.scaleX <= 0 || view.scaleY <= 0)
            {
                ImageGeometry geometry = view.Geometry;
                // The inner check accepts any pair that is not 1 by 1 within 1e-9. A 1×0.5 pair is
                // taken, while 1×1 is skipped and leaves the view uncalibrated.
                if (geometry != null && geometry.Valid && geometry.RowSpacing > 0 && geometry.ColSpacing > 0)
                {
                    // Ignora o espaçamento 1×1.
                    if (!(Math.Abs(geometry.RowSpacing - 1) < 1e-9) || !(Math.Abs(geometry.ColSpacing - 1) < 1e-9))
                    {
                        view.scaleX = geometry.RowSpacing;
                        view.scaleY = geometry.ColSpacing;
                        view.hasFocus = true;
                    }
                }
            }
        }

        private double MeasureDistance(ViewState view, Point start, Point end)
        {
            ResolveSpacing(view);
            // The negated comparisons also reject NaN scales. An uncalibrated view gets the plain
            // pixel distance.
            if (!view.hasFocus || !(view.scaleX > 0) || !(view.scaleY > 0))
            {
                return Distance(start, end);
            }
            return PixelSpacingReader.Distance(start.X, start.Y, end.X, end.Y, view.scaleX, view.scaleY);
        }

        private static double Distance(Point a, Point b)
        {
            double dx = b.X - a.X;
            double dy = b.Y - a.Y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Calcula as pontas (em coordenadas do painel) de um ou dois segmentos paralelos a
        /// origin→direction, com o comprimento físico quando o espaçamento é conhecido.
        /// </summary>
        private bool ComputeDimensionEnds(ViewState view, bool both, Point origin, Point direction,
            double physicalA, double physicalB, double pixelA, double pixelB,
            out Point startA, out Point endA, out Point startB, out Point endB)
        {
            // All outputs start as default, so the B points stay (0,0) when both is false.
            startA = endA = startB = endB = default;
            double lenA = pixelA;
            // Without calibration the lengths are the pixel arguments as given. lenB stays 0 when
            // only one segment is wanted.
            double lenB = both ? pixelB : 0;

            double dx = direction.X - origin.X;
            double dy = direction.Y - origin.Y;
            double len = Math.Sqrt(dx * dx + dy * dy);
            double ux, uy;
            // A degenerate direction falls back to the unit vector (0,1) along the image's y axis.
            if (len < 1e-6)
            {
                ux = 0;
                uy = 1;
            }
            else
            {
                ux = dx / len;
                uy = dy / len;
            }
            double nx = -uy;
            double ny = ux;

            ResolveSpacing(view);
            bool calibrated = view.hasFocus && view.scaleX > 0 && view.scaleY > 0;
            if (calibrated)
            {
                double colSpacing = view.scaleY;
                double rowSpacing = view.scaleX;
                // physical is the physical length of one pixel step along u, with x scaled by the
                // column spacing and y by the row spacing. Dividing a physical length by it gives
                // pixels: u = (1,0) with a column spacing of 0.5 gives physical = 0.5, so
                // physicalA = 10 yields lenA = 20 pixels.
                double physical = Math.Sqrt(ux * colSpacing * ux * colSpacing + uy * rowSpacing * uy * rowSpacing);
                lenA = physicalA / physical;
                if (both)
                {
                    lenB = physicalB / physical;
                }
                double physicalUx = ux * colSpacing / physical;
                // The normal is made perpendicular in physical units and mapped back to pixel
                // units by dividing by each spacing. Unlike in DrawAngleMeasurement it is not
                // renormalised, so the gap below is measured along this scaled vector.
                nx = -(uy * rowSpacing / physical) / colSpacing;
                ny = physicalUx / rowSpacing;
            }

            // The two segments are offset by ±gap/2 along the normal so they sit side by side: 1
            // unit apart when calibrated and 3 when not.
            double gap = calibrated ? 1 : 3;
            Point firstStart = new Point(origin.X - nx * gap / 2, origin.Y - ny * gap / 2);
            Point firstEnd = new Point(firstStart.X + ux * lenA, firstStart.Y + uy * lenA);
            // Points are converted to canvas coordinates only at this stage. A failed conversion
            // on the first segment returns false before any output is set.
            if (!TryImageToCanvas(view, firstStart.X, firstStart.Y, out double sax, out double say)
                || !TryImageToCanvas(view, firstEnd.X, firstEnd.Y, out double eax, out double eay))
            {
                return false;
            }
            startA = new Point(sax, say);
            endA = new Point(eax, eay);
            if (!both)
            {
                return true;
            }

            Point secondStart = new Point(origin.X + nx * gap / 2, origin.Y + ny * gap / 2);
            Point secondEnd = new Point(secondStart.X + ux * lenB, secondStart.Y + uy * lenB);
            // A failed conversion here returns false with startA and endA already filled.
            if (!TryImageToCanvas(view, secondStart.X, secondStart.Y, out double sbx, out double sby)
                || !TryImageToCanvas(view, secondEnd.X, secondEnd.Y, out double ebx, out double eby))
            {
                return false;
            }
            startB = new Point(sbx, sby);
            endB = new Point(ebx, eby);
            return true;
        }
    }
}

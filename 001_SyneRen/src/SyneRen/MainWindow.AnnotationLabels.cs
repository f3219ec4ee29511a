/*
 * Manages a study's key images, the text and highlight of study labels, the report indicator,
 * where annotation labels sit on the canvas, and mouse dragging of ruler annotations.
 * ResolveKeyImages reads each study's cached report and matches its key-image records to loaded
 * series and instances. Records it cannot match are kept in hiddenKeyImages so that
 * FilterKeyImages can merge them back when key images are collected again. Label positions are in
 * canvas units, and screen sizes are divided by pane.zoom so gaps keep a constant on-screen size.
 * A ruler drag runs BeginGrab, then OnGrabMove, then EndGrab, which share the Grab* fields and
 * push one undo entry only if an endpoint moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Returns null when there is no source or it has zero height. Otherwise it scales the
        /// image so its displayed height is at most 180 pixels, mirrors it through negative scale
        /// factors, and rotates it by the given angle.
        /// </summary>
        private static ImageSource CreateFlippedThumbnail(
            System.Windows.Media.Imaging.BitmapSource source,
            bool flipHorizontal = false,
            bool flipVertical = false,
            int quarterTurns = 0)
        {
            if (source == null || source.PixelHeight <= 0)
            {
                return null!;
            }

            try
            {
                // quarterTurns is used as degrees here, and the test is true when the image ends
                // up on its side. For example -90 gives -90 % 180 = -90, plus 180 is 90, and 90 %
                // 180 = 90, so the width of the source becomes the displayed height.
                bool swapScale = ((quarterTurns % 180) + 180) % 180 == 90;
                // Math.Min(1, ...) means the image is never enlarged. A 512-pixel side gives
                // 180/512 ≈ 0.352, while a 100-pixel side keeps a scale of 1.
                double baseScale = Math.Min(1, 180d / (swapScale ? source.PixelWidth : source.PixelHeight));
                var transform = new System.Windows.Media.TransformGroup();
                transform.Children.Add(new System.Windows.Media.ScaleTransform(
                    flipHorizontal ? -baseScale : baseScale,
                    flipVertical ? -baseScale : baseScale));
                // Turns of a whole multiple of 360 add no rotation step.
                if (quarterTurns % 360 != 0)
                {
                    transform.Children.Add(new System.Windows.Media.RotateTransform(quarterTurns));
                }

                var transformed = new System.Windows.Media.Imaging.TransformedBitmap(
                    source,
                    transform);
                // A frozen bitmap can't be changed afterwards and can be shared across threads in
                // WPF.
                if (transformed.CanFreeze)
                {
                    transformed.Freeze();
                }

                return transformed;
            }
            catch
            {
                // If building the transformed bitmap throws, the caller still gets an image: the
                // unscaled, unflipped source.
                return source;
            }
        }

        /// <summary>
        /// Each pane's label is rewritten before the highlight is updated, and the highlight
        /// depends only on the current cell.
        /// </summary>
        private void RefreshAllLabels()
        {
            foreach (var pane in viewers)
            {
                UpdateLabelText(pane);
            }

            UpdateHighlight();
        }

        /// <summary>
        /// Removes the GetString192 suffix from the label if it is there, then adds it back only
        /// when the pane has key images. Showing and clearing key images several times therefore
        /// never stacks up copies of the suffix.
        /// </summary>
        private void UpdateLabelText(ViewState pane)
        {
            if (pane.topLeftText == null)
            {
                return;
            }

            string mode = StringTable.GetString192();
            string desc = pane.topLeftText.Text ?? StringTable.GetString15();
            if (desc.EndsWith(mode, StringComparison.Ordinal))
            {
                // The range slice drops exactly mode.Length characters from the end.
                desc = desc[..^mode.Length];
            }
            if (HasKeyImages(pane))
            {
                desc += mode;
            }
            // The text is assigned only when it changed, so an unchanged label raises no new Text
            // change.
            if (!string.Equals(desc, pane.topLeftText.Text, StringComparison.Ordinal))
            {
                pane.topLeftText.Text = desc;
            }
        }

        /// <summary>
        /// Fills the highlight with a yellow tone when the current cell has key images, and with a
        /// transparent brush otherwise. It does nothing before the path exists or while there are
        /// no viewers.
        /// </summary>
        private void UpdateHighlight()
        {
            if (HighlightPath == null || viewers.Count == 0)
            {
                return;
            }

            bool enabled = HasKeyImages(GetCurrentCell());
            HighlightPath.Fill = enabled
                ? new SolidColorBrush(System.Windows.Media.Color.FromRgb(245, 215, 110))
                : System.Windows.Media.Brushes.Transparent;
        }

        /// <summary>
        /// Stores the press point in window coordinates and the study from the sender's Tag.
        /// StartDragIfMoved needs both before it will begin a drag.
        /// </summary>
        private void OnLabelMouseDown(object sender, MouseButtonEventArgs e)
        {
            PressPoint = e.GetPosition(null);
            ActiveBundle = (sender as FrameworkElement)?.Tag as StudyViewModel;
        }

        private void StartDragIfMoved(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || !PressPoint.HasValue || ActiveBundle == null)
            {
                return;
            }
            var position = e.GetPosition(null);
            // The pointer must move at least 6 pixels on one axis. A move of (5, 5) is ignored,
            // while (6, 0) starts the drag.
            if (Math.Abs(position.X - PressPoint.Value.X) < 6 && Math.Abs(position.Y - PressPoint.Value.Y) < 6)
            {
                return;
            }
            var data = new DataObject(StringTable.GetString193(), ActiveBundle);
            // Both fields are cleared before DoDragDrop, which blocks until the drop ends. Mouse
            // moves after that can't start a second drag for the same press.
            PressPoint = null;
            ActiveBundle = null;
            // When the sender is not a DependencyObject, the window itself acts as the drag
            // source.
            DragDrop.DoDragDrop(sender as DependencyObject ?? this, data, DragDropEffects.Copy);
        }

        /// <summary>
        /// Builds a context menu with a single item and opens it at once. The handler object
        /// carries the window and the study to the click, and the method returns without a menu if
        /// the sender or its Tag isn't usable.
        /// </summary>
        private void ShowContextMenu(object sender, MouseButtonEventArgs e)
        {
            var handler = new ClearKeyImagesHandler();
            handler.Window = this;
            if (sender is not FrameworkElement element)
            {
                return;
            }
            handler.Study = element.Tag as StudyViewModel;
            if (handler.Study == null)
            {
                return;
            }
            // TryFindResource returns null for a missing key, and the menu then falls back to its
            // default style.
            var closeStyle = TryFindResource(StringTable.GetString194()) as Style;
            var holderStyle = TryFindResource(StringTable.GetString195()) as Style;
            var menu = new ContextMenu
            {
                PlacementTarget = element,
                Style = holderStyle
            };
            var item = new MenuItem { Header = Localizer.Choose(StringTable.GetString196(), StringTable.GetString197()), Style = closeStyle };
            item.Click += handler.OnClearKeyImagesClick;
            menu.Items.Add(item);
            menu.IsOpen = true;
            // Marking the event handled keeps the default right-click handling from running as
            // well.
            e.Handled = true;
        }

        /// <summary>
        /// Turns the study's in-memory key images into stored records. An out-of-range ImageIndex
        /// gives InstanceNumber 0 and the GetString15 file name. Each source entry is also flagged
        /// IsSaved as a side effect.
        /// </summary>
        private List<KeyImage> CollectKeyImages(StudyViewModel study)
        {
            var result = new List<KeyImage>();
            foreach (KeyImage2 keyImage in study.KeyImages)
            {
                DicomInstance? instance = keyImage.ImageIndex >= 0 && keyImage.ImageIndex < keyImage.Series.Instances.Count
                    ? keyImage.Series.Instances[keyImage.ImageIndex]
                    : null;
                result.Add(new KeyImage
                {
                    SeriesUid = keyImage.Series.SeriesInstanceUid,
                    ImageIndex = keyImage.ImageIndex,
                    InstanceNumber = instance?.InstanceNumber ?? 0,
                    FileName = instance?.FileName ?? StringTable.GetString15(),
                    FrameIndex = keyImage.FrameIndex
                });
                keyImage.IsSaved = true;
            }
            return result;
        }

        /// <summary>
        /// Returns the given list itself when nothing is hidden for this study. Otherwise it
        /// returns a new list: the current records, then the hidden ones that filter.IsNotExcluded
        /// accepts, judged against a case-insensitive set of BuildKeyImageKey values from the
        /// current records.
        /// </summary>
        private List<KeyImage> FilterKeyImages(StudyViewModel study, List<KeyImage> keyImages)
        {
            if (!hiddenKeyImages.TryGetValue(StudyKey(study), out var hidden) || hidden.Count == 0)
            {
                return keyImages;
            }

            var filter = new ExcludedSeriesFilter();
            filter.ExcludedSeriesUids = new HashSet<string>(keyImages.Select(BuildKeyImageKey), StringComparer.OrdinalIgnoreCase);
            return keyImages.Concat(hidden.Where(filter.IsNotExcluded)).ToList();
        }

        /// <summary>
        /// Fallback lookup used when no series matched directly. It needs a file name and returns
        /// the first series and instance, in study order, that match on file name ignoring case. A
        /// stored InstanceNumber of 0 matches any instance number.
        /// </summary>
        private static (DicomSeries, int)? FindInstance(StudyViewModel study, KeyImage keyImage)
        {
            if (string.IsNullOrEmpty(keyImage.FileName))
            {
                return null;
            }

            foreach (DicomSeries series in study.Series)
            {
                // Only series whose UID begins with the stored UID followed by the GetString198
                // text are searched.
                if (!series.SeriesInstanceUid.StartsWith(keyImage.SeriesUid + StringTable.GetString198(), StringComparison.Ordinal))
                {
                    continue;
                }
                for (int index = 0; index < series.Instances.Count; index++)
                {
                    if (string.Equals(series.Instances[index].FileName, keyImage.FileName, StringComparison.OrdinalIgnoreCase)
                        && (keyImage.InstanceNumber == 0 || series.Instances[index].InstanceNumber == keyImage.InstanceNumber))
                    {
                        return (series, index);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tries three ways in turn: instance number and file name together, then instance number
        /// alone (skipped when it is 0), then the stored index if it is in range. For example, a
        /// record numbered 7 whose file was renamed is found by the second pass; if no instance has
        /// that number, ImageIndex is used, and -1 means nothing is left to try.
        /// </summary>
        private static int FindInstanceIndex(DicomSeries series, KeyImage keyImage)
        {
            for (int index = 0; index < series.Instances.Count; index++)
            {
                DicomInstance instance = series.Instances[index];
                if (instance.InstanceNumber == keyImage.InstanceNumber
                    && string.Equals(instance.FileName, keyImage.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }
            if (keyImage.InstanceNumber != 0)
            {
                for (int index = 0; index < series.Instances.Count; index++)
                {
                    if (series.Instances[index].InstanceNumber == keyImage.InstanceNumber)
                    {
                        return index;
                    }
                }
            }
            if (keyImage.ImageIndex < 0 || keyImage.ImageIndex >= series.Instances.Count)
            {
                return -1;
            }
            return keyImage.ImageIndex;
        }

        /// <summary>
        /// A null report, or one whose findings and impression are both blank or whitespace, counts
        /// as having no report.
        /// </summary>
        private static bool HasFindings(Report report)
        {
            return report != null
                && (!string.IsNullOrWhiteSpace(report.Findings) || !string.IsNullOrWhiteSpace(report.Impression));
        }

        /// <summary>
        /// HasReport is refreshed for every loaded study on every call. Key images are resolved
        /// only once per study, and KeyImagesLoaded is set before the report check so a study
        /// without stored key images is not tried again.
        /// </summary>
        private void ResolveKeyImages()
        {
            if (loadedStudies == null)
            {
                return;
            }

            foreach (StudyViewModel study in loadedStudies)
            {
                Report report = LoadStudyCache(study);
                study.HasReport = HasFindings(report);
                if (study.KeyImagesLoaded)
                {
                    continue;
                }
                study.KeyImagesLoaded = true;
                if (report?.KeyImages == null)
                {
                    continue;
                }

                var unresolved = new List<KeyImage>();
                foreach (KeyImage record in report.KeyImages)
                {
                    // The series is first chosen by MatchesSelectedSeries. FindInstance runs only
                    // when no series matched, so a matched series with no usable instance index
                    // leaves the record unresolved.
                    var match = new KeyImageMatchState();
                    match.SelectedSeries = record;
                    DicomSeries? series = study.Series.FirstOrDefault(match.MatchesSelectedSeries);
                    int index = series != null ? FindInstanceIndex(series, record) : -1;
                    if (series == null)
                    {
                        var found = FindInstance(study, record);
                        if (found.HasValue)
                        {
                            (series, index) = found.Value;
                        }
                    }
                    if (series == null || index < 0)
                    {
                        unresolved.Add(record);
                    }
                    else
                    {
                        // A resolved record becomes a saved in-memory key image, is put into the
                        // study's sorted list and is saved asynchronously.
                        var keyImage = new KeyImage2
                        {
                            Series = series,
                            ImageIndex = index,
                            FrameIndex = record.FrameIndex,
                            IsSaved = true
                        };
                        InsertKeyImageSorted(study, keyImage);
                        SaveKeyImageAsync(keyImage);
                    }
                }
                // Unresolved records are kept per study for FilterKeyImages. The entry is removed
                // when everything resolved, so older hidden records are not merged back in.
                if (unresolved.Count > 0)
                {
                    hiddenKeyImages[StudyKey(study)] = unresolved;
                }
                else
                {
                    hiddenKeyImages.Remove(StudyKey(study));
                }
            }
            // The indicator, labels, study list and remote check run once, after all studies are
            // processed.
            UpdateReportIndicator();
            RefreshAllLabels();
            RefreshStudyList(true, true);
            CheckRemoteReports();
        }

        /// <summary>
        /// A null study skips the flag refresh, but the indicator is still updated from the current
        /// study.
        /// </summary>
        private void RefreshReportFlag(StudyViewModel study)
        {
            if (study != null)
            {
                study.HasReport = HasFindings(LoadStudyCache(study));
            }
            UpdateReportIndicator();
        }

        /// <summary>
        /// Shows the indicator and picks the tooltip pair from the current or first study's
        /// HasReport flag. It does nothing before the indicator exists.
        /// </summary>
        private void UpdateReportIndicator()
        {
            if (ReportIndicator == null)
            {
                return;
            }

            StudyViewModel? study = viewers.Count > 0 ? GetCurrentOrFirstStudy() : null;
            bool hasReport = study != null && study.HasReport;
            ReportIndicator.Visibility = hasReport ? Visibility.Visible : Visibility.Collapsed;
            ReportButton.ToolTip = hasReport
                ? Localizer.Choose(StringTable.GetString201(), StringTable.GetString202())
                : Localizer.Choose(StringTable.GetString199(), StringTable.GetString200());
        }

        /// <summary>
        /// Returns a gap in canvas units, never less than 6 screen pixels. For example, at zoom 2
        /// compensation is 0.5, so headGap is 3 and the fallback is Math.Max(3, 6) = 6 canvas
        /// units, which is 12 on screen. A zoom of 0 or near 0 is treated as 1.
        /// </summary>
        private static double ComputeLabelOffset(ViewState pane, double padding)
        {
            double compensation = pane.zoom > 0.000001d ? 1d / pane.zoom : 1d;
            double headGap = 6d * compensation;
            if (!pane.hasFocus)
            {
                return Math.Max(headGap, 12d * compensation);
            }

            // Uses the mean of the two pixel scales. If it is missing or there is no measurable
            // image or viewport, the fixed 12-pixel fallback below applies.
            double pixelSpacing = (pane.scaleX + pane.scaleY) / 2d;
            if (pixelSpacing <= 0.000001d
                || pane.previewImage.Source is not BitmapSource source
                || !TryGetViewportSize(pane, out double viewportWidth, out double viewportHeight)
                || source.PixelWidth <= 0
                || source.PixelHeight <= 0)
            {
                return Math.Max(headGap, 12d * compensation);
            }

            // Fit scale of the image in the viewport. With padding 3 and spacing 0.5 the gap is 6
            // image pixels; in a 512×512 viewport showing a 256×256 image the scale is 2, so the
            // result is 12, floored at headGap.
            double rulerScale = Math.Min(
                viewportWidth / source.PixelWidth,
                viewportHeight / source.PixelHeight);
            return Math.Max(headGap, padding / pixelSpacing * rulerScale);
        }

        /// <summary>
        /// Puts the label centre past end, along the direction from origin to end. The distance is
        /// the computed gap, plus coreGap, plus half the label's size measured along that
        /// direction, so the near edge of the label clears the endpoint.
        /// </summary>
        private static void PositionLabelOnLine(
            ViewState pane,
            TextBlock textBlock,
            Point origin,
            Point end,
            double coreGap = 0d)
        {
            // Measuring with unlimited space gives the label's natural size, which the extent and
            // centring below need.
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = textBlock.DesiredSize.Width;
            double height = textBlock.DesiredSize.Height;
            double compensation = pane.zoom > 0.000001d ? 1d / pane.zoom : 1d;
            double x = end.X - origin.X;
            double y = end.Y - origin.Y;
            double length = Math.Sqrt(x * x + y * y);

            // A line of zero length points along +X, which avoids dividing by zero.
            double unitX = length > 0.000001d ? x / length : 1d;
            double unitY = length > 0.000001d ? y / length : 0d;
            // The direction is turned by pane.phase degrees before it is projected onto the
            // label's half-width and half-height. For a horizontal line at phase 0 and a label 40
            // wide, the extent is 20 × compensation.
            double rotation = pane.phase * Math.PI / 180d;
            double outwardX = unitX * Math.Cos(rotation) - unitY * Math.Sin(rotation);
            double outwardY = unitX * Math.Sin(rotation) + unitY * Math.Cos(rotation);
            double projectedExtent =
                (Math.Abs(outwardX) * width / 2d
                + Math.Abs(outwardY) * height / 2d) * compensation;
            double gap = ComputeLabelOffset(pane, 3d) + coreGap * compensation;
            double labelCenterX = end.X + unitX * (gap + projectedExtent);
            double labelCenterY = end.Y + unitY * (gap + projectedExtent);

            // Canvas positions set the top-left corner, so half the size is subtracted to centre
            // the label on the computed point.
            Canvas.SetLeft(textBlock, labelCenterX - width / 2d);
            Canvas.SetTop(textBlock, labelCenterY - height / 2d);
        }

        /// <summary>
        /// Places the label's corner at tip (default 8, -8) from end. The local offset to the label
        /// centre is turned by -phase; its X is negated when pane.isLoaded and its Y when
        /// pane.isBusy, and both are divided by zoom. At phase 0 a 30×10 label gives a local centre
        /// offset of (23, -13).
        /// </summary>
        private static void PositionLabelAtPoint(
            ViewState pane,
            TextBlock textBlock,
            Point end,
            double tipX = 8d,
            double tipY = -8d)
        {
            textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double width = textBlock.DesiredSize.Width;
            double height = textBlock.DesiredSize.Height;
            double compensation = pane.zoom > 0.000001d ? 1d / pane.zoom : 1d;
            double localOffsetX = tipX + width / 2d;
            double localOffsetY = tipY - height / 2d;
            double rotation = pane.phase * Math.PI / 180d;
            double offsetX = (localOffsetX * Math.Cos(rotation)
                + localOffsetY * Math.Sin(rotation))
                * (pane.isLoaded ? -1 : 1)
                * compensation;
            double offsetY = (-localOffsetX * Math.Sin(rotation)
                + localOffsetY * Math.Cos(rotation))
                * (pane.isBusy ? -1 : 1)
                * compensation;
            Canvas.SetLeft(textBlock, end.X + offsetX - width / 2d);
            Canvas.SetTop(textBlock, end.Y + offsetY - height / 2d);
        }

        /// <summary>
        /// Hands placement to LabelPlacement with the pane's rotation, mirror flags, zoom and a
        /// padding-3 gap.
        /// </summary>
        private static void PositionLabelForEllipse(ViewState pane, TextBlock textBlock, Ellipse handle)
        {
            LabelPlacement.PlaceAroundEllipse(
                textBlock,
                handle,
                pane.phase,
                pane.isLoaded,
                pane.isBusy,
                pane.zoom,
                ComputeLabelOffset(pane, 3d));
        }

        /// <summary>
        /// If the shape's bounds can't be read, the label is left where it is.
        /// </summary>
        private static void PositionLabelForShape(ViewState pane, TextBlock textBlock, Shape shape)
        {
            if (!LabelPlacement.GetShapeBounds(
                    shape,
                    out double localCenterX,
                    out double localHalfWidth,
                    out double localHalfHeight,
                    out double localCenterXOffset))
            {
                return;
            }

            LabelPlacement.PlaceLabel(
                textBlock,
                localCenterX,
                localHalfWidth,
                localHalfHeight,
                localCenterXOffset,
                pane.phase,
                pane.isLoaded,
                pane.isBusy,
                pane.zoom,
                ComputeLabelOffset(pane, 3d));
        }

        /// <summary>
        /// Same as PositionLabelAtPoint, with the tip offset at (10, 2).
        /// </summary>
        private static void PositionLabelAt(ViewState pane, TextBlock textBlock, Point end)
        {
            PositionLabelAtPoint(pane, textBlock, end, 10d, 2d);
        }

        /// <summary>
        /// Goes through every annotation in every overlay and picks the layout by the annotation's
        /// comment. One kind lays out all its visuals together. Two kinds place their first
        /// TextBlock, unless IsMarked reports it, in which case it is left where it is. Any other
        /// kind is not moved here.
        /// </summary>
        private static void LayoutAnnotations(ViewState pane)
        {
            // The gap depends only on the pane, so it is worked out once for the whole loop.
            double offset = ComputeLabelOffset(pane, 3d);
            foreach (Annotation annotation in pane.overlays.SelectMany(DelegateCache.Instance.EntryItems))
            {
                if (annotation.comment == StringTable.GetString203())
                {
                    LabelPlacement.PlaceLabels(annotation.visuals, pane.phase, pane.isLoaded, pane.isBusy, pane.zoom, offset);
                    continue;
                }

                string kind = annotation.comment;
                if (kind != StringTable.GetString189() && kind != StringTable.GetString204())
                {
                    continue;
                }

                TextBlock? label = annotation.visuals.OfType<TextBlock>().FirstOrDefault();
                if (label == null || LabelPlacement.IsMarked(label))
                {
                    continue;
                }

                if (annotation.comment == StringTable.GetString189())
                {
                    Shape? shape = annotation.visuals.OfType<Shape>().FirstOrDefault(DelegateCache.Instance.IsPolyShape);
                    if (shape != null)
                    {
                        PositionLabelForShape(pane, label, shape);
                    }
                }
                else
                {
                    Line? line = annotation.visuals.OfType<Line>().FirstOrDefault();
                    if (line != null)
                    {
                        // The label is placed from the line's horizontal midpoint at the height of
                        // its first endpoint.
                        PositionLabelAt(pane, label, new Point((line.X1 + line.X2) / 2d, line.Y1));
                    }
                }
            }
        }

        /// <summary>
        /// Records the current line endpoints and label positions. The returned delegate serves as
        /// the undo action for a drag.
        /// </summary>
        private static Action CaptureAnnotationSnapshot(Annotation annotation)
        {
            var snapshot = new AnnotationSnapshot();
            snapshot.LineSegments = annotation.visuals.OfType<Line>().Select(DelegateCache.Instance.LineEndpoints).ToList();
            snapshot.LabelEntries = annotation.visuals.OfType<TextBlock>().Select(DelegateCache.Instance.TextBlockPlacement).ToList();
            return snapshot.ApplyCanvasLayout;
        }

        /// <summary>
        /// A ruler is recognised by its comment and by its first six visuals: main line, start
        /// tick, end tick, horizontal cross line, vertical cross line and label, in that order. On
        /// failure every out value is null and false is returned.
        /// </summary>
        private static bool TryGetRulerParts(
            Annotation annotation,
            out Line mainLine,
            out Line startTick,
            out Line endTick,
            out Line crossHorizontal,
            out Line crossVertical,
            out TextBlock label)
        {
            mainLine = null!;
            startTick = null!;
            endTick = null!;
            crossHorizontal = null!;
            crossVertical = null!;
            label = null!;
            if (annotation.comment != StringTable.GetString205() || annotation.visuals.Count < 6)
            {
                return false;
            }

            if (annotation.visuals[0] is not Line first
                || annotation.visuals[1] is not Line second
                || annotation.visuals[2] is not Line third
                || annotation.visuals[3] is not Line fourth
                || annotation.visuals[4] is not Line fifth
                || annotation.visuals[5] is not TextBlock text)
            {
                return false;
            }

            mainLine = first;
            startTick = second;
            endTick = third;
            crossHorizontal = fourth;
            crossVertical = fifth;
            label = text;
            return true;
        }

        /// <summary>
        /// Returns false for anything that isn't a ruler, so the caller can handle the click
        /// another way. The tolerance is 8 screen pixels in canvas units; at zoom 2 that is 4.
        /// </summary>
        private bool BeginGrab(ViewState pane, Annotation annotation, UIElement element, MouseButtonEventArgs e)
        {
            if (!TryGetRulerParts(annotation, out Line mainLine, out _, out _, out _, out _, out TextBlock label))
            {
                return false;
            }

            Point position = e.GetPosition(pane.canvas);
            double tolerance = 8d / (pane.zoom > 0.000001d ? pane.zoom : 1d);
            var p1 = new Point(mainLine.X1, mainLine.Y1);
            var p2 = new Point(mainLine.X2, mainLine.Y2);
            double toP1 = (position - p1).Length;
            double toP2 = (position - p2).Length;
            // A press near both ends picks P1 if it is at least as close; a press near neither end
            // moves the whole ruler.
            RulerGrabPart = toP1 <= tolerance && toP1 <= toP2
                ? LengthGrab.P1
                : toP2 <= tolerance ? LengthGrab.P2 : LengthGrab.Both;
            GrabbedRuler = annotation;
            GrabPane = pane;
            GrabStartPoint = position;
            GrabRulerStart = p1;
            GrabRulerEnd = p2;
            // Canvas.GetLeft and GetTop return NaN for an unset position, and that would spoil the
            // offsets added during the drag.
            GrabLabelLeft = ZeroIfNaN(Canvas.GetLeft(label));
            GrabLabelTop = ZeroIfNaN(Canvas.GetTop(label));
            grabbedElement = element;
            // The snapshot is taken before any geometry changes, so it holds the state from before
            // the drag.
            GrabUndoSnapshot = CaptureAnnotationSnapshot(annotation);
            element.MouseMove += OnGrabMove;
            element.MouseLeftButtonUp += OnGrabRelease;
            element.LostMouseCapture += OnGrabLostCapture;
            // Capturing the mouse makes moves and the release reach this element even when the
            // pointer leaves it.
            element.CaptureMouse();
            return true;
        }

        private void OnGrabMove(object sender, MouseEventArgs e)
        {
            ViewState pane = GrabPane;
            Annotation annotation = GrabbedRuler;
            if (pane == null || annotation == null || RulerGrabPart == LengthGrab.None)
            {
                return;
            }

            // Each new position is worked out from the grab start, not the last event, so small
            // rounding errors can't build up. The label offset is passed only when the whole ruler
            // moves.
            Vector delta = e.GetPosition(pane.canvas) - GrabStartPoint;
            Point newP1 = RulerGrabPart == LengthGrab.P1 || RulerGrabPart == LengthGrab.Both
                ? GrabRulerStart + delta
                : GrabRulerStart;
            Point newP2 = RulerGrabPart == LengthGrab.P2 || RulerGrabPart == LengthGrab.Both
                ? GrabRulerEnd + delta
                : GrabRulerEnd;

            MoveAnnotation(
                pane,
                annotation,
                newP1,
                newP2,
                RulerGrabPart == LengthGrab.Both ? delta : (Vector?)null);
            e.Handled = true;
        }

        private void OnGrabRelease(object sender, MouseButtonEventArgs e)
        {
            EndGrab();
            e.Handled = true;
        }

        private void OnGrabLostCapture(object sender, MouseEventArgs e)
        {
            EndGrab();
        }

        /// <summary>
        /// The grab fields are copied and cleared before anything else, so a second call finds no
        /// element and returns. GrabRulerStart and GrabRulerEnd are kept for the test for movement
        /// below.
        /// </summary>
        private void EndGrab()
        {
            var state = new DragEndState();
            state.SelectionHost = this;
            UIElement element = grabbedElement;
            ViewState pane = GrabPane;
            state.SelectedEntry = GrabbedRuler;
            state.OnApply = GrabUndoSnapshot;
            GrabUndoSnapshot = null;
            grabbedElement = null;
            RulerGrabPart = LengthGrab.None;
            GrabbedRuler = null;
            GrabPane = null;
            if (element == null)
            {
                return;
            }

            // The handlers are removed before the capture is released. Releasing raises
            // LostMouseCapture, and this way it can't call EndGrab again.
            element.MouseMove -= OnGrabMove;
            element.MouseLeftButtonUp -= OnGrabRelease;
            element.LostMouseCapture -= OnGrabLostCapture;
            if (element.IsMouseCaptured)
            {
                element.ReleaseMouseCapture();
            }
            if (pane != null)
            {
                ApplyOverlayLayout(pane);
            }
            // An undo entry is pushed only when a snapshot exists and an endpoint moved more than
            // 0.01 from where it started. A click without movement adds no entry.
            if (state.SelectedEntry != null
                && state.OnApply != null
                && TryGetRulerParts(state.SelectedEntry, out Line mainLine, out _, out _, out _, out _, out _)
                && ((new Point(mainLine.X1, mainLine.Y1) - GrabRulerStart).Length > 0.01
                    || (new Point(mainLine.X2, mainLine.Y2) - GrabRulerEnd).Length > 0.01))
            {
                AddRemovedUid(state.SelectedEntry.label);
                PushUndoAction(state.ClearAndReapply, Localizer.Choose(StringTable.GetString206(), StringTable.GetString207()));
            }
        }

        /// <summary>
        /// Rebuilds the whole ruler from two endpoints. The ticks keep their current length but
        /// turn to stay perpendicular, the cross keeps its size and moves to the midpoint, the
        /// measurement is recomputed, and the label is moved.
        /// </summary>
        private void MoveAnnotation(
            ViewState pane,
            Annotation annotation,
            Point start,
            Point end,
            Vector? labelOffset)
        {
            if (!TryGetRulerParts(
                    annotation,
                    out Line mainLine,
                    out Line startTick,
                    out Line endTick,
                    out Line crossHorizontal,
                    out Line crossVertical,
                    out TextBlock label))
            {
                return;
            }

            double halfTick = new Vector(startTick.X2 - startTick.X1, startTick.Y2 - startTick.Y1).Length / 2d;
            double x = end.X - start.X;
            double y = end.Y - start.Y;
            double length = Math.Sqrt(x * x + y * y);
            double unitX = length > 0.000001d ? x / length : 1d;
            // The normal (-uy, ux) is perpendicular to the line. A horizontal line, unit (1, 0),
            // gets the normal (0, 1), so its ticks stand vertical; a line of zero length gets the
            // same normal.
            double normalX = -(length > 0.000001d ? y / length : 0d);
            double normalY = unitX;

            mainLine.X1 = start.X;
            mainLine.Y1 = start.Y;
            mainLine.X2 = end.X;
            mainLine.Y2 = end.Y;
            startTick.X1 = start.X - normalX * halfTick;
            startTick.Y1 = start.Y - normalY * halfTick;
            startTick.X2 = start.X + normalX * halfTick;
            startTick.Y2 = start.Y + normalY * halfTick;
            endTick.X1 = end.X - normalX * halfTick;
            endTick.Y1 = end.Y - normalY * halfTick;
            endTick.X2 = end.X + normalX * halfTick;
            endTick.Y2 = end.Y + normalY * halfTick;

            double midX = (start.X + end.X) / 2d;
            double midY = (start.Y + end.Y) / 2d;
            // The cross's half sizes come from its current extents, so they stay the same across
            // moves.
            double halfWidth = (crossHorizontal.X2 - crossHorizontal.X1) / 2d;
            double halfHeight = (crossVertical.Y2 - crossVertical.Y1) / 2d;
            crossHorizontal.X1 = midX - halfWidth;
            crossHorizontal.Y1 = midY;
            crossHorizontal.X2 = midX + halfWidth;
            crossHorizontal.Y2 = midY;
            crossVertical.X1 = midX;
            crossVertical.Y1 = midY - halfHeight;
            crossVertical.X2 = midX;
            crossVertical.Y2 = midY + halfHeight;

            // The distance and status text change only when both endpoints map into the image;
            // otherwise the label keeps its old text.
            if (TryViewportToImage(pane, start.X, start.Y, out double imageX1, out double imageY1)
                && TryViewportToImage(pane, end.X, end.Y, out double imageX2, out double imageY2))
            {
                double distance = PixelSpacingReader.Distance(imageX1, imageY1, imageX2, imageY2, pane.scaleX, pane.scaleY);
                label.Text = FormatMeasurement(distance, pane.hasFocus);
                statusText.Text = StringTable.GetString208() + label.Text;
            }

            // A label for which IsMarked is true moves by the drag offset only when the whole
            // ruler is dragged, and stays put when a single end moves. Other labels are placed
            // again past the end point.
            if (LabelPlacement.IsMarked(label))
            {
                if (labelOffset is Vector offset)
                {
                    Canvas.SetLeft(label, GrabLabelLeft + offset.X);
                    Canvas.SetTop(label, GrabLabelTop + offset.Y);
                }
            }
            else
            {
                PositionLabelOnLine(pane, label, start, end, 0d);
            }
        }

        /// <summary>
        /// Removes the element from the panel that holds it, or from the pane's canvas when it has
        /// no panel parent. Any exception from the removal is caught and ignored.
        /// </summary>
        private static void RemoveElement(UIElement element, ViewState pane)
        {
            try
            {
                if (VisualTreeHelper.GetParent(element) is Panel panel)
                {
                    panel.Children.Remove(element);
                }
                else
                {
                    pane.canvas.Children.Remove(element);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Resets NaClickStep to 0. If overlay elements exist, it tries to remove each one from
        /// every non-null pane and then empties the list.
        /// </summary>
        private void ResetNaToolState()
        {
            NaClickStep = 0;
            if (overlayElements.Count == 0)
            {
                return;
            }

            foreach (var pane in viewers)
            {
                if (pane == null)
                {
                    continue;
                }
                foreach (UIElement element in overlayElements)
                {
                    RemoveElement(element, pane);
                }
            }
            overlayElements.Clear();
        }
    }
}

/*
 * Runs a four-click angle tool on an image view, merges remotely fetched report data into loaded
 * studies, and drives a per-patient study browser. For the angle tool, NaClickStep moves from 0 to
 * 3; the first two clicks fix a baseline from firstAnchor to secondAnchor, and the last two each
 * add an angle annotation with its vertex at one of those ends. Each click's image point is
 * computed when the click lands and kept beside its canvas point. Remote reports are polled per
 * study key, throttled by lastAttemptTimes, and applied by clearing every annotation and key-image
 * trace of the study before ResolveKeyImages and a redisplay. The patient button and popup read
 * the cached patientStudyRecords and the skippedPaths and failedPaths sets to show one row per
 * study record or a status message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow
    {
        /// <summary>
        /// Advances the angle tool by one step for each left click inside the image. A right click
        /// cancels at any step, and other buttons are ignored. Clicks 3 and 4 read the anchors and
        /// data points stored by clicks 1 and 2, so the steps must run in order.
        /// </summary>
        private void HandleNaToolClick(ViewState view, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right)
            {
                ResetNaToolState();
                statusText.Text = Localizer.Choose(StringTable.GetString209(), StringTable.GetString210());
                return;
            }
            if (e.ChangedButton != MouseButton.Left)
                return;

            Point screenPoint = e.GetPosition(view.canvas);
            // Clicks outside the image are rejected before any state changes, so NaClickStep does
            // not advance on a miss.
            if (!TryViewportToImage(view, screenPoint.X, screenPoint.Y, out double dataX, out double dataY))
            {
                statusText.Text = Localizer.Choose(StringTable.GetString211(), StringTable.GetString212());
                return;
            }

            Point dataPoint = new(dataX, dataY);

            // First click: stores the first end of the baseline in both canvas and image
            // coordinates and marks it with a temporary crosshair.
            if (NaClickStep == 0)
            {
                firstAnchor = screenPoint;
                firstDataPoint = dataPoint;
                // DrawCrosshair appends to crosshairElements, so only the items past oldCount are
                // new. These are moved into overlayElements and trimmed from crosshairElements.
                // Example: 4 existing items plus 2 new ones means Skip(4) moves 2 and
                // RemoveRange(4, 2) leaves 4.
                int oldCount = crosshairElements.Count;
                DrawCrosshair(view, screenPoint);
                overlayElements.AddRange(Enumerable.Skip(crosshairElements, oldCount));
                crosshairElements.RemoveRange(oldCount, crosshairElements.Count - oldCount);
                NaClickStep = 1;
                statusText.Text = Localizer.Choose(StringTable.GetString213(), StringTable.GetString214());
            }
            else if (NaClickStep == 1)
            {
                // Second click: both anchors must be set before AddDistanceLines reads them.
                secondAnchor = screenPoint;
                secondDataPoint = dataPoint;
                // The temporary first-click marker is removed so only the permanent baseline
                // annotation remains.
                foreach (UIElement visual in overlayElements)
                    RemoveElement(visual, view);

                overlayElements.Clear();
                AddDistanceLines(view);
                NaClickStep = 2;
                // The status previews the side label that the next click's angle will carry,
                // measured from the first anchor.
                statusText.Text = Localizer.Choose(
                    StringTable.GetString215() + GetMeasureText(view, true) + StringTable.GetString216(),
                    StringTable.GetString217() + GetMeasureText(view, true) + StringTable.GetString153());
            }
            else if (NaClickStep == 2)
            {
                // Third click: the angle's vertex is firstAnchor, and its arms are the baseline
                // and the line to this click.
                FinalizeAngleMeasurement(view, true, screenPoint, dataPoint);
                NaClickStep = 3;
                statusText.Text = Localizer.Choose(
                    StringTable.GetString218() + GetMeasureText(view, false) + StringTable.GetString216(),
                    StringTable.GetString219() + GetMeasureText(view, false) + StringTable.GetString153());
            }
            else if (NaClickStep == 3)
            {
                // Fourth click: same measurement with the vertex at secondAnchor.
                // FinalizeAngleMeasurement leaves its label in statusText, and that text is read
                // next.
                FinalizeAngleMeasurement(view, false, screenPoint, dataPoint);
                // The status is captured before ResetNaToolState because clearing may reset the
                // status text; the last angle label is then carried into the tool-selection
                // status.
                string status = statusText.Text;
                ResetNaToolState();
                SelectToolWithStatus(string.IsNullOrWhiteSpace(status)
                    ? Localizer.Choose(StringTable.GetString220(), StringTable.GetString221())
                    : status);
            }
        }

        /// <summary>
        /// Draws the baseline between the two anchors as one undoable annotation: a hit-testable
        /// line plus two non-hit-testable dots. PushUndoMeasurement runs before anything is
        /// attached.
        /// </summary>
        private void AddDistanceLines(ViewState view)
        {
            PushUndoMeasurement(view);
            SolidColorBrush brush = CreateColorBrush();
            // Thickness is floored at 0.5 and then divided by GetCurrentScale, so a scale of 2
            // with lineThickness 3 gives a canvas stroke of 1.5.
            double thickness = Math.Max(0.5, lineThickness);

            Line line = new()
            {
                X1 = firstAnchor.X,
                Y1 = firstAnchor.Y,
                X2 = secondAnchor.X,
                Y2 = secondAnchor.Y,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };

            Ellipse dot1 = new()
            {
                Width = 6,
                Height = 6,
                Fill = brush,
                Stroke = brush,
                IsHitTestVisible = false
            };
            // Each dot is 6 units wide, so offsetting by 3 centres it on the anchor.
            Canvas.SetLeft(dot1, firstAnchor.X - 3);
            Canvas.SetTop(dot1, firstAnchor.Y - 3);

            Ellipse dot2 = new()
            {
                Width = 6,
                Height = 6,
                Fill = brush,
                Stroke = brush,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot2, secondAnchor.X - 3);
            Canvas.SetTop(dot2, secondAnchor.Y - 3);

            Annotation annotation = new()
            {
                comment = StringTable.GetString222(),
                color = accentColor,
                opacity = thickness
            };
            // The line and both dots sit in one Annotation, so AttachItem adds them together as a
            // single item.
            annotation.visuals.Add(line);
            annotation.visuals.Add(dot1);
            annotation.visuals.Add(dot2);

            AttachItem(view, annotation);
            statusText.Text = Localizer.Choose(StringTable.GetString223(), StringTable.GetString224());
        }

        /// <summary>
        /// Returns the side label for the angle at one anchor. When FormatGeometry yields a row or
        /// column label equal to one of the two table strings, that label is used as-is or via
        /// ParseLabelLetter, depending on where the anchor lies relative to the other end.
        /// Otherwise it falls back to the X comparison.
        /// </summary>
        private string GetMeasureText(ViewState view, bool fromFirst)
        {
            Point current = fromFirst ? firstAnchor : secondAnchor;
            Point other = fromFirst ? secondAnchor : firstAnchor;

            var labels = FormatGeometry(view.Geometry, false, false, 0);
            if (labels.HasValue)
            {
                (string rowLabel, string columnLabel) = labels.Value;
                // The row label is tested first, so a matching column label is only used when the
                // row label does not match.
                if (rowLabel == StringTable.GetString225() || rowLabel == StringTable.GetString226())
                    return current.X > other.X ? rowLabel : ImageGeometry.ParseLabelLetter(rowLabel);

                if (columnLabel == StringTable.GetString225() || columnLabel == StringTable.GetString226())
                    return current.Y > other.Y ? columnLabel : ImageGeometry.ParseLabelLetter(columnLabel);
            }

            // Fallback example: current.X = 100 and other.X = 300 gives GetString225(). Equal X
            // also gives GetString225().
            return current.X <= other.X ? StringTable.GetString225() : StringTable.GetString226();
        }

        /// <summary>
        /// Adds one angle annotation at the chosen anchor: an arm line to the click, a dot, an arc
        /// and a text label. The numeric angle comes from image-space points and pixel spacing, not
        /// canvas positions, so it does not depend on zoom or pan.
        /// </summary>
        private void FinalizeAngleMeasurement(
            ViewState view,
            bool fromFirst,
            Point screenPoint,
            Point dataPoint)
        {
            Point anchor = fromFirst ? firstAnchor : secondAnchor;
            Point anchorData = fromFirst ? firstDataPoint : secondDataPoint;
            Point otherData = fromFirst ? secondDataPoint : firstDataPoint;
            (double spacingX, double spacingY) = GetPixelSpacing(view, true);
            // ComputeAngle receives the opposite baseline end, the anchor and the clicked point,
            // all in image coordinates, plus the X and Y spacing.
            double angle = ComputeAngle(otherData, anchorData, dataPoint, spacingX, spacingY);

            PushUndoMeasurement(view);
            SolidColorBrush brush = CreateColorBrush();
            double thickness = Math.Max(0.5, lineThickness);

            Line line = new()
            {
                X1 = anchor.X,
                Y1 = anchor.Y,
                X2 = screenPoint.X,
                Y2 = screenPoint.Y,
                Stroke = brush,
                StrokeThickness = thickness / GetCurrentScale(),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };

            Ellipse dot = new()
            {
                Width = 6,
                Height = 6,
                Fill = brush,
                Stroke = brush,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(dot, screenPoint.X - 3);
            Canvas.SetTop(dot, screenPoint.Y - 3);

            // The opposite end is mapped from its image point into current canvas coordinates for
            // drawing the arc. If that mapping fails, the canvas point stored at click time is
            // used.
            if (!TryImageToCanvas(view, otherData.X, otherData.Y, out double otherX, out double otherY))
            {
                otherX = fromFirst ? secondAnchor.X : firstAnchor.X;
                otherY = fromFirst ? secondAnchor.Y : firstAnchor.Y;
            }

            Vector firstDirection = Normalize(new Point(otherX - anchor.X, otherY - anchor.Y));
            Vector secondDirection = Normalize(new Point(screenPoint.X - anchor.X, screenPoint.Y - anchor.Y));
            // The arc radius grows with line thickness: thickness 2 gives 16 + 4 = 20.
            Polyline arc = CreateArc(anchor, firstDirection, secondDirection, 16 + thickness * 2);
            arc.Stroke = brush;
            arc.StrokeThickness = thickness / GetCurrentScale();

            // The raw sweep is wrapped into [-π, π], so the label sits inside the smaller angle.
            // Example: start 170° and end −170° give a raw sweep of −340°, which wraps to 20°. The
            // middle is then 180°.
            double startAngle = Math.Atan2(firstDirection.Y, firstDirection.X);
            double sweepAngle = Math.Atan2(secondDirection.Y, secondDirection.X) - startAngle;
            while (sweepAngle > Math.PI)
                sweepAngle -= Math.PI * 2;
            while (sweepAngle < -Math.PI)
                sweepAngle += Math.PI * 2;

            double middleAngle = startAngle + sweepAngle / 2;
            // The label is placed 16 units beyond the arc radius along the bisector; with
            // thickness 2 that is 36 units from the anchor.
            double textDistance = 16 + thickness * 2 + 16;
            Point textPoint = new(
                anchor.X + textDistance * Math.Cos(middleAngle),
                anchor.Y + textDistance * Math.Sin(middleAngle));

            string side = GetMeasureText(view, fromFirst);
            string label = StringTable.GetString227() + side + StringTable.GetString228() +
                           angle.ToString(StringTable.GetString173()) + StringTable.GetString229();

            TextBlock angleLabel = new()
            {
                Text = label,
                Foreground = brush,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                Padding = new Thickness(4, 2, 4, 2),
                IsHitTestVisible = true,
                Cursor = Cursors.Hand
            };
            // The label's top-left corner is shifted 10 units up and left of the bisector point.
            Canvas.SetLeft(angleLabel, textPoint.X - 10);
            Canvas.SetTop(angleLabel, textPoint.Y - 10);

            Annotation annotation = new()
            {
                comment = StringTable.GetString230(),
                color = accentColor,
                opacity = thickness
            };
            annotation.visuals.Add(line);
            annotation.visuals.Add(dot);
            annotation.visuals.Add(arc);
            annotation.visuals.Add(angleLabel);

            AttachItem(view, annotation);
            // The label stays in statusText, where the fourth click picks it up for the
            // tool-selection status.
            statusText.Text = label;
        }

        /// <summary>
        /// Starts a background report fetch for each loaded study not yet marked loaded. Nothing
        /// runs while key images are resolving, when no studies are loaded, when LicenseManager is
        /// active, or when settings fail to load or remote access is not configured.
        /// </summary>
        private void CheckRemoteReports()
        {
            if (IsResolvingKeyImages || loadedStudies == null || LicenseManager.IsActive)
                return;

            ClientSettings settings;
            try
            {
                settings = ClientSettings.Load();
            }
            catch
            {
                return;
            }

            if (!ReportDicom.IsRemoteConfigured(settings))
                return;

            // Iterates a copy of loadedStudies, so changes to the list do not break the
            // enumeration.
            foreach (StudyViewModel study in loadedStudies.ToList())
            {
                if (string.IsNullOrWhiteSpace(study.StudyInstanceUid))
                    continue;

                string key = StudyKey(study);
                if (loadedStudyUids.Contains(key))
                    continue;

                // A key attempted less than activityTimeout ago is skipped. Because the time is
                // recorded before the unawaited fetch starts, a failed fetch is retried only after
                // the timeout passes.
                if (lastAttemptTimes.TryGetValue(key, out DateTime lastAttempt) &&
                    DateTime.Now - lastAttempt < activityTimeout)
                    continue;

                lastAttemptTimes[key] = DateTime.Now;
                _ = LoadPacsWorkAsync(study, key, settings);
            }
        }

        /// <summary>
        /// Replaces a study's report with remote data. It writes the report through the store,
        /// wipes annotations, overlays and key-image state for the study's series, re-resolves key
        /// images, and redisplays affected viewers. The wipe must finish before ResolveKeyImages so
        /// stale entries are not merged back.
        /// </summary>
        private void ApplyRemoteReport(
            StudyViewModel study,
            string key,
            List<Shot> shots,
            List<KeyImage> keyImages,
            string workSop)
        {
            StudyApplyContext context = new();
            context.SourceStudy = study;
            context.ShotList = shots;
            context.KeyImageList = keyImages;
            context.WorkSopOverride = workSop;

            // UpdateReport applies context.PopulateStudyRecord to the stored report for this key;
            // the returned report is then cached.
            Report report = ReportStore.UpdateReport(key, context.PopulateStudyRecord);
            CacheStudy(key, report);
            // KnownHashes holds the study's series UIDs with empty ones dropped; the pruning steps
            // below match against this set.
            context.KnownHashes = new HashSet<string>(
                context.SourceStudy.Series
                    .Select(DelegateCache.Instance.SeriesUidOf)
                    .Where(DelegateCache.Instance.HasText));

            foreach (ViewState view in viewers)
            {
                if (IsSeriesInStudy(view.series, context.SourceStudy))
                    ResetAnnotations(view, false);
            }

            foreach (SeriesEntry entry in annotations)
            {
                if (IsSeriesInStudy(entry.series, context.SourceStudy))
                    entry.overlays.Clear();
            }

            // The completed, hidden and excluded sets are each pruned of entries tied to this
            // study's series, so state from the old report does not survive.
            completedKeys.RemoveWhere(context.IsKnownHashedPath);
            hiddenStudyUids.RemoveWhere(context.KnownHashes.Contains);
            excludedKeys.RemoveWhere(context.IsKnownHashValue);
            RemoveUids(context.KnownHashes);
            // Clearing the key images and resetting KeyImagesLoaded makes ResolveKeyImages load
            // them again for this study.
            context.SourceStudy.KeyImages.Clear();
            context.SourceStudy.KeyImagesLoaded = false;
            hiddenKeyImages.Remove(key);

            // IsResolvingKeyImages is set during ResolveKeyImages so CheckRemoteReports returns early
            // instead of re-entering mid-merge. The finally block guarantees it is cleared if
            // resolution throws.
            IsResolvingKeyImages = true;
            try
            {
                ResolveKeyImages();
            }
            finally
            {
                IsResolvingKeyImages = false;
            }

            // Only viewers showing a series of this study are redisplayed; the false argument is
            // passed unchanged to ShowSeriesAsync.
            foreach (ViewState view in viewers)
            {
                if (view.series != null && IsSeriesInStudy(view.series, context.SourceStudy))
                    ShowSeriesAsync(view, false);
            }
        }

        /// <summary>
        /// Returns true when any excludedStudyUids entry matches one of this study's series keys.
        /// Otherwise it returns true only if some key image is unsaved. A study with no series
        /// builds an empty set and so depends only on its key images.
        /// </summary>
        private bool HasPendingChanges(StudyViewModel study)
        {
            HashLookupMatcher matcher = new();
            matcher.KnownHashSet = new HashSet<string>(study.Series.Select(DelegateCache.Instance.SeriesUidForKey));
            if (!excludedStudyUids.Any(matcher.IsHashKnown))
                return study.KeyImages.Any(DelegateCache.Instance.IsUnsaved);

            return true;
        }

        private bool IsDisplayedStudy(StudyViewModel study)
        {
            return loadedStudies != null && loadedStudies.Contains(study);
        }

        /// <summary>
        /// Stores the work SOP in the report and adds the key to loadedStudyUids, which makes
        /// CheckRemoteReports skip this study from then on.
        /// </summary>
        private void StoreWorkSop(string key, string workSop)
        {
            PacsWorkSopSetter setter = new();
            setter.WorkSop = workSop;
            Report report = ReportStore.UpdateReport(key, setter.ApplyWorkSopHash);
            CacheStudy(key, report);
            loadedStudyUids.Add(key);
        }

        /// <summary>
        /// Marks the patient of the series in the given viewer as expanded and starts loading their
        /// studies. Out-of-range indexes, empty viewers and blank patient IDs do nothing.
        /// </summary>
        private void ExpandPatientStudies(int viewIndex)
        {
            if (viewIndex < 0 || viewIndex >= viewers.Count)
                return;

            DicomSeries series = viewers[viewIndex].series;
            if (series == null)
                return;

            string? patientId = FindStudyForSeries(series)?.PatientId?.Trim();
            if (string.IsNullOrEmpty(patientId))
                return;

            expandedPatientIds.Add(patientId);
            UpdatePatientButton();
            // The second argument is true only when no records are cached yet for this patient.
            _ = LoadPatientStudiesAsync(patientId, !patientStudyRecords.ContainsKey(patientId));
        }

        /// <summary>
        /// True when the first instance's file lies under a fixed folder inside
        /// TempFolders.TempRoot, compared without regard to case. A null series or one with no
        /// instances is false, and a null path is replaced by a table string before the prefix
        /// test.
        /// </summary>
        private static bool IsTemporarySeries(DicomSeries series)
        {
            if (series == null || series.Instances.Count == 0)
                return false;

            string filePath = series.Instances[0].FilePath ?? StringTable.GetString15();
            string tempFolder = System.IO.Path.Combine(TempFolders.TempRoot, StringTable.GetString231());
            return filePath.StartsWith(tempFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed patient ID of the current cell's study. It returns null when there
        /// are no viewers, no series, no matching study, or a blank ID.
        /// </summary>
        private string? GetCurrentPatientId()
        {
            if (viewers.Count == 0)
                return null;

            DicomSeries series = GetCurrentCell().series;
            if (series == null)
                return null;

            string? patientId = FindStudyForSeries(series)?.PatientId?.Trim();
            return string.IsNullOrEmpty(patientId) ? null : patientId;
        }

        /// <summary>
        /// Syncs the patient button with the current cell. A temporary series auto-expands its
        /// patient the first time it is seen. The button is hidden, and the popup closed, unless
        /// the patient is expanded.
        /// </summary>
        private void UpdatePatientButton()
        {
            if (patientButton == null)
                return;

            string? patientId = GetCurrentPatientId();
            if (patientId != null && !expandedPatientIds.Contains(patientId) && IsTemporarySeries(GetCurrentCell().series))
            {
                expandedPatientIds.Add(patientId);
                _ = LoadPatientStudiesAsync(patientId, !patientStudyRecords.ContainsKey(patientId));
            }

            if (patientId == null || !expandedPatientIds.Contains(patientId))
            {
                patientButton.Visibility = Visibility.Collapsed;
                studyPopup.IsOpen = false;
                return;
            }

            patientButton.Visibility = Visibility.Visible;
            if (patientStudyRecords.TryGetValue(patientId, out List<StudyRecord>? records))
            {
                // With cached records the status shows their count; without records, skippedPaths
                // is checked before failedPaths.
                patientStatusText.Text = StringTable.GetString232() + records.Count + StringTable.GetString153();
            }
            else
            {
                patientStatusText.Text = skippedPaths.Contains(patientId)
                    ? StringTable.GetString234()
                    : failedPaths.Contains(patientId)
                        ? StringTable.GetString233()
                        : StringTable.GetString15();
            }

            // An open popup is rebuilt so its list follows the current cell.
            if (studyPopup.IsOpen)
                BuildPatientStudyList(patientId);
        }

        /// <summary>
        /// Toggles the study popup for the current patient. A click on an open popup only closes
        /// it. Otherwise the list is built from cached records, shown, and a refresh is requested.
        /// </summary>
        private void OnPatientButtonClick(object sender, RoutedEventArgs e)
        {
            string? patientId = GetCurrentPatientId();
            if (patientId == null)
                return;

            // IsPopupClosedHooked guards a one-time subscription to the popup Closed event, so repeated
            // clicks do not add duplicate handlers.
            if (!IsPopupClosedHooked)
            {
                IsPopupClosedHooked = true;
                studyPopup.Closed += RecordPopupToggle;
            }

            if (studyPopup.IsOpen)
            {
                studyPopup.IsOpen = false;
                return;
            }

            // A click arriving less than 300 ms after lastPopupToggle is ignored instead of
            // reopening the popup; for example, a click 120 ms after the toggle does nothing.
            if ((DateTime.UtcNow - lastPopupToggle).TotalMilliseconds < 300)
                return;

            studyPopup.Placement = PlacementMode.Custom;
            studyPopup.CustomPopupPlacementCallback = DelegateCache.Instance.PopupPlacements;
            BuildPatientStudyList(patientId);
            studyPopup.IsOpen = true;
            _ = LoadPatientStudiesAsync(patientId, true);
        }

        /// <summary>
        /// Rebuilds the popup: a header line, a column header row, and then either one message or
        /// one clickable row per cached record. The current study outranks merely open studies for
        /// the row marker and tooltip, and UIDs are compared without regard to case.
        /// </summary>
        private void BuildPatientStudyList(string patientId)
        {
            PatientPopupContext context = new();
            context.PatientId = patientId;
            context.Owner = this;
            studyListPanel.Children.Clear();

            string? currentStudyUid = null;
            if (viewers.Count > 0)
            {
                DicomSeries series = GetCurrentCell().series;
                if (series != null)
                    currentStudyUid = FindStudyForSeries(series)?.StudyInstanceUid;
            }

            HashSet<string> openStudyUids = new(
                loadedStudies.Select(DelegateCache.Instance.StudyUidOfStudy),
                StringComparer.OrdinalIgnoreCase);
            // The patient name comes from the first loaded study accepted by
            // context.MatchesPatientStudy, or a table string when none matches.
            string patientName = loadedStudies.FirstOrDefault(context.MatchesPatientStudy)?.PatientName ?? StringTable.GetString15();
            studyHeaderText.Text = (context.PatientId + StringTable.GetString235() + patientName).Trim() +
                                   Localizer.Choose(StringTable.GetString236(), StringTable.GetString237());
            studyListPanel.Children.Add(CreateStudyRow(
                StringTable.GetString238(),
                StringTable.GetString239(),
                StringTable.GetString240(),
                StringTable.GetString241(),
                StringTable.GetString242(),
                true,
                false));

            // No cached records: a single message is shown, checking skipped before failed before
            // the default, and no header rows follow.
            if (!patientStudyRecords.TryGetValue(context.PatientId, out List<StudyRecord>? records))
            {
                studyListPanel.Children.Add(new TextBlock
                {
                    Text = skippedPaths.Contains(context.PatientId)
                        ? Localizer.Choose(StringTable.GetString247(), StringTable.GetString248())
                        : failedPaths.Contains(context.PatientId)
                            ? Localizer.Choose(StringTable.GetString245(), StringTable.GetString246())
                            : Localizer.Choose(StringTable.GetString243(), StringTable.GetString244()),
                    Foreground = (Brush)FindResource(StringTable.GetString107()),
                    Margin = new Thickness(8, 6, 8, 6)
                });
                return;
            }

            foreach (StudyRecord record in records)
            {
                SelectionHandlers handlers = new();
                handlers.Context = context;
                // A null currentStudyUid matches no record, so with no series in the current cell
                // no row is marked current.
                bool isCurrent = string.Equals(record.StudyInstanceUid, currentStudyUid, StringComparison.OrdinalIgnoreCase);
                bool isOpen = openStudyUids.Contains(record.StudyInstanceUid);
                string marker = isCurrent
                    ? StringTable.GetString251()
                    : isOpen
                        ? Localizer.Choose(StringTable.GetString249(), StringTable.GetString250())
                        : StringTable.GetString15();
                // The series and instance counts are joined with a table string, and Trim('/')
                // strips slash characters from both ends of the result.
                string counts = (record.NumberOfStudyRelatedSeries + StringTable.GetString252() + record.NumberOfStudyRelatedInstances).Trim('/');
                Border row = CreateStudyRow(
                    marker,
                    record.Modalities.Replace('\\', ','),
                    record.StudyDate,
                    record.StudyDescription,
                    counts,
                    false,
                    isCurrent);
                row.ToolTip = isCurrent
                    ? Localizer.Choose(StringTable.GetString257(), StringTable.GetString258())
                    : isOpen
                        ? Localizer.Choose(StringTable.GetString255(), StringTable.GetString256())
                        : Localizer.Choose(StringTable.GetString253(), StringTable.GetString254());
                handlers.Record = record;
                // Each row gets its own SelectionHandlers holding its record and the shared
                // context, so a click selects that row's study.
                row.MouseLeftButtonUp += handlers.HandleMouseSelect;
                studyListPanel.Children.Add(row);
            }

            // After a failure, a note follows the rows and the empty-list message is skipped even
            // if there are no records.
            if (failedPaths.Contains(context.PatientId))
            {
                studyListPanel.Children.Add(new TextBlock
                {
                    Text = Localizer.Choose(StringTable.GetString259(), StringTable.GetString260()),
                    Foreground = (Brush)FindResource(StringTable.GetString107()),
                    FontSize = 11,
                    Margin = new Thickness(8, 6, 8, 2)
                });
                return;
            }

            if (records.Count == 0)
            {
                studyListPanel.Children.Add(new TextBlock
                {
                    Text = Localizer.Choose(StringTable.GetString261(), StringTable.GetString262()),
                    Foreground = (Brush)FindResource(StringTable.GetString107()),
                    Margin = new Thickness(8, 6, 8, 6)
                });
            }
        }

        /// <summary>
        /// Builds one popup row as a bordered five-column grid whose fixed widths follow the order
        /// of the cells array. Header rows get a bottom rule and no hover behaviour. Other rows get
        /// a hand cursor and hover highlighting.
        /// </summary>
        private Border CreateStudyRow(
            string marker,
            string modality,
            string studyDate,
            string description,
            string counts,
            bool isHeader,
            bool isCurrent = false)
        {
            HighlightHandlers handlers = new();
            Grid grid = new();
            foreach (double width in new double[] { 44, 76, 100, 220, 78 })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(width) });

            // Foreground comes from window resources: one brush for the header, one for the
            // current row and one for all other rows. FindResource throws if a key is missing.
            Brush foreground = isHeader
                ? (Brush)FindResource(StringTable.GetString107())
                : isCurrent
                    ? (Brush)FindResource(StringTable.GetString263())
                    : (Brush)FindResource(StringTable.GetString104());
            string[] cells = { marker, modality, studyDate, description, counts };
            for (int column = 0; column < cells.Length; column++)
            {
                TextBlock cell = new()
                {
                    Text = cells[column],
                    Foreground = foreground,
                    FontSize = isHeader ? 11 : 12,
                    FontWeight = isHeader || isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    Margin = new Thickness(6, 0, 6, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                Grid.SetColumn(cell, column);
                grid.Children.Add(cell);
            }

            handlers.HighlightBorder = new Border
            {
                Child = grid,
                Padding = new Thickness(2, 5, 2, 5),
                CornerRadius = new CornerRadius(3),
                Background = isCurrent
                    ? new SolidColorBrush(Color.FromArgb(51, 245, 215, 110))
                    : Brushes.Transparent,
                BorderBrush = isHeader ? (Brush)FindResource(StringTable.GetString110()) : Brushes.Transparent,
                BorderThickness = isHeader ? new Thickness(0, 0, 0, 1) : new Thickness(0)
            };

            if (!isHeader)
            {
                RowHoverContext hover = new();
                hover.HighlightOwner = handlers;
                hover.HighlightOwner.HighlightBorder.Cursor = Cursors.Hand;
                // RestoreBrush saves the row's starting background, so leaving the row restores
                // either the current-row tint or transparency.
                hover.RestoreBrush = hover.HighlightOwner.HighlightBorder.Background;
                hover.HighlightOwner.HighlightBorder.MouseEnter += hover.HighlightOwner.HighlightOnEnter;
                hover.HighlightOwner.HighlightBorder.MouseLeave += hover.RestoreHighlight;
            }

            return handlers.HighlightBorder;
        }

        private void ResetRatioClickStep()
        {
            RatioClickStep = 0;
        }

        /// <summary>
        /// Removes the preview line and label from the canvas, ignoring any exception from removal,
        /// and nulls both fields so a second call skips them. It also clears the drag start and
        /// resets the ratio click step.
        /// </summary>
        private void RemoveMeasureLine(ViewState view)
        {
            if (measureLine != null)
            {
                try
                {
                    view.canvas.Children.Remove(measureLine);
                }
                catch
                {
                }
                measureLine = null;
            }

            if (previewLabel != null)
            {
                try
                {
                    view.canvas.Children.Remove(previewLabel);
                }
                catch
                {
                }
                previewLabel = null;
            }

            view.dragStart = null;
            ResetRatioClickStep();
        }
    }
}

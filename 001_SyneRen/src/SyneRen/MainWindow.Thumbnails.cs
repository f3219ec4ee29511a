/*
 * Keeps the strip of series thumbnails and the display transforms of each viewport in the main
 * window. Each entry in annotations holds a saved copy of one viewport's state and a reference to
 * its Border tile. AddOrUpdateThumbnail creates an entry or refreshes an existing one.
 * SaveSelectedState writes the current cell back into the selected entry. selectedEntryIndex
 * together with RefreshBorderHighlights marks the active tile. Tile labels come from resolving
 * each series to its study through a chain of lookups. ApplyTransforms gives the image and its
 * overlay canvas the same flip, rotation, zoom and pan, then re-lays labels and stroke widths.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Linq;
using Dialogs;
using Imaging;
using Resources;


namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Writes the live state of the current cell into the selected entry, so it must run before
        /// selectedEntryIndex moves to another entry. It does nothing when no entry is selected
        /// (-1) or the index is past the end of annotations.
        /// </summary>
        private void SaveSelectedState()
        {
            if (selectedEntryIndex < 0 || selectedEntryIndex >= annotations.Count) return;
            var s = GetCurrentCell();
            var loaded = annotations[selectedEntryIndex];

            // The fields are copied by position, and several names differ between the two types
            // (index from imageIndex, isFlipped from isDragging, frame from phase).
            // AddOrUpdateThumbnail uses the same pairing in the opposite direction, so change both
            // together.
            loaded.series = s.series;
            loaded.index = s.imageIndex;
            loaded.count = s.trackIndex;
            loaded.rows = s.frameCount;
            loaded.scale = s.zoom;
            loaded.offsetX = s.panX;
            loaded.offsetY = s.panY;
            loaded.windowWidth = s.windowWidth;
            loaded.windowLevel = s.windowLevel;
            loaded.isFlipped = s.isDragging;
            loaded.frame = s.phase;
            loaded.isLoading = s.isLoaded;
            loaded.isDirty = s.isBusy;
            loaded.isInverted = s.isReady;

            // The overlays are handed over rather than shared. The entry's dictionary is refilled
            // from the cell and the cell's dictionary is then emptied, so only the entry holds
            // them afterwards.
            ClearOverlays(s, false);
            loaded.overlays.Clear();
            foreach (var kvp in s.overlays)
                loaded.overlays[kvp.Key] = kvp.Value;
            s.overlays.Clear();
            loaded.visibleKeys = s.keys;
            // The cell gets a fresh set, so later changes to its visible keys do not alter the set
            // now stored in the entry.
            s.keys = new System.Collections.Generic.HashSet<string>();
        }

        /// <summary>
        /// Adds a new entry and tile for the series, or reuses an entry whose series has the same
        /// SeriesInstanceUid. Either way the result becomes the selected entry and the highlights
        /// are refreshed.
        /// </summary>
        private void AddOrUpdateThumbnail(MainWindow.ViewState i)
        {
            // 带重复检查的增量追加。
            // 对策：如果一个 SeriesInstanceUid 已存在，非破坏性地原地更新
            // （保留单一身份），而不是并列重复。
            if (i.series == null) return;
            string seriesUid = i.series.SeriesInstanceUid;
            MainWindow.SeriesEntry loaded;
            // A series with a null or empty UID skips the duplicate check, so each such series
            // adds a new entry and tile.
            if (!string.IsNullOrEmpty(seriesUid))
            {
                var existing = annotations.FirstOrDefault(l => l.series != null && l.series.SeriesInstanceUid == seriesUid);
                if (existing != null)
                {
                    // Only the series reference and the tile text are refreshed on a match. The
                    // saved zoom, pan, window and overlays of the existing entry are left as they
                    // were.
                    existing.series = i.series;
                    UpdateThumbnailLabels(existing);
                    selectedEntryIndex = annotations.IndexOf(existing);
                    RefreshBorderHighlights();
                    return;
                }
            }

            loaded = new MainWindow.SeriesEntry
            {
                series = i.series, index = i.imageIndex, count = i.trackIndex, rows = i.frameCount, scale = i.zoom, offsetX = i.panX,
                offsetY = i.panY, windowWidth = i.windowWidth, windowLevel = i.windowLevel, isFlipped = i.isDragging, frame = i.phase,
                isLoading = i.isLoaded, isDirty = i.isBusy, isInverted = i.isReady,
            };
            foreach (var kvp in i.overlays) loaded.overlays[kvp.Key] = kvp.Value;
            // visibleKeys is copied into a new set here, unlike SaveSelectedState, which hands the
            // cell's own set over.
            loaded.visibleKeys = new System.Collections.Generic.HashSet<string>(i.keys);
            ResolveLabelText(loaded);
            annotations.Add(loaded);
            // The new entry is at the end of the list, so it is selected before its tile is built.
            // RefreshBorderHighlights then outlines that tile.
            selectedEntryIndex = annotations.Count - 1;
            CreateThumbnail(loaded);
            RefreshBorderHighlights();
        }

        /// <summary>
        /// Builds the key that groups studies. With no LoadGroup it uses the study UID, or patient
        /// id, name and date when the UID is blank. With a LoadGroup it combines the group with the
        /// trimmed patient id, or with the normalized patient name when the id is blank.
        /// </summary>
        private static string StudyGroupKey(StudyViewModel study)
        {
            if (string.IsNullOrEmpty(study.LoadGroup))
            {
                if (string.IsNullOrWhiteSpace(study.StudyInstanceUid))
                    return StringTable.lmq() + study.PatientId?.Trim() + StringTable.lgi() + study.PatientName?.Trim() + StringTable.lgi() + study.StudyDate?.Trim();
                return StringTable.lmr() + study.StudyInstanceUid.Trim();
            }
            if (string.IsNullOrWhiteSpace(study.PatientId))
                return StringTable.lms() + study.LoadGroup + StringTable.lmt() + NormalizeKey(study.PatientName);
            return StringTable.lms() + study.LoadGroup + StringTable.lmu() + study.PatientId.Trim();
        }

        /// <summary>
        /// Keeps only letters and digits and upper-cases them, so "O'Brien, Pat" and "obrien pat"
        /// both give "OBRIENPAT". A null name falls back to a table string before filtering.
        /// </summary>
        private static string NormalizeKey(string name)
        {
            return new string((name ?? StringTable.GetString15()).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        }

        /// <summary>
        /// Sets the same canonical LoadGroup on every given study. When path is already a key in
        /// loadedGroups, the studies are left unchanged.
        /// </summary>
        private void AssignLoadGroup(System.Collections.Generic.IEnumerable<StudyViewModel> instances, string path)
        {
            if (loadedGroups.ContainsKey(path)) return;
            // 规范路径可防止两个等价的目录字符串（大小写、尾随分隔符）
            // 成为不同的 LoadGroup。
            string canonical;
            // For example, "c:\data\" becomes "C:\DATA" after the trailing separator is trimmed
            // and the text is upper-cased.
            try { canonical = System.IO.Path.GetFullPath(path).TrimEnd('\\', '/').ToUpperInvariant(); }
            // 无法解析的路径保持原字符串。
            catch { canonical = path; }
            foreach (var inst in instances)
                inst.LoadGroup = canonical;
        }

        /// <summary>
        /// Finds the study that owns a series, trying cheaper and more exact matches first. The
        /// order is: a loaded study that contains this exact series object, the seriesCache entry,
        /// a prefix rule for certain UIDs, a loaded series with an equal UID, and finally the
        /// seriesStudyUids index. It returns null when none of these match.
        /// </summary>
        private StudyViewModel FindStudyForSeries(DicomSeries series)
        {
            var lookup = new SeriesLookup();
            lookup.Series = series;
            foreach (var study in loadedStudies)
                if (study.Series.Contains(series)) return study;
            if (seriesCache.TryGetValue(series, out var state))
                return state.Study;
            // UIDs with this prefix are resolved only through lookup.IsSeriesOfStudy. When that
            // finds nothing, the method returns null without trying the UID-based steps below.
            if (series.SeriesInstanceUid?.StartsWith(StringTable.GetString190(), StringComparison.Ordinal) ?? false)
                return loadedStudies.FirstOrDefault(lookup.IsSeriesOfStudy);
            if (!string.IsNullOrEmpty(series.SeriesInstanceUid))
            {
                var direct = loadedStudies.FirstOrDefault(l => l.Series.Any(ln => ln.SeriesInstanceUid == series.SeriesInstanceUid));
                if (direct != null) return direct;
                // Last resort: the study UID recorded by IndexSeriesStudies, which matches a
                // loaded study only while one with that UID is still loaded.
                if (seriesStudyUids.TryGetValue(series.SeriesInstanceUid, out var studyUid))
                    return loadedStudies.FirstOrDefault(l => l.StudyInstanceUid == studyUid);
            }
            return null;
        }

        /// <summary>
        /// Fills seriesStudyUids with series UID → study UID for every loaded study that has a UID.
        /// When two studies list the same series UID, the study visited later wins. Entries are
        /// only added or overwritten here, never removed.
        /// </summary>
        private void IndexSeriesStudies()
        {
            foreach (var loadedStudy in loadedStudies)
            {
                if (string.IsNullOrEmpty(loadedStudy.StudyInstanceUid))
                    continue;

                foreach (var series in loadedStudy.Series)
                {
                    if (!string.IsNullOrEmpty(series.SeriesInstanceUid))
                        seriesStudyUids[series.SeriesInstanceUid] = loadedStudy.StudyInstanceUid;
                }
            }
        }

        /// <summary>
        /// Returns the short tile caption and the longer tooltip for a series. A null series gives
        /// a table string for both. The patient comes from the study's PatientName, then the series
        /// PatientId, then a table fallback.
        /// </summary>
        private (string line1, string line2) BuildThumbnailLabels(DicomSeries s)
        {
            if (s == null) return (StringTable.lmv(), StringTable.lmv());

            var parent = FindStudyForSeries(s);

            var patient = !string.IsNullOrWhiteSpace(parent?.PatientName)
                ? parent.PatientName
                : (!string.IsNullOrWhiteSpace(s.PatientId) ? s.PatientId : StringTable.GetString15());

            var study = parent?.StudyDescription ?? StringTable.GetString15();

            var seriesLabel = (s.Modality + StringTable.GetString323() + s.Description).Trim();

            // Blank patient and study parts are left out of the caption, but the series part is
            // always present, using a fallback text when modality and description are both blank.
            var lineParts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrWhiteSpace(patient)) lineParts.Add(patient);
            if (!string.IsNullOrWhiteSpace(study)) lineParts.Add(study);
            lineParts.Add(string.IsNullOrWhiteSpace(seriesLabel) ? StringTable.lmw() : seriesLabel);

            var line1 = string.Join(StringTable.GetString181(), lineParts);

            // Captions of up to 42 characters are kept whole. A 50-character caption is cut to its
            // first 40 characters plus a marker.
            if (line1.Length > 42) line1 = line1.Substring(0, 40) + StringTable.lmx();

            // Each of the three tooltip parts is picked per language by Localizer.Choose. A blank
            // patient or study is shown with a placeholder instead of being dropped as in the
            // caption.
            var line2 = Localizer.Choose(
                    StringTable.lmy() + (string.IsNullOrWhiteSpace(patient) ? StringTable.GetString287() : patient) + StringTable.GetString130(),
                    StringTable.lmz() + (string.IsNullOrWhiteSpace(patient) ? StringTable.GetString287() : patient) + StringTable.GetString130())
                      + Localizer.Choose(
                    StringTable.lna() + (string.IsNullOrWhiteSpace(study) ? StringTable.GetString287() : study) + StringTable.GetString130(),
                    StringTable.lnb() + (string.IsNullOrWhiteSpace(study) ? StringTable.GetString287() : study) + StringTable.GetString130())
                      + Localizer.Choose(StringTable.lnc() + seriesLabel, StringTable.lnd() + seriesLabel);
            return (line1, line2);
        }

        /// <summary>
        /// Builds the clickable tile for an entry and appends it to thumbnailPanel. Without that
        /// panel no tile is made and entry.border stays null, which the other tile methods skip
        /// over.
        /// </summary>
        private void CreateThumbnail(MainWindow.SeriesEntry loaded)
        {
            // One handler object per tile carries the window and the entry, so the click, delete
            // and menu handlers know which entry they act on.
            var handlers = new ItemClickHandlers();
            handlers.Owner = this;
            handlers.Entry = loaded;
            if (thumbnailPanel == null) return;

            var (displayName, fullTip) = BuildThumbnailLabels(loaded.series);

            var nameText = new System.Windows.Controls.TextBlock
            {
                Text = displayName,
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource(StringTable.GetString104()),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 6, 0)
            };

            var deleteBtn = new System.Windows.Controls.Button
            {
                Content = StringTable.lne(),
                Width = 18, Height = 18,
                Padding = new System.Windows.Thickness(0),
                FontSize = 12,
                ToolTip = Localizer.Choose(StringTable.lnf(), StringTable.lng()),
            };
            deleteBtn.Click += handlers.OnDeleteButtonClick;

            // UpdateThumbnailLabels expects exactly this layout: a StackPanel as the Border's
            // child with the name TextBlock first. Reordering these children breaks label
            // refreshes silently.
            var headerPanel = new System.Windows.Controls.StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal
            };
            headerPanel.Children.Add(nameText);
            headerPanel.Children.Add(deleteBtn);

            var border = new System.Windows.Controls.Border
            {
                Background = (System.Windows.Media.Brush)FindResource(StringTable.lnh()),
                BorderBrush = (System.Windows.Media.Brush)FindResource(StringTable.GetString110()),
                BorderThickness = new System.Windows.Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(4),
                Padding = new System.Windows.Thickness(8, 3, 4, 3),
                Margin = new System.Windows.Thickness(0, 0, 6, 0),
                Child = headerPanel,
                Cursor = System.Windows.Input.Cursors.Hand,
                Tag = loaded,
                ToolTip = fullTip
            };
            border.MouseLeftButtonDown += handlers.OnMouseSelect;

            // ---- 每个部分的上下文菜单 ----
            var ctx = new System.Windows.Controls.ContextMenu();

            var loadImagesItem = new System.Windows.Controls.MenuItem { Header = Localizer.Choose(StringTable.lni(), StringTable.lnj()) };
            loadImagesItem.Click += handlers.OnLoadImagesItemClick;
            ctx.Items.Add(loadImagesItem);
            ctx.Items.Add(new System.Windows.Controls.Separator());

            var removeItem = new System.Windows.Controls.MenuItem { Header = Localizer.Choose(StringTable.lnk(), StringTable.lnl()) };
            removeItem.Click += handlers.OnRemoveItemClick;
            ctx.Items.Add(removeItem);

            var clearAllItem = new System.Windows.Controls.MenuItem { Header = Localizer.Choose(StringTable.lnm(), StringTable.lnn()) };
            clearAllItem.Click += handlers.OnClearAllItemClick;
            ctx.Items.Add(clearAllItem);

            border.ContextMenu = ctx;

            // Storing the border on the entry is how highlighting, relabelling and clearing find
            // the tile later.
            loaded.border = border;
            thumbnailPanel.Children.Add(border);
        }

        /// <summary>
        /// Rebuilds the caption and tooltip of an existing tile in place. It returns without change
        /// when the tile is missing or its children are not laid out as CreateThumbnail builds
        /// them.
        /// </summary>
        private void UpdateThumbnailLabels(MainWindow.SeriesEntry loaded)
        {
            var border = loaded.border;
            if (border == null) return;

            var headerPanel = border.Child as System.Windows.Controls.StackPanel;
            if (headerPanel == null || headerPanel.Children.Count == 0) return;

            var nameText = headerPanel.Children[0] as System.Windows.Controls.TextBlock;
            if (nameText == null) return;

            var (displayName, fullTip) = BuildThumbnailLabels(loaded.series);

            nameText.Text = displayName;
            border.ToolTip = fullTip;
        }

        private void RefreshBorderHighlights()
        {
            // This must run after every change to selectedEntryIndex or to the list, because the
            // outline is not tied to the selection in any other way.
            for (int i = 0; i < annotations.Count; i++)
            {
                var border = annotations[i].border;
                if (border == null) continue;

                // Only the selected index gets the highlight brush. With selectedEntryIndex at -1,
                // every tile gets the normal brush.
                border.BorderBrush = (i == selectedEntryIndex)
                    ? (System.Windows.Media.Brush)FindResource(StringTable.lno())
                    : (System.Windows.Media.Brush)FindResource(StringTable.GetString110());
            }
        }

        private void OnClearThumbnailsClick(object sender, RoutedEventArgs e)
        {
            ClearThumbnails();
        }

        /// <summary>
        /// Removes every tile and entry and resets the viewer. On an empty list it returns early,
        /// so the viewer state and the status text are left untouched.
        /// </summary>
        private void ClearThumbnails()
        {
            if (annotations.Count == 0) return;

            foreach (var entry in annotations)
            {
                if (entry.border != null)
                    thumbnailPanel.Children.Remove(entry.border);
                // The border reference is cleared so that an entry still held elsewhere no longer
                // points at a tile that has been removed.
                entry.border = null;
            }
            annotations.Clear();
            selectedEntryIndex = -1;
            ResetViewerState();
            if (statusText != null)
                statusText.Text = Localizer.Choose(StringTable.lnp(), StringTable.lnq());
        }

        /// <summary>
        /// Appends one record to a log file under the local application data folder. The record is
        /// a timestamp, the slot, the series UID, the series count and the image index on one line,
        /// then the message, then a blank line. Any exception, including a failure to create the
        /// folder, is swallowed, so logging never throws into the caller.
        /// </summary>
        private static void AppendLog(MainWindow.ViewState viewport, string message)
        {
            try
            {
                string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126());
                Directory.CreateDirectory(dir);
                string file = System.IO.Path.Combine(dir, StringTable.lnr());
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString(StringTable.lns()));
                sb.Append(StringTable.lnt());
                sb.Append(viewport.slotIndex);
                sb.Append(StringTable.lnu());
                sb.Append(viewport.series?.SeriesInstanceUid);
                sb.Append(StringTable.GetString323());
                sb.Append(StringTable.lnv());
                sb.Append(viewport.series?.Count);
                sb.Append(StringTable.lnw());
                sb.Append(viewport.imageIndex);
                sb.Append(Environment.NewLine);
                sb.Append(message);
                sb.Append(Environment.NewLine);
                sb.Append(Environment.NewLine);
                File.AppendAllText(file, sb.ToString());
            }
            catch
            {
            }
        }

        /// <summary>
        /// Chooses between the file's series description and the loaded series description, both
        /// sanitized. The longer series text is returned only when it is the file text, a space,
        /// then a single word that also ends the series UID after a table separator. In every other
        /// case the file text is returned.
        /// </summary>
        private static string ResolveSeriesTitle(MainWindow.ViewState viewport, string fileSeriesDescription)
        {
            string fileText = TextSanitizer.SanitizeText(fileSeriesDescription, true);
            string seriesText = TextSanitizer.SanitizeText(viewport.series?.Description, true);
            if (fileText.Length > 0 && seriesText.Length > fileText.Length + 1
                && seriesText.StartsWith(fileText, StringComparison.Ordinal) && seriesText[fileText.Length] == ' ')
            {
                // For example, file "CT HEAD" and series "CT HEAD 2" give the suffix "2". The
                // series text wins only if the UID ends with the separator followed by "2".
                string suffix = seriesText.Substring(fileText.Length + 1);
                if (suffix.IndexOf(' ') < 0)
                {
                    if ((viewport.series?.SeriesInstanceUid ?? StringTable.GetString15()).EndsWith(StringTable.GetString198() + suffix, StringComparison.Ordinal))
                        return seriesText;
                }
            }
            return fileText;
        }

        private void ShowWelcomeOnce()
        {
            statusText.Text = Localizer.Choose(StringTable.lnx(), StringTable.lny());
            // The status text is set every time, but the dialog appears only until IsWelcomeShown
            // is set.
            if (IsWelcomeShown) return;
            IsWelcomeShown = true;
            // The body is six localized pieces joined with no separator. Passing this as the owner
            // keeps the box on top of the main window.
            MessageBox.Show(this,
                Localizer.Choose(StringTable.lnz(), StringTable.loa())
                + Localizer.Choose(StringTable.lob(), StringTable.loc())
                + Localizer.Choose(StringTable.lod(), StringTable.loe())
                + Localizer.Choose(StringTable.lof(), StringTable.log())
                + Localizer.Choose(StringTable.loh(), StringTable.loi())
                + Localizer.Choose(StringTable.loj(), StringTable.lok()),
                Localizer.Choose(StringTable.lol(), StringTable.lom()),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds the view transform: flip first, then rotate by phase, zoom and pan, all about the
        /// centre of the element. isLoaded and isBusy serve as the horizontal and vertical flips
        /// here.
        /// </summary>
        private void ApplyTransforms(MainWindow.ViewState viewport)
        {
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(viewport.isLoaded ? -1 : 1, viewport.isBusy ? -1 : 1));
            group.Children.Add(new RotateTransform(viewport.phase));
            group.Children.Add(new ScaleTransform(viewport.zoom, viewport.zoom));
            group.Children.Add(new TranslateTransform(viewport.panX, viewport.panY));
            viewport.previewImage.RenderTransform = group;
            viewport.previewImage.RenderTransformOrigin = new Point(0.5, 0.5);
            if (viewport.canvas != null)
            {
                // The overlay canvas gets a separate but identical group, so drawn shapes stay
                // aligned with image pixels under every flip, rotation, zoom and pan.
                var canvasGroup = new TransformGroup();
                canvasGroup.Children.Add(new ScaleTransform(viewport.isLoaded ? -1 : 1, viewport.isBusy ? -1 : 1));
                canvasGroup.Children.Add(new RotateTransform(viewport.phase));
                canvasGroup.Children.Add(new ScaleTransform(viewport.zoom, viewport.zoom));
                canvasGroup.Children.Add(new TranslateTransform(viewport.panX, viewport.panY));
                viewport.canvas.RenderTransform = canvasGroup;
                viewport.canvas.RenderTransformOrigin = new Point(0.5, 0.5);
            }
            // From zoom 8 upward the image is scaled with nearest-neighbour sampling, so single
            // pixels show as sharp blocks. At 7.9 it is still smoothed.
            RenderOptions.SetBitmapScalingMode(viewport.previewImage,
                viewport.zoom >= 8d ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.HighQuality);
            UpdateGeometryLabels(viewport);
            // Labels and stroke widths depend on the zoom just applied, so they are updated after
            // the transform and not before.
            ApplyOverlayLayout(viewport);
        }

        /// <summary>
        /// Gives a label on the transformed canvas the inverse of the view's scale, rotation and
        /// flip, applied in reverse order. The linear parts then cancel and the text stays upright
        /// and the same size. At zoom 2 the label is scaled by 0.5. A zoom of 0 uses a scale of 1
        /// so nothing divides by zero.
        /// </summary>
        private static void ApplyCounterScale(System.Windows.Controls.TextBlock label, MainWindow.ViewState viewport)
        {
            double scale = viewport.zoom != 0 ? 1.0 / viewport.zoom : 1.0;
            var group = new TransformGroup();
            group.Children.Add(new ScaleTransform(scale, scale));
            group.Children.Add(new RotateTransform(-viewport.phase));
            group.Children.Add(new ScaleTransform(viewport.isLoaded ? -1 : 1, viewport.isBusy ? -1 : 1));
            label.RenderTransform = group;
            label.RenderTransformOrigin = new Point(0.5, 0.5);
            label.LayoutTransform = Transform.Identity;
        }

        /// <summary>
        /// Re-applies label state to every TextBlock on the canvas and in viewport.visuals, lays
        /// out annotations, then resets stroke widths for the current zoom. Without a canvas it
        /// returns before any of these steps.
        /// </summary>
        private static void ApplyOverlayLayout(MainWindow.ViewState viewport)
        {
            // One LabelState is passed by ref through every label, so whatever ApplyLabelState
            // records in it carries over from one label to the next.
            var state = new LabelState();
            state.ActiveViewport = viewport;
            if (viewport.canvas == null) return;

            if (viewport.canvas != null)
            {
                foreach (object child in viewport.canvas.Children)
                {
                    if (child is TextBlock tb)
                    {
                        ApplyLabelState(tb, ref state);
                    }
                }
            }

            foreach (UIElement m in viewport.visuals)
            {
                if (m is TextBlock mm)
                {
                    ApplyLabelState(mm, ref state);
                }
            }

            LayoutAnnotations(viewport);

            foreach (var s in viewport.overlays.SelectMany(kv => kv.Value))
            {
                // The thickness is worked out once per overlay item and applied to all of its
                // Shape visuals. Visuals that are not shapes are skipped.
                double thickness = ComputeStrokeThickness(s, viewport.zoom);
                foreach (UIElement visual in s.visuals)
                {
                    if (visual is Shape shape)
                        shape.StrokeThickness = thickness;
                }
            }
        }

        /// <summary>
        /// Replaces the viewport's flips and rotation with the orientation ImageGeometry picks from
        /// the chosen geometry and the current values, then redraws with those values.
        /// </summary>
        private void ApplyOrientation(MainWindow.ViewState viewport)
        {
            var (flipX, flipY, rotation) = ImageGeometry.FindBestOrientation(ChooseGeometry(viewport), viewport.isLoaded, viewport.isBusy, viewport.phase);
            viewport.isLoaded = flipX;
            viewport.isBusy = flipY;
            viewport.phase = rotation;
            ApplyTransforms(viewport);
        }

        /// <summary>
        /// Uses the geometry of the middle instance for series of three or more images that are
        /// neither cine nor external video. Count 5 reads index 2, and Count 4 also reads index 2.
        /// A load failure, a null result or an invalid result falls back to the viewport's own
        /// geometry.
        /// </summary>
        private static ImageGeometry ChooseGeometry(MainWindow.ViewState viewport)
        {
            var m = viewport.series;
            if (m == null || m.Count < 3 || m.IsCine || m.IsExternalVideo)
                return viewport.Geometry;

            try
            {
                var g = ImageGeometry.LoadFromFile(m.Instances[m.Count / 2].FilePath);
                if (g != null && g.Valid) return g;
            }
            catch { }
            return viewport.Geometry;
        }

        private static (string, string)? FormatGeometry(ImageGeometry geometry, bool flipX, bool flipY, int rotation)
        {
            return ImageGeometry.GetOrientationPair(geometry, flipX, flipY, rotation);
        }

        /// <summary>
        /// Both side labels must exist. The text comes from the viewport geometry and the current
        /// flips and rotation, so it is refreshed on every ApplyTransforms.
        /// </summary>
        private static void UpdateGeometryLabels(MainWindow.ViewState viewport)
        {
            if (viewport.leftText == null || viewport.rightText == null) return;
            var (left, right) = ImageGeometry.GetAxisLabels(viewport.Geometry, viewport.isLoaded, viewport.isBusy, viewport.phase);
            viewport.leftText.Text = left;
            viewport.rightText.Text = right;
        }

        /// <summary>
        /// Switches to the tool named by the button's Tag, which must parse as a MainWindow.Tool
        /// value. A non-button sender or a missing or unparsable tag leaves the current tool
        /// unchanged.
        /// </summary>
        private void OnToolButtonClick(object sender, RoutedEventArgs e)
        {
            System.Windows.Controls.Button button = sender as System.Windows.Controls.Button;
            if (button == null) return;

            string tag = button.Tag as string;
            MainWindow.Tool tool;
            if (tag == null || !System.Enum.TryParse<MainWindow.Tool>(tag, out tool))
                return;

            // Transient shapes are cleared and select mode is exited before the tool changes, so
            // nothing from the old tool's state is left behind.
            ClearTransientShapes();
            ExitSelectTool();
            activeTool = tool;
            RefreshToolbar();
        }

        private void OnOverlayToggleClick(object sender, RoutedEventArgs e)
        {
            // This toggles the popup, but the info overlay is collapsed on every click, whether
            // the popup opens or closes.
            if (toolPopup != null) toolPopup.IsOpen = !toolPopup.IsOpen;
            if (overlayBorder != null) overlayBorder.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Delegates to the button handler, which changes the tool only when the sender is a Button
        /// with a parsable tag. The popup and the overlay are closed in any case.
        /// </summary>
        private void OnToolMenuItemClick(object sender, RoutedEventArgs e)
        {
            OnToolButtonClick(sender, e);
            if (toolPopup != null) toolPopup.IsOpen = false;
            if (overlayBorder != null) overlayBorder.Visibility = Visibility.Collapsed;
        }

        private void OnInfoToggleClick(object sender, RoutedEventArgs e)
        {
            if (overlayBorder == null) return;
            // Only Visible counts as shown, so an overlay that is Hidden or Collapsed becomes
            // Visible on the next click.
            overlayBorder.Visibility = overlayBorder.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}

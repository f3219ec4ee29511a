/*
 * Finds which loaded study the current cell belongs to, and keeps a per-key cache of the stored
 * reports for those studies. It saves, clears or reloads a study's annotations, display states and
 * key images through ReportStore. Saving collects shots from viewer and tile overlays, plus
 * display states and key images, and writes them with ReportStore.UpdateReport. It then caches the
 * result and starts a background store step. Loading moves shots, key images and views saved under
 * legacy keys onto the current series UIDs. Saving, clearing or forgetting prunes completedKeys,
 * hiddenStudyUids, excludedKeys, dirtySeriesUids and the report and series caches together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MainWindow : Window
{
    /// <summary>현재 셀의 시리즈 또는 열린 단일 스터디에서 대상 스터디를 찾습니다.</summary>
    private StudyViewModel? ResolveStudy(out string reason)
    {
        // reason starts as a default text and is overwritten only on the failure paths, so a
        // returned study always comes with that default.
        reason = StringTable.GetString15();
        DicomSeries? series = GetCurrentCell()?.series;
        if (series == null)
        {
            // When the current cell has no series, the study is taken only if exactly one study is
            // loaded. Zero or several loaded studies give null with a reason.
            if (loadedStudies != null && loadedStudies.Count == 1)
                return loadedStudies[0];
            reason = Localizer.Choose(StringTable.GetString350(), StringTable.GetString351());
            return null;
        }

        // FindStudyForSeries is consulted only when FindStudyForKey returns null.
        StudyViewModel? study = FindStudyForKey(series) ?? FindStudyForSeries(series);
        if (study != null && loadedStudies != null)
        {
            var matcher = new ShotKeyMatcher();
            // A study object that is already in loadedStudies is returned as is. Otherwise the
            // first loaded study with an equal StudyKey is used, so an equivalent but distinct
            // object still resolves.
            if (loadedStudies.Contains(study))
                return study;
            matcher.ExpectedKey = StudyKey(study);
            StudyViewModel? match = loadedStudies.FirstOrDefault(matcher.MatchesKey);
            if (match != null)
                return match;
        }
        reason = Localizer.Choose(StringTable.GetString352(), StringTable.GetString353());
        return null;
    }

    /// <summary>
    /// The cache key depends on all four fields, so a change in any one of them addresses a
    /// different stored report.
    /// </summary>
    private static string StudyKey(StudyViewModel study)
        => ReportStore.BuildCacheKey(study.StudyInstanceUid, study.PatientId, study.StudyDate, study.StudyDescription);

    /// <summary>
    /// There are three outcomes: a cached report, null without touching the store when the key is
    /// already known to have no report, or a fresh load. cachedReportKeys works as the negative
    /// cache, and CacheStudy removes a key from it.
    /// </summary>
    private Report? LoadStudyCache(StudyViewModel study)
    {
        string key = StudyKey(study);
        if (cachedReports.TryGetValue(key, out Report? cached))
            return cached;
        if (cachedReportKeys.Contains(key))
            return null;

        Report? report = ReportStore.LoadReport(key);
        if (report != null)
        {
            // The remap runs before caching, so the cached report already carries current UIDs and
            // later cache hits skip the remap.
            RestoreSeriesState(study, report);
            cachedReports[key] = report;
        }
        else
        {
            cachedReportKeys.Add(key);
        }
        return report;
    }

    /// <summary>예전 키로 저장된 샷·키 이미지·표시 상태를 현재 시리즈 UID 로 옮깁니다.</summary>
    private static void RestoreSeriesState(StudyViewModel study, Report report)
    {
        foreach (DicomSeries series in study.Series)
        {
            var remap = new SeriesRemap();
            remap.Series = series;
            var context = new ShotRemapContext();
            Dictionary<string, int> legacyMap = remap.Series.LegacyKeyMap;
            // Series without legacy key entries need no remapping.
            if (legacyMap == null || legacyMap.Count == 0)
                continue;

            // ViewUids holds the legacy map keys as cut by TrimAfterPipe, compared ordinally.
            // Shots, key images and views whose SeriesUid is not in this set are left untouched.
            context.ViewUids = new HashSet<string>(legacyMap.Keys.Select(DelegateCache.Instance.TrimAfterPipe), StringComparer.Ordinal);
            foreach (Shot shot in report.Shots)
            {
                if (!context.ViewUids.Contains(shot.SeriesUid))
                    continue;
                // Only the first two '|' parts form the lookup key, and any further parts are
                // kept. For example, if the legacy map gives index 7 for parts[0] and parts[1],
                // parts[0] becomes the current SeriesInstanceUid, parts[1] becomes "7", and the
                // key is rejoined.
                string[] parts = shot.ShotKey.Split('|', StringSplitOptions.None);
                if (parts.Length >= 2 && legacyMap.TryGetValue(parts[0] + StringTable.GetString354() + parts[1], out int index))
                {
                    parts[0] = remap.Series.SeriesInstanceUid;
                    // The invariant culture keeps the index text independent of the user's locale.
                    parts[1] = index.ToString(CultureInfo.InvariantCulture);
                    shot.ShotKey = string.Join(StringTable.GetString354(), parts);
                    shot.SeriesUid = remap.Series.SeriesInstanceUid;
                }
            }

            foreach (KeyImage keyImage in report.KeyImages)
            {
                if (!context.ViewUids.Contains(keyImage.SeriesUid))
                    continue;
                // A key image is remapped by looking up its SeriesUid joined with its ImageIndex.
                // On a hit, both its series and its index are replaced.
                if (legacyMap.TryGetValue(keyImage.SeriesUid + StringTable.GetString354() + keyImage.ImageIndex.ToString(), out int mapped))
                {
                    keyImage.SeriesUid = remap.Series.SeriesInstanceUid;
                    keyImage.ImageIndex = mapped;
                }
            }

            // If the report already has a view for the current series, every legacy view is
            // removed. Otherwise the first legacy view is renamed and the rest are removed, so at
            // most one view per series remains. ToList lets views be removed while looping.
            bool hasView = report.Views.Any(remap.MatchesSeriesUid);
            foreach (DisplayState view in report.Views.Where(context.IsInViewUids).ToList())
            {
                if (hasView)
                {
                    report.Views.Remove(view);
                }
                else
                {
                    view.SeriesUid = remap.Series.SeriesInstanceUid;
                    hasView = true;
                }
            }
        }
    }

    /// <summary>
    /// Storing a report also drops the key's "no report" mark, so LoadStudyCache returns this
    /// report afterwards.
    /// </summary>
    private void CacheStudy(string key, Report report)
    {
        cachedReports[key] = report;
        cachedReportKeys.Remove(key);
    }

    /// <summary>
    /// Returns the default text when sharing is off. When a shared upload is pending, the last
    /// shared error, if any, is appended after a separator.
    /// </summary>
    private static string SharedStatus(Report report)
    {
        if (!ReportStore.SharedEnabled)
            return StringTable.GetString15();
        if (!report.SharedPending)
            return Localizer.Choose(StringTable.GetString355(), StringTable.GetString356());

        string pending = Localizer.Choose(StringTable.GetString357(), StringTable.GetString358());
        string? error = ReportStore.LastSharedError;
        return pending + (error != null ? StringTable.GetString276() + error : StringTable.GetString15());
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e) => OpenReport();
    private void OnLoadClick(object sender, RoutedEventArgs e) => SaveStudyWork();
    private void OnClearClick(object sender, RoutedEventArgs e) => ClearStudy();

    private void OnToggleClick(object sender, RoutedEventArgs e)
    {
        annotationsVisible = !annotationsVisible;
        RefreshVisibility();
    }

    /// <summary>
    /// Builds a one-item context menu whose header and handler depend on the button that was
    /// clicked. Any unlisted button falls through to refresh. For the toggle button, the header
    /// depends on the current annotationsVisible value.
    /// </summary>
    private void ShowContextMenu2(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button b) return;
        string header;
        RoutedEventHandler handler;
        if (b == clearButton)
        {
            header = Localizer.Choose(StringTable.GetString359(), StringTable.GetString360()); handler = OnClearClick;
        }
        else if (b == toggleButton)
        {
            header = annotationsVisible ? Localizer.Choose(StringTable.GetString363(), StringTable.GetString364())
                                        : Localizer.Choose(StringTable.GetString361(), StringTable.GetString362());
            handler = OnToggleClick;
        }
        else if (b == reloadButton)
        {
            header = Localizer.Choose(StringTable.GetString365(), StringTable.GetString366()); handler = OnLoadClick;
        }
        else
        {
            header = Localizer.Choose(StringTable.GetString367(), StringTable.GetString368()); handler = OnRefreshClick;
        }

        var style = TryFindResource(StringTable.GetString195()) as Style;
        var itemStyle = TryFindResource(StringTable.GetString194()) as Style;
        var menu = new ContextMenu { PlacementTarget = b, Style = style, Placement = PlacementMode.Bottom };
        var item = new MenuItem { Header = header, Style = itemStyle };
        item.Click += handler;
        menu.Items.Add(item);
        menu.IsOpen = true;
        // Marking the event handled stops further processing of this mouse button event once the
        // menu is shown.
        e.Handled = true;
    }

    /// <summary>대상 스터디의 주석·표시 상태·키 이미지를 보고서 저장소에 반영합니다.</summary>
    private void SaveStudyWork()
    {
        var context = new LoadContext();
        context.Window = this;
        context.Study = ResolveStudy(out string reason);
        if (context.Study == null)
        {
            statusText.Text = string.Concat(
                Localizer.Choose(StringTable.GetString369(), StringTable.GetString370()),
                string.IsNullOrEmpty(reason) ? Localizer.Choose(StringTable.GetString371(), StringTable.GetString372()) : reason);
            return;
        }

        // A dirty report window is saved first, before the study's annotation data is gathered.
        if (reportWindow != null && reportWindow.IsDirty)
            SaveReport(false);

        context.Name = StudyKey(context.Study);
        context.Shots = BuildShotSets(context.Study);
        context.Views = BuildViewStates(context.Study);
        context.KeyImageFrames = CollectKeyImages(context.Study);
        // UpdateReport receives the key and the context's FillReport callback. The returned report
        // is cached at once, so LoadStudyCache returns it without reloading.
        Report report = ReportStore.UpdateReport(context.Name, context.FillReport);
        CacheStudy(context.Name, report);
        RefreshReportFlag(context.Study);
        // After saving, hidden and excluded entries tied to this study's series are dropped, and
        // the series UIDs are passed to RemoveUids.
        hiddenStudyUids.RemoveWhere(context.HasSeriesUid);
        excludedKeys.RemoveWhere(context.HasSeriesPrefix);
        RemoveUids(context.Study.Series.Select(DelegateCache.Instance.SeriesUidOfB));
        // ItemCount sums the per-shot counts and is shown in the status text next to the key image
        // count.
        context.ItemCount = report.Shots.Sum(DelegateCache.Instance.ItemCountB);
        context.SharedStatusText = SharedStatus(report);

        string first = $"{StringTable.GetString373()}{context.ItemCount}{StringTable.GetString374()}{report.KeyImages.Count}{StringTable.GetString375()}{context.SharedStatusText}{StringTable.GetString376()}";
        string second = $"{StringTable.GetString377()}{context.ItemCount}{StringTable.GetString378()}{report.KeyImages.Count}{StringTable.GetString379()}{context.SharedStatusText}{StringTable.GetString380()}";
        statusText.Text = Localizer.Choose(first, second);

        context.StudyToStore = context.Study;
        context.ReportToStore = report;
        // IsAlreadyStored is true only when the report has a PacsWorkSop and a stored hash, and
        // the current selection hash equals that hash. The flag reaches SaveAndRefreshAsync
        // through the context.
        context.IsAlreadyStored = !string.IsNullOrEmpty(report.PacsWorkSop) && report.PacsWorkHash != null
                            && SnapshotPackager.ComputeSelectionHash(report) == report.PacsWorkHash;
        context.ExportAfterStore = false;
        // The background task is not awaited, so this method returns as soon as the status text is
        // set.
        Task.Run(() => context.SaveAndRefreshAsync());
    }

    /// <summary>대상 스터디의 저장된 주석과 표시 상태를 지웁니다.</summary>
    private void ClearStudy()
    {
        var context = new ClearContext();
        context.Study = ResolveStudy(out string reason);
        if (context.Study == null)
        {
            statusText.Text = Localizer.Choose(StringTable.GetString381(), StringTable.GetString382())
                + (string.IsNullOrEmpty(reason) ? Localizer.Choose(StringTable.GetString383(), StringTable.GetString384()) : reason);
            return;
        }

        // Anything other than OK cancels the clear with no changes made.
        if (MessageBox.Show(
                Localizer.Choose(StringTable.GetString385(), StringTable.GetString386()),
                Localizer.Choose(StringTable.GetString359(), StringTable.GetString360()),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        string key = StudyKey(context.Study);
        // ResetReportFields empties the stored report under the same key, and the result replaces
        // any cached copy.
        Report report = ReportStore.UpdateReport(key, context.ResetReportFields);
        CacheStudy(key, report);

        // Each viewer showing a series of this study has its annotations reset. Its series is also
        // removed from dirtySeriesUids, and its completedKeys entries matching the active series
        // are removed.
        foreach (ViewState view in viewers)
        {
            var matcher = new ActiveSeriesMatcher();
            matcher.View = view;
            if (!IsSeriesInStudy(matcher.View.series, context.Study))
                continue;
            ResetAnnotations(matcher.View, false);
            if (matcher.View.series != null)
            {
                dirtySeriesUids.Remove(matcher.View.series.SeriesInstanceUid);
                completedKeys.RemoveWhere(matcher.IsActiveSeriesPath);
            }
        }

        foreach (SeriesEntry entry in annotations)
        {
            if (IsSeriesInStudy(entry.series, context.Study))
            {
                entry.overlays.Clear();
                entry.settings.Clear();
            }
        }

        // ExcludedPaths holds the non-empty series UIDs of the study and drives the pruning of
        // completedKeys, hiddenStudyUids, excludedKeys and RemoveUids.
        context.ExcludedPaths = new HashSet<string>(context.Study.Series
            .Select(DelegateCache.Instance.SeriesUidOfC)
            .Where(DelegateCache.Instance.IsNonEmptyB));
        completedKeys.RemoveWhere(context.IsExcludedPath);
        hiddenStudyUids.RemoveWhere(context.HasSeriesPath);
        excludedKeys.RemoveWhere(context.HasSeriesPrefixPath);
        RemoveUids(context.ExcludedPaths);
        statusText.Text = Localizer.Choose(StringTable.GetString387(), StringTable.GetString388());
    }

    /// <summary>
    /// A key is hidden when its series part is in hiddenStudyUids or the whole key is in
    /// excludedKeys.
    /// </summary>
    private bool IsHiddenKey(string key)
        => hiddenStudyUids.Contains(ToSeriesKey(key)) || excludedKeys.Contains(key);

    /// <summary>
    /// Returns the part before the first '|'. For example, "1.2.3|5" gives "1.2.3", and a key with
    /// no '|' is returned whole.
    /// </summary>
    private static string ToSeriesKey(string key)
    {
        int index = key.IndexOf('|');
        if (index >= 0)
            return key.Substring(0, index);
        return key;
    }

    /// <summary>어느 뷰나 타일에서도 쓰이지 않는 시리즈의 상태를 정리합니다.</summary>
    private void ForgetSeries(IEnumerable<string> seriesUids)
    {
        // UIDs are filtered for non-empty values, de-duplicated and copied first. Any UID still
        // shown by a viewer or a tile is skipped, so only unused series lose their state.
        foreach (string uid in seriesUids.Where(DelegateCache.Instance.IsNonEmptyC).Distinct().ToList())
        {
            var context = new ForgetContext();
            context.SeriesUid = uid;
            if (viewers.Any(context.MatchesFrameSeries) || annotations.Any(context.MatchesTileSeries))
                continue;
            completedKeys.RemoveWhere(context.IsSeriesOrNested);
            RemoveUids(new[] { context.SeriesUid });
            hiddenStudyUids.Remove(context.SeriesUid);
            excludedKeys.RemoveWhere(context.StartsWithSeries);
        }
    }

    private void ForgetStudy(StudyViewModel study)
    {
        var context = new ForgetStudyContext();
        context.Study = study;
        // ForgetSeries skips series still in use, but the loop below clears dirty, hidden and
        // excluded entries for every series of the study regardless.
        List<string> uids = context.Study.Series.Select(DelegateCache.Instance.SeriesUidOfD).ToList();
        ForgetSeries(uids);

        foreach (string uid in uids)
        {
            var prefix = new ForgetSeriesContext();
            prefix.Prefix = uid;
            dirtySeriesUids.Remove(prefix.Prefix);
            hiddenStudyUids.Remove(prefix.Prefix);
            excludedKeys.RemoveWhere(prefix.StartsWithPrefix);
        }

        // The matching cache keys are copied to a list before removal, so seriesCache is not
        // changed while it is enumerated.
        foreach (DicomSeries series in seriesCache.Where(context.MatchesStudyEntry).Select(DelegateCache.Instance.CachedSeriesKey).ToList())
            seriesCache.Remove(series);

        // Both the positive and the negative cache entries are dropped, so the next LoadStudyCache
        // reads the store again.
        string key = StudyKey(context.Study);
        cachedReports.Remove(key);
        cachedReportKeys.Remove(key);
    }

    /// <summary>
    /// Three checks run in order: membership by object, a seriesCache entry whose Study is this
    /// same object, then a UID match that is tried only when the UID is non-empty. A null series is
    /// never in a study.
    /// </summary>
    private static bool IsSeriesInStudy(DicomSeries? series, StudyViewModel study)
    {
        var filter = new SeriesEqualityFilter();
        filter.Series = series;
        if (filter.Series == null)
            return false;
        if (study.Series.Contains(filter.Series))
            return true;
        if (seriesCache.TryGetValue(filter.Series, out CachedSeries? cached) && ReferenceEquals(cached.Study, study))
            return true;
        return !string.IsNullOrEmpty(filter.Series.SeriesInstanceUid) && study.Series.Any(filter.MatchesSeries);
    }

    /// <summary>스터디에 속한 뷰·타일의 주석을 샷 목록으로 모읍니다.</summary>
    private List<Shot> BuildShotSets(StudyViewModel study)
    {
        // Viewers are added first, then tiles that no viewer source already covers. Tile sources
        // carry no ViewState.
        var sources = new List<(string SeriesUid, Dictionary<string, List<Annotation>> Overlays, ViewState? View)>();
        foreach (ViewState view in viewers)
        {
            if (view != null && IsSeriesInStudy(view.series, study) && view.series != null)
                sources.Add((view.series.SeriesInstanceUid, view.overlays, view));
        }

        foreach (SeriesEntry entry in annotations)
        {
            var match = new LayoutMatchContext();
            match.Tile = entry;
            if (IsSeriesInStudy(match.Tile.series, study) && match.Tile.series != null && !sources.Any(match.MatchesTileEntry))
                sources.Add((match.Tile.series.SeriesInstanceUid, match.Tile.overlays, null));
        }

        var shots = new List<Shot>();
        var seen = new HashSet<string>();
        var studySeriesUids = new HashSet<string>(study.Series.Select(DelegateCache.Instance.SeriesUidOfE));
        // Sources are sorted by PrefixOrderKey. Because seen keeps only the first occurrence of
        // each shot key, this order decides which overlay wins for a duplicated key.
        foreach (var (seriesUid, overlays, source) in sources.OrderBy(DelegateCache.Instance.PrefixOrderKey))
        {
            var filter = new SeriesFrameFilter();
            filter.SeriesUid = seriesUid;
            // A tile source borrows the first viewer showing the same series for coordinate
            // conversion, or gets null.
            ViewState? view = source ?? viewers.FirstOrDefault(filter.SeriesMatchesFrame);
            foreach (var (key, items) in overlays)
            {
                // Skipped are empty lists, keys whose series part is not in the study, and keys
                // already taken by an earlier source.
                if (items.Count == 0 || !studySeriesUids.Contains(ToSeriesKey(key)) || !seen.Add(key))
                    continue;

                var shot = new Shot { SeriesUid = filter.SeriesUid, ShotKey = key };
                foreach (Annotation item in items)
                {
                    // Annotations whose comment equals this particular string are left out of the
                    // stored shot.
                    if (item.comment == StringTable.GetString389())
                        continue;
                    var stored = new Imaging.Annotation
                    {
                        Kind = item.comment,
                        Color = ColorToHex(item.color),
                        Thickness = item.opacity,
                        Assist = item.shape
                    };
                    foreach (UIElement element in item.visuals)
                        stored.Elements.Add(DescribeElement(element, view, key));
                    // An annotation is stored only if it has at least one element, and a shot only
                    // if it has at least one item.
                    if (stored.Elements.Count > 0)
                        shot.Items.Add(stored);
                }
                if (shot.Items.Count > 0)
                    shots.Add(shot);
            }
        }
        return shots;
    }

    /// <summary>스터디에 속한 시리즈별 표시 상태(WW/WL, 배율, 이동, 회전, 반전)를 모읍니다.</summary>
    private List<DisplayState> BuildViewStates(StudyViewModel study)
    {
        // States are keyed by series UID, and later passes overwrite earlier ones. Viewer state
        // therefore beats a tile's own state, which beats per-series settings stored on tiles.
        var states = new Dictionary<string, DisplayState>();
        foreach (SeriesEntry entry in annotations)
        {
            if (!IsSeriesInStudy(entry.series, study))
                continue;
            foreach (var (seriesUid, memo) in entry.settings)
            {
                var match = new PanelMatchContext();
                match.SeriesUid = seriesUid;
                // Settings entries are kept only for UIDs that belong to the study's series.
                if (study.Series.Any(match.MatchesSeriesRecord))
                {
                    states[match.SeriesUid] = new DisplayState
                    {
                        SeriesUid = match.SeriesUid,
                        Ww = memo.WindowWidth,
                        Wl = memo.WindowLevel,
                        WwwlUser = memo.WwwlUser,
                        Scale = memo.Scale,
                        PanX = memo.PanX,
                        PanY = memo.PanY,
                        Rotate = memo.Rotate,
                        FlipH = memo.FlipH,
                        FlipV = memo.FlipV,
                        Invert = memo.Invert
                    };
                }
            }
        }

        foreach (SeriesEntry entry in annotations)
        {
            if (IsSeriesInStudy(entry.series, study) && entry.series != null)
            {
                states[entry.series.SeriesInstanceUid] = new DisplayState
                {
                    SeriesUid = entry.series.SeriesInstanceUid,
                    Ww = entry.windowWidth,
                    Wl = entry.windowLevel,
                    WwwlUser = entry.isFlipped,
                    Scale = entry.scale,
                    PanX = entry.offsetX,
                    PanY = entry.offsetY,
                    Rotate = entry.frame,
                    FlipH = entry.isLoading,
                    FlipV = entry.isDirty,
                    Invert = entry.isInverted
                };
            }
        }

        foreach (ViewState view in viewers)
        {
            if (IsSeriesInStudy(view.series, study) && view.series != null)
            {
                states[view.series.SeriesInstanceUid] = new DisplayState
                {
                    SeriesUid = view.series.SeriesInstanceUid,
                    Ww = view.windowWidth,
                    Wl = view.windowLevel,
                    WwwlUser = view.isDragging,
                    Scale = view.zoom,
                    PanX = view.panX,
                    PanY = view.panY,
                    Rotate = view.phase,
                    FlipH = view.isLoaded,
                    FlipV = view.isBusy,
                    Invert = view.isReady
                };
            }
        }
        return states.Values.ToList();
    }

    /// <summary>오버레이 요소의 화면 좌표를 이미지 좌표로 바꿉니다.</summary>
    private bool TryGetElementPoint(UIElement element, ViewState? fallback, string key, double x, double y, out double imageX, out double imageY)
    {
        var filter = new ElementFilter();
        // The outputs are zero whenever the method returns false.
        imageX = imageY = 0d;
        filter.Element = VisualTreeHelper.GetParent(element);
        // The owner is the viewer matched against the element's visual parent. An element without
        // a parent has no owner.
        ViewState? owner = filter.Element == null ? null : viewers.FirstOrDefault(filter.MatchesElement);
        bool hasMapping = elementMappings.TryGetValue(element, out AttachedState? mapping);

        if (owner != null)
        {
            bool sameKey = BuildSeriesKey(owner) == key;
            // sameSize holds when there is no mapping, or when the owner's image pixel size equals
            // the mapping's width and height.
            bool sameSize = !hasMapping
                || (TryGetImagePixelSize(owner, out int width, out int height) && width == mapping!.width && height == mapping.height);
            // The owner's viewport is used when both key and size match, or when no mapping exists
            // at all (&& binds before ||).
            if (sameKey && sameSize || !hasMapping)
                return TryViewportToImage(owner, x, y, out imageX, out imageY);
        }

        // Otherwise the mapping's fit scale inverts the placement. For example, with scale 2 and
        // offsets 10 and 20, point (30, 60) maps to image (10, 20).
        if (hasMapping && TryComputeFitScale(mapping!.left, mapping.top, mapping.width, mapping.height, out double scale, out double offsetX, out double offsetY))
        {
            imageX = (x - offsetX) / scale;
            imageY = (y - offsetY) / scale;
            return true;
        }

        // As a last resort, the fallback view is used only when its series key equals key.
        return fallback != null && BuildSeriesKey(fallback) == key && TryViewportToImage(fallback, x, y, out imageX, out imageY);
    }
}

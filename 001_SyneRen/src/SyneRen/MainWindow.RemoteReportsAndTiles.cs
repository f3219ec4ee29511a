/*
 * Carries state into the predicates, dispatcher callbacks and WPF event handlers that MainWindow's
 * report sync, series cleanup and viewer-cell code use. Each nested class captures a few values,
 * such as a study, a series UID, a frame or the owning window, and exposes methods that serve as
 * delegates over those values. The report classes fill or update Report objects from a study and a
 * server ReportInstance. LoadContext merges shots, views and key images into a report, stores
 * presentation state, can export, and then posts status to the UI thread. CellBuildContext ties
 * one viewer cell's sizing, scrolling and mouse input to MainWindow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Carries one study's report through a server round trip. None of these methods sets a
        /// field. RetrieveServerReport and SaveReport read ServerReportRef, and ApplyReportMetadata
        /// reads SavedReport, so those fields need values before those calls.
        /// </summary>
        private sealed class PendingContext
        {
            public StudyViewModel StudyRecord;
            public Report Report;
            public ClientSettings Server;
            public InstanceRef ServerReportRef;
            public ReportInstance UploadReport;
            public ReportInstance SavedReport;

            internal Task<InstanceRef> FindServerReport()
            {
                // Looks up by the study UID and patient ID of StudyRecord on Server. The fourth
                // argument is null and the token is default.
                return ReportDicom.FindLatestReportAsync(Server, StudyRecord.StudyInstanceUid, StudyRecord.PatientId, null, default);
            }

            internal Task<(ReportInstance, string)> RetrieveServerReport()
            {
                // Returns SendReportAsync's tuple for the instance named by ServerReportRef,
                // scoped to this study and patient.
                return ReportDicom.SendReportAsync(ServerReportRef, StudyRecord.StudyInstanceUid, StudyRecord.PatientId, default);
            }

            internal Task<(bool, string, ReportInstance)> SaveReport()
            {
                // Passes UploadReport with the current server reference and the report's existing
                // series UID. The ReportInstance in the result is the kind of value
                // ApplyReportMetadata expects in SavedReport.
                return ReportDicom.StoreReportAsync(StudyRecord, UploadReport, ServerReportRef, Report.ReportSeriesUid, default);
            }

            internal void ApplyReportMetadata(Report report)
            {
                // Copies version, SOP token, series, author and save time from the stored
                // instance, then clears ReportPendingUpload so the local report no longer counts
                // as waiting for upload.
                report.ReportVersion = SavedReport.Version;
                report.ReportSopUid = SavedReport.Token;
                report.ReportSeriesUid = SavedReport.SeriesInstanceUid;
                report.ReportAuthor = SavedReport.Author;
                report.ReportSavedAt = SavedReport.SavedAt;
                report.ReportPendingUpload = false;
            }
        }

        /// <summary>
        /// Holds the same find-and-retrieve pair as PendingContext, plus the window and study key
        /// that ShowStudy needs to display the retrieved report.
        /// </summary>
        private sealed class ReportSyncContext
        {
            public StudyViewModel Study;
            public MainWindow Window;
            public string Key;
            public ClientSettings Server;
            public InstanceRef ServerReportRef;
            public ReportInstance Report;

            internal Task<InstanceRef> FetchServerReport()
            {
                return ReportDicom.FindLatestReportAsync(Server, Study.StudyInstanceUid, Study.PatientId, null, default);
            }

            internal Task<(ReportInstance, string)> RetrieveServerReport()
            {
                return ReportDicom.SendReportAsync(ServerReportRef, Study.StudyInstanceUid, Study.PatientId, default);
            }

            internal void ShowStudy()
            {
                // Both flags go to ApplyStudyUpdate as true. Report is whatever the caller put
                // there, and it may be unset.
                Window.ApplyStudyUpdate(Key, Study, Report, true, true);
            }
        }

        /// <summary>
        /// Copies a server ReportInstance onto a local Report, optionally with study identity.
        /// </summary>
        private sealed class RefreshContext
        {
            public StudyViewModel Study;
            public ReportInstance Report;

            internal void CopyReportFields(Report report)
            {
                // Study is optional. When it is null, the report keeps its existing study and
                // patient identity and only the report content is refreshed.
                if (Study != null)
                {
                    report.StudyInstanceUid = Study.StudyInstanceUid;
                    report.PatientName = Study.PatientName;
                    report.PatientId = Study.PatientId;
                    report.StudyDate = Study.StudyDate;
                    report.StudyDescription = Study.StudyDescription;
                    report.Modality = Study.Modality;
                }
                // A deleted server report clears the rich documents and the calculation, and puts
                // GetString15() into the text fields instead of converting Findings and
                // Impression.
                report.FindingsDoc = Report.Deleted ? null : Report.Findings;
                report.ImpressionDoc = Report.Deleted ? null : Report.Impression;
                // For a live report, the plain-text fields are derived from the FlowDocuments, so
                // both forms carry the same content.
                report.Findings = Report.Deleted ? StringTable.GetString15() : FlowDocumentConverter.ToPlainText(Report.Findings);
                report.Impression = Report.Deleted ? StringTable.GetString15() : FlowDocumentConverter.ToPlainText(Report.Impression);
                report.ReportCalc = Report.Deleted ? null : Report.Calc;
                report.ReportVersion = Report.Version;
                report.ReportSopUid = Report.Token;
                report.ReportSeriesUid = Report.SeriesInstanceUid;
                report.ReportAuthor = Report.Author;
                report.ReportSavedAt = Report.SavedAt;
                report.ReportPendingUpload = false;
                // ReportRev is incremented on every call, including calls for a deleted report and
                // calls where the version did not change.
                report.ReportRev++;
                // Editor and edit time take the server author and save time.
                report.ReportEditor = Report.Author;
                report.ReportEditedAt = Report.SavedAt;
                // A null Creator leaves ReportCreator as it was. An empty Creator clears it to
                // null, and any other value replaces it.
                if (Report.Creator != null)
                {
                    report.ReportCreator = Report.Creator.Length == 0 ? null : Report.Creator;
                }
            }
        }

        private sealed class StudyLookupContext
        {
            public ReportInstance Report;

            internal bool MatchesStudy(StudyViewModel study)
            {
                // Plain string equality, so the match is ordinal and case-sensitive.
                return study.StudyInstanceUid == Report.StudyInstanceUid;
            }
        }

        /// <summary>
        /// Links the spine label settings window to its owning MainWindow.
        /// </summary>
        private sealed class SettingsContext
        {
            public MainWindow Owner;
            public SettingsWindow2 SpineLabelWindow;

            internal void SetCurrentSpineLabel(string label)
            {
                Owner.currentSpineLabel = label;
                // Stores the chosen label, then shows it in the status bar. Two text variants that
                // embed the label go to Localizer.Choose.
                Owner.statusText.Text = Localizer.Choose(StringTable.GetString325() + label + StringTable.StartLabelSuffix(), StringTable.StartLabelPrefixAlt() + label);
            }

            internal void ApplySettings()
            {
                Owner.ApplyToolColor(SpineLabelWindow.Settings);
                // The check is skipped when no label is set. A label that is set but no longer in
                // the edited list falls back to the settings' Start label, and that label is
                // selected in the window.
                if (Owner.currentSpineLabel != null && UserSettings.IndexOfLabel(SpineLabelWindow.Settings.GetLabels(), Owner.currentSpineLabel) < 0)
                {
                    Owner.currentSpineLabel = SpineLabelWindow.Settings.Start;
                    SpineLabelWindow.SelectStart(Owner.currentSpineLabel);
                }
            }

            internal void OnSpineLabelClosed(object sender, EventArgs e)
            {
                // Drops the owner's reference to the closed window. If the spine label tool was
                // active, it switches to Select and refreshes the toolbar.
                Owner.SpineLabelSettingsWindow = null;
                if (Owner.activeTool == Tool.SpineLabel)
                {
                    Owner.activeTool = Tool.Select;
                    Owner.RefreshToolbar();
                }
            }
        }

        private sealed class ExcludedPathFilter
        {
            public HashSet<string> ExcludedPaths;

            internal bool IsExcluded(string path)
            {
                // The path is normalized with ToSeriesKey before the lookup, so ExcludedPaths must
                // hold keys in that same form.
                return ExcludedPaths.Contains(MainWindow.ToSeriesKey(path));
            }
        }

        private sealed class SeriesFilter
        {
            public DicomSeries Series;

            internal bool HasSeries(StudyViewModel study)
            {
                // Tests whether this series object is in the study's Series collection.
                return study.Series.Contains(Series);
            }
        }

        private sealed class ShotKeyMatcher
        {
            public string ExpectedKey;

            internal bool MatchesKey(StudyViewModel study)
            {
                // Compares the key built by StudyKey for the study with the expected key, using
                // ordinal string equality.
                return MainWindow.StudyKey(study) == ExpectedKey;
            }
        }

        private sealed class SeriesRemap
        {
            public DicomSeries Series;

            internal bool MatchesSeriesUid(DisplayState view)
            {
                return view.SeriesUid == Series.SeriesInstanceUid;
            }
        }

        private sealed class ShotRemapContext
        {
            public HashSet<string> ViewUids;
            public Func<DisplayState, bool> Predicate;

            internal bool IsInViewUids(DisplayState view)
            {
                // A view matches when its series UID is in ViewUids.
                return ViewUids.Contains(view.SeriesUid);
            }
        }

        /// <summary>
        /// Holds what one store-and-refresh pass needs: the study, the shots, views and key images
        /// to merge into its report, and the inputs for storing, exporting and status that
        /// SaveAndRefreshAsync uses.
        /// </summary>
        private sealed class LoadContext
        {
            public StudyViewModel Study;
            public List<Shot> Shots;
            public MainWindow Window;
            public List<DisplayState> Views;
            public List<KeyImage> KeyImageFrames;
            public bool IsAlreadyStored;
            public StudyViewModel StudyToStore;
            public Report ReportToStore;
            public string Name;
            public bool ExportAfterStore;
            public int ItemCount;
            public string SharedStatusText;

            internal void FillReport(Report report)
            {
                // One NewItemFilter serves both merges. Each set is filled just before its Where,
                // so IsNewShot and IsNewView see the right keys.
                var filter = new NewItemFilter();
                filter.Parent = this;
                report.StudyInstanceUid = Study.StudyInstanceUid;
                report.PatientName = Study.PatientName;
                report.PatientId = Study.PatientId;
                report.StudyDate = Study.StudyDate;
                report.StudyDescription = Study.StudyDescription;
                report.Modality = Study.Modality;
                // Collects the keys of the incoming shots through a cached ShotKeyOf delegate.
                filter.ShotKeys = new HashSet<string>(Shots.Select(DelegateCache.Instance.ShotKeyOf));
                // An existing shot is kept only if no incoming shot has its key and the window has
                // neither excluded nor hidden that key. ToList fixes the result before
                // report.Shots is replaced.
                List<Shot> keptShots = report.Shots.Where(filter.IsNewShot).ToList();
                // Incoming shots come first, then the kept ones. For example, incoming keys {A,B}
                // and existing keys {B,C} give A, B (the incoming one), then C if C is not
                // excluded or hidden.
                report.Shots = Shots.Concat(keptShots).ToList();
                filter.ViewUids = new HashSet<string>(Views.Select(DelegateCache.Instance.DisplayStateSeriesUid));
                // Views merge in the same way by series UID, with incoming views first. Existing
                // views are not checked against the exclusion or hidden lists.
                report.Views = Views.Concat(report.Views.Where(filter.IsNewView)).ToList();
                // Key images are replaced entirely by the window's filtered list for this study.
                report.KeyImages = Window.FilterKeyImages(Study, KeyImageFrames);
            }

            internal bool HasSeriesUid(string seriesUid)
            {
                var filter = new SeriesUidFilter();
                filter.SeriesUid = seriesUid;
                // True when any series in the study has exactly this UID.
                return Study.Series.Any(filter.MatchesSeriesUid);
            }

            internal bool HasSeriesPrefix(string path)
            {
                var filter = new SeriesPathFilter();
                filter.Path = path;
                // True when the path begins with one of the study's series UIDs followed by the
                // separator. A path that is only a bare UID does not match.
                return Study.Series.Any(filter.PathStartsWithSeries);
            }

            internal async Task SaveAndRefreshAsync()
            {
                // status carries the text and the error through every step and into both
                // dispatcher callbacks.
                var status = new StatusContext();
                status.Parent = this;
                status.Error = null;
                // When the study is already stored, nothing is stored and only a busy text is set.
                // Error stays null in that case.
                if (IsAlreadyStored)
                {
                    status.StatusText = Localizer.Choose(StringTable.SaveBusyText(), StringTable.SaveBusyTextAlt());
                }
                else
                {
                    try
                    {
                        (string, string) result = await PresentationStateBuilder.StoreAsync(StudyToStore, ReportToStore, default);
                        // Item1 becomes the status text and Item2 the error. A null Item2 skips
                        // the StoreWorkSop step below.
                        status.StatusText = result.Item1;
                        status.Error = result.Item2;
                    }
                    catch (Exception ex)
                    {
                        // An exception becomes status text only. Error stays null, so StoreWorkSop
                        // is not called.
                        status.StatusText = Localizer.Choose(StringTable.SaveErrorPrefix(), StringTable.SaveErrorPrefixAlt()) + ex.Message;
                    }
                }
                // Only a non-null error reaches StoreWorkSop on the UI thread. Any exception from
                // that Invoke is dropped, so export and the final status still run.
                if (status.Error != null)
                {
                    try
                    {
                        Window.Dispatcher.Invoke(new Action(status.ApplyStatusToWindow));
                    }
                    catch
                    {
                    }
                }
                // Export runs whatever happened to the store, including when the store was skipped
                // or threw.
                if (ExportAfterStore)
                {
                    try
                    {
                        string exported = AppPaths.ExportStudy(StudyToStore, ReportToStore);
                        if (!string.IsNullOrEmpty(exported))
                        {
                            // The export path is appended to the status text after the
                            // GetString181() separator only when ExportStudy returns a non-empty
                            // path.
                            status.StatusText = status.StatusText + StringTable.GetString181() + exported;
                        }
                    }
                    catch (Exception ex)
                    {
                        // An export failure adds its message to the existing status instead of
                        // replacing it.
                        status.StatusText = status.StatusText + Localizer.Choose(StringTable.ExportErrorPrefix(), StringTable.ExportErrorPrefixAlt()) + ex.Message;
                    }
                }
                // Dispatcher.Invoke runs synchronously on the UI thread, so the status bar is set
                // before this task completes.
                Window.Dispatcher.Invoke(new Func<string>(status.BuildStatusText));
            }
        }

        private sealed class NewItemFilter
        {
            public HashSet<string> ShotKeys;
            public HashSet<string> ViewUids;
            public LoadContext Parent;

            internal bool IsNewShot(Shot shot)
            {
                // The checks run in order and stop at the first failure: the key must not be among
                // the incoming shots, must not be in excludedStudyUids, and must not be hidden.
                return !ShotKeys.Contains(shot.ShotKey) && !Parent.Window.excludedStudyUids.Contains(shot.ShotKey) && !Parent.Window.IsHiddenKey(shot.ShotKey);
            }

            internal bool IsNewView(DisplayState view)
            {
                return !ViewUids.Contains(view.SeriesUid);
            }
        }

        private sealed class SeriesUidFilter
        {
            public string SeriesUid;

            internal bool MatchesSeriesUid(DicomSeries series)
            {
                return series.SeriesInstanceUid == SeriesUid;
            }
        }

        private sealed class SeriesPathFilter
        {
            public string Path;

            internal bool PathStartsWithSeries(DicomSeries series)
            {
                // Ordinal prefix test of the UID plus the separator, so a UID that merely begins
                // another UID does not match.
                return Path.StartsWith(series.SeriesInstanceUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }
        }

        private sealed class StatusContext
        {
            public string Error;
            public string StatusText;
            public LoadContext Parent;

            internal void ApplyStatusToWindow()
            {
                // Passes the pass's Name and the store error to the window.
                Parent.Window.StoreWorkSop(Parent.Name, Error);
            }

            internal string BuildStatusText()
            {
                // The status reads: item count, separator, shared text, GetString181(), then this
                // pass's text. Both variants go to Localizer.Choose, and the chosen one is shown
                // and returned.
                string text = Localizer.Choose(
                    $"{StringTable.PageStatusPrefix()}{Parent.ItemCount}{StringTable.PageStatusSeparator()}{Parent.SharedStatusText}{StringTable.GetString181()}{StatusText}",
                    $"{StringTable.PageStatusPrefixAlt()}{Parent.ItemCount}{StringTable.PageStatusSeparatorAlt()}{Parent.SharedStatusText}{StringTable.GetString181()}{StatusText}");
                Parent.Window.statusText.Text = text;
                return text;
            }
        }

        private sealed class ClearContext
        {
            public StudyViewModel Study;
            public HashSet<string> ExcludedPaths;

            /// <summary>
            /// Keeps the report's study identity but gives it new, empty Shots and Views lists, so
            /// no earlier shot or display state survives.
            /// </summary>
            internal void ResetReportFields(Report report)
            {
                report.StudyInstanceUid = Study.StudyInstanceUid;
                report.PatientName = Study.PatientName;
                report.PatientId = Study.PatientId;
                report.StudyDate = Study.StudyDate;
                report.StudyDescription = Study.StudyDescription;
                report.Modality = Study.Modality;
                report.Shots = new List<Shot>();
                report.Views = new List<DisplayState>();
            }

            internal bool IsExcludedPath(string path)
            {
                // Paths that start with the GetString347() marker lose their first two characters
                // before normalizing. Other paths are normalized as they are.
                string key = path.StartsWith(StringTable.GetString347(), StringComparison.Ordinal) ? path.Substring(2) : path;
                return ExcludedPaths.Contains(MainWindow.ToSeriesKey(key));
            }

            internal bool HasSeriesPath(string seriesUid)
            {
                var matcher = new SeriesUidMatcher2();
                matcher.SeriesUid = seriesUid;
                // True when any series in the study has exactly this UID.
                return Study.Series.Any(matcher.MatchesSeriesUidValue);
            }

            internal bool HasSeriesPrefixPath(string path)
            {
                var matcher = new SeriesPathMatcher();
                matcher.Path = path;
                // Same prefix rule as SeriesPathFilter: the UID followed by the separator,
                // compared ordinally.
                return Study.Series.Any(matcher.PathStartsWithSeriesPrefix);
            }
        }

        private sealed class ActiveSeriesMatcher
        {
            public ViewState View;

            internal bool IsActiveSeriesPath(string path)
            {
                // Matches when the path begins with the active series UID plus the separator, or
                // contains that UID anywhere. The second test accepts any path where the UID
                // appears as a substring.
                return path.StartsWith(View.series.SeriesInstanceUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal) || path.Contains(View.series.SeriesInstanceUid);
            }
        }

        private sealed class SeriesUidMatcher2
        {
            public string SeriesUid;

            internal bool MatchesSeriesUidValue(DicomSeries series)
            {
                return series.SeriesInstanceUid == SeriesUid;
            }
        }

        private sealed class SeriesPathMatcher
        {
            public string Path;

            internal bool PathStartsWithSeriesPrefix(DicomSeries series)
            {
                return Path.StartsWith(series.SeriesInstanceUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Matches frames, tiles and annotation keys that belong to the series UID being forgotten.
        /// The predicate fields hold the key delegates so repeated Any calls reuse them.
        /// </summary>
        private sealed class ForgetContext
        {
            public string SeriesUid;
            public Func<string, bool> FrameKeyPredicate;
            public Func<string, bool> TileKeyPredicate;

            internal bool MatchesFrameSeries(ViewState view)
            {
                // A frame whose series has the UID matches at once. A null view falls through to
                // the next check and returns false, unless SeriesUid itself is null, in which case
                // the first comparison is already true.
                if (view?.series?.SeriesInstanceUid == SeriesUid)
                    return true;
                if (view == null)
                    return false;
                // Otherwise any overlay key with the UID-plus-separator prefix counts. ??= builds
                // the delegate on first use and keeps it in FrameKeyPredicate.
                return view.overlays.Keys.Any(FrameKeyPredicate ??= PathMatchesSeries);
            }

            internal bool PathMatchesSeries(string key)
            {
                return key.StartsWith(SeriesUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }

            internal bool MatchesTileSeries(SeriesEntry entry)
            {
                if (entry.series?.SeriesInstanceUid == SeriesUid)
                    return true;
                // Tiles follow the same rule. The tile's series may be null, but the entry and its
                // overlays are dereferenced directly.
                return entry.overlays.Keys.Any(TileKeyPredicate ??= PathMatchesSeriesPrefix);
            }

            internal bool PathMatchesSeriesPrefix(string key)
            {
                return key.StartsWith(SeriesUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }

            internal bool IsSeriesOrNested(string key)
            {
                // Also accepts keys that carry the GetString347() marker in front of the series
                // prefix.
                return key.StartsWith(SeriesUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal)
                    || key.StartsWith(StringTable.GetString347() + SeriesUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }

            internal bool StartsWithSeries(string key)
            {
                return key.StartsWith(SeriesUid + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }
        }

        private sealed class ForgetStudyContext
        {
            public StudyViewModel Study;
            public Func<KeyValuePair<DicomSeries, CachedSeries>, bool> Predicate;

            internal bool MatchesStudyEntry(KeyValuePair<DicomSeries, CachedSeries> entry)
            {
                // Compares the cached entry's study by reference, so a different StudyViewModel
                // with the same UID does not match.
                return ReferenceEquals(entry.Value.Study, Study);
            }
        }

        private sealed class ForgetSeriesContext
        {
            public string Prefix;

            internal bool StartsWithPrefix(string key)
            {
                // Ordinal test that the key begins with Prefix plus the separator.
                return key.StartsWith(Prefix + StringTable.SeriesKeySeparator(), StringComparison.Ordinal);
            }
        }

        private sealed class SeriesEqualityFilter
        {
            public DicomSeries Series;

            internal bool MatchesSeries(DicomSeries series)
            {
                // Compares by UID, so distinct DicomSeries objects for the same series match.
                return series.SeriesInstanceUid == Series.SeriesInstanceUid;
            }
        }

        private sealed class LayoutMatchContext
        {
            public SeriesEntry Tile;

            internal bool MatchesTileEntry((string, Dictionary<string, List<Annotation>>, ViewState) entry)
            {
                // Matches the layout entry whose annotation dictionary is the same object as the
                // tile's overlays. A different dictionary with equal contents does not match.
                return ReferenceEquals(entry.Item2, Tile.overlays);
            }
        }

        private sealed class SeriesFrameFilter
        {
            public string SeriesUid;

            internal bool SeriesMatchesFrame(ViewState view)
            {
                // A frame with no series yields null, which matches only when SeriesUid is null.
                return view.series?.SeriesInstanceUid == SeriesUid;
            }
        }

        private sealed class PanelMatchContext
        {
            public string SeriesUid;

            internal bool MatchesSeriesRecord(DicomSeries series)
            {
                return series.SeriesInstanceUid == SeriesUid;
            }
        }

        private sealed class ElementFilter
        {
            public DependencyObject Element;

            internal bool MatchesElement(ViewState view)
            {
                // Finds the view whose canvas is exactly this element, by reference.
                return ReferenceEquals(view.canvas, Element);
            }
        }

        private sealed class SeriesKeyContext
        {
            public string SeriesUid;

            internal bool MatchesViewSeries(DisplayState view)
            {
                return view.SeriesUid == SeriesUid;
            }
        }

        private sealed class KeyBundleClosure
        {
            public StudyViewModel Study;
            public Func<KeyValuePair<DicomSeries, CachedSeries>, bool> Predicate;

            internal bool MatchesStudyOwner(KeyValuePair<DicomSeries, CachedSeries> entry)
            {
                // Compares the owning study by reference, not by UID.
                return ReferenceEquals(entry.Value.Study, Study);
            }
        }

        private sealed class FrameRefreshContext
        {
            public string ShotKey;
            public ViewState Frame;
            public MainWindow Window;
            public string Path;

            internal bool MatchesShotKey(Shot shot)
            {
                return shot.ShotKey == ShotKey;
            }

            internal void RefreshFrameIfKeyMatches()
            {
                // Both conditions are checked at call time. A frame that has since moved to
                // content with another key, or a path already in completedKeys, is skipped.
                if (MainWindow.BuildSeriesKey(Frame) == ShotKey && !Window.completedKeys.Contains(Path))
                {
                    Window.RefreshAnnotations(Frame);
                }
            }
        }

        private sealed class FrameIndexFilter
        {
            public ViewState Frame;
            public int Index;

            internal bool MatchesFrameIndex(KeyImage2 keyImage)
            {
                // Passes the frame's series, its current imageIndex and Index to IsSameKeyImage.
                return MainWindow.IsSameKeyImage(keyImage, Frame.series, Frame.imageIndex, Index);
            }
        }

        private sealed class FrameRangeFilter
        {
            public ViewState Frame;
            public int StartIndex;
            public int EndIndex;

            internal bool MatchesFrameRange(KeyImage2 keyImage)
            {
                // Passes the frame's series with StartIndex and EndIndex to IsSameKeyImage.
                return MainWindow.IsSameKeyImage(keyImage, Frame.series, StartIndex, EndIndex);
            }
        }

        private sealed class BookmarkClickHandler
        {
            public MainWindow Window;
            public DragState Bookmark;

            internal void OnBookmarkSelected(object sender, EventArgs e)
            {
                // Hands the captured bookmark to FinishMeasureDialog when the selection event
                // fires.
                Window.FinishMeasureDialog(Bookmark);
            }
        }

        private sealed class ClearKeyImagesHandler
        {
            public StudyViewModel Study;
            public MainWindow Window;

            internal void OnClearKeyImagesClick(object sender, RoutedEventArgs e)
            {
                // Whether any key image was saved is read before Clear, because afterwards the
                // list is empty and the note could no longer be chosen.
                bool hadSaved = Study.KeyImages.Any(DelegateCache.Instance.IsSavedOf);
                Study.KeyImages.Clear();
                Window.RefreshAllLabels();
                // The saved-images note is appended only when at least one cleared image was
                // saved. Otherwise GetString15() is appended.
                Window.statusText.Text = Localizer.Choose(StringTable.KeyImagesClearedText(), StringTable.KeyImagesClearedTextAlt())
                    + (hadSaved ? Localizer.Choose(StringTable.SavedKeyImagesNote(), StringTable.SavedKeyImagesNoteAlt()) : StringTable.GetString15());
            }
        }

        private sealed class RebuildContext
        {
            public MainWindow Window;
            public List<ViewState> Frames;

            internal bool HasUnlistedFrame(ViewState view)
            {
                // True for frames that show a series but are not in Frames. Frames with no series
                // never count.
                return view.series != null && !Frames.Contains(view);
            }
        }

        private sealed class FrameTileFilter
        {
            public ViewState Frame;
            public RebuildContext Filter;

            internal bool MatchesFrameTile(SeriesEntry entry)
            {
                // Matches by reference. A frame with no series matches no tile, not even one whose
                // series is also null.
                return Frame.series != null && ReferenceEquals(entry.series, Frame.series);
            }
        }

        private sealed class SeriesItemContext
        {
            public string Text2;
            public FrameTileFilter Filter;

            internal bool MatchesTileText(SeriesEntry entry)
            {
                // Reaches the window through FrameTileFilter's RebuildContext, then compares the
                // tile's resolved label text with Text2.
                return Filter.Filter.Window.ResolveLabelText(entry) == Text2;
            }
        }

        private sealed class PendingTileContext
        {
            public MeasureRecord Hub;

            /// <summary>
            /// Each UID test below also matches a different DicomSeries object for the same series,
            /// while each reference test does not. Each of these tests dereferences Hub.series.
            /// </summary>
            internal bool IsSameSeriesObject(DicomSeries series)
            {
                return ReferenceEquals(series, Hub.series);
            }

            internal bool IsSameSeriesUid(DicomSeries series)
            {
                return series.SeriesInstanceUid == Hub.series.SeriesInstanceUid;
            }

            internal bool IsSelectedSeriesObject(DicomSeries series)
            {
                return ReferenceEquals(series, Hub.series);
            }

            internal bool IsSelectedSeriesUidMatch(DicomSeries series)
            {
                return series.SeriesInstanceUid == Hub.series.SeriesInstanceUid;
            }
        }

        private sealed partial class CellBuildContext
        {
            /// <summary>
            /// Holds one viewer cell's controls and frame. Its handlers are attached to those
            /// controls and forward input and layout changes to Owner.
            /// </summary>
            public Grid Container;
            public Canvas Canvas;
            public TextBlock TopLeftLabel;
            public TextBlock TopRightLabel;
            public TextBlock BottomLeftLabel;
            public TextBlock BottomRightLabel;
            public ViewState Frame;
            public MainWindow Owner;
            public ScrollBar FrameScrollBar;

            internal void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Zero sizes from a container that is not yet measured or is collapsed are
                // ignored, so the canvas keeps its last size.
                if (Container.ActualWidth > 0d)
                {
                    Canvas.Width = Container.ActualWidth;
                }
                if (Container.ActualHeight > 0d)
                {
                    Canvas.Height = Container.ActualHeight;
                }
            }

            internal void OnCanvasLoaded(object sender, RoutedEventArgs e)
            {
                // On load the container size is copied without the zero check.
                Canvas.Width = Container.ActualWidth;
                Canvas.Height = Container.ActualHeight;
            }

            internal void OnLabelsSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Scale is measured against 1000x700 and capped at 1. For example, a 500x700 cell
                // gives scale 0.5, font 11 and margin 4. A 300x200 cell gives scale about 0.286,
                // and its font of 6.3 is raised to the floor of 10.
                double scale = Math.Min(1d, Math.Min(e.NewSize.Width / 1000d, e.NewSize.Height / 700d));
                double fontSize = Math.Max(10d, Math.Round(22d * scale, 1));
                foreach (TextBlock label in new[] { TopLeftLabel, TopRightLabel, BottomLeftLabel, BottomRightLabel })
                {
                    label.FontSize = fontSize;
                    label.Margin = new Thickness(Math.Max(4d, 8d * scale));
                }
                // Each bottom label gets half the width minus 12, but at least 40. For example, a
                // 500-wide cell gives 238.
                double maxWidth = Math.Max(40d, e.NewSize.Width / 2d - 12d);
                BottomLeftLabel.MaxWidth = maxWidth;
                BottomRightLabel.MaxWidth = maxWidth;
            }

            internal void OnFrameSizeChanged(object sender, SizeChangedEventArgs e)
            {
                // Passes the previous and new sizes so the slot's elements can be rescaled in
                // proportion.
                MainWindow.RescaleSlotElements(Frame, e.PreviousSize, e.NewSize);
            }

            internal void OnScrollChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
            {
                // Scroll changes do nothing for an empty frame, while tracking, or during
                // playback.
                if (Frame.series == null)
                    return;
                if (Frame.isTracking)
                    return;
                if (Owner.IsPlaybackActive)
                    return;
                int index = (int)Math.Round(FrameScrollBar.Value);
                // When isDirtyFlag is set, the bar is read inverted. For example, with Maximum 9,
                // a value of 2 becomes index 7.
                if (Frame.isDirtyFlag)
                {
                    index = (int)Math.Round(FrameScrollBar.Maximum) - index;
                }
                int frames = MainWindow.GetFrameCount(Frame);
                // Cine series, and single-image series with several frames, scroll through frames.
                // The index goes as the third argument, with null for the image index.
                if ((Frame.series.IsCine || Frame.series.Count <= 1) && frames > 1)
                {
                    index = Math.Clamp(index, 0, frames - 1);
                    // An unchanged index is skipped unless isCancelled is set, in which case the
                    // same frame is applied again.
                    if (index == Frame.trackIndex && !Frame.isCancelled)
                        return;
                    if (Owner.CursorPatientPoint != null)
                    {
                        Owner.ResetViewportOverlays();
                    }
                    // frameCount is updated before the frame is applied.
                    Frame.frameCount = frames;
                    Owner.ApplyFrameAsync(Frame, null, index, true);
                    return;
                }
                // A single image with at most one frame has nothing to scroll.
                if (Frame.series.Count <= 1)
                    return;
                index = Math.Clamp(index, 0, Frame.series.Count - 1);
                // Image scrolling is clamped to the series count and skips an unchanged index in
                // the same way as frame scrolling.
                if (index == Frame.imageIndex && !Frame.isCancelled)
                    return;
                if (Owner.CursorPatientPoint != null)
                {
                    Owner.ResetViewportOverlays();
                }
                Owner.ApplyFrameAsync(Frame, index, null, true);
            }

            internal void OnTileMouseDown(object sender, MouseButtonEventArgs e)
            {
                // Only the middle button goes to HandleMouseDown from this handler.
                if (e.ChangedButton == MouseButton.Middle)
                {
                    Owner.HandleMouseDown(Frame, e);
                }
            }

            internal void OnTileLeftButtonDown(object sender, MouseButtonEventArgs e)
            {
                Owner.HandleMouseDown(Frame, e);
            }

            internal void OnTileDoubleClick(object sender, MouseButtonEventArgs e)
            {
                // Only a double click reaches HandleCellLeftClick.
                if (e.ClickCount == 2)
                {
                    Owner.HandleCellLeftClick(Frame, e);
                }
            }

            internal void OnTileRightButtonDown(object sender, MouseButtonEventArgs e)
            {
                // While a dialog is open, a right click only shows a notice and is marked handled.
                if (Owner.IsDialogOpen)
                {
                    Owner.statusText.Text = Localizer.Choose(StringTable.DialogOpenText(), StringTable.DialogOpenTextAlt());
                    e.Handled = true;
                    return;
                }
                // Makes this cell the current one before any tool or drag handling.
                Owner.ApplyCellState(Frame.slotIndex);
                // With the angle tool active or points still pending, a right click cancels the
                // tool selection instead of starting a drag.
                if (Owner.activeTool == Tool.Angle || Owner.pendingPoints.Count > 0)
                {
                    Owner.ResetToolSelection();
                    e.Handled = true;
                    return;
                }
                // Records the pane and the press point relative to frameBorder, starts
                // IsRightDragWwwc as false, and seeds LastDragPoint with the press point.
                Owner.RightPressPane = Frame;
                Owner.RightPressPoint = e.GetPosition(Frame.frameBorder);
                Owner.IsRightDragWwwc = false;
                Owner.LastDragPoint = Owner.RightPressPoint;
                Owner.DragPane = Frame;
                // Capturing the mouse sends later moves and the release to frameBorder even when
                // the pointer leaves the cell.
                Frame.frameBorder.CaptureMouse();
                e.Handled = true;
            }

            internal void OnTileMouseMove(object sender, MouseEventArgs e)
            {
                Owner.HandleMouseMove(Frame, e);
            }

            internal void OnTileLeftButtonUp(object sender, MouseButtonEventArgs e)
            {
                Owner.HandleMouseUpAsync(Frame, e);
            }
        }
    }
}

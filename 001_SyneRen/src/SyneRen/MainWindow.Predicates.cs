/*
 * Holds the small helper types behind the main window's lists, popups, hover effects and report
 * saving, plus the handler that places a downloaded PACS study into a viewer. DelegateCache keeps
 * one shared instance whose methods act as predicates and selectors over studies, series, shots
 * and annotations. The context classes each carry a few values, such as a patient id, the owning
 * window, a record or a border, into an event handler or filter. ReportFiller copies the editor
 * state into a Report and raises its revision. OnPacsStudyDownloaded chooses a starting viewer in
 * rotation and then loads the folder there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// One undoable step; Revert and Description start as null! so whoever creates an entry
        /// must set both before it is listed or reverted.
        /// </summary>
        private sealed class UndoEntry
        {
            public UndoKind Kind;
            public ImageHandle? Target;
            public int Position;
            public long Stamp;
            public Action Revert = null!;
            public string Description = null!;
        }

        /// <summary>
        /// The lambdas of the window that capture nothing, kept in one shared instance so each
        /// delegate is made once. GroupKeySelector caches the group-key delegate itself.
        /// </summary>
        private sealed class DelegateCache
        {
            /// <summary>
            /// The methods are instance members, so this one object lets them be passed as method
            /// groups, as CountSpineLabels does with IsKindMatch.
            /// </summary>
            public static readonly DelegateCache Instance = new DelegateCache();
            /// <summary>
            /// This field is static and writable, not readonly, and stays null until something
            /// assigns it.
            /// </summary>
            public static Func<KeyValuePair<string, List<Annotation>>, string> GroupKeySelector;

            // Spine labels are the annotations whose kind is the spine-label comment.
            private static bool IsSpineLabel(string kind) => kind == StringTable.GetString330();

            internal void ResetStoreStatistics() => CStoreService.ResetStatistics();
            /// <summary>
            /// IsKindMatch and IsKindMatchC are identical; both test the comment field, while the
            /// qualified Imaging annotation below is tested on Kind.
            /// </summary>
            internal bool IsKindMatch(Annotation a) => IsSpineLabel(a.comment);
            internal bool IsKindMatchC(Annotation a) => IsSpineLabel(a.comment);
            internal bool IsSavedSpineLabel(global::Imaging.Annotation a) => IsSpineLabel(a.Kind);
            /// <summary>
            /// Counts over shot.Items, so a shot with no items gives 0.
            /// </summary>
            internal int CountSavedSpineLabels(Shot shot) => shot.Items.Count(a => IsSpineLabel(a.Kind));
            internal int CountSpineLabels(List<Annotation> list) => list.Count(IsKindMatch);
            /// <summary>
            /// IsNonEmptyText, IsNonEmptyB, IsNonEmptyC and HasText behave the same: "  " passes
            /// them but fails IsNonBlank, and null or "" fails all five.
            /// </summary>
            internal bool IsNonEmptyText(string s) => !string.IsNullOrEmpty(s);
            internal bool IsNonEmptyB(string s) => !string.IsNullOrEmpty(s);
            internal bool IsNonEmptyC(string s) => !string.IsNullOrEmpty(s);
            internal bool HasText(string s) => !string.IsNullOrEmpty(s);
            internal bool IsNonBlank(string s) => !string.IsNullOrWhiteSpace(s);
            /// <summary>
            /// A null series gives false instead of throwing, and so does a Count of 0 or 1.
            /// </summary>
            internal bool IsMultiFrameSeries(DicomSeries s) => s != null && s.Count > 1;
            internal bool IsNotNullView(ViewState v) => v != null;
            /// <summary>
            /// Returns the view's own dictionary reference, so a caller that changes it changes the
            /// view's overlays.
            /// </summary>
            internal Dictionary<string, List<Annotation>> ViewOverlays(ViewState v) => v.overlays;
            internal Dictionary<string, List<Annotation>> EntryOverlays(SeriesEntry e) => e.overlays;
            internal string ShotKeyOf(Shot s) => s.ShotKey;
            internal string DisplayStateSeriesUid(DisplayState v) => v.SeriesUid;
            internal bool IsSavedOf(KeyImage2 k) => k.IsSaved;
            internal bool IsUnsaved(KeyImage2 k) => !k.IsSaved;
            internal bool IsNotVideoStudyB(StudyViewModel s) => !s.IsVideoStudy;
            internal bool IsNotVideoStudyC(StudyViewModel s) => !s.IsVideoStudy;
            internal IEnumerable<DicomSeries> StudySeries(StudyViewModel s) => s.Series;
            internal string StudyUidOfStudy(StudyViewModel s) => s.StudyInstanceUid;
            internal string GroupKeyOf(KeyValuePair<string, List<Annotation>> pair) => pair.Key;
            internal IEnumerable<DicomInstance> SeriesInstances(DicomSeries s) => s.Instances;
            internal IEnumerable<Annotation> EntryItems(KeyValuePair<string, List<Annotation>> pair) => pair.Value;
            /// <summary>
            /// A null shape fails both is tests and gives false; Line and every other shape type
            /// give false too.
            /// </summary>
            internal bool IsPolyShape(System.Windows.Shapes.Shape s) => s is System.Windows.Shapes.Polygon || s is System.Windows.Shapes.Polyline;
            /// <summary>
            /// Keeps the line together with its coordinates, so a query can read the values and
            /// still reach the shape.
            /// </summary>
            internal (System.Windows.Shapes.Line, double, double, double, double) LineEndpoints(System.Windows.Shapes.Line l) => (l, l.X1, l.Y1, l.X2, l.Y2);
            /// <summary>
            /// Canvas.GetLeft and GetTop return NaN for an element whose position was never set, so
            /// callers can get NaN here.
            /// </summary>
            internal (System.Windows.Controls.TextBlock, double, double, string) TextBlockPlacement(System.Windows.Controls.TextBlock t)
                => (t, System.Windows.Controls.Canvas.GetLeft(t), System.Windows.Controls.Canvas.GetTop(t), t.Text);
            internal bool IsNotExternalVideo(DicomSeries s) => !s.IsExternalVideo;
            internal bool IsNotExternalVideoB(DicomSeries s) => !s.IsExternalVideo;
            internal bool IsNotExternalVideoC(DicomSeries s) => !s.IsExternalVideo;
            /// <summary>
            /// False when either flag is set, so a cine series that is not external video is still
            /// excluded.
            /// </summary>
            internal bool IsNotExternalOrCine(DicomSeries s) => !s.IsExternalVideo && !s.IsCine;
            internal bool HasNoItems(Shot s) => s.Items.Count == 0;
            /// <summary>
            /// ItemCount, ItemCountB, ItemTotal, ItemNumber and ItemQuantity all return the same
            /// value, shot.Items.Count.
            /// </summary>
            internal int ItemCount(Shot s) => s.Items.Count;
            internal int ItemCountB(Shot s) => s.Items.Count;
            internal int ItemTotal(Shot s) => s.Items.Count;
            internal int ItemNumber(Shot s) => s.Items.Count;
            internal int ItemQuantity(Shot s) => s.Items.Count;
            internal string StudyUidOfRecord(StudyRecord r) => r.StudyInstanceUid;
            /// <summary>
            /// Groups made by GroupBy always hold at least one element; an empty grouping would
            /// make First throw.
            /// </summary>
            internal StudyRecord FirstRecordOfGroup(IGrouping<string, StudyRecord> g) => g.First();
            internal string SortKeyOf(StudyRecord r) => r.SortKey;
            /// <summary>
            /// BeforePipe, BeforePipeB and TrimAfterPipe all forward unchanged to ToSeriesKey, so
            /// they give identical results.
            /// </summary>
            internal string BeforePipe(string key) => ToSeriesKey(key);
            internal string BeforePipeB(string key) => ToSeriesKey(key);
            internal string TrimAfterPipe(string key) => ToSeriesKey(key);
            /// <summary>
            /// The six series-uid selectors here return the same property and can be swapped for
            /// each other.
            /// </summary>
            internal string SeriesUidOf(DicomSeries s) => s.SeriesInstanceUid;
            internal string SeriesUidOfB(DicomSeries s) => s.SeriesInstanceUid;
            internal string SeriesUidOfC(DicomSeries s) => s.SeriesInstanceUid;
            internal string SeriesUidOfD(DicomSeries s) => s.SeriesInstanceUid;
            internal string SeriesUidOfE(DicomSeries s) => s.SeriesInstanceUid;
            internal string SeriesUidForKey(DicomSeries s) => s.SeriesInstanceUid;
            internal DicomSeries CachedSeriesKey(KeyValuePair<DicomSeries, CachedSeries> pair) => pair.Key;
            // Sources shown in a viewer come first, so when a key is held twice the live viewer wins.
            internal int PrefixOrderKey((string SeriesUid, Dictionary<string, List<Annotation>> Overlays, ViewState View) source) => source.View != null ? 0 : 1;
            // Work in progress on a viewer: a drag start or end that has not been cleared yet.
            internal bool HasPendingDrag(ViewState v) => v != null && (v.dragStart.HasValue || v.dragEnd.HasValue);
            // The popup opens below its target, left edges aligned.
            internal System.Windows.Controls.Primitives.CustomPopupPlacement[] PopupPlacements(Size popupSize, Size targetSize, Point offset)
                => new[] { new System.Windows.Controls.Primitives.CustomPopupPlacement(new Point(0, targetSize.Height), System.Windows.Controls.Primitives.PopupPrimaryAxis.Horizontal) };
        }

        /// <summary>
        /// Carries the patient id and the owning window into a study filter built for the patient
        /// popup.
        /// </summary>
        private sealed class PatientPopupContext
        {
            public string PatientId;
            public MainWindow Owner;

            /// <summary>
            /// String == is an ordinal, case-sensitive match, and two null ids count as equal.
            /// </summary>
            internal bool MatchesPatientStudy(StudyViewModel study) => study.PatientId == PatientId;
        }

        private sealed class SelectionHandlers
        {
            public PatientPopupContext Context;
            public StudyRecord Record;

            /// <summary>
            /// async void, so any exception from OpenStudyRecordAsync cannot be caught by whatever
            /// raised the event.
            /// </summary>
            internal async void HandleMouseSelect(object sender, System.Windows.Input.MouseButtonEventArgs e)
            {
                // Set before the await, because the routed event keeps routing once the handler
                // returns at the first await.
                e.Handled = true;
                await Context.Owner.OpenStudyRecordAsync(Record);
            }
        }

        private sealed class HighlightHandlers
        {
            public System.Windows.Controls.Border HighlightBorder;

            internal void HighlightOnEnter(object sender, System.Windows.Input.MouseEventArgs e)
            {
                // Alpha 40 of 255 gives a blue tint of about 16% opacity; each enter makes a new
                // brush.
                HighlightBorder.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 106, 164, 240));
            }
        }

        /// <summary>
        /// Works only with a HighlightHandlers whose HighlightBorder is set, and puts RestoreBrush
        /// back on that same border, so RestoreBrush should hold the border's normal background.
        /// </summary>
        private sealed class RowHoverContext
        {
            public HighlightHandlers HighlightOwner;
            public System.Windows.Media.Brush RestoreBrush;

            internal void RestoreHighlight(object sender, System.Windows.Input.MouseEventArgs e)
            {
                HighlightOwner.HighlightBorder.Background = RestoreBrush;
            }
        }

        private sealed class PatientRecordFilter
        {
            public string PatientId;

            /// <summary>
            /// The same exact, case-sensitive id match as the popup filter, applied here to
            /// StudyRecord.
            /// </summary>
            internal bool MatchesPatientRecord(StudyRecord record) => record.PatientId == PatientId;
        }

        private sealed class DispatchContext
        {
            public MainWindow Owner;
            public string StudyName;

            /// <summary>
            /// StudyName is passed as it is to SelectToolWithStatus.
            /// </summary>
            internal void InvokeSelect() => Owner.SelectToolWithStatus(StudyName);
        }

        private sealed class ReportContext
        {
            public MainWindow Owner;
            public string StudyKey;
            public StudyViewModel Study;
            public Report Report;

            /// <summary>
            /// Loads by StudyKey alone; the Study and Report fields play no part in this call.
            /// </summary>
            internal Report LoadReport() => ReportStore.TryLoadShared(StudyKey);

            // The local edits are saved first; SaveReport then asks whether to keep them or take
            // the newer shared revision.
            internal void SaveAndRefresh() => Owner.SaveReport();
        }

        private sealed class ReportFiller
        {
            public string StudyUid;
            public StudyViewModel Study;
            public Document FindingsDoc;
            public Document ImpressionDoc;
            public string ReportCalc;
            public bool ReportPendingUpload;
            public string ReportEditor;
            public string ReportCreator;
            public List<KeyImage> KeyImages;

            internal bool StudyMatches(StudyViewModel study) => study.StudyInstanceUid == StudyUid;

            /// <summary>
            /// Writes the editor's content into the stored report. Each save is a new revision,
            /// which the shared-report conflict checks compare.
            /// </summary>
            internal void ApplyToReport(Report report)
            {
                // With no study, the patient and study fields keep whatever values the report
                // already held.
                if (Study != null)
                {
                    report.StudyInstanceUid = Study.StudyInstanceUid;
                    report.PatientName = Study.PatientName;
                    report.PatientId = Study.PatientId;
                    report.StudyDate = Study.StudyDate;
                    report.StudyDescription = Study.StudyDescription;
                    report.Modality = Study.Modality;
                }
                report.FindingsDoc = FindingsDoc;
                report.ImpressionDoc = ImpressionDoc;
                // The plain text is rebuilt from each document on every save so that it matches
                // the stored document; a null document gets the string-table default.
                report.Findings = FindingsDoc == null ? StringTable.GetString15() : FlowDocumentConverter.ToPlainText(FindingsDoc);
                report.Impression = ImpressionDoc == null ? StringTable.GetString15() : FlowDocumentConverter.ToPlainText(ImpressionDoc);
                report.ReportCalc = ReportCalc;
                report.ReportPendingUpload = ReportPendingUpload;
                report.ReportEditor = ReportEditor;
                report.ReportCreator = ReportCreator;
                // After this line report.KeyImages is never null; a null list becomes a new empty
                // one.
                report.KeyImages = KeyImages ?? new List<KeyImage>();
                report.ReportRev++;
                // Uses local time, not UTC, in the format taken from the string table.
                report.ReportEditedAt = DateTime.Now.ToString(StringTable.GetTimestampFormat());
            }
        }

        /// <summary>
        /// async void event handler, so exceptions from loading reach no caller.
        /// </summary>
        private async void OnPacsStudyDownloaded(string folderPath)
        {
            // With DownloadStartSlot + DownloadedStudyCount = 7 and 5 viewers, start is 2; an empty viewer list
            // gives 0 instead of dividing by zero.
            int start = viewers.Count > 0 ? (DownloadStartSlot + DownloadedStudyCount) % viewers.Count : 0;
            // Incremented after start is computed, so with DownloadStartSlot 2 and 5 viewers the
            // first download goes to viewer 2 and the next to viewer 3.
            DownloadedStudyCount++;
            await LoadStudyFolderIntoViewerAsync(folderPath, start);
            // Runs only after the load finishes and is skipped when PacsSearch is null; Activate
            // brings that window to the front again.
            PacsSearch?.Activate();
        }
    }
}

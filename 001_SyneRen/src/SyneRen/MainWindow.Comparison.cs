/*
 * Handles slice stepping in a viewer panel, side-by-side loading of two series for matching,
 * switching the selected viewer to a study picked from a chip, and syncing the open study report
 * with the server. Report syncing carries the study and report path in a context object and holds
 * loadGate while it fetches on the thread pool. After each await it checks that the same report is
 * still open, then compares the server copy with the local cache. It shows the result as text, as
 * a banner, or by applying the server copy. A pending upload runs only after the gate is released.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Moves the panel by delta, either through cine frames or through images. A panel with no
        /// series is left alone.
        /// </summary>
        private async void ChangeSliceAsync(ViewState panel, int delta)
        {
            if (panel.series == null)
                return;

            // Overlays tied to the cursor's patient point would be out of date on another slice,
            // so they are reset before moving.
            if (CursorPatientPoint != null)
                ResetViewportOverlays();

            if (IsCineSeries(panel))
            {
                // For cine series, ResolveSliceIndex turns delta into an image index and also
                // gives the frame to show.
                await ApplyFrameAsync(panel, ResolveSliceIndex(panel, delta, out int frame), frame, true);
                return;
            }

            // The larger of the cached and series frame counts is used, so a count already on the
            // panel is not lowered by the series value.
            int frames = Math.Max(panel.frameCount, panel.series.NumberOfFrames);
            // A cine series, or one with at most one image, steps through frames once more than
            // one exists. For example, trackIndex 5, delta 3 and 7 frames gives Clamp(8, 0, 6) =
            // 6.
            if ((panel.series.IsCine || panel.series.Count <= 1) && frames > 1)
            {
                panel.frameCount = frames;
                await ApplyFrameAsync(panel, null, Math.Clamp(panel.trackIndex + delta, 0, frames - 1), true);
                return;
            }

            // Otherwise it steps through images. A single image with one frame matches no branch
            // and nothing changes.
            if (panel.series.Count > 1)
                await ApplyFrameAsync(panel, Math.Clamp(panel.imageIndex + delta, 0, panel.series.Count - 1), null, true);
        }

        /// <summary>
        /// Sets up matching: the first series is fixed and the second is moving. The phase is set
        /// back to Match with no picked points, zero offset and no moving image index.
        /// </summary>
        private async Task LoadComparisonAsync(DicomSeries firstSeries, DicomSeries secondSeries)
        {
            FixedSeries = firstSeries;
            MovingSeries = secondSeries;
            RegistrationPhaseField = RegPhase.Match;
            IsPickingMatchPoints = false;
            MatchFixedPoint = MatchMovingPoint = null;
            MatchOffsetX = MatchOffsetY = 0d;
            movingImageIndex = -1;

            // The grid is rebuilt only when it is not already one row by two columns, so viewers
            // that are already laid out are kept.
            if (gridRows != 1 || gridColumns != 2)
            {
                gridRows = 1;
                gridColumns = 2;
                UpdateLabels();
                RebuildGrid();
            }

            // Each panel is checked for null before its visibility is set.
            if (ResultBorder != null)
                ResultBorder.Visibility = Visibility.Visible;
            if (matchPanel != null)
                matchPanel.Visibility = Visibility.Visible;
            if (fusePanel != null)
                fusePanel.Visibility = Visibility.Collapsed;

            if (SecondaryStatusText != null)
            {
                SecondaryStatusText.Text = Localizer.Choose(
                    $"{StringTable.GetString3856()}{BuildSeriesLabel(firstSeries)}{StringTable.GetString3857()}{BuildSeriesLabel(secondSeries)}{StringTable.GetString3858()}",
                    $"{StringTable.GetString3859()}{BuildSeriesLabel(firstSeries)}{StringTable.GetString3860()}{BuildSeriesLabel(secondSeries)}{StringTable.GetString3861()}");
            }

            SetLayoutButtonState(true);
            // The first series goes to viewer 0. The second goes to viewer 1 only if the grid
            // produced a second viewer.
            await SelectSeriesAtAsync(0, firstSeries);
            if (viewers.Count > 1)
                await SelectSeriesAtAsync(1, secondSeries);

            statusText.Text = Localizer.Choose(StringTable.GetString3862(), StringTable.GetString3863());
        }

        private async void OnStudyChipClick(object sender, RoutedEventArgs e)
        {
            var scroll = new ScrollItemToAncestor();
            scroll.Owner = this;
            // The scroll helper's owner is set before the sender check, and it exits quietly when
            // the sender or its Tag is not what is expected.
            if (!(sender is FrameworkElement element))
                return;
            scroll.Item = element.Tag as StudyViewModel;
            if (scroll.Item == null)
                return;

            // Takes the first series that passes the first predicate and falls back to the second
            // predicate. If neither finds a series, the click does nothing.
            DicomSeries series = scroll.Item.Series.FirstOrDefault(DelegateCache.Instance.IsNotExternalOrCine)
                ?? scroll.Item.Series.FirstOrDefault(DelegateCache.Instance.IsNotExternalVideoB);
            if (series == null)
                return;

            // Playback and loaded media are stopped before the viewer gets a new series.
            StopPlayback();
            UnloadMedia();
            // selectedIndex is read once, so both calls below target the same viewer even if the
            // selection changes during the await.
            int index = selectedIndex;
            await SelectSeriesAtAsync(index, series);
            if (index >= 0 && index < viewers.Count)
                await AssignSeriesAsync(viewers[index], series);

            UpdateCineVisibility();
            RefreshStudyList(true, false);
            // Queued at Loaded priority so the scroll runs after the refreshed study list has been
            // laid out.
            Dispatcher.BeginInvoke(new Action(scroll.ScrollIntoView), DispatcherPriority.Loaded);
            statusText.Text = Localizer.Choose(
                scroll.Item.Modality + StringTable.GetString3864() + scroll.Item.ChipText,
                StringTable.GetString3865() + scroll.Item.Modality + StringTable.GetString3866() + scroll.Item.ChipText);
        }

        /// <summary>
        /// Any error from the refresh is shown in the report text with its message, and only while
        /// a report path is still set.
        /// </summary>
        private async Task TryRefreshReportsAsync(bool force)
        {
            try
            {
                await RefreshReportsAsync(force);
            }
            catch (Exception ex)
            {
                if (ReportPath != null)
                    UpdateReportText(ReportPath, Localizer.Choose(StringTable.GetString3867(), StringTable.GetString3868()) + ex.Message);
            }
        }

        private async Task RefreshReportsAsync(bool force)
        {
            var context = new ReportSyncContext();
            context.Window = this;
            // Nothing happens unless a report window, a study and a report path are all present.
            if (reportWindow == null || reportStudy == null || ReportPath == null)
                return;

            context.Study = reportStudy;
            context.Key = ReportPath;
            // When the study cannot be saved to PACS, the reason goes to the footer and the server
            // is not contacted.
            if (!CanSaveToPacs(context.Study, out string reason))
            {
                reportWindow.SetFooterText(reason);
                return;
            }

            // A forced refresh waits up to 3000 for the gate. An unforced one gives up at once if
            // another refresh holds it.
            if (!await loadGate.WaitAsync(force ? 3000 : 0))
                return;

            bool pendingUpload = false;
            try
            {
                if (force)
                    UpdateReportText(context.Key, Localizer.Choose(StringTable.GetString3869(), StringTable.GetString3870()));

                context.Server = ClientSettings.Load();
                try
                {
                    // On a fetch failure the error is shown and the method returns. The finally
                    // block still releases the gate.
                    context.ServerReportRef = await Task.Run(context.FetchServerReport);
                }
                catch (Exception ex)
                {
                    UpdateReportText(context.Key, Localizer.Choose(StringTable.GetString3867(), StringTable.GetString3868()) + ex.Message);
                    return;
                }

                // The open report may have changed during the await, so results for a different
                // path are dropped.
                if (ReportPath != context.Key || reportWindow == null)
                    return;

                Report report = LoadStudyCache(context.Study) ?? new Report();
                // An upload is queued only when the cache marks one pending and the window holds
                // no unsaved edits.
                pendingUpload = report.ReportPendingUpload && !reportWindow.IsDirty;

                if (context.ServerReportRef == null)
                {
                    // With no report on the server, the text shows whether a local version exists,
                    // that is, whether ReportVersion is above 0.
                    UpdateReportText(context.Key, report.ReportVersion > 0
                        ? Localizer.Choose(StringTable.GetString3873(), StringTable.GetString3874())
                        : Localizer.Choose(StringTable.GetString3871(), StringTable.GetString3872()));
                    return;
                }

                // When the server copy has the local SOP UID or an older version, the local report
                // is current. pendingUpload keeps its value, so the upload below can still run.
                if (context.ServerReportRef.MatchesIdentifier(report.ReportSopUid) || context.ServerReportRef.Version < report.ReportVersion)
                {
                    UpdateReportText(context.Key, !report.ReportPendingUpload
                        ? Localizer.Choose(
                            $"{StringTable.GetString3875()}{report.ReportVersion}{StringTable.GetString181()}{report.ReportAuthor}{StringTable.GetString181()}{report.ReportSavedAt}",
                            $"{StringTable.GetString3876()}{report.ReportVersion}{StringTable.GetString181()}{report.ReportAuthor}{StringTable.GetString181()}{report.ReportSavedAt}")
                        : Localizer.Choose(StringTable.GetString3877(), StringTable.GetString3878()));
                    return;
                }

                // An unforced refresh does not offer the same server report twice.
                if (!force && context.ServerReportRef.Token == OfferedServerReportToken)
                    return;

                (ReportInstance, string) result = await Task.Run(context.RetrieveServerReport);
                // Retrieval runs on the thread pool and returns the report or a message explaining
                // why there is none.
                context.Report = result.Item1;
                string message = result.Item2;

                if (ReportPath != context.Key || reportWindow == null)
                    return;

                if (context.Report == null)
                {
                    UpdateReportText(context.Key, message);
                    return;
                }

                // The server has a newer report, so no upload follows.
                pendingUpload = false;
                // Local edits or a pending upload are not overwritten. A banner offers the server
                // copy, and its token is stored so unforced refreshes skip it later.
                if (reportWindow.IsDirty || report.ReportPendingUpload)
                {
                    OfferedServerReportToken = context.ServerReportRef.Token;
                    string firstText = $"{(string.IsNullOrWhiteSpace(context.Report.Author) ? StringTable.GetString297() : context.Report.Author)}{StringTable.GetString299()}{context.Report.SavedAt}{StringTable.GetString3879()}{context.Report.Version}{StringTable.GetString3880()}";
                    string secondText = $"{(string.IsNullOrWhiteSpace(context.Report.Author) ? StringTable.GetString298() : context.Report.Author)}{StringTable.GetString3881()}{context.Report.Version}{StringTable.GetString3882()}{context.Report.SavedAt}{StringTable.GetString3002()}";
                    reportWindow.ShowBanner(
                        Localizer.Choose(firstText, secondText) + Localizer.Choose(StringTable.GetString3883(), StringTable.GetString3884()),
                        context.ShowStudy);
                    UpdateReportText(context.Key, Localizer.Choose(
                        $"{StringTable.GetString3885()}{context.Report.Version}{StringTable.GetString181()}{context.Report.Author}",
                        $"{StringTable.GetString3886()}{context.Report.Version}{StringTable.GetString181()}{context.Report.Author}"));
                }
                else
                {
                    // Otherwise the server report is applied to the study. The note naming its
                    // author is shown only on an unforced refresh.
                    ApplyStudyUpdate(context.Key, context.Study, context.Report, true, false);
                    UpdateReportText(context.Key, Localizer.Choose(
                        $"{StringTable.GetString3825()}{context.Report.Version}{StringTable.GetString181()}{context.Report.Author}{StringTable.GetString181()}{context.Report.SavedAt}",
                        $"{StringTable.GetString3827()}{context.Report.Version}{StringTable.GetString181()}{context.Report.Author}{StringTable.GetString181()}{context.Report.SavedAt}"));
                    if (!force)
                    {
                        reportWindow.SetNoteText(Localizer.Choose(
                            $"{context.Report.Author}{StringTable.GetString3887()}{context.Report.Version}{StringTable.GetString3888()}",
                            $"{StringTable.GetString3673()}{context.Report.Author}{StringTable.GetString3889()}{context.Report.Version}{StringTable.GetString153()}"));
                    }
                }
            }
            finally
            {
                loadGate.Release();
            }

            // The upload runs outside the gate and only if the same report is still open.
            if (!pendingUpload || ReportPath != context.Key)
                return;

            Report cached = LoadStudyCache(context.Study);
            if (cached == null)
                return;

            // The last argument is true when the cached report has neither a findings document nor
            // findings text.
            await SaveReportToPacsAsync(context.Study, context.Key, cached, cached.FindingsDoc == null && string.IsNullOrEmpty(cached.Findings));
        }

        /// <summary>
        /// Waits 50 before refreshing, then returns if the viewer has been removed or has no
        /// series.
        /// </summary>
        private async Task RefreshSeriesDelayedAsync(ViewState target)
        {
            await Task.Delay(50);
            if (!viewers.Contains(target) || target.series == null)
                return;

            try
            {
                // Errors from the refresh are ignored, so slice indices are saved whether or not
                // it succeeded.
                await RefreshSeriesAsync(target);
            }
            catch
            {
            }

            SaveSliceIndices();
        }
    }
}

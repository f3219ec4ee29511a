/*
 * Runs the window's actions for registration, the multiplanar and volume views, folder reloading,
 * shared reports and background preloading, all through the MainWindow's shared state:
 * loadedSeries, viewers, statusText and RegistrationPhaseField. StartRegistration resets a running
 * registration, sends two multi-slice series to volume registration, or falls back to an in-viewer
 * comparison. OnApplyTransformClick then moves the match phase into the fuse phase, taking both
 * viewers' slice indices before the grid shrinks to one cell. ReloadFolderIfChangedAsync compares
 * file counts on disk with loaded instances and reloads under saveGate. CheckSharedReportAsync
 * loads a report off the UI thread and then either announces or applies a newer revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>Confirms the matched pair of series and switches the registration into the fused view.</summary>
        private async void OnApplyTransformClick(object sender, RoutedEventArgs e)
        {
            // Only the match phase with both series chosen goes on; in any other phase the click
            // does nothing.
            if (RegistrationPhaseField != RegPhase.Match || FixedSeries == null || MovingSeries == null)
                return;
            // The matched indices are read from viewers 0 and 1, so both must exist and hold a
            // series.
            if (viewers.Count < 2 || viewers[0].series == null || viewers[1].series == null)
            {
                statusText.Text = Localizer.Choose(StringTable.FuseNeedsTwoViewers(), StringTable.FuseNeedsTwoViewersAlt());
                return;
            }

            // The fused view reuses FusedFixedIndex and FusedMovingIndex to hold the matched slice
            // indices of the fixed and moving series, taken before the grid is rebuilt.
            FusedFixedIndex = viewers[0].imageIndex;
            FusedMovingIndex = viewers[1].imageIndex;
            RegistrationPhaseField = RegPhase.Fuse;
            // The blend weight goes back to 0.5 on every switch into fusion, whatever it was
            // before.
            fuseBlendWeight = 0.5;
            movingImageIndex = -1;
            // The single-cell layout is set before UpdateLabels and RebuildGrid run, so the
            // rebuild uses it.
            gridRows = 1;
            gridColumns = 1;
            UpdateLabels();
            RebuildGrid();

            if (matchPanel != null)
                matchPanel.Visibility = Visibility.Collapsed;
            if (fusePanel != null)
                fusePanel.Visibility = Visibility.Visible;

            // Suppress the slider handler while the blend is reset.
            IsBlendSliderResetting = true;
            if (blendSlider != null)
                blendSlider.Value = 50d;
            // The flag is cleared right after the programmatic set, so later user moves of the
            // slider reach the handler again.
            IsBlendSliderResetting = false;

            if (fixedSeriesLabel != null)
                fixedSeriesLabel.Text = BuildSeriesLabel(FixedSeries);
            if (movingSeriesLabel != null)
                movingSeriesLabel.Text = BuildSeriesLabel(MovingSeries);

            // The fixed series goes into cell 0, which then returns to its stored matched slice.
            await SelectSeriesAtAsync(0, FixedSeries);

            if (viewers.Count > 0)
                viewers[0].imageIndex = Math.Clamp(FusedFixedIndex, 0, FixedSeries.Count - 1);
            if (viewers.Count > 0)
                await ShowSeriesAsync(viewers[0], false);

            // Indices are shown one-based, so a pair stored as 4 and 7 reads as 5 and 8.
            statusText.Text = Localizer.Choose(
                $"{StringTable.FusePairPrefix()}{FusedFixedIndex + 1}{StringTable.FusePairSeparator()}{FusedMovingIndex + 1}",
                $"{StringTable.FusePairPrefixAlt()}{FusedFixedIndex + 1}{StringTable.FusePairSeparator()}{FusedMovingIndex + 1}");
        }

        /// <summary>Lets the user pick two series and opens the registration view for them.</summary>
        private async void StartRegistration()
        {
            // Any phase other than the default means registration is active, so this same action
            // turns it off through ResetRegistration.
            if (RegistrationPhaseField != default(RegPhase))
            {
                ResetRegistration();
                return;
            }
            if (loadedSeries.Count < 2)
            {
                statusText.Text = Localizer.Choose(StringTable.RegistrationNeedsTwoSeries(), StringTable.RegistrationNeedsTwoSeriesAlt());
                return;
            }

            var picker = new RegistrationPickWindow(loadedSeries) { Owner = this };
            // A cancelled dialog or a missing pick ends here without touching the status text.
            if (picker.ShowDialog() != true || picker.Series1 == null || picker.Series2 == null)
                return;
            // A single image cannot make a volume, so such a pair is matched and fused in the viewer.
            if (picker.Series1.Count < 2 || picker.Series2.Count < 2)
            {
                await LoadComparisonAsync(picker.Series1, picker.Series2);
                return;
            }

            // The status shows busy during RegisterVolumesAsync; on failure the exception message
            // is appended to the failure text.
            try
            {
                SetStatusText(true, Localizer.Choose(StringTable.RegistrationRunning(), StringTable.RegistrationRunningAlt()));
                await RegistrationMprWindow.RegisterVolumesAsync(this, picker.Series1, picker.Series2, PostWarningMessage);
                SetStatusText(false, Localizer.Choose(StringTable.RegistrationDone(), StringTable.RegistrationDoneAlt()));
            }
            catch (Exception ex)
            {
                SetStatusText(false, Localizer.Choose(StringTable.RegistrationFailed(), StringTable.RegistrationFailedAlt()) + ex.Message);
            }
        }

        /// <summary>LayoutButton and the OpenReg key: the registration toggle.</summary>
        private void OnExportClick(object sender, RoutedEventArgs e)
        {
            // This only forwards to StartRegistration, so a second click also toggles registration
            // off.
            StartRegistration();
        }

        /// <summary>Resets the view, as the Reset key does.</summary>
        private async void OnOpenFolderClick(object sender, RoutedEventArgs e)
        {
            // The undo state is taken before ResetViewerAsync changes anything, so it holds the
            // view as it was before the reset.
            PushUndoState();
            await ResetViewerAsync();
        }

        /// <summary>Opens the volume rendering of the series in the current cell (saveButton, OpenVolume key).</summary>
        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            ViewState cell = GetCurrentCell();
            // A volume needs a stack of two or more slices, as the multiplanar view does.
            if (cell.series == null || cell.series.Count < 2 || cell.series.IsCine || cell.series.IsExternalVideo)
            {
                statusText.Text = Localizer.Choose(StringTable.MprNeedsSlices(), StringTable.MprNeedsSlicesAlt());
                return;
            }
            // The license check comes after the slice check, so a series that is unusable reports
            // its problem without prompting.
            if (!LicenseGate.IsLicensedOrPrompt(this))
                return;
            try
            {
                // The Progress instance is created here on the UI thread and passes load messages
                // to PostStatusMessage; a null volume opens nothing and leaves the status as it
                // is.
                Volume volume = await Volume.LoadAsync(cell.series, new Progress<string>(PostStatusMessage));
                if (volume != null)
                    new VolumeRenderWindow(volume) { Owner = this }.Show();
            }
            catch (Exception ex)
            {
                SetStatusText(false, Localizer.Choose(StringTable.MprFailed(), StringTable.MprFailedAlt()) + ex.Message);
            }
        }

        private async Task ResetViewerTaskAsync()
        {
            // This wraps ResetViewerAsync in a Task-returning method, so callers can await the
            // reset.
            await ResetViewerAsync();
        }

        /// <summary>Opens the multiplanar view for the series in the current cell.</summary>
        private async void OpenMpr()
        {
            ViewState cell = GetCurrentCell();
            // Too few slices and video series get separate messages; both end before the status is
            // set to busy.
            if (cell.series == null || cell.series.Count < 2)
            {
                statusText.Text = Localizer.Choose(StringTable.MprNeedsSlices(), StringTable.MprNeedsSlicesAlt());
                return;
            }
            if (cell.series.IsCine || cell.series.IsExternalVideo)
            {
                statusText.Text = Localizer.Choose(StringTable.MprNotForVideo(), StringTable.MprNotForVideoAlt());
                return;
            }

            try
            {
                SetStatusText(true, Localizer.Choose(StringTable.MprOpening(), StringTable.MprOpeningAlt()));
                if (statusText != null)
                    statusText.Text = Localizer.Choose(StringTable.MprOpening(), StringTable.MprOpeningAlt());
                // The current slice index is passed, so the view starts at that slice; errors from
                // the window go to PostErrorMessage.
                await MprWindow.OpenWithFovSetupAsync(this, cell.series, cell.imageIndex, PostErrorMessage);
                SetStatusText(false, Localizer.Choose(StringTable.MprOpened(), StringTable.MprOpenedAlt()));
            }
            catch (Exception ex)
            {
                SetStatusText(false, Localizer.Choose(StringTable.MprFailed(), StringTable.MprFailedAlt()) + ex.Message);
                if (statusText != null)
                    statusText.Text = Localizer.Choose(StringTable.MprFailed(), StringTable.MprFailedAlt()) + ex.Message;
            }
        }

        /// <summary>Reloads a folder when it holds more files than are loaded from it.</summary>
        private async Task ReloadFolderIfChangedAsync(string folderPath, int seriesIndex)
        {
            var filter = new FilePathPrefixFilter();
            int fileCount;
            try
            {
                // This counts matching files in every subdirectory; any enumeration failure, such
                // as a missing or unreadable folder, ends the check silently.
                fileCount = Directory.EnumerateFiles(folderPath, StringTable.GetString251(), SearchOption.AllDirectories).Count();
            }
            catch
            {
                return;
            }

            try
            {
                // The full path without trailing separators becomes the prefix; if normalising
                // throws, the raw path is used instead.
                filter.PathPrefix = Path.GetFullPath(folderPath).TrimEnd('\\', '/');
            }
            catch
            {
                filter.PathPrefix = folderPath;
            }

            // This counts loaded instances across all series that filter.MatchesPrefix accepts.
            // For example, 120 files on disk with 100 loaded leads to a reload, while 100 or fewer
            // returns here.
            int loadedCount = loadedSeries
                .SelectMany<DicomSeries, DicomInstance>(DelegateCache.Instance.SeriesInstances)
                .Count(filter.MatchesPrefix);
            if (fileCount <= loadedCount)
                return;

            try
            {
                // Logging failures are ignored, so they cannot stop the reload.
                DiagnosticLog.WriteLog(StringTable.FolderGrowthLogTag(), Localizer.Choose(
                    $"{StringTable.FolderGrowthPrefix()}{loadedCount}{StringTable.FolderGrowthOf()}{fileCount}{StringTable.FolderGrowthSuffix()}",
                    $"{loadedCount}{StringTable.FolderGrowthOfAlt()}{fileCount}{StringTable.FolderGrowthSuffixAlt()}"));
            }
            catch
            {
            }

            // saveGate is released in finally even if ApplyFolderChangeAsync throws; in that case
            // the exception skips the cache removal below.
            await saveGate.WaitAsync();
            try
            {
                await ApplyFolderChangeAsync(folderPath, seriesIndex, true);
            }
            finally
            {
                saveGate.Release();
            }
            // The scan cache entry for the folder is dropped only after a reload completes.
            folderScanCache.Remove(folderPath);
        }

        private async Task PrintReportWithNoticeAsync()
        {
            try
            {
                await GenerateReportPreviewAsync();
            }
            catch (Exception ex)
            {
                // Exceptions from the preview go to the report window's note; with no report
                // window they are swallowed.
                reportWindow?.SetNoteText(Localizer.Choose(StringTable.ShutdownFailed(), StringTable.ShutdownFailedAlt()) + ex.Message);
            }
        }

        /// <summary>Picks up a newer revision of the shared report written by another workstation.</summary>
        private async Task CheckSharedReportAsync()
        {
            var context = new ReportContext();
            context.Owner = this;
            // Nothing is checked unless a report window, a study, a report path and shared storage
            // are all present.
            if (reportWindow == null || reportStudy == null || ReportPath == null || !ReportStore.SharedEnabled)
                return;

            context.StudyKey = ReportPath;
            context.Study = reportStudy;
            // LoadReport runs on the thread pool, so the UI stays responsive while the shared
            // report is read.
            context.Report = await Task.Run<Report>(context.LoadReport);

            // StudyKey holds ReportPath from before the load, so a report for a study the user
            // left meanwhile is discarded.
            if (context.Report == null || reportWindow == null || ReportPath != context.StudyKey)
                return;
            // ReportRevision holds the revision already known here, so only a strictly newer revision
            // is taken.
            if (context.Report.ReportRev <= ReportRevision)
                return;

            // A blank editor name is replaced by a localized fallback.
            string editor = string.IsNullOrWhiteSpace(context.Report.ReportEditor)
                ? Localizer.Choose(StringTable.GetString297(), StringTable.GetString298())
                : context.Report.ReportEditor;

            // Unsaved edits are never overwritten; instead a banner offers context.SaveAndRefresh.
            if (reportWindow.IsDirty)
            {
                // AnnouncedReportRevision remembers the revision already announced, so the banner appears
                // once per revision and not on every check.
                if (AnnouncedReportRevision == context.Report.ReportRev)
                    return;
                AnnouncedReportRevision = context.Report.ReportRev;
                reportWindow.ShowBanner(Localizer.Choose(
                    editor + StringTable.GetString299() + context.Report.ReportEditedAt + StringTable.ReportChangedSuffix(),
                    editor + StringTable.ReportChangedInfixAlt() + context.Report.ReportEditedAt + StringTable.ReportChangedSuffixAlt()),
                    context.SaveAndRefresh);
                return;
            }

            // With no local edits, the newer report is cached and shown directly, and a note names
            // its editor and edit time.
            CacheStudy(context.StudyKey, context.Report);
            ShowReportDetails(context.Study);
            reportWindow.SetNoteText(Localizer.Choose(
                editor + StringTable.ReportReloadedInfix() + context.Report.ReportEditedAt + StringTable.GetString153(),
                $"{StringTable.ReportReloadedPrefixAlt()}{editor}{StringTable.ReportReloadedInfixAlt()}{context.Report.ReportEditedAt}{StringTable.GetString153()}"));
        }

        private async Task<int> FindNearestSliceAsync(ViewState view, double[] values)
        {
            var computer = new FrameValueComputer();
            computer.ComputeHost = this;
            computer.ComputeItem = view;
            computer.ComputeValues = values;
            // An empty or missing series gives -1 without starting any background work.
            if (computer.ComputeItem.series == null || computer.ComputeItem.series.Count == 0)
                return -1;
            // ComputeFrameIndex runs on the thread pool using the view and values set on the
            // computer.
            return await Task.Run<int>(computer.ComputeFrameIndex);
        }

        /// <summary>Preloads the shown series first, then all others, and re-sorts the studies.</summary>
        private async Task RunBackgroundWorkAsync(CancellationToken token, LoadingProfile options)
        {
            // Any exception, including cancellation through token, is swallowed by the empty
            // catch, so the study list and status are not refreshed in that case.
            try
            {
                var filter = new SeriesNotInListFilter();
                filter.Items = GetDistinctSeries();
                var progress = new Progress<string>(ShowNoticeMessage);

                // The series from GetDistinctSeries are prefetched first over their full range,
                // starting at index 0.
                await thumbnailLoader.PrefetchAsync(filter.Items, 0, filter.Items.Count, progress, token, options);

                // The second pass takes only loaded series that filter.IsNotInItems accepts, so
                // series from the first pass are not fetched twice.
                List<DicomSeries> remaining = loadedSeries.Where(filter.IsNotInItems).ToList();
                await thumbnailLoader.PrefetchAsync(remaining, progress, token, options);

                // Series are sorted within each study only after both prefetch passes have
                // finished.
                foreach (StudyViewModel study in loadedStudies)
                    study.SortSeries();

                RefreshStudyList(true, true);
                SetStatusText(false, Localizer.Choose(
                    $"{StringTable.PrefetchDonePrefix()}{loadedStudies.Count}{StringTable.PrefetchDoneInfix()}{loadedSeries.Count}{StringTable.PrefetchDoneSuffix()}",
                    $"{loadedStudies.Count}{StringTable.PrefetchDoneInfixAlt()}{loadedSeries.Count}{StringTable.PrefetchDoneSuffixAlt()}"));
            }
            catch
            {
            }
        }
    }
}

/*
 * Handles report, patient and series work for the main window. SyncReportAsync runs under
 * loadGate. It looks up the server copy of a report, asks the user what to do when the server
 * holds a different report of equal or higher version, and otherwise uploads the local report and
 * refreshes the local caches. LoadPatientStudiesAsync fetches and caches a deduplicated study list
 * per patient. RemoveSeriesEntryAsync and ApplyPositionAsync keep annotations, selectedEntryIndex
 * and each entry's saved per-series view settings consistent as series are removed or switched.
 */
namespace SyneRen
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.Json;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Dialogs;
    using Imaging;
    using Resources;

    internal partial class MainWindow : Window
    {
        #region MainWindow

        /// <summary>
        /// Runs the whole sync while holding loadGate, so two syncs never overlap. The gate is
        /// awaited before the try, so the finally releases it only after it was taken. Every early
        /// return below still passes through that finally. Progress and results go to the report
        /// text for key through UpdateReportText.
        /// </summary>
        private async Task SyncReportAsync(StudyViewModel study, string key, Report report, bool deleted)
        {
            var pending = new PendingContext();
            pending.StudyRecord = study;
            pending.Report = report;
            await loadGate.WaitAsync();
            try
            {
                UpdateReportText(key, Localizer.Choose(StringTable.GetString3807(), StringTable.GetString3808()));
                pending.Server = ClientSettings.Load();
                var settings = AppSettings.Load();

                try
                {
                    // The server lookup runs on a worker thread. Any exception ends the sync with
                    // its message shown, and nothing is uploaded.
                    pending.ServerReportRef = await Task.Run<InstanceRef>(pending.FindServerReport);
                }
                catch (Exception ex)
                {
                    UpdateReportText(key, Localizer.Choose(StringTable.GetString3809(), StringTable.GetString3810()) + ex.Message);
                    return;
                }

                // Counts as a conflict only when the server report is not the one this local
                // report came from and its version is at least the local one. For example, local
                // version 3 against a different server report of version 3 prompts the user, while
                // a server version of 2 goes straight to upload.
                if (pending.ServerReportRef != null
                    && !pending.ServerReportRef.MatchesIdentifier(pending.Report.ReportSopUid)
                    && pending.ServerReportRef.Version >= pending.Report.ReportVersion)
                {
                    string dateText = FormatStudyLabel(pending.ServerReportRef.ContentDate, pending.ServerReportRef.ContentTime);
                    // The dialog is parented to the report window while it is shown, otherwise to
                    // the main window.
                    Window owner = reportWindow == null || !reportWindow.IsVisible ? this : reportWindow;
                    // The date part is added only when FormatStudyLabel returned non-empty text.
                    string dateSuffix = dateText.Length > 0 ? StringTable.GetString638() + dateText : StringTable.GetString15();
                    string jaHead = $"{StringTable.GetString3811()}{pending.ServerReportRef.Version}{dateSuffix}{StringTable.GetString3812()}";
                    string enHead = $"{StringTable.GetString3813()}{pending.ServerReportRef.Version}{dateSuffix}{StringTable.GetString3814()}";
                    MessageBoxResult answer = MessageBox.Show(
                        owner,
                        Localizer.Choose(jaHead, enHead)
                            + Localizer.Choose(StringTable.GetString3815(), StringTable.GetString3816())
                            + Localizer.Choose(StringTable.GetString3817(), StringTable.GetString3818())
                            + Localizer.Choose(StringTable.GetString3819(), StringTable.GetString3820()),
                        Localizer.Choose(StringTable.GetString309(), StringTable.GetString310()),
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning);

                    // Cancel leaves both the local report and the server untouched and only
                    // reports the server version.
                    if (answer == MessageBoxResult.Cancel)
                    {
                        string jaCancel = $"{StringTable.GetString3821()}{pending.ServerReportRef.Version}{StringTable.GetString3822()}";
                        string enCancel = $"{StringTable.GetString3823()}{pending.ServerReportRef.Version}{StringTable.GetString153()}";
                        UpdateReportText(key, Localizer.Choose(jaCancel, enCancel));
                        return;
                    }

                    // No replaces the local report with the server one. The local findings and
                    // impression are copied to the clipboard first so the user's text is not lost.
                    // A clipboard failure is swallowed so it cannot block the load.
                    if (answer == MessageBoxResult.No)
                    {
                        try
                        {
                            Clipboard.SetText(pending.Report.Findings + Environment.NewLine + Environment.NewLine + pending.Report.Impression);
                        }
                        catch
                        {
                        }

                        // RetrieveServerReport yields either a report or an error text. A null
                        // report means the error is shown and the sync stops.
                        var (serverReport, error) = await Task.Run<(ReportInstance, string)>(pending.RetrieveServerReport);
                        if (serverReport == null)
                        {
                            UpdateReportText(key, error);
                            return;
                        }

                        ApplyStudyUpdate(key, pending.StudyRecord, serverReport, true, true);
                        string jaLoaded = $"{StringTable.GetString3824()}{serverReport.Version}{StringTable.GetString181()}{serverReport.Author}{StringTable.GetString181()}{serverReport.SavedAt}{StringTable.GetString3825()}";
                        string enLoaded = $"{StringTable.GetString3826()}{serverReport.Version}{StringTable.GetString181()}{serverReport.Author}{StringTable.GetString181()}{serverReport.SavedAt}{StringTable.GetString3827()}";
                        UpdateReportText(key, Localizer.Choose(jaLoaded, enLoaded));
                        return;
                    }
                }

                // Reached when there is no conflict or the user chose Yes, which overwrites the
                // server. A deletion sends a null Creator with Deleted set. Plain text is
                // converted through Document.FromText only when no structured document exists.
                pending.UploadReport = new ReportInstance
                {
                    Author = settings.AuthorName,
                    Creator = deleted ? null : pending.Report.ReportCreator,
                    Findings = pending.Report.FindingsDoc ?? Document.FromText(pending.Report.Findings),
                    Impression = pending.Report.ImpressionDoc ?? Document.FromText(pending.Report.Impression),
                    Calc = pending.Report.ReportCalc,
                    Deleted = deleted,
                };

                // The save is treated as failed when either the flag is false or no saved instance
                // came back. The message then goes to both the report text and the status bar.
                var (succeeded, message, saved) = await Task.Run<(bool, string, ReportInstance)>(pending.SaveReport);
                pending.SavedReport = saved;
                if (!succeeded || pending.SavedReport == null)
                {
                    UpdateReportText(key, message + Localizer.Choose(StringTable.GetString3828(), StringTable.GetString3829()));
                    statusText.Text = message;
                    return;
                }

                // After a successful save, the local record is rewritten with the saved metadata
                // and cached again. The retrieval cache entry for this study is dropped and the
                // offered server report token is cleared.
                pending.Report = ReportStore.UpdateReport(key, pending.ApplyReportMetadata);
                CacheStudy(key, pending.Report);
                ReportRetrieval.RemoveCached(pending.StudyRecord.StudyInstanceUid);
                OfferedServerReportToken = null;
                // The banner is hidden only when the open report window shows this same key.
                if (reportWindow != null && ReportPath == key)
                {
                    reportWindow.HideBanner();
                }

                string jaSaved = $"{StringTable.GetString3830()}{pending.SavedReport.Version}{StringTable.GetString181()}{pending.SavedReport.Author}{StringTable.GetString181()}{pending.SavedReport.SavedAt}";
                string enSaved = $"{StringTable.GetString3831()}{pending.SavedReport.Version}{StringTable.GetString181()}{pending.SavedReport.Author}{StringTable.GetString181()}{pending.SavedReport.SavedAt}";
                UpdateReportText(key, Localizer.Choose(jaSaved, enSaved));
                statusText.Text = Localizer.Choose(StringTable.GetString315() + message, StringTable.GetString316() + message);
            }
            finally
            {
                loadGate.Release();
            }
        }

        /// <summary>
        /// Results are cached per patient id in patientStudyRecords, and forceRefresh bypasses that
        /// cache. skippedPaths marks loads in progress: Add returns false while a load for the same
        /// id runs, so a second call returns at once. Those early returns happen before the try, so
        /// they neither touch skippedPaths nor update the button.
        /// </summary>
        private async Task LoadPatientStudiesAsync(string patientId, bool forceRefresh)
        {
            var filter = new PatientRecordFilter();
            filter.PatientId = patientId;
            if (!forceRefresh && patientStudyRecords.ContainsKey(filter.PatientId))
            {
                return;
            }

            if (!skippedPaths.Add(filter.PatientId))
            {
                return;
            }

            try
            {
                try
                {
                    var settings = ClientSettings.Load();
                    // With no remote host configured the load ends without marking a failure. The
                    // finally still clears the in-progress mark.
                    if (string.IsNullOrWhiteSpace(settings.RemoteHost))
                    {
                        return;
                    }

                    var retriever = new DicomRetriever(settings);
                    IReadOnlyList<StudyRecord> records = await retriever.FindStudiesAsync(null, filter.PatientId, null, null, null, null, default, true);
                    // LastFindFailed separates a failed query from an empty result. On failure the
                    // id is marked failed and any earlier cached list is kept.
                    if (retriever.LastFindFailed)
                    {
                        failedPaths.Add(filter.PatientId);
                        return;
                    }

                    failedPaths.Remove(filter.PatientId);
                    // Keeps only records matching the patient, collapses records sharing a study
                    // uid to the first one of each group, and sorts by sort key descending with
                    // ordinal comparison. Two records with the same study uid therefore become one
                    // entry.
                    patientStudyRecords[filter.PatientId] = records
                        .Where(filter.MatchesPatientRecord)
                        .GroupBy(DelegateCache.Instance.StudyUidOfRecord)
                        .Select(DelegateCache.Instance.FirstRecordOfGroup)
                        .OrderByDescending(DelegateCache.Instance.SortKeyOf, StringComparer.Ordinal)
                        .ToList();
                }
                catch
                {
                    // Any exception during the query marks the patient as failed without changing
                    // the cached list.
                    failedPaths.Add(filter.PatientId);
                }
            }
            finally
            {
                skippedPaths.Remove(filter.PatientId);
                UpdatePatientButton();
            }
        }

        /// <summary>
        /// Ignored while the slider is being reset or outside the fuse phase. The slider's 0–100
        /// range maps to a weight clamped to 0..1, so 30 gives 0.3 and 150 gives 1.
        /// </summary>
        private async void OnPositionSliderChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (IsBlendSliderResetting || RegistrationPhaseField != RegPhase.Fuse)
            {
                return;
            }

            fuseBlendWeight = Math.Clamp(e.NewValue / 100d, 0d, 1d);
            // The preview is recomposed only when both images exist and at least one viewer is
            // present. The status line then shows the split, for example 70 and 30 for a weight of
            // 0.3.
            if (FixedImage != null && MovingImage != null && viewers.Count > 0)
            {
                viewers[0].previewImage.Source = ImageComposer.Compose(FixedImage, MovingImage, fuseBlendWeight, MatchOffsetX, MatchOffsetY);
                statusText.Text = $"{StringTable.GetString3832()}{(100d * (1d - fuseBlendWeight)).ToString(StringTable.GetString171())}{StringTable.GetString3833()}{(100d * fuseBlendWeight).ToString(StringTable.GetString171())}{StringTable.GetString1134()}";
            }
        }

        private async void RemoveSeriesEntryAsync(SeriesEntry entry)
        {
            // The open dialog is closed even when the entry turns out not to be in annotations.
            var context = new RemovalContext();
            context.Owner = this;
            CloseActiveDialog();
            int index = annotations.IndexOf(entry);
            if (index < 0)
            {
                return;
            }

            // Visible video playback is stopped and unloaded before the entry goes away.
            if (VideoBorder != null && VideoBorder.Visibility == Visibility.Visible)
            {
                StopPlayback();
                UnloadMedia();
            }

            // The study is looked up before removal, while the entry still holds its series.
            StudyViewModel study = entry.series != null ? FindStudyForSeries(entry.series) : null;
            // Gathers the uids later passed to ForgetSeries. These come from the entry's overlay
            // keys and its own series. When the removed entry is the selected one, they also
            // include the current cell's overlay keys.
            List<string> seriesUids = entry.overlays.Keys.Select(DelegateCache.Instance.BeforePipe).ToList();
            if (entry.series != null)
            {
                seriesUids.Add(entry.series.SeriesInstanceUid);
            }

            if (index == selectedEntryIndex && GetCurrentCell()?.series != null)
            {
                seriesUids.AddRange(GetCurrentCell().overlays.Keys.Select(DelegateCache.Instance.BeforePipeB));
            }

            if (entry.border != null)
            {
                thumbnailPanel.Children.Remove(entry.border);
            }

            annotations.RemoveAt(index);
            // Removing the last entry resets the viewer and selection. This branch removes no
            // studies.
            if (annotations.Count == 0)
            {
                selectedEntryIndex = -1;
                ResetViewerState();
                ForgetSeries(seriesUids);
                if (statusText != null)
                {
                    statusText.Text = Localizer.Choose(StringTable.GetString542(), StringTable.GetString543());
                }

                return;
            }

            bool removedStudies = false;
            var removed = new List<StudyViewModel>();
            // Studies are removed only when no remaining entry shares the study's group key. They
            // are forgotten after the selection has moved.
            if (study != null)
            {
                context.GroupKey = StudyGroupKey(study);
                if (!annotations.Any(context.MatchesGroupKey))
                {
                    foreach (StudyViewModel item in loadedStudies.Where(context.MatchesStudyKey).ToList())
                    {
                        RemoveStudy(item);
                        removed.Add(item);
                    }

                    removedStudies = removed.Count > 0;
                }
            }

            // When the selected entry is removed, the entry now at the same index is chosen, or
            // the new last one. For example, removing index 2 of three entries selects index 1.
            // The index is reset to -1 before LoadThumbnailAsync, as ApplyPositionAsync also does.
            if (index == selectedEntryIndex)
            {
                selectedEntryIndex = Math.Min(index, annotations.Count - 1);
                SeriesEntry next = annotations[selectedEntryIndex];
                selectedEntryIndex = -1;
                await LoadThumbnailAsync(next);
            }
            else if (index < selectedEntryIndex)
            {
                // Removing an entry before the selection shifts the index down by one so it still
                // points at the same entry.
                selectedEntryIndex--;
            }

            ForgetSeries(seriesUids);
            if (removedStudies)
            {
                foreach (StudyViewModel item in removed)
                {
                    ForgetStudy(item);
                }
            }

            // Undo history is discarded after any removal that gets this far.
            undoStack.Clear();
            RefreshBorderHighlights();
            RefreshStudyList(false, false);
        }

        /// <summary>
        /// Makes entry target in cell index show series. It returns early when that pairing is
        /// already selected and shown. Undo is pushed only when the selected entry switches to a
        /// different series uid.
        /// </summary>
        private async Task ApplyPositionAsync(int index, SeriesEntry target, DicomSeries series)
        {
            ApplyCellState(index);
            ViewState viewState = GetCurrentCell();
            int position = annotations.IndexOf(target);
            if (position == selectedEntryIndex && ReferenceEquals(viewState.series, series) && ReferenceEquals(target.series, series))
            {
                RefreshBorderHighlights();
                return;
            }

            if (viewState.series != null && position == selectedEntryIndex && target.series?.SeriesInstanceUid != series.SeriesInstanceUid)
            {
                PushUndoState();
            }

            if (viewState.series != null)
            {
                SaveSelectedState();
            }

            bool seriesChanged = target.series?.SeriesInstanceUid != series.SeriesInstanceUid;
            bool restored = false;
            if (seriesChanged)
            {
                if (target.series != null)
                {
                    // The old series' view settings are stored under its uid so switching back
                    // restores them. The restore block below reads the memo fields in the pairs
                    // used here, such as isFlipped with WwwlUser and frame with Rotate, so the two
                    // blocks must change together.
                    target.settings[target.series.SeriesInstanceUid] = new ViewMemo(target.windowWidth, target.windowLevel, target.isFlipped, target.scale, target.offsetX, target.offsetY, target.frame, target.isLoading, target.isDirty, target.isInverted);
                }

                target.index = 0;
                target.count = 0;
                // A cine series gets one row per frame, with a minimum of 1, so a cine series
                // reporting 0 frames gets 1. Any other series gets 1.
                target.rows = series.IsCine ? Math.Max(1, series.NumberOfFrames) : 1;
                if (target.settings.TryGetValue(series.SeriesInstanceUid, out ViewMemo memo))
                {
                    restored = true;
                    target.windowWidth = memo.WindowWidth;
                    target.windowLevel = memo.WindowLevel;
                    target.isFlipped = memo.WwwlUser;
                    target.scale = memo.Scale;
                    target.offsetX = memo.PanX;
                    target.offsetY = memo.PanY;
                    target.frame = memo.Rotate;
                    target.isLoading = memo.FlipH;
                    target.isDirty = memo.FlipV;
                    target.isInverted = memo.Invert;
                }
                else
                {
                    // A series never shown in this entry starts unscaled, unpanned and unflipped.
                    target.scale = 1d;
                    target.offsetX = target.offsetY = 0d;
                    target.isFlipped = false;
                    target.frame = 0;
                    target.isLoading = target.isDirty = target.isInverted = false;
                }
            }

            target.series = series;
            UpdateThumbnailLabels(target);
            selectedEntryIndex = -1;
            // isMarked is cleared before loading. Orientation is applied afterwards only when the
            // series changed, no memo was restored and nothing set isMarked during the load.
            viewState.isMarked = false;
            await LoadThumbnailAsync(target);
            if (seriesChanged && !restored && !viewState.isMarked)
            {
                ApplyOrientation(viewState);
            }

            // Cine controls are updated and cine may start for the newly shown series.
            UpdateCineVisibility();
            MaybeStartCine(viewState);
        }

        #endregion MainWindow
    }
}

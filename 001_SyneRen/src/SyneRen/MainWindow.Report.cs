/*
 * Runs the report window for the current study, the two-line ratio measuring tool and the
 * spine-label tool, all on shared MainWindow fields. OpenReport binds the report window to one
 * study key (ReportPath) and loads it through ShowReportDetails. SaveReport writes through
 * ReportStore and may then upload to PACS. A poll timer and the C-STORE ReportReceived event feed
 * remote report changes back through ApplyStudyUpdate. ReportRevision, ReportPath and reportWindow
 * must stay in step for conflict checks and refreshes to target the right study. Spine labels
 * advance through a sequence held in currentSpineLabel, and DeleteAllAnnotations resets that
 * sequence to its start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Two-line ratio tool driven by RatioClickStep. Steps 0 and 1 take the two ends of the first
        /// line, and steps 2 and 3 take the two ends of the second. The ratio shown is the first
        /// length over the second. Each click stores both the canvas point and the image point,
        /// because drawing uses canvas coordinates and lengths use image coordinates.
        /// </summary>
        private void HandleRatioToolClick(ViewState binding, Tool tool, MouseButtonEventArgs e)
        {
            // The tool flags choose which string-table texts the prompts use; any tool other than
            // Ttir and KidneyL2L gets the third set of names.
            bool ttir = tool == Tool.Ttir;
            bool kidney = tool == Tool.KidneyL2L;
            string toolName = ttir ? StringTable.GetString266() : kidney ? StringTable.GetString265() : StringTable.GetString264();
            string phase2Name = ttir ? StringTable.GetString268() : StringTable.GetString267();
            string p2d = ttir ? StringTable.GetString271() : kidney ? StringTable.GetString270() : StringTable.GetString269();

            // A right click discards the measure line in progress but does not reset
            // RatioClickStep.
            if (e.ChangedButton == MouseButton.Right)
            {
                RemoveMeasureLine(binding);
                statusText.Text = Localizer.Choose(p2d + StringTable.GetString272(), p2d + StringTable.GetString273());
                return;
            }

            // Only the left button moves the tool forward; middle and other buttons are ignored.
            if (e.ChangedButton != MouseButton.Left)
                return;

            var posCanvas = e.GetPosition(binding.canvas);
            // A click that cannot be mapped to the image leaves RatioClickStep unchanged, so the user
            // can click again at the same step.
            if (!TryViewportToImage(binding, posCanvas.X, posCanvas.Y, out var ix, out var iy))
            {
                statusText.Text = Localizer.Choose(p2d + StringTable.GetString274(), p2d + StringTable.GetString275());
                return;
            }

            var posImg = new Point(ix, iy);

            // Steps 0 and 2 only record a start point and show a preview. The start is kept in
            // dragStart (canvas) and lastPoint (image) until the next click closes the line.
            if (RatioClickStep == 0)
            {
                binding.dragStart = posCanvas;
                binding.lastPoint = posImg;
                ShowPreview(binding, posCanvas);
                RatioClickStep = 1;
                statusText.Text = Localizer.Choose(p2d + StringTable.GetString276() + toolName + StringTable.GetString277(), p2d + StringTable.GetString278() + toolName);
            }
            else if (RatioClickStep == 1 && binding.dragStart.HasValue)
            {
                // The step-1 branch needs dragStart; if it was cleared between clicks, the click
                // does nothing and the step stays at 1.
                RatioFirstViewStart = binding.dragStart.Value;
                RatioFirstImageStart = binding.lastPoint;
                RatioFirstViewEnd = posCanvas;
                RatioFirstImageEnd = posImg;
                ClearPreview(binding);
                DrawDimension(binding, RatioFirstViewStart, RatioFirstViewEnd, RatioFirstImageStart, RatioFirstImageEnd, toolName);
                // The first length is kept in RatioFirstLength until the second line is done. It is
                // measured with pixel spacing, so both lengths use the same units.
                RatioFirstLength = ComputeDistance(binding, RatioFirstImageStart, RatioFirstImageEnd);
                RatioClickStep = 2;
                statusText.Text = Localizer.Choose(p2d + StringTable.GetString276() + phase2Name + StringTable.GetString279(), p2d + StringTable.GetString280() + phase2Name);
            }
            else if (RatioClickStep == 2)
            {
                // The second line's start overwrites dragStart and lastPoint, which is safe
                // because the first line's points were already copied into the RatioFirst fields.
                binding.dragStart = posCanvas;
                binding.lastPoint = posImg;
                ShowPreview(binding, posCanvas);
                RatioClickStep = 3;
                statusText.Text = Localizer.Choose(p2d + StringTable.GetString276() + phase2Name + StringTable.GetString277(), p2d + StringTable.GetString278() + phase2Name);
            }
            else if (RatioClickStep == 3 && binding.dragStart.HasValue)
            {
                // On the closing click, the second line is drawn and measured, and the ratio is
                // formed from the length stored at step 1.
                RatioSecondViewStart = binding.dragStart.Value;
                RatioSecondImageStart = binding.lastPoint;
                RatioSecondViewEnd = posCanvas;
                RatioSecondImageEnd = posImg;
                ClearPreview(binding);
                double phase1Px = RatioFirstLength;
                Annotation ratioText = AddRatioLabel(binding, RatioSecondViewStart, RatioSecondViewEnd, RatioSecondImageStart, RatioSecondImageEnd, phase2Name, out double phase2Px);
                // The 1e-6 guard turns a zero-length second line into a ratio of 0 instead of
                // dividing by zero; for example, lengths 30 and 20 give 1.5, and 30 and 0 give 0.
                double ratio2 = phase2Px > 1e-6 ? phase1Px / phase2Px : 0;
                TryImageToCanvas(binding, RatioSecondImageEnd.X, RatioSecondImageEnd.Y, out _, out _);
                var sb2 = CreateColorBrush();
                var labelCanvas = new TextBlock
                {
                    Text = $"{p2d}{StringTable.GetString276()}{ratio2.ToString(StringTable.GetString175())}",
                    Foreground = sb2,
                    FontSize = 15,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
                    Padding = new Thickness(4, 2, 4, 2),
                    IsHitTestVisible = true,
                    Cursor = Cursors.Hand,
                };
                // The label is placed along the second line, offset by 26, and is tied to the
                // annotation only when AddRatioLabel returned one.
                PositionLabelOnLine(binding, labelCanvas, RatioSecondViewStart, RatioSecondViewEnd, 26);
                if (ratioText != null)
                    RegisterOverlayElement(binding, ratioText, labelCanvas);
                // The study work is saved and the status shows the same ratio text as the label;
                // RatioClickStep is not set here.
                SaveStudyWork();
                SelectToolWithStatus($"{p2d}{StringTable.GetString276()}{ratio2.ToString(StringTable.GetString175())}");
            }
        }

        /// <summary>
        /// Returns the measured length through px. The annotation returned is whatever
        /// binding.selectedAnnotation holds once DrawDimension has run, and it may be null.
        /// </summary>
        private Annotation AddRatioLabel(ViewState binding, Point viewStart, Point viewEnd, Point imageStart, Point imageEnd, string title, out double px)
        {
            px = DrawDimension(binding, viewStart, viewEnd, imageStart, imageEnd, title);
            return binding.selectedAnnotation;
        }

        /// <summary>
        /// ResolveSpacing runs before scaleX and scaleY are read, so the distance uses this view's
        /// current scale values and not ones left from an earlier series.
        /// </summary>
        private double ComputeDistance(ViewState binding, Point start, Point end)
        {
            ResolveSpacing(binding);
            return PixelSpacingReader.Distance(start.X, start.Y, end.X, end.Y,
                binding.scaleX, binding.scaleY);
        }

        /// <summary>
        /// The statistics reset runs on a pool thread. The store event is raised off the UI thread,
        /// so the handler marshals OpenStudyByUid onto the dispatcher before it touches the window.
        /// </summary>
        internal void StartReportListener()
        {
            Task.Run(DelegateCache.Instance.ResetStoreStatistics);
            CStoreService.ReportReceived += path => Dispatcher.BeginInvoke(() => OpenStudyByUid(path));
        }

        /// <summary>
        /// Opens or focuses the report window for the current study. It first asks about unsaved
        /// edits only when they belong to a different study.
        /// </summary>
        internal void OpenReport()
        {
            StudyViewModel study = GetCurrentOrFirstStudy();
            if (study == null)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString281(), StringTable.GetString282());
                return;
            }

            var newKey = StudyKey(study);

            // SaveReport runs here while ReportPath still holds the old key, so a Yes saves the
            // edits to the study they were made on. A No drops them, because keepEdits below will
            // be false.
            if (reportWindow != null && reportWindow.IsDirty && ReportPath != newKey)
            {
                var ynCancel = MessageBox.Show(reportWindow,
                    Localizer.Choose(StringTable.GetString283(), StringTable.GetString284()),
                    Localizer.Choose(StringTable.GetString285(), StringTable.GetString286()),
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Question);
                if (ynCancel == MessageBoxResult.Cancel)
                    return;
                if (ynCancel == MessageBoxResult.Yes)
                    SaveReport(false);
            }

            // The window and its event handlers are created only once; later calls reuse the same
            // instance, so handlers are never attached twice.
            if (reportWindow == null)
            {
                reportWindow = new ReportWindow(false) { Owner = this };
                reportWindow.SaveRequested += OnReportSaveRequested;
                reportWindow.PrintRequested += OnReportPrintRequested;
                reportWindow.DeleteRequested       += OnReportDeleteRequested;
                reportWindow.RefreshRequested      += OnReportRefreshRequested;
                reportWindow.SettingsChanged       += OnReportSettingsChanged;
                reportWindow.ContentEdited += RefreshReportTitle;
                reportWindow.Closing += OnReportClosing;
                reportWindow.Closed  += OnReportClosed;
            }

            // Unsaved edits survive only when the same study is reopened; in that case the reload
            // below is skipped so the typed text is not replaced.
            bool keepEdits = reportWindow.IsDirty && ReportPath == newKey;

            ReportPath = newKey;
            reportStudy = study;
            // Server-offer state is cleared because it belonged to whichever study the window
            // showed before.
            OfferedServerReportToken = null;
            AnnouncedReportRevision = 0;

            // With shared storage on, the cached copy for this key is dropped so the load below
            // reads the current shared report instead of a stale local one.
            if (ReportStore.SharedEnabled)
            {
                cachedReports.Remove(newKey);
                cachedReportKeys.Remove(newKey);
            }

            if (!keepEdits)
                ShowReportDetails(study);

            var studyDateRaw = study.StudyDate ?? StringTable.GetString15();
            // Same rule as FormatStudyDate: eight leading digits such as "12345678" become "1234",
            // "56", "78" joined by the string-table separator, and anything else, including a
            // shorter value, is shown unchanged.
            reportWindow.StudyDate = studyDateRaw.Length >= 8 && studyDateRaw.Substring(0, 8).All(char.IsDigit)
                ? $"{studyDateRaw.Substring(0, 4)}{StringTable.GetString287()}{studyDateRaw.Substring(4, 2)}{StringTable.GetString287()}{studyDateRaw.Substring(6, 2)}"
                : studyDateRaw;

            // A blank patient name falls back to the patient ID for the title.
            reportWindow.SetTitles(
                string.IsNullOrWhiteSpace(study.PatientName) ? study.PatientId : study.PatientName,
                study.HeaderLine);

            if (!reportWindow.IsVisible)
                reportWindow.Show();
            else
                reportWindow.Activate();

            // Polling is restarted, and one refresh is started without waiting, so remote changes
            // are checked at once rather than after the first interval.
            RestartPollTimer();
            _ = TryRefreshReportsAsync(false);
        }

        /// <summary>
        /// Returns the string-table default for null. Values shorter than eight characters or with
        /// a non-digit in the first eight are returned unchanged. Otherwise the first eight digits
        /// are split into 4, 2 and 2 pieces.
        /// </summary>
        internal static string FormatStudyDate(string studyDateRaw)
        {
            if (studyDateRaw == null || studyDateRaw.Length < 8 || !studyDateRaw.Substring(0, 8).All(char.IsDigit))
                return studyDateRaw ?? StringTable.GetString15();

            return $"{studyDateRaw.Substring(0, 4)}{StringTable.GetString287()}{studyDateRaw.Substring(4, 2)}{StringTable.GetString287()}{studyDateRaw.Substring(6, 2)}";
        }

        internal static string FormatReportText(string text)
        {
            return TextSanitizer.NormalizeLabel(text);
        }

        /// <summary>
        /// Loads the cached report into the window and resets its dirty state, revision and footer.
        /// It does nothing when no window exists.
        /// </summary>
        internal void ShowReportDetails(StudyViewModel study)
        {
            if (reportWindow == null)
                return;

            // Each part prefers the rich document, falls back to converting the plain text, and
            // stays null when both are empty or the report is missing.
            Report report = LoadStudyCache(study);
            Document findings = report?.FindingsDoc;
            if (findings == null)
                findings = string.IsNullOrEmpty(report?.Findings) ? null : Document.FromText(report.Findings);
            Document impression = report?.ImpressionDoc;
            if (impression == null)
                impression = string.IsNullOrEmpty(report?.Impression) ? null : Document.FromText(report.Impression);

            reportWindow.SetContent(findings, impression, report?.ReportCalc);
            // The default template is tried only when nothing was loaded and there is no
            // calculation block, so an existing report is never overlaid by it.
            if (reportWindow.IsContentEmpty && report?.ReportCalc == null)
                reportWindow.TryLoadDefaultTemplate();

            // A blank creator falls back to the last creator stored in the app settings, which
            // SaveReport keeps up to date.
            reportWindow.ReportCreator = !string.IsNullOrWhiteSpace(report?.ReportCreator)
                ? report.ReportCreator
                : AppSettings.Load().LastReportCreator;
            // MarkClean comes after SetContent so that loading content is not counted as a user
            // edit by IsDirty.
            reportWindow.MarkClean();
            // ReportRevision holds the revision this window last loaded or saved. SaveReport compares
            // it with the shared revision to spot newer edits by others.
            ReportRevision = report?.ReportRev ?? 0;
            reportWindow.Title = Localizer.Choose(StringTable.GetString285(), StringTable.GetString286());

            string footer;
            // A report that is missing or has version 0 or less gets an empty-default footer;
            // otherwise the footer joins version, author and save time.
            if (report == null || report.ReportVersion <= 0)
            {
                footer = StringTable.GetString15();
            }
            else
            {
                footer = StringTable.GetString288() + report.ReportVersion + StringTable.GetString181() + report.ReportAuthor
                    + StringTable.GetString181() + report.ReportSavedAt;
            }
            reportWindow.SetFooterText(footer);
        }

        /// <summary>
        /// Creates the timer on first use and then reconfigures it. The interval is read again from
        /// settings on each call.
        /// </summary>
        internal void RestartPollTimer()
        {
            if (ReportPollTimer == null)
                ReportPollTimer = new DispatcherTimer();

            // The timer is stopped before the interval changes and restarted after, so a new
            // PollSeconds value takes effect at once.
            ReportPollTimer.Stop();
            ReportPollTimer.Interval = TimeSpan.FromSeconds(AppSettings.Load().PollSeconds);
            // Removing the handler before adding it keeps exactly one OnPollTick subscription,
            // however many times this method runs.
            ReportPollTimer.Tick -= OnPollTick;
            ReportPollTimer.Tick += OnPollTick;
            ReportPollTimer.Start();
        }

        /// <summary>
        /// Once the report window is gone, the timer stops itself; otherwise each tick starts both
        /// checks without waiting for them.
        /// </summary>
        internal void OnPollTick(object sender, EventArgs e)
        {
            if (reportWindow == null)
            {
                ReportPollTimer?.Stop();
                return;
            }

            _ = CheckSharedReportAsync();
            _ = TryRefreshReportsAsync(false);
        }

        /// <summary>
        /// Checks the three PACS conditions in order and reports the first one that fails through
        /// msg; msg is the string-table default when the result is true.
        /// </summary>
        internal static bool CanSaveToPacs(StudyViewModel study, out string msg)
        {
            msg = StringTable.GetString15();
            // ForcePacsSave allows an upload even when the PACS sync setting is off.
            if (!AppSettings.Load().SyncWithPacs && !PacsSaveStore.ForcePacsSave)
            {
                msg = Localizer.Choose(StringTable.GetString289(), StringTable.GetString290());
                return false;
            }

            if (!ReportDicom.IsRemoteConfigured(ClientSettings.Load()))
            {
                msg = Localizer.Choose(StringTable.GetString291(), StringTable.GetString292());
                return false;
            }

            if (study == null || string.IsNullOrWhiteSpace(study.StudyInstanceUid))
            {
                msg = Localizer.Choose(StringTable.GetString293(), StringTable.GetString294());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves the window's content for ReportPath, or clears it when clear is true. It checks
        /// for a newer shared revision first and may then start a PACS upload.
        /// </summary>
        internal void SaveReport(bool clear = false)
        {
            var filler = new ReportFiller();
            if (string.IsNullOrEmpty(ReportPath) || reportWindow == null)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString295(), StringTable.GetString296());
                return;
            }

            filler.StudyUid = ReportPath;
            StudyViewModel study = reportStudy;
            // If reportStudy is missing, the study is found among the loaded studies by UID, and
            // failing that the current or first study is used.
            if (study == null)
            {
                var candidates = loadedStudies;
                study = candidates?.FirstOrDefault(filler.StudyMatches);
                if (study == null)
                    study = GetCurrentOrFirstStudy();
            }
            filler.Study = study;

            if (ReportStore.SharedEnabled)
            {
                var shared = ReportStore.TryLoadShared(filler.StudyUid);
                // A shared revision above ReportRevision means someone saved after this window
                // loaded. For example, loaded at 3 and shared at 4 prompts; Yes falls through and
                // overwrites, No loads theirs, Cancel does nothing.
                if (shared != null && shared.ReportRev > ReportRevision)
                {
                    string editor = string.IsNullOrWhiteSpace(shared.ReportEditor)
                        ? Localizer.Choose(StringTable.GetString297(), StringTable.GetString298())
                        : shared.ReportEditor;
                    var answer = MessageBox.Show(reportWindow,
                        Localizer.Choose(editor + StringTable.GetString299() + shared.ReportEditedAt + StringTable.GetString300(),
                            editor + StringTable.GetString301() + shared.ReportEditedAt + StringTable.GetString302())
                        + Localizer.Choose(StringTable.GetString303(), StringTable.GetString304())
                        + Localizer.Choose(StringTable.GetString305(), StringTable.GetString306())
                        + Localizer.Choose(StringTable.GetString307(), StringTable.GetString308()),
                        Localizer.Choose(StringTable.GetString309(), StringTable.GetString310()),
                        MessageBoxButton.YesNoCancel,
                        MessageBoxImage.Warning);
                    if (answer == MessageBoxResult.Cancel)
                        return;
                    if (answer == MessageBoxResult.No)
                    {
                        // The local text goes to the clipboard before it is replaced. Clipboard
                        // errors are swallowed so the reload still happens.
                        try
                        {
                            Clipboard.SetText(reportWindow.Findings + Environment.NewLine + Environment.NewLine + reportWindow.Impression);
                        }
                        catch
                        {
                        }

                        // The shared report replaces the cache before ShowReportDetails, so the
                        // window shows their version and ReportRevision moves up to theirs.
                        CacheStudy(filler.StudyUid, shared);
                        ShowReportDetails(filler.Study);
                        reportWindow.SetNoteText(Localizer.Choose(StringTable.GetString311(), StringTable.GetString312()));
                        return;
                    }
                }
            }

            // With clear set, findings, impression, calculations, creator and key images are all
            // written as null.
            filler.FindingsDoc = clear ? null : reportWindow.FindingsDoc;
            filler.ImpressionDoc = clear ? null : reportWindow.ImpressionDoc;
            filler.ReportCalc = clear ? null : reportWindow.Calc;
            // ReportPendingUpload records whether an upload will be tried, and ApplyStudyUpdate
            // uses that flag to keep remote versions from overwriting a local save that has not
            // been uploaded.
            filler.ReportPendingUpload = CanSaveToPacs(filler.Study, out string pacsMessage);
            filler.ReportEditor = AppSettings.Load().AuthorName;
            filler.ReportCreator = clear ? null : reportWindow.ReportCreator.Trim();
            // The settings file is rewritten only when the creator actually changed.
            if (!string.IsNullOrEmpty(filler.ReportCreator))
            {
                var settings = AppSettings.Load();
                if (settings.LastReportCreator != filler.ReportCreator)
                {
                    settings.LastReportCreator = filler.ReportCreator;
                    settings.Save();
                }
            }

            filler.KeyImages = !clear && filler.Study != null ? FilterKeyImages(filler.Study, CollectKeyImages(filler.Study)) : null;
            // UpdateReport applies the filler's values to the stored report; the returned report
            // supplies the revision and time used below.
            Report saved = ReportStore.UpdateReport(filler.StudyUid, filler.ApplyToReport);
            CacheStudy(filler.StudyUid, saved);
            // Taking the new revision keeps the next save from treating this save as someone
            // else's edit.
            ReportRevision = saved.ReportRev;
            RefreshReportFlag(filler.Study);
            reportWindow.MarkClean();
            reportWindow.HideBanner();
            reportWindow.Title = clear
                ? Localizer.Choose(StringTable.GetString285(), StringTable.GetString286())
                : Localizer.Choose(StringTable.GetString313(), StringTable.GetString314());

            string sharedStatus = SharedStatus(saved);
            statusText.Text = (clear
                ? Localizer.Choose(StringTable.GetString317(), StringTable.GetString318())
                : Localizer.Choose(StringTable.GetString315() + saved.SavedAt, StringTable.GetString316() + saved.SavedAt)) + sharedStatus;
            if (sharedStatus.Length > 0)
            {
                reportWindow.SetNoteText((clear
                    ? Localizer.Choose(StringTable.GetString321(), StringTable.GetString322())
                    : Localizer.Choose(StringTable.GetString319(), StringTable.GetString320())) + sharedStatus);
            }

            // Without an upload, the footer shows why PACS was skipped; otherwise the upload runs
            // in the background without being awaited.
            if (!filler.ReportPendingUpload)
            {
                reportWindow.SetFooterText(pacsMessage);
                return;
            }

            _ = SaveReportToPacsAsync(filler.Study, filler.StudyUid, saved, clear);
        }

        /// <summary>
        /// Writes a remote report into the local store. Unless force is set, it skips when there is
        /// an unsent local save, when the remote version is older, or when the remote token matches
        /// the stored SOP UID.
        /// </summary>
        internal void ApplyStudyUpdate(string key, StudyViewModel study, ReportInstance remote, bool refreshWindow, bool force)
        {
            var context = new RefreshContext();
            context.Study = study;
            context.Report = remote;
            Report existing = ReportStore.LoadReport(key) ?? new Report();
            if (!force)
            {
                // For example, a stored version of 3 and a remote version of 2 skip; equal
                // versions pass this test unless the token matches.
                if (existing.ReportPendingUpload || context.Report.Version < existing.ReportVersion || context.Report.MatchesToken(existing.ReportSopUid))
                    return;
            }

            Report updated = ReportStore.UpdateReport(key, context.CopyReportFields);
            CacheStudy(key, updated);
            RefreshReportFlag(context.Study);
            OfferedServerReportToken = null;
            // The open window is refreshed only when asked and only when it shows this key, and
            // ReportRevision is synced so later saves do not flag a conflict.
            if (refreshWindow && reportWindow != null && ReportPath == key)
            {
                reportWindow.SetContent(updated.FindingsDoc, updated.ImpressionDoc, updated.ReportCalc);
                ReportRevision = updated.ReportRev;
                reportWindow.Title = Localizer.Choose(StringTable.GetString285(), StringTable.GetString286());
            }
        }

        /// <summary>
        /// Handles a received file: it reads report metadata from path, finds the matching loaded
        /// study, and applies the update without force.
        /// </summary>
        internal void OpenStudyByUid(string path)
        {
            var lookup = new StudyLookupContext();
            lookup.Report = ReportDicom.ReadReportMetadata(path);
            if (lookup.Report == null || string.IsNullOrWhiteSpace(lookup.Report.StudyInstanceUid))
                return;

            var candidates = loadedStudies;
            StudyViewModel study = candidates?.FirstOrDefault(lookup.MatchesStudy);
            // When no loaded study matches, the key is built from the study UID alone.
            string key = study != null
                ? StudyKey(study)
                : ReportStore.BuildCacheKey(lookup.Report.StudyInstanceUid, null, null, null);
            // The window's unsaved edits for the same key take precedence; the incoming report is
            // not applied.
            if (reportWindow != null && ReportPath == key && reportWindow.IsDirty)
                return;

            ApplyStudyUpdate(key, study, lookup.Report, true, false);
        }

        /// <summary>
        /// Only the footer of a window showing this key is changed; other keys are ignored.
        /// </summary>
        internal void UpdateReportText(string key, string text)
        {
            if (reportWindow != null && ReportPath == key)
                reportWindow.SetFooterText(text);
        }

        /// <summary>
        /// Dates shorter than eight characters give the default. Times shorter than four characters
        /// give the date only. For example, "12345678" with "0930" adds hours "09" and minutes "30"
        /// after the date pieces.
        /// </summary>
        internal static string FormatStudyLabel(string date, string time)
        {
            if (date.Length < 8)
                return StringTable.GetString15();

            string formatted = $"{date.Substring(0, 4)}{StringTable.GetString287()}{date.Substring(4, 2)}{StringTable.GetString287()}{date.Substring(6, 2)}";
            if (time.Length < 4)
                return formatted;

            return formatted + StringTable.GetString323() + time.Substring(0, 2) + StringTable.GetString324() + time.Substring(2, 2);
        }

        /// <summary>
        /// The settings window is opened when the spine-label tool is active and closed otherwise.
        /// </summary>
        internal void OnReportReceived()
        {
            if (activeTool == Tool.SpineLabel)
            {
                OpenToolSettings();
                return;
            }

            SpineLabelSettingsWindow?.Close();
        }

        /// <summary>
        /// Reuses an open settings window. Otherwise it loads settings, resets the current label to
        /// the start label, wires events, and opens the window offset from the main window.
        /// </summary>
        internal void OpenToolSettings()
        {
            var context = new SettingsContext();
            context.Owner = this;
            if (SpineLabelSettingsWindow != null)
            {
                SpineLabelSettingsWindow.Activate();
                return;
            }

            UserSettings settings = UserSettings.Load();
            currentSpineLabel = settings.Start;
            context.SpineLabelWindow = new SettingsWindow2(settings) { Owner = this };
            context.SpineLabelWindow.CurrentPicked += context.SetCurrentSpineLabel;
            context.SpineLabelWindow.SettingsChanged += context.ApplySettings;
            context.SpineLabelWindow.DeleteAllRequested += DeleteAllAnnotations;
            context.SpineLabelWindow.Closed += context.OnSpineLabelClosed;
            context.SpineLabelWindow.WindowStartupLocation = WindowStartupLocation.Manual;
            context.SpineLabelWindow.Left = Left + 90;
            context.SpineLabelWindow.Top = Top + 120;
            // The reference is stored before Show so DrawLabelAtPoint and DeleteAllAnnotations
            // read live settings from this window.
            SpineLabelSettingsWindow = context.SpineLabelWindow;
            context.SpineLabelWindow.Show();
            statusText.Text = Localizer.Choose(StringTable.GetString325() + currentSpineLabel + StringTable.GetString326(), StringTable.GetString327() + currentSpineLabel);
        }

        /// <summary>
        /// Places currentSpineLabel centred on point, then moves on to the next label.
        /// </summary>
        private void DrawLabelAtPoint(ViewState binding, Point point)
        {
            // Settings from the open window take precedence over the stored ones.
            UserSettings settings = SpineLabelSettingsWindow?.Settings ?? UserSettings.Load();
            // A null current label means the sequence has run out or no start was set, so nothing
            // is placed.
            if (currentSpineLabel == null)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString328(), StringTable.GetString329());
                return;
            }

            FitCanvasToViewport(binding);
            // An undo entry is pushed before the label is added, so undo removes it.
            PushUndoMeasurement(binding);
            Color color = ParseToolColor(settings);
            var label = new TextBlock
            {
                Text = currentSpineLabel,
                Foreground = new SolidColorBrush(color),
                FontSize = settings.FontSize,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = true,
            };
            // Measuring at infinite size gives the text's natural size. For example, a 40×20 label
            // at (100,50) gets left 80 and top 40.
            label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(label, point.X - label.DesiredSize.Width / 2);
            Canvas.SetTop(label, point.Y - label.DesiredSize.Height / 2);

            var annotation = new Annotation
            {
                comment = StringTable.GetString330(),
                color = color,
                opacity = 1,
            };
            annotation.visuals.Add(label);
            AttachItem(binding, annotation);

            string placed = currentSpineLabel;
            // The next label comes from the settings' sequence; null means none follows, which
            // changes the status wording.
            currentSpineLabel = settings.GetAdjacentLabel(placed);
            SpineLabelSettingsWindow?.SelectStart(currentSpineLabel);
            statusText.Text = currentSpineLabel != null
                ? Localizer.Choose(StringTable.GetString331() + placed + StringTable.GetString334() + currentSpineLabel, StringTable.GetString331() + placed + StringTable.GetString335() + currentSpineLabel)
                : Localizer.Choose(StringTable.GetString331() + placed + StringTable.GetString332(), StringTable.GetString331() + placed + StringTable.GetString333());
        }

        /// <summary>
        /// Any failure to parse the settings colour, including a null or invalid string, falls back
        /// to the fixed RGB colour.
        /// </summary>
        internal static Color ParseToolColor(UserSettings settings)
        {
            try
            {
                return (Color)ColorConverter.ConvertFromString(settings.Color);
            }
            catch
            {
                return Color.FromRgb(255, 212, 59);
            }
        }

        /// <summary>
        /// Recolours and resizes matching annotations only in the current cell's current series.
        /// </summary>
        internal void ApplyToolColor(UserSettings settings)
        {
            ViewState binding = GetCurrentCell();
            if (binding.series == null || !binding.overlays.TryGetValue(BuildSeriesKey(binding), out List<Annotation> list))
                return;

            Color color = ParseToolColor(settings);
            foreach (Annotation annotation in list.Where(DelegateCache.Instance.IsKindMatch))
            {
                annotation.color = color;
                foreach (TextBlock label in annotation.visuals.OfType<TextBlock>())
                {
                    // Each label's centre is taken before the font changes and restored after
                    // re-measuring, so a larger font grows around the same point.
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    double centerX = Canvas.GetLeft(label) + label.DesiredSize.Width / 2;
                    double centerY = Canvas.GetTop(label) + label.DesiredSize.Height / 2;
                    label.FontSize = settings.FontSize;
                    label.Foreground = new SolidColorBrush(color);
                    label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                    // Canvas.GetLeft and GetTop return NaN for an unset position, and such labels
                    // are left where they are.
                    if (!double.IsNaN(centerX))
                        Canvas.SetLeft(label, centerX - label.DesiredSize.Width / 2);
                    if (!double.IsNaN(centerY))
                        Canvas.SetTop(label, centerY - label.DesiredSize.Height / 2);
                }

                ApplyStyle(annotation, binding.zoom);
            }
        }

        /// <summary>
        /// Removes every spine label of the current study from all views, stored overlays and the
        /// cached report shots, after confirmation. It then resets the sequence to its start label.
        /// </summary>
        internal void DeleteAllAnnotations()
        {
            ViewState current = GetCurrentCell();
            StudyViewModel study = FindStudyForKey(current.series);
            if (study == null)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString336(), StringTable.GetString337());
                return;
            }

            // A set is used because the same overlay list may be reached from both a viewer and an
            // annotations entry; each list is processed once.
            var buckets = new HashSet<List<Annotation>>();
            foreach (ViewState cell in viewers)
            {
                if (IsSeriesInStudy(cell.series, study))
                {
                    foreach (List<Annotation> list in cell.overlays.Values)
                        buckets.Add(list);
                }
            }

            foreach (SeriesEntry entry in annotations)
            {
                if (IsSeriesInStudy(entry.series, study))
                {
                    foreach (List<Annotation> list in entry.overlays.Values)
                        buckets.Add(list);
                }
            }

            Report report = LoadStudyCache(study);
            // Saved labels in the cached report are counted too, so labels stored but not on
            // screen still allow the delete.
            int savedCount = report != null ? report.Shots.Sum(DelegateCache.Instance.CountSavedSpineLabels) : 0;
            if (buckets.Sum(DelegateCache.Instance.CountSpineLabels) == 0 && savedCount == 0)
            {
                statusText.Text = Localizer.Choose(StringTable.GetString338(), StringTable.GetString339());
                return;
            }

            // The confirmation is owned by the settings window when it is open, so it appears over
            // that window.
            Window owner = SpineLabelSettingsWindow;
            if (owner == null)
                owner = this;
            if (MessageBox.Show(owner, Localizer.Choose(StringTable.GetString340(), StringTable.GetString341()), StringTable.GetString342(),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            var removed = new HashSet<UIElement>();
            foreach (List<Annotation> list in buckets)
            {
                // ToList copies the matches first, because removing from the list while
                // enumerating it would throw.
                foreach (Annotation annotation in list.Where(DelegateCache.Instance.IsKindMatchC).ToList())
                {
                    foreach (UIElement element in annotation.visuals)
                        removed.Add(element);
                    list.Remove(annotation);
                }
            }

            // The removed visuals are taken off every viewer's canvas, since a list may be shown
            // in cells other than the current one.
            foreach (ViewState cell in viewers)
            {
                foreach (UIElement element in removed)
                {
                    cell.canvas.Children.Remove(element);
                    cell.visuals.Remove(element);
                }

                if (cell.selectedAnnotation != null && cell.selectedAnnotation.comment == StringTable.GetString330())
                    cell.selectedAnnotation = null;
            }

            if (report != null)
            {
                foreach (Shot shot in report.Shots)
                    shot.Items.RemoveAll(DelegateCache.Instance.IsSavedSpineLabel);
            }

            // The current label goes back to the start from live or stored settings.
            string start = (SpineLabelSettingsWindow?.Settings ?? UserSettings.Load()).Start;
            currentSpineLabel = start;
            SpineLabelSettingsWindow?.SelectStart(start);
            statusText.Text = Localizer.Choose(StringTable.GetString343() + start + StringTable.GetString344(), StringTable.GetString345() + start + StringTable.GetString346());
        }

        /// <summary>
        /// Ignores null or empty UIDs and stores the rest in the excluded set. A UID beginning with
        /// the string-table prefix loses its first two characters first.
        /// </summary>
        internal void AddRemovedUid(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return;

            excludedStudyUids.Add(uid.StartsWith(StringTable.GetString347(), StringComparison.Ordinal) ? uid.Substring(2) : uid);
        }

        /// <summary>
        /// Blank entries are filtered out first, and each remaining UID is removed from the
        /// excluded set.
        /// </summary>
        internal void RemoveUids(IEnumerable<string> uids)
        {
            var filter = new ExcludedPathFilter();
            filter.ExcludedPaths = new HashSet<string>(uids.Where(DelegateCache.Instance.IsNonEmptyText));
            excludedStudyUids.RemoveWhere(filter.IsExcluded);
        }

        /// <summary>
        /// Returns null for a null series or when no studies are loaded. It checks the series cache
        /// first and falls back to a linear search through the loaded studies.
        /// </summary>
        internal StudyViewModel FindStudyForKey(DicomSeries series)
        {
            var filter = new SeriesFilter();
            filter.Series = series;
            if (filter.Series == null || loadedStudies == null)
                return null;

            if (seriesCache.TryGetValue(filter.Series, out CachedSeries cached))
                return cached.Study;

            return loadedStudies.FirstOrDefault(filter.HasSeries);
        }

        /// <summary>
        /// Falls back to the first loaded study when the current cell has no study, and returns
        /// null only when no studies are loaded at all.
        /// </summary>
        internal StudyViewModel GetCurrentOrFirstStudy()
        {
            StudyViewModel study = FindStudyForKey(GetCurrentCell()?.series);
            if (study == null)
            {
                var candidates = loadedStudies;
                if (candidates == null)
                    return null;
                study = candidates.FirstOrDefault();
            }

            return study;
        }
    }
}

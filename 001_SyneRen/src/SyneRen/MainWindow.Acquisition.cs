/*
 * Loads studies into the viewer from dropped files, folders or zip archives, and maps viewport
 * clicks to patient-space points. A drop is routed by priority: the first zip archive, then the
 * first video file, then the first folder, then loose files that all share one directory. A zip is
 * extracted to a fresh temporary folder and then loaded like any folder. LoadFolderAsync builds a
 * loading profile and loader, can show a first series while studies are still arriving, then
 * replaces loadedStudies and loadedSeries, refreshes the lists and header and starts background
 * work under the load's cancellation token. Status text, recentFiles and ExtractedArchiveFolder
 * are shared across these paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// The undo state is pushed before any check, so an undo entry is recorded even when the
        /// click is then rejected for missing geometry or for falling outside the image.
        /// </summary>
        private async Task HandleViewportClickAsync(ViewState view, MouseButtonEventArgs e)
        {
            try
            {
                PushUndoState();

                ImageGeometry geometry = view.Geometry;

                // Geometry is read lazily, only when the view has none or an invalid one; the path
                // comes from view.filePath or, if that is empty, from the series instance at the
                // current image index.
                if (geometry == null || !geometry.Valid)
                {
                    string path = view.filePath;

                    if (string.IsNullOrEmpty(path)
                        && view.series != null
                        && view.series.Count > 0)
                    {
                        // The clamp keeps the index inside the series: with 5 instances,
                        // imageIndex 7 reads instance 4 and imageIndex -1 reads instance 0.
                        path =
                            view.series.Instances[
                                Math.Clamp(
                                    view.imageIndex,
                                    0,
                                    view.series.Count - 1)].FilePath;
                    }

                    if (!string.IsNullOrEmpty(path))
                    {
                        // The file read runs on the thread pool, and the result is assigned to the
                        // view after the await resumes.
                        view.Geometry = await Task.Run(() => ImageGeometry.LoadFromFile(path));
                    }
                }

                ImageGeometry current = view.Geometry;

                // Geometry is read again after the load attempt; an empty path or a file without
                // valid geometry ends the click with a status message.
                if (current == null || !current.Valid)
                {
                    statusText.Text = Localizer.Choose(StringTable.NoGeometry(), StringTable.NoGeometryAlt());

                    return;
                }

                // The canvas is fitted to the viewport before the mouse position is taken relative
                // to that canvas.
                FitCanvasToViewport(view);

                Point mouse = e.GetPosition(view.canvas);

                // A false result means the click lies outside the image, so no patient point is
                // set, no crosshair moves and no viewers are synced.
                if (!TryViewportToImage(
                        view,
                        mouse.X,
                        mouse.Y,
                        out double imageX,
                        out double imageY))
                {
                    statusText.Text = Localizer.Choose(StringTable.OutsideImage(), StringTable.OutsideImageAlt());

                    return;
                }

                // CursorPatientPoint receives the patient-space point as three values, written out below
                // in the order 0, 1, 2.
                CursorPatientPoint = current.PixelToPatient(imageX, imageY);

                PositionCrosshair(view, mouse.X, mouse.Y);

                // Each of the three coordinates uses the same format string and is joined by the
                // separator between a fixed prefix and suffix.
                statusText.Text =
                    StringTable.PatientPointPrefix()
                    + CursorPatientPoint[0].ToString(StringTable.GetString173())
                    + StringTable.CoordinateSeparator()
                    + CursorPatientPoint[1].ToString(StringTable.GetString173())
                    + StringTable.CoordinateSeparator()
                    + CursorPatientPoint[2].ToString(StringTable.GetString173())
                    + StringTable.PatientPointSuffix();

                // Other viewers are synced only after the point and status are set, using the
                // clicked view's slot index.
                await SyncViewersToCursorAsync(view.slotIndex);
            }
            catch (Exception ex)
            {
                // Failures from the geometry load, the mapping or the sync all end here, with the
                // exception message appended to a localized prefix.
                statusText.Text = Localizer.Choose(StringTable.PointLookupFailed(), StringTable.PointLookupFailedAlt()) + ex.Message;
            }
        }

        /// <summary>
        /// With an active license, a missing current license counts as not allowed, and the drop is
        /// refused with a dialog before any path is inspected.
        /// </summary>
        private async Task LoadDroppedPathsAsync(string[] paths)
        {
            if (LicenseManager.IsActive)
            {
                if (!(LicenseManager.Current?.AllowOpenOther ?? false))
                {
                    System.Windows.MessageBox.Show(
                        Localizer.Choose(StringTable.LocalOpenBlocked(), StringTable.LocalOpenBlockedAlt()),
                        Localizer.Choose(StringTable.LicenseTitle(), StringTable.LicenseTitleAlt()));
                    return;
                }
            }

            if (paths == null || paths.Length == 0)
                return;

            // The drop is rejected only when studies are already loaded and every path is
            // excluded; with nothing loaded, excluded paths still go through the routing below.
            if (loadedStudies.Count > 0 && paths.All(IsPathExcluded))
            {
                statusText.Text = Localizer.Choose(StringTable.AllPathsExcluded(), StringTable.AllPathsExcludedAlt());
                return;
            }

            // The first zip archive is opened through OpenZipArchiveAsync, which extracts it; it
            // takes priority over accepted files and folders.
            string firstPath = paths.FirstOrDefault(path => File.Exists(path) && string.Equals(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase));

            // Archives win over every other dropped item; the path is added to recent files only
            // when the load left at least one study.
            if (firstPath != null)
            {
                await OpenZipArchiveAsync(firstPath);

                if (loadedStudies.Count > 0)
                    recentFiles.Add(firstPath);

                return;
            }

            // A video file is opened by LoadFile and is not added to recent files.
            string acceptedFile = paths.FirstOrDefault(Imaging.SeriesLoader.IsVideoFile);

            if (acceptedFile != null)
            {
                LoadFile(acceptedFile);

                return;
            }

            // The first existing directory is loaded; any further folders in the same drop are
            // ignored.
            string folderPath = paths.FirstOrDefault(Directory.Exists);

            if (folderPath != null)
            {
                await LoadFolderAsync(folderPath, false);

                if (loadedStudies.Count > 0)
                    recentFiles.Add(folderPath);

                return;
            }

            // Remaining loose files, minus videos, are reduced to their distinct parent
            // directories, compared case-insensitively.
            List<string> files = paths
                .Where(File.Exists)
                .Where(path => !Imaging.SeriesLoader.IsVideoFile(path))
                .ToList();

            if (files.Count == 0)
                return;

            List<string> filePaths = files
                .Select(file => Path.GetDirectoryName(file))
                .Where(directory => !string.IsNullOrEmpty(directory))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Only one shared directory is loaded: two files from the same folder load that
            // folder, while files from two folders do nothing.
            if (filePaths.Count == 1)
            {
                await LoadFolderAsync(filePaths[0], false);

                if (loadedStudies.Count > 0)
                    recentFiles.Add(filePaths[0]);
            }
        }

        /// <summary>
        /// The sender's Tag must be a StudyViewModel with at least one key image, and only the
        /// first key image is applied.
        /// </summary>
        private async void OnKeyImagePreviewClick(
            object sender,
            RoutedEventArgs e)
        {
            if (sender is not FrameworkElement element)
            {
                return;
            }

            if (element.Tag is not StudyViewModel study ||
                study.KeyImages.Count <= 0)
            {
                return;
            }

            await ApplyKeyImageAsync(study.KeyImages[0]);
        }

        /// <summary>
        /// When showSummary is true, no series is shown early, and a summary is reported instead of
        /// a series selection; background work then runs only if series exist.
        /// </summary>
        private async Task LoadFolderAsync(string folderPath, bool showSummary)
        {
            ResetViewerState();

            // Each load creates a new token source, and the token captured here is the one later
            // handed to the background work of this load.
            LoadCancellation = new CancellationTokenSource();
            CancellationToken loadToken = LoadCancellation.Token;

            try
            {
                // An active license replaces this profile from viewerSettings with a fixed one
                // built below.
                loadingProfile = LoadingProfile.Create(folderPath, viewerSettings);

                if (LicenseManager.IsActive)
                {
                    // With an active license the profile built from viewerSettings is replaced by
                    // fixed settings: 4 header reads, 2 decodes, thumbnails for up to 60 series,
                    // no local cache, 30 s I/O timeout, 1 retry, 16 cached slices.
                    loadingProfile = LoadingProfile.Create(folderPath, new ViewerSettings
                    {
                        ForceLowLoadMode = false,
                        LocalHeaderConcurrency = 4,
                        LocalDecodeConcurrency = 2,
                        LocalThumbnailMaxSeries = 60,
                        LocalEnableThumbnails = true,
                        LocalUseLocalCache = false,
                        IoTimeoutSeconds = 30,
                        MaxIoRetries = 1,
                        MaxDecodedSliceCache = 16
                    });
                }

                // The loader is sized by the profile's decode concurrency before the remaining
                // profile settings are applied.
                imageLoader = new DicomImageLoader(loadingProfile.DecodeConcurrency);
                imageLoader.ApplySettings(loadingProfile);

                SetStatusText(
                    true,
                    showSummary
                        ? Localizer.Choose(StringTable.RefreshingWithProfile(), StringTable.RefreshingWithProfileAlt()) + loadingProfile.Describe()
                        : Localizer.Choose(StringTable.LoadingWithProfile(), StringTable.LoadingWithProfileAlt()) + loadingProfile.Describe());

                // Progress captures the UI synchronization context when it is created here, so
                // status updates from the loader are posted back to the UI thread.
                Progress<string> progress =
                    new Progress<string>(text => SetStatusText(true, text));

                bool initialShown = false;
                Task initialLoad = null;

                // The first batch holding a non-video series starts selecting that series into
                // slot 0 while loading continues; initialShown keeps this to a single start, and
                // refresh mode skips it.
                IProgress<IReadOnlyList<StudyViewModel>> batchProgress =
                    new Progress<IReadOnlyList<StudyViewModel>>(batch =>
                    {
                        if (showSummary || initialShown || batch == null)
                            return;

                        DicomSeries firstSeries = batch
                            .Where(study => !study.IsVideoStudy)
                            .SelectMany(study => study.Series)
                            .FirstOrDefault();

                        if (firstSeries == null)
                            return;

                        initialShown = true;
                        initialLoad = SelectSeriesAtAsync(0, firstSeries);
                    });

                IReadOnlyList<StudyViewModel> studies =
                    await seriesLoader.LoadStudiesAsync(
                        folderPath,
                        progress,
                        loadToken,
                        loadingProfile,
                        batchProgress.Report);

                // Only the first video study feeds the video panel; all other studies become the
                // image studies.
                StudyViewModel videoStudy = studies.FirstOrDefault(study => study.IsVideoStudy);

                List<StudyViewModel> imageStudies = studies
                    .Where(study => !study.IsVideoStudy)
                    .ToList();

                // Thumbnails already made for the previous studies are carried over to the new
                // list before it replaces the old one.
                if (loadedStudies != null)
                    CopyThumbnailsBetweenStudies(loadedStudies, imageStudies);

                loadedStudies = imageStudies;
                AssignLoadGroup(loadedStudies, folderPath);
                // Series are flattened in study order, so loadedSeries[0] is the first series of
                // the first study.
                loadedSeries = loadedStudies.SelectMany(study => study.Series).ToList();
                RebindPositions();

                if (videoStudy != null && videoStudy.Series.Count > 0)
                {
                    videoPanel.Visibility = Visibility.Visible;
                    // The list is cleared and then given a new copy of the video series.
                    videoSeriesList.ItemsSource = null;
                    videoSeriesList.ItemsSource = videoStudy.Series.ToList();
                }
                else
                {
                    videoPanel.Visibility = Visibility.Collapsed;
                    videoSeriesList.ItemsSource = null;
                }

                RefreshStudyList(true, false);
                ResolveKeyImages();

                StudyViewModel firstStudy = loadedStudies.FirstOrDefault();

                if (firstStudy != null)
                {
                    // A blank patient name leaves the previous name text in place, while the
                    // header line is replaced for every non-null first study.
                    if (!string.IsNullOrWhiteSpace(firstStudy.PatientName))
                        patientNameText.Text = TextSanitizer.SanitizeText(firstStudy.PatientName, true);

                    headerLineText.Text = TextSanitizer.SanitizeText(firstStudy.HeaderLine, true);
                }
                else
                {
                    patientNameText.Text = Localizer.Choose(StringTable.NoPatient(), StringTable.NoPatientAlt());
                    headerLineText.Text = Localizer.Choose(StringTable.NoStudyHeader(), StringTable.NoStudyHeaderAlt());
                }

                // Refresh mode stops here, without selecting a series, after starting background
                // work for non-empty results.
                if (showSummary)
                {
                    SetStatusText(
                        false,
                        Localizer.Choose(
                            StringTable.StudyCountPrefix() + loadedStudies.Count + StringTable.SeriesCountSeparator() + loadedSeries.Count + StringTable.SummarySuffix(),
                            loadedStudies.Count + StringTable.SeriesCountSeparatorAlt() + loadedSeries.Count + StringTable.SummarySuffixAlt()));

                    if (loadedSeries.Count > 0)
                        RunBackgroundWorkAsync(loadToken, loadingProfile);

                    return;
                }

                SetStatusText(
                    true,
                    Localizer.Choose(
                        StringTable.StudyCountPrefix() + loadedStudies.Count + StringTable.SeriesCountSeparator() + loadedSeries.Count + StringTable.ProfileSeparator() + loadingProfile.Describe(),
                        loadedStudies.Count + StringTable.SeriesCountSeparatorAlt() + loadedSeries.Count + StringTable.ProfileSeparatorAlt() + loadingProfile.Describe()));

                // The early selection is awaited first; the first series is selected again if
                // nothing was shown early, the current cell has no series UID, or it shows a
                // different series than loadedSeries[0], such as a series that arrived first but
                // sorts later.
                if (loadedSeries.Count > 0)
                {
                    if (initialLoad != null)
                        await initialLoad;

                    string currentUid = GetCurrentCell()?.series?.SeriesInstanceUid;
                    string firstUid = loadedSeries[0].SeriesInstanceUid;

                    if (!initialShown || string.IsNullOrEmpty(currentUid) || currentUid != firstUid)
                        await SelectSeriesAtAsync(0, loadedSeries[0]);

                    // Background work is started without being awaited and stops through the same
                    // load token.
                    RunBackgroundWorkAsync(loadToken, loadingProfile);
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled load only updates the status; no dialog is shown.
                SetStatusText(false, Localizer.Choose(StringTable.LoadCancelled(), StringTable.LoadCancelledAlt()));
            }
            catch (Exception ex)
            {
                // The dialog shows the exception type, its message and, when present, the inner
                // exception message.
                System.Windows.MessageBox.Show(
                    ex.GetType().Name
                    + StringTable.GetString130()
                    + ex.Message
                    + (ex.InnerException != null
                        ? StringTable.GetString130() + ex.InnerException.Message
                        : StringTable.GetString15()),
                    Localizer.Choose(StringTable.LoadErrorTitle(), StringTable.LoadErrorTitleAlt()));

                SetStatusText(false, Localizer.Choose(StringTable.LoadFailed(), StringTable.LoadFailedAlt()) + ex.Message);
            }
        }

        /// <summary>
        /// The profile built here, with no viewer settings, serves only to decide whether a
        /// network-path archive is blocked.
        /// </summary>
        private async Task OpenZipArchiveAsync(string inputPath)
        {
            string sourcePath = inputPath;
            string targetPath = null;

            try
            {
                LoadingProfile profile = LoadingProfile.Create(sourcePath, null);

                if (profile.IsNetworkPath && profile.BlockNetworkZip)
                {
                    System.Windows.MessageBox.Show(
                        Localizer.Choose(StringTable.NetworkArchiveBlocked(), StringTable.NetworkArchiveBlockedAlt())
                        + Localizer.Choose(StringTable.NetworkArchiveHint(), StringTable.NetworkArchiveHintAlt()),
                        Localizer.Choose(StringTable.NetworkArchiveTitle(), StringTable.NetworkArchiveTitleAlt()),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);

                    SetStatusText(false, Localizer.Choose(StringTable.NetworkArchiveStatus(), StringTable.NetworkArchiveStatusAlt()));

                    return;
                }

                SetStatusText(true, Localizer.Choose(StringTable.ExtractingArchive(), StringTable.ExtractingArchiveAlt()) + Path.GetFileName(sourcePath));

                // ExtractedArchiveFolder holds the previous extraction, which is removed first; a
                // failed delete is ignored so the new archive still opens.
                try
                {
                    // ExtractedArchiveFolder holds the folder of the previous extraction; it is removed before
                    // extracting again, and a failed delete is ignored so the new archive still
                    // opens.
                    if (!string.IsNullOrEmpty(ExtractedArchiveFolder) && Directory.Exists(ExtractedArchiveFolder))
                        Directory.Delete(ExtractedArchiveFolder, true);
                }
                catch
                {
                }

                // A new GUID-based folder name under the temporary root gives every extraction its
                // own empty target.
                targetPath = Path.Combine(
                    TempFolders.TempRoot,
                    StringTable.ArchiveFolderPrefix() + Guid.NewGuid().ToString(StringTable.GuidFormat()));

                Directory.CreateDirectory(targetPath);
                // The folder is recorded before extraction, so if extraction fails and the folder
                // is deleted, the next call finds it missing and skips the delete.
                ExtractedArchiveFolder = targetPath;
                TempDirectoryManager.TrackDirectory(targetPath);

                try
                {
                    // On failure the partial folder is deleted, ignoring delete errors, and the
                    // exception is rethrown to the outer handler.
                    await Task.Run(() => ZipFile.ExtractToDirectory(sourcePath, targetPath));
                }
                catch
                {
                    try
                    {
                        Directory.Delete(targetPath, true);
                    }
                    catch
                    {
                    }

                    throw;
                }

                SetStatusText(true, Localizer.Choose(StringTable.ArchiveExtracted(), StringTable.ArchiveExtractedAlt()));

                // LoadFolderAsync reports load errors raised inside its own try block, so the
                // handler below mainly sees profile, folder and extraction failures.
                await LoadFolderAsync(targetPath, false);
            }
            catch (Exception ex)
            {
                // Failures are reported twice: as status text and as a warning dialog, each
                // carrying the exception message.
                SetStatusText(false, Localizer.Choose(StringTable.ArchiveOpenFailed(), StringTable.ArchiveOpenFailedAlt()) + ex.Message);

                System.Windows.MessageBox.Show(
                    Localizer.Choose(StringTable.ArchiveOpenFailedMessage(), StringTable.ArchiveOpenFailedMessageAlt()) + ex.Message,
                    Localizer.Choose(StringTable.ArchiveOpenFailedTitle(), StringTable.ArchiveOpenFailedTitleAlt()),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }
}

/*
 * Opens DICOM studies in the main window's viewer grid, from folders on disk or retrieved from
 * PACS, and builds a print preview of a study report. LoadStudyFolderIntoViewerAsync is the shared
 * entry point. OpenStudyRecordAsync and the PACS search handler both reach it after a successful
 * download, passing the viewer index that was selected when they started. It records the folder's
 * viewer position in loadedGroups, then under saveGate either prepares the first study or applies
 * a folder change. GenerateReportPreviewAsync combines DICOM patient tags, report window text and
 * key images rendered with their cached annotations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Resources;
using Dialogs;
using Imaging;
using FellowOakDicom;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        /// <summary>
        /// Wczytuje folder z badaniem do wskazanego okna podglądu i zapamiętuje jego pozycję.
        /// </summary>
        private async Task LoadStudyFolderIntoViewerAsync(string folderPath, int position)
        {
            SubscribeRetrieveEvents();
            // The position is stored before waiting on the gate, so PrepareStudyAsync finds the
            // key already present and keeps it instead of resetting the folder to viewer 0.
            loadedGroups[folderPath] = position;
            // The load runs while saveGate is held, so it is serialized with other holders of the
            // gate. The release sits in finally so a failing load cannot leave the gate taken and
            // block every later load.
            await saveGate.WaitAsync();
            try
            {
                // If nothing is loaded yet, the folder becomes the first study. Otherwise it is
                // applied as a folder change at the requested viewer position.
                if (loadedStudies == null || loadedStudies.Count == 0)
                {
                    await PrepareStudyAsync(folderPath);
                }
                else
                {
                    await ApplyFolderChangeAsync(folderPath, position, false);
                }
            }
            finally
            {
                saveGate.Release();
            }
            // This runs after the gate is released. A folder the retriever still reports as active
            // is only remembered in retrievingFolders. Any other folder goes through
            // ReloadFolderIfChangedAsync.
            if (DicomRetriever.IsActiveStudy(folderPath))
            {
                retrievingFolders.Add(folderPath);
            }
            else
            {
                await ReloadFolderIfChangedAsync(folderPath, position);
            }
            // The bounds check runs first, so viewers is indexed only when position is below its
            // count. Example: with 3 viewers, position 2 holding a series applies state to cell 2.
            // Position 5, or a viewer with no series, falls back to selectedIndex.
            ApplyCellState(position < viewers.Count && viewers[position].series != null ? position : selectedIndex);
        }

        /// <summary>
        /// Przygotowuje pierwsze badanie z folderu, gdy lista badań jest jeszcze pusta.
        /// </summary>
        private async Task PrepareStudyAsync(string folderPath)
        {
            SubscribeRetrieveEvents();
            // Keeps a position already set by LoadStudyFolderIntoViewerAsync; only a folder seen for the
            // first time starts at viewer 0.
            if (!loadedGroups.ContainsKey(folderPath))
            {
                loadedGroups[folderPath] = 0;
            }
            await LoadFolderAsync(folderPath, false);
        }

        /// <summary>
        /// Otwiera badanie z listy wyników: wczytane pokazuje od razu, brakujące pobiera z PACS.
        /// </summary>
        private async Task OpenStudyRecordAsync(StudyRecord record)
        {
            // The selection is captured before any await, so the study lands in the viewer that
            // was selected at the click even if the selection changes during a long retrieve.
            int index = selectedIndex;
            // Studies are matched by StudyInstanceUid. A study that is already loaded is shown
            // immediately and never retrieved again.
            StudyViewModel study = loadedStudies.FirstOrDefault(s => s.StudyInstanceUid == record.StudyInstanceUid);
            if (study != null)
            {
                studyPopup.IsOpen = false;
                // The first series that is not external video is selected. If there is none, only
                // the active series display is refreshed.
                DicomSeries series = study.Series.FirstOrDefault(DelegateCache.Instance.IsNotExternalVideo);
                if (series != null)
                {
                    await SelectSeriesAtAsync(index, series);
                }
                RefreshActiveSeries();
                return;
            }
            bool retrieved = DicomRetriever.HasRetrievedFiles(record.StudyInstanceUid);
            // Opening is refused while another record is being opened, or while a retrieve is
            // running and this study has no retrieved files yet. In that case a notice is shown in
            // the list instead, and the popup stays open.
            if (IsOpeningStudyRecord || (DicomRetriever.IsRetrieving && !retrieved))
            {
                // The notice is recognised by its Tag, so repeated clicks during a retrieve do not
                // stack several banners.
                if (studyListPanel.Children.Count > 0 && studyListPanel.Children[0] is TextBlock banner && banner.Tag is string tag && tag == StringTable.RetrieveNoticeTag())
                {
                    return;
                }
                studyListPanel.Children.Insert(0, new TextBlock
                {
                    Tag = StringTable.RetrieveNoticeTag(),
                    Text = DicomRetriever.FallbackLabel,
                    Foreground = (Brush)FindResource(StringTable.GetString263()),
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(8, 2, 8, 6)
                });
                return;
            }
            studyPopup.IsOpen = false;
            // This flag is the re-entry guard tested above. The finally block clears it on every
            // exit, including the failure return and exceptions.
            IsOpeningStudyRecord = true;
            try
            {
                ClientSettings settings = ClientSettings.Load();
                // Progress<T> created here on the UI thread posts each report back to the UI
                // context, so retrieval messages can update the status text.
                Progress<string> progress = new Progress<string>(message => SetStatusText(true, message));
                SetStatusText(true, Localizer.Choose(
                    $"{StringTable.RetrievingStudyPl()}{record.Modalities}{StringTable.GetString323()}{record.StudyDate}{StringTable.GetString323()}{record.StudyDescription}",
                    $"{StringTable.RetrievingStudyEn()}{record.Modalities}{StringTable.GetString323()}{record.StudyDate}{StringTable.GetString323()}{record.StudyDescription}"));
                ValueTuple<bool, string, string> result = await new DicomRetriever(settings).RetrieveStudyAsync(record.StudyInstanceUid, progress, default, record.PatientId, record.Modalities);
                bool success = result.Item1;
                string folder = result.Item2;
                string error = result.Item3;
                // An empty folder counts as failure even when success is true. The error text goes
                // to both the status bar and a warning box.
                if (!success || string.IsNullOrEmpty(folder))
                {
                    SetStatusText(false, error);
                    MessageBox.Show(error, Localizer.Choose(StringTable.RetrieveFailedTitlePl(), StringTable.RetrieveFailedTitleEn()), MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                await LoadStudyFolderIntoViewerAsync(folder, index);
            }
            finally
            {
                IsOpeningStudyRecord = false;
            }
        }

        /// <summary>
        /// Szuka w PACS innych badań pacjenta wskazanego badania i wczytuje pobrany folder.
        /// </summary>
        private async void OnSearchPatientInPacsClick(object sender, MouseButtonEventArgs e)
        {
            // The handler does nothing unless the clicked element's DataContext is a
            // StudyViewModel.
            if (!(sender is FrameworkElement element) || !(element.DataContext is StudyViewModel study))
            {
                return;
            }
            // A PACS search needs at least a patient ID or a patient name.
            if (string.IsNullOrWhiteSpace(study.PatientId) && string.IsNullOrWhiteSpace(study.PatientName))
            {
                MessageBox.Show(Localizer.Choose(StringTable.NoPatientDataPl(), StringTable.NoPatientDataEn()), Localizer.Choose(StringTable.PacsSearchTitlePl(), StringTable.PacsSearchTitleEn()), MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            int index = selectedIndex;
            PacsSearchWindow searchWindow = new PacsSearchWindow(ClientSettings.Load(), study.PatientId, study.PatientName) { Owner = this };
            bool? dialogResult = searchWindow.ShowDialog();
            // GetValueOrDefault treats a null dialog result as false. A folder is loaded only when
            // the dialog returned true and reported a downloaded folder.
            if (dialogResult.GetValueOrDefault() && !string.IsNullOrEmpty(searchWindow.DownloadedFolder))
            {
                await LoadStudyFolderIntoViewerAsync(searchWindow.DownloadedFolder, index);
            }
        }

        /// <summary>
        /// Składa raport badania: dane pacjenta z metryki DICOM, opisy z okna raportu
        /// i obrazy kluczowe z naniesionymi adnotacjami, po czym otwiera podgląd wydruku.
        /// </summary>
        private async Task GenerateReportPreviewAsync()
        {
            if (this.reportWindow == null || reportStudy == null)
            {
                return;
            }
            // The license prompt, if one is shown, is owned by the report window.
            if (!LicenseGate.IsLicensedOrPrompt(this.reportWindow))
            {
                return;
            }
            // The fields are copied into locals so the rest of the method, across its awaits,
            // keeps using the same window and study even if the fields are reassigned.
            ReportWindow reportWindow = this.reportWindow;
            StudyViewModel study = reportStudy;
            AppSettings reportSettings = AppSettings.Load();
            reportWindow.SetNoteText(Localizer.Choose(StringTable.PreparingReportPl(), StringTable.PreparingReportEn()));
            List<ValueTuple<string, string>> info = new List<ValueTuple<string, string>>();
            string patientName = study.PatientName;
            string patientId = study.PatientId;
            try
            {
                // The first instance file that exists on disk, across all series, supplies the
                // header tags. If none exists, dataset stays null and every tag reads as empty.
                string filePath = study.Series.SelectMany(s => s.Instances).Select(i => i.FilePath).FirstOrDefault(File.Exists);
                DicomDataset dataset = null;
                if (filePath != null)
                {
                    // DicomFile.Open runs on the thread pool so parsing the file does not block
                    // the UI thread.
                    dataset = (await Task.Run(() => DicomFile.Open(filePath))).Dataset;
                }
                // Returns an empty string when there is no dataset or the tag is absent, so the
                // joins below never see null.
                string ReadTagValue(DicomTag tag) => dataset?.GetSingleValueOrDefault(tag, string.Empty) ?? string.Empty;
                if (dataset != null)
                {
                    // Values from the view model take priority. DICOM tags only fill in blanks.
                    if (patientName.Length == 0)
                    {
                        patientName = ReadTagValue(DicomTag.PatientName);
                    }
                    if (patientId.Length == 0)
                    {
                        patientId = ReadTagValue(DicomTag.PatientID);
                    }
                }
                // Blank parts are dropped before joining. Example: an empty species with breed
                // present yields just the breed, with no separator.
                string speciesBreed = string.Join(StringTable.GetString181(), new string[]
                {
                    ReadTagValue(DicomTag.PatientSpeciesDescription),
                    ReadTagValue(DicomTag.PatientBreedDescription)
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                string sexAge = string.Join(StringTable.GetString181(), new string[]
                {
                    ReadTagValue(DicomTag.PatientSex),
                    FormatReportText(ReadTagValue(DicomTag.PatientAge))
                }.Where(s => !string.IsNullOrWhiteSpace(s)));
                info.Add(new ValueTuple<string,string>(Localizer.Choose("Pacjent", "Patient"), patientName));
                info.Add(new ValueTuple<string,string>(Localizer.Choose("Nr pacjenta", "Patient no."), patientId));
                info.Add(new ValueTuple<string,string>(Localizer.Choose(StringTable.SpeciesBreedLabelPl(), StringTable.SpeciesBreedLabelEn()), speciesBreed));
                info.Add(new ValueTuple<string,string>(Localizer.Choose(StringTable.SexAgeLabelPl(), StringTable.SexAgeLabelEn()), sexAge));
                info.Add(new ValueTuple<string,string>(Localizer.Choose("Właściciel", "Owner"), ReadTagValue(DicomTag.ResponsiblePerson)));
                info.Add(new ValueTuple<string,string>(Localizer.Choose("Data badania", "Examination date"), FormatStudyDate(study.StudyDate)));
                info.Add(new ValueTuple<string,string>(Localizer.Choose(StringTable.ExaminationLabelPl(), StringTable.ExaminationLabelEn()), string.Join(StringTable.GetString181(), new string[]
                {
                    study.Modality,
                    study.StudyDescription
                }.Where(s => !string.IsNullOrWhiteSpace(s)))));
                info.Add(new ValueTuple<string,string>(Localizer.Choose(StringTable.ReferringVetLabelPl(), StringTable.ReferringVetLabelEn()), ReadTagValue(DicomTag.ReferringPhysicianName)));
            }
            catch
            {
            }
            // Rows with a blank value are removed, so the report lists only fields that have data.
            info.RemoveAll((ValueTuple<string,string> ValueTuple) => string.IsNullOrWhiteSpace(ValueTuple.Item2));
            Dictionary<string, List<global::Imaging.Annotation>> shotItems = new Dictionary<string, List<global::Imaging.Annotation>>();
            try
            {
                // Cached shots are taken first, skipping excluded keys and shots whose series key
                // is hidden. Entries from BuildShotSets are added afterwards, so they overwrite
                // cached entries with the same key.
                foreach (Shot shot in LoadStudyCache(study)?.Shots ?? new List<Shot>())
                {
                    if (!excludedKeys.Contains(shot.ShotKey) && !hiddenStudyUids.Contains(ToSeriesKey(shot.ShotKey)))
                    {
                        shotItems[shot.ShotKey] = shot.Items;
                    }
                }
                foreach (Shot shot in BuildShotSets(study))
                {
                    shotItems[shot.ShotKey] = shot.Items;
                }
            }
            catch
            {
            }
            List<ValueTuple<BitmapSource, string>> keyImages = new List<ValueTuple<BitmapSource, string>>();
            // ToList iterates a snapshot, so changes to KeyImages during the awaits below do not
            // disturb the loop.
            foreach (KeyImage2 keyImage in study.KeyImages.ToList())
            {
                try
                {
                    // Key images whose index falls outside the series' instance list are skipped.
                    if (keyImage.ImageIndex < 0 || keyImage.ImageIndex >= keyImage.Series.Instances.Count)
                    {
                        continue;
                    }
                    string sourcePath = keyImage.Series.Instances[keyImage.ImageIndex].FilePath;
                    // With no loading profile, the local cache is used.
                    string localPath = FileCache.ResolveLocalPath(sourcePath, loadingProfile?.UseLocalCache ?? true);
                    var image = await imageLoader.LoadImageAsync(localPath, null, null, default, keyImage.FrameIndex);
                    if (image == null)
                    {
                        continue;
                    }
                    // The orientation found from the file's geometry is applied when the annotated
                    // bitmap is rendered.
                    ValueTuple<bool, bool, int> orientation = ImageGeometry.FindBestOrientation(ImageGeometry.LoadFromFile(localPath), false, false, 0);
                    bool flipHorizontal = orientation.Item1;
                    bool flipVertical = orientation.Item2;
                    int rotation = orientation.Item3;
                    // The lookup key is SeriesInstanceUid, ImageIndex and FrameIndex joined by the
                    // separator, matching how shots are keyed. If there is no entry, annotations
                    // stays null.
                    shotItems.TryGetValue($"{keyImage.Series.SeriesInstanceUid}{StringTable.KeySeparator()}{keyImage.ImageIndex}{StringTable.KeySeparator()}{keyImage.FrameIndex}", out List<global::Imaging.Annotation> annotations);
                    BitmapSource bitmapSource = ImageAnnotator.RenderAnnotated(image.Bitmap, flipHorizontal, flipVertical, rotation, annotations);
                    bitmapSource = ReportDocumentBuilder.ScaleImage(bitmapSource, 1400);
                    if (bitmapSource.CanFreeze)
                    {
                        // Freezing makes the bitmap immutable, so WPF can share it with the
                        // preview window without copying.
                        bitmapSource.Freeze();
                    }
                    // When the series has a description, it and the separator are put in front of
                    // the key image label.
                    string prefix = string.IsNullOrWhiteSpace(keyImage.Series.Description) ? StringTable.GetString15() : (keyImage.Series.Description + StringTable.GetString181());
                    keyImages.Add(new ValueTuple<BitmapSource,string>(bitmapSource, prefix + keyImage.Label));
                }
                catch
                {
                }
            }
            // The signature holds the creator line, included only when a creator name was entered,
            // followed by the current time. Blank parts are dropped.
            string creator = reportWindow.ReportCreator.Trim();
            ReportData model = new ReportData
            {
                HospitalName = reportSettings.HospitalName,
                HospitalPhone = reportSettings.HospitalPhone,
                Info = info,
                Findings = reportWindow.FindingsDoc,
                Impression = reportWindow.ImpressionDoc,
                Signature = string.Join(StringTable.GetString181(), new string[]
                {
                    (creator.Length > 0) ? (Localizer.Choose("Opracował: ", "Created by: ") + creator) : StringTable.GetString15(),
                    DateTime.Now.ToString(StringTable.SignatureDateFormat())
                }.Where(s => !string.IsNullOrWhiteSpace(s))),
                FooterLeft = string.Join(StringTable.GetString181(), new string[]
                {
                    patientName,
                    patientId
                }.Where(s => !string.IsNullOrWhiteSpace(s))),
                KeyImages = keyImages
            };
            string status;
            // The status message names the number of key images only when there is at least one.
            if (keyImages.Count <= 0)
            {
                status = Localizer.Choose(StringTable.ReportReadyPl(), StringTable.ReportReadyEn());
            }
            else
            {
                status = Localizer.Choose(
                    $"{StringTable.ReportReadyWithImagesPrefixPl()}{keyImages.Count}{StringTable.ReportReadyWithImagesSuffixPl()}",
                    $"{keyImages.Count}{StringTable.ReportReadyWithImagesEn()}");
            }
            reportWindow.SetNoteText(status);
            // The preview is modeless and owned by the report window, so this method returns as
            // soon as the preview opens.
            new PrintPreviewWindow(model){Owner = reportWindow}.Show();
        }
    }
}

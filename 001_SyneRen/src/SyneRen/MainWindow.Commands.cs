/*
 * Handles toolbar commands in the main window: exporting loaded studies to a DICOM folder or to an
 * archive file, toggling and redrawing the current cell, opening an MPR window, loading a folder
 * and opening PACS search. The export handlers follow the same order. They check the license and
 * that studies are loaded, show an options dialog and then a destination dialog, and build a name
 * from the sanitized patient name and the current time. They then await the exporter while the
 * status bar is busy, summarize the counts in a message box, and try to open the output location.
 * Every handler is async void, so each one catches its own failures where it has a try block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Resources;
using Dialogs;
using Imaging;
using DicomExport;
using ArchiveExport;

namespace SyneRen;

/// <summary>
/// メインウィンドウのコードビハインド (エクスポート・MPR・フォルダー読み込み・PACS 検索)。
/// </summary>
internal partial class MainWindow
{
    /// <summary>DICOM フォルダーへのエクスポート</summary>
    private async void OnToolbarActionAsync(object sender, RoutedEventArgs e)
    {
        // ライセンス確認
        if (!LicenseGate.IsLicensedOrPrompt(this))
            return;

        // Both a null and an empty study list stop the export here, before any dialog opens.
        if (loadedStudies == null || loadedStudies.Count == 0)
        {
            MessageBox.Show(Localizer.Choose(StringTable.pyu(), StringTable.pyv()), Localizer.Choose(StringTable.prj(), StringTable.prk()));
            return;
        }

        // The study count is passed to the dialog, which then offers a choice between all studies
        // and one study.
        var dialog = new ExportOptionsPanel(loadedStudies.Count)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // With "all studies" the handler exports a snapshot copy of the list. Otherwise it exports
        // a single study: the current one, or the first loaded study if there is no current one.
        var target = dialog.AllStudies ? loadedStudies.ToList() : new List<StudyViewModel> { GetCurrentOrFirstStudy() ?? loadedStudies[0] };
        var browser = new Microsoft.Win32.OpenFolderDialog
        {
            Title = Localizer.Choose(StringTable.pzu(), StringTable.pzv())
        };
        if (browser.ShowDialog() != true)
            return;

        // 出力フォルダー名 (患者名 + 日時)
        var base_ = StringTable.pza();
        // The folder name is built from the first target study's patient name, even when several
        // studies are exported.
        var family = target[0].PatientName;
        if (!string.IsNullOrWhiteSpace(family))
        {
            // Each invalid file name character becomes an underscore, and the result is trimmed
            // and cut to 40 characters. For example, a 55-character name keeps only its first 40
            // characters. A blank name keeps the default from the string table.
            foreach (var bad in Path.GetInvalidFileNameChars())
                family = family.Replace(bad, '_');
            base_ = family.Trim();
            if (base_.Length > 40)
                base_ = base_.Substring(0, 40);
        }
        // In de-identified mode the patient name is left out of the folder name, and only a prefix
        // plus the formatted time are used.
        var stamp = dialog.Deidentify
            ? $"{StringTable.pzx()}{DateTime.Now.ToString(StringTable.pzb())}"
            : $"{StringTable.pzw()}{base_}{StringTable.ltv()}{DateTime.Now.ToString(StringTable.pzb())}";
        var folder = Path.Combine(browser.FolderName, stamp);

        try
        {
            SetStatusText(true, Localizer.Choose(StringTable.pzy(), StringTable.pzz()));
            var progress = new Progress<string>(ShowInfoMessage);
            // The context exists only in de-identified mode. A null value turns de-identification
            // off in the exporter, and the same null check later decides whether the
            // de-identification lines are added to the summary.
            var deidFilter = dialog.Deidentify ? new ExportContext(dialog.SkipBurnedIn) : null;
            // The export runs with CancellationToken.None, so it cannot be cancelled once it
            // starts. Progress strings are shown as info messages.
            var result = await Dialogs.DicomExporter.ExportAsync(folder, target, dialog.Syntax, dialog.MakeDicomDir, deidFilter, progress, CancellationToken.None);
            SetStatusText(false, Localizer.Choose(StringTable.qaa(), StringTable.qab()));

            // 結果の要約
            var info = new List<string>();
            info.Add(Localizer.Choose($"{StringTable.qac()}{result.Files}{StringTable.qad()}", $"{StringTable.qae()}{result.Files}{StringTable.qaf()}"));
            // The DICOMDIR count appears only when the user asked for a DICOMDIR, and the kept and
            // failed counts appear only when they are non-zero.
            if (dialog.MakeDicomDir)
                info.Add(Localizer.Choose($"{StringTable.qag()}{result.Indexed}{StringTable.lhd()}", $"{StringTable.qah()}{result.Indexed}"));
            if (result.Kept > 0)
                info.Add(Localizer.Choose($"{StringTable.qai()}{result.Kept}{StringTable.lhd()}", $"{StringTable.qaj()}{result.Kept}"));
            if (result.Failed > 0)
                info.Add(Localizer.Choose($"{StringTable.qak()}{result.Failed}{StringTable.lhd()}", $"{StringTable.qal()}{result.Failed}"));
            if (deidFilter != null)
            {
                info.Add(Localizer.Choose(StringTable.qam(), StringTable.qan()));
                // Skipped non-image and burned-in counts are reported only inside the
                // de-identification block, and only when they are greater than zero.
                if (result.SkippedNonImage > 0)
                    info.Add(Localizer.Choose($"{StringTable.qao()}{result.SkippedNonImage}{StringTable.lhd()}", $"{StringTable.qap()}{result.SkippedNonImage}"));
                if (result.SkippedBurnedIn > 0)
                    info.Add(Localizer.Choose($"{StringTable.qaq()}{result.SkippedBurnedIn}{StringTable.lhd()}", $"{StringTable.qar()}{result.SkippedBurnedIn}"));
                info.Add(Localizer.Choose(StringTable.qas(), StringTable.qat()));
            }
            MessageBox.Show(string.Join(StringTable.GetString130(), info) + StringTable.GetString131() + folder, Localizer.Choose(StringTable.qaa(), StringTable.qab()));

            // 出力先を開く (失敗は無視)
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(StringTable.pzp()) { ArgumentList = { folder } }); }
            catch { }
        }
        catch (Exception ex)
        {
            // Any failure from the export or the summary resets the busy status and shows the
            // exception message instead of the summary.
            SetStatusText(false, Localizer.Choose(StringTable.qau(), StringTable.qav()));
            MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qaw(), StringTable.qax()));
        }
    }

    /// <summary>アーカイブファイルへのエクスポート</summary>
    private async void OnExportClickedAsync(object sender, RoutedEventArgs e)
    {
        // ライセンス確認
        if (!LicenseGate.IsLicensedOrPrompt(this))
            return;

        if (loadedStudies == null || loadedStudies.Count == 0)
        {
            MessageBox.Show(Localizer.Choose(StringTable.pyu(), StringTable.pyv()), Localizer.Choose(StringTable.qay(), StringTable.qaz()));
            return;
        }

        // The current cell's series may be null. The dialog is told whether a series is selected,
        // so it can offer the series scope.
        var sel = GetCurrentCell()?.series;
        var dialog = new ArchiveExportPanel(loadedStudies.Count, sel != null)
        {
            Owner = this
        };
        if (dialog.ShowDialog() != true)
            return;

        // This study is the fallback for the default scope and also supplies the patient name for
        // the file name.
        var study = GetCurrentOrFirstStudy() ?? loadedStudies[0];
        // 保存範囲: 選択シリーズ・全検査・現在の検査
        System.Collections.Generic.List<(StudyViewModel study, System.Collections.Generic.IReadOnlyList<DicomSeries> serieses)> export;
        switch (dialog.Range)
        {
            // The guard means that choosing the series scope with no selected series falls through
            // to the default case, which exports the current study.
            case ArchiveExportPanel.Scope.Series when sel != null:
                // FindStudyForKey finds the study that owns the selected series. If it returns
                // null, the current or first study is used instead.
                export = new List<(StudyViewModel, IReadOnlyList<DicomSeries>)> { (FindStudyForKey(sel) ?? study, new List<DicomSeries> { sel }) };
                break;
            case ArchiveExportPanel.Scope.All:
                // Each study's series collection is copied with ToList, so the exporter gets fixed
                // lists.
                export = loadedStudies.Select(s => (s, (IReadOnlyList<DicomSeries>)s.Series.ToList())).ToList();
                break;
            default:
                export = new List<(StudyViewModel, IReadOnlyList<DicomSeries>)> { (study, (IReadOnlyList<DicomSeries>)study.Series.ToList()) };
                break;
        }

        // 保存ファイル名 (患者名 + 日時)
        var base_ = StringTable.pza();
        var family = study.PatientName;
        // When HidePatient is set, the sanitizing step is skipped and the suggested file name has
        // no patient part.
        if (!dialog.HidePatient && !string.IsNullOrWhiteSpace(family))
        {
            foreach (var bad in Path.GetInvalidFileNameChars())
                family = family.Replace(bad, '_');
            base_ = family.Trim();
            if (base_.Length > 40)
                base_ = base_.Substring(0, 40);
        }
        var dlg = new SaveFileDialog
        {
            Title = Localizer.Choose(StringTable.qba(), StringTable.qbb()),
            Filter = Localizer.Choose(StringTable.qbc(), StringTable.qbd()),
            FileName = dialog.HidePatient
                ? $"{StringTable.qbe()}{DateTime.Now.ToString(StringTable.pzb())}{StringTable.otl()}"
                : $"{StringTable.qbe()}{base_}{StringTable.ltv()}{DateTime.Now.ToString(StringTable.pzb())}{StringTable.otl()}"
        };
        if (dlg.ShowDialog(this) != true)
            return;

        try
        {
            SetStatusText(true, Localizer.Choose(StringTable.qbf(), StringTable.qbg()));
            // Progress messages from the archive export are shown as warning messages, not info
            // messages.
            var progress = new Progress<string>(ShowWarningMessage);
            var r = await Imaging.DicomExporter.ExportSeriesAsync(dlg.FileName, export,
                new Imaging.DicomExporter.ExportOptions { Password = dialog.Password, HidePatient = dialog.HidePatient, Compact = dialog.Compact, Lang = StringTable.opk() },
                progress, CancellationToken.None);
            SetStatusText(false, Localizer.Choose(StringTable.qbh(), StringTable.qbi()));

            // 結果の要約
            var info = new List<string>();
            // The byte count is converted to mebibytes. For example, 5,242,880 bytes gives 5.0.
            var megabytes = r.Bytes / (1024.0 * 1024.0);
            info.Add(Localizer.Choose(
                $"{StringTable.qbj()}{r.Images}{StringTable.ozn()}{megabytes.ToString(StringTable.GetString152())}{StringTable.nnd()}",
                $"{r.Images}{StringTable.qbk()}{megabytes.ToString(StringTable.GetString152())}{StringTable.nnd()}"));
            if (r.Skipped > 0)
                info.Add(Localizer.Choose($"{StringTable.qbl()}{r.Skipped}{StringTable.lhd()}", $"{StringTable.qbm()}{r.Skipped}"));
            // The summary says whether a password was supplied, based only on whether Password is
            // non-null.
            info.Add(dialog.Password != null ? Localizer.Choose(StringTable.qbp(), StringTable.qbq()) : Localizer.Choose(StringTable.qbn(), StringTable.qbo()));
            // A non-null Folder from the result selects the folder wording and FolderOpenName.
            // Otherwise the single-file wording is used.
            info.Add(r.Folder != null
                ? Localizer.Choose(StringTable.qbr() + Imaging.DicomExporter.FolderOpenName + StringTable.qbs(), StringTable.qbt() + Imaging.DicomExporter.FolderOpenName + StringTable.qbu())
                : Localizer.Choose(StringTable.qbv(), StringTable.qbw()));
            // The message shows the folder if there is one, and the opened file otherwise. The
            // same path is then passed to the launched process.
            MessageBox.Show(string.Join(StringTable.GetString130(), info) + StringTable.GetString131() + (r.Folder ?? r.OpenFile), Localizer.Choose(StringTable.qay(), StringTable.qaz()));

            // 出力先を開く (失敗は無視)
            try { System.Diagnostics.Process.Start(StringTable.pzp(), StringTable.qbx() + (r.Folder ?? r.OpenFile) + StringTable.mrj()); }
            catch { }
        }
        catch (Exception ex)
        {
            SetStatusText(false, Localizer.Choose(StringTable.qby(), StringTable.qbz()));
            MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qay(), StringTable.qaz()));
        }
    }

    /// <summary>現在のセルの表示状態を切り替えて再表示します。</summary>
    private async void OnLoadSeriesClick(object sender, RoutedEventArgs e)
    {
        var p = GetCurrentCell();
        // The cell's isReady flag is flipped before the redraw, so each click alternates between
        // the two states. The cell's current isDragging value is passed along unchanged.
        p.isReady = !p.isReady;
        await ShowSeriesAsync(p, p.isDragging);
    }

    /// <summary>現在のシリーズで MPR ウィンドウを開きます。</summary>
    private async void OnNextSeriesClick(object sender, RoutedEventArgs e)
    {
        var p = GetCurrentCell();
        // The MPR view needs a series with at least two items, so an empty series or a one-item
        // series only updates the status text.
        if (p.series == null || p.series.Count < 2)
        {
            statusText.Text = Localizer.Choose(StringTable.qca(), StringTable.qcb());
            return;
        }
        // Cine and external-video series are refused before any window opens.
        if (p.series.IsCine || p.series.IsExternalVideo)
        {
            statusText.Text = Localizer.Choose(StringTable.qcc(), StringTable.qcd());
            return;
        }
        try
        {
            SetStatusText(true, Localizer.Choose(StringTable.qce(), StringTable.qcf()));
            // The status text is also set directly, guarded against null, in addition to
            // SetStatusText.
            if (statusText != null)
                statusText.Text = Localizer.Choose(StringTable.qce(), StringTable.qcf());
            // The MPR window gets the current image index and PostStatusMessage as a callback for
            // status updates.
            await MprWindow.OpenWindowAsync(this, p.series, p.imageIndex, PostStatusMessage);
            SetStatusText(false, Localizer.Choose(StringTable.qcg(), StringTable.qch()));
        }
        catch (Exception ex)
        {
            // On failure the exception message is appended to the localized error prefix, both in
            // the status bar and, if present, in statusText.
            SetStatusText(false, Localizer.Choose(StringTable.qci(), StringTable.qcj()) + ex.Message);
            if (statusText != null)
                statusText.Text = Localizer.Choose(StringTable.qci(), StringTable.qcj()) + ex.Message;
        }
    }

    /// <summary>フォルダーを選択して読み込みます。</summary>
    private async void OnCommandInvokedAsync(object sender, RoutedEventArgs e)
    {
        // Opening folders is blocked only when a license is active and does not allow it. A null
        // current license counts as not allowed, and with no active license the folder opens
        // freely.
        if (LicenseManager.IsActive && !(LicenseManager.Current?.AllowOpenOther ?? false))
        {
            MessageBox.Show(Localizer.Choose(StringTable.qck(), StringTable.qcl()), Localizer.Choose(StringTable.qcm(), StringTable.qcn()));
            return;
        }
        var dlg = new OpenFolderDialog
        {
            Title = Localizer.Choose(StringTable.qco(), StringTable.qcp())
        };
        if (dlg.ShowDialog() != true)
            return;
        // A confirmed dialog with a blank folder name is ignored.
        if (string.IsNullOrWhiteSpace(dlg.FolderName))
            return;
        await LoadFolderAsync(dlg.FolderName, false);
    }

    private async void OnViewerLoadedAsync(object sender, RoutedEventArgs e)
    {
        // If a PACS search view already exists, or there are several monitors and the saved layout
        // differs from the string-table value, the existing search view is shown and no modal
        // dialog is used.
        if (PacsSearch != null || (MonitorHelper.HasMultiple && ClientSettings.Load().ScreenLayout != StringTable.lly()))
        {
            ShowPacsSearch();
            return;
        }

        // selectedIndex is captured before the modal dialog opens, so the load uses the index from
        // when the command started.
        var baseCount = selectedIndex;
        var dialog = new PacsSearchWindow(ClientSettings.Load(), null, null) { Owner = this };
        // Cancelling the dialog, or confirming it without a downloaded folder, leaves the viewer
        // unchanged.
        if (dialog.ShowDialog() != true || string.IsNullOrEmpty(dialog.DownloadedFolder))
            return;

        await LoadStudyFolderIntoViewerAsync(dialog.DownloadedFolder, baseCount);
    }
}

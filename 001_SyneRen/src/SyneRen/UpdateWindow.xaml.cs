/*
 * Shows an available update described by an UpdateManifest and, when started, downloads the
 * installer through AppUpdater and launches it for the given install scope. Progress flows back
 * through Progress<ProgressState>. Cancellation uses one CancellationTokenSource shared by the
 * start handler, the Cancel button and window closing. _isInstalling and IsLoaded keep late
 * cancellation or error handling from rewriting the window after the installer starts or the
 * window closes. Mandatory updates change the texts and make a cancel close the dialog.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Dialogs;
using SyneRen.Services;
using Resources;

namespace SyneRen
{
    /// <summary>
    /// アップデートのダウンロードとインストーラー起動を行う更新ウィンドウ。
    /// ダウンロード中は進捗を表示し、キャンセルできる。
    /// ・必須更新(Mandatory=true):「Later」ボタンの文言を切り替え、キャンセル時は
    ///   ダイアログを閉じる。
    /// </summary>
    internal partial class UpdateWindow : Window
    {
        private readonly UpdateManifest _info;
        private readonly InstallScope _installScope;
        /// <summary>
        /// Replaced in OnNowClick once cancelled, because a cancelled source cannot be reset;
        /// OnClosing cancels whichever instance is current.
        /// </summary>
        private CancellationTokenSource _cts = new();

        // インストーラーを起動した後は、キャンセルやエラーで表示を切り替えない。
        private bool _isInstalling;

        internal UpdateWindow(UpdateManifest info, InstallScope installScope)
        {
            InitializeComponent();
            _info = info;
            _installScope = installScope;

            // Mandatory selects a different title, description and Later-button label.
            titleText.Text = info.Mandatory ? Localizer.Choose(StringTable.nry(), StringTable.nrz()) : Localizer.Choose(StringTable.nrw(), StringTable.nrx());
            versionText.Text = Localizer.Choose(StringTable.nsa(), StringTable.nsb()) + info.Version + Localizer.Choose(StringTable.nsc(), StringTable.nsd());
            // Null release notes fall back to StringTable.GetString15().
            releaseNotesText.Text = info.ReleaseNotes ?? StringTable.GetString15();
            descriptionText.Text = info.Mandatory ? Localizer.Choose(StringTable.nsg(), StringTable.nsh()) : Localizer.Choose(StringTable.nse(), StringTable.nsf());
            if (info.Mandatory)
            {
                laterButton.Content = Localizer.Choose(StringTable.GetString34(), StringTable.nsi());
            }
        }

        /// <summary>
        /// Nothing awaits an async void handler, so download failures are caught below instead of
        /// propagating.
        /// </summary>
        private async void OnNowClick(object sender, RoutedEventArgs e)
        {
            retryButton.IsEnabled = false;
            laterButton.IsEnabled = false;
            cancelButton.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Visible;
            statusText.Foreground = System.Windows.Media.Brushes.White;

            // A retry after a cancel needs a fresh source; otherwise the download would receive
            // the already-cancelled token.
            if (_cts.IsCancellationRequested)
            {
                _cts.Dispose();
                _cts = new CancellationTokenSource();
            }

            try
            {
                // Created on the UI thread, so Progress<T> posts each report back to it and the
                // handler can touch controls directly. Percent is applied only to determinate
                // reports.
                var progress = new Progress<ProgressState>(p =>
                {
                    progressBar.IsIndeterminate = p.Indeterminate;
                    if (!p.Indeterminate)
                    {
                        progressBar.Value = p.Percent;
                    }
                    statusText.Text = p.Status;
                });

                var installerPath = await AppUpdater.DownloadInstallerAsync(_info, progress, _cts.Token);

                statusText.Text = Localizer.Choose(StringTable.qyc(), StringTable.qyd());
                AppUpdater.LaunchInstaller(installerPath, _installScope);

                // インストーラーが起動したので、ダイアログを閉じる。
                _isInstalling = true;
                // _isInstalling is set before DialogResult because closing runs OnClosing, which
                // cancels the token, and later handlers must then leave the display alone.
                DialogResult = true;
            }
            catch (OperationCanceledException)
            {
                // IsLoaded is false once the window has closed, for example after OnClosing
                // cancelled the token, so nothing is updated then.
                if (IsLoaded && !_isInstalling)
                {
                    if (_info.Mandatory)
                    {
                        // 必須更新でキャンセル:ダイアログを閉じる。
                        try { DialogResult = false; } catch { }
                    }
                    else
                    {
                        // A non-mandatory cancel returns the window to a state where Retry and
                        // Later work again.
                        showCancelled(Localizer.Choose(StringTable.qye(), StringTable.qyf()));
                    }
                }
            }
            catch (ViewerException ex)
            {
                // ViewerException messages are shown as they are, and any other failure gets a
                // generic StringTable message.
                showError(ex.Message);
            }
            catch (Exception)
            {
                showError(Localizer.Choose(StringTable.qyg(), StringTable.qyh()));
            }
        }

        private void OnLaterClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            // This only requests cancellation; OnNowClick reacts once the download observes the
            // token.
            _cts.Cancel();
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        // 更新処理の最中にユーザーが閉じたら、ダウンロードもキャンセルして止める。
        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancels before closing so a running download stops; if nothing is running, the call
            // has no effect on the UI.
            _cts.Cancel();
            base.OnClosing(e);
        }

        private void showCancelled(string message)
        {
            // Re-enables Retry and Later and hides the progress controls, unlike showError, which
            // leaves only Close.
            retryButton.IsEnabled = true;
            laterButton.IsEnabled = true;
            cancelButton.Visibility = Visibility.Collapsed;
            progressBar.Visibility = Visibility.Collapsed;
            statusText.Foreground = System.Windows.Media.Brushes.White;
            statusText.Text = message;
        }

        private void showError(string message)
        {
            // Skips updates once the window has closed or the installer has launched.
            if (!IsLoaded || _isInstalling)
            {
                return;
            }
            retryButton.Visibility = Visibility.Collapsed;
            laterButton.Visibility = Visibility.Collapsed;
            cancelButton.Visibility = Visibility.Collapsed;
            closeButton.Visibility = Visibility.Visible;
            progressBar.Visibility = Visibility.Collapsed;
            // The error text colour is parsed from a StringTable colour string.
            statusText.Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.nsj()));
            statusText.Text = message;
        }
    }
}

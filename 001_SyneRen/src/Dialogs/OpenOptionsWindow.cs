/*
 * Builds in code a dark modal dialog that asks whether to open a file or a folder and collects
 * display options before the caller continues. The constructor creates every control and shows one
 * checkbox pair or the other depending on whether the media is video. It also wires the checkboxes
 * so the timing row is enabled only while a relevant option is on. The first two buttons route to
 * selectMode, which validates the seconds field, copies the control states into Options, stores
 * the chosen target and sets DialogResult to close the dialog. The third button closes it with a
 * false result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Imaging;
using Resources;

namespace Dialogs
{
    /// <summary>
    /// ファイル読み込み時の動作選択ダイアログ。ユーザー向け文言は
    /// StringTable・Localizer 経由で解決する。
    /// </summary>
    internal sealed class OpenOptionsWindow : Window
    {
        /// <summary>OK 押下時に確定された表示オプション。</summary>
        public VolumeProjection.ProjectionOptions Options { get; } = new VolumeProjection.ProjectionOptions();

        /// <summary>
        /// ユーザーが選んだ開き方。押されたボタンに応じた値が入る。
        /// </summary>
        public string OpenTarget { get; private set; } = StringTable.nqi();

        // ダイアログ内で状態へ応じて有効/無効を切り替えるため保持するコントロール
        private readonly RadioButton _rbFile;
        private readonly RadioButton _rbFolder;
        private readonly CheckBox _chkDicom;
        private readonly CheckBox _chkSlice;
        private readonly CheckBox _chkLoop;
        private readonly CheckBox _chkAutoMaximize;
        /// <summary>
        /// Fixed at construction. It decides which checkbox pair is visible, which checkbox drives
        /// the timing row, and what an unparsable seconds value falls back to.
        /// </summary>
        private readonly bool _isVideoMedia;
        // 表示時間(秒)と速度の入力欄。
        private readonly TextBox _txtSeconds;
        private readonly ComboBox _cboSpeed;

        /// <summary>
        /// selectFile decides which radio button starts checked, and only that option's label gets
        /// the loop suffix.
        /// </summary>
        public OpenOptionsWindow(string folderPath, string filePath, bool selectFile, bool isVideoMedia)
        {
            _isVideoMedia = isVideoMedia;
            SourceInitialized += OnSourceInitialized;
            Title = StringTable.nqj();
            Width = 460;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = new SolidColorBrush(Color.FromRgb(0x0B, 0x0F, 0x14));

            var body = Brushes.White;
            var muted = new SolidColorBrush(Color.FromRgb(0x88, 0x92, 0xA0));

            var panel = new StackPanel
            {
                Margin = new Thickness(18, 16, 18, 16),
            };

            panel.Children.Add(new TextBlock
            {
                Text = isVideoMedia
                    ? Localizer.Choose(StringTable.nqm(), StringTable.nqn())
                    : Localizer.Choose(StringTable.nqk(), StringTable.nql()),
                TextWrapping = TextWrapping.Wrap,
                Foreground = muted,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 14),
            });

            panel.Children.Add(new TextBlock
            {
                Text = Localizer.Choose(StringTable.nqo(), StringTable.nqp()),
                Foreground = body,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 6),
            });

            // The suffix is appended to the preselected option's label, and the other option gets
            // StringTable.GetString15() instead.
            string loopSuffix = Localizer.Choose(StringTable.nqq(), StringTable.nqr());
            _rbFile = new RadioButton
            {
                GroupName = StringTable.nqs(),
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 4),
                Content = wrappedText(Localizer.Choose(StringTable.nqt() + filePath + (selectFile ? loopSuffix : StringTable.GetString15()),
                    StringTable.nqu() + filePath + (selectFile ? loopSuffix : StringTable.GetString15()))),
                IsChecked = selectFile,
            };
            // Both radio buttons use the same GroupName, so checking one unchecks the other.
            _rbFolder = new RadioButton
            {
                GroupName = StringTable.nqs(),
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 12),
                Content = wrappedText(Localizer.Choose(StringTable.nqv() + folderPath + (!selectFile ? loopSuffix : StringTable.GetString15()),
                    StringTable.nqw() + folderPath + (!selectFile ? loopSuffix : StringTable.GetString15()))),
                IsChecked = !selectFile,
            };

            panel.Children.Add(_rbFile);
            panel.Children.Add(_rbFolder);

            _chkDicom = new CheckBox
            {
                Content = wrappedText(Localizer.Choose(StringTable.nqx(), StringTable.nqy())),
                IsChecked = true,
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 6),
            };
            panel.Children.Add(_chkDicom);

            _chkSlice = new CheckBox
            {
                Content = wrappedText(Localizer.Choose(StringTable.nqz(), StringTable.nra())),
                IsChecked = true,
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 8),
            };
            panel.Children.Add(_chkSlice);

            _chkLoop = new CheckBox
            {
                Content = wrappedText(Localizer.Choose(StringTable.nrb(), StringTable.nrc())),
                IsChecked = true,
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 6),
            };
            panel.Children.Add(_chkLoop);

            _chkAutoMaximize = new CheckBox
            {
                Content = wrappedText(Localizer.Choose(StringTable.nrd(), StringTable.nre())),
                IsChecked = true,
                Foreground = body,
                Margin = new Thickness(0, 0, 0, 8),
            };
            panel.Children.Add(_chkAutoMaximize);

            // 動画/静止画では前半の 2 項目を隠し、後半の 2 項目を表示する。
            Visibility hidingVisibility = isVideoMedia ? Visibility.Collapsed : Visibility.Visible;
            Visibility holdingVisibility = isVideoMedia ? Visibility.Visible : Visibility.Collapsed;
            // Collapsed checkboxes still start with IsChecked = true, and selectMode reads them
            // regardless of visibility.
            _chkDicom.Visibility = hidingVisibility;
            _chkSlice.Visibility = hidingVisibility;
            _chkLoop.Visibility = holdingVisibility;
            _chkAutoMaximize.Visibility = holdingVisibility;

            var timerPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(22, 0, 0, 14),
            };
            // The label and the seconds box follow hidingVisibility, so for video only the speed
            // label and the combo box remain visible in this row.
            var timerLabel = new TextBlock
            {
                Text = Localizer.Choose(StringTable.nrf(), StringTable.nrg()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = hidingVisibility,
            };
            timerPanel.Children.Add(timerLabel);
            _txtSeconds = new TextBox
            {
                Text = StringTable.nrh(),
                Width = 56,
                Margin = new Thickness(6, 0, 16, 0),
                Padding = new Thickness(4, 2, 4, 2),
                Visibility = hidingVisibility,
            };
            timerPanel.Children.Add(_txtSeconds);
            timerPanel.Children.Add(new TextBlock
            {
                Text = Localizer.Choose(StringTable.nri(), StringTable.nrj()),
                Foreground = muted,
                VerticalAlignment = VerticalAlignment.Center,
            });

            _cboSpeed = new ComboBox
            {
                Width = 72,
                Margin = new Thickness(6, 0, 0, 0),
            };
            // Three speed entries are added, and selectMode stores the selected index, not the
            // label.
            foreach (var label in new[] { StringTable.lvh(), Localizer.Choose(StringTable.nrk(), StringTable.nrl()), Localizer.Choose(StringTable.nrm(), StringTable.nrn()) })
            {
                _cboSpeed.Items.Add(label);
            }
            // Index 1 preselects the second entry.
            _cboSpeed.SelectedIndex = 1;
            // The shared combo box style is applied only when application resources define it;
            // otherwise the default style stays.
            if (Application.Current?.TryFindResource(StringTable.npb()) is Style viewerComboBoxStyle)
            {
                _cboSpeed.Style = viewerComboBoxStyle;
            }
            timerPanel.Children.Add(_cboSpeed);

            // 対象のチェック状態に応じて表示時間/速度の入力欄を有効/無効にする。
            void applyEnablement()
            {
                // For video the row follows _chkAutoMaximize alone; otherwise it stays enabled
                // while either of the first two checkboxes is checked, so unchecking both in image
                // mode disables it.
                timerPanel.IsEnabled = _isVideoMedia
                    ? _chkAutoMaximize.IsChecked == true
                    : _chkDicom.IsChecked == true || _chkSlice.IsChecked == true;
            }

            // applyEnablement runs only from these events, not at construction; the row starts
            // enabled because every checkbox starts checked. _chkLoop is not wired here, so it
            // never affects the row.
            foreach (var chk in new[] { _chkDicom, _chkSlice, _chkAutoMaximize })
            {
                chk.Checked += (_, _) => applyEnablement();
                chk.Unchecked += (_, _) => applyEnablement();
            }

            panel.Children.Add(timerPanel);

            panel.Children.Add(new TextBlock
            {
                Text = Localizer.Choose(StringTable.nro(), StringTable.nrp()),
                TextWrapping = TextWrapping.Wrap,
                Foreground = muted,
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 14),
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            // The first button is the default, so pressing Enter runs onOk.
            buttons.Children.Add(CreateButton(Localizer.Choose(StringTable.nrq(), StringTable.nrr()), onOk, isDefault: true));
            buttons.Children.Add(CreateButton(Localizer.Choose(StringTable.nrs(), StringTable.nrt()), onAllFiles));
            buttons.Children.Add(CreateButton(Localizer.Choose(StringTable.mrr(), StringTable.mrs()), onCancel));
            panel.Children.Add(buttons);

            Content = panel;
        }

        /// <summary>
        /// Wrapping lets long paths in radio and checkbox labels break across lines within the
        /// fixed 460 width.
        /// </summary>
        private static TextBlock wrappedText(string text)
        {
            return new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
            };
        }

        private void selectMode(string targetPath)
        {
            // Anything that is not an integer from 0 to 3000 is replaced: 250 for video, -1
            // otherwise. For example, "abc" or "4000" become 250 in video mode but -1 in image
            // mode. For video the box is collapsed, so its text stays the initial StringTable
            // value.
            if (!int.TryParse(_txtSeconds.Text.Trim(), out var seconds) || seconds < 0 || seconds > 3000)
            {
                seconds = _isVideoMedia ? 250 : -1;
            }
            // Only the non-video fallback reaches this branch. It shows the message and returns
            // without touching Options or DialogResult, so the dialog stays open for correction.
            if (seconds < 0)
            {
                System.Windows.MessageBox.Show(this, Localizer.Choose(StringTable.nru(), StringTable.nrv()), StringTable.nqj());
                return;
            }
            // Each control state is copied into the Options field paired with it here, including
            // checkboxes that are collapsed for the current media type.
            Options.useFirstAsBase = _rbFile.IsChecked == true;
            Options.highThresholdEnabled = _chkDicom.IsChecked == true;
            Options.lowThresholdEnabled = _chkSlice.IsChecked == true;
            Options.isSubtractionMode = _isVideoMedia;
            Options.autoScaleEnabled = _chkLoop.IsChecked == true;
            Options.minimumFractionEnabled = _chkAutoMaximize.IsChecked == true;
            Options.highThreshold = seconds;
            // SelectedIndex is -1 when nothing is selected, and Math.Max turns that into 0.
            Options.dilationPasses = Math.Max(0, _cboSpeed.SelectedIndex);
            OpenTarget = targetPath;
            // On a window shown with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            DialogResult = true;
        }

        /// <summary>
        /// SourceInitialized is raised once the native window handle exists, which is later than
        /// the constructor.
        /// </summary>
        private void OnSourceInitialized(object? sender, EventArgs e)
        {
            WindowHelper.ApplyDarkMode(this);
        }

        /// <summary>
        /// Uses no dialog instance state. With isDefault the button answers Enter and is drawn
        /// semibold; the click handler ignores its arguments and just calls onClick.
        /// </summary>
        internal static Button CreateButton(string label, Action onClick, bool isDefault = false)
        {
            var btn = new Button
            {
                Content = label,
                Padding = new Thickness(14, 5, 14, 5),
                Margin = new Thickness(6, 0, 0, 0),
            };
            if (isDefault)
            {
                btn.IsDefault = true;
                btn.FontWeight = FontWeights.SemiBold;
            }
            btn.Click += (s, e) => onClick();
            return btn;
        }

        private void onOk()
        {
            selectMode(StringTable.nqi());
        }

        /// <summary>
        /// Runs the same validation and option capture as OK but records a different open target.
        /// </summary>
        private void onAllFiles()
        {
            selectMode(StringTable.msc());
        }

        private void onCancel()
        {
            // Closes with a false result, leaving Options and OpenTarget at their defaults.
            DialogResult = false;
        }
    }
}

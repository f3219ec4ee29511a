/*
 * A WPF settings dialog that edits keyboard shortcuts, network and local loading limits, the
 * screenshot folder, cache options, an ordered menu list and color options, and also shows
 * read-only license details. The constructor fills the controls from the ViewerPreferences and
 * ViewerSettings objects it is given, from LayoutSettings.Load and from the license store. Nothing
 * is written back until ApplySettings runs, either from Save_Click or through the delegate handed
 * to SaveDialog. ApplySettings then copies the shortcut boxes into ResultShortcuts by reflection,
 * merges parsed network values into ResultNetwork, and saves each store. The _boxes map, keyed by
 * ViewerPreferences property names, is shared by the shortcut builder, the focus helper, the reset
 * button and ApplySettings.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using Resources;
using Dialogs;
using Imaging;

namespace SyneRen
{
    internal partial class SettingsWindow : Window
    {
        /// <summary>
        /// Key and label pairs for the color options panel, handed once to _colorOptions when the
        /// field is created. Some labels are given directly and others go through Localizer.Choose;
        /// the table order is the order passed to ColorOptionsView.
        /// </summary>
        private static readonly (string Key, string Label)[] ColorItems =
        {
            (StringTable.mcz(), Localizer.Choose(StringTable.mda(), StringTable.mcz())),
            (StringTable.mdb(), Localizer.Choose(StringTable.mdc(), StringTable.mdb())),
            (StringTable.lpr(), StringTable.mdd()),
            (StringTable.lpq(), Localizer.Choose(StringTable.mde(), StringTable.lpq())),
            (StringTable.mdf(), Localizer.Choose(StringTable.mdg(), StringTable.mdf())),
            (StringTable.lwk(), StringTable.ljg()),
            (StringTable.lwn(), StringTable.ljf()),
            (StringTable.lwu(), StringTable.nov()),
            (StringTable.lwy(), StringTable.GetString271()),
            (StringTable.lop(), StringTable.GetString270()),
            (StringTable.loq(), StringTable.GetString269()),
            (StringTable.lxf(), StringTable.now()),
        };

        /// <summary>
        /// These hold the caller's own objects, not copies. ApplySettings changes them in place, so
        /// the caller sees the new values after Save even without reading them from the window
        /// again.
        /// </summary>
        public ViewerPreferences ResultShortcuts { get; private set; }
        public ViewerSettings ResultNetwork { get; private set; }

        /// <summary>
        /// Maps a ViewerPreferences property name (from nameof) to its shortcut box. Reflection in
        /// ApplySettings and ResetShortcuts_Click matches on the same names, so a row whose key is
        /// not a property name is never saved.
        /// </summary>
        private readonly Dictionary<string, TextBox> _boxes = new();
        /// <summary>
        /// Loaded in the field initializer, so it is ready before the constructor body reads
        /// Account and Main from it.
        /// </summary>
        private LayoutSettings _layoutSettings = LayoutSettings.Load();
        private List<ViewerMenuItem> _draftLines = new();
        /// <summary>
        /// Built from the static ColorItems table; BuildColorOptions draws its panel and
        /// ApplyColorOptions commits it.
        /// </summary>
        private readonly ColorOptionsView _colorOptions = new(ColorItems, true);
        private SecuritySettingsPanel _securityPanel;

        /// <summary>
        /// focusShortcutKey, when not blank, names a ViewerPreferences property whose box is
        /// selected and highlighted once the window has loaded.
        /// </summary>
        public SettingsWindow(ViewerPreferences current, ViewerSettings network, string? focusShortcutKey = null)
        {
            // Subscribed before InitializeComponent so the handler is in place when the native
            // window handle is created.
            SourceInitialized += (_, _) => WindowHelper.ApplyDarkMode(this);
            InitializeComponent();
            // ResultShortcuts must be set before BuildShortcutRows, because every row reads its
            // starting text from it.
            ResultShortcuts = current;
            ResultNetwork = network;
            BuildShortcutRows();
            BuildColorOptions();
            BuildLicenseInfo();

            // The security panel draws itself into toolbarHost. SaveDialog gets ApplySettings as a
            // callback, so it can apply settings through the same path as the Save button.
            _securityPanel = new SecuritySettingsPanel(this);
            _securityPanel.Render(toolbarHost);
            new SaveDialog(this, ApplySettings).BuildLayout(configPanelHost);

            LoadNetwork(network);
            // These controls are null-checked before use, unlike the other named network controls.
            if (autoClearCacheCheck is not null)
                autoClearCacheCheck.IsChecked = network.AutoClearCacheOnExit;
            if (collectTrainingCheck is not null)
                collectTrainingCheck.IsChecked = network.CollectTrainingData;
            UpdateCacheInfo();

            if (accountTextBox is not null)
                accountTextBox.Text = _layoutSettings.Account;
            // When the stored menu list is non-empty, _draftLines is that same list object, not a
            // copy. Edits made in the Menu tab therefore change _layoutSettings.Main in memory before
            // Save is pressed.
            _draftLines = _layoutSettings.Main.Count > 0 ? _layoutSettings.Main : new List<ViewerMenuItem>();
            // Called again after every list edit below, so the list box always shows the current
            // _draftLines.
            LayoutSettings.BindListBox(mainListBox, _draftLines);

            // Focusing waits for Loaded, because the boxes and the tab control are not yet shown
            // while the constructor runs.
            if (!string.IsNullOrWhiteSpace(focusShortcutKey))
                Loaded += (_, _) => FocusBox(focusShortcutKey);
        }

        /// <summary>
        /// Returns quietly when the name has no box, for example a key that is not one of the rows
        /// built in BuildShortcutRows.
        /// </summary>
        private void FocusBox(string actionName)
        {
            if (!_boxes.TryGetValue(actionName, out var box)) return;
            if (settingsTabControl is not null) settingsTabControl.SelectedItem = shortcutsTabItem;
            // 탭 전환으로 포커스를 뺏긴 이후 최종 상태에 포커스를 준다.
            Dispatcher.BeginInvoke(() =>
            {
                // BringIntoView scrolls the row into sight when the shortcut list is longer than
                // the visible area.
                box.BringIntoView();
                box.Focus();
                // 포커스가 네이티브 창으로 즉시 재설정될 수 있어 Keyboard.Focus 를 함께 사용
                Keyboard.Focus(box);

                // 하이라이트 표시 (1.4초 후 원복)
                var original = box.Background;
                // The box keeps this brush until the one-shot timer below puts back the brush it
                // had before.
                box.Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x4D, 0x2A));
                var restore = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
                restore.Tick += (_, _) =>
                {
                    box.Background = original;
                    // Stopping inside its own Tick makes the timer fire only once, 1400 ms after
                    // Start.
                    restore.Stop();
                };
                restore.Start();
            }, DispatcherPriority.Loaded);
        }

        /// <summary>
        /// Clears the grid rows, children and _boxes first, so each call rebuilds the rows instead
        /// of appending duplicates.
        /// </summary>
        private void BuildShortcutRows()
        {
            shortcutRowGrid.Children.Clear();
            shortcutRowGrid.RowDefinitions.Clear();
            _boxes.Clear();

            // Each tuple holds the property name (key for _boxes), the label shown in column 0,
            // and the current value from ResultShortcuts. A few rows use the property name itself
            // as their label. Row order here is the display order.
            var rows = new (string Name, string Label, string Value)[]
            {
                (nameof(ResultShortcuts.ToolSelect),     "선택/측정 도구", ResultShortcuts.ToolSelect),
                (nameof(ResultShortcuts.ToolPan),        "이동 도구",      ResultShortcuts.ToolPan),
                (nameof(ResultShortcuts.ToolZoom),       "확대/축소 도구", ResultShortcuts.ToolZoom),
                (nameof(ResultShortcuts.ToolWwwc),       "창조정 도구",    ResultShortcuts.ToolWwwc),
                (nameof(ResultShortcuts.ToolLength),     "거리 측정",      ResultShortcuts.ToolLength),
                (nameof(ResultShortcuts.ToolAngle),      "각도 측정",      ResultShortcuts.ToolAngle),
                (nameof(ResultShortcuts.ToolEllipse),    "타원 영역",      ResultShortcuts.ToolEllipse),
                (nameof(ResultShortcuts.ToolHuProbe),    "HU 측정",        ResultShortcuts.ToolHuProbe),
                (nameof(ResultShortcuts.ToolArrow),      "화살표",         ResultShortcuts.ToolArrow),
                (nameof(ResultShortcuts.ToolText),       "텍스트",         ResultShortcuts.ToolText),
                (nameof(ResultShortcuts.ToolFreehand),   "손 그리기",      ResultShortcuts.ToolFreehand),
                (nameof(ResultShortcuts.ToolPencil),     "펜슬 (선분)",    ResultShortcuts.ToolPencil),
                (nameof(ResultShortcuts.ToolSpineLabel), "척추 라벨",      ResultShortcuts.ToolSpineLabel),
                (nameof(ResultShortcuts.ToolVhs),        "VHS 측정",       ResultShortcuts.ToolVhs),
                (nameof(ResultShortcuts.ToolVlas),       "VLAS 측정",      ResultShortcuts.ToolVlas),
                (nameof(ResultShortcuts.ToolTpa),        "TPA 측정",       ResultShortcuts.ToolTpa),
                (nameof(ResultShortcuts.ToolNa),         "NA 측정",        ResultShortcuts.ToolNa),
                (nameof(ResultShortcuts.ToolTtir),       "TTIR 측정",      ResultShortcuts.ToolTtir),
                (nameof(ResultShortcuts.ToolKidneyL2L),  "신장 L2L 측정",   ResultShortcuts.ToolKidneyL2L),
                (nameof(ResultShortcuts.ToolKidneyL2R),  "신장 L2R 측정",   ResultShortcuts.ToolKidneyL2R),
                (nameof(ResultShortcuts.ToolEtTube),     "기관 내관 측정",   ResultShortcuts.ToolEtTube),
                (nameof(ResultShortcuts.RotateCw),       "시계로 회전 90°", ResultShortcuts.RotateCw),
                (nameof(ResultShortcuts.RotateCcw),      "반시계로 회전 90°", ResultShortcuts.RotateCcw),
                (nameof(ResultShortcuts.FlipH),          "가로 대칭",      ResultShortcuts.FlipH),
                (nameof(ResultShortcuts.FlipV),          "세로 대칭",      ResultShortcuts.FlipV),
                (nameof(ResultShortcuts.Invert),         nameof(ResultShortcuts.Invert), ResultShortcuts.Invert),
                (nameof(ResultShortcuts.Reset),          nameof(ResultShortcuts.Reset),  ResultShortcuts.Reset),
                (nameof(ResultShortcuts.Undo),           nameof(ResultShortcuts.Undo),   ResultShortcuts.Undo),
                (nameof(ResultShortcuts.Layout1x1),      "1 × 1 레이아웃", ResultShortcuts.Layout1x1),
                (nameof(ResultShortcuts.Layout1x2),      "1 × 2 레이아웃", ResultShortcuts.Layout1x2),
                (nameof(ResultShortcuts.Layout1x3),      "1 × 3 레이아웃", ResultShortcuts.Layout1x3),
                (nameof(ResultShortcuts.Layout1x4),      "1 × 4 레이아웃", ResultShortcuts.Layout1x4),
                (nameof(ResultShortcuts.PrevImage),      "이전 영상",      ResultShortcuts.PrevImage),
                (nameof(ResultShortcuts.NextImage),      "다음 영상",      ResultShortcuts.NextImage),
                (nameof(ResultShortcuts.ToggleCursor3D), "3B영상에 표시기 토글활성화", ResultShortcuts.ToggleCursor3D),
                (nameof(ResultShortcuts.WindowSoft),     "창조정 적용: Soft Tissue", ResultShortcuts.WindowSoft),
                (nameof(ResultShortcuts.WindowBone),     "창조정 적용: Bone",      ResultShortcuts.WindowBone),
                (nameof(ResultShortcuts.WindowLung),     "창조정 적용: Lung",      ResultShortcuts.WindowLung),
                (nameof(ResultShortcuts.SyncWwwl),       "창조정 적용: 토글",      ResultShortcuts.SyncWwwl),
                (nameof(ResultShortcuts.SyncZoom),       "배율 적용: 토글",      ResultShortcuts.SyncZoom),
                (nameof(ResultShortcuts.SyncScroll),     "탐색 적용: 토글",    ResultShortcuts.SyncScroll),
                (nameof(ResultShortcuts.OpenFolder),     "폴더 열기",       ResultShortcuts.OpenFolder),
                (nameof(ResultShortcuts.Settings),       nameof(ResultShortcuts.Settings), ResultShortcuts.Settings),
                (nameof(ResultShortcuts.CaptureLayout1), "이미지 저장: 1 × 1", ResultShortcuts.CaptureLayout1),
                (nameof(ResultShortcuts.CaptureLayout2), "이미지 저장: 1 × 2", ResultShortcuts.CaptureLayout2),
                (nameof(ResultShortcuts.CaptureLayout3), "이미지 저장: 1 × 3", ResultShortcuts.CaptureLayout3),
                (nameof(ResultShortcuts.CaptureLayoutAll), "이미지 저장: Layout All", ResultShortcuts.CaptureLayoutAll),
                (nameof(ResultShortcuts.ToggleAnnotation), "화면주석 켜기/끄기", ResultShortcuts.ToggleAnnotation),
                (nameof(ResultShortcuts.KeyImage),       "KEY Image 지정/해제", ResultShortcuts.KeyImage),
                (nameof(ResultShortcuts.OpenMpr),        "MPR 단면영상 열기",   ResultShortcuts.OpenMpr),
                (nameof(ResultShortcuts.OpenReg),        "Registration 열기",  ResultShortcuts.OpenReg),
                (nameof(ResultShortcuts.OpenVolume),     "Volume Rendering 열기", ResultShortcuts.OpenVolume),
                (nameof(ResultShortcuts.OpenPacs),       "PACS 검색창 열기",     ResultShortcuts.OpenPacs),
                (nameof(ResultShortcuts.ToolStack),      "이미지 보기(슬라이더) 도구", ResultShortcuts.ToolStack),
                (nameof(ResultShortcuts.SaveWork),       "작업 저장(Ctrl+S)",    ResultShortcuts.SaveWork),
                (nameof(ResultShortcuts.OpenReport),     "SR 판독문 열기",      ResultShortcuts.OpenReport),
                (nameof(ResultShortcuts.ResetSaved),     "저장 상태 재설정",    ResultShortcuts.ResetSaved),
                (nameof(ResultShortcuts.ToggleMeasurements), "측정 도구 모두 표시", ResultShortcuts.ToggleMeasurements),
                (nameof(ResultShortcuts.AnnotColor),     "주석 색상(빨강↔노랑)", ResultShortcuts.AnnotColor),
                (nameof(ResultShortcuts.CinePlay),       "Cine 재생/정지",      ResultShortcuts.CinePlay),
                (nameof(ResultShortcuts.ExportCd),       "CD 저장(분석 데이터 포함)", ResultShortcuts.ExportCd),
                (nameof(ResultShortcuts.ExportDicom),    "DICOM/PNG 저장(분석 데이터 포함)", ResultShortcuts.ExportDicom),
            };

            // Row index i becomes the grid row for both the label and its box. For example, the
            // third tuple (ToolZoom) lands on grid row 2.
            for (int i = 0; i < rows.Length; i++)
            {
                var (name, label, value) = rows[i];
                shortcutRowGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var lbl = new TextBlock
                {
                    Text = label,
                    Foreground = (Brush)FindResource(StringTable.GetString107()),
                    FontSize = 12,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 5, 8, 5)
                };

                // The box is read-only, so typing never edits it. Only OnBoxKeyDown changes its
                // text, by writing the pressed key combination into it.
                var tb = new TextBox { Text = value, Margin = new Thickness(0, 5, 0, 5), IsReadOnly = true, ToolTip = Localizer.Choose("클릭 후 조합키로 변경", StringTable.nmy()) };
                tb.PreviewKeyDown += OnBoxKeyDown;

                Grid.SetRow(lbl, i);
                Grid.SetColumn(lbl, 0);
                Grid.SetRow(tb, i);
                Grid.SetColumn(tb, 1);

                shortcutRowGrid.Children.Add(lbl);
                shortcutRowGrid.Children.Add(tb);
                _boxes[name] = tb;
            }
        }

        /// <summary>
        /// Shortcut capture for one box: Back or Delete clears the assignment, any other key is
        /// turned into a combination string by ViewerPreferences.DescribeShortcut.
        /// </summary>
        private void OnBoxKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;
            // The event is marked handled before any checks, so pressed keys never reach the box's
            // own key handling, including keys that are only modifiers.
            e.Handled = true;

            if (e.Key == Key.Back || e.Key == Key.Delete)
            {
                // This same "지정 없음" text is what ApplySettings stores for a cleared shortcut, and
                // what ResetShortcuts_Click shows for a null default.
                tb.Text = "지정 없음";
                return;
            }

            string? combo = ViewerPreferences.DescribeShortcut(e);
            if (combo is null) return; // 수식키만 → 무시, 계속 입력 대기

            tb.Text = combo;
        }

        /// <summary>
        /// A fresh ViewerPreferences supplies the defaults. Only the box texts change; nothing is
        /// stored until ApplySettings runs.
        /// </summary>
        private void ResetShortcuts_Click(object sender, RoutedEventArgs e)
        {
            var defaults = new ViewerPreferences();
            // Properties with no matching box are skipped, so non-shortcut members of
            // ViewerPreferences are ignored here.
            foreach (var prop in typeof(ViewerPreferences).GetProperties())
            {
                if (_boxes.TryGetValue(prop.Name, out var tb))
                    tb.Text = prop.GetValue(defaults)?.ToString() ?? "지정 없음";
            }
        }

        /// <summary>
        /// Copies the given settings into the network controls. The reset and preset buttons reuse
        /// it with factory-made objects, so the presets only change the UI until Save.
        /// </summary>
        private void LoadNetwork(ViewerSettings n)
        {
            networkHeaderConcurrencyBox.Text = n.NetworkHeaderConcurrency.ToString();
            networkDecodeConcurrencyBox.Text = n.NetworkDecodeConcurrency.ToString();
            networkThumbnailSeriesBox.Text = n.NetworkThumbnailMaxSeries.ToString();
            networkDelayBox.Text = n.NetworkDelayBetweenFilesMs.ToString();
            networkThumbnailsCheck.IsChecked = n.NetworkEnableThumbnails;
            networkLocalCacheCheck.IsChecked = n.NetworkUseLocalCache;
            localHeaderConcurrencyBox.Text = n.LocalHeaderConcurrency.ToString();
            localDecodeConcurrencyBox.Text = n.LocalDecodeConcurrency.ToString();
            localThumbnailSeriesBox.Text = n.LocalThumbnailMaxSeries.ToString();
            forceLowLoadCheck.IsChecked = n.ForceLowLoadMode;
            // The folder box is filled from ResultNetwork, not from n, so the reset and preset
            // buttons set it back to the stored folder instead of taking a value from the preset.
            if (screenshotFolderBox is not null)
                screenshotFolderBox.Text = ResultNetwork.ScreenshotFolder ?? "";
        }

        /// <summary>
        /// Starts from a clone of ResultNetwork, so fields with no control keep their stored values
        /// and ResultNetwork is not touched until ApplySettings calls CopyFrom.
        /// </summary>
        private ViewerSettings BuildNetwork()
        {
            var n = ResultNetwork.Clone();
            // Each numeric box falls back to the stored value when it is not a valid integer, and
            // is clamped otherwise. For example, "25" in a 1–20 field becomes 20 and "abc" keeps
            // the old value.
            n.NetworkHeaderConcurrency = ParseInt(networkHeaderConcurrencyBox.Text, n.NetworkHeaderConcurrency, 1, 20);
            n.NetworkDecodeConcurrency = ParseInt(networkDecodeConcurrencyBox.Text, n.NetworkDecodeConcurrency, 1, 20);
            n.NetworkThumbnailMaxSeries = ParseInt(networkThumbnailSeriesBox.Text, n.NetworkThumbnailMaxSeries, 0, 2000);
            n.NetworkDelayBetweenFilesMs = ParseInt(networkDelayBox.Text, n.NetworkDelayBetweenFilesMs, 0, 5000);
            // Comparing with true maps an unchecked or indeterminate (null) check box to false.
            n.NetworkEnableThumbnails = networkThumbnailsCheck.IsChecked == true;
            n.NetworkUseLocalCache = networkLocalCacheCheck.IsChecked == true;
            n.LocalHeaderConcurrency = ParseInt(localHeaderConcurrencyBox.Text, n.LocalHeaderConcurrency, 1, 32);
            n.LocalDecodeConcurrency = ParseInt(localDecodeConcurrencyBox.Text, n.LocalDecodeConcurrency, 1, 32);
            n.LocalThumbnailMaxSeries = ParseInt(localThumbnailSeriesBox.Text, n.LocalThumbnailMaxSeries, 0, 5000);
            n.ForceLowLoadMode = forceLowLoadCheck.IsChecked == true;
            if (autoClearCacheCheck is not null)
                n.AutoClearCacheOnExit = autoClearCacheCheck.IsChecked == true;
            if (collectTrainingCheck is not null)
                n.CollectTrainingData = collectTrainingCheck.IsChecked == true;
            if (screenshotFolderBox is not null)
                n.ScreenshotFolder = screenshotFolderBox.Text.Trim();
            return n;
        }

        /// <summary>
        /// Trims spaces before parsing, so " 7 " gives 7. Out-of-range numbers are clamped to the
        /// range rather than rejected, so "-3" with min 0 becomes 0.
        /// </summary>
        private static int ParseInt(string text, int fallback, int min, int max)
        {
            return int.TryParse(text.Trim(), out int v) ? Math.Clamp(v, min, max) : fallback;
        }

        private void ResetNetworkDefaults_Click(object sender, RoutedEventArgs e)
        {
            LoadNetwork(ViewerSettings.CreateBlank());
        }

        private void PresetRecommendedHigh_Click(object sender, RoutedEventArgs e)
        {
            LoadNetwork(ViewerSettings.CreateFullPreset());
        }

        private void PresetLowLoadServer_Click(object sender, RoutedEventArgs e)
        {
            LoadNetwork(ViewerSettings.CreateNetworkPreset());
        }

        /// <summary>
        /// Any exception while reading the cache size leaves the label empty instead of showing an
        /// error.
        /// </summary>
        private void UpdateCacheInfo()
        {
            try
            {
                long bytes = FileCache.GetCacheSize();
                // A size of zero or less is shown as the empty-cache message; otherwise the
                // formatted size follows a fixed prefix.
                cacheSizeText.Text = bytes <= 0
                    ? Localizer.Choose("로컬 DICOM 캐시: 비어 있음", StringTable.nnc())
                    : Localizer.Choose("로컬 DICOM 캐시: " + FormatBytes(bytes), StringTable.nna() + FormatBytes(bytes));
            }
            catch
            {
                cacheSizeText.Text = "";
            }
        }

        /// <summary>
        /// Below 1024 MB the value is shown in megabytes, otherwise divided again into gigabytes.
        /// For example, 3,145,728 bytes is 3.0 MB, and 2,147,483,648 bytes is 2048 MB and so is
        /// shown as 2 in the second unit. Both use the same numeric format string.
        /// </summary>
        private static string FormatBytes(long bytes)
        {
            double mb = bytes / 1024.0 / 1024.0;
            if (mb < 1024) return mb.ToString(StringTable.GetString152()) + StringTable.nnd();
            return (mb / 1024.0).ToString(StringTable.GetString152()) + StringTable.nne();
        }

        private void ClearCache_Click(object sender, RoutedEventArgs e)
        {
            // The size label is refreshed right away, so it reflects the cleared cache without
            // reopening the window.
            FileCache.ClearCache();
            UpdateCacheInfo();
        }

        /// <summary>로컬 캐시를 담아 둔 폴더를 파일 탐색기로 연다 (없으면 먼저 생성).</summary>
        private void OpenCacheLocation_Click(object? sender, RoutedEventArgs e)
        {
            try
            {
                // CreateDirectory does nothing if the folder already exists. UseShellExecute is
                // required to open a folder path through the shell. Any failure is ignored and
                // nothing is shown.
                string dir = AppPaths.RootDir;
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
            }
            catch { }
        }

        private void BrowseScreenshotFolder_Click(object sender, RoutedEventArgs e)
        {
            string current = screenshotFolderBox?.Text ?? "";
            var dlg = new OpenFolderDialog
            {
                Title = Localizer.Choose("이미지저장 경로 선택", StringTable.nng()),
            };
            // The dialog starts in the current folder only when the box holds a path that exists;
            // otherwise it keeps its default.
            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
                dlg.InitialDirectory = current;

            // A picked folder only fills the box; it is trimmed and stored in BuildNetwork when
            // settings are applied.
            if (dlg.ShowDialog() == true && screenshotFolderBox is not null)
                screenshotFolderBox.Text = dlg.FolderName;
        }

        private void BuildColorOptions()
        {
            _colorOptions.BuildPanel(helpPanelHost);
        }

        private void ApplyColorOptions()
        {
            _colorOptions.ApplyChanges();
        }

        private void CloseSettings_Click(object sender, RoutedEventArgs e)
        {
            // Closing with false writes nothing back; ResultShortcuts and ResultNetwork stay as
            // they were passed in.
            DialogResult = false;
            Close();
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Settings are applied before DialogResult is set, so the caller's objects already
            // hold the new values when ShowDialog returns.
            ApplySettings();
            DialogResult = true;
            Close();
        }

        private void ApplySettings()
        {
            // Only writable properties that have a box are set, and each receives the trimmed box
            // text as a string. This matches the row table, which reads every shortcut value as a
            // string.
            foreach (var prop in typeof(ViewerPreferences).GetProperties())
            {
                if (_boxes.TryGetValue(prop.Name, out var tb) && prop.CanWrite)
                    prop.SetValue(ResultShortcuts, tb.Text.Trim());
            }
            ResultShortcuts.Save();

            var net = BuildNetwork();
            // CopyFrom moves the parsed values into the caller's ViewerSettings object instead of
            // replacing the reference.
            ResultNetwork.CopyFrom(net);
            ResultNetwork.Save();

            // A blank account box leaves the stored account unchanged, so clearing the field does
            // not erase the saved account.
            if (accountTextBox is not null && !string.IsNullOrWhiteSpace(accountTextBox.Text))
                _layoutSettings.Account = accountTextBox.Text.Trim();
            _layoutSettings.Main = _draftLines;
            _layoutSettings.Save();
            // Color options are committed last, after the three stores above have been saved.
            ApplyColorOptions();
        }

        private void Page6AddLine_Click(object sender, RoutedEventArgs e)
        {
            int sel = mainListBox.SelectedIndex;
            ViewerMenuItem divider = LayoutSettings.CreateDivider();
            if (sel < 0 || sel >= _draftLines.Count)
                _draftLines.Add(divider);
            else
                _draftLines.Insert(sel + 1, divider);
            LayoutSettings.BindListBox(mainListBox, _draftLines);
        }

        private void RemoveSelectedAccountLine_Click(object sender, RoutedEventArgs e)
        {
            int sel = mainListBox.SelectedIndex;
            // Only divider lines can be removed. Regular menu items are kept and can only be
            // hidden with ToggleSelectedVisible_Click.
            if (sel < 0 || sel >= _draftLines.Count || !_draftLines[sel].Divider)
                return;
            _draftLines.RemoveAt(sel);
            LayoutSettings.BindListBox(mainListBox, _draftLines);
        }

        /// <summary>
        /// delta is -1 for up and +1 for down. After the swap and rebind, the selection follows the
        /// moved line when the target index is in range. For example, in a four-line list, moving
        /// the last line (index 3) down sets no new selection.
        /// </summary>
        private void MoveSelectedAccountLine(int delta)
        {
            int sel = mainListBox.SelectedIndex;
            LayoutSettings.SwapItems(_draftLines, sel, delta);
            LayoutSettings.BindListBox(mainListBox, _draftLines);
            if (sel >= 0 && sel < _draftLines.Count - 1 && delta > 0)
                mainListBox.SelectedIndex = sel + 1;
            else if (sel > 0 && delta < 0)
                mainListBox.SelectedIndex = sel - 1;
        }

        private void MoveSelectedLineUp_Click(object sender, RoutedEventArgs e) => MoveSelectedAccountLine(-1);
        private void MoveSelectedLineDown_Click(object sender, RoutedEventArgs e) => MoveSelectedAccountLine(1);

        /// <summary>
        /// Hiding adds a marker text to the label, and showing again replaces that marker, so the
        /// label shows its state in the list box. After the rebind the same index is selected
        /// again.
        /// </summary>
        private void ToggleSelectedVisible_Click(object sender, RoutedEventArgs e)
        {
            int sel = mainListBox.SelectedIndex;
            if (sel < 0 || sel >= _draftLines.Count) return;
            _draftLines[sel].Visible = !_draftLines[sel].Visible;
            string hiddenMark = Localizer.Choose(StringTable.mdi(), StringTable.mdj());
            _draftLines[sel].Label = _draftLines[sel].Visible
                ? _draftLines[sel].Label.Replace(hiddenMark, StringTable.GetString15())
                : _draftLines[sel].Label + hiddenMark;
            LayoutSettings.BindListBox(mainListBox, _draftLines);
            mainListBox.SelectedIndex = sel;
        }

        /// <summary>
        /// Builds label and value rows for the license grid. With no license or a blank serial
        /// there is a single status row; otherwise serial, edition, expiry, activation, last online
        /// check and, when valid, lease rows. The machine fingerprint row is always added last.
        /// </summary>
        private void BuildLicenseInfo()
        {
            LicenseManager2.LicenseRecord license = LicenseManager2.LoadLicense();
            var rows = new List<(string Label, string Value, Brush? Color)>();

            if (license == null || string.IsNullOrWhiteSpace(license.Serial))
            {
                rows.Add((Localizer.Choose(StringTable.nnh(), StringTable.nni()),
                          Localizer.Choose(StringTable.nnj(), StringTable.nnk()),
                          null));
            }
            else
            {
                bool placeholder = LicenseManager2.IsPlaceholderSerial(license.Serial);
                // Only a five-part serial is shown in pieces. The display uses parts 0 and 1, plus
                // part 4 when the serial is not a placeholder, and never shows parts 2 and 3.
                string[] parts = license.Serial.Split('-', StringSplitOptions.None);

                string serialText;
                if (parts.Length == 5)
                {
                    serialText = placeholder
                        ? parts[0] + StringTable.GetString287() + parts[1] + StringTable.nnm()
                        : parts[0] + StringTable.GetString287() + parts[1] + StringTable.nnl() + parts[4];
                }
                else
                {
                    serialText = StringTable.nnn();
                }
                rows.Add((Localizer.Choose(StringTable.nno(), StringTable.nnp()), serialText, null));

                // A placeholder serial gets its own edition text no matter what the stored edition
                // is.
                string editionText = placeholder
                    ? Localizer.Choose(StringTable.nnx(), StringTable.nny())
                    : license.Edition == StringTable.nns()
                        ? Localizer.Choose(StringTable.nnv(), StringTable.nnw())
                        : Localizer.Choose(StringTable.nnt(), StringTable.nnu());
                rows.Add((Localizer.Choose(StringTable.nnq(), StringTable.nnr()), editionText, null));

                Brush? expiryBrush = null;
                string expiryText;
                if (license.ExpiresUtc is DateTime expires)
                {
                    DateTime localExpiry = DateTime.SpecifyKind(expires, DateTimeKind.Utc).ToLocalTime();
                    // Days left are rounded up from the exact UTC difference. For example, 36
                    // hours left gives 2 days, and an expiry 1 hour ago gives ceiling(-0.04) = 0,
                    // which falls into the expired branch.
                    int daysLeft = (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays);
                    string dateFormat = StringTable.GetString117();
                    if (daysLeft <= 0)
                    {
                        expiryText = Localizer.Choose(
                            localExpiry.ToString(dateFormat) + StringTable.nnz(),
                            localExpiry.ToString(dateFormat) + StringTable.noa());
                        // If the resource is missing, TryFindResource returns null and the value
                        // keeps its default foreground.
                        expiryBrush = TryFindResource(StringTable.nob()) as Brush;
                    }
                    else
                    {
                        expiryText = Localizer.Choose(
                            localExpiry.ToString(dateFormat) + StringTable.lrg() + daysLeft + StringTable.noc(),
                            localExpiry.ToString(dateFormat) + StringTable.lrg() + daysLeft + StringTable.nod());
                        // Seven days or fewer left switches the value to a second warning brush;
                        // longer periods keep the default color.
                        if (daysLeft <= 7)
                            expiryBrush = TryFindResource(StringTable.GetString263()) as Brush;
                    }
                }
                else
                {
                    expiryText = Localizer.Choose(StringTable.noe(), StringTable.nof());
                }
                rows.Add((Localizer.Choose(StringTable.nog(), StringTable.noh()), expiryText, expiryBrush));

                rows.Add((Localizer.Choose(StringTable.noi(), StringTable.noj()),
                          DateTime.SpecifyKind(license.ActivatedUtc, DateTimeKind.Utc).ToLocalTime().ToString(StringTable.GetString117()),
                          null));

                string lastOnlineText = license.LastOnlineOkUtc is DateTime lastOk
                    ? DateTime.SpecifyKind(lastOk, DateTimeKind.Utc).ToLocalTime().ToString(StringTable.noo())
                    : Localizer.Choose(StringTable.nom(), StringTable.non());
                rows.Add((Localizer.Choose(StringTable.nok(), StringTable.nol()), lastOnlineText, null));

                // The lease row is added only when the stored lease message and signature validate
                // against this serial and this machine's fingerprint. The expiry shown comes from
                // that validation.
                if (LicenseService.TryValidateLease(license.LeaseMessage, license.LeaseSignature, license.Serial,
                        LicenseManager2.GetMachineFingerprint(), out _, out DateTime leaseExpiry))
                {
                    rows.Add((StringTable.nop(), StringTable.noq() + leaseExpiry.ToLocalTime().ToString(StringTable.noo()), null));
                }
            }

            // Added even when no license is stored, so the fingerprint is always visible.
            rows.Add((Localizer.Choose(StringTable.nor(), StringTable.nos()), LicenseManager2.GetMachineFingerprint(), null));

            // Rows are appended to whatever the grid already holds. Labels stay in the default
            // column 0 and values go to column 1.
            for (int i = 0; i < rows.Count; i++)
            {
                licenseInfoGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var lbl = new TextBlock { Text = rows[i].Label, Margin = new Thickness(0, 4, 8, 4) };
                // SetResourceReference keeps the color linked to the resource, so a later change
                // to that resource updates the text.
                lbl.SetResourceReference(TextBlock.ForegroundProperty, StringTable.GetString107());

                var val = new TextBlock { Text = rows[i].Value, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap };
                if (rows[i].Color is not null)
                    val.Foreground = rows[i].Color;
                else
                    val.SetResourceReference(TextBlock.ForegroundProperty, StringTable.GetString104());

                Grid.SetRow(lbl, i);
                Grid.SetRow(val, i);
                Grid.SetColumn(val, 1);

                licenseInfoGrid.Children.Add(lbl);
                licenseInfoGrid.Children.Add(val);
            }
        }
    }
}

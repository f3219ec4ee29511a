/*
 * Drives a WPF dialog that connects to a DICOM archive through DicomRetriever, searches its
 * studies and retrieves one or more of them into a local folder. A search either runs once with
 * the user's filters and date range, or, with no filter at all, walks backwards through date
 * windows whose length adapts to how many rows each window returned. Results are buffered in a
 * full list and shown twenty at a time through a bound collection, with further pages pulled as
 * the grid is scrolled to its bottom. _activeQueryId and the cancellation sources tie each
 * background step to the search that started it, so stale work stops writing once a newer search
 * or Clear runs. Selecting a row loads that patient's other studies into a second grid. A download
 * either closes the window or, with KeepOpenAfterDownload, passes each folder to StudyDownloaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Resources;
using Dialogs;
using Imaging;

namespace SyneRen;

internal partial class PacsSearchWindow : Window
{
    /// <summary>
    /// Oldest date the rolling probe will ask for; LoadDateWindowAsync clamps a window's start to
    /// it and then stops further loading.
    /// </summary>
    private static readonly DateTime FirstStudyDate = new DateTime(1980, 1, 1);
    /// <summary>
    /// Field names offered in all three criterion combos. GetCriterion compares each combo's
    /// selection with these same entries, so entry 0 is the typed modality read by
    /// GetModalityQuery, entry 2 the study date read by Find, and entries 1 and 3 to 6 the
    /// accession, description, institution, report-creator and series-count filters in
    /// FilterResults.
    /// </summary>
    private static readonly string[] DateRangeTagOrder = {
        StringTable.GetString239(), StringTable.msf(), StringTable.msw(), StringTable.msg(), StringTable.msh(), StringTable.msi(), StringTable.msj(),
    };

    /// <summary>
    /// Settings object shared by every DicomRetriever this window creates; ApplyFieldsToConfig
    /// copies the edited boxes into it before most network calls, and only some paths save it to
    /// disk.
    /// </summary>
    private readonly ClientSettings _cfg;
    /// <summary>
    /// Set only through SetConnectedState. It records the last verification result or the Connect
    /// toggle, not a live socket, and it gates searches, history lookups and downloads.
    /// </summary>
    private bool _connected;

    // True while a connect attempt is running; a second Connect click
    // is ignored until it finishes.
    private bool _connecting;

    // Grid the user last picked a study from (main list or patient history).
    private DataGrid? _activeGrid;

    // Most recent local folder a study was retrieved into.
    public string? DownloadedFolder { get; private set; }

    // When true, a successful download leaves this window open — the
    // user usually wants to download several studies in a row before
    // closing.
    public bool KeepOpenAfterDownload { get; set; }

    // Fires every time a download finishes while KeepOpenAfterDownload is
    // true. Subscribers are expected to silently open the study in the
    // main window without disturbing this dialog's focus.
    public event Action<string>? StudyDownloaded;

    /// <summary>
    /// Raised with the chosen ComboBoxItem's Tag after the layout has been stored, so the owner can
    /// rearrange its own windows.
    /// </summary>
    public event Action<string>? ScreenLayoutChanged;

    // ---- List virtualization state ----------------------------------
    //
    // _allFindResults holds every study PACS returned for the current
    // query. The visible grid is populated incrementally through
    // _visibleResults so a large result set doesn't pay the WPF
    // rendering cost up-front.
    private readonly List<StudyRecord> _allFindResults = new();
    /// <summary>
    /// Bound to studyGrid in the constructor. Rows reach it from _allFindResults only through
    /// ShowNextPage, in buffer order, so it mirrors the first rows of the buffer.
    /// </summary>
    private readonly ObservableCollection<StudyRecord> _visibleResults = new();
    /// <summary>
    /// Page size for ShowNextPage and the number of unshown rows LoadPageAsync buffers before
    /// showing a page; LoadDateWindowAsync also treats a window that returned fewer rows than this
    /// as light and doubles it.
    /// </summary>
    private const int PageVisibleResults = 20;

    // ---- Date-range probing state -----------------------------------
    //
    // Without a filter we probe the recent past in small windows: start
    // with 7 days, double each light window, halve each heavy one, and
    // keep going until a page is filled or the search floor is hit.
    //
    // The state below is per-search and reset on every new search.
    private const int ProbeMinDays = 1;
    /// <summary>
    /// Upper bound on the window length after doubling: 7, 14, 28, 56, 112, 224, then 365 instead
    /// of 448.
    /// </summary>
    private const int ProbeMaxDays = 365;
    /// <summary>
    /// Number of consecutive empty full-length windows after which probing stops.
    /// </summary>
    private const int ProbeMaxEmptyStreak = 3;
    private const int ProbeStartWindowDays = 7;
    /// <summary>Current sliding-window length in days. Persists across
    /// "load more" page requests so we don't have to re-probe to find
    /// the right window size.</summary>
    private int _probeWindowDays = ProbeStartWindowDays;
    /// <summary>End date of the next batch to fetch. After each fetched
    /// chunk we slide this back by the chunk's window length.</summary>
    private DateTime _probeNextEndDate = DateTime.Today;
    /// <summary>
    /// Counts empty windows only once the window has reached ProbeMaxDays; any window that returns
    /// rows resets it to zero.
    /// </summary>
    private int _probeEmptyStreak;
    /// <summary>
    /// Whether the probe may still fetch older windows. StartNewSearchAsync sets it; a filtered
    /// search, Clear, a failed find, reaching the date floor or the empty streak clear it.
    /// ShowNextPage also reads it to word the status tail.
    /// </summary>
    private bool _canLoadMore;
    /// <summary>Coalesce-against-stale-fetches token. Bumped on every
    /// new search and on Clear. A background probe whose stored token
    /// no longer matches checks out without writing — guards against
    /// the user starting a new search before the prior one finished.</summary>
    private int _activeQueryId;
    /// <summary>
    /// Query id of the page load in progress, or -1 when idle; LoadMoreAsync skips while it equals
    /// _activeQueryId, so bursts of scroll events cannot start overlapping loads for the same
    /// search.
    /// </summary>
    private int _loadingQueryId = -1;
    /// <summary>
    /// Cancelled and replaced by each filtered search and each probe search, and cancelled by
    /// Clear; LoadMoreAsync and the slice-count refresh reuse its current token.
    /// </summary>
    private CancellationTokenSource? _searchCts;
    /// <summary>
    /// Separate source for the patient-history lookup, so picking another row cancels only that
    /// lookup and leaves the main search running.
    /// </summary>
    private CancellationTokenSource? _historyCts;

    /// <summary>
    /// Saved folder shortcuts, loaded once per window; add, edit and delete change this instance,
    /// call Save, and then let PopulateCustomFolders rebuild the panel.
    /// </summary>
    private readonly FolderCatalog _folders = FolderCatalog.Load();
    /// <summary>
    /// Set by a folder card or one of its buttons and cleared by Clear and by the study-type list.
    /// While it is set, a blank ID box queries with this prefix and FilterResults keeps only
    /// patient IDs that start with it.
    /// </summary>
    private string? _folderPrefix;
    /// <summary>
    /// Null means no folder button picked the modality. Any non-null value, including the fixed
    /// value the first button stores, overrides the study-type list in GetModalityQuery.
    /// </summary>
    private string? _folderModality;

    /// <summary>
    /// Raised while PopulateFromConfig selects the saved layout, so the SelectionChanged handler
    /// neither writes it back nor raises ScreenLayoutChanged.
    /// </summary>
    private bool _isSliderSyncing;
    /// <summary>
    /// UTC time at which the filter popup last closed, compared by FilterButton_Click.
    /// </summary>
    private DateTime _popupClosedAt = DateTime.MinValue;

    /// <summary>
    /// A patient ID or name passed in makes the window connect and search for it once loaded;
    /// otherwise it connects on load only when the settings ask to stay connected and name a remote
    /// host.
    /// </summary>
    public PacsSearchWindow(ClientSettings? cfg = null, string? autoFindPatientId = null,
                            string? autoFindPatientName = null)
    {
        // Dark mode needs the native window handle, which exists once SourceInitialized fires.
        SourceInitialized += (_, _) => WindowHelper.ApplyDarkMode(this);

        InitializeComponent();
        _cfg = cfg ?? ClientSettings.Load();

        // The boxes are filled from the settings before anything copies them back through
        // ApplyFieldsToConfig.
        PopulateFromConfig();
        PopulateSearchFieldCombos();
        SetConnectedState(false);
        PopulateCustomFolders();
        // ResetSort then applies the newest-first sort to this collection's default view and sets
        // the matching header glyph.
        studyGrid.ItemsSource = _visibleResults;
        ResetSort();
        // The scroll hooks wait for Loaded because the grid's ScrollViewer only comes from its
        // applied template.
        Loaded += (_, _) => HookResultScroll();

        // A pre-filled query connects first and then searches for it.
        if (!string.IsNullOrWhiteSpace(autoFindPatientId)
            || !string.IsNullOrWhiteSpace(autoFindPatientName))
        {
            // Both boxes are set so that HasAnySearchField is true and Find runs a filtered search
            // instead of the date probe.
            patientIdBox.Text   = autoFindPatientId ?? StringTable.GetString15();
            patientNameBox.Text = autoFindPatientName ?? StringTable.GetString15();
            Loaded += async (_, _) =>
            {
                if (dateRangeList != null)
                    dateRangeList.SelectedIndex = 3;
                await ConnectAndSearchAsync();
            };
            // Returning here keeps this path from also adding the auto-connect handler, so only
            // one connect attempt runs on load.
            return;
        }

        // Auto-connect path: only when the user asked to stay connected.
        if (_cfg.StayConnected && !string.IsNullOrWhiteSpace(_cfg.RemoteHost))
            Loaded += async (_, _) => await ConnectAsync(true);
    }

    /// <summary>Remember that the user wants to be connected, so the next
    /// time this window opens it connects on its own.</summary>
    private void MarkConnectionIntent()
    {
        // Saving writes the whole settings object, including whatever ApplyFieldsToConfig last
        // copied into it.
        _cfg.StayConnected = true;
        _cfg.Save();
    }

    /// <summary>
    /// Verifies the connection with the current settings and, on success, runs the normal Find with
    /// the pre-filled patient boxes; on failure it warns and stays disconnected. It does not pass
    /// through ConnectAsync, so the _connecting flag is not raised here.
    /// </summary>
    private async Task ConnectAndSearchAsync()
    {
        TxtDownloadStatus.Text = Localizer.Choose(StringTable.qob(), StringTable.qoc());

        var client = new DicomRetriever(_cfg);
        var (connected, msg) = await client.VerifyConnectionAsync(CancellationToken.None);

        SetConnectedState(connected);
        TxtDownloadStatus.Text = connected
            ? Localizer.Choose(StringTable.qof(), StringTable.qog()) + msg
            : Localizer.Choose(StringTable.qod(), StringTable.qoe()) + msg;
        DiagnosticLog.WriteLog(
            connected ? StringTable.qoi() : StringTable.qoh(),
            StringTable.qoj() + DiagnosticLog.ComputeShortHash(_cfg.RemoteHost) + StringTable.qok() + _cfg.UseDicomTls);

        if (!connected)
        {
            MessageBox.Show(msg, Localizer.Choose(StringTable.qol(), StringTable.qom()),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MarkConnectionIntent();
        // Find is invoked directly as a method; it reads the boxes filled in the constructor and
        // so searches for that patient.
        ButtonFind_Click(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Changes only local state, the status text and colour and the button caption; nothing is sent
    /// to the server.
    /// </summary>
    private void SetConnectedState(bool connected)
    {
        _connected = connected;
        if (connectionStatusText is not null)
        {
            connectionStatusText.Text       = connected ? Localizer.Choose(StringTable.mpv(), StringTable.mpw()) : Localizer.Choose(StringTable.mpt(), StringTable.mpu());
            connectionStatusText.Foreground = connected
                ? new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0x6E, 0xC8, 0x8A))
                : new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC0, 0x70, 0x70));
        }
        if (connectButton is not null)
            connectButton.Content = connected
                ? Localizer.Choose(StringTable.mpz(), StringTable.mqa())
                : Localizer.Choose(StringTable.mpx(), StringTable.mpy());
    }

    /// <summary>Surface a clear "not connected yet" notice instead of
    /// silently doing nothing.</summary>
    private bool RequireConnected()
    {
        // Callers return at once when this gives false, after the user has been told.
        if (_connected) return true;
        TxtDownloadStatus.Text = Localizer.Choose(StringTable.mqb(), StringTable.mqc());
        MessageBox.Show(Localizer.Choose(StringTable.mqd(), StringTable.mqe()),
            StringTable.mqf(), MessageBoxButton.OK, MessageBoxImage.Information);
        return false;
    }

    /// <summary>Connect button: disconnects when connected, otherwise
    /// applies the edited settings and connects.</summary>
    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        // Disconnecting only flips local state and clears StayConnected on disk; no request goes
        // to the server.
        if (_connected)
        {
            SetConnectedState(false);
            _cfg.StayConnected = false;
            _cfg.Save();
            TxtDownloadStatus.Text = Localizer.Choose(StringTable.qon(), StringTable.qoo());
            return;
        }

        // While a connect attempt runs, further clicks are dropped.
        if (_connecting) return;

        // The edited host, ports and titles go into _cfg first so the new client uses them.
        ApplyFieldsToConfig();
        await ConnectAsync(false);
    }

    private async Task ConnectAsync(bool quiet)
    {
        // Re-entrancy guard around ConnectAndVerifyAsync; the finally clears the flag even when
        // verification throws.
        if (_connecting) return;
        _connecting = true;
        try
        {
            await ConnectAndVerifyAsync(quiet);
        }
        finally
        {
            _connecting = false;
        }
    }

    /// <summary>
    /// quiet picks the softer status texts, marks the log line and suppresses the warning box; the
    /// load-time auto-connect passes true and the Connect button false. After connecting it
    /// searches: a normal Find when a date range or any field is set, otherwise the rolling probe.
    /// </summary>
    private async Task ConnectAndVerifyAsync(bool quiet)
    {
        TxtDownloadStatus.Text = quiet
            ? Localizer.Choose(StringTable.qpi(), StringTable.qpj())
            : Localizer.Choose(StringTable.qpg(), StringTable.qph());

        var client = new DicomRetriever(_cfg);
        var (connected, msg) = await client.VerifyConnectionAsync(CancellationToken.None);

        SetConnectedState(connected);
        TxtDownloadStatus.Text = connected
            ? Localizer.Choose(StringTable.qof(), StringTable.qog()) + msg
            : (quiet ? Localizer.Choose(StringTable.qpk(), StringTable.qpl()) : Localizer.Choose(StringTable.qod(), StringTable.qoe())) + msg;
        DiagnosticLog.WriteLog(
            connected ? StringTable.qoi() : StringTable.qoh(),
            StringTable.qoj() + DiagnosticLog.ComputeShortHash(_cfg.RemoteHost) + StringTable.qok() + _cfg.UseDicomTls
            + (quiet ? StringTable.qpm() : StringTable.GetString15()));

        if (!connected)
        {
            if (!quiet)
                MessageBox.Show(msg, Localizer.Choose(StringTable.qol(), StringTable.qom()),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Stay-connected intent is recorded only after verification succeeded.
        MarkConnectionIntent();

        if (GetSelectedDateRange().HasValue || HasAnySearchField())
        {
            ButtonFind_Click(this, new RoutedEventArgs());
            return;
        }

        // With no range and no field, Find would route to the probe as well; calling it here skips
        // Find's extra checks.
        await StartNewSearchAsync();
    }

    private void PopulateSearchFieldCombos()
    {
        // All three combos share the one array; the defaults pick entries 0, 2 and 5, the
        // typed-modality, study-date and report-creator fields.
        foreach (var combo in new[] { firstFieldCombo, secondFieldCombo, thirdFieldCombo })
            combo.ItemsSource = DateRangeTagOrder;
        firstFieldCombo.SelectedIndex = 0;
        secondFieldCombo.SelectedIndex = 2;
        thirdFieldCombo.SelectedIndex = 5;
    }

    /// <summary>
    /// Rebuilds the folder panel from _folders after every change: each folder gets a clickable
    /// card, a right-click menu to edit or delete it, and a row of search buttons beneath it.
    /// </summary>
    private void PopulateCustomFolders()
    {
        if (folderPanel == null) return;
        folderPanel.Children.Clear();

        foreach (var folder in _folders.Folders)
        {
            var card = new Border
            {
                Background = (Brush)FindResource(StringTable.lnh()),
                BorderBrush = (Brush)FindResource(StringTable.GetString110()),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 4, 0, 2),
                Cursor = Cursors.Hand,
            };
            card.Child = new TextBlock
            {
                Text = folder.Name + StringTable.lrg() + folder.IdPrefix + StringTable.mqg(),
                Foreground = (Brush)FindResource(StringTable.GetString104()),
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
            };
            card.ToolTip = Localizer.Choose(
                StringTable.mqh() + folder.IdPrefix + StringTable.mqi(),
                StringTable.mqj() + folder.IdPrefix + StringTable.mqk());

            // A card click searches the folder by ID prefix across all modalities. Clearing the ID
            // box lets GetPatientIdQuery fall back to the prefix, and Task.Yield returns to the
            // dispatcher once before Find runs.
            card.MouseLeftButtonUp += async (_, _) =>
            {
                _folderPrefix = folder.IdPrefix;
                _folderModality = null;
                patientIdBox.Text = StringTable.GetString15();
                await Task.Yield();
                ButtonFind_Click(card, new RoutedEventArgs());
            };

            var menu = new ContextMenu();
            var editItem = new MenuItem { Header = Localizer.Choose(StringTable.mql(), StringTable.mqm()) };
            editItem.Click += (_, _) => EditFolder(folder);
            var deleteItem = new MenuItem { Header = Localizer.Choose(StringTable.mqn(), StringTable.mqo()) };
            deleteItem.Click += (_, _) => DeleteFolder(folder);
            menu.Items.Add(editItem);
            menu.Items.Add(deleteItem);
            card.ContextMenu = menu;

            var buttons = new WrapPanel { Margin = new Thickness(2, 2, 0, 8) };
            // The first label is not sent as a modality code; the other five are the same codes
            // QueryStudiesAsync and EnrichModalitiesAsync iterate.
            var labels = new[] { StringTable.mqp(), StringTable.mqq(), StringTable.mqr(), StringTable.mqs(), StringTable.mqt(), StringTable.mqu() };
            foreach (var label in labels)
            {
                var button = new Button
                {
                    Content = label,
                    FontSize = 10,
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 2, 4, 0),
                };
                // Each button captures its own folder and label, so the handler needs no extra
                // state to know what it searches.
                button.Click += (_, _) =>
                {
                    _folderPrefix = folder.IdPrefix;
                    // The first label stores a fixed value rather than itself; being non-null, it
                    // still overrides the study-type list.
                    _folderModality = label == StringTable.mqp() ? StringTable.GetString15() : label;
                    patientIdBox.Text = StringTable.GetString15();
                    ButtonFind_Click(button, new RoutedEventArgs());
                };
                buttons.Children.Add(button);
            }

            folderPanel.Children.Add(card);
            folderPanel.Children.Add(buttons);
        }
    }

    /// <summary>
    /// Prompts for a name and an ID prefix. A blank name or prefix ends with a notice; otherwise
    /// the folder is appended, saved and the panel rebuilt. A duplicate name or prefix is simply
    /// added as another entry.
    /// </summary>
    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var (confirmed, values) = PromptFields(Localizer.Choose(StringTable.mqv(), StringTable.mqw()), new[]
        {
            (Localizer.Choose(StringTable.mqx(), StringTable.mqy()), StringTable.GetString15()),
            (Localizer.Choose(StringTable.mqz(), StringTable.mra()), StringTable.GetString15()),
        });
        if (!confirmed) return;

        string name = values[0];
        string prefix = values[1];
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(prefix))
        {
            MessageBox.Show(Localizer.Choose(StringTable.mrb(), StringTable.mrc()),
                Localizer.Choose(StringTable.mqv(), StringTable.mqw()), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _folders.Folders.Add(new FolderEntry { Name = name, IdPrefix = prefix });
        _folders.Save();
        PopulateCustomFolders();
    }

    /// <summary>
    /// Edits the entry in place; Cancel or a blank value leaves it unchanged, and unlike
    /// AddFolder_Click no notice is shown.
    /// </summary>
    private void EditFolder(FolderEntry folder)
    {
        var (confirmed, values) = PromptFields(Localizer.Choose(StringTable.mrd(), StringTable.mre()), new[]
        {
            (Localizer.Choose(StringTable.mrf(), StringTable.mrg()), folder.Name),
            (Localizer.Choose(StringTable.mrh(), StringTable.mri()), folder.IdPrefix),
        });
        if (!confirmed) return;
        if (string.IsNullOrWhiteSpace(values[0]) || string.IsNullOrWhiteSpace(values[1])) return;

        folder.Name = values[0];
        folder.IdPrefix = values[1];
        _folders.Save();
        PopulateCustomFolders();
    }

    /// <summary>
    /// Only a Yes answer removes the entry, saves and rebuilds the panel.
    /// </summary>
    private void DeleteFolder(FolderEntry folder)
    {
        var answer = MessageBox.Show(
            Localizer.Choose(StringTable.mrj() + folder.Name + StringTable.mrk(), StringTable.mrl() + folder.Name + StringTable.mrm()),
            Localizer.Choose(StringTable.mrn(), StringTable.mro()),
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (answer != MessageBoxResult.Yes) return;

        _folders.Folders.Remove(folder);
        _folders.Save();
        PopulateCustomFolders();
    }

    /// <summary>Small modal dialog with one labelled text box per field
    /// and an OK/Cancel pair. Returns whether OK was pressed and the
    /// trimmed values.</summary>
    private (bool Confirmed, string[] Values) PromptFields(string title, (string Label, string Value)[] fields)
    {
        // Only the OK handler sets this; Escape, Cancel and the close box leave it false, yet the
        // returned values still hold whatever was typed, so callers check Confirmed first.
        bool confirmed = false;
        var dialog = new Window
        {
            Title = title,
            Width = 320,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize,
            Owner = this,
        };
        // Falls back to black when the resource key is not found.
        dialog.Background = TryFindResource(StringTable.GetString109()) as Brush ?? Brushes.Black;

        var panel = new StackPanel { Margin = new Thickness(16) };
        var boxes = new TextBox[fields.Length];
        for (int i = 0; i < fields.Length; i++)
        {
            panel.Children.Add(new TextBlock
            {
                Text = fields[i].Label,
                Margin = new Thickness(0, i == 0 ? 0 : 10, 0, 4),
                Foreground = Brushes.White,
            });
            boxes[i] = new TextBox { Padding = new Thickness(6), Text = fields[i].Value };
            panel.Children.Add(boxes[i]);
        }

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        var okButton = new Button
        {
            Content = Localizer.Choose(StringTable.mrp(), StringTable.mrq()),
            Padding = new Thickness(14, 6, 14, 6),
            Margin = new Thickness(0, 0, 6, 0),
            IsDefault = true,
        };
        var cancelButton = new Button
        {
            Content = Localizer.Choose(StringTable.mrr(), StringTable.mrs()),
            Padding = new Thickness(14, 6, 14, 6),
            IsCancel = true,
        };
        // IsDefault and IsCancel map Enter and Escape to these two buttons.
        okButton.Click += (_, _) => { confirmed = true; dialog.Close(); };
        cancelButton.Click += (_, _) => dialog.Close();
        buttonRow.Children.Add(okButton);
        buttonRow.Children.Add(cancelButton);
        panel.Children.Add(buttonRow);

        dialog.Content = panel;
        dialog.ShowDialog();
        // Runs after ShowDialog returns, reading the boxes of the closed dialog and trimming each
        // value.
        return (confirmed, boxes.Select(b => b.Text.Trim()).ToArray());
    }

    /// <summary>
    /// Copies the saved settings into the connection boxes and selects the saved screen layout by
    /// matching ComboBoxItem tags; an unknown layout falls back to the first item.
    /// </summary>
    private void PopulateFromConfig()
    {
        remoteHostBox.Text = _cfg.RemoteHost;
        remotePortBox.Text = _cfg.RemotePort.ToString();
        remoteAeTitleBox.Text = _cfg.RemoteAeTitle;
        localAeTitleBox.Text = _cfg.LocalAeTitle;
        localListenPortBox.Text = _cfg.LocalListenPort.ToString();
        if (enforceCallingAeCheckBox != null)
            enforceCallingAeCheckBox.IsChecked = _cfg.EnforceCallingAeCheck;
        if (parallelMovesBox != null)
            parallelMovesBox.Text = _cfg.CtMrParallelMoves.ToString();

        _isSliderSyncing = true;
        screenLayoutCombo.SelectedItem = screenLayoutCombo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => (string)item.Tag == _cfg.ScreenLayout) ?? screenLayoutCombo.Items[0];
        _isSliderSyncing = false;
        UpdateLayoutHint();
    }

    /// <summary>
    /// Applies a layout pick: updates _cfg, writes only the layout into a freshly loaded copy of
    /// the stored settings, then refreshes the hint and notifies the owner.
    /// </summary>
    private void ScreenLayoutCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isSliderSyncing) return;
        // Items without a string Tag are ignored.
        if (screenLayoutCombo.SelectedItem is not ComboBoxItem { Tag: string layout }) return;

        _cfg.ScreenLayout = layout;
        try
        {
            // Saving a fresh copy keeps other unsaved edits in _cfg off the disk; a load or save
            // failure is swallowed and the change still applies for this session.
            var stored = ClientSettings.Load();
            stored.ScreenLayout = layout;
            stored.Save();
        }
        catch
        {
        }

        UpdateLayoutHint();
        ScreenLayoutChanged?.Invoke(layout);
    }

    /// <summary>
    /// The hint depends on three inputs: more than one monitor, whether the layout equals
    /// StringTable.lly(), and KeepOpenAfterDownload. A single monitor always gets the first hint;
    /// with several, that layout gets StringTable.GetString15() when keep-open is off and its own
    /// hint when on, while any other layout gets a hint when keep-open is off and
    /// StringTable.GetString15() when on.
    /// </summary>
    private void UpdateLayoutHint()
    {
        if (!MonitorHelper.HasMultiple)
        {
            layoutHintText.Text = Localizer.Choose(StringTable.mrt(), StringTable.mru());
            return;
        }
        if (_cfg.ScreenLayout == StringTable.lly() && !KeepOpenAfterDownload)
        {
            layoutHintText.Text = StringTable.GetString15();
            return;
        }
        if (_cfg.ScreenLayout == StringTable.lly())
        {
            layoutHintText.Text = Localizer.Choose(StringTable.mrv(), StringTable.mrw());
            return;
        }
        if (!KeepOpenAfterDownload)
        {
            layoutHintText.Text = Localizer.Choose(StringTable.mrx(), StringTable.mry());
            return;
        }
        layoutHintText.Text = StringTable.GetString15();
    }

    /// <summary>
    /// Copies the boxes into _cfg without saving. Unparseable port text keeps the previous port,
    /// and parallel moves are clamped to 1 through 6, so 0 becomes 1 and 9 becomes 6.
    /// </summary>
    private void ApplyFieldsToConfig()
    {
        _cfg.RemoteHost = remoteHostBox.Text.Trim();
        if (int.TryParse(remotePortBox.Text.Trim(), out int port))
            _cfg.RemotePort = port;
        _cfg.RemoteAeTitle = remoteAeTitleBox.Text.Trim();
        _cfg.LocalAeTitle = localAeTitleBox.Text.Trim();
        if (int.TryParse(localListenPortBox.Text.Trim(), out int listenPort))
            _cfg.LocalListenPort = listenPort;
        if (enforceCallingAeCheckBox != null)
            _cfg.EnforceCallingAeCheck = enforceCallingAeCheckBox.IsChecked.GetValueOrDefault();
        if (parallelMovesBox != null && int.TryParse(parallelMovesBox.Text.Trim(), out int moves))
            _cfg.CtMrParallelMoves = Math.Clamp(moves, 1, 6);
    }

    private string GetSelectedStudyType()
    {
        // Tag of the selected study-type item; anything without a string Tag yields
        // StringTable.GetString15().
        if (studyTypeList.SelectedItem is ListBoxItem { Tag: string tag })
            return tag;
        return StringTable.GetString15();
    }

    /// <summary>Value typed next to whichever field combo currently
    /// selects <paramref name="field"/>; the first match wins.</summary>
    private string GetCriterion(string field)
    {
        // Each row yields its trimmed text when its combo selects field, otherwise
        // StringTable.GetString15(); the first or second result is returned when non-empty, and
        // the third row's result otherwise.
        string FromRow(ComboBox combo, TextBox box) =>
            combo.SelectedItem as string != field ? StringTable.GetString15() : box.Text.Trim();

        string value = FromRow(firstFieldCombo, firstValueBox);
        if (!string.IsNullOrEmpty(value)) return value;
        value = FromRow(secondFieldCombo, secondValueBox);
        if (!string.IsNullOrEmpty(value)) return value;
        return FromRow(thirdFieldCombo, thirdValueBox);
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        // Saves every connection field, not only the ones that changed.
        ApplyFieldsToConfig();
        _cfg.Save();
        TxtDownloadStatus.Text = Localizer.Choose(StringTable.mrz(), StringTable.msa());
    }

    private void FilterButton_Click(object sender, RoutedEventArgs e)
    {
        // The popup closes on the same click that hits this button; don't
        // reopen it right away.
        if ((DateTime.UtcNow - _popupClosedAt).TotalMilliseconds < 300) return;
        // The hint is refreshed on each opening because KeepOpenAfterDownload may have changed
        // since the window opened.
        UpdateLayoutHint();
        filterPopup.IsOpen = true;
        remoteHostBox.Focus();
    }

    private void FilterPopup_Closed(object sender, EventArgs e)
    {
        // Stamped so FilterButton_Click can tell a dismissing click from a real one.
        _popupClosedAt = DateTime.UtcNow;
    }

    private async void TestConnection_Click(object sender, RoutedEventArgs e)
    {
        // Refuses while disconnected; otherwise it re-verifies with the current boxes and reports
        // in the status line and a message box, without changing the connected state.
        if (!RequireConnected()) return;
        ApplyFieldsToConfig();
        TxtDownloadStatus.Text = Localizer.Choose(StringTable.qov(), StringTable.qow());

        var client = new DicomRetriever(_cfg);
        var (ok, msg) = await client.VerifyConnectionAsync(CancellationToken.None);
        TxtDownloadStatus.Text = msg;
        MessageBox.Show(msg,
            ok ? StringTable.qoz() : Localizer.Choose(StringTable.qox(), StringTable.qoy()),
            MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    /// <summary>
    /// Resets the inputs and results and invalidates any running search: bumping _activeQueryId
    /// makes pending probe steps discard their rows, and cancelling the token stops calls that
    /// observe it. The history grid is emptied as well.
    /// </summary>
    private void ClearSearch_Click(object sender, RoutedEventArgs e)
    {
        patientNameBox.Text = StringTable.GetString15();
        patientIdBox.Text = StringTable.GetString15();
        firstValueBox.Text = StringTable.GetString15();
        secondValueBox.Text = StringTable.GetString15();
        thirdValueBox.Text = StringTable.GetString15();
        _folderPrefix = null;
        _folderModality = null;
        _activeQueryId++;
        _searchCts?.Cancel();
        _canLoadMore = false;
        _allFindResults.Clear();
        _visibleResults.Clear();
        relatedGrid.ItemsSource = null;
        TxtDownloadStatus.Text = StringTable.GetString15();
    }

    /// <summary>
    /// Changing the study type while loaded and connected drops the folder filters and reruns Find
    /// with this list as sender, which makes Find apply the selected date range.
    /// </summary>
    private void StudyTypeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded || !_connected) return;
        _folderPrefix = null;
        _folderModality = null;
        ButtonFind_Click(sender, new RoutedEventArgs());
    }

    private (string From, string To)? GetSelectedDateRange()
    {
        // Maps three tags to inclusive spans ending today: today only, today and the two days
        // before, and the last seven days. Any other tag, or no selection, means no range. Dates
        // are formatted with StringTable.mse().
        var tag = (dateRangeList?.SelectedItem as ListBoxItem)?.Tag as string;
        var today = DateTime.Today;
        if (tag == StringTable.msb())
            return (today.ToString(StringTable.mse()), today.ToString(StringTable.mse()));
        if (tag == StringTable.msc())
            return (today.AddDays(-2).ToString(StringTable.mse()), today.ToString(StringTable.mse()));
        if (tag == StringTable.msd())
            return (today.AddDays(-6).ToString(StringTable.mse()), today.ToString(StringTable.mse()));
        return null;
    }

    private void DateRangeList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Same gating as the study-type list; passing this list as sender turns on the date filter
        // in Find.
        if (!IsLoaded || !_connected) return;
        ButtonFind_Click(sender, new RoutedEventArgs());
    }

    /// <summary>
    /// Only the patient boxes and criterion values count; the folder prefix and study type do not.
    /// </summary>
    private bool HasAnySearchField() =>
        !string.IsNullOrWhiteSpace(patientNameBox.Text) ||
        !string.IsNullOrWhiteSpace(patientIdBox.Text) ||
        !string.IsNullOrWhiteSpace(firstValueBox.Text) ||
        !string.IsNullOrWhiteSpace(secondValueBox.Text) ||
        !string.IsNullOrWhiteSpace(thirdValueBox.Text);

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Marked handled so the Enter press does not also reach other handlers.
        e.Handled = true;
        ButtonFind_Click(sender, new RoutedEventArgs());
    }

    private async void ButtonFind_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireConnected()) return;
        ApplyFieldsToConfig();

        // No date range and no filter: drive the rolling date-range probe.
        if (!GetSelectedDateRange().HasValue && !HasAnySearchField())
        {
            await StartNewSearchAsync();
            return;
        }

        // The previous search is cancelled and _activeQueryId bumped, so a probe still running
        // stops writing into the lists.
        _searchCts?.Cancel();
        var cts = new CancellationTokenSource();
        _searchCts = cts;
        var token = cts.Token;
        _activeQueryId++;
        // A filtered search returns one complete set, so later scrolling only shows rows already
        // buffered.
        _canLoadMore = false;

        try
        {
            TxtDownloadStatus.Text = Localizer.Choose(StringTable.qpa(), StringTable.qpb());
            var client = new DicomRetriever(_cfg);
            var progress = new Progress<string>(text =>
            {
                // Progress callbacks run on the UI thread and may arrive after a newer search
                // started; the token check keeps them from overwriting its status.
                if (!token.IsCancellationRequested)
                    TxtDownloadStatus.Text = text;
            });

            string modality = GetModalityQuery();
            string studyDate = GetCriterion(StringTable.msw());
            string dateFrom = StringTable.GetString15();
            string dateTo = StringTable.GetString15();

            // When false, neither the list range nor a typed study date is sent, so a field search
            // spans all dates. When true, a selected range wins over a typed study date, which is
            // then sent as both bounds.
            bool useDateFilter = sender == dateRangeList || sender == studyTypeList || !HasAnySearchField();
            var range = useDateFilter ? GetSelectedDateRange() : null;
            if (range.HasValue)
            {
                dateFrom = range.Value.From;
                dateTo = range.Value.To;
            }
            else if (useDateFilter && !string.IsNullOrWhiteSpace(studyDate))
            {
                dateFrom = studyDate;
                dateTo = studyDate;
            }

            var results = await QueryStudiesAsync(client, modality, dateFrom, dateTo, progress, token);
            // Report creators are filled before filtering so the report-creator criterion has
            // values to match.
            await LoadReportCreatorsAsync(results);
            if (token.IsCancellationRequested) return;

            var filtered = FilterResults(results, modality);
            if (token.IsCancellationRequested) return;

            // ReplaceResults shows the first page of at most 20 rows.
            ReplaceResults(filtered);
            // Without a modality filter, rows lacking modality codes are completed in the
            // background on a snapshot of the buffer; the task is not awaited.
            if (string.IsNullOrEmpty(modality))
                _ = EnrichModalitiesAsync(_allFindResults.ToList(), patientNameBox.Text, GetPatientIdQuery(), dateFrom, dateTo, token);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors from a cancelled search are dropped silently.
            if (!token.IsCancellationRequested)
            {
                TxtDownloadStatus.Text = Localizer.Choose(StringTable.qpc(), StringTable.qpd()) + ex.Message;
                MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qpe(), StringTable.qpf()),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>Client-side filtering of a PACS result set against the
    /// modality, folder prefix, name/ID boxes and the three field rows.</summary>
    private List<StudyRecord> FilterResults(IEnumerable<StudyRecord> results, string modality)
    {
        // Text criteria are case-insensitive substring matches on trimmed input; name and ID also
        // lose leading and trailing asterisks. A series-count criterion of 1 therefore matches 1,
        // 12 or 21.
        string accession = GetCriterion(StringTable.msf());
        string description = GetCriterion(StringTable.msg());
        string institution = GetCriterion(StringTable.msh());
        string reportCreator = GetCriterion(StringTable.msi());
        string seriesCount = GetCriterion(StringTable.msj());

        IEnumerable<StudyRecord> filtered = results;
        if (!string.IsNullOrEmpty(modality))
        {
            // Modality needs an exact code in the row's list: with code MR, a row listing CT\MR
            // passes, while MRA does not.
            string code = modality.Trim().ToUpperInvariant();
            filtered = filtered.Where(r => (r.Modalities ?? StringTable.GetString15())
                .Split(new[] { '\\', ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
                .Any(m => string.Equals(m.Trim(), code, StringComparison.OrdinalIgnoreCase)));
        }
        filtered = ApplyFolderPrefix(filtered);

        string name = patientNameBox.Text.Trim().Trim('*');
        string id = patientIdBox.Text.Trim().Trim('*');
        if (!string.IsNullOrEmpty(name))
            filtered = filtered.Where(r => (r.PatientName ?? StringTable.GetString15()).Contains(name, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(id))
            filtered = filtered.Where(r => (r.PatientId ?? StringTable.GetString15()).Contains(id, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(accession))
            filtered = filtered.Where(r => (r.AccessionNumber ?? StringTable.GetString15()).Contains(accession, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(description))
            filtered = filtered.Where(r => (r.StudyDescription ?? StringTable.GetString15()).Contains(description, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(institution))
            filtered = filtered.Where(r => (r.InstitutionName ?? StringTable.GetString15()).Contains(institution, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(reportCreator))
            filtered = filtered.Where(r => (r.ReportCreator ?? StringTable.GetString15()).Contains(reportCreator, StringComparison.OrdinalIgnoreCase));
        if (!string.IsNullOrEmpty(seriesCount))
            filtered = filtered.Where(r => (r.NumberOfStudyRelatedSeries ?? StringTable.GetString15()).Contains(seriesCount, StringComparison.OrdinalIgnoreCase));

        return filtered.ToList();
    }

    /// <summary>
    /// Called from the window's Loaded handler. The wheel handler covers grids too short to scroll,
    /// where ScrollChanged never reports a downward change.
    /// </summary>
    private void HookResultScroll()
    {
        if (studyGrid == null) return;
        AttachScrollHandler();
        // The grid's ScrollViewer may not exist until its template is applied.
        studyGrid.Loaded += (_, _) => AttachScrollHandler();
        studyGrid.PreviewMouseWheel += StudyGrid_PreviewMouseWheel;
    }

    /// <summary>
    /// Depth-first walk of the visual tree returning the first ScrollViewer found, root included.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject root)
    {
        if (root is ScrollViewer viewer) return viewer;
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var found = FindScrollViewer(VisualTreeHelper.GetChild(root, i));
            if (found != null) return found;
        }
        return null;
    }

    private void AttachScrollHandler()
    {
        var viewer = FindScrollViewer(studyGrid);
        if (viewer == null) return;
        // Removing before adding keeps a single subscription even though this runs again on every
        // grid Loaded.
        viewer.ScrollChanged -= ResultScroll_ScrollChanged;
        viewer.ScrollChanged += ResultScroll_ScrollChanged;
    }

    private async void ResultScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only downward scrolling that ends within 40 pixels of the bottom asks for more rows.
        if (e.VerticalChange <= 0) return;
        if (sender is not ScrollViewer viewer) return;
        if (viewer.VerticalOffset < viewer.ScrollableHeight - 40) return;
        await LoadMoreAsync();
    }

    private void StudyGrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Wheel-down with nothing to scroll, or within one pixel of the bottom, requests more
        // rows; the load is not awaited and the event stays unhandled.
        if (e.Delta >= 0) return;
        var viewer = FindScrollViewer(studyGrid);
        if (viewer == null || viewer.ScrollableHeight <= 0 || viewer.VerticalOffset >= viewer.ScrollableHeight - 1)
            _ = LoadMoreAsync();
    }

    /// <summary>Runs one query; without any filter, queries each
    /// modality separately and merges the rows by Study UID.</summary>
    private async Task<IReadOnlyList<StudyRecord>> QueryStudiesAsync(DicomRetriever client, string modality,
        string dateFrom, string dateTo, IProgress<string> progress, CancellationToken token)
    {
        // One query when a modality or any field is set. Otherwise five per-modality queries are
        // merged: the key is the Study UID, or patient ID plus raw date when the UID is empty, and
        // a later code's row replaces an earlier one with the same key.
        if (!string.IsNullOrWhiteSpace(modality) || HasAnySearchField())
            return await client.FindStudiesAsync(patientNameBox.Text, GetPatientIdQuery(), modality, dateFrom, dateTo, progress, token, false);

        var merged = new Dictionary<string, StudyRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var code in new[] { StringTable.mqq(), StringTable.mqr(), StringTable.mqs(), StringTable.mqt(), StringTable.mqu() })
        {
            // Cancellation stops between codes and returns whatever was merged so far.
            if (token.IsCancellationRequested) break;
            progress.Report(Localizer.Choose(StringTable.qpp(), StringTable.qpq()) + code);
            var found = await client.FindStudiesAsync(patientNameBox.Text, GetPatientIdQuery(), code, dateFrom, dateTo, progress, token, false);
            foreach (var study in found)
            {
                string key = string.IsNullOrEmpty(study.StudyInstanceUid)
                    ? study.PatientId + study.StudyDateRaw
                    : study.StudyInstanceUid;
                merged[key] = study;
            }
        }
        return merged.Values.ToList();
    }

    private string GetPatientIdQuery()
    {
        string id = patientIdBox.Text;
        // A blank ID box with a folder prefix set queries the prefix followed by
        // StringTable.GetString251(); a typed ID always wins.
        if (string.IsNullOrWhiteSpace(id) && !string.IsNullOrWhiteSpace(_folderPrefix))
            return _folderPrefix + StringTable.GetString251();
        return id;
    }

    private string GetModalityQuery()
    {
        // Precedence: folder modality, then the study-type list, then a typed modality criterion
        // only when the list gives nothing.
        if (_folderModality != null) return _folderModality;
        string modality = GetSelectedStudyType();
        string typed = GetCriterion(StringTable.GetString239());
        if (string.IsNullOrEmpty(modality) && !string.IsNullOrEmpty(typed))
            modality = typed;
        return modality;
    }

    private IEnumerable<StudyRecord> ApplyFolderPrefix(IEnumerable<StudyRecord> results)
    {
        if (string.IsNullOrWhiteSpace(_folderPrefix)) return results;
        // Case-insensitive prefix test on each row's patient ID.
        return results.Where(r => (r.PatientId ?? StringTable.GetString15()).StartsWith(_folderPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Starts the rolling date probe: replaces the token, claims a new query id, clears both lists,
    /// restores the default sort and resets the window to 7 days ending today before loading the
    /// first page.
    /// </summary>
    private async Task StartNewSearchAsync()
    {
        if (!_connected) return;
        ApplyFieldsToConfig();
        var token = GetSearchToken(true);
        int queryId = ++_activeQueryId;

        _allFindResults.Clear();
        _visibleResults.Clear();
        ResetSort();
        _probeNextEndDate = DateTime.Today;
        _probeWindowDays = ProbeStartWindowDays;
        _probeEmptyStreak = 0;
        _canLoadMore = true;
        TxtDownloadStatus.Text = Localizer.Choose(StringTable.qqa(), StringTable.qqb());

        await LoadPageAsync(queryId, token);
    }

    private async Task LoadMoreAsync()
    {
        // Skipped while disconnected, while a load for the current query runs, and once every
        // buffered row is shown and the probe has finished.
        if (!_connected || _loadingQueryId == _activeQueryId) return;
        if (_visibleResults.Count >= _allFindResults.Count && !_canLoadMore) return;
        // For a filtered search _canLoadMore is false, so LoadPageAsync only shows the next
        // buffered rows without probing.
        await LoadPageAsync(_activeQueryId, _searchCts?.Token ?? CancellationToken.None);
    }

    /// <summary>Keeps probing older date windows until a page of rows is
    /// buffered (or nothing more can be loaded), then shows that page.</summary>
    private async Task LoadPageAsync(int queryId, CancellationToken token)
    {
        // Marks this query as loading so LoadMoreAsync cannot re-enter. The loop fetches one
        // window per pass until 20 unshown rows are buffered, the probe ends or a newer query
        // takes over; with 12 unshown rows another window is fetched, with 25 the page is shown at
        // once.
        _loadingQueryId = queryId;
        try
        {
            while (queryId == _activeQueryId && _canLoadMore
                   && _allFindResults.Count - _visibleResults.Count < PageVisibleResults)
            {
                string endDate = _probeNextEndDate.ToString(StringTable.GetString117());
                TxtDownloadStatus.Text = Localizer.Choose(
                    endDate + StringTable.qpy(),
                    StringTable.qpz() + endDate + StringTable.qpt());
                await LoadDateWindowAsync(queryId, token);
            }

            // A superseded query shows nothing, leaving the newer search's list alone.
            if (queryId != _activeQueryId) return;
            ShowNextPage();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Errors, including the failure thrown by LoadDateWindowAsync, reach the status line
            // only for the current query.
            if (queryId == _activeQueryId)
                TxtDownloadStatus.Text = Localizer.Choose(StringTable.qpc(), StringTable.qpd()) + ex.Message;
        }
        finally
        {
            // Cleared only when no later load has replaced the marker.
            if (_loadingQueryId == queryId)
                _loadingQueryId = -1;
        }
    }

    private async Task LoadDateWindowAsync(int queryId, CancellationToken token)
    {
        // Fetches one window ending at _probeNextEndDate and spanning _probeWindowDays inclusive
        // days; e.g. 7 days ending on the 31st covers the 25th to the 31st.
        DateTime end = _probeNextEndDate;
        DateTime start = end.AddDays(-(_probeWindowDays - 1));
        // A window that reaches the floor is clamped to it and becomes the last one.
        if (start <= FirstStudyDate)
        {
            start = FirstStudyDate;
            _canLoadMore = false;
        }

        string dateFrom = start.ToString(StringTable.mse());
        string dateTo = end.ToString(StringTable.mse());
        string modality = GetModalityQuery();
        var client = new DicomRetriever(_cfg);

        var results = await client.FindStudiesAsync(patientNameBox.Text, GetPatientIdQuery(), modality, dateFrom, dateTo, null, token, false);
        // A newer search or cancellation discards this window without moving the probe.
        if (queryId != _activeQueryId || token.IsCancellationRequested) return;

        // A failed find that returned nothing ends probing and throws, so LoadPageAsync reports
        // the error instead of showing an empty page.
        if (client.LastFindFailed && results.Count == 0)
        {
            _canLoadMore = false;
            throw new InvalidOperationException(Localizer.Choose(StringTable.qpn(), StringTable.qpo()));
        }

        await LoadReportCreatorsAsync(results);
        if (queryId != _activeQueryId) return;

        var filtered = FilterResults(results, modality);
        AppendResults(filtered);
        // The next window ends the day before this one started, so windows neither overlap nor
        // leave gaps.
        _probeNextEndDate = start.AddDays(-1);

        // Because of short-circuiting, the streak only grows on empty windows already at 365 days;
        // three of those in a row, about three years without studies, end the probe.
        if (results.Count == 0 && _probeWindowDays >= ProbeMaxDays && ++_probeEmptyStreak >= ProbeMaxEmptyStreak)
            _canLoadMore = false;
        if (results.Count > 0)
            _probeEmptyStreak = 0;

        // Uses the unfiltered count: under 20 rows doubles the window up to 365 days, over 200
        // halves it down to 1, and 20 to 200 keeps it; e.g. 7 days with 5 rows becomes 14, and 8
        // days with 250 rows becomes 4.
        if (results.Count < PageVisibleResults)
            _probeWindowDays = Math.Min(_probeWindowDays * 2, ProbeMaxDays);
        else if (results.Count > 200)
            _probeWindowDays = Math.Max(_probeWindowDays / 2, ProbeMinDays);

        // Enrichment covers only this window's filtered rows, over the same date span, and is not
        // awaited.
        if (string.IsNullOrEmpty(modality) && filtered.Count > 0)
            _ = EnrichModalitiesAsync(filtered, patientNameBox.Text, GetPatientIdQuery(), dateFrom, dateTo, token);
    }

    private CancellationToken GetSearchToken(bool reset)
    {
        // reset cancels and replaces the source; otherwise the existing token is reused, and a
        // source is created on first use.
        if (reset || _searchCts == null)
        {
            _searchCts?.Cancel();
            _searchCts = new CancellationTokenSource();
        }
        return _searchCts.Token;
    }

    /// <summary>Fills in missing modalities: first by re-querying per
    /// modality, then by asking PACS directly for up to 60 studies.
    /// Failures are ignored; this is a background refinement.</summary>
    private async Task EnrichModalitiesAsync(IReadOnlyList<StudyRecord> studies, string name, string id,
        string dateFrom, string dateTo, CancellationToken token)
    {
        try
        {
            // Groups rows that lack modalities by Study UID; rows without a UID cannot be matched
            // later and are skipped.
            var missing = new Dictionary<string, List<StudyRecord>>(StringComparer.OrdinalIgnoreCase);
            foreach (var study in studies)
            {
                if (!string.IsNullOrWhiteSpace(study.Modalities) || string.IsNullOrEmpty(study.StudyInstanceUid))
                    continue;
                if (!missing.TryGetValue(study.StudyInstanceUid, out var group))
                    missing[study.StudyInstanceUid] = group = new List<StudyRecord>();
                group.Add(study);
            }
            if (missing.Count == 0) return;

            var client = new DicomRetriever(_cfg);
            // Re-queries the same patient and dates per code; each hit that carries modalities and
            // matches a waiting UID has its codes merged into every row of that group, so a study
            // seen under several codes collects them all.
            foreach (var code in new[] { StringTable.mqq(), StringTable.mqr(), StringTable.mqs(), StringTable.mqt(), StringTable.mqu() })
            {
                if (token.IsCancellationRequested) return;
                var found = await client.FindStudiesAsync(name, id, code, dateFrom, dateTo, null, token, false);
                if (token.IsCancellationRequested) return;

                foreach (var hit in found)
                {
                    if (string.IsNullOrWhiteSpace(hit.Modalities)) continue;
                    if (!missing.TryGetValue(hit.StudyInstanceUid ?? StringTable.GetString15(), out var targets)) continue;
                    foreach (var row in targets)
                        row.Modalities = MergeModalities(row.Modalities, hit.Modalities);
                }
            }

            // Groups still without modalities get one direct lookup each, capped at 60; the first
            // row speaks for its group because every row of a group is updated together.
            foreach (var pending in missing.Values.Where(g => string.IsNullOrWhiteSpace(g[0].Modalities)).Take(60))
            {
                if (token.IsCancellationRequested) return;
                string modalities = await client.GetModalitiesAsync(pending[0].StudyInstanceUid, token);
                if (token.IsCancellationRequested) return;
                // An empty answer leaves the rows unchanged.
                if (modalities.Length != 0)
                {
                    foreach (var row in pending)
                        row.Modalities = modalities;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>Subtracts the series/instance counts PACS reports for each
    /// study from the grid's totals, once per study. Failures are
    /// ignored.</summary>
    private async Task UpdateSliceCountsAsync(IReadOnlyList<StudyRecord> studies, CancellationToken token)
    {
        try
        {
            // Each study is flagged before its subtraction and even when zero series come back, so
            // it is adjusted at most once across pages and history refreshes; a null answer leaves
            // it unflagged for a later try.
            var client = new DicomRetriever(_cfg);
            foreach (var study in studies)
            {
                if (token.IsCancellationRequested) return;
                if (study.VetSliceCountsExcluded || string.IsNullOrEmpty(study.StudyInstanceUid)) continue;

                var counts = await client.GetSeriesAndInstanceCountAsync(study.StudyInstanceUid, token);
                if (!counts.HasValue) continue;

                var (series, instances) = counts.Value;
                study.VetSliceCountsExcluded = true;
                if (series == 0) continue;

                // Subtracts only when the stored total parses and is at least the reported count:
                // 10 series minus 3 gives 7, while a stored 2 against 3 stays 2.
                if (int.TryParse(study.NumberOfStudyRelatedSeries.Trim(), out int totalSeries) && totalSeries >= series)
                    study.NumberOfStudyRelatedSeries = (totalSeries - series).ToString(CultureInfo.InvariantCulture);

                if (instances.HasValue
                    && int.TryParse(study.NumberOfStudyRelatedInstances.Trim(), out int totalInstances)
                    && totalInstances >= instances.Value)
                    study.NumberOfStudyRelatedInstances = (totalInstances - instances.Value).ToString(CultureInfo.InvariantCulture);
            }
        }
        catch
        {
        }
    }

    /// <summary>Distinct modality codes, upper-cased, preserving first sight.</summary>
    private static string MergeModalities(string existing, string added)
    {
        // e.g. existing CT and added ct\MR split on backslash, comma, space and slash into CT, ct,
        // MR, upper-case to CT, CT, MR, and become CT and MR joined with StringTable.msk().
        var codes = (existing + StringTable.msk() + added)
            .Split(new[] { '\\', ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(code => code.Trim().ToUpperInvariant())
            .Distinct();
        return string.Join(StringTable.msk(), codes);
    }

    /// <summary>Adds rows not seen yet (by Study UID) and sorts only the
    /// part of the buffer that isn't on screen yet.</summary>
    private void AppendResults(IEnumerable<StudyRecord> studies)
    {
        // A row is kept only when its UID, with null read as StringTable.GetString15(), is
        // non-empty and not yet in the set, so repeats inside the batch are dropped too.
        var seen = new HashSet<string>(_allFindResults.Select(r => r.StudyInstanceUid ?? StringTable.GetString15()));
        foreach (var study in studies)
        {
            string uid = study.StudyInstanceUid ?? StringTable.GetString15();
            if (!string.IsNullOrEmpty(uid) && seen.Add(uid))
                _allFindResults.Add(study);
        }

        // Sorting starts after the shown prefix so rows already on screen keep their places; with
        // 20 shown of 50 buffered, only the last 30 are sorted newest first.
        int shown = Math.Min(_visibleResults.Count, _allFindResults.Count);
        _allFindResults.Sort(shown, _allFindResults.Count - shown, SortKeyComparer.Instance);
    }

    /// <summary>
    /// Used by filtered searches: the buffer is replaced wholesale and its first page shown.
    /// </summary>
    private void ReplaceResults(List<StudyRecord> results)
    {
        _allFindResults.Clear();
        _visibleResults.Clear();
        ResetSort();
        AppendResults(results);
        ShowNextPage();
    }

    private void ResetSort()
    {
        // Newest first on the view's StringTable.msl() property; DeferRefresh makes the clear and
        // the add re-sort only once.
        var view = CollectionViewSource.GetDefaultView(_visibleResults);
        using (view.DeferRefresh())
        {
            view.SortDescriptions.Clear();
            view.SortDescriptions.Add(new SortDescription(StringTable.msl(), ListSortDirection.Descending));
        }
        // Reset all columns to "no glyph" first, then mark the sort column
        // as descending so the header matches the view's sort.
        foreach (var col in studyGrid.Columns)
            col.SortDirection = null;
        sortColumn.SortDirection = ListSortDirection.Descending;
    }

    private static Task LoadReportCreatorsAsync(IEnumerable<StudyRecord> studies)
    {
        // Runs the lookups on the thread pool and awaits nothing else; records that already have a
        // creator are skipped, a record whose lookup throws is left as it was, and a missing entry
        // is stored as StringTable.GetString15().
        var pending = studies.Where(s => string.IsNullOrEmpty(s.ReportCreator)).ToList();
        if (pending.Count == 0)
            return Task.CompletedTask;

        return Task.Run(() =>
        {
            foreach (var study in pending)
            {
                try
                {
                    string key = ReportStore.BuildCacheKey(study.StudyInstanceUid, study.PatientId, study.StudyDateRaw, study.StudyDescription);
                    study.ReportCreator = ReportStore.GetReportCreator(key) ?? StringTable.GetString15();
                }
                catch
                {
                }
            }
        });
    }

    private void ShowNextPage()
    {
        // Moves up to 20 rows from buffer to view, each taken at the view's current count so order
        // is kept; with 20 shown of 45 buffered, rows 21 to 40 are added.
        int count = Math.Min(PageVisibleResults, _allFindResults.Count - _visibleResults.Count);
        for (int i = 0; i < count; i++)
            _visibleResults.Add(_allFindResults[_visibleResults.Count]);

        // Only the newly shown rows get the background slice-count update, on the current search
        // token.
        if (count > 0 && _connected)
            _ = UpdateSliceCountsAsync(_visibleResults.Skip(_visibleResults.Count - count).ToList(), GetSearchToken(false));

        // More may follow while the probe can continue or the buffer still holds hidden rows.
        bool more = _canLoadMore || _visibleResults.Count < _allFindResults.Count;
        string shown = Localizer.Choose(
            $"{StringTable.msm()}{_visibleResults.Count}{StringTable.msn()}",
            $"{StringTable.mso()}{_visibleResults.Count}");
        string tail = !more
            ? Localizer.Choose(StringTable.msp(), StringTable.msq())
            : Localizer.Choose(
                $"{StringTable.msr()}{PageVisibleResults}{StringTable.mss()}",
                $"{StringTable.mst()}{PageVisibleResults}{StringTable.msu()}");
        TxtDownloadStatus.Text = shown + tail;
    }

    /// <summary>Shows the selected patient's other studies (last 15
    /// years, all modalities) in the lower grid.</summary>
    private async void StudyGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Any selection marks the main grid active, even when no history is loaded afterwards.
        if (studyGrid.SelectedItem is not StudyRecord study) return;
        _activeGrid = studyGrid;
        if (string.IsNullOrWhiteSpace(study.PatientId) && string.IsNullOrWhiteSpace(study.PatientName)) return;
        if (!_connected) return;

        // Cancelling the previous lookup keeps a slower earlier answer from replacing this
        // patient's history.
        _historyCts?.Cancel();
        var cts = new CancellationTokenSource();
        _historyCts = cts;
        var token = cts.Token;

        // Shows the name when present, otherwise the ID.
        string patient = string.IsNullOrWhiteSpace(study.PatientName) ? study.PatientId : study.PatientName;
        selectionInfoText.Text = Localizer.Choose(patient + StringTable.qpr(), StringTable.qps() + patient + StringTable.qpt());
        relatedGrid.ItemsSource = null;

        try
        {
            var client = new DicomRetriever(_cfg);
            // History covers 15 years back to today across the same five codes, merged by UID as
            // QueryStudiesAsync does, then sorted newest first by SortKey.
            string dateFrom = DateTime.Today.AddYears(-15).ToString(StringTable.mse());
            string dateTo = DateTime.Today.ToString(StringTable.mse());
            var merged = new Dictionary<string, StudyRecord>(StringComparer.OrdinalIgnoreCase);

            foreach (var code in new[] { StringTable.mqq(), StringTable.mqr(), StringTable.mqs(), StringTable.mqt(), StringTable.mqu() })
            {
                if (token.IsCancellationRequested) return;
                // The name argument is null whenever an ID exists, so that match is on the ID
                // alone.
                var found = await client.FindStudiesAsync(
                    string.IsNullOrWhiteSpace(study.PatientId) ? study.PatientName : null,
                    study.PatientId, code, dateFrom, dateTo, null, token, false);
                foreach (var hit in found)
                {
                    string key = string.IsNullOrEmpty(hit.StudyInstanceUid)
                        ? hit.PatientId + hit.StudyDateRaw
                        : hit.StudyInstanceUid;
                    merged[key] = hit;
                }
            }
            if (token.IsCancellationRequested) return;

            var history = merged.Values.OrderByDescending(r => r.SortKey, StringComparer.Ordinal).ToList();
            await LoadReportCreatorsAsync(history);
            if (token.IsCancellationRequested) return;

            relatedGrid.ItemsSource = history;
            // Slice counts for history rows use the history token, so a new selection stops them.
            _ = UpdateSliceCountsAsync(history, token);
            selectionInfoText.Text = Localizer.Choose(
                $"{patient}{StringTable.qpu()}{history.Count}{StringTable.msn()}",
                $"{StringTable.qpv()}{patient}{StringTable.GetString181()}{history.Count}");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            if (!token.IsCancellationRequested)
                selectionInfoText.Text = Localizer.Choose(StringTable.qpw(), StringTable.qpx()) + ex.Message;
        }
    }

    private void RelatedGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only selecting a row switches the active grid; clearing the selection keeps the previous
        // one.
        if (relatedGrid.SelectedItem is StudyRecord)
            _activeGrid = relatedGrid;
    }

    private StudyRecord? GetSelectedStudy()
    {
        // Prefers the grid last picked from, then the history grid, then the main grid; rows
        // without a UID are passed over.
        if (_activeGrid?.SelectedItem is StudyRecord active && !string.IsNullOrEmpty(active.StudyInstanceUid))
            return active;
        if (relatedGrid.SelectedItem is StudyRecord related && !string.IsNullOrEmpty(related.StudyInstanceUid))
            return related;
        if (studyGrid.SelectedItem is StudyRecord main && !string.IsNullOrEmpty(main.StudyInstanceUid))
            return main;
        return null;
    }

    private void StudyGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (studyGrid.SelectedItem is not StudyRecord) return;
        // Double-click makes the main grid active so GetSelectedStudy returns this row.
        _activeGrid = studyGrid;
        DownloadSelected_Click(sender, new RoutedEventArgs());
    }

    private void RelatedGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (relatedGrid.SelectedItem is not StudyRecord) return;
        _activeGrid = relatedGrid;
        DownloadSelected_Click(sender, new RoutedEventArgs());
    }

    private async Task<(bool Success, string Folder, string Message)> DownloadStudyAsync(StudyRecord study)
    {
        // Status follows retrieval progress; the patient ID and modalities go along with the UID,
        // and the call cannot be cancelled.
        var client = new DicomRetriever(_cfg);
        var progress = new Progress<string>(text => TxtDownloadStatus.Text = text);
        return await client.RetrieveStudyAsync(study.StudyInstanceUid, progress, CancellationToken.None, study.PatientId, study.Modalities);
    }

    private async void DownloadSelected_Click(object sender, RoutedEventArgs e)
    {
        // The license check comes first, then the selection, then the connection. On success the
        // window either raises StudyDownloaded and stays open, or sets DialogResult and closes.
        if (!LicenseGate.IsLicensedOrPrompt(this)) return;

        var study = GetSelectedStudy();
        if (study == null)
        {
            MessageBox.Show(Localizer.Choose(StringTable.qop(), StringTable.qoq()),
                StringTable.mqf(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        if (!RequireConnected()) return;
        ApplyFieldsToConfig();

        try
        {
            var (ok, folder, message) = await DownloadStudyAsync(study);
            TxtDownloadStatus.Text = message;
            if (!ok)
            {
                MessageBox.Show(message, Localizer.Choose(StringTable.qhc(), StringTable.qhd()),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Recorded in both modes, so the owner can read the last folder after the window
            // closes.
            DownloadedFolder = folder;
            if (KeepOpenAfterDownload)
            {
                TxtDownloadStatus.Text = Localizer.Choose(
                    StringTable.qor() + Path.GetFileName(folder),
                    StringTable.qos() + Path.GetFileName(folder));
                StudyDownloaded?.Invoke(folder);
                return;
            }

            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            TxtDownloadStatus.Text = ex.Message;
            MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qot(), StringTable.qou()),
                MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>Downloads the grid's selected studies. With
    /// KeepOpenAfterDownload off, only the first one is fetched and the
    /// window closes; otherwise each study is fetched in turn, waiting
    /// while another retrieval is running, until the window closes.</summary>
    private async Task DownloadFromGridAsync(DataGrid grid)
    {
        // Only StudyRecord rows with a UID count, in the grid's SelectedItems order.
        var selected = grid.SelectedItems.Cast<object>().OfType<StudyRecord>()
            .Where(s => !string.IsNullOrEmpty(s.StudyInstanceUid))
            .ToList();
        if (selected.Count == 0)
        {
            MessageBox.Show(Localizer.Choose(StringTable.qop(), StringTable.qoq()),
                StringTable.mqf(), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        _activeGrid = grid;
        if (!RequireConnected()) return;
        ApplyFieldsToConfig();

        // Closing mode downloads only the first selected study.
        if (!KeepOpenAfterDownload)
        {
            try
            {
                var (ok, folder, message) = await DownloadStudyAsync(selected[0]);
                TxtDownloadStatus.Text = message;
                if (!ok)
                {
                    MessageBox.Show(message, Localizer.Choose(StringTable.qhc(), StringTable.qhd()),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                DownloadedFolder = folder;
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                TxtDownloadStatus.Text = ex.Message;
                MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qot(), StringTable.qou()),
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return;
        }

        // The Closed subscription lets the loop notice the window closing mid-run; finally removes
        // it so the handler does not outlive the loop.
        bool closed = false;
        EventHandler onClosed = (_, _) => closed = true;
        Closed += onClosed;
        try
        {
            foreach (var study in selected)
            {
                if (closed) break;
                try
                {
                    (bool Success, string Folder, string Message) result = default;
                    // A result whose message equals DicomRetriever.FallbackLabel counts as a
                    // retry: the study waits for the running retrieval and is requested again.
                    do
                    {
                        // Polls every 500 ms while the static DicomRetriever.IsRetrieving reports
                        // another retrieval in progress.
                        while (DicomRetriever.IsRetrieving && !closed)
                        {
                            TxtDownloadStatus.Text = Localizer.Choose(StringTable.qqc(), StringTable.qqd());
                            await Task.Delay(500);
                        }
                        if (closed) break;
                        result = await DownloadStudyAsync(study);
                    }
                    while (!result.Success && result.Message == DicomRetriever.FallbackLabel);

                    if (closed) break;

                    TxtDownloadStatus.Text = result.Message;
                    if (!result.Success)
                    {
                        MessageBox.Show(result.Message, Localizer.Choose(StringTable.qhc(), StringTable.qhd()),
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                        // A failed study is reported and the loop moves on to the next one.
                        continue;
                    }

                    DownloadedFolder = result.Folder;
                    StudyDownloaded?.Invoke(result.Folder);
                }
                catch (Exception ex)
                {
                    // One study's exception does not stop the remaining downloads.
                    TxtDownloadStatus.Text = ex.Message;
                    MessageBox.Show(ex.Message, Localizer.Choose(StringTable.qot(), StringTable.qou()),
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
        finally
        {
            Closed -= onClosed;
        }
    }

    private async void DownloadStudyGridSelection_Click(object sender, RoutedEventArgs e)
    {
        // Downloads the main grid's whole selection, unlike the double-click path, which fetches a
        // single study.
        await DownloadFromGridAsync(studyGrid);
    }

    private async void DownloadRelatedSelection_Click(object sender, RoutedEventArgs e)
    {
        await DownloadFromGridAsync(relatedGrid);
    }

    /// <summary>Newest first by SortKey, ordinal.</summary>
    private sealed class SortKeyComparer : IComparer<StudyRecord>
    {
        /// <summary>
        /// Holds no state, so one shared instance serves every sort.
        /// </summary>
        public static readonly SortKeyComparer Instance = new SortKeyComparer();

        /// <summary>
        /// Arguments are swapped to sort descending: with keys B and A, B compares lower and comes
        /// first. A null key compares below any string, so swapped it sorts last.
        /// </summary>
        public int Compare(StudyRecord? x, StudyRecord? y) =>
            string.Compare(y?.SortKey, x?.SortKey, StringComparison.Ordinal);
    }
}

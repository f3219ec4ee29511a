using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        /// <summary>
        /// Being static, this cache is shared by every MainWindow instance and lives as long as the
        /// process. Dictionary is not thread-safe, so all access has to stay on one thread or be
        /// locked.
        /// </summary>
        private static readonly Dictionary<DicomSeries, CachedSeries> seriesCache = new Dictionary<DicomSeries, CachedSeries>();
        /// <summary>
        /// The two intervals are 15 seconds and 8 seconds.
        /// </summary>
        private static readonly TimeSpan activityTimeout = TimeSpan.FromSeconds(15.0);
        /// <summary>
        /// A ConditionalWeakTable does not keep its keys alive. An element's state disappears once
        /// the element is collected, so there is nothing to remove by hand, and a lookup on a
        /// collected element is impossible rather than stale.
        /// </summary>
        private static readonly ConditionalWeakTable<UIElement, AttachedState> elementMappings = new ConditionalWeakTable<UIElement, AttachedState>();
        private static readonly TimeSpan retryDelay = TimeSpan.FromSeconds(8.0);
        /// <summary>
        /// Each row holds a command, a message and a code. The code is picked by Localizer.Choose
        /// from two strings when the type is initialised, so it does not follow a later change of
        /// whatever Choose consults.
        /// </summary>
        private static readonly (string Command, string Message, string Code)[] contextMenuItems = new (string Command, string Message, string Code)[]
        {
            (StringTable.GetString772(), StringTable.GetString430(), Localizer.Choose(StringTable.GetString773(), StringTable.GetString774())),
            (StringTable.GetString775(), StringTable.GetString429(), Localizer.Choose(StringTable.GetString776(), StringTable.GetString777())),
            (StringTable.GetString778(), StringTable.GetString779(), Localizer.Choose(StringTable.GetString780(), StringTable.GetString781())),
            (StringTable.GetString782(), StringTable.GetString783(), Localizer.Choose(StringTable.GetString784(), StringTable.GetString785())),
            (StringTable.GetString786(), StringTable.GetString271(), Localizer.Choose(StringTable.GetString787(), StringTable.GetString788())),
            (StringTable.GetString569(), StringTable.GetString270(), Localizer.Choose(StringTable.GetString789(), StringTable.GetString790())),
            (StringTable.GetString570(), StringTable.GetString269(), Localizer.Choose(StringTable.GetString791(), StringTable.GetString792())),
            (StringTable.GetString793(), StringTable.GetString794(), Localizer.Choose(StringTable.GetString795(), StringTable.GetString796()))
        };

        /// <summary>
        /// Each connection id matches one named element or event hookup in the window's XAML, so
        /// renumbering or deleting an element there changes which case runs. Ids handled in the
        /// style switch below (107, 111, 113 to 118) have no case in this switch.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
                // The window itself is wired here. WPF raises the tunnelling PreviewKeyDown before
                // the bubbling KeyDown, so HandleKeyDownAsync sees a key before OnPreviewKeyDown
                // does, whatever their names suggest.
                case 1:
                    ((MainWindow)target).DragOver += OnFileDragOver;
                    ((MainWindow)target).Drop += OnFileDropAsync;
                    ((MainWindow)target).KeyDown += OnPreviewKeyDown;
                    ((MainWindow)target).PreviewKeyDown += HandleKeyDownAsync;
                    return;
                case 2:
                    this.ThumbnailScroller = (ScrollViewer)target;
                    return;
                case 3:
                    this.LeftPanel = (StackPanel)target;
                    // OnViewportRightClick is also attached to the unnamed panel with id 23.
                    this.LeftPanel.MouseRightButtonUp += OnViewportRightClick;
                    return;
                case 4:
                    this.ToolPanel = (StackPanel)target;
                    return;
                case 5:
                    this.StatusPanel = (StackPanel)target;
                    // OnAboutClick also serves the two unnamed borders with ids 91 and 92.
                    this.StatusPanel.MouseLeftButtonUp += OnAboutClick;
                    return;
                case 6:
                    this.FooterPanel = (StackPanel)target;
                    return;
                case 7:
                    this.openMenuButton = (Button)target;
                    // OpenButtonContextMenu is shared with optionsButton (75).
                    this.openMenuButton.Click += OpenButtonContextMenu;
                    return;
                case 8:
                    ((MenuItem)target).Click += OnCommandInvokedAsync;
                    return;
                case 9:
                    ((MenuItem)target).Click += OnViewerLoadedAsync;
                    return;
                case 10:
                    this.reloadButton = (Button)target;
                    this.reloadButton.Click += OnLoadClick;
                    // ShowContextMenu2 is shared by the reload, report, clear and toggle buttons.
                    // It can only tell them apart by the sender.
                    this.reloadButton.MouseRightButtonUp += ShowContextMenu2;
                    return;
                case 11:
                    this.ReportButton = (Button)target;
                    this.ReportButton.Click += OnRefreshClick;
                    this.ReportButton.MouseRightButtonUp += ShowContextMenu2;
                    return;
                case 12:
                    this.ReportIndicator = (Ellipse)target;
                    return;
                case 13:
                    this.analyzeButton = (Button)target;
                    this.analyzeButton.Click += OnAnalyzeClick;
                    return;
                case 14:
                    this.HighlightPath = (Path)target;
                    return;
                case 15:
                    this.selectButton = (Button)target;
                    this.selectButton.Click += OnToolButtonClick;
                    return;
                case 16:
                    this.panButton = (Button)target;
                    this.panButton.Click += OnToolButtonClick;
                    return;
                case 17:
                    this.zoomButton = (Button)target;
                    this.zoomButton.Click += OnToolButtonClick;
                    return;
                case 18:
                    this.windowLevelButton = (Button)target;
                    this.windowLevelButton.Click += OnToolButtonClick;
                    return;
                case 19:
                    this.stackButton = (Button)target;
                    this.stackButton.Click += OnToolButtonClick;
                    return;
                case 20:
                    this.lengthButton = (Button)target;
                    this.lengthButton.Click += OnToolButtonClick;
                    return;
                case 21:
                    this.overlayToggleButton = (Button)target;
                    this.overlayToggleButton.Click += OnOverlayToggleClick;
                    return;
                case 22:
                    this.toolPopup = (Popup)target;
                    return;
                case 23:
                    ((StackPanel)target).MouseRightButtonUp += OnViewportRightClick;
                    return;
                case 24:
                    this.vhsButton = (Button)target;
                    this.vhsButton.Click += OnToolMenuItemClick;
                    return;
                case 25:
                    this.vlasButton = (Button)target;
                    this.vlasButton.Click += OnToolMenuItemClick;
                    return;
                case 26:
                    this.tpaButton = (Button)target;
                    this.tpaButton.Click += OnToolMenuItemClick;
                    return;
                case 27:
                    this.naButton = (Button)target;
                    this.naButton.Click += OnToolMenuItemClick;
                    return;
                case 28:
                    this.ttirButton = (Button)target;
                    this.ttirButton.Click += OnToolMenuItemClick;
                    return;
                case 29:
                    this.lesionButton = (Button)target;
                    this.lesionButton.Click += OnInfoToggleClick;
                    return;
                case 30:
                    this.etTubeButton = (Button)target;
                    this.etTubeButton.Click += OnToolMenuItemClick;
                    return;
                case 31:
                    this.overlayBorder = (Border)target;
                    return;
                case 32:
                    this.kidneyL2LButton = (Button)target;
                    this.kidneyL2LButton.Click += OnToolMenuItemClick;
                    return;
                case 33:
                    this.kidneyL2RButton = (Button)target;
                    this.kidneyL2RButton.Click += OnToolMenuItemClick;
                    return;
                case 34:
                    this.angleButton = (Button)target;
                    this.angleButton.Click += OnToolButtonClick;
                    return;
                case 35:
                    this.ellipseButton = (Button)target;
                    this.ellipseButton.Click += OnToolButtonClick;
                    return;
                case 36:
                    this.freehandButton = (Button)target;
                    this.freehandButton.Click += OnToolButtonClick;
                    return;
                case 37:
                    this.SelectToolButton = (Button)target;
                    this.SelectToolButton.Click += OnSelectToolClick;
                    return;
                case 38:
                    this.arrowButton = (Button)target;
                    this.arrowButton.Click += OnToolButtonClick;
                    return;
                case 39:
                    this.textButton = (Button)target;
                    this.textButton.Click += OnToolButtonClick;
                    return;
                case 40:
                    this.pencilButton = (Button)target;
                    this.pencilButton.Click += OnToolButtonClick;
                    return;
                case 41:
                    this.spineLabelButton = (Button)target;
                    this.spineLabelButton.Click += OnToolButtonClick;
                    return;
                case 42:
                    this.drawToolsPanel = (StackPanel)target;
                    return;
                case 43:
                    this.colorButton = (Button)target;
                    this.colorButton.Click += OnColorPaletteToggle;
                    return;
                case 44:
                    this.colorSwatch = (Ellipse)target;
                    return;
                case 45:
                    this.colorPopup = (Popup)target;
                    return;
                case 46:
                    this.colorPalettePanel = (WrapPanel)target;
                    return;
                case 47:
                    this.zoomComboBox = (ComboBox)target;
                    this.zoomComboBox.SelectionChanged += OnZoomSelectionChanged;
                    return;
                case 48:
                    this.cinePanel = (StackPanel)target;
                    return;
                case 49:
                    this.playPauseButton = (Button)target;
                    this.playPauseButton.Click += OnPlayPauseClick;
                    return;
                case 50:
                    this.playPauseIcon = (Path)target;
                    return;
                case 51:
                    this.playPauseLabel = (TextBlock)target;
                    return;
                case 52:
                    this.frameRateLabel = (TextBlock)target;
                    return;
                case 53:
                    this.frameRateSlider = (Slider)target;
                    this.frameRateSlider.ValueChanged += OnFrameRateChanged;
                    return;
                case 54:
                    this.rotateLeftButton = (Button)target;
                    this.rotateLeftButton.Click += OnRotateLeft;
                    return;
                case 55:
                    this.rotateRightButton = (Button)target;
                    this.rotateRightButton.Click += OnRotateRight;
                    return;
                case 56:
                    this.flipHorizontalButton = (Button)target;
                    this.flipHorizontalButton.Click += OnFlipHorizontalClick;
                    return;
                case 57:
                    this.flipVerticalButton = (Button)target;
                    this.flipVerticalButton.Click += OnFlipVerticalClick;
                    return;
                case 58:
                    this.loadSeriesButton = (Button)target;
                    this.loadSeriesButton.Click += OnLoadSeriesClick;
                    return;
                case 59:
                    this.openFolderButton = (Button)target;
                    this.openFolderButton.Click += OnOpenFolderClick;
                    return;
                case 60:
                    this.clearButton = (Button)target;
                    this.clearButton.Click += OnClearClick;
                    this.clearButton.MouseRightButtonUp += ShowContextMenu2;
                    return;
                case 61:
                    this.clearIcon = (Path)target;
                    return;
                case 62:
                    this.toggleButton = (Button)target;
                    this.toggleButton.Click += OnToggleClick;
                    this.toggleButton.MouseRightButtonUp += ShowContextMenu2;
                    return;
                case 63:
                    this.visibilityIcon = (Path)target;
                    return;
                case 64:
                    this.visibilityLabel = (TextBlock)target;
                    return;
                case 65:
                    this.visibilitySharpLabel = (SharpLabel)target;
                    return;
                case 66:
                    this.gridButton = (Button)target;
                    this.gridButton.Click += OpenGridPopup;
                    // The preview button-down fires before Click, so ResetAndOpenGrid always runs
                    // before OpenGridPopup for the same press.
                    this.gridButton.PreviewMouseLeftButtonDown += ResetAndOpenGrid;
                    return;
                case 67:
                    this.sliceLabel = (TextBlock)target;
                    return;
                case 68:
                    this.nextSeriesButton = (Button)target;
                    this.nextSeriesButton.Click += OnNextSeriesClick;
                    return;
                case 69:
                    this.LayoutButton = (Button)target;
                    this.LayoutButton.Click += OnExportClick;
                    return;
                case 70:
                    this.saveButton = (Button)target;
                    this.saveButton.Click += OnSaveClick;
                    return;
                case 71:
                    this.primaryCheckBox = (CheckBox)target;
                    return;
                case 72:
                    this.LinesCheckBox = (CheckBox)target;
                    // Both Checked and Unchecked go to one handler, so it has to read IsChecked
                    // rather than assume a direction. The third check box (73) works the same way.
                    this.LinesCheckBox.Checked += OnShowLinesClick;
                    this.LinesCheckBox.Unchecked += OnShowLinesClick;
                    return;
                case 73:
                    this.tertiaryCheckBox = (CheckBox)target;
                    this.tertiaryCheckBox.Checked += OnSliceStateSaved;
                    this.tertiaryCheckBox.Unchecked += OnSliceStateSaved;
                    return;
                case 74:
                    this.statusText = (TextBlock)target;
                    return;
                case 75:
                    this.optionsButton = (Button)target;
                    this.optionsButton.Click += OpenButtonContextMenu;
                    return;
                case 76:
                    ((MenuItem)target).Click += OnRefreshAsync;
                    return;
                case 77:
                    ((MenuItem)target).Click += OnToolbarActionAsync;
                    return;
                case 78:
                    ((MenuItem)target).Click += OnExportClickedAsync;
                    return;
                case 79:
                    this.settingsButton = (Button)target;
                    this.settingsButton.Click += OnSettingsClick;
                    return;
                case 80:
                    this.settingsBorder = (Border)target;
                    return;
                case 81:
                    ((MenuItem)target).Click += OnClearThumbnailsClick;
                    return;
                case 82:
                    this.patientButton = (Button)target;
                    this.patientButton.Click += OnPatientButtonClick;
                    return;
                case 83:
                    this.patientStatusText = (TextBlock)target;
                    return;
                case 84:
                    this.studyPopup = (Popup)target;
                    return;
                case 85:
                    this.studyHeaderText = (TextBlock)target;
                    return;
                case 86:
                    this.studyListPanel = (StackPanel)target;
                    return;
                case 87:
                    this.thumbnailPanel = (StackPanel)target;
                    return;
                case 88:
                    this.gridPopup = (Popup)target;
                    return;
                case 89:
                    this.imageGrid = (UniformGrid)target;
                    return;
                case 90:
                    this.frameLabel = (TextBlock)target;
                    return;
                case 91:
                    ((Border)target).MouseLeftButtonUp += OnAboutClick;
                    return;
                case 92:
                    ((Border)target).MouseLeftButtonUp += OnAboutClick;
                    return;
                case 93:
                    this.infoLabel = (TextBlock)target;
                    return;
                case 94:
                    this.detailLabel = (TextBlock)target;
                    return;
                case 95:
                    this.SecondaryWwwcLabel = (TextBlock)target;
                    return;
                case 96:
                    this.mainGrid = (Grid)target;
                    return;
                case 97:
                    this.sidebarColumn = (ColumnDefinition)target;
                    return;
                case 98:
                    this.viewportBorder = (Border)target;
                    this.viewportBorder.SizeChanged += OnViewportSizeChanged;
                    return;
                case 99:
                    this.viewerDock = (DockPanel)target;
                    return;
                case 100:
                    this.contentScale = (ScaleTransform)target;
                    return;
                case 101:
                    this.seriesHeaderText = (TextBlock)target;
                    this.seriesHeaderText.MouseLeftButtonUp += OnSeriesLabelClick;
                    return;
                case 102:
                    this.seriesInfoText = (TextBlock)target;
                    return;
                case 103:
                    this.seriesDetailText = (TextBlock)target;
                    return;
                case 104:
                    this.seriesListPanel = (StackPanel)target;
                    return;
                case 105:
                    this.expandToggleText = (TextBlock)target;
                    this.expandToggleText.MouseLeftButtonUp += OnToggleExpandClick;
                    return;
                case 106:
                    this.seriesItems = (ItemsControl)target;
                    return;
                case 108:
                    this.seriesScroller = (ScrollViewer)target;
                    this.seriesScroller.ScrollChanged += OnViewerScrollChanged;
                    return;
                case 109:
                    this.seriesBorder = (Border)target;
                    return;
                case 110:
                    this.studyItems = (ItemsControl)target;
                    return;
                case 112:
                    this.itemsHost = (ItemsControl)target;
                    return;
                case 119:
                    this.viewerGrid = (Grid)target;
                    return;
                case 120:
                    this.ResultBorder = (Border)target;
                    return;
                case 121:
                    this.resultPanel = (StackPanel)target;
                    return;
                case 122:
                    this.SecondaryStatusText = (TextBlock)target;
                    return;
                case 123:
                    ((Button)target).Click += OnConfirmMatchClick;
                    // OnResetClick is attached here and again at id 130.
                    return;
                case 124:
                    ((Button)target).Click += OnApplyTransformClick;
                    return;
                case 125:
                    ((Button)target).Click += OnResetClick;
                    return;
                case 126:
                    this.sliderGrid = (Grid)target;
                    return;
                case 127:
                    this.sliderLabel = (TextBlock)target;
                    return;
                case 128:
                    this.positionSlider = (Slider)target;
                    this.positionSlider.ValueChanged += OnPositionSliderChanged;
                    return;
                case 129:
                    this.sliderValueText = (TextBlock)target;
                    return;
                case 130:
                    ((Button)target).Click += OnResetClick;
                    return;
                // Any id without a case, including one from the style switch, lands here and sets
                // _contentLoaded.
                default:
                    this._contentLoaded = true;
                    return;
            }
        }

        /// <summary>
        /// Handles ids for elements created from styles or templates. These can connect once per
        /// generated item, so the same handler can be attached to many elements.
        /// </summary>
        [DebuggerNonUserCode, GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target)
        {
            // The default case comes first but still returns, so unlisted ids attach nothing. Only
            // 118 breaks out to the shared wiring after the switch.
            switch (connectionId)
            {
                default:
                    return;
                case 107:
                    ((Border)target).MouseLeftButtonUp += OnPreviewClickAsync;
                    return;
                case 111:
                    ((Border)target).MouseLeftButtonUp += OnThumbnailClickAsync;
                    return;
                case 113:
                    ((TextBlock)target).MouseLeftButtonUp += OnMouseButtonAsync;
                    return;
                // Cases 114 and 116 attach the same four handlers. Drag start is recorded on the
                // preview button-down so it exists before the preview mouse-move checks whether
                // the pointer has moved far enough.
                case 114:
                    ((Border)target).MouseLeftButtonUp += OnThumbnailClickAsync;
                    ((Border)target).PreviewMouseLeftButtonDown += RecordDragStart;
                    ((Border)target).PreviewMouseMove += StartDragIfMoved2;
                    ((Border)target).ContextMenuOpening += RecordContextSeries;
                    return;
                case 115:
                    ((MenuItem)target).Click += OnRefreshClickAsync;
                    return;
                case 116:
                    ((Border)target).MouseLeftButtonUp += OnThumbnailClickAsync;
                    ((Border)target).PreviewMouseLeftButtonDown += RecordDragStart;
                    ((Border)target).PreviewMouseMove += StartDragIfMoved2;
                    ((Border)target).ContextMenuOpening += RecordContextSeries;
                    return;
                case 117:
                    ((MenuItem)target).Click += OnRefreshClickAsync;
                    return;
                // Only this id reaches the four handlers attached after the switch.
                case 118:
                    break;
            }
            ((Border)target).PreviewMouseLeftButtonDown += OnLabelMouseDown;
            ((Border)target).PreviewMouseMove += StartDragIfMoved;
            ((Border)target).MouseLeftButtonUp += OnReportClickAsync;
            ((Border)target).MouseRightButtonUp += ShowContextMenu;
        }

        /// <summary>
        /// The collection initializer uses the indexer, so a repeated key silently replaces the
        /// earlier entry instead of throwing. Some entries use the same string for both Name and
        /// Path.
        /// </summary>
        private static readonly Dictionary<string, (string Name, string Path)> contextMenuEntries = new Dictionary<string, (string Name, string Path)>
        {
            [StringTable.GetString797()] = (StringTable.GetString798(), StringTable.GetString799()),
            [StringTable.GetString800()] = (StringTable.GetString801(), StringTable.GetString802()),
            [StringTable.GetString803()] = (StringTable.GetString804(), StringTable.GetString805()),
            [StringTable.GetString806()] = (StringTable.GetString807(), StringTable.GetString808()),
            [StringTable.GetString809()] = (StringTable.GetString810(), StringTable.GetString811()),
            [StringTable.GetString812()] = (StringTable.GetString813(), StringTable.GetString814()),
            [StringTable.GetString815()] = (StringTable.GetString816(), StringTable.GetString817()),
            [StringTable.GetString818()] = (StringTable.GetString819(), StringTable.GetString820()),
            [StringTable.GetString821()] = (StringTable.GetString822(), StringTable.GetString823()),
            [StringTable.GetString824()] = (StringTable.GetString825(), StringTable.GetString826()),
            [StringTable.GetString827()] = (StringTable.GetString828(), StringTable.GetString829()),
            [StringTable.GetString830()] = (StringTable.GetString831(), StringTable.GetString832()),
            [StringTable.GetString833()] = (StringTable.GetString834(), StringTable.GetString835()),
            [StringTable.GetString836()] = (StringTable.GetString837(), StringTable.GetString838()),
            [StringTable.GetString839()] = (StringTable.GetString840(), StringTable.GetString841()),
            [StringTable.GetString842()] = (StringTable.GetString843(), StringTable.GetString844()),
            [StringTable.GetString845()] = (StringTable.GetString846(), StringTable.GetString847()),
            [StringTable.GetString848()] = (StringTable.GetString849(), StringTable.GetString850()),
            [StringTable.GetString851()] = (StringTable.GetString852(), StringTable.GetString853()),
            [StringTable.GetString854()] = (StringTable.GetString855(), StringTable.GetString856()),
            [StringTable.GetString857()] = (StringTable.GetString858(), StringTable.GetString859()),
            [StringTable.GetString860()] = (StringTable.GetString861(), StringTable.GetString862()),
            [StringTable.GetString863()] = (StringTable.GetString864(), StringTable.GetString865()),
            [StringTable.GetString866()] = (StringTable.GetString867(), StringTable.GetString868()),
            [StringTable.GetString869()] = (StringTable.GetString870(), StringTable.GetString871()),
            [StringTable.GetString872()] = (StringTable.GetString873(), StringTable.GetString874()),
            [StringTable.GetString875()] = (StringTable.GetString876(), StringTable.GetString877()),
            [StringTable.GetString878()] = (StringTable.GetString879(), StringTable.GetString879()),
            [StringTable.GetString880()] = (StringTable.GetString881(), StringTable.GetString881()),
            [StringTable.GetString882()] = (StringTable.GetString883(), StringTable.GetString884()),
            [StringTable.GetString885()] = (StringTable.GetString886(), StringTable.GetString887()),
            [StringTable.GetString888()] = (StringTable.GetString890(), StringTable.GetString891()),
            [StringTable.GetString892()] = (StringTable.GetString893(), StringTable.GetString894()),
            [StringTable.GetString895()] = (StringTable.GetString896(), StringTable.GetString896()),
            [StringTable.GetString897()] = (StringTable.GetString898(), StringTable.GetString899()),
            [StringTable.GetString900()] = (StringTable.GetString901(), StringTable.GetString902()),
            [StringTable.GetString903()] = (StringTable.GetString904(), StringTable.GetString905()),
            [StringTable.GetString906()] = (StringTable.GetString907(), StringTable.GetString908()),
            [StringTable.GetString909()] = (StringTable.GetString910(), StringTable.GetString911()),
            [StringTable.GetString912()] = (StringTable.GetString913(), StringTable.GetString914()),
            [StringTable.GetString915()] = (StringTable.GetString916(), StringTable.GetString917()),
            [StringTable.GetString918()] = (StringTable.GetString919(), StringTable.GetString920())
        };

        /// <summary>
        /// Joins the series UID, file name, instance number and frame index with one separator. For
        /// example, "1.2", "a.dcm", 3 and 0 give "1.2" + sep + "a.dcm" + sep + "3" + sep + "0".
        /// Keys stay distinct only while the separator never occurs inside a field. A null field
        /// becomes an empty segment, so the separator count never changes.
        /// </summary>
        internal static string BuildKeyImageKey(KeyImage keyImage)
        {
            string separator = StringTable.GetString354();
            return $"{keyImage.SeriesUid}{separator}{keyImage.FileName}{separator}{keyImage.InstanceNumber}{separator}{keyImage.FrameIndex}";
        }

        /// <summary>
        /// UTC is used so that comparisons with this timestamp are not shifted by local clock
        /// changes such as daylight-saving jumps.
        /// </summary>
        private void RecordPopupToggle(object sender, EventArgs e)
        {
            this.lastPopupToggle = DateTime.UtcNow;
        }

        /// <summary>
        /// BeginInvoke only queues the work and returns at once, so the selection runs later on the
        /// dispatcher thread, after the current handler finishes. The study name is captured in the
        /// context object, so later changes by the caller do not reach it.
        /// </summary>
        private void PostStudySelection(string studyName)
        {
            DispatchContext context = new DispatchContext();
            context.Owner = this;
            context.StudyName = studyName;
            base.Dispatcher.BeginInvoke(new Action(context.InvokeSelect), Array.Empty<object>());
        }

        private void SaveReportUnflagged()
        {
            this.SaveReport(false);
        }

        /// <summary>
        /// The returned task is not awaited, so this method returns before startup completes.
        /// </summary>
        private void StartDeferred()
        {
            this.RunStartupAsync();
        }

        private void SaveReportFlagged()
        {
            this.SaveReport(true);
        }

        /// <summary>
        /// As in StartDeferred, the save is started but not awaited.
        /// </summary>
        private void SaveAllReports()
        {
            this.SaveReportsAsync(true);
        }

        /// <summary>
        /// The poll timer is restarted first, then the save is started without awaiting, so the
        /// next poll can fire while saving is still running.
        /// </summary>
        private void RestartPollAndSaveReports()
        {
            this.RestartPollTimer();
            this.SaveReportsAsync(true);
        }
    }
}

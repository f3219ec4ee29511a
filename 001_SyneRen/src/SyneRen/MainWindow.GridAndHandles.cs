/*
 * Holds the window's shared state and sets up its main surfaces: the grid of image viewers, a
 * single or dual length measurement finished in a modeless value dialog, and the 5×5 layout picker
 * popup. RebuildGrid creates the viewer cells and routes their mouse, size and drop events through
 * one CellBuildContext per cell. A measurement runs in a fixed order: BuildMeasurement creates the
 * annotation, ShowMeasureDialog stores a DragState in DragStateField and adds draggable end
 * handles, and the dialog's Closed event runs FinishMeasureDialog. DragStateField is what links
 * the dialog, the handles and the drag, and PickLabelAnchor leaves the label position in fields
 * that FinishMeasureDialog reads. The layout picker keeps its pending size in gridRow and
 * gridColumn and copies it to gridRows and gridColumns only when the selection is confirmed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Imaging;
using Dialogs;
using Resources;

namespace SyneRen;

internal partial class MainWindow
{
    /// <summary>
    /// Dictionaries and sets built with StringComparer.Ordinal treat keys that differ only in
    /// letter case as different keys. The ones built with OrdinalIgnoreCase further down treat such
    /// keys as the same key.
    /// </summary>
    private readonly Dictionary<string, List<KeyImage>> hiddenKeyImages = new(StringComparer.Ordinal);
    private readonly List<UIElement> overlayElements = new();
    private readonly HashSet<string> loadedStudyUids = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTime> lastAttemptTimes = new(StringComparer.Ordinal);
    private readonly HashSet<string> expandedPatientIds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<StudyRecord>> patientStudyRecords = new(StringComparer.Ordinal);
    private readonly HashSet<string> skippedPaths = new(StringComparer.Ordinal);
    private readonly HashSet<string> failedPaths = new(StringComparer.Ordinal);
    private DateTime lastPopupToggle = DateTime.MinValue;
    /// <summary>
    /// A SemaphoreSlim created with (1, 1) lets only one holder in at a time, so whatever waits on
    /// it runs one after another.
    /// </summary>
    private readonly SemaphoreSlim loadGate = new(1, 1);
    private bool annotationsVisible = true;
    private readonly Dictionary<string, Report> cachedReports = new();
    private readonly HashSet<string> completedKeys = new();
    private readonly HashSet<string> excludedStudyUids = new();
    private readonly HashSet<string> dirtySeriesUids = new();
    private readonly HashSet<string> cachedReportKeys = new();
    private readonly HashSet<string> excludedKeys = new();
    private readonly HashSet<string> hiddenStudyUids = new();
    private readonly Dictionary<string, int> overlayBuildAttempts = new();
    /// <summary>
    /// Guide elements drawn while the points of a measurement are being picked. BuildMeasurement
    /// removes them from the canvas and empties this list before it draws the final lines.
    /// </summary>
    private readonly List<UIElement> crosshairElements = new();
    private readonly Imaging.SeriesLoader seriesLoader = new() { MaxConcurrency = 1 };
    private double framesPerSecond = 30d;
    private bool showOverlays = true;
    private DicomImageLoader imageLoader = new(1);
    private readonly ThumbnailLoader thumbnailLoader = new();
    private IReadOnlyList<StudyViewModel> loadedStudies = Array.Empty<StudyViewModel>();
    private IReadOnlyList<DicomSeries> loadedSeries = Array.Empty<DicomSeries>();
    /// <summary>
    /// The current layout of the viewer grid. RebuildGrid creates gridRows × gridColumns cells from
    /// these values.
    /// </summary>
    private int gridRows = 1;
    private int gridColumns = 1;
    private readonly List<ViewState> viewers = new();
    private readonly List<SeriesEntry> annotations = new();
    private int selectedEntryIndex = -1;
    private Color accentColor = ColorSettings.GetDefaultColor();
    private double lineThickness = 1d;
    private readonly Dictionary<int, int> slotStartSlices = new();
    private double fuseBlendWeight = 0.5;
    private int movingImageIndex = -1;
    private readonly Dictionary<DicomSeries, NormalIndex> seriesViews = new();
    private ViewerPreferences shortcuts = ViewerPreferences.Load();
    private ViewerSettings viewerSettings = ViewerSettings.Load();
    private readonly Stack<UndoEntry> undoStack = new();
    /// <summary>
    /// The layout the picker popup is showing but has not applied yet, from 1 to 5 each way.
    /// EndGridSelection copies these values into gridRows and gridColumns.
    /// </summary>
    private int gridRow = 1;
    private int gridColumn = 1;
    private readonly Dictionary<int, MeasureRecord> measureById = new();
    private readonly Dictionary<int, (string, int)> frameLabels = new();
    private readonly Dictionary<string, int> loadedGroups = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> retrievingFolders = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (int, DateTime)> cacheStamps = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, DicomFileScanner.ScanResult>> folderScanCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly SemaphoreSlim saveGate = new(1, 1);
    private readonly List<string> recentFiles = new();
    private DateTime lastRefreshUtc = DateTime.MinValue;
    private readonly Dictionary<string, string> seriesStudyUids = new();
    private readonly List<Point> pendingPoints = new();
    private readonly List<Point> angleImagePoints = new();
    private readonly List<UIElement> angleSegments = new();
    private string lastProbeText = StringTable.GetString15();
    /// <summary>
    /// The layout to go back to after a double click has shown one series alone. It is null when no
    /// such return is pending.
    /// </summary>
    private (int Rows, int Columns)? maximizedFrom;

    public MainWindow()
    {
        // This handler is attached before InitializeComponent, so it is in place even though the
        // rest of the setup waits until the XAML has loaded.
        SourceInitialized += OnWindowSourceInitialized;
        try
        {
            InitializeComponent();
        }
        catch (Exception ex)
        {
            // If the XAML fails to load, the exception text is written to a file next to the
            // executable. An error while writing that file is ignored, and the bare throw then
            // rethrows the original exception with its stack trace unchanged.
            try
            {
                File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, StringTable.GetString127()), ex.ToString());
            }
            catch
            {
            }
            throw;
        }
        InitializeLineThicknessComboBox();
        Loaded += OnLoadedAsync;
        try
        {
            // The start-up log line includes the assembly version, or a fallback string when there
            // is none. A logging failure must not stop the window from opening.
            DiagnosticLog.WriteLog(StringTable.GetString492(), StringTable.GetString493() + (Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? StringTable.GetString494()));
        }
        catch
        {
        }
        // The layout picker cells are built first, then RebuildGrid creates the viewer cells for
        // the starting 1×1 layout.
        BuildGridCells();
        InitializeColorPalette();
        RebuildGrid();
        RefreshToolbar();
        StartReportListener();
        try
        {
            // On the first run there is no saved layout, so the current layout of LeftPanel is
            // read and saved as the baseline. On later runs the saved layout is applied. Any
            // failure here leaves the default XAML layout in place.
            LayoutSettings layout = LayoutSettings.Load();
            if (layout.Main.Count == 0)
            {
                layout.Main = LayoutSettings.ReadLayout(LeftPanel);
                layout.Save();
            }
            else
            {
                LayoutSettings.ApplyLayout(LeftPanel, layout.Main);
            }
        }
        catch
        {
        }
    }

    /// <summary>The viewer that has the selection; null only while the grid has no cells.</summary>
    private ViewState GetCurrentCell() => viewers.Count == 0 ? null : viewers[Math.Clamp(selectedIndex, 0, viewers.Count - 1)];

    /// <summary>
    /// Zoom of the current viewer. Overlay strokes are divided by it so they keep their width on
    /// screen; a missing viewer or zero zoom counts as 1.
    /// </summary>
    private double GetCurrentScale()
    {
        ViewState view = GetCurrentCell();
        return view != null && view.zoom > 0 ? view.zoom : 1d;
    }

    /// <summary>Makes the viewer at index the current one; an index outside the grid is ignored.</summary>
    private void ApplyCellState(int index)
    {
        // For example, an index of 4 in a 2×2 grid is outside the grid and is ignored. The
        // selection and the cine controls stay as they were.
        if (index < 0 || index >= viewers.Count)
            return;
        selectedIndex = index;
        UpdateCellBorders();
        UpdateCineVisibility();
    }

    /// <summary>The current viewer gets the accent border, the others a thin dark one.</summary>
    private void UpdateCellBorders()
    {
        for (int i = 0; i < viewers.Count; i++)
        {
            bool current = i == selectedIndex;
            // New brushes are created on each call. The accent border is 2 units thick and the
            // others are 1, so the current cell stands out.
            viewers[i].frameBorder.BorderBrush = current ? new SolidColorBrush(Color.FromRgb(106, 164, 240)) : new SolidColorBrush(Color.FromRgb(58, 74, 93));
            viewers[i].frameBorder.BorderThickness = new Thickness(current ? 2d : 1d);
        }
    }

    /// <summary>
    /// Replaces the viewer cells with gridRows × gridColumns empty ones in viewerGrid and wires
    /// each cell's input through its CellBuildContext. Callers put series back themselves.
    /// Left press starts the tool (HandleMouseDown) and left release ends its drag; a right press
    /// arms the right-drag window/level and a right release ends it or opens the context menu;
    /// the middle button pans.
    /// </summary>
    private void RebuildGrid()
    {
        foreach (ViewState old in viewers)
        {
            // Cancelling the old cell's token lets work still running for that cell stop before
            // the cell is discarded.
            old.cancelSource?.Cancel();
            viewerGrid.Children.Remove(old.frameBorder);
        }
        viewers.Clear();
        viewerGrid.RowDefinitions.Clear();
        viewerGrid.ColumnDefinitions.Clear();
        for (int r = 0; r < gridRows; r++)
            viewerGrid.RowDefinitions.Add(new RowDefinition());
        for (int c = 0; c < gridColumns; c++)
            viewerGrid.ColumnDefinitions.Add(new ColumnDefinition());
        // Cells are laid out row by row. In a 2×3 grid, cell 4 goes to row 4 / 3 = 1 and column 4
        // % 3 = 1.
        for (int i = 0; i < gridRows * gridColumns; i++)
        {
            var view = new ViewState { slotIndex = i };
            var context = new CellBuildContext { Owner = this, Frame = view };
            context.Container = new Grid { Background = Brushes.Black, ClipToBounds = true };
            context.Canvas = new Canvas { Background = Brushes.Transparent };
            context.TopLeftLabel = CreateCornerLabel(HorizontalAlignment.Left, VerticalAlignment.Top);
            context.TopRightLabel = CreateCornerLabel(HorizontalAlignment.Right, VerticalAlignment.Top);
            context.BottomLeftLabel = CreateCornerLabel(HorizontalAlignment.Left, VerticalAlignment.Bottom);
            context.BottomRightLabel = CreateCornerLabel(HorizontalAlignment.Right, VerticalAlignment.Bottom);
            // The scroll range starts at 0–0 and steps one frame per click. It stays that way
            // until a series gives the scroll bar a real frame count.
            context.FrameScrollBar = new System.Windows.Controls.Primitives.ScrollBar
            {
                Orientation = Orientation.Vertical,
                HorizontalAlignment = HorizontalAlignment.Right,
                Minimum = 0d,
                Maximum = 0d,
                SmallChange = 1d,
                LargeChange = 1d,
            };
            view.overlayGrid = context.Container;
            view.canvas = context.Canvas;
            view.previewImage = new Image { Stretch = Stretch.Uniform };
            view.topLeftText = context.TopLeftLabel;
            view.topRightText = context.TopRightLabel;
            view.bottomLeftText = context.BottomLeftLabel;
            view.bottomRightText = context.BottomRightLabel;
            view.leftText = CreateCornerLabel(HorizontalAlignment.Left, VerticalAlignment.Center);
            view.rightText = CreateCornerLabel(HorizontalAlignment.Right, VerticalAlignment.Center);
            view.scrollBar = context.FrameScrollBar;
            foreach (UIElement child in new UIElement[] { view.previewImage, view.canvas, view.topLeftText, view.topRightText, view.bottomLeftText, view.bottomRightText, view.leftText, view.rightText, view.scrollBar })
                context.Container.Children.Add(child);
            view.frameBorder = new Border { Child = context.Container, Background = Brushes.Black, AllowDrop = true };
            Grid.SetRow(view.frameBorder, i / gridColumns);
            Grid.SetColumn(view.frameBorder, i % gridColumns);

            context.Container.SizeChanged += context.OnCanvasSizeChanged;
            context.Container.SizeChanged += context.OnLabelsSizeChanged;
            context.Canvas.Loaded += context.OnCanvasLoaded;
            context.FrameScrollBar.ValueChanged += context.OnScrollChanged;
            view.frameBorder.SizeChanged += context.OnFrameSizeChanged;
            // The double click comes first: when it takes the second press, the tool does not.
            view.frameBorder.MouseLeftButtonDown += context.OnTileDoubleClick;
            view.frameBorder.MouseLeftButtonDown += context.OnTileLeftButtonDown;
            view.frameBorder.MouseLeftButtonUp += context.OnTileLeftButtonUp;
            view.frameBorder.MouseRightButtonDown += context.OnTileRightButtonDown;
            view.frameBorder.MouseRightButtonUp += context.OnTileRightButtonUp;
            view.frameBorder.MouseDown += context.OnTileMouseDown;
            view.frameBorder.MouseUp += context.OnTileMouseUp;
            view.frameBorder.MouseMove += context.OnTileMouseMove;
            view.frameBorder.MouseWheel += context.OnMouseWheel;
            view.frameBorder.Drop += context.OnDropAsync;

            viewerGrid.Children.Add(view.frameBorder);
            viewers.Add(view);
        }
        // A selection that no longer fits is pulled back into the new grid: selectedIndex 5
        // becomes 3 in a 2×2 grid. With zero cells it becomes 0.
        selectedIndex = Math.Clamp(selectedIndex, 0, Math.Max(0, viewers.Count - 1));
        UpdateCellBorders();
    }

    /// <summary>Start-up: in disc mode the study on the disc is opened at once.</summary>
    private void OnLoadedAsync(object sender, RoutedEventArgs e)
    {
        ActivateLicensedSession();
    }

    /// <summary>Brings the labels, patient button and cine controls in line with the current viewer's series.</summary>
    private void RefreshActiveSeries()
    {
        RefreshAllLabels();
        UpdatePatientButton();
        UpdateCineVisibility();
    }

    /// <summary>
    /// Drops a ratio measurement in progress (TTIR, kidney): its preview line and label leave the
    /// viewer that holds them and the step counter starts again.
    /// </summary>
    private void ClearRegionPreview()
    {
        // The viewer that owns the unfinished ratio measurement is the first one whose canvas
        // holds the preview line or the preview label. If there is none, only the step counter is
        // reset.
        ViewState owner = viewers.FirstOrDefault(view => view.canvas != null
            && ((measureLine != null && view.canvas.Children.Contains(measureLine)) || (previewLabel != null && view.canvas.Children.Contains(previewLabel))));
        if (owner != null)
            RemoveMeasureLine(owner);
        else
            ResetRatioClickStep();
    }

    /// <summary>
    /// A double click shows the clicked viewer's series alone; a double click on the single viewer
    /// goes back to the grid it came from.
    /// </summary>
    private async void HandleCellLeftClick(ViewState view, MouseButtonEventArgs e)
    {
        // The event is marked handled before the first await. After that point the routed event
        // has already finished, so setting it later would have no effect.
        e.Handled = true;
        if (gridRows * gridColumns > 1)
        {
            // The series is read before the layout changes. For example, a double click on cell 3
            // of a 2×2 grid stores (2, 2), switches to 1×1 and loads cell 3's series into viewer 0
            // unless that viewer already shows it.
            DicomSeries series = view.series;
            maximizedFrom = (gridRows, gridColumns);
            await MoveToIndexAsync(1, 1);
            if (series != null && viewers.Count > 0 && viewers[0].series != series)
                await SelectSeriesAtAsync(0, series);
        }
        else if (maximizedFrom is (int rows, int columns))
        {
            maximizedFrom = null;
            await MoveToIndexAsync(rows, columns);
        }
    }

    /// <summary>
    /// Corner labels are not hit-testable, so clicks and drags on them go through to the viewer
    /// cell underneath.
    /// </summary>
    private static TextBlock CreateCornerLabel(HorizontalAlignment horizontal, VerticalAlignment vertical) => new TextBlock
    {
        Foreground = Brushes.White,
        HorizontalAlignment = horizontal,
        VerticalAlignment = vertical,
        IsHitTestVisible = false,
    };

    /// <summary>
    /// True while a measurement dialog is open, from ShowMeasureDialog until FinishMeasureDialog
    /// clears DragStateField.
    /// </summary>
    private bool IsDialogOpen => DragStateField != null;

    private bool IsPrimaryOptionChecked => primaryCheckBox.IsChecked.GetValueOrDefault();

    private bool IsSecondaryOptionChecked => LinesCheckBox.IsChecked.GetValueOrDefault();

    private bool IsTertiaryOptionChecked => tertiaryCheckBox.IsChecked.GetValueOrDefault();

    /// <summary>更新一条测量线及其两端的垂直刻度线和数值文字.</summary>
    private static void PositionLineSegments(ViewState view, Annotation annotation, int lineStart, Point start, Point end)
    {
        // The method needs four visuals starting at lineStart: the line, the start tick, the end
        // tick and the value text. If there are too few, or the types do not match, nothing is
        // moved.
        if (annotation.visuals.Count < lineStart + 4) return;
        if (annotation.visuals[lineStart] is not Line line
            || annotation.visuals[lineStart + 1] is not Line startTick
            || annotation.visuals[lineStart + 2] is not Line endTick
            || annotation.visuals[lineStart + 3] is not TextBlock valueText) return;
        line.X1 = start.X; line.Y1 = start.Y;
        line.X2 = end.X; line.Y2 = end.Y;
        double dx = end.X - start.X, dy = end.Y - start.Y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        // ux, uy is the unit direction of the line, and the tick direction (nx, ny) is that
        // direction turned by 90°. For a line from (0,0) to (10,0), (nx, ny) is (0, 1), so the
        // ticks are vertical. A zero-length line falls back to the same vertical ticks.
        double ux = len > 1e-6 ? dx / len : 1d;
        double nx = -(len > 1e-6 ? dy / len : 0d);
        double ny = ux;  // 垂直方向
        // Half the tick length grows with the stroke width. With StrokeThickness 1 each tick
        // reaches 6 units to each side of its end point.
        double half = 4d + line.StrokeThickness * 2d;
        startTick.X1 = start.X - nx * half; startTick.Y1 = start.Y - ny * half;
        startTick.X2 = start.X + nx * half; startTick.Y2 = start.Y + ny * half;
        endTick.X1 = end.X - nx * half; endTick.Y1 = end.Y - ny * half;
        endTick.X2 = end.X + nx * half; endTick.Y2 = end.Y + ny * half;
        PositionLabelOnLine(view, valueText, end, start, 0d);
    }

    /// <summary>选择 X 最靠右的端点作为结果文字的锚点.</summary>
    private void PickLabelAnchor(bool dual, Point firstStart, Point firstEnd, Point secondStart, Point secondEnd)
    {
        // Each line is tried in both directions, and the candidate whose target point b has the
        // largest X wins. On a tie the earlier candidate stays. For a line (0,0)→(10,5), the
        // winner is a=(0,0), b=(10,5), not reversed.
        var candidates = new List<(Point a, Point b, bool reversed)> { (firstStart, firstEnd, false), (firstEnd, firstStart, true) };
        if (dual)
        {
            candidates.Add((secondStart, secondEnd, false));
            candidates.Add((secondEnd, secondStart, true));
        }
        var best = candidates[0];
        foreach (var candidate in candidates)
        {
            if (candidate.b.X > best.b.X)
            {
                best = candidate;
            }
        }
        // These three fields are read later by FinishMeasureDialog. When the winning pair is
        // reversed, the result label is shifted by 22 units.
        labelAnchor = best.a;
        labelTarget = best.b;
        IsLabelPairReversed = best.reversed;
    }

    /// <summary>根据已采集的点生成单轴/双轴测量并打开数值输入窗口.</summary>
    private void BuildMeasurement(ViewState view, bool dual)
    {
        BuildContext context = default;
        context.Owner = this;
        context.Viewport = view;
        // The guide lines are removed first, so they do not stay behind on either the failure path
        // or the success path.
        foreach (UIElement element in crosshairElements)
        {
            RemoveElement(element, context.Viewport);
        }
        crosshairElements.Clear();
        double primaryDistance = Distance(primaryStart, primaryEnd);
        double secondaryDistance = dual ? Distance(secondToolStartImagePoint, secondToolEndImagePoint) : 0d;
        // If the dimension end points cannot be worked out, the measurement is dropped. A status
        // message is shown and nothing is added to the undo stack.
        if (!ComputeDimensionEnds(context.Viewport, dual, anchorStart, anchorEnd, primaryLength, secondToolLength, primaryDistance, secondaryDistance,
                out Point firstStart, out Point firstEnd, out Point secondStart, out Point secondEnd))
        {
            statusText.Text = (dual ? StringTable.GetString430() : StringTable.GetString429()) + Localizer.Choose(StringTable.GetString274(), StringTable.GetString275());
            ClearCrosshair();
            return;
        }
        // The undo entry is pushed before the annotation is attached, so undoing it returns the
        // viewer to how it was before this measurement.
        PushUndoMeasurement(context.Viewport);
        context.Brush = CreateColorBrush();
        context.Opacity = Math.Max(0.5, lineThickness);
        context.Overlay = new Annotation
        {
            comment = dual ? StringTable.GetString451() : StringTable.GetString450(),
            color = accentColor,
            opacity = context.Opacity,
        };
        // The handle and drag code expect the first line's four visuals at annotation indices 0–3
        // and the second line's at 4–7, so the lines must be added in this order.
        AddLabeledLine(firstStart, firstEnd, dual ? StringTable.GetString453() : StringTable.GetString452(), ref context);
        if (dual)
        {
            AddLabeledLine(secondStart, secondEnd, StringTable.GetString454(), ref context);
        }
        AttachItem(context.Viewport, context.Overlay);
        double primaryValue = primaryLength;
        double secondaryValue = dual ? secondToolLength : 0d;
        PickLabelAnchor(dual, firstStart, firstEnd, secondStart, secondEnd);
        var shape = new GeometryShape
        {
            Type = dual ? StringTable.GetString430() : StringTable.GetString429(),
            FrameIndex = context.Viewport.trackIndex,
            PixelSpacingAvailable = context.Viewport.hasFocus,
        };
        if (dual)
        {
            shape.Points[StringTable.GetString455()] = GeometryShape.FromPoint(primaryStart);
            shape.Points[StringTable.GetString456()] = GeometryShape.FromPoint(primaryEnd);
            shape.Points[StringTable.GetString457()] = GeometryShape.FromPoint(secondToolStartImagePoint);
            shape.Points[StringTable.GetString458()] = GeometryShape.FromPoint(secondToolEndImagePoint);
            // Each value is stored under one of two keys, chosen by view.hasFocus, and is rounded
            // to two decimals.
            shape.Values[context.Viewport.hasFocus ? StringTable.GetString460() : StringTable.GetString459()] = Math.Round(primaryValue, 2);
            shape.Values[context.Viewport.hasFocus ? StringTable.GetString462() : StringTable.GetString461()] = Math.Round(secondaryValue, 2);
        }
        else
        {
            shape.Points[StringTable.GetString463()] = GeometryShape.FromPoint(primaryStart);
            shape.Points[StringTable.GetString464()] = GeometryShape.FromPoint(primaryEnd);
            shape.Values[context.Viewport.hasFocus ? StringTable.GetString466() : StringTable.GetString465()] = Math.Round(primaryValue, 2);
        }
        shape.Points[StringTable.GetString467()] = GeometryShape.FromPoint(anchorStart);
        shape.Points[StringTable.GetString468()] = GeometryShape.FromPoint(anchorEnd);
        context.Overlay.shape = shape;
        // DragState reuses its fields here: isActive means dual, startX and startY hold the two
        // lengths, and endX and endY hold the two point distances. DragHandle passes them back to
        // ComputeDimensionEnds in the same order.
        var state = new DragState
        {
            panel = context.Viewport,
            isActive = dual,
            annotation = context.Overlay,
            colorName = context.Overlay.label,
            startPoint = anchorStart,
            endPoint = anchorEnd,
            startX = primaryLength,
            startY = secondToolLength,
            endX = primaryDistance,
            endY = secondaryDistance,
        };
        ClearCrosshair();
        ShowMeasureDialog(state, primaryValue, secondaryValue);
    }

    /// <summary>把元素登记到标注和视图画布上, 并挂接选择/拖动处理.</summary>
    private void RegisterOverlayElement(ViewState view, Annotation annotation, UIElement element)
    {
        // The element is recorded in both the annotation and the viewer, so code that works
        // through either list can find it.
        annotation.visuals.Add(element);
        if (element is TextBlock text)
        {
            text.Tag = annotation;
            text.Cursor = Cursors.SizeAll;
            WireLabelHandlers(text);
        }
        else if (element is FrameworkElement framework)
        {
            framework.Tag = annotation;
            framework.Cursor = Cursors.Hand;
            // The handler is removed before it is added, so registering the same element twice
            // does not attach OnItemMouseDown twice.
            framework.MouseLeftButtonDown -= OnItemMouseDown;
            framework.MouseLeftButtonDown += OnItemMouseDown;
        }
        element.IsHitTestVisible = true;
        if (!view.canvas.Children.Contains(element))
        {
            view.canvas.Children.Add(element);
        }
        view.visuals.Add(element);
    }

    /// <summary>打开非模态的数值输入窗口并显示拖动控制点.</summary>
    private void ShowMeasureDialog(DragState state, double primaryValue, double secondaryValue)
    {
        ViewState view = state.panel;
        bool dual = state.isActive;
        // The dialog is told the view is calibrated only when hasFocus is set and both scale
        // factors are positive.
        bool calibrated = view.hasFocus && view.scaleX > 0d && view.scaleY > 0d;
        ValueInputDialog dialog = dual
            ? new ValueInputDialog(
                Localizer.Choose(StringTable.GetString473(), StringTable.GetString474()),
                (Localizer.Choose(StringTable.GetString475(), StringTable.GetString476()), primaryValue),
                (Localizer.Choose(StringTable.GetString477(), StringTable.GetString478()), secondaryValue),
                calibrated)
            : new ValueInputDialog(
                Localizer.Choose(StringTable.GetString469(), StringTable.GetString470()),
                (Localizer.Choose(StringTable.GetString471(), StringTable.GetString472()), primaryValue),
                null,
                calibrated);
        // If setting the owner fails, the dialog still opens, just without an owner window.
        try
        {
            dialog.Owner = this;
        }
        catch
        {
        }
        state.measurement = dialog;
        // DragStateField must be set before the handles exist, because every handle event checks
        // it. The Closed handler is attached before Show, so FinishMeasureDialog always runs when
        // the dialog closes.
        DragStateField = state;
        CreateHandles(state);
        dialog.Closed += (_, _) => FinishMeasureDialog(state);
        statusText.Text = (dual ? StringTable.GetString430() : StringTable.GetString429()) + Localizer.Choose(StringTable.GetString479(), StringTable.GetString480());
        // Show rather than ShowDialog keeps the window usable, so the handles can be dragged while
        // the dialog is open.
        dialog.Show();
    }

    /// <summary>输入窗口关闭后写入结果并添加结果文字; 取消时仅清除几何数据.</summary>
    private void FinishMeasureDialog(DragState state)
    {
        // The identity check and the clearing of DragStateField make this run once per
        // measurement, even if it is reached both from Closed and from the fallback in
        // CloseActiveDialog.
        if (DragStateField != state) return;
        DragStateField = null;
        RemoveHandles(state);
        ViewState view = state.panel;
        bool dual = state.isActive;
        Annotation annotation = state.annotation;
        ValueInputDialog dialog = state.measurement;
        try
        {
            Activate();
        }
        catch
        {
        }
        // If the lines were removed from the canvas while the dialog was open, the result is
        // treated the same as a cancel.
        bool stillShown = annotation.visuals.Count > 0 && view.canvas.Children.Contains(annotation.visuals[0]);
        if (!dialog.Confirmed || !stillShown)
        {
            // On cancel only the geometry record is dropped; the drawn lines are not removed here.
            annotation.shape = null;
            SelectToolWithStatus(dual
                ? Localizer.Choose(StringTable.GetString483(), StringTable.GetString484())
                : Localizer.Choose(StringTable.GetString481(), StringTable.GetString482()));
            return;
        }
        if (annotation.shape != null)
        {
            if (dual)
            {
                annotation.shape.Values[StringTable.GetString485()] = dialog.Value1;
                annotation.shape.Values[StringTable.GetString486()] = dialog.Value2.GetValueOrDefault();
                // The dual total is Value1 plus Value2, with a missing Value2 counted as 0. For
                // example, 12.5 and 7.5 give 20.
                annotation.shape.Values[StringTable.GetString430()] = dialog.Value1 + dialog.Value2.GetValueOrDefault();
            }
            else
            {
                annotation.shape.Values[StringTable.GetString429()] = dialog.Value1;
            }
        }
        string text = dual
            ? StringTable.GetString489() + (dialog.Value1 + dialog.Value2.GetValueOrDefault()).ToString(StringTable.GetString173()) + StringTable.GetString488()
            : StringTable.GetString487() + dialog.Value1.ToString(StringTable.GetString173()) + StringTable.GetString488();
        var resultText = new TextBlock
        {
            Text = text,
            Foreground = CreateColorBrush(),
            FontSize = 15d,
            FontWeight = FontWeights.Bold,
            Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            Padding = new Thickness(4d, 2d, 4d, 2d),
            IsHitTestVisible = true,
            Cursor = Cursors.Hand,
        };
        // The label goes on the end point chosen by the last PickLabelAnchor call. It is moved out
        // by 22 units when that pair was reversed.
        PositionLabelOnLine(view, resultText, labelAnchor, labelTarget, IsLabelPairReversed ? 22d : 0d);
        RegisterOverlayElement(view, annotation, resultText);
        AddRemovedUid(state.colorName);
        ApplyOverlayLayout(view);
        SelectToolWithStatus(text);
    }

    private void CloseActiveDialog()
    {
        DragState state = DragStateField;
        if (state?.measurement == null) return;
        try
        {
            // If closing the dialog throws, the measurement is finished directly, so the handles
            // are removed and DragStateField is cleared anyway.
            state.measurement.Close();
        }
        catch
        {
            FinishMeasureDialog(state);
        }
    }

    /// <summary>为每条测量线的终点创建一个可拖动的控制点.</summary>
    private void CreateHandles(DragState state)
    {
        // One handle per line is created, and Tag holds the index of the line it moves.
        int count = state.isActive ? 2 : 1;
        for (int i = 0; i < count; i++)
        {
            var handle = new Ellipse
            {
                Fill = new SolidColorBrush(Color.FromArgb(90, 245, 215, 110)),
                Stroke = CreateColorBrush(),
                StrokeThickness = 1.5,
                Cursor = Cursors.SizeAll,
                Tag = i,
                ToolTip = Localizer.Choose(StringTable.GetString490(), StringTable.GetString491()),
            };
            handle.MouseLeftButtonDown += BeginHandleDrag;
            handle.MouseMove += DragHandle;
            handle.MouseLeftButtonUp += EndHandleDrag;
            state.handles.Add(handle);
            state.panel.canvas.Children.Add(handle);
        }
        PositionHandles(state);
    }

    private static void RemoveHandles(DragState state)
    {
        foreach (Ellipse handle in state.handles)
        {
            // Capture is released before the handle is removed, so no element that has left the
            // canvas keeps the mouse.
            if (handle.IsMouseCaptured)
            {
                handle.ReleaseMouseCapture();
            }
            RemoveElement(handle, state.panel);
        }
        state.handles.Clear();
    }

    /// <summary>按当前缩放把控制点放在各测量线终点上.</summary>
    private static void PositionHandles(DragState state)
    {
        // The canvas is scaled by the viewer's zoom, so sizes are divided by it to stay 14 px on
        // screen. At zoom 2 the ellipse is 7 canvas units across. A zoom of about 0 counts as 1.
        double scale = state.panel.zoom > 1e-6 ? 1d / state.panel.zoom : 1d;
        double size = 14d * scale;
        for (int i = 0; i < state.handles.Count; i++)
        {
            // Handle i sits on the far end (X2, Y2) of the line at visual index i × 4. If that
            // visual is missing or is not a Line, the handle is left where it is.
            if (state.annotation.visuals.Count > i * 4 && state.annotation.visuals[i * 4] is Line line)
            {
                Ellipse handle = state.handles[i];
                handle.Width = handle.Height = size;
                handle.StrokeThickness = 1.5 * scale;
                Canvas.SetLeft(handle, line.X2 - size / 2d);
                Canvas.SetTop(handle, line.Y2 - size / 2d);
            }
        }
    }

    private void BeginHandleDrag(object sender, MouseButtonEventArgs e)
    {
        if (DragStateField == null || sender is not Ellipse handle) return;
        DragStateField.handle = handle;
        // Capturing the mouse keeps move and release events coming to this handle even when the
        // pointer leaves it.
        handle.CaptureMouse();
        e.Handled = true;
    }

    private void DragHandle(object sender, MouseEventArgs e)
    {
        DragState state = DragStateField;
        // Only the handle that started the drag reacts, and only while the left button is still
        // down.
        if (state == null || state.handle != sender || e.LeftButton != MouseButtonState.Pressed) return;
        ViewState view = state.panel;
        Point position = e.GetPosition(view.canvas);
        if (!TryViewportToImage(view, position.X, position.Y, out double x, out double y)) return;
        var end = new Point(x, y);
        // Points less than 2 image units from the start are ignored, as are points
        // ComputeDimensionEnds rejects. In both cases the last valid geometry stays on screen.
        if (Distance(state.startPoint, end) < 2d) return;
        if (!ComputeDimensionEnds(view, state.isActive, state.startPoint, end, state.startX, state.startY, state.endX, state.endY,
                out Point firstStart, out Point firstEnd, out Point secondStart, out Point secondEnd)) return;
        state.endPoint = end;
        PositionLineSegments(view, state.annotation, 0, firstStart, firstEnd);
        if (state.isActive)
        {
            PositionLineSegments(view, state.annotation, 4, secondStart, secondEnd);
        }
        PickLabelAnchor(state.isActive, firstStart, firstEnd, secondStart, secondEnd);
        if (state.annotation.shape != null)
        {
            // Every handle updates the same end point in both the drag state and the shape record.
            state.annotation.shape.Points[StringTable.GetString468()] = GeometryShape.FromPoint(end);
        }
        PositionHandles(state);
        ApplyOverlayLayout(view);
        e.Handled = true;
    }

    private void EndHandleDrag(object sender, MouseButtonEventArgs e)
    {
        DragState state = DragStateField;
        // Capture is released even when no measurement is active, so a stray capture cannot keep
        // mouse input.
        if (sender is Ellipse handle && handle.IsMouseCaptured)
        {
            handle.ReleaseMouseCapture();
        }
        if (state == null) return;
        state.handle = null;
        AddRemovedUid(state.colorName);
        e.Handled = true;
        try
        {
            // The dialog is activated again so keyboard focus goes back to it after the drag.
            state.measurement?.Activate();
        }
        catch
        {
        }
    }

    private string ResolveLabelText(SeriesEntry entry)
    {
        if (entry.series != null)
        {
            StudyViewModel study = FindStudyForSeries(entry.series);
            if (study != null)
            {
                // The title is overwritten with the study group key whenever the study can be
                // found. Otherwise the title already stored is returned.
                entry.title = StudyGroupKey(study);
            }
        }
        return entry.title;
    }

    /// <summary>生成 5×5 的布局选择格子.</summary>
    private void BuildGridCells()
    {
        imageGrid.Children.Clear();
        for (int row = 0; row < 5; row++)
        {
            for (int column = 0; column < 5; column++)
            {
                // The 25 cells are added row by row, so a cell's child index is row × 5 + column.
                // The Tag encodes a 1-based row and column, for example 23 for row 2, column 3.
                var cell = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    Margin = new Thickness(2d),
                    CornerRadius = new CornerRadius(2d),
                    Tag = (row + 1) * 10 + (column + 1),
                };
                imageGrid.Children.Add(cell);
            }
        }
        // A transparent background, unlike a null one, makes the gaps between cells hit-testable,
        // so the mouse handlers also fire there.
        imageGrid.Background = Brushes.Transparent;
        imageGrid.MouseLeftButtonDown += OnImageGridMouseDown;
        imageGrid.MouseMove += OnImageGridMouseMove;
        imageGrid.MouseLeftButtonUp += OnImageGridMouseUp;
        imageGrid.LostMouseCapture += OnImageGridLostCapture;
    }

    private void BeginGridSelection()
    {
        IsGridSelecting = true;
        // Nothing is picked until the pointer has been inside the grid. The capture keeps moves
        // and releases coming while the pointer is outside.
        HasEnteredGrid = false;
        Mouse.Capture(imageGrid);
    }

    private bool IsPointInGrid(Point position)
    {
        // The bounds are half-open, so a point exactly on the right or bottom edge counts as
        // outside.
        return position.X >= 0d && position.Y >= 0d && position.X < imageGrid.ActualWidth && position.Y < imageGrid.ActualHeight;
    }

    private void UpdateGridSelection(Point position)
    {
        double width = imageGrid.ActualWidth;
        double height = imageGrid.ActualHeight;
        if (width <= 0d || height <= 0d) return;
        if (IsPointInGrid(position))
        {
            HasEnteredGrid = true;
        }
        if (!HasEnteredGrid) return;
        // Each cell spans a fifth of the grid. With a width of 200, X = 95 gives (int)(95 / 40) +
        // 1 = 3 columns. After the pointer has entered, positions outside are clamped to 1–5, so a
        // negative X gives 1.
        gridColumn = Math.Clamp((int)(position.X / (width / 5d)) + 1, 1, 5);
        gridRow = Math.Clamp((int)(position.Y / (height / 5d)) + 1, 1, 5);
        RefreshGridHighlight();
    }

    private void EndGridSelection(Point position)
    {
        IsGridSelecting = false;
        bool entered = HasEnteredGrid;
        if (Mouse.Captured == imageGrid)
        {
            imageGrid.ReleaseMouseCapture();
        }
        // If the pointer never entered the grid, nothing changes and the popup stays open.
        if (!entered) return;
        // Releasing outside both the grid and the popup closes the popup without applying the
        // layout.
        if (!IsPointInGrid(position) && !IsPointInPopup(position))
        {
            gridPopup.IsOpen = false;
            return;
        }
        // The undo state is saved before the layout changes. RebuildGrid then replaces all cells
        // with empty ones for the new layout.
        PushUndoState();
        gridRows = gridRow;
        gridColumns = gridColumn;
        UpdateLabels();
        gridPopup.IsOpen = false;
        RebuildGrid();
    }

    private bool IsPointInPopup(Point position)
    {
        if (gridPopup.Child is not FrameworkElement child) return false;
        Point point = imageGrid.TranslatePoint(position, child);
        return point.X >= 0d && point.Y >= 0d && point.X < child.ActualWidth && point.Y < child.ActualHeight;
    }

    private void RefreshGridHighlight()
    {
        frameLabel.Text = $"{gridRow}{StringTable.GetString495()}{gridColumn}";
        int index = 0;
        for (int row = 0; row < 5; row++)
        {
            for (int column = 0; column < 5; column++, index++)
            {
                var cell = (Border)imageGrid.Children[index];
                // The highlight is the top-left rectangle of gridRow × gridColumn cells, for
                // example six cells for 2 × 3. It depends on the row-by-row child order from
                // BuildGridCells.
                bool selected = row < gridRow && column < gridColumn;
                cell.Background = new SolidColorBrush(selected ? Color.FromRgb(59, 130, 246) : Color.FromRgb(51, 65, 85));
            }
        }
    }

    private void OpenGridPopup(object sender, RoutedEventArgs e)
    {
        gridPopup.IsOpen = true;
        // The highlight starts at the layout currently in use.
        gridRow = gridRows;
        gridColumn = gridColumns;
        RefreshGridHighlight();
    }

    private void ResetAndOpenGrid(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        gridRow = 1;
        gridColumn = 1;
        gridPopup.IsOpen = true;
        RefreshGridHighlight();
        // The popup has only just opened, so the layout is updated to get real ActualWidth and
        // ActualHeight. UpdateGridSelection does nothing while either is 0.
        imageGrid.UpdateLayout();
        BeginGridSelection();
    }

    /// <summary>检查序列首尾图像的原点是否主要沿 Z 方向排列.</summary>
    private static bool IsSliceSeriesAlongZ(DicomSeries series)
    {
        // Only the first and last instances are read. The series must have at least two instances.
        if (series == null || series.Count < 2) return false;
        try
        {
            ImageGeometry first = ImageGeometry.LoadFromFile(series.Instances[0].FilePath);
            List<DicomInstance> instances = series.Instances;
            ImageGeometry last = ImageGeometry.LoadFromFile(instances[instances.Count - 1].FilePath);
            if (first == null || last == null || !first.Valid || !last.Valid) return false;
            double dx = Math.Abs(first.Origin[0] - last.Origin[0]);
            double dy = Math.Abs(first.Origin[1] - last.Origin[1]);
            double dz = Math.Abs(first.Origin[2] - last.Origin[2]);
            // True only when the change in Z is at least the change in X and in Y and is above
            // 0.0001. Origins (0,0,0) and (1,2,50) give true, while (0,0,0) and (30,0,10) give
            // false.
            return dz >= dx && dz >= dy && dz > 0.0001;
        }
        catch
        {
            // Invalid geometry or any error while reading a file counts as not along Z.
            return false;
        }
    }
}

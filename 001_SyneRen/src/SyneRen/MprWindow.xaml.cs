/*
 * Shows a volume as three linked slice panes, one per orthogonal plane, around a shared crosshair
 * point. The constructor makes an isotropic copy of the volume, puts the crosshair at its centre
 * (or at a requested z slice), builds the pane controls in code, and then renders each pane. Each
 * pane's geometry comes from three direction vectors (the Axis0/1/2 fields): two of them span the
 * pane and the third is its normal. A per-pane angle can rotate the in-plane pair about that
 * normal. Projecting the crosshair onto a normal gives the slice number shown for that pane.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Dialogs;
using Resources;

namespace SyneRen;

/// <summary>
/// Multiplanar viewer for a volume: three orthogonal slice views through a linked crosshair
/// point, each with its own slider.
/// </summary>
internal partial class MprWindow : Window
{
    /// <summary>
    /// The isotropic copy made in the constructor; voxel counts, window defaults and crosshair
    /// coordinates all refer to it, not to the volume passed in.
    /// </summary>
    private readonly Volume volume;
    private bool IsPrimaryVolume;
    private double windowWidth;
    private double windowLevel;
    /// <summary>
    /// Crosshair position in voxel units of the isotropic volume; values may be fractional, such as
    /// 127.5 for 256 voxels.
    /// </summary>
    private double crosshairX;
    private double crosshairY;
    private double crosshairZ;
    /// <summary>
    /// Together with Axis0X, Axis1Y and Axis2Z below, these hold the x/y/z parts of three direction
    /// vectors. The initializers set those three to 1 and C# leaves the rest at 0, so the frame
    /// starts as the identity.
    /// </summary>
    private double Axis0Y;
    private double Axis0Z;
    private double Axis1X;
    private double Axis1Z;
    private double Axis2X;
    private double Axis2Y;
    private bool isAdjusting;
    private bool lacksOrientation;
    private double LastMouseX;
    private double LastMouseY;
    private double RotationLastAngle;
    private double RotationPivotX;
    private double RotationPivotY;
    private double RotateToolDegrees;
    private long LastTickTicks;
    private MprWindow.Tool activeTool;
    private int ActivePaneIndex;
    private Point CursorPoint;
    private Point? AnchorPoint;
    private Line MeasureLine;
    private TextBlock MeasureLabel;
    private Point? SecondAnchorPoint;
    private Ellipse AnchorDot;
    private Line AngleLine;
    private TextBlock AngleLabel;
    private Point? AngleVertex;
    private Line ProbeLine;
    private Polygon ArrowHead;
    private TextBox CoordinateInput;
    private int RenderWidth;
    private int RenderHeight;
    private MprWindow.MprPhase phase;
    private double CropCenterOffsetX;
    private double CropCenterOffsetY;
    private double CropCenterOffsetZ;
    private double CropCenterX;
    private double CropCenterY;
    private double CropCenterZ;
    private bool IsCropCentered;
    private Point SelectionStart;
    private Annotation editingAnnotation;
    private bool IsDragging;
    private bool IsPanning;
    private bool HasSavedViewState;
    private double SavedCrosshairX;
    private double ViewportHeight;
    private double SavedCrosshairZ;
    private double SavedCropFractionX;
    private double SavedCropFractionY;
    private double SavedCropFractionZ;
    private double SavedCropCenterX;
    private double SavedCropCenterY;
    private double SavedCropCenterZ;
    private double SavedWindowWidth;
    private double SavedWindowLevel;
    private double OffsetY;
    private double SavedAxis0Y;
    private double SavedAxis0Z;
    private double SavedAxis1X;
    private double SavedAxis1Y;
    private double SavedAxis1Z;
    private double SavedAxis2X;
    private double SavedAxis2Y;
    private double SavedAxis2Z;
    private double SavedCropMinX;
    private double SavedCropMaxX;
    private double SavedCropMinY;
    private double SavedCropMaxY;
    private double SavedCropMinZ;
    private double SavedCropMaxZ;
    private bool SavedCropEnabled;
    private bool IsRefreshPending;
    private const double HandleRadius = 4.0;
    private Point LastPoint;
    private Line CrosshairHorizontal;
    private Line CrosshairVertical;
    private TextBlock CrosshairLabel;
    private bool componentsBuilt;
    /// <summary>
    /// Each per-pane array holds one entry per pane, indexed 0 to 2 by the same pane index used by
    /// GetPlaneAxes and GetPlaneNormal.
    /// </summary>
    private readonly double[] PlaneOriginX = new double[3];
    private readonly double[] PlaneOriginY = new double[3];
    private readonly double[] PlaneOriginZ = new double[3];
    private double Axis0X = 1;
    private double Axis1Y = 1;
    private double Axis2Z = 1;
    private readonly double[] PaneAngle = new double[3];
    private readonly bool[] PaneFlipH = new bool[3];
    private readonly bool[] PaneFlipV = new bool[3];
    private readonly double[] PaneZoom = new double[]{1, 1, 1};
    private readonly double[] PanePanX = new double[3];
    private readonly double[] PanePanY = new double[3];
    private readonly Image[] PaneImages = new Image[3];
    private readonly Slider[] PaneSliders = new Slider[3];
    /// <summary>
    /// Both start at -1, and the constructor sets each to +1 or -1 from the world direction of the
    /// volume's z or y axis; GetPlaneAxes multiplies pane 1's in-plane axes by them.
    /// </summary>
    private double AxisSignX = -1;
    private double AxisSignY = -1;
    private readonly Grid[] PaneHosts = new Grid[3];
    private readonly Canvas[] overlayCanvases = new Canvas[3];
    private readonly Canvas[] PaneHandleCanvases = new Canvas[3];
    private readonly Border[] PaneClippers = new Border[3];
    private readonly Border[] PaneBorders = new Border[3];
    private readonly TextBlock[] PaneTitles = new TextBlock[3];
    private readonly Line[] PaneHorizontalLines = new Line[3];
    private readonly Line[] PaneVerticalLines = new Line[3];
    private readonly Ellipse[] PaneCenterDots = new Ellipse[3];
    private readonly Ellipse[] PaneCenterRings = new Ellipse[3];
    private readonly Line[] PaneHorizontalHandles = new Line[3];
    private readonly Line[] PaneVerticalHandles = new Line[3];
    private readonly TextBlock[] PaneTopLabels = new TextBlock[3];
    private readonly TextBlock[] PaneBottomLabels = new TextBlock[3];
    private readonly TextBlock[] PaneLeftLabels = new TextBlock[3];
    private readonly TextBlock[] PaneRightLabels = new TextBlock[3];
    private int HoveredPane = -1;
    private readonly double[] PaneCrosshairAngle = new double[3];
    private readonly string[] PaneNames = new string[]{StringTable.mii(), StringTable.mij(), StringTable.mik()};
    private System.Windows.Media.Color OverlayColor = ColorSettings.GetDefaultColor();
    private double LineThickness = 1;
    private bool ShowOverlays = true;
    private int DragPane = -1;
    private string DragMode = StringTable.GetString15();
    private int HoveredPointIndex = -1;
    private int SelectedPointIndex = -1;
    private readonly List<Point> MarkerPoints = new List<Point>();
    private readonly List<Line> MarkerLines = new List<Line>();
    private int FocusedPaneIndex = -1;
    /// <summary>
    /// The crop fractions all start at 0.8 of the volume extent.
    /// </summary>
    private double CropFractionAverage = 0.8;
    private double CropFractionX = 0.8;
    private double CropFractionY = 0.8;
    private double CropFractionZ = 0.8;
    private int MaxImageSize = 768;
    private bool isCropEditing = true;
    private readonly Rectangle[] PaneSelectionRects = new Rectangle[3];
    /// <summary>
    /// Indexed [pane, corner]; the corner order matches handleNames and handleCursors in
    /// RebuildPanes.
    /// </summary>
    private readonly Ellipse[,] PaneHandleDots = new Ellipse[3, 4];
    private readonly double[] PaneMinValues = new double[3];
    private readonly double[] PaneMaxValues = new double[3];
    private int CropDragPane = -1;
    private string CropDragHandle = StringTable.GetString15();
    /// <summary>
    /// One annotation list per pane, so annotations drawn in one pane stay with that pane.
    /// </summary>
    private readonly List<Annotation>[] PaneAnnotations = new List<Annotation>[]{new List<Annotation>(), new List<Annotation>(), new List<Annotation>()};
    private int AnnotationIndex = -1;
    private readonly HighlightTracker selectionHighlight = new HighlightTracker();
    private KeyBindingSettings keyBindings = KeyBindingSettings.Load();
    private readonly UndoBuffer undoBuffer = new UndoBuffer();
    /// <summary>
    /// These Saved* arrays mirror the per-pane arrays above, one slot per pane, alongside the
    /// scalar Saved* fields.
    /// </summary>
    private readonly double[] SavedPlaneOriginX = new double[3];
    private readonly double[] SavedPlaneOriginY = new double[3];
    private readonly double[] SavedPlaneOriginZ = new double[3];
    private readonly double[] SavedPaneZoom = new double[3];
    private readonly double[] SavedPanePanX = new double[3];
    private readonly double[] SavedPanePanY = new double[3];
    private readonly double[] SavedPaneAngle = new double[3];
    private readonly bool[] SavedPaneFlipH = new bool[3];
    private readonly bool[] SavedPaneFlipV = new bool[3];
    private readonly double[] SavedPaneCrosshairAngle = new double[3];
    private readonly List<(VolumeRenderWindow, Volume, EventHandler)> SyncedWindows = new List<(VolumeRenderWindow, Volume, EventHandler)>();
    /// <summary>
    /// All three parts start as NaN, which never compares equal to any point, including another
    /// NaN.
    /// </summary>
    private (double, double, double) LastSyncedWorldPoint = (double.NaN, double.NaN, double.NaN);
    private bool IsSyncEnabled = true;
    private int SyncedPaneIndex = -1;
    private bool isSyncingSliders; // set while the sliders are moved from code, so their handlers ignore it
    private bool reverseAxialDirection; // reverses the axial slider and wheel direction
    private Annotation selectedAnnotation; // the selected annotation
    private double SavedCrosshairY;
    private double SavedAxis0X;

    /// <summary>
    /// A negative syncFrame means no slice was requested, and primary only changes the title, the
    /// apply button text and which overlay elements are shown. SourceInitialized is subscribed
    /// before InitializeComponent. The colour swatch fill is set after it, once the named XAML
    /// elements exist.
    /// </summary>
    public MprWindow(Volume view, int syncFrame = -1, bool primary = false)
    {
        SourceInitialized += new EventHandler(this.OnSourceInitialized);
        InitializeComponent();
        LineThicknessMenu.SelectCurrentThickness(LayoutComboBox);
        LineThicknessMenu.AttachThicknessMenu(LayoutComboBox, new Action<double>(this.ReportSavedThickness));
        ColorSwatches.BuildSwatches(ButtonPanel, new RoutedEventHandler(this.PickColor), true);
        if (colorSwatch != null)
        {
            colorSwatch.Fill = new SolidColorBrush(OverlayColor);
        }
        Loaded += new RoutedEventHandler(this.OnLoaded);
        // The requested frame is passed through the new volume's ScaleToSourceZ and rounded to the
        // nearest integer, so it lands in the isotropic copy's slice range.
        volume = view.ToIsotropic();
        if (syncFrame >= 0)
        {
            syncFrame = (int)Math.Round(volume.ScaleToSourceZ(syncFrame));
        }
        // Reassigning the parameter makes every later read (DefaultWw, DefaultWl, Label, voxel
        // counts) use the isotropic copy.
        view = volume;
        // Orientation is treated as missing when the volume has no world geometry, or when the
        // dominant-axis label of its z direction equals one particular table string.
        lacksOrientation = !volume.HasWorldGeometry || ImageGeometry.DominantAxisLabel(volume.ZDirX, volume.ZDirY, volume.ZDirZ) == StringTable.ljt();

        (double, double, double) zAxis = TransformToWorld(0.0, 0.0, 1.0);
        (double, double, double) yAxis = TransformToWorld(0.0, 1.0, 0.0);
        AxisSignX = FormatDirection(zAxis.Item1, zAxis.Item2, zAxis.Item3) == StringTable.mil() ? 1 : -1;
        AxisSignY = FormatDirection(yAxis.Item1, yAxis.Item2, yAxis.Item3) == StringTable.mim() ? 1 : -1;
        IsPrimaryVolume = primary;
        windowWidth = view.DefaultWw;
        windowLevel = view.DefaultWl;
        // Without a label, the title is a localized generic text picked by the primary flag. With
        // a label, it is a prefix (also picked by the flag) followed by the label.
        TitleText.Text = string.IsNullOrWhiteSpace(view.Label)
            ? (IsPrimaryVolume ? Localizer.Choose(StringTable.mis(), StringTable.mit()) : Localizer.Choose(StringTable.miq(), StringTable.mir()))
            : (IsPrimaryVolume ? StringTable.mip() : StringTable.mio()) + view.Label;
        if (IsPrimaryVolume)
        {
            if (ApplyButton != null)
            {
                ApplyButton.Content = Localizer.Choose(StringTable.miu(), StringTable.miv());
            }
            HideOverlayElements();
        }
        // The centre is (N - 1) / 2. For example, 512 voxels gives 255.5, which is midway between
        // voxels 255 and 256.
        crosshairX = (view.VoxelCountX - 1) / 2.0;
        crosshairY = (view.VoxelCountY - 1) / 2.0;
        // The rescaled frame is clamped to [0, N - 1]. For an empty axis (N = 0), Math.Max keeps
        // the upper bound at 0, so Math.Clamp gets min 0 and max 0 instead of 0 and -1, which
        // would throw.
        crosshairZ = syncFrame >= 0 ? Math.Clamp(syncFrame, 0, Math.Max(0, view.VoxelCountZ - 1)) : (view.VoxelCountZ - 1) / 2.0;
        // RebuildPanes fills the per-pane arrays (borders, images, sliders), so it must run before
        // the per-pane render loop and before RefreshPaneBorders, which skips null borders.
        ComputeViewportSize();
        RebuildPanes();
        for (int pane = 0; pane < 3; pane++)
        {
            RenderPane(pane);
        }
        RefreshPaneBorders();
        ResetSlicePositions();
        UpdateFlipState();
        UpdateOverlayText();
        PostStatusText(Localizer.Choose(StringTable.miw(), StringTable.mix()));
        BeginFovSetup();
    }

    /// <summary>
    /// Builds one nested tree per pane. A Border holds a two-row grid: a title row, and a row
    /// holding the pane host plus an auto-width slider column. The host clips a grid that stacks
    /// the image-and-canvas layer under the handle canvas. Each pane gets a PaneView carrying its
    /// index, and its mouse events are routed through that object.
    /// </summary>
    private void RebuildPanes()
    {
        // Children and columns are cleared first, so running this again replaces every pane and
        // overwrites each slot in the per-pane arrays.
        PaneGrid.Children.Clear();
        PaneGrid.ColumnDefinitions.Clear();
        for (int i = 0; i < 3; i++)
        {
            PaneGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star),
            });
        }
        // Three equal star columns, one per pane, with each pane's border placed in column i.
        for (int i = 0; i < 3; i++)
        {
            PaneView pane = new()
            {
                owner = this,
            };
            // The border colour matches the inactive colour used in RefreshPaneBorders.
            Border border = new()
            {
                Margin = new Thickness(3.0),
                BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(42, 51, 68)),
                BorderThickness = new Thickness(1.0),
                Background = System.Windows.Media.Brushes.Black,
                ClipToBounds = true,
            };
            PaneBorders[i] = border;
            Grid grid = new();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.0, GridUnitType.Star) });
            TextBlock textBlock = new()
            {
                Text = PaneNames[i],
                Foreground = new SolidColorBrush(AccentColor),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Margin = new Thickness(8.0, 4.0, 8.0, 2.0),
            };
            PaneTitles[i] = textBlock;
            Grid.SetRow(textBlock, 0);
            grid.Children.Add(textBlock);
            Image image = new()
            {
                Stretch = Stretch.Uniform,
                SnapsToDevicePixels = true,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            PaneImages[i] = image;
            // This canvas lies over the image and ignores hit testing. The canvas2 handle layer
            // gets a Transparent (non-null) background, which in WPF makes its whole area receive
            // mouse input.
            Canvas canvas = new()
            {
                Background = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = false, // wheel/clicks fall through
            };
            pane.canvas = canvas;
            overlayCanvases[i] = pane.canvas;
            Grid grid2 = new()
            {
                Background = System.Windows.Media.Brushes.Black,
            };
            grid2.Children.Add(image);
            grid2.Children.Add(pane.canvas);
            PaneHosts[i] = grid2;
            Canvas canvas2 = new()
            {
                Background = System.Windows.Media.Brushes.Transparent,
            };
            pane.overlayCanvas = canvas2;
            PaneHandleCanvases[i] = pane.overlayCanvas;
            // The horizontal crosshair line uses the accent colour and the vertical line the
            // highlight colour.
            PaneHorizontalLines[i] = CreateCrosshairLine(AccentColor, 1.5);
            PaneVerticalLines[i] = CreateCrosshairLine(HighlightColor, 1.5);
            // These handles lie along the thin visible crosshair lines, invisible but 16 px wide,
            // so the lines can be grabbed without pixel precision.
            PaneHorizontalHandles[i] = new Line
            {
                Stroke = System.Windows.Media.Brushes.Transparent,
                StrokeThickness = 16.0,
                IsHitTestVisible = true,
            };
            PaneVerticalHandles[i] = new Line
            {
                Stroke = System.Windows.Media.Brushes.Transparent,
                StrokeThickness = 16.0,
                IsHitTestVisible = true,
            };
            PaneCenterDots[i] = new Ellipse
            {
                Width = 10.0,
                Height = 10.0,
                Stroke = new SolidColorBrush(AccentColor),
                StrokeThickness = 1.5,
                Fill = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = false, // the hit ring underneath takes the clicks
            };
            PaneCenterRings[i] = new Ellipse
            {
                Width = 48.0,
                Height = 48.0,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 0, 0, 0)), // near-invisible: the whole ring is grabbable
                Stroke = System.Windows.Media.Brushes.Transparent,
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.Cross,
            };
            // A translucent red rectangle that takes press, move and release events through the
            // pane object; its four corner dots are created below.
            PaneSelectionRects[i] = new Rectangle
            {
                Stroke = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 51, 51)),
                StrokeThickness = 2.5,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 255, 51, 51)),
                IsHitTestVisible = true,
                Cursor = System.Windows.Input.Cursors.SizeAll,
                Visibility = Visibility.Visible,
            };
            pane.ViewIndex = i;
            PaneSelectionRects[i].MouseLeftButtonDown += new MouseButtonEventHandler(pane.OnPressed);
            PaneSelectionRects[i].MouseMove += new MouseEventHandler(pane.OnDragMoved);
            PaneSelectionRects[i].MouseLeftButtonUp += new MouseButtonEventHandler(pane.OnReleased);
            pane.overlayCanvas.Children.Add(PaneSelectionRects[i]);
            // Paired by index with handleCursors: corners 0 and 3 get the NW-SE resize cursor, and
            // corners 1 and 2 the NE-SW one.
            string[] handleNames = new string[]
            {
                StringTable.GetString1098(),
                StringTable.GetString1099(),
                StringTable.GetString1100(),
                StringTable.GetString1101(),
            };
            System.Windows.Input.Cursor[] handleCursors =
            [
                System.Windows.Input.Cursors.SizeNWSE,
                System.Windows.Input.Cursors.SizeNESW,
                System.Windows.Input.Cursors.SizeNESW,
                System.Windows.Input.Cursors.SizeNWSE,
            ];
            // Each corner dot gets its own HandleView for its tool name on button-down. The ??=
            // operators create the move and release delegates once per pane and store them on the
            // PaneView, so all four dots share the same two handler instances.
            for (int corner = 0; corner < 4; corner++)
            {
                HandleView handle = new()
                {
                    parent = pane,
                };
                Ellipse dot = new()
                {
                    Width = 14.0,
                    Height = 14.0,
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 68, 68)),
                    Stroke = System.Windows.Media.Brushes.White,
                    StrokeThickness = 1.5,
                    IsHitTestVisible = true,
                    Cursor = handleCursors[corner],
                    Visibility = Visibility.Visible,
                };
                handle.toolName = handleNames[corner];
                dot.MouseLeftButtonDown += new MouseButtonEventHandler(handle.OnToolButtonDown);
                dot.MouseMove += handle.parent.mouseMoveHandler ??= new MouseEventHandler(handle.parent.OnDragMovedAlt);
                dot.MouseLeftButtonUp += handle.parent.mouseUpHandler ??= new MouseButtonEventHandler(handle.parent.OnReleasedAlt);
                PaneHandleDots[i, corner] = dot;
                handle.parent.overlayCanvas.Children.Add(dot);
            }
            // Add order sets drawing order, with later children on top. The selection rectangle
            // and corner dots sit below the crosshair hit handles and lines. The centre ring sits
            // below the non-hit-testable dot, and the edge labels sit above everything else.
            pane.overlayCanvas.Children.Add(PaneHorizontalHandles[i]);
            pane.overlayCanvas.Children.Add(PaneVerticalHandles[i]);
            pane.overlayCanvas.Children.Add(PaneHorizontalLines[i]);
            pane.overlayCanvas.Children.Add(PaneVerticalLines[i]);
            pane.overlayCanvas.Children.Add(PaneCenterRings[i]);
            pane.overlayCanvas.Children.Add(PaneCenterDots[i]);
            // ViewIndex, TargetIndex and sliceIndex are all set to the same pane index i.
            pane.TargetIndex = i;
            PaneCenterRings[i].MouseLeftButtonDown += new MouseButtonEventHandler(pane.OnLeftPressed);
            PaneHorizontalHandles[i].MouseLeftButtonDown += new MouseButtonEventHandler(pane.OnRightPressed);
            PaneVerticalHandles[i].MouseLeftButtonDown += new MouseButtonEventHandler(pane.OnRightPressed);
            PaneTopLabels[i] = CreateOverlayLabel();
            PaneBottomLabels[i] = CreateOverlayLabel();
            PaneLeftLabels[i] = CreateOverlayLabel();
            PaneRightLabels[i] = CreateOverlayLabel();
            pane.overlayCanvas.Children.Add(PaneTopLabels[i]);
            pane.overlayCanvas.Children.Add(PaneBottomLabels[i]);
            pane.overlayCanvas.Children.Add(PaneLeftLabels[i]);
            pane.overlayCanvas.Children.Add(PaneRightLabels[i]);
            pane.host = new Border
            {
                Background = System.Windows.Media.Brushes.Black,
                ClipToBounds = true,
            };
            Grid grid3 = new();
            grid3.Children.Add(grid2);
            grid3.Children.Add(pane.overlayCanvas);
            pane.host.Child = grid3;
            PaneClippers[i] = pane.host;
            pane.sliceIndex = i;
            pane.isPending = false;
            // In WPF, LayoutUpdated fires after any layout pass in the visual tree, not only one
            // that touches this host. SizeChanged fires when this host's own size changes.
            pane.host.LayoutUpdated += new EventHandler(pane.OnTick);
            pane.host.SizeChanged += new SizeChangedEventHandler(pane.OnSizeChanged);
            pane.host.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(pane.OnPreviewLeftDown);
            pane.host.MouseRightButtonDown += new MouseButtonEventHandler(pane.OnPreviewRightDown);
            // PreviewMouseDown runs for every mouse button before child elements see the press.
            // MouseLeave goes to the window's handler rather than to the pane object.
            pane.host.PreviewMouseDown += new MouseButtonEventHandler(pane.OnPreviewMiddleDown);
            pane.host.MouseMove += new MouseEventHandler(pane.OnPreviewMouseMove);
            pane.host.MouseLeave += new MouseEventHandler(this.OnPointerMoved);
            pane.host.MouseLeftButtonUp += new MouseButtonEventHandler(pane.OnSliceRelease);
            pane.host.MouseRightButtonUp += new MouseButtonEventHandler(pane.OnClickRelease);
            pane.host.PreviewMouseWheel += new MouseWheelEventHandler(pane.OnMouseWheel);
            // The host takes the remaining width and the slider only as much width as it needs.
            Grid grid4 = new();
            grid4.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1.0, GridUnitType.Star),
            });
            grid4.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            Grid.SetColumn(pane.host, 0);
            Slider slider = CreatePaneSlider(pane.sliceIndex);
            PaneSliders[i] = slider;
            Grid.SetColumn(slider, 1);
            grid4.Children.Add(pane.host);
            grid4.Children.Add(slider);
            Grid.SetRow(grid4, 1);
            grid.Children.Add(grid4);
            border.Child = grid;
            Grid.SetColumn(border, i);
            PaneGrid.Children.Add(border);
        }
    }

    /// <summary>
    /// Records the active pane and redraws all borders so that only that pane is highlighted.
    /// </summary>
    private void SetActivePane(int i)
    {
        ActivePaneIndex = i;
        RefreshPaneBorders();
    }

    /// <summary>
    /// The active pane gets a 2 px accent border, and the others get the 1 px grey colour used at
    /// build time. Null entries are skipped, so this is harmless before the panes exist.
    /// </summary>
    private void RefreshPaneBorders()
    {
        for (int i = 0; i < 3; i++)
        {
            if (PaneBorders[i] != null)
            {
                bool active = i == ActivePaneIndex;
                PaneBorders[i].BorderBrush = new SolidColorBrush(active ? AccentColor : System.Windows.Media.Color.FromRgb(42, 51, 68));
                PaneBorders[i].BorderThickness = new Thickness(active ? 2 : 1);
            }
        }
    }

    /// <summary>
    /// The lines ignore hit testing, so clicks reach the wide transparent handles placed over them.
    /// </summary>
    private static Line CreateCrosshairLine(System.Windows.Media.Color stroke, double thickness)
    {
        Line line = new()
        {
            Stroke = new SolidColorBrush(stroke),
            StrokeThickness = thickness,
            IsHitTestVisible = false,
            Opacity = 0.95,
        };
        return line;
    }

    /// <summary>
    /// Starts from the pane's base axes. If the pane's crosshair angle is not within 1e-9 of zero,
    /// both in-plane axes are rotated about the pane normal. The angle is negated and multiplied by
    /// the frame's handedness, so the rotation has the same sense relative to the u-to-v turn
    /// whether (u, v, n) is right- or left-handed.
    /// </summary>
    private void GetPlaneTransform(int pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz)
    {
        GetPlaneAxes(pane, out ux, out uy, out uz, out vx, out vy, out vz);
        double rotation = PaneCrosshairAngle[pane];
        if (Math.Abs(rotation) < 1e-09)
        {
            return;
        }
        GetPlaneNormal(pane, out double nx, out double ny, out double nz);
        double angle = -GetPlaneFacing(pane) * rotation;
        RotateAboutAxis(ref ux, ref uy, ref uz, nx, ny, nz, angle);
        RotateAboutAxis(ref vx, ref vy, ref vz, nx, ny, nz, angle);
    }

    /// <summary>
    /// Returns the sign of the triple product (u × v) · n, with zero counting as +1. With the
    /// identity frame and both signs at -1, pane 0 gives (0,0,1)·(0,0,1) = +1. Pane 1 has u =
    /// (0,0,-1), v = (0,-1,0) and n = (1,0,0), so u × v = (-1,0,0) and the result is -1.
    /// </summary>
    private double GetPlaneFacing(int pane)
    {
        GetPlaneAxes(pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz);
        GetPlaneNormal(pane, out double nx, out double ny, out double nz);
        return (uy * vz - uz * vy) * nx + (uz * vx - ux * vz) * ny + (ux * vy - uy * vx) * nz < 0.0 ? -1 : 1;
    }

    /// <summary>
    /// Pane 0 spans Axis0 and Axis1. Pane 1 spans the sign-scaled Axis2 and Axis1. Every other
    /// index, including 2, spans Axis0 and negated Axis2, so an out-of-range pane silently gets
    /// pane 2's axes.
    /// </summary>
    private void GetPlaneAxes(int pane, out double ux, out double uy, out double uz, out double vx, out double vy, out double vz)
    {
        switch (pane)
        {
            case 0:
                ux = Axis0X;
                uy = Axis0Y;
                uz = Axis0Z;
                vx = Axis1X;
                vy = Axis1Y;
                vz = Axis1Z;
                return;
            case 1:
                ux = AxisSignX * Axis2X;
                uy = AxisSignX * Axis2Y;
                uz = AxisSignX * Axis2Z;
                vx = AxisSignY * Axis1X;
                vy = AxisSignY * Axis1Y;
                vz = AxisSignY * Axis1Z;
                return;
            default:
                ux = Axis0X;
                uy = Axis0Y;
                uz = Axis0Z;
                vx = -Axis2X;
                vy = -Axis2Y;
                vz = -Axis2Z;
                return;
        }
    }

    /// <summary>
    /// Each normal is the one axis missing from that pane's in-plane pair in GetPlaneAxes. Every
    /// index other than 0 and 1 gets Axis1, matching the default case there.
    /// </summary>
    private void GetPlaneNormal(int pane, out double nx, out double ny, out double nz)
    {
        switch (pane)
        {
            case 0:
                nx = Axis2X;
                ny = Axis2Y;
                nz = Axis2Z;
                return;
            case 1:
                nx = Axis0X;
                ny = Axis0Y;
                nz = Axis0Z;
                return;
            default:
                nx = Axis1X;
                ny = Axis1Y;
                nz = Axis1Z;
                return;
        }
    }

    /// <summary>
    /// The crosshair is projected onto the pane normal and rounded with Math.Round's default
    /// half-to-even rule. With the identity frame, pane 0 at crosshairZ 127.5 shows 128, but 126.5
    /// shows 126.
    /// </summary>
    private string FormatSliceIndex(int pane)
    {
        GetPlaneNormal(pane, out double nx, out double ny, out double nz);
        return ((int)Math.Round(crosshairX * nx + crosshairY * ny + crosshairZ * nz)).ToString();
    }
}

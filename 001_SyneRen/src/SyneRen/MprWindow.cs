/*
 * Builds the MPR window's whole visual tree in code and routes keyboard, toolbar and per-pane
 * mouse input to the window's viewing, measuring and crop actions. InitializeComponent fills a
 * DockPanel with a toolbar, a footer, an overlay row, a sidebar and the pane grid, and
 * OnPreviewKeyDown maps shortcuts onto the same handlers the buttons call. Behaviour depends on
 * state held elsewhere in the class, chiefly phase, activeTool, keyBindings and the drag fields
 * that PaneView writes on its owner. PaneView holds one pane's canvases and defers its relayout
 * through the dispatcher, so size changes that arrive before the queued redraw runs lead to a
 * single relayout.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class MprWindow : Window
{
    /// <summary>
    /// AccentColor, HighlightColor and TertiaryColor alias these three by role; static readonly
    /// fields initialise in textual order, so the aliases must stay below the colours they read or
    /// they would get the default colour.
    /// </summary>
    private static readonly Color OrangeAccent = Color.FromRgb(255, 179, 128);
    private static readonly Color CyanAccent = Color.FromRgb(34, 211, 238);
    private static readonly Color LimeAccent = Color.FromRgb(217, 236, 92);
    private static readonly Color AccentColor = LimeAccent;
    private static readonly Color HighlightColor = CyanAccent;
    private static readonly Color TertiaryColor = OrangeAccent;

    // Elements built by InitializeComponent (the window has no XAML).
    private StackPanel ToolbarPanel, ModePanel, SliceControlPanel, FooterPanel;
    private TextBlock TitleText, StatusText, HintText, FooterText;
    /// <summary>
    /// What each button does is set by the handler passed to AddButton in InitializeComponent, not
    /// by its name; for example PlayButton runs FlipHorizontal and NextSliceButton runs
    /// RestoreUndoState.
    /// </summary>
    private Button ViewButton1, ViewButton2, RotateLeftButton, RotateRightButton, FlipButton, ResetViewButton, ViewButton7, InvertButton, SaveButton, ExportButton;
    private Button ModeButton, OrientationAxialButton, OrientationCoronalButton, OrientationSagittalButton, PlayButton, PauseButton, NextSliceButton, PreviousSliceButton;
    private Button HelpButton, MenuButton, ApplyButton, CancelButton, ConfirmButton, ClearButton;
    private Ellipse colorSwatch;
    private WrapPanel ButtonPanel;
    private Popup ToolPopup;
    private ComboBox LayoutComboBox, SliceComboBox;
    private Border OverlayBorder, SidebarBorder;
    private Grid PaneGrid;

    /// <summary>
    /// The componentsBuilt guard makes a second call return without adding handlers or elements
    /// twice. Tool buttons carry a Tag and share OnToolButtonClick, while the others get their own
    /// handler and no Tag. SliceComboBox gets its SelectedIndex before SelectionChanged is
    /// attached, so the initial pick does not run OnRenderSizeChanged. PaneGrid is added to the
    /// DockPanel last with no Dock setting, so under DockPanel's default LastChildFill it takes the
    /// space the docked bars leave; a child added after it would take that place instead.
    /// </summary>
    public void InitializeComponent()
    {
        if (componentsBuilt)
            return;
        componentsBuilt = true;

        PreviewKeyDown += OnPreviewKeyDown;

        // Toolbar: title, view buttons, colour picker, layout and orientation controls.
        ToolbarPanel = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(ToolbarPanel, Dock.Top);
        TitleText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        ToolbarPanel.Children.Add(TitleText);
        ViewButton1 = AddButton(ToolbarPanel, OnToolButtonClick, nameof(ViewButton1), nameof(Tool.Select));
        ViewButton2 = AddButton(ToolbarPanel, OnToolButtonClick, nameof(ViewButton2), StringTable.GetString957());
        RotateLeftButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(RotateLeftButton), StringTable.GetString966());
        RotateRightButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(RotateRightButton), StringTable.GetString1221());
        FlipButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(FlipButton), StringTable.GetString1222());
        ResetViewButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(ResetViewButton), StringTable.GetString943());
        ViewButton7 = AddButton(ToolbarPanel, OnToolButtonClick, nameof(ViewButton7), StringTable.GetString945());
        InvertButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(InvertButton), StringTable.GetString597());
        SaveButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(SaveButton), StringTable.GetString596());
        ExportButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(ExportButton), StringTable.GetString949());

        ModePanel = new StackPanel { Orientation = Orientation.Horizontal };
        ModeButton = AddButton(ModePanel, OpenColorPopup, nameof(ModeButton));
        colorSwatch = new Ellipse { Width = 12, Height = 12 };
        ModeButton.Content = colorSwatch;
        ButtonPanel = new WrapPanel();
        ToolPopup = new Popup { Child = ButtonPanel };
        ModePanel.Children.Add(ToolPopup);
        ToolbarPanel.Children.Add(ModePanel);

        LayoutComboBox = new ComboBox { Name = nameof(LayoutComboBox) };
        foreach (double thickness in new[] { 0.5, 1.0, 1.5, 2.0, 3.0 })
            LayoutComboBox.Items.Add(new ComboBoxItem { Content = thickness.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        LayoutComboBox.SelectionChanged += OnLineThicknessChanged;
        ToolbarPanel.Children.Add(LayoutComboBox);
        OrientationAxialButton = AddButton(ToolbarPanel, OnToolButtonClick, nameof(OrientationAxialButton), StringTable.GetString1223());
        OrientationCoronalButton = AddButton(ToolbarPanel, RotateClockwise, nameof(OrientationCoronalButton));
        OrientationSagittalButton = AddButton(ToolbarPanel, RotateCounterClockwise, nameof(OrientationSagittalButton));
        PlayButton = AddButton(ToolbarPanel, FlipHorizontal, nameof(PlayButton));
        PauseButton = AddButton(ToolbarPanel, FlipVertical, nameof(PauseButton));
        NextSliceButton = AddButton(ToolbarPanel, RestoreUndoState, nameof(NextSliceButton));
        PreviousSliceButton = AddButton(ToolbarPanel, ResetAll, nameof(PreviousSliceButton));

        SliceControlPanel = new StackPanel { Orientation = Orientation.Horizontal };
        SliceComboBox = new ComboBox { Name = nameof(SliceComboBox) };
        foreach (int size in new[] { 256, 512, 768, 1024, 1536 })
            SliceComboBox.Items.Add(new ComboBoxItem { Content = size });
        SliceComboBox.SelectedIndex = 2; // MaxImageSize starts at 768
        SliceComboBox.SelectionChanged += OnRenderSizeChanged;
        SliceControlPanel.Children.Add(SliceComboBox);
        ToolbarPanel.Children.Add(SliceControlPanel);

        // Footer: window presets, reference lines, status and crop toggle.
        FooterPanel = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(FooterPanel, Dock.Bottom);
        AddButton(FooterPanel, ApplySoftTissueWindow);
        AddButton(FooterPanel, ApplyBoneWindow);
        AddButton(FooterPanel, ApplyLungWindow);
        HelpButton = AddButton(FooterPanel, ToggleReferenceLines, nameof(HelpButton));
        StatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        FooterPanel.Children.Add(StatusText);
        MenuButton = AddButton(FooterPanel, ToggleCropMode, nameof(MenuButton));

        var overlayRow = new StackPanel { Orientation = Orientation.Horizontal };
        ApplyButton = AddButton(overlayRow, ResetToReadyState, nameof(ApplyButton));
        CancelButton = AddButton(overlayRow, OnResetViewClick, nameof(CancelButton));
        ConfirmButton = AddButton(overlayRow, ToggleVrCursorSync, nameof(ConfirmButton));
        HintText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        overlayRow.Children.Add(HintText);
        ClearButton = AddButton(overlayRow, OnSettingsClick, nameof(ClearButton));
        OverlayBorder = new Border { Child = overlayRow };
        DockPanel.SetDock(OverlayBorder, Dock.Top);

        FooterText = new TextBlock();
        SidebarBorder = new Border { Child = FooterText };
        DockPanel.SetDock(SidebarBorder, Dock.Right);

        PaneGrid = new Grid();

        var root = new DockPanel();
        root.Children.Add(ToolbarPanel);
        root.Children.Add(FooterPanel);
        root.Children.Add(OverlayBorder);
        root.Children.Add(SidebarBorder);
        root.Children.Add(PaneGrid);
        Content = root;

        // OnToolButtonClick picks the tool by the button's Tag.
        static Button AddButton(Panel parent, RoutedEventHandler click, string name = null, string tag = null)
        {
            // The caption is the button's tool tag, else its name, else its handler's name.
            var button = new Button { Name = name ?? string.Empty, Tag = tag, Content = tag ?? name ?? click.Method.Name };
            button.Click += click;
            parent.Children.Add(button);
            return button;
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match handles the key and returns, so an earlier
    /// binding wins over a later one that shares the same key.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // While a coordinate entry is open or a TextBox has focus, every key is left for the text
        // input, including Delete and digits.
        if (CoordinateInput != null || Keyboard.FocusedElement is TextBox)
            return;

        // With a modifier held or no annotation selected, Delete and Backspace fall through and
        // may still match a binding further down.
        if (e.Key == Key.Delete || e.Key == Key.Back)
        {
            if (Keyboard.Modifiers == ModifierKeys.None && selectedAnnotation != null)
            {
                DeleteSelectedShape();
                e.Handled = true;
                return;
            }
        }

        // Slice stepping only while idle and not inside a drop-down or menu.
        bool stepKey = phase == MprPhase.Ready && Keyboard.Modifiers == ModifierKeys.None
            && !(Keyboard.FocusedElement is ComboBox or ComboBoxItem or MenuItem)
            && (e.Key is Key.PageUp or Key.PageDown or Key.Up or Key.Down);
        if (stepKey)
        {
            // The second argument is true for PageUp and Up, so those step one way and PageDown
            // and Down the other.
            ScrollSlice(ActivePaneIndex, e.Key == Key.PageUp || e.Key == Key.Up);
            e.Handled = true;
            return;
        }

        // Taken once so every comparison below uses the same binding set.
        KeyBindingSettings keys = keyBindings;

        // Transient overlays are cleared before the tool changes, so none drawn for the old tool
        // linger under the new one.
        void SwitchTool(Tool tool)
        {
            ClearAllTransientOverlays();
            activeTool = tool;
            UpdateToolButtons();
        }

        if (ViewerPreferences.MatchesShortcut(e, keys.Undo) || (e.Key == Key.Z && Keyboard.Modifiers == ModifierKeys.Control))
        {
            // Undo returns false when the buffer has nothing to undo, and only then is the empty
            // message shown.
            if (!undoBuffer.Undo())
                PostStatusText(Localizer.Choose(StringTable.UndoEmptyMessage(), StringTable.UndoEmptyMessageAlt()));
            e.Handled = true;
            return;
        }
        // Keys 7, 8 and 9 export panes 0, 1 and 2, and 0 passes -1 for all panes; these digit
        // fallbacks work whatever the stored bindings are.
        if (ViewerPreferences.MatchesShortcut(e, keys.CaptureLayout1) || e.Key == Key.D7 || e.Key == Key.NumPad7)
        {
            ExportSlice(0);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.CaptureLayout2) || e.Key == Key.D8 || e.Key == Key.NumPad8)
        {
            ExportSlice(1);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.CaptureLayout3) || e.Key == Key.D9 || e.Key == Key.NumPad9)
        {
            ExportSlice(2);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.CaptureLayoutAll) || e.Key == Key.D0 || e.Key == Key.NumPad0)
        {
            ExportSlice(-1);
            e.Handled = true;
            return;
        }
        // Close and Settings are tested before the phase gate below, so they work in every phase.
        if (ViewerPreferences.MatchesShortcut(e, keys.Close))
        {
            Close();
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.Settings))
        {
            OnSettingsClick(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        // Outside Ready, tool shortcuts are swallowed with a message; Zoom is not in this list and
        // can still be chosen further down.
        if (phase != MprPhase.Ready)
        {
            if (ViewerPreferences.MatchesShortcut(e, keys.ToolLength) || ViewerPreferences.MatchesShortcut(e, keys.ToolEllipse)
                || ViewerPreferences.MatchesShortcut(e, keys.ToolAngle) || ViewerPreferences.MatchesShortcut(e, keys.ToolArrow)
                || ViewerPreferences.MatchesShortcut(e, keys.ToolText) || ViewerPreferences.MatchesShortcut(e, keys.ToolPan)
                || ViewerPreferences.MatchesShortcut(e, keys.ToolSelect) || ViewerPreferences.MatchesShortcut(e, keys.ToolRotate3d)
                || ViewerPreferences.MatchesShortcut(e, keys.ToolRot2d))
            {
                PostStatusText(Localizer.Choose(StringTable.ToolsLockedMessage(), StringTable.ToolsLockedMessageAlt()));
                e.Handled = true;
                return;
            }
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolLength))
        {
            SwitchTool(Tool.Length);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolEllipse))
        {
            SwitchTool(Tool.Ellipse);
            PostStatusText(Localizer.Choose(StringTable.EllipseToolHint(), StringTable.EllipseToolHintAlt()));
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolAngle))
        {
            SwitchTool(Tool.Angle);
            PostStatusText(Localizer.Choose(StringTable.AngleToolHint(), StringTable.AngleToolHintAlt()));
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolArrow))
        {
            SwitchTool(Tool.Arrow);
            PostStatusText(Localizer.Choose(StringTable.ArrowToolHint(), StringTable.ArrowToolHintAlt()));
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolText))
        {
            SwitchTool(Tool.Text);
            PostStatusText(Localizer.Choose(StringTable.TextToolHint(), StringTable.TextToolHintAlt()));
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolPan))
        {
            SwitchTool(Tool.Pan);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolRotate3d))
        {
            SwitchTool(Tool.Rotate);
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolRot2d))
        {
            SwitchTool(Tool.Rot2d);
            PostStatusText(Localizer.Choose(StringTable.Rot2dToolHint(), StringTable.Rot2dToolHintAlt()));
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolSelect))
        {
            SwitchTool(Tool.Select);
            e.Handled = true;
            return;
        }
        // ResetFull and Reset both run ResetAll, while ResetPartial runs RestoreUndoState.
        if (ViewerPreferences.MatchesShortcut(e, keys.ResetFull) || ViewerPreferences.MatchesShortcut(e, keys.Reset))
        {
            ResetAll(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ResetPartial))
        {
            RestoreUndoState(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.ToolZoom))
        {
            // Zoom is set directly rather than through SwitchTool, so transient overlays are not
            // cleared here.
            activeTool = Tool.Zoom;
            UpdateToolButtons();
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.FovToggle))
        {
            ToggleCropMode(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.RefLines))
        {
            ToggleReferenceLines(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.VrCursor))
        {
            // With no synced volume window the key only posts a message.
            if (SyncedWindows.Count > 0)
                ToggleVrCursorSync(this, new RoutedEventArgs());
            else
                PostStatusText(Localizer.Choose(StringTable.NoVolumeWindowMessage(), StringTable.NoVolumeWindowMessageAlt()));
            e.Handled = true;
            return;
        }
        // Outside FovSetup this key is not consumed here and can still match a rotate, flip or
        // window binding below.
        if (ViewerPreferences.MatchesShortcut(e, keys.FovConfirm) && phase == MprPhase.FovSetup)
        {
            ResetToReadyState(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.RotateCw))
        {
            RotateClockwise(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.RotateCcw))
        {
            RotateCounterClockwise(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.FlipH))
        {
            FlipHorizontal(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.FlipV))
        {
            FlipVertical(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.WindowSoft))
        {
            ApplySoftTissueWindow(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.WindowBone))
        {
            ApplyBoneWindow(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
        if (ViewerPreferences.MatchesShortcut(e, keys.WindowLung))
        {
            ApplyLungWindow(this, new RoutedEventArgs());
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// The dialog is modal; only a true result reloads bindings, toolbar layout and colour, so
    /// cancelling leaves the window as it was.
    /// </summary>
    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        var settingsWindow = new MprSettingsWindow(keyBindings, StringTable.MprKind());
        settingsWindow.Owner = this;

        // Seed the stored toolbar layout from the live toolbar when it is empty or outdated.
        LayoutSettings layout = LayoutSettings.Load();
        // The stored layout is rebuilt from the live toolbar when it is empty or any item Id
        // starts with MenuIdPrefix, and saved before the dialog reads it.
        if (layout.Mpr.Count == 0 || layout.Mpr.Any(item => item.Id.StartsWith(StringTable.MenuIdPrefix(), StringComparison.Ordinal)))
        {
            layout.Mpr = LayoutSettings.ReadLayout(ToolbarPanel);
            layout.Save();
        }

        if (settingsWindow.ShowDialog() == true)
        {
            // Bindings and layout are read back from storage, not from the dialog object.
            keyBindings = KeyBindingSettings.Load();
            LayoutSettings.ApplyLayout(ToolbarPanel, LayoutSettings.Load().Mpr);
            // The default colour is reapplied only when colours are not kept per tool; otherwise
            // OverlayColor and the swatch stay as they are.
            if (!ColorStore.PerTool)
            {
                OverlayColor = ColorSettings.GetDefaultColor();
                if (colorSwatch != null)
                    colorSwatch.Fill = new SolidColorBrush(OverlayColor);
            }
            UpdateToolButtons();
            PostStatusText(Localizer.Choose(StringTable.SettingsAppliedMessage(), StringTable.SettingsAppliedMessageAlt()));
        }
    }

    private void OnResetViewClick(object sender, RoutedEventArgs e)
    {
        // Outside Ready only a message is posted and no volume window opens.
        if (phase != MprPhase.Ready)
        {
            PostStatusText(Localizer.Choose(StringTable.ResetUnavailableMessage(), StringTable.ResetUnavailableMessageAlt()));
            return;
        }
        OpenVolumeRenderWindow();
    }

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        WindowHelper.ApplyDarkMode(this);
    }

    private void ReportSavedThickness(double thickness)
    {
        // The primary text wraps the value in prefix and suffix while the secondary has no suffix;
        // both use the same ZoomFormat, and Localizer.Choose picks one of them.
        string primary = StringTable.ZoomLabelPrefix() + thickness.ToString(StringTable.ZoomFormat()) + StringTable.ZoomLabelSuffix();
        string secondary = StringTable.ZoomLabelPrefixAlt() + thickness.ToString(StringTable.ZoomFormat());
        PostStatusText(Localizer.Choose(primary, secondary));
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // For the primary volume the overlay elements are hidden and the toolbar is not synced to
        // the stored MprLayoutKey layout.
        if (IsPrimaryVolume)
        {
            HideOverlayElements();
            return;
        }
        LayoutSettings.SyncPanel(ToolbarPanel, StringTable.MprLayoutKey());
    }

    internal static TextBlock CreateOverlayLabel()
    {
        // IsHitTestVisible is false, so clicks pass through the label to the pane below.
        return new TextBlock
        {
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(245, 215, 110)),
            IsHitTestVisible = false
        };
    }

    private void OnPointerMoved(object sender, MouseEventArgs e)
    {
        // Any pointer move removes the crosshair overlay.
        RemoveCrosshairOverlay();
    }

    private void EnableHitTesting()
    {
        // Covers three panes with four handle dots each; null slots are skipped, so this is safe
        // to call before every pane is built.
        for (int pane = 0; pane < 3; pane++)
        {
            if (PaneSelectionRects[pane] != null)
                PaneSelectionRects[pane].IsHitTestVisible = true;
            for (int handle = 0; handle < 4; handle++)
            {
                if (PaneHandleDots[pane, handle] != null)
                    PaneHandleDots[pane, handle].IsHitTestVisible = true;
            }
        }
        RefreshAllPaneOverlays();
    }

    private void RefreshLayout()
    {
        UpdateOverlayText();
    }

    internal static void HideElement(FrameworkElement element)
    {
        if (element != null)
            element.Visibility = Visibility.Collapsed;
    }

    internal static int IndexOfLargestAbs(double x, double y, double z)
    {
        // Ties go to the lower index: (1, -1, 0.5) gives 0, and (0.2, 0.7, -0.7) gives 1 because
        // |y| >= |z|.
        if (Math.Abs(x) >= Math.Abs(y) && Math.Abs(x) >= Math.Abs(z))
            return 0;
        return Math.Abs(y) >= Math.Abs(z) ? 1 : 2;
    }

    private void AdjustCropFraction(int axis, double delta)
    {
        // Axis 0 is X and axis 1 is Y, and any other index falls to Z. Each value is clamped
        // to the range 0.15 to 1.0, so the crop box never collapses.
        if (axis == 0)
        {
            // Example: CropFractionX 0.2 with delta -0.1 gives 0.15, not 0.1; 0.95 with delta 0.1
            // gives 1.0.
            CropFractionX = Math.Clamp(CropFractionX + delta, 0.15, 1.0);
            return;
        }
        if (axis == 1)
        {
            CropFractionY = Math.Clamp(CropFractionY + delta, 0.15, 1.0);
            return;
        }
        CropFractionZ = Math.Clamp(CropFractionZ + delta, 0.15, 1.0);
    }

    internal static double MeasureTextWidth(TextBlock text)
    {
        // Measuring with unbounded space yields the text's natural unwrapped width without an
        // arrange pass.
        text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return text.DesiredSize.Width;
    }

    internal static void SetButtonActive(Button button, bool active)
    {
        // A null button is ignored.
        if (button == null)
            return;
        // Active gives bold text, a blue fill and a 2-pixel light blue border; inactive gives
        // normal weight, dark grey and a 1-pixel border. Fresh brushes are made on each call.
        button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
        button.Background = new SolidColorBrush(active ? Color.FromRgb(42, 77, 134) : Color.FromRgb(42, 42, 42));
        button.BorderBrush = new SolidColorBrush(active ? Color.FromRgb(106, 164, 240) : Color.FromRgb(58, 58, 58));
        button.BorderThickness = new Thickness(active ? 2 : 1);
        button.Foreground = Brushes.White;
    }

    private void RefreshAndRedraw()
    {
        // Overlay text is updated before the pane overlays are redrawn.
        UpdateOverlayText();
        RefreshAllPaneOverlays();
    }

    private sealed class Annotation
    {
        public string Caption = StringTable.GetString15();
        public double Opacity = 0.5;
        /// <summary>
        /// Holds the UI elements that together draw one annotation.
        /// </summary>
        public readonly System.Collections.Generic.List<UIElement> Elements = new();
    }

    private sealed partial class PaneView
    {
        /// <summary>
        /// ViewIndex is what drag and release handlers compare and pass on, while TargetIndex is
        /// the pane that left and right presses activate and drag.
        /// </summary>
        public int ViewIndex;
        public int TargetIndex;
        /// <summary>
        /// Set by OnSizeChanged and cleared by the first Redraw or OnTick, so later queued calls do
        /// nothing until the next size change.
        /// </summary>
        public bool isPending;
        public int sliceIndex;
        public Canvas canvas;
        public Border host;
        public Canvas overlayCanvas;
        public MprWindow owner;
        public MouseEventHandler mouseMoveHandler;
        public MouseButtonEventHandler mouseUpHandler;
        public Action redrawAction;

        internal void OnPressed(object sender, MouseButtonEventArgs e)
        {
            // Starts a panel drag for this pane with the mode string from
            // StringTable.GetString1123.
            owner.BeginPanelDrag(ViewIndex, e, StringTable.GetString1123());
        }

        internal void OnDragMoved(object sender, MouseEventArgs e)
        {
            // Only the pane that owns the current crop drag forwards moves; others ignore them.
            if (owner.CropDragPane == ViewIndex)
                owner.HandlePanelMouseMove(ViewIndex, e);
        }

        internal void OnReleased(object sender, MouseButtonEventArgs e)
        {
            // Called on release to release capture for this pane.
            owner.ReleaseCapture(ViewIndex);
        }

        internal void OnDragMovedAlt(object sender, MouseEventArgs e)
        {
            if (owner.CropDragPane == ViewIndex)
                owner.HandlePanelMouseMove(ViewIndex, e);
        }

        internal void OnReleasedAlt(object sender, MouseButtonEventArgs e)
        {
            owner.ReleaseCapture(ViewIndex);
        }

        internal void OnLeftPressed(object sender, MouseButtonEventArgs e)
        {
            // The pane becomes active before the crop-editing and tool checks, so a rejected click still
            // changes the active pane.
            owner.SetActivePane(TargetIndex);
            if (owner.isCropEditing)
            {
                owner.PostStatusText(Localizer.Choose(StringTable.BusyMessage(), StringTable.BusyMessageAlt()));
                return;
            }
            // Handle drags need the Pan tool; any other tool only shows a hint and leaves the
            // click unhandled.
            if (owner.activeTool != Tool.Pan)
            {
                owner.PostStatusText(Localizer.Choose(StringTable.HandleNeedsPanMessage(), StringTable.HandleNeedsPanMessageAlt()));
                return;
            }
            // Handled is set only after the checks pass, so rejected clicks keep routing.
            e.Handled = true;
            owner.DragPane = TargetIndex;
            owner.DragMode = StringTable.GetString1138();
            // CursorPoint is taken relative to the pane's clipper, while LastMouseX and LastMouseY
            // come from the handle canvas, so the two pairs are in different coordinate spaces.
            owner.CursorPoint = e.GetPosition(owner.PaneClippers[TargetIndex]);
            Point position = e.GetPosition(owner.PaneHandleCanvases[TargetIndex]);
            owner.HoveredPane = TargetIndex;
            owner.LastMouseX = position.X;
            owner.LastMouseY = position.Y;
            // The clipper captures the mouse so moves outside the pane still reach the drag.
            owner.PaneClippers[TargetIndex].CaptureMouse();
            owner.PostStatusText(Localizer.Choose(StringTable.MoveHandleHint(), StringTable.MoveHandleHintAlt()));
        }

        /// <summary>
        /// Unlike the left press there is no crop-editing check, and a non-Pan tool returns
        /// silently without a hint.
        /// </summary>
        internal void OnRightPressed(object sender, MouseButtonEventArgs e)
        {
            owner.SetActivePane(TargetIndex);
            if (owner.activeTool != Tool.Pan)
                return;
            e.Handled = true;
            owner.DragPane = TargetIndex;
            owner.DragMode = StringTable.GetString1137();
            owner.ComputePanePosition(TargetIndex, out double centerX, out double centerY);
            // The pane centre is stored in RotationPivotX and RotationPivotY.
            // Rotation drags elsewhere read it back from these members.
            owner.RotationPivotX = centerX;
            owner.RotationPivotY = centerY;
            Point position = e.GetPosition(owner.PaneHandleCanvases[TargetIndex]);
            // Angle in radians of the pointer around the pane centre, with y growing downward: a
            // point right of centre gives 0 and one directly below gives π/2.
            owner.RotationLastAngle = Math.Atan2(position.Y - centerY, position.X - centerX);
            owner.PaneClippers[TargetIndex].CaptureMouse();
            owner.PostStatusText(Localizer.Choose(StringTable.RotateHandleHint(), StringTable.RotateHandleHintAlt()));
        }

        internal void OnTick(object sender, EventArgs e)
        {
            // Same pending check as Redraw, so a tick and a queued redraw together relayout only
            // once.
            if (!isPending)
                return;
            isPending = false;
            owner.RefreshPaneLayout(sliceIndex);
            owner.ClearClipping(sliceIndex);
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Sizes are floored at 1 so a host not yet laid out, with zero ActualWidth, never
            // leaves a zero-sized canvas.
            canvas.Width = Math.Max(1.0, host.ActualWidth);
            canvas.Height = Math.Max(1.0, host.ActualHeight);
            overlayCanvas.Width = Math.Max(1.0, host.ActualWidth);
            overlayCanvas.Height = Math.Max(1.0, host.ActualHeight);
            isPending = true;
            // The delegate is created once and reused; Loaded priority runs it after the layout
            // pass, when the host's actual size is settled.
            owner.Dispatcher.BeginInvoke(redrawAction ??= Redraw, DispatcherPriority.Loaded);
        }

        internal void Redraw()
        {
            // Returns if a tick or an earlier queued call already handled this size change.
            if (!isPending)
                return;
            isPending = false;
            owner.RefreshPaneLayout(sliceIndex);
            owner.ClearClipping(sliceIndex);
        }
    }
}

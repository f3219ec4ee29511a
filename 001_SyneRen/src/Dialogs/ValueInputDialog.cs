/*
 * Collects one or two non-negative numbers from the user in a small window placed near its owner.
 * The constructor builds a label and empty text box for each field plus OK and Cancel buttons. OK
 * parses every box, shows a warning and keeps the window open on the first bad entry, or stores
 * Value1/Value2 and closes. ShowModal sets a flag before ShowDialog so that closing goes through
 * DialogResult; without that flag the window is closed with Close(). Loaded positions the window,
 * and ContentRendered activates it and moves keyboard focus to the first box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Resources;
using VetSliceDicomViewer.Utilities;

namespace Dialogs;

/// <summary>모달리스 1~2필드 고정 입력창.</summary>
internal class ValueInputDialog : Window
{
    private readonly TextBox _textBox1;
    /// <summary>
    /// Null when the dialog is built with a single field.
    /// </summary>
    private readonly TextBox? _textBox2;
    /// <summary>
    /// Labels are kept so validation warnings can name the failing field.
    /// </summary>
    private readonly string _title1;
    private readonly string? _title2;
    private double _value1;
    private double? _value2;
    /// <summary>
    /// True only after OK succeeds with every box valid; Cancel sets it false.
    /// </summary>
    private bool _confirmed;
    private readonly bool _isIntensity;
    /// <summary>
    /// Set only by ShowModal; CloseDialog reads it to choose how the window ends.
    /// </summary>
    private bool _useRenderDialogHost;

    public double Value1
    {
        get => _value1;
        private set => _value1 = value;
    }

    public double? Value2
    {
        get => _value2;
        private set => _value2 = value;
    }

    public bool Confirmed
    {
        get => _confirmed;
        private set => _confirmed = value;
    }

    /// <summary>
    /// Passing null for field2 gives a one-field dialog, and Value2 then stays null after OK.
    /// </summary>
    public ValueInputDialog(
        string title,
        (string Label, double DefaultValue) field1,
        (string Label, double DefaultValue)? field2,
        bool isIntensity = true)
    {
        _title1 = field1.Label;
        _title2 = field2?.Label;
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        // Manual startup location is needed for the Left/Top values set in PositionNearOwner to
        // take effect.
        WindowStartupLocation = WindowStartupLocation.Manual;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 42, 61));

        var panel = new StackPanel { Margin = new Thickness(16) };
        var hintText = new TextBlock
        {
            Text = Localizer.Choose(TestIds.DialogHintGrayOnly, TestIds.DialogHintGrayOnlyLabel),
            Foreground = Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(hintText);

        // This must be assigned before CreateField runs, because CreateField reads it to pick the
        // label's number format.
        _isIntensity = isIntensity;

        _textBox1 = CreateField(
            panel,
            field1.Label,
            field1.DefaultValue);
        _textBox2 = field2 is { } second
            ? CreateField(
                panel,
                second.Label,
                second.DefaultValue)
            : null;

        var buttonPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0)
        };

        var okButton = new Button
        {
            Content = Localizer.Choose(TestIds.DialogOk, TestIds.DialogOkLabel),
            Width = 80,
            Margin = new Thickness(0, 0, 8, 0),
            IsDefault = true
        };

        // IsDefault on OK and IsCancel here make Enter and Esc raise the matching Click handlers.
        var cancelButton = new Button
        {
            Content = Localizer.Choose(TestIds.DialogCancel, TestIds.DialogCancelLabel),
            Width = 80,
            IsCancel = true
        };

        okButton.Click += OnOk;
        cancelButton.Click += OnCancel;

        buttonPanel.Children.Add(okButton);
        buttonPanel.Children.Add(cancelButton);
        panel.Children.Add(buttonPanel);
        Content = panel;
        // Positioning waits for Loaded because the clamping in PositionNearOwner needs the
        // window's ActualWidth and ActualHeight.
        Loaded += OnWindowLoaded;
        ContentRendered += OnContentRendered;
        // This sets only logical focus; keyboard focus is applied later in FocusFirstInput.
        FocusManager.SetFocusedElement(this, _textBox1);
    }

    private void PositionNearOwner()
    {
        double ownerLeft;
        double ownerTop;
        double ownerWidth;
        double ownerHeight;

        // A maximized owner uses its monitor's work area, converted from device pixels to DIPs; a
        // missing owner, bad monitor index or missing transform falls back to
        // SystemParameters.WorkArea, the primary monitor's work area.
        if (Owner != null && Owner.WindowState == WindowState.Maximized)
        {
            // 최대화 상태에서는 디바이스 픽셀 좌표계와 DIP 좌표계가 달라
            // 캐시된 WorkArea/Left/Top/ActualWidth가 신뢰할 수 없는 값이 된다.
            // PresentationSource의 디바이스→DIP 변환 행렬을 써서 실제 DIP 영역 확보.
            var screens = MonitorHelper.GetMonitors();
            var screenIndex = MonitorHelper.GetMonitorIndex(Owner);
            if (screenIndex >= 0 && screenIndex < screens.Count)
            {
                var monitorWork = screens[screenIndex].Work;
                var source = System.Windows.PresentationSource.FromVisual(Owner);
                var invert = source?.CompositionTarget?.TransformFromDevice;
                if (invert.HasValue)
                {
                    var topLeft = invert.Value.Transform(new System.Windows.Point(monitorWork.Left, monitorWork.Top));
                    var bottomRight = invert.Value.Transform(new System.Windows.Point(monitorWork.Right, monitorWork.Bottom));
                    ownerLeft = topLeft.X;
                    ownerTop = topLeft.Y;
                    ownerWidth = bottomRight.X - topLeft.X;
                    ownerHeight = bottomRight.Y - topLeft.Y;
                }
                else
                {
                    var wa = SystemParameters.WorkArea;
                    ownerLeft = wa.Left;
                    ownerTop = wa.Top;
                    ownerWidth = wa.Width;
                    ownerHeight = wa.Height;
                }
            }
            else
            {
                var wa = SystemParameters.WorkArea;
                ownerLeft = wa.Left;
                ownerTop = wa.Top;
                ownerWidth = wa.Width;
                ownerHeight = wa.Height;
            }
        }
        else if (Owner == null)
        {
            var wa = SystemParameters.WorkArea;
            ownerLeft = wa.Left;
            ownerTop = wa.Top;
            ownerWidth = wa.Width;
            ownerHeight = wa.Height;
        }
        else
        {
            ownerLeft = Owner.Left;
            ownerTop = Owner.Top;
            ownerWidth = Owner.ActualWidth;
            ownerHeight = Owner.ActualHeight;
        }

        // For an owner at Left 0 and width 1000 with a 360-wide dialog, 745 is capped below at
        // 0+1000-360-8 = 632, leaving an 8-unit gap at the right edge.
        var desiredLeft = ownerLeft + (ownerWidth * 0.745);
        var desiredTop = ownerTop + (ownerHeight * 0.37);

        desiredLeft = Math.Min(desiredLeft, ownerLeft + ownerWidth - ActualWidth - 8);
        desiredTop = Math.Min(desiredTop, ownerTop + ownerHeight - ActualHeight - 8);

        // Max keeps the top-left corner inside the reference area even when the dialog is larger
        // than that area.
        Left = Math.Max(ownerLeft, desiredLeft);
        Top = Math.Max(ownerTop, desiredTop);
    }

    private TextBox CreateField(
        StackPanel parent,
        string label,
        double value)
    {
        var isIntensity = _isIntensity;
        var format = isIntensity
            ? StringTable.GetString173()
            : StringTable.GetString171();
        // The default value appears only in the label; the text box starts empty, so an untouched
        // box fails parsing.
        var fieldText = $"{label} ({value.ToString(format)})";
        var labelText = Localizer.Choose(fieldText, fieldText);

        var labelBlock = new TextBlock
        {
            Foreground = System.Windows.Media.Brushes.White,
            Text = labelText,
            Margin = new Thickness(0, 0, 0, 4)
        };
        parent.Children.Add(labelBlock);

        var box = new TextBox
        {
            Margin = new Thickness(0, 0, 0, 10),
            Padding = new Thickness(4)
        };
        parent.Children.Add(box);
        return box;
    }

    /// <summary>
    /// The first box is checked before the second, so only the first failing field is reported, and
    /// Value1/Value2 stay unchanged while the window stays open.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (!TryParse(_textBox1.Text, out var value1))
        {
            ShowValidationError(_title1);
            return;
        }

        double? value2 = null;
        if (_textBox2 is not null)
        {
            if (!TryParse(_textBox2.Text, out var parsed2))
            {
                ShowValidationError(_title2 ?? Localizer.Choose(TestIds.DialogValue2Label, TestIds.DialogValue2Label));
                return;
            }

            value2 = parsed2;
        }

        // Both values are assigned only after every present box has parsed.
        Value1 = value1;
        Value2 = value2;
        CloseDialog(true);
    }

    /// <summary>
    /// Returns true after OK and false after Cancel, because CloseDialog sets DialogResult on this
    /// path.
    /// </summary>
    public bool? ShowModal()
    {
        _useRenderDialogHost = true;
        return ShowDialog();
    }

    private void CloseDialog(bool confirmed)
    {
        Confirmed = confirmed;

        // DialogResult may only be set on a window opened with ShowDialog, and WPF throws for a
        // modeless one, so the modeless path calls Close instead.
        if (_useRenderDialogHost)
        {
            DialogResult = confirmed;
        }
        else
        {
            Close();
        }
    }

    private static bool TryParse(string text, out double value)
    {
        // Invariant culture means "1.5" parses, but "1,5" fails because thousands separators are
        // not allowed; "-2" parses yet is rejected by the value >= 0 test, and "NaN" fails that
        // test as well.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && value >= 0;
    }

    private void ShowValidationError(string fieldName)
    {
        // The field name is prefixed to the message so the user sees which box was rejected.
        MessageBox.Show(
            Localizer.Choose(fieldName + TestIds.DialogNumericMessage, fieldName + StringTable.GetString198()),
            Localizer.Choose(TestIds.DialogValidationTitle, TestIds.DialogValidationTitleLabel),
            MessageBoxButton.OK,
            MessageBoxImage.Warning);
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        CloseDialog(false);
    }

    private void OnWindowLoaded(object? sender, RoutedEventArgs e)
    {
        PositionNearOwner();
    }

    /// <summary>
    /// Focus is posted at Input priority so it runs after the first render, when the text box can
    /// accept keyboard focus.
    /// </summary>
    private void OnContentRendered(object? sender, EventArgs e)
    {
        Activate();
        Dispatcher.BeginInvoke(new Action(FocusFirstInput), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Focus sets logical focus and Keyboard.Focus sets keyboard focus; SelectAll lets typing
    /// replace any existing text.
    /// </summary>
    private void FocusFirstInput()
    {
        _textBox1.Focus();
        Keyboard.Focus(_textBox1);
        _textBox1.SelectAll();
    }
}

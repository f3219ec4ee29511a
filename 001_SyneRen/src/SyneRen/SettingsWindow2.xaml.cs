using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Imaging;

namespace SyneRen;

/// <summary>
/// Spine-label tool window (opened by MainWindow.OpenToolSettings): picks the start label and
/// edits direction, L8, colour and font size of the UserSettings it was given. Each change is
/// saved at once and reported through the events; "Delete all" asks the main window to remove
/// the placed labels.
/// </summary>
internal partial class SettingsWindow2 : Window
{
    private bool selecting;

    /// <summary>A label was picked as the next one to place.</summary>
    public event Action<string> CurrentPicked;

    /// <summary>Direction, L8, colour or font size changed (already saved).</summary>
    public event Action SettingsChanged;

    public event Action DeleteAllRequested;

    public UserSettings Settings { get; }

    public SettingsWindow2(UserSettings settings)
    {
        InitializeComponent();
        Settings = settings;
        DownCheck.IsChecked = settings.Down;
        IncludeL8Check.IsChecked = settings.IncludeL8;
        ColorBox.Text = settings.Color;
        FontSizeBox.Text = settings.FontSize.ToString(CultureInfo.InvariantCulture);
        FillLabels();
    }

    /// <summary>Marks <paramref name="label"/> in the list without reporting it as picked; null clears the mark.</summary>
    public void SelectStart(string label)
    {
        selecting = true;
        LabelList.SelectedItem = label;
        if (label != null) LabelList.ScrollIntoView(label);
        selecting = false;
    }

    private void FillLabels()
    {
        selecting = true;
        LabelList.ItemsSource = Settings.GetLabels();
        LabelList.SelectedItem = Settings.Start;
        selecting = false;
    }

    private void OnLabelSelected(object sender, SelectionChangedEventArgs e)
    {
        if (selecting || LabelList.SelectedItem is not string label) return;
        Settings.Start = label;
        Settings.Save();
        CurrentPicked?.Invoke(label);
    }

    private void OnOptionChanged(object sender, RoutedEventArgs e)
    {
        Settings.Down = DownCheck.IsChecked == true;
        bool listChanged = Settings.IncludeL8 != (IncludeL8Check.IsChecked == true);
        Settings.IncludeL8 = IncludeL8Check.IsChecked == true;
        if (!string.IsNullOrWhiteSpace(ColorBox.Text)) Settings.Color = ColorBox.Text.Trim();
        if (double.TryParse(FontSizeBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
            Settings.FontSize = Math.Clamp(size, 8, 48);
        FontSizeBox.Text = Settings.FontSize.ToString(CultureInfo.InvariantCulture);
        // A start label that left the list (L8 switched off) falls back to the default start.
        if (UserSettings.IndexOfLabel(Settings.GetLabels(), Settings.Start) < 0)
            Settings.Start = new UserSettings().Start;
        if (listChanged) FillLabels();
        Settings.Save();
        SettingsChanged?.Invoke();
    }

    private void OnDeleteAll(object sender, RoutedEventArgs e) => DeleteAllRequested?.Invoke();
}

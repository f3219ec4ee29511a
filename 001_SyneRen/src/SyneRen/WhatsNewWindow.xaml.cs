/*
 * Shows one release's notes in a window: the constructor fills the version and date headings, then
 * adds a title-and-body text row to ItemsPanel for each item. The link button opens
 * WhatsNewManager.VersionLabel through the shell and reports failure in a message box; the close
 * button dismisses the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class WhatsNewWindow : Window
{
    internal WhatsNewWindow(WhatsNewManager.WhatsNewRelease entry)
    {
        // This must run first, because VersionText, DateText and ItemsPanel are only available
        // once the XAML is loaded.
        InitializeComponent();

        VersionText.Text = Localizer.Choose(
            StringTable.GetVersionPrefix() + entry.Version + StringTable.GetHeadingSuffix1(),
            StringTable.GetVersionPrefix() + entry.Version + StringTable.GetHeadingSuffix2());
        DateText.Text = Localizer.Choose(
            entry.Date + StringTable.GetDateSuffix1(),
            entry.Date + StringTable.GetDateSuffix2());

        // A single brush is shared by every title row.
        var titleBrush = new SolidColorBrush(Color.FromRgb(0x4F, 0xC3, 0xF7));
        // With no items, ItemsPanel stays empty while the headings still show.
        foreach (var item in entry.Items)
        {
            var row = new StackPanel { Margin = new Thickness(0, 0, 8, 14) };

            row.Children.Add(new TextBlock
            {
                Text = "● " + item.Title,
                Foreground = titleBrush,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap,
            });

            row.Children.Add(new TextBlock
            {
                Text = item.Text,
                Foreground = new SolidColorBrush(Color.FromRgb(0xC8, 0xD1, 0xDC)),
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(14, 4, 0, 0),
                LineHeight = 19,
            });

            ItemsPanel.Children.Add(row);
        }
    }

    private void LinkBtn_OnClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the value to the OS default handler instead of starting it as
            // an executable.
            Process.Start(new ProcessStartInfo(WhatsNewManager.VersionLabel)
            {
                UseShellExecute = true,
            });
        }
        catch
        {
            // Any exception from the start attempt lands here, and the message includes the value
            // so it can be opened by hand.
            MessageBox.Show(this,
                Localizer.Choose(StringTable.GetLinkFailed1(), StringTable.GetLinkFailed2()) + WhatsNewManager.VersionLabel,
                StringTable.GetString12(),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void Close_OnClick(object sender, RoutedEventArgs e) => Close();
}

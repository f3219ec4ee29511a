using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

/// <summary>
/// Picks the two series of a registration from the loaded ones: the reference (fixed) series and
/// the moving one. OK is accepted only with two different series.
/// </summary>
internal sealed class RegistrationPickWindow : DialogBase
{
    private readonly ComboBox firstBox = new ComboBox { DisplayMemberPath = nameof(DicomSeries.Description), MinWidth = 320, Margin = new Thickness(0, 4, 0, 10) };
    private readonly ComboBox secondBox = new ComboBox { DisplayMemberPath = nameof(DicomSeries.Description), MinWidth = 320, Margin = new Thickness(0, 4, 0, 0) };

    public DicomSeries Series1 { get; private set; }
    public DicomSeries Series2 { get; private set; }

    public RegistrationPickWindow(IReadOnlyList<DicomSeries> series)
    {
        firstBox.ItemsSource = series;
        secondBox.ItemsSource = series;
        firstBox.SelectedIndex = 0;
        // With a single series both boxes start on it, so OK can never be accepted; with two or
        // more the boxes start on different series.
        secondBox.SelectedIndex = series.Count > 1 ? 1 : 0;
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = Localizer.Choose(StringTable.ReferenceVolumeName(), StringTable.ReferenceVolumeNameAlt()) });
        body.Children.Add(firstBox);
        body.Children.Add(new TextBlock { Text = Localizer.Choose(StringTable.MovingVolumeName(), StringTable.MovingVolumeNameAlt()) });
        body.Children.Add(secondBox);
        SetBody(body);
    }

    protected override bool ValidateInput()
    {
        // An empty box or the same series in both boxes refuses OK and leaves Series1 and Series2
        // as they were.
        if (firstBox.SelectedItem is not DicomSeries first || secondBox.SelectedItem is not DicomSeries second || first == second)
            return false;
        Series1 = first;
        Series2 = second;
        return true;
    }
}

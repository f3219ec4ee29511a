using System.Windows.Media;
using Resources;

namespace App.Dialogs;

/// <summary>
/// Display data for a single modality badge.
/// </summary>
internal sealed class ModalityStyle
{
    /// <summary>
    /// Text properties start from a resource string and brushes from gray on white until set.
    /// </summary>
    public string Code { get; init; } = Strings.lkn();

    public string Badge { get; init; } = Strings.lkn();

    public string Label { get; init; } = Strings.lkn();

    public Brush Bg { get; init; } = Brushes.Gray;

    public Brush Fg { get; init; } = Brushes.White;
}

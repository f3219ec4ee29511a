/*
 * Recolours a set of shapes and text blocks with one shared highlight brush, and keeps each
 * element's previous brushes in a list so Restore can put them back. Highlight restores the
 * previous set before starting, so only one group is highlighted at a time.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace App.Dialogs;

/// <summary>
/// Temporarily recolours shapes and text labels, remembering their original brushes so they can be restored.
/// </summary>
internal sealed class ShapeHighlighter
{
    /// <summary>
    /// Frozen so that one static instance can be assigned to many elements.
    /// </summary>
    private static readonly Brush HighlightBrush = Freeze(new SolidColorBrush(Color.FromRgb(79, 195, 247)));

    /// <summary>
    /// Unused slots in each record are null: shapes leave Foreground empty, and text blocks leave
    /// Stroke and Fill empty.
    /// </summary>
    private readonly List<(UIElement Element, Brush? Stroke, Brush? Fill, Brush? Foreground)> _originalBrushes = new();

    public bool Active => _originalBrushes.Count > 0;

    public void Highlight(IEnumerable<UIElement> elements)
    {
        // Restoring first stops the list from recording the highlight brush as an original when
        // Highlight is called twice in a row.
        Restore();
        foreach (var element in elements)
        {
            if (element is Shape shape)
            {
                // Fill is recorded even when it is left unchanged, so Restore can assign it back
                // without checking. Elements that are neither Shape nor TextBlock are not
                // recorded.
                _originalBrushes.Add((shape, shape.Stroke, shape.Fill, null));
                shape.Stroke = HighlightBrush;
                // Only nearly opaque fills are recoloured; translucent fills keep their colour.
                if (shape.Fill is SolidColorBrush fill && fill.Color.A > 200)
                {
                    shape.Fill = HighlightBrush;
                }
            }
            else if (element is TextBlock text)
            {
                _originalBrushes.Add((text, null, null, text.Foreground));
                text.Foreground = HighlightBrush;
            }
        }
    }

    public void Restore()
    {
        foreach (var (element, stroke, fill, foreground) in _originalBrushes)
        {
            if (element is Shape shape)
            {
                shape.Stroke = stroke;
                shape.Fill = fill;
            }
            else if (element is TextBlock text)
            {
                text.Foreground = foreground;
            }
        }

        // Clearing the list makes Active false and turns a second Restore into a no-op.
        _originalBrushes.Clear();
    }

    private static Brush Freeze(Brush brush)
    {
        brush.Freeze();
        return brush;
    }
}

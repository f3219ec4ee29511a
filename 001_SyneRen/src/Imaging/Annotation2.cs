using System.Collections.Generic;
using Resources;

namespace Imaging;

/// <summary>
/// A single annotation drawn on an image.
/// </summary>
internal sealed class Annotation2
{
    /// <summary>Tool type.</summary>
    public string Type { get; set; } = StringTable.GetString15();

    /// <summary>First point, X.</summary>
    public double X1 { get; set; }

    /// <summary>First point, Y.</summary>
    public double Y1 { get; set; }

    /// <summary>Second point, X.</summary>
    public double X2 { get; set; }

    /// <summary>Second point, Y.</summary>
    public double Y2 { get; set; }

    /// <summary>Bounding-box left edge.</summary>
    public double Left { get; set; }

    /// <summary>Bounding-box top edge.</summary>
    public double Top { get; set; }

    /// <summary>Bounding-box width.</summary>
    public double Width { get; set; }

    /// <summary>Bounding-box height.</summary>
    public double Height { get; set; }

    /// <summary>Stroke thickness.</summary>
    public double Thickness { get; set; } = 1.0;

    /// <summary>Stroke colour.</summary>
    public string Color { get; set; } = StringTable.lii();

    /// <summary>Text label.</summary>
    public string Text { get; set; }

    /// <summary>Font size.</summary>
    public double FontSize { get; set; } = 14;

    /// <summary>Whether the text label is drawn bold.</summary>
    public bool Bold { get; set; } = true;

    /// <summary>True when the pointer is over this annotation.</summary>
    public bool Hit { get; set; }

    /// <summary>True when the pixel coordinates are set.</summary>
    public bool HasPixel { get; set; }

    /// <summary>True when the annotation was placed by the user.</summary>
    public bool UserPlaced { get; set; }

    /// <summary>Pixel coordinates of the line start / end.</summary>
    public double Px1 { get; set; }
    public double Py1 { get; set; }
    public double Px2 { get; set; }
    public double Py2 { get; set; }

    /// <summary>Point list.</summary>
    public List<double>? Points { get; set; }

    /// <summary>Point list in pixel coordinates.</summary>
    public List<double>? PixelPoints { get; set; }

    /// <summary>Position of the text box.</summary>
    public List<double>? TextBoxPixel { get; set; }

    /// <summary>True when the annotation has been positioned.</summary>
    public bool Positioned { get; set; }
}

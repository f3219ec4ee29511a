using Resources;

namespace Imaging;

/// <summary>
/// Per-series view state: window/level, zoom, pan, rotation, flip and inversion.
/// </summary>
internal sealed class DisplayState
{
    public string SeriesUid { get; set; } = StringTable.GetString15();

    /// <summary>
    /// Default window width and level are 400 and 40.
    /// </summary>
    public double Ww { get; set; } = 400;

    public double Wl { get; set; } = 40;

    public bool WwwlUser { get; set; }

    public double Scale { get; set; } = 1.0;

    public double PanX { get; set; }

    public double PanY { get; set; }

    /// <summary>
    /// Rotation is held as a whole number.
    /// </summary>
    public int Rotate { get; set; }

    public bool FlipH { get; set; }

    public bool FlipV { get; set; }

    public bool Invert { get; set; }
}

/*
 * Declares the enumerations the window's partial class keeps its modes in: drag gestures,
 * registration phases, the active tool, undo entry kinds, view orientation and which endpoints of
 * a length measurement are grabbed.
 */
using System.Windows;

namespace SyneRen;

internal partial class MainWindow : Window
{
    private enum DragMode
    {
        None,
        Pan,
        Zoom,
        Wwwc,
        Stack,
        Ellipse,
        Arrow,
        Freehand
    }

    private enum RegPhase
    {
        Off,
        Match,
        Fuse
    }

    /// <summary>
    /// Internal rather than private, unlike its neighbours; the keyboard handler stores these
    /// members in activeTool when a tool shortcut matches.
    /// </summary>
    internal enum Tool
    {
        Select,
        Pan,
        Zoom,
        Wwwc,
        Stack,
        Length,
        Angle,
        Ellipse,
        HuProbe,
        Arrow,
        Text,
        Vhs,
        Vlas,
        Tpa,
        Na,
        Ttir,
        KidneyL2L,
        KidneyL2R,
        EtTube,
        SpineLabel,
        Freehand,
        Pencil,
        Lesion,
        LesionTrace
    }

    private enum UndoKind
    {
        State,

        Measurement,

        MeasRevert
    }

    private enum ViewOrientation
    {
        Unknown,
        Axial,
        Sagittal,
        Coronal,
        Oblique
    }

    private enum LengthGrab
    {
        None,
        P1,
        P2,
        Both
    }
}

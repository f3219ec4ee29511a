namespace Imaging;

using System.Collections.Generic;
using Resources;

/// <summary>
/// A study's report: header data, findings and impression, the shots taken on its
/// images, view states and key images. Stored by ReportStore.
/// </summary>
internal sealed class Report
{
    public string StudyInstanceUid { get; set; } = StringTable.GetString15();

    public string PatientName { get; set; } = StringTable.GetString15();

    public string PatientId { get; set; } = StringTable.GetString15();

    public string StudyDate { get; set; } = StringTable.GetString15();

    public string StudyDescription { get; set; } = StringTable.GetString15();

    public string Modality { get; set; } = StringTable.GetString15();

    public string Findings { get; set; } = StringTable.GetString15();

    public string Impression { get; set; } = StringTable.GetString15();

    /// <summary>The Findings column as rich text.</summary>
    public Document? FindingsDoc { get; set; }

    /// <summary>The Impression column as rich text.</summary>
    public Document? ImpressionDoc { get; set; }

    public string? ReportCalc { get; set; }
    public int ReportVersion { get; set; }
    public string? ReportSeriesUid { get; set; }
    public string? ReportSopUid { get; set; }
    public string? ReportAuthor { get; set; }
    public string? ReportSavedAt { get; set; }

    /// <summary>
    /// Kept apart from SharedPending, which is what ReportStore reads and writes.
    /// </summary>
    public bool ReportPendingUpload { get; set; }

    /// <summary>When this report was last written. The newer copy wins when local and shared differ.</summary>
    public string SavedAt { get; set; } = StringTable.GetString15();

    /// <summary>
    /// ReportRev and ReportVersion are only stored and loaded here. Newest-wins compares SavedAt
    /// instead.
    /// </summary>
    public int ReportRev { get; set; }

    public string? ReportEditor { get; set; }

    public string? ReportEditedAt { get; set; }

    public string? ReportCreator { get; set; }

    /// <summary>True if this entry is waiting to reach the shared folder. It is
    /// also written to the local folder, so nothing is lost while offline.</summary>
    public bool SharedPending { get; set; }

    /// <summary>
    /// Lists start empty so that a report built in code serialises as empty arrays. A JSON file can
    /// still set them to null.
    /// </summary>
    public List<Shot> Shots { get; set; } = new();

    public List<DisplayState> Views { get; set; } = new();

    public List<KeyImage> KeyImages { get; set; } = new();

    public string? PacsWorkSop { get; set; }
    public string? PacsWorkHash { get; set; }
}

/// <summary>
/// The shots taken on one series, keyed by series and shot name.
/// </summary>
internal sealed class Shot
{
    public string SeriesUid { get; set; } = StringTable.GetString15();

    public string ShotKey { get; set; } = StringTable.GetString15();

    public List<Annotation> Items { get; set; } = new();
}

/// <summary>
/// One drawn annotation of a shot.
/// </summary>
internal sealed class Annotation
{
    public string Kind { get; set; } = StringTable.GetString15();

    public string Color { get; set; } = StringTable.GetDefaultAnnotationColor();

    public double Thickness { get; set; } = 1;

    public List<Annotation2> Elements { get; set; } = new();

    public GeometryShape? Assist { get; set; }
}

/// <summary>
/// One key image: the series, the image within it, and the file that holds it.
/// </summary>
internal sealed class KeyImage
{
    public string SeriesUid { get; set; } = StringTable.GetString15();
    /// <summary>
    /// ImageIndex, InstanceNumber and FrameIndex are all stored as given. Nothing here keeps them
    /// consistent with each other.
    /// </summary>
    public int ImageIndex { get; set; }

    /// <summary>DICOM (0020,0013) InstanceNumber of the image.</summary>
    public int InstanceNumber { get; set; }
    public int FrameIndex { get; set; }
    public string FileName { get; set; } = StringTable.GetString15();
}

using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media.Imaging;
using Resources;
namespace Imaging
{
/// <summary>One slice's entry in the series list / stack.</summary>
internal sealed class DicomInstance
{
    public required string FilePath { get; init; }
    /// <summary>
    /// Derived on each read from FilePath, so it always follows the path it was built with.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath);
    public int InstanceNumber { get; init; }
    public double? SliceLocation { get; init; }
    /// <summary>
    /// Acquisition time (DICOM <c>AcquisitionTime</c>, (0008,0032)) as stored by the scanner;
    /// null when the file doesn't record one.
    /// </summary>
    public string? AcquisitionTime { get; init; }
    /// <summary>Number of frames in this instance. A natively-multiframe instance like a 3D US
    /// volume reports many frames per file, each a distinct slice.</summary>
    public int Frames { get; init; }
}

/// <summary>One DICOM series (group of slices).</summary>
internal sealed class DicomSeries : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>DICOM SeriesInstanceUID.</summary>
    public required string SeriesInstanceUid { get; init; }
    /// <summary>
    /// Defaults apply only when the creator leaves these out. Every init-only value is fixed once
    /// the object is constructed.
    /// </summary>
    public string Modality { get; init; } = StringTable.DefaultModality();
    /// <summary>Settable so a generic fallback can be filled in for series whose file never
    /// said one.</summary>
    public string Description { get; set; } = StringTable.GetString15();
    public string SeriesNumber { get; init; } = StringTable.GetString15();
    public string FolderPath { get; init; } = StringTable.GetString15();
    public string StudyDate { get; init; } = StringTable.GetString15();
    /// <summary>The series' own date (DICOM SeriesDate (0008,0021)) — unlike
    /// <see cref="StudyDate"/>, this can differ between series of the very same study.</summary>
    public string SeriesDate { get; init; } = StringTable.GetString15();
    /// <summary>DICOM PatientID (0010,0020), kept verbatim as the file recorded it.</summary>
    public string PatientId { get; init; } = StringTable.GetString15();
    /// <summary>DICOM StudyTime (0008,0030), kept verbatim.</summary>
    public string StudyTime { get; init; } = StringTable.GetString15();
    /// <summary>
    /// The list is mutable even though the property is get-only. Count reads straight from it, and
    /// adding slices raises no change notification.
    /// </summary>
    public List<DicomInstance> Instances { get; } = [];
    public int Count => Instances.Count;

    private BitmapSource? _thumbnail;
    /// <summary>Settable (not init) so the series list can show the series as soon as its
    /// metadata is known, then swap in its preview a moment later.</summary>
    public BitmapSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Setting the same bitmap again raises no event, so bindings are not refreshed for
            // nothing.
            if (ReferenceEquals(_thumbnail, value)) return;
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(StringTable.ThumbnailPropertyName()));
        }
    }

    /// <summary>Number of frames this series' files hold — 1 for ordinary per-slice image
    /// files, more for natively-multiframe instances (a 3D US volume, or a cine recording).
    /// Mutable rather than init-only so it can be set after this object already exists.</summary>
    public int NumberOfFrames { get; set; } = 1;

    /// <summary>True when this series is a cine/multiframe recording; shown in the list's Type
    /// column via <see cref="CineBadge"/>.</summary>
    public bool IsCine { get; set; }

    /// <summary>A container video rather than a DICOM series, listed alongside the DICOM series.</summary>
    public bool IsExternalVideo { get; set; }
    /// <summary>The video's container path. Only meaningful when
    /// <see cref="IsExternalVideo"/> is true; null for every DICOM series.</summary>
    public string? ExternalVideoPath { get; set; }

    /// <summary>Legacy identity key -> this series' position among the series it was merged with.</summary>
    public Dictionary<string, int>? LegacyKeyMap { get; init; }

    /// <summary>The series list's Type column — derived from <see cref="IsExternalVideo"/> and
    /// <see cref="IsCine"/> rather than stored.</summary>
    public string CineBadge => IsExternalVideo ? StringTable.VideoBadgeText() : (IsCine ? StringTable.CineBadgeText() : StringTable.GetString15());

    /// <summary>
    /// Used as the display text where no template is given. The trailing Trim removes padding left
    /// by empty parts, such as a blank Description.
    /// </summary>
    public override string ToString()
    {
        if (IsExternalVideo) return StringTable.VideoTitlePrefix() + Description;
        return $"{Modality}{StringTable.GetString323()}{Description}{StringTable.SeriesCountPrefix()}{Count}{StringTable.GetString153()}".Trim();
    }
}
}

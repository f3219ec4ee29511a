using System.ComponentModel;
using System.Windows.Media;

namespace Imaging;

// One key image of a series: a single frame of one image, with its thumbnail
// and saved state.
internal sealed class KeyImage2 : INotifyPropertyChanged
{
    /// <summary>
    /// Raised for Thumbnail and for IsSaved with IsDraft; StudyViewModel listens to it to refresh
    /// its derived key-image properties.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The series the key image belongs to.
    /// </summary>
    public required DicomSeries Series { get; init; }

    /// <summary>
    /// Zero-based index of the image within the series.
    /// </summary>
    public int ImageIndex { get; init; }

    /// <summary>
    /// Zero-based index of the frame within the image.
    /// </summary>
    public int FrameIndex { get; init; }
    private ImageSource? _thumbnail;

    public string Description => Series.Description;

    public string Label
    {
        get
        {
            var seriesNum = string.IsNullOrWhiteSpace(Series.SeriesNumber) ? string.Empty : "Series " + Series.SeriesNumber + " · ";
            // The first frame (index 0) shows no frame suffix; index 2 shows "frame 3" because the
            // display number is one-based.
            var frame = FrameIndex > 0 ? $" · frame {FrameIndex + 1}" : string.Empty;
            // Example: SeriesNumber "4", ImageIndex 0, FrameIndex 2 gives "Series 4 · image 1 ·
            // frame 3".
            return $"{seriesNum}image {ImageIndex + 1}{frame}";
        }
    }

    public ImageSource? Thumbnail
    {
        get => _thumbnail;
        set
        {
            // Raised on every set, even when the value is unchanged, unlike IsSaved.
            _thumbnail = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Thumbnail)));
        }
    }

    private bool _isSaved;
    public bool IsSaved
    {
        get => _isSaved;
        set
        {
            if (_isSaved == value) return;
            _isSaved = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSaved)));
            // IsDraft is computed from _isSaved, so its change is raised alongside it.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDraft)));
        }
    }

    /// <summary>True when the key image is still a draft and has not been saved.</summary>
    public bool IsDraft => !_isSaved;

    /// <summary>
    /// Key of this frame's annotations in the viewer: series UID, image index and frame index
    /// joined with the viewer's key separator.
    /// </summary>
    public string AnnotationKey => Series.SeriesInstanceUid + Resources.StringTable.GetString354() + ImageIndex + Resources.StringTable.GetString354() + FrameIndex;
}

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using Dialogs;

namespace Imaging;

// Mutable per-study state surfaced on each capture lane card.
internal sealed class StudyViewModel : INotifyPropertyChanged
{
    // Raised when the viewer/report flags or the key-image set change so the lane
    // cards refresh in place.
    public event PropertyChangedEventHandler? PropertyChanged;
    private readonly ObservableCollection<KeyImage2> _keyImages = [];
    private bool _isActiveInViewer;
    private bool _hasReport;
    private readonly string _studyInstanceUid = string.Empty;
    private string _patientName = string.Empty;
    private string _patientId = string.Empty;
    private string _studyDate = string.Empty;
    private string _studyDescription = string.Empty;
    private string _modality = string.Empty;
    private string _machine = string.Empty;
    private bool _isVideoStudy;
    private string _loadGroup = string.Empty;
    private readonly ObservableCollection<DicomSeries> _series = [];
    private readonly ObservableCollection<DicomSeries> _cineSeries = [];
    private readonly ObservableCollection<DicomSeries> _imageSeries = [];

    public StudyViewModel()
    {
        // Subscribing here, before any item is added, lets OnKeyImagesCollectionChanged hook every
        // item's PropertyChanged as it arrives.
        _keyImages.CollectionChanged += OnKeyImagesCollectionChanged;
    }

    /// <summary>
    /// Any property change on a key image (thumbnail, saved state) re-raises the derived study
    /// properties, since the cover or draft status may have changed.
    /// </summary>
    private void OnKeyImagesChanged(object? sender, PropertyChangedEventArgs args) => NotifyDerived();

    private void NotifyDerived()
    {
        // Key-image collection or one of its items mutated. Raise so lane cards
        // refresh in place.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyCover)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyCount)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(KeyCountText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasKeyImages)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasDraftKeys)));
        // Raised by name because HasReportCheckMark is not a member of this class; a binding
        // listening for that name still gets refreshed.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HasReportCheckMark"));
    }

    /// <summary>
    /// The first entry in display order supplies the cover; it stays null while that entry has no
    /// thumbnail yet.
    /// </summary>
    public ImageSource? KeyCover => _keyImages.Count > 0 ? _keyImages[0].Thumbnail : null;
    public int KeyCount => _keyImages.Count;
    public string KeyCountText => Localizer.Choose($"Key images: {_keyImages.Count}", $"Key images: {_keyImages.Count}");
    public bool HasDraftKeys => _keyImages.Any(item => item.IsDraft);

    /// <summary>True if this study's slices are currently in the viewer (or, for the
    /// Video chip, the video viewer). Backs the "In viewer" chip lit state.</summary>
    public bool IsActiveInViewer
    {
        get => _isActiveInViewer;
        set
        {
            // Skipping equal values avoids needless lane card refreshes.
            if (_isActiveInViewer == value) return;
            _isActiveInViewer = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActiveInViewer)));
        }
    }

    /// <summary>True if a report is attached to this study.
    /// Backs the Report chip checkmark.</summary>
    public bool HasReport
    {
        get => _hasReport;
        set
        {
            if (_hasReport == value) return;
            _hasReport = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasReport)));
        }
    }

    /// <summary>Display-order collection of key-image entries. Backs the Keys popup gallery.</summary>
    public ObservableCollection<KeyImage2> KeyImages => _keyImages;

    public bool HasKeyImages => _keyImages.Count > 0;

    /// <summary>Whether the key images of this study have been loaded.</summary>
    public bool KeyImagesLoaded { get; set; }

    /// <summary>DICOM StudyInstanceUID.</summary>
    public string StudyInstanceUid
    {
        get => _studyInstanceUid;
        init => _studyInstanceUid = value;
    }

    /// <summary>DICOM PatientName. Empty when absent.</summary>
    public string PatientName
    {
        get => _patientName;
        set => _patientName = value;
    }

    /// <summary>DICOM PatientID. Empty when absent.</summary>
    public string PatientId
    {
        get => _patientId;
        set => _patientId = value;
    }

    /// <summary>DICOM StudyDate in YYYYMMDD (no separators). Empty when absent.</summary>
    public string StudyDate
    {
        get => _studyDate;
        set => _studyDate = value;
    }

    /// <summary>DICOM StudyDescription. Empty when absent.</summary>
    public string StudyDescription
    {
        get => _studyDescription;
        set => _studyDescription = value;
    }

    /// <summary>DICOM Modality. Empty when absent.</summary>
    public string Modality
    {
        get => _modality;
        set => _modality = value;
    }

    /// <summary>Name of the acquiring machine. Lets a study without StudyDescription
    /// still produce a human-readable name.</summary>
    public string Machine
    {
        get => _machine;
        set => _machine = value;
    }

    /// <summary>True for studies made from an external video.</summary>
    public bool IsVideoStudy
    {
        get => _isVideoStudy;
        set => _isVideoStudy = value;
    }

    /// <summary>Id of the load group that produced this record.</summary>
    public string LoadGroup
    {
        get => _loadGroup;
        set => _loadGroup = value;
    }

    /// <summary>The ordered series captured for this study.</summary>
    public ObservableCollection<DicomSeries> Series => _series;

    /// <summary>Subset of <see cref="Series"/> where <see cref="DicomSeries.IsCine"/>
    /// is true.</summary>
    public ObservableCollection<DicomSeries> CineSeriesList => _cineSeries;

    /// <summary>Subset of <see cref="Series"/> where <see cref="DicomSeries.IsCine"/>
    /// is false.</summary>
    public ObservableCollection<DicomSeries> ImageSeriesList => _imageSeries;

    public int SeriesCount => _series.Count;
    /// <summary>
    /// Total across all series, including external videos that SortSeries leaves out of both
    /// sublists.
    /// </summary>
    public int ImageCount => _series.Sum(v => v.Count);
    public bool HasCineSeries => _cineSeries.Count > 0;
    public bool HasImageSeries => _imageSeries.Count > 0;

    /// <summary>Redistributes the series into the cine and image collections,
    /// skipping external videos.</summary>
    public void SortSeries()
    {
        _cineSeries.Clear();
        _imageSeries.Clear();
        foreach (var series in _series)
        {
            // External videos go to neither list, so CineSeriesList.Count plus
            // ImageSeriesList.Count can be less than SeriesCount.
            if (series.IsExternalVideo) continue;
            if (series.IsCine) _cineSeries.Add(series);
            else _imageSeries.Add(series);
        }
    }

    /// <summary>Header line: date · modality · study description (falling back to
    /// machine), followed by the series counts.</summary>
    public string HeaderLine
    {
        get
        {
            // Only an 8-character value is split into dots, e.g. "20240315" becomes "2024.03.15";
            // any other length is shown unchanged.
            var date = StudyDate.Length == 8
                ? $"{StudyDate[0..4]}.{StudyDate[4..6]}.{StudyDate[6..8]}"
                : StudyDate;
            var dims = new List<string>();
            if (!string.IsNullOrWhiteSpace(date)) dims.Add(date);
            if (!string.IsNullOrWhiteSpace(Modality)) dims.Add(Modality);
            if (!string.IsNullOrWhiteSpace(StudyDescription)) dims.Add(StudyDescription);
            else if (!string.IsNullOrWhiteSpace(Machine)) dims.Add(Machine);
            var lead = dims.Count > 0 ? string.Join(" · ", dims) : "Untitled study";
            int cine = CineSeriesList.Count;
            int image = ImageSeriesList.Count;
            if (cine > 0 && image > 0)
                return $"{lead} · {cine} sweeps · {image} images";
            if (cine > 0)
                return $"{lead} · {cine} sweeps";
            // With only image series, or none sorted yet, the total SeriesCount is shown, e.g.
            // "2024.03.15 · US · Abdomen · 3 series".
            return $"{lead} · {SeriesCount} series";
        }
    }

    /// <summary>Primary chip text: study description (falling back to machine), with
    /// the date as a small tail.</summary>
    public string ChipText
    {
        get
        {
            var date = StudyDate.Length == 8
                ? $"{StudyDate[0..4]}.{StudyDate[4..6]}.{StudyDate[6..8]}"
                : StudyDate;
            var primary = !string.IsNullOrWhiteSpace(StudyDescription) ? StudyDescription : Machine;
            // Blank parts are dropped, so the separator appears only when both are present and the
            // result is empty when neither is.
            return string.Join(" · ", new[] { primary, date }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    public string ChipCount => Localizer.Choose($"{SeriesCount} series", $"{SeriesCount} series");

    /// <summary>DICOM PatientName, falling back to PatientID when blank.</summary>
    public string PatientLine => IsVideoStudy ? Localizer.Choose("External Video", "External Video") : (string.IsNullOrWhiteSpace(PatientName) ? (PatientId ?? string.Empty) : PatientName);

    private void OnKeyImagesCollectionChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // OldItems and NewItems are null for a Reset, so items removed by Clear are not
        // unsubscribed here.
        if (args.OldItems != null)
        {
            foreach (KeyImage2 item in args.OldItems)
                item.PropertyChanged -= OnKeyImagesChanged;
        }
        if (args.NewItems != null)
        {
            foreach (KeyImage2 item in args.NewItems)
                item.PropertyChanged += OnKeyImagesChanged;
        }
        NotifyDerived();
    }
}

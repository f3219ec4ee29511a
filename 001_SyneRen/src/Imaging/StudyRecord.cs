/*
 * Holds one worklist study as strings and derives a sortable date-time key and a numeric image
 * count from them. Only Modalities, NumberOfStudyRelatedInstances and NumberOfStudyRelatedSeries
 * raise PropertyChanged, and they turn null into an empty string. The other properties change
 * silently.
 */
namespace Imaging;

/// <summary>One study row shown on the client worklist.</summary>
internal sealed class StudyRecord : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public string StudyInstanceUid { get; set; } = "";
    public string PatientName { get; set; } = "";
    public string PatientId { get; set; } = "";
    public string PatientBirthDate { get; set; } = "";
    public string StudyDate { get; set; } = "";
    public string StudyDateRaw { get; set; } = "";
    public string StudyTimeRaw { get; set; } = "";

    /// <summary>
    /// Sortable "yyyyMMddHHmmss" built from the digits of StudyDateRaw and StudyTimeRaw;
    /// empty when the date has no digits.
    /// </summary>
    public string SortKey
    {
        get
        {
            // Only digits are kept, so separators in the raw date are dropped. A date longer than
            // eight digits is cut to eight, and a shorter one is right-padded with zeros.
            var digits = new string((StudyDateRaw ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length == 0) return "";
            // The part after the first '.' is cut off before filtering, so "101530.123" gives
            // "101530". An empty time pads to "000000", and "1230" pads to "123000".
            var timeDigits = new string((StudyTimeRaw ?? "").Split('.')[0].Where(char.IsDigit).ToArray());
            return digits.PadRight(8, '0')[..8] + timeDigits.PadRight(6, '0')[..6];
        }
    }
    public string StudyDescription { get; set; } = "";
    public string AccessionNumber { get; set; } = "";

    public string Modalities
    {
        get => modalities;
        set
        {
            value ??= "";
            // Comparing after the null check means setting null over an empty value raises
            // nothing.
            if (modalities == value) return;
            modalities = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Modalities)));
        }
    }
    private string modalities = "";

    public string NumberOfStudyRelatedInstances
    {
        get => imageCount;
        set
        {
            value ??= "";
            if (imageCount == value) return;
            imageCount = value;
            OnPropertyChanged(nameof(NumberOfStudyRelatedInstances));
            // ImageCount is computed from this string, so bindings to it must be told as well.
            OnPropertyChanged(nameof(ImageCount));
        }
    }
    private string imageCount = "";

    /// <summary>
    /// A plain flag that raises no change notification.
    /// </summary>
    public bool VetSliceCountsExcluded
    {
        get => vetSliceCountsExcluded;
        set => vetSliceCountsExcluded = value;
    }
    private bool vetSliceCountsExcluded;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Trims before parsing, so " 12 " gives 12. An empty or non-numeric value gives -1.
    /// </summary>
    public int ImageCount => int.TryParse(NumberOfStudyRelatedInstances?.Trim(), out var n) ? n : -1;
    public string ReferringPhysician { get; set; } = "";
    public string InstitutionName { get; set; } = "";
    public string PatientSex { get; set; } = "";

    public string NumberOfStudyRelatedSeries
    {
        get => seriesCount;
        set
        {
            value ??= "";
            if (seriesCount == value) return;
            seriesCount = value;
            OnPropertyChanged(nameof(NumberOfStudyRelatedSeries));
        }
    }
    private string seriesCount = "";

    public string Status { get; set; } = "";

    public string ReportCreator { get; set; } = "";
}

namespace Imaging;

// Patient and study labels of a loaded study.
internal sealed class PatientInfo
{
    /// <summary>
    /// All fields default to empty rather than null, so callers can test with
    /// string.IsNullOrWhiteSpace and need no null checks.
    /// </summary>
    public string PatientName { get; init; } = string.Empty;

    public string PatientId { get; init; } = string.Empty;

    public string StudyDate { get; init; } = string.Empty;

    public string StudyDescription { get; init; } = string.Empty;

    public string Modality { get; init; } = string.Empty;
}

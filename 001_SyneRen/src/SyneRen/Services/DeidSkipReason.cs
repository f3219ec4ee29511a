namespace SyneRen.Services;

/// <summary>
/// Why de-identification leaves an instance out of an export: not skipped, no pixel data, or
/// burned-in annotation (DicomDeidentifier, Dialogs.DicomExporter).
/// </summary>
internal enum DeidSkipReason
{
    None,
    NonImage,
    BurnedIn,
}

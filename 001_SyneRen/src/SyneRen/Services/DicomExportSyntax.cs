namespace SyneRen.Services;

/// <summary>
/// Transfer syntax of the files a DICOM folder export writes (ExportOptionsPanel, Dialogs.DicomExporter):
/// each file's own, Explicit VR Little Endian, or JPEG lossless (SV1) for native pixel data.
/// </summary>
internal enum DicomExportSyntax
{
    Original,
    Uncompressed,
    LosslessJpeg,
}

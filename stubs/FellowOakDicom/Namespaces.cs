// Part of the fo-dicom replacement (see README). Placeholder so that the namespace exists.
namespace FellowOakDicom.IO.Writer
{
    /// <summary>Options of the DICOM writer; CStoreService imports this namespace.</summary>
    public sealed class DicomWriteOptions
    {
    }
}

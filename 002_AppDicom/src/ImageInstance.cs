/*
 * Carries per-file image metadata fixed at initialization; FilePath must be set, and FileName is
 * recomputed from it on every read.
 */
using System.IO;

namespace App.Dicom;

/// <summary>Metadata of a single image instance file.</summary>
internal sealed class ImageInstance
{
    public required string FilePath { get; init; }
    public string FileName => Path.GetFileName(FilePath);
    public int InstanceNumber { get; init; }
    public double? SliceLocation { get; init; }
    public string? AcquisitionTime { get; init; }
    public int Frames { get; init; }
}

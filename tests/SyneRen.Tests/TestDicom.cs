using System.Diagnostics;
using FellowOakDicom;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// DICOM data made by the tests: small monochrome images written with DicomFile.Save, and dcmtk's
/// command-line tools (installed by .ci/run) for compression and independent reading.
/// </summary>
internal static class TestDicom
{
    /// <summary>A 16-bit MONOCHROME2 CT image of <paramref name="pixels"/> (row by row).</summary>
    public static DicomDataset Image(string patientId, string studyUid, string seriesUid, int seriesNumber, int instanceNumber, ushort[] pixels, int columns)
    {
        return new DicomDataset
        {
            { DicomTag.SOPClassUID, DicomUID.CTImageStorage },
            { DicomTag.SOPInstanceUID, DicomUID.Generate() },
            { DicomTag.PatientID, patientId },
            { DicomTag.PatientName, "PATIENT^" + patientId },
            { DicomTag.StudyInstanceUID, studyUid },
            { DicomTag.SeriesInstanceUID, seriesUid },
            { DicomTag.SeriesNumber, seriesNumber.ToString() },
            { DicomTag.InstanceNumber, instanceNumber.ToString() },
            { DicomTag.Modality, "CT" },
            { DicomTag.Rows, (ushort)(pixels.Length / columns) },
            { DicomTag.Columns, (ushort)columns },
            { DicomTag.SamplesPerPixel, (ushort)1 },
            { DicomTag.PhotometricInterpretation, "MONOCHROME2" },
            { DicomTag.BitsAllocated, (ushort)16 },
            { DicomTag.BitsStored, (ushort)16 },
            { new DicomTag(0x0028, 0x0102), (ushort)15 }, // HighBit
            { DicomTag.PixelRepresentation, (ushort)0 },
            { DicomTag.PixelData, pixels },
        };
    }

    public static string Save(DicomDataset dataset, string path)
    {
        new DicomFile(dataset).Save(path);
        return path;
    }

    /// <summary>Runs a dcmtk tool; a non-zero exit fails the test. Returns stdout and stderr.</summary>
    public static string Run(string tool, params string[] args)
    {
        var start = new ProcessStartInfo(tool) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start)!;
        var stderr = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd() + stderr.Result;
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, tool + " failed: " + output);
        return output;
    }
}

/*
 * Writes a volume as two files in one folder: a text header with orientation, origin, spacing and
 * size, and a raw file holding the data samples. The header names the raw file by file name only,
 * so both files must stay together.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using Resources;

namespace App.Dialogs;

/// <summary>
/// Writes a volume as a text header file plus a raw 16-bit data file.
/// </summary>
internal static class VolumeExporter
{
    public static void ExportVolume(VolumeData volume, string path)
    {
        var directory = Path.GetDirectoryName(path);
        // When path has no directory part, Strings.lro() is used as the folder. CreateDirectory
        // does nothing if the folder already exists.
        var targetDirectory = !string.IsNullOrEmpty(directory) ? directory : Strings.lro();
        Directory.CreateDirectory(targetDirectory);

        // The whole file name of path, extension included, is kept and suffixed for each output
        // file.
        var baseName = Path.GetFileName(path);
        var headerPath = Path.Combine(targetDirectory, baseName + Strings.qcp());
        var rawFileName = baseName + Strings.qcq();
        var rawPath = Path.Combine(targetDirectory, rawFileName);

        var header = new StringBuilder();
        header.AppendLine(Strings.qcr());
        header.AppendLine(Strings.qcs());
        header.AppendLine(Strings.qct());
        header.AppendLine(Strings.qcu());
        header.AppendLine(Strings.qcv());

        var separator = Strings.lwj();
        // Nine direction values, the x row then y then z, are joined by the separator into one
        // header line.
        var xDirection = Format(volume.XDirX) + separator + Format(volume.XDirY) + separator + Format(volume.XDirZ) + separator;
        var yDirection = Format(volume.YDirX) + separator + Format(volume.YDirY) + separator + Format(volume.YDirZ) + separator;
        var zDirection = Format(volume.ZDirX) + separator + Format(volume.ZDirY) + separator + Format(volume.ZDirZ);
        header.AppendLine(Strings.qcw() + xDirection + yDirection + zDirection);

        header.AppendLine(Strings.qcx() + Format(volume.OriginX) + separator + Format(volume.OriginY) + separator + Format(volume.OriginZ));
        header.AppendLine(Strings.qcy() + Format(volume.Sx) + separator + Format(volume.Sy) + separator + Format(volume.Sz));
        header.AppendLine(Strings.qcz() + volume.Nx + separator + volume.Ny + separator + volume.Nz);
        header.AppendLine(Strings.qda());
        header.AppendLine(Strings.qdb() + rawFileName);
        File.WriteAllText(headerPath, header.ToString());

        // Two bytes per element. Buffer.BlockCopy copies raw memory, so the samples are written in
        // the machine's byte order.
        var bytes = new byte[volume.Data.Length * 2];
        Buffer.BlockCopy(volume.Data, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(rawPath, bytes);
    }

    private static string Format(double value)
    {
        // The invariant culture keeps a dot as the decimal separator on any locale.
        return value.ToString(Strings.qdc(), CultureInfo.InvariantCulture);
    }
}

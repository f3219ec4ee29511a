using System;
using System.Globalization;
using System.IO;
using System.Text;
using Resources;

namespace Dialogs;

/// <summary>
/// 볼륨을 텍스트 헤더 파일과 원시 픽셀 파일, 두 파일로 내보내는 유틸리티.
///
/// 헤더에는 방향 벡터, 원점, 복셀 간격, 복셀 개수, 픽셀 파일 이름이 기록되고
/// 픽셀 파일에는 복셀 데이터(2바이트 단위)가 헤더 없이 그대로 저장된다.
/// </summary>
internal static class SliceExporter
{
    /// <summary>
    /// <paramref name="path"/> 의 폴더(없으면 기본 폴더)에 파일 이름을 기준으로 헤더와 픽셀 파일을 만든다.
    /// </summary>
    public static void Export(Volume volume, string path)
    {
        var dir = Path.GetDirectoryName(path);
        // An empty directory, as for a bare file name, is replaced by a folder from the string
        // table, then created if missing.
        var directory = !string.IsNullOrEmpty(dir) ? dir : StringTable.GetString198();
        Directory.CreateDirectory(directory);

        var baseName = Path.GetFileName(path);
        // Both file names derive from the full file name, extension included, so the header and
        // pixel file sit side by side.
        var headerPath = Path.Combine(directory, baseName + StringTable.oua());
        var rawFileName = baseName + StringTable.oub();
        var rawPath = Path.Combine(directory, rawFileName);

        var sep = StringTable.GetString323();

        var sb = new StringBuilder();
        sb.AppendLine(StringTable.ouc());
        sb.AppendLine(StringTable.oud());
        sb.AppendLine(StringTable.oue());
        sb.AppendLine(StringTable.ouf());
        sb.AppendLine(StringTable.oug());

        // 방향 벡터 (X, Y, Z 축)
        sb.AppendLine(StringTable.ouh()
            + $"{FormatNumber(volume.XDirX)}{sep}{FormatNumber(volume.XDirY)}{sep}{FormatNumber(volume.XDirZ)}{sep}"
            + $"{FormatNumber(volume.YDirX)}{sep}{FormatNumber(volume.YDirY)}{sep}{FormatNumber(volume.YDirZ)}{sep}"
            + $"{FormatNumber(volume.ZDirX)}{sep}{FormatNumber(volume.ZDirY)}{sep}{FormatNumber(volume.ZDirZ)}");

        // 원점
        sb.AppendLine($"{StringTable.oui()}{FormatNumber(volume.OriginX)}{sep}{FormatNumber(volume.OriginY)}{sep}{FormatNumber(volume.OriginZ)}");

        // 복셀 간격
        sb.AppendLine($"{StringTable.ouj()}{FormatNumber(volume.SpacingX)}{sep}{FormatNumber(volume.SpacingY)}{sep}{FormatNumber(volume.SpacingZ)}");

        // 복셀 개수
        sb.AppendLine($"{StringTable.ouk()}{volume.VoxelCountX}{sep}{volume.VoxelCountY}{sep}{volume.VoxelCountZ}");

        sb.AppendLine(StringTable.oul());

        // 픽셀 파일 이름
        sb.AppendLine($"{StringTable.oum()}{rawFileName}");

        // The header is written first; if the pixel write then fails, the header is left pointing
        // at a missing or stale file.
        File.WriteAllText(headerPath, sb.ToString());

        // Two bytes per element assumes Data holds 16-bit values; BlockCopy copies them in the
        // machine's byte order.
        var bytes = new byte[volume.Data.Length * 2];
        Buffer.BlockCopy(volume.Data, 0, bytes, 0, bytes.Length);
        File.WriteAllBytes(rawPath, bytes);
    }

    private static string FormatNumber(double value)
        => value.ToString(StringTable.oun(), CultureInfo.InvariantCulture);
}

using System;
using System.Globalization;
using FellowOakDicom;
using Resources;

namespace Dialogs;

/// <summary>
/// DICOM 파일에서 픽셀 간격(mm/pixel) 정보를 추출하는 유틸리티.
///
/// 탐색 순서:
/// 1) PixelSpacing (0028,0030)
/// 2) ImagerPixelSpacing (0018,1164)
/// 3) SequenceOfUltrasoundRegions (0018,6011) SQ 내 RegionDataType==1 항목의
///    PhysicalDeltaX/Y (cm 로 간주해 mm 로 변환)
/// 4) 리소스에 정의된 추가 태그
///
/// 반환 값은 PixelSpacing 과 같은 (행 간격, 열 간격) 순서.
/// </summary>
internal static class PixelSpacingReader
{
    /// <summary>
    /// DICOM 파일에서 픽셀 간격(mm/pixel)을 추출한다.
    /// 모두 실패 시 (1.0, 1.0, false).
    /// </summary>
    public static (double X, double Y, bool Found) ReadPixelSpacing(string filePath)
    {
        try
        {
            // Any load failure falls into the outer catch and ends in the (1, 1, false) default.
            var dataset = DicomFile.Open(filePath, FileReadOption.Default).Dataset;

            // ---- 1) 일반 표준 태그 ----
            // (0028,0030) PixelSpacing
            if (TryReadPixelSpacing(dataset, DicomTag.PixelSpacing, out var sx, out var sy))
                return (sx, sy, true);

            // (0018,1164) ImagerPixelSpacing
            if (TryReadPixelSpacing(dataset, DicomTag.ImagerPixelSpacing, out sx, out sy))
                return (sx, sy, true);

            // ---- 2) 초음파(US) Region SQ ----
            if (TryReadUltrasoundPixelSpacing(dataset, out var usX, out var usY))
                return (usX, usY, true);

            // ---- 3) 추가 태그 ----
            try
            {
                // The tag text comes from the string table; a parse failure is swallowed so the
                // default is still returned.
                var iceSx = DicomTag.Parse(StringTable.otz());
                if (TryReadPixelSpacing(dataset, iceSx, out sx, out sy))
                    return (sx, sy, true);
            }
            catch
            {
                // 무시 — 태그 파싱 실패
            }
        }
        catch
        {
            // DICOM 로드 실패 — 손상되었거나 DICOM 이 아닌 파일
        }

        // 1.0 mm per pixel makes measurements equal pixel counts; Found=false lets callers tell
        // this apart from real spacing.
        return (1.0, 1.0, false);
    }

    /// <summary>
    /// 주어진 DicomTag 로 픽셀 간격 2값을 읽는다.
    /// 배열 [0] = 행 간격(mm), [1] = 열 간격(mm).
    /// 값이 2개 미만이거나 0 이하면 실패.
    /// </summary>
    private static bool TryReadPixelSpacing(DicomDataset dataset, DicomTag tag, out double x, out double y)
    {
        x = y = 0;
        try
        {
            if (!dataset.Contains(tag))
                return false;

            // 방식 1) double[] 로 조회
            double[] values = null;
            try
            {
                values = dataset.GetValues<double>(tag);
                // Both values must be present and positive; a zero or negative spacing falls
                // through to string parsing rather than being accepted.
                if (values is { Length: >= 2 } && values[0] > 0 && values[1] > 0)
                {
                    x = values[0];
                    y = values[1];
                    return true;
                }
            }
            catch
            {
                // 타입 불일치 등 — 문자열 파싱으로 넘어감
            }

            // 방식 2) 문자열 파싱
            var str = dataset.GetString(tag);
            if (string.IsNullOrWhiteSpace(str))
                return false;

            // 구분자: 백슬래시(\) 또는 슬래시(/)
            var parts = str.Split(new[] { '\\', '/' });
            // InvariantCulture keeps '.' as the decimal point regardless of the machine locale.
            if (parts.Length >= 2 &&
                double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val0) &&
                double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var val1) &&
                val0 > 0 && val1 > 0)
            {
                x = val0;
                y = val1;
                return true;
            }
        }
        catch
        {
            // 파싱 실패 — 값이 비정상이거나 포맷 불일치
        }

        return false;
    }

    /// <summary>
    /// 초음파(US) DICOM dataset 에서 픽셀 간격을 추출한다.
    ///
    /// SequenceOfUltrasoundRegions SQ 내부에서 RegionDataType==1 항목을 우선 사용하고,
    /// 없으면 첫 번째 Region 을 사용한다.
    /// 결과는 PixelSpacing 과 같은 (행, 열) 순서: xMm = Y 방향, yMm = X 방향 간격.
    /// </summary>
    private static bool TryReadUltrasoundPixelSpacing(DicomDataset dataset, out double xMm, out double yMm)
    {
        xMm = yMm = 0;

        try
        {
            if (!dataset.Contains(DicomTag.SequenceOfUltrasoundRegions))
                return false;

            var regionSequence = dataset.GetSequence(DicomTag.SequenceOfUltrasoundRegions);
            if (regionSequence == null || regionSequence.Items.Count == 0)
                return false;

            DicomDataset? physicalRegion = null;
            foreach (var item in regionSequence.Items)
            {
                // A RegionDataType of 1 is preferred; without it the first region is used whatever
                // its type.
                if (item.GetSingleValueOrDefault(DicomTag.RegionDataType, 0) == 1)
                {
                    physicalRegion = item;
                    break;
                }
            }

            // 해당 Region 이 없으면 첫 번째 Region 으로 시도
            physicalRegion ??= regionSequence.Items[0];

            // PhysicalDeltaX/Y 조회, 숫자로 읽지 못하면 문자열 파싱으로 폴백
            var deltaX = physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalDeltaX, 0.0);
            var deltaY = physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalDeltaY, 0.0);
            // The string fallback runs when either delta is non-positive, and then both are
            // re-read and must both parse positive.
            if (deltaX <= 0 || deltaY <= 0)
            {
                if (!double.TryParse(physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalDeltaX, StringTable.GetString15()), NumberStyles.Float, CultureInfo.InvariantCulture, out deltaX) || deltaX <= 0)
                    return false;
                if (!double.TryParse(physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalDeltaY, StringTable.GetString15()), NumberStyles.Float, CultureInfo.InvariantCulture, out deltaY) || deltaY <= 0)
                    return false;
            }

            // PhysicalUnits 태그로 단위 확인 (0 = None, 3 = Centimeter)
            var unitX = physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalUnitsXDirection, 3);
            var unitY = physicalRegion.GetSingleValueOrDefault(DicomTag.PhysicalUnitsYDirection, 3);

            // The swap keeps PixelSpacing order: X returns the row (Y-direction) spacing. E.g.
            // PhysicalDeltaX 0.02 and DeltaY 0.03 give (0.3, 0.2).
            yMm = ToMmPerPixel(deltaX, unitX);
            xMm = ToMmPerPixel(deltaY, unitY);

            return yMm > 0 && xMm > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Physical Delta 값을 mm/pixel 간격으로 변환.
    /// 단위와 무관하게 cm 로 간주해 10 을 곱한다.
    /// </summary>
    private static double ToMmPerPixel(double deltaMeterOrCm, int physicalUnit)
    {
        switch (physicalUnit)
        {
            case 0: // None
                return deltaMeterOrCm * 10;
            case 3: // Centimeter
                return deltaMeterOrCm * 10;
            default:
                return deltaMeterOrCm * 10;
        }
    }

    /// <summary>
    /// 이미지 픽셀 좌표에서 mm 단위 거리 계산.
    /// 간격은 PixelSpacing 순서(행 간격, 열 간격)로 받는다.
    /// </summary>
    public static double Distance(double x1, double y1, double x2, double y2, double rowSpacing, double columnSpacing)
    {
        // Columns change along x, so dx uses column spacing; e.g. a 10-pixel run at 0.3 mm columns
        // is 3 mm.
        var dx = (x2 - x1) * columnSpacing;
        var dy = (y2 - y1) * rowSpacing;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

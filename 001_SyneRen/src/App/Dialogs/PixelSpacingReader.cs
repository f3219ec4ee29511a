/*
 * Finds the physical size of one pixel in a DICOM file by trying several sources in order: Pixel
 * Spacing, Imager Pixel Spacing, the ultrasound region sequence, then a tag parsed from a resource
 * string. A source that is missing, malformed or not positive is passed over. Any exception
 * outside the per-source guards ends the search. The third tuple item tells the caller whether
 * spacing was found; otherwise it gets 1 by 1 and false. Distance then applies row and column
 * spacing to a segment measured in pixels.
 */
using System;
using System.Globalization;
using FellowOakDicom;
using Resources;

namespace App.Dialogs;

/// <summary>
/// Reads physical pixel spacing (in millimetres) from a DICOM file.
/// </summary>
internal static class PixelSpacingReader
{
    /// <summary>
    /// Returns the tuple (row spacing, column spacing, found).
    /// </summary>
    public static (double, double, bool) ReadPixelSpacing(string filePath)
    {
        try
        {
            var dataset = DicomFile.Open(filePath, FileReadOption.Default, 0).Dataset;

            if (TryReadSpacing(dataset, DicomTag.PixelSpacing, out var rowSpacing, out var columnSpacing))
            {
                return (rowSpacing, columnSpacing, true);
            }

            if (TryReadSpacing(dataset, DicomTag.ImagerPixelSpacing, out var imagerRow, out var imagerColumn))
            {
                return (imagerRow, imagerColumn, true);
            }

            if (TryReadUltrasoundSpacing(dataset, out var ultrasoundRow, out var ultrasoundColumn))
            {
                return (ultrasoundRow, ultrasoundColumn, true);
            }

            try
            {
                // The inner catch covers only the parsed custom tag; in either case the default
                // result follows.
                var customTag = DicomTag.Parse(Strings.qco());
                if (TryReadSpacing(dataset, customTag, out var customRow, out var customColumn))
                {
                    return (customRow, customColumn, true);
                }
            }
            catch
            {
            }
        }
        catch
        {
        }

        // Reached when no source gives two positive values, or when the file cannot be opened.
        return (1.0, 1.0, false);
    }

    private static bool TryReadSpacing(DicomDataset dataset, DicomTag tag, out double rowSpacing, out double columnSpacing)
    {
        rowSpacing = columnSpacing = 0.0;
        try
        {
            if (!dataset.Contains(tag))
            {
                return false;
            }

            try
            {
                // The typed read comes first. If it throws or yields fewer than two positive
                // values, the raw string is parsed instead.
                var values = dataset.GetValues<double>(tag);
                if (values != null && values.Length >= 2 && values[0] > 0.0 && values[1] > 0.0)
                {
                    rowSpacing = values[0];
                    columnSpacing = values[1];
                    return true;
                }
            }
            catch
            {
                // Fall back to parsing the raw string value.
            }

            var text = dataset.GetString(tag);
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Splits on backslash or slash and parses with the invariant culture, so text such as
            // 0.5\0.5 gives 0.5 and 0.5 on any locale. Only the first two parts are used.
            var parts = text.Split('\\', '/');
            if (parts.Length >= 2 &&
                double.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var row) &&
                double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var column) &&
                row > 0.0 && column > 0.0)
            {
                rowSpacing = row;
                columnSpacing = column;
                return true;
            }
        }
        catch
        {
        }

        return false;
    }

    private static bool TryReadUltrasoundSpacing(DicomDataset dataset, out double rowSpacing, out double columnSpacing)
    {
        rowSpacing = columnSpacing = 0.0;
        try
        {
            if (!dataset.Contains(DicomTag.SequenceOfUltrasoundRegions))
            {
                return false;
            }

            var sequence = dataset.GetSequence(DicomTag.SequenceOfUltrasoundRegions);
            if (sequence == null || sequence.Items.Count == 0)
            {
                return false;
            }

            DicomDataset? region = null;
            // Prefers the first region whose RegionDataType is 1; otherwise the first region is
            // used.
            foreach (var item in sequence.Items)
            {
                if (item.GetSingleValueOrDefault(DicomTag.RegionDataType, 0) == 1)
                {
                    region = item;
                    break;
                }
            }

            region ??= sequence.Items[0];

            var deltaX = region.GetSingleValueOrDefault(DicomTag.PhysicalDeltaX, 0.0);
            var deltaY = region.GetSingleValueOrDefault(DicomTag.PhysicalDeltaY, 0.0);
            // If either typed delta is not positive, both are read again as text and parsed. Any
            // parse failure or non-positive value returns false.
            if (deltaX <= 0.0 || deltaY <= 0.0)
            {
                if (!double.TryParse(region.GetSingleValueOrDefault(DicomTag.PhysicalDeltaX, Strings.lkn()), NumberStyles.Float, CultureInfo.InvariantCulture, out deltaX) || deltaX <= 0.0)
                {
                    return false;
                }

                if (!double.TryParse(region.GetSingleValueOrDefault(DicomTag.PhysicalDeltaY, Strings.lkn()), NumberStyles.Float, CultureInfo.InvariantCulture, out deltaY) || deltaY <= 0.0)
                {
                    return false;
                }
            }

            var unitsX = region.GetSingleValueOrDefault(DicomTag.PhysicalUnitsXDirection, 3);
            var unitsY = region.GetSingleValueOrDefault(DicomTag.PhysicalUnitsYDirection, 3);
            // X deltas run across columns and Y deltas run down rows, which is why X feeds
            // columnSpacing and Y feeds rowSpacing.
            columnSpacing = ToMillimeters(deltaX, unitsX);
            rowSpacing = ToMillimeters(deltaY, unitsY);
            return columnSpacing > 0.0 && rowSpacing > 0.0;
        }
        catch
        {
            return false;
        }
    }

    private static double ToMillimeters(double value, int units)
    {
        _ = units;
        // Scales by 10, so a delta of 0.02 becomes 0.2.
        return value * 10.0;
    }

    /// <summary>
    /// Scales each pixel difference by its spacing before applying Pythagoras. For example, (0,0)
    /// to (3,4) with row spacing 0.5 and column spacing 2 gives dx 6, dy 2 and a distance of about
    /// 6.32.
    /// </summary>
    public static double Distance(double x1, double y1, double x2, double y2, double rowSpacing, double columnSpacing)
    {
        var dx = (x2 - x1) * columnSpacing;
        var dy = (y2 - y1) * rowSpacing;
        return Math.Sqrt(dx * dx + dy * dy);
    }
}

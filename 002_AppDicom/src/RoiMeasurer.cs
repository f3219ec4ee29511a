/*
 * Measures pixel values inside a single-pixel pick, an ellipse or a polygon on one frame of a
 * DICOM file, and reports mean, min, max, standard deviation, pixel count and a geometric area.
 * Each public Measure method computes the area itself and passes two closures to ComputeRaw:
 * bounds, which gets the image width and height and returns a pixel bounding box, and inside,
 * which tests one pixel. ComputeRaw opens the file, reads the frame bytes through
 * ReadRawFrameDiagnostics, decodes every pixel in the clipped box that passes inside, and applies
 * rescale slope and intercept. Failures come back as a result with Count 0 and a Debug message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.IO.Buffer;

namespace App.Dicom;

internal static class RoiMeasurer
{
    /// <summary>
    /// Count 0 marks a result with no measured pixels, and Debug then says why. Mean, Min and Max
    /// are rescaled values, and IsHu only says whether they are to be read as Hounsfield units.
    /// </summary>
    public readonly struct RoiStatistics
    {
        public double Mean { get; init; }
        public double Min { get; init; }
        public double Max { get; init; }
        public double StdDev { get; init; }
        public int Count { get; init; }
        public bool IsHu { get; init; }
        public double Area { get; init; }
        public bool AreaIsMm2 { get; init; }
        public string? Debug { get; init; }
    }

    /// <summary>
    /// Floors the coordinates to one pixel, so (10.7, 3.2) picks pixel (10, 3). The area is fixed
    /// at 1.0 and is never in mm².
    /// </summary>
    public static RoiStatistics? MeasureCircle(string filePath, double cx, double cy, int frame = 0)
    {
        int px = (int)Math.Floor(cx);
        int py = (int)Math.Floor(cy);
        return ComputeRaw(
            filePath,
            frame,
            finalArea: 1.0,
            isMm2: false,
            bounds: (w, h) =>
            {
                // The clamp runs inside bounds because the image size is only known after the file
                // is opened. The inside test reads the clamped px and py, so ComputeRaw must call
                // bounds before inside; a pick at x=600 on a 512-wide image measures x=511.
                px = Math.Clamp(px, 0, w - 1);
                py = Math.Clamp(py, 0, h - 1);
                return (px, px, py, py);
            },
            inside: (x, y) => x == px && y == py,
            modeDebug: () => $"Inspection point PICK x={px} y={py}");
    }

    public static RoiStatistics? MeasureEllipse(string filePath, double cx, double cy, double rx, double ry, double spacingMm = 1.0, double sliceSpacingMm = 1.0, bool useMm = false, int frame = 0)
    {
        // Shifts by half a pixel so that pixel index x has its centre at x; cx=10.5 centres the
        // ellipse on pixel 10.
        double centerX = cx - 0.5;
        double centerY = cy - 0.5;
        // A radius of at least 0.5 keeps rx2 and ry2 above zero in the inside test and keeps the
        // area above zero.
        double rxSafe = Math.Max(0.5, rx);
        double rySafe = Math.Max(0.5, ry);

        double finalArea;
        bool isMm2;
        if (useMm && spacingMm > 0 && sliceSpacingMm > 0)
        {
            // rx is scaled by sliceSpacingMm and ry by spacingMm; with rx=10, ry=5 and both
            // spacings at 0.5 the area is π·5·2.5 ≈ 39.27 mm².
            finalArea = Math.PI * (rxSafe * sliceSpacingMm) * (rySafe * spacingMm);
            isMm2 = true;
        }
        else
        {
            finalArea = Math.PI * rxSafe * rySafe;
            isMm2 = false;
        }

        double rx2 = rxSafe * rxSafe;
        double ry2 = rySafe * rySafe;
        // The bounds closure clamps these copies and the inside closure reads the clamped values.
        double centerXLocal = centerX;
        double centerYLocal = centerY;

        return ComputeRaw(
            filePath,
            frame,
            finalArea,
            isMm2,
            bounds: (w, h) =>
            {
                centerXLocal = Math.Clamp(centerXLocal, 0, w - 1);
                centerYLocal = Math.Clamp(centerYLocal, 0, h - 1);
                // The box can reach past the image edges; ComputeRaw clips it to the image.
                int minX = (int)Math.Floor(centerXLocal - rxSafe);
                int maxX = (int)Math.Ceiling(centerXLocal + rxSafe);
                int minY = (int)Math.Floor(centerYLocal - rySafe);
                int maxY = (int)Math.Ceiling(centerYLocal + rySafe);
                return (minX, maxX, minY, maxY);
            },
            inside: (x, y) =>
            {
                double dx = x - centerXLocal;
                double dy = y - centerYLocal;
                // Ellipse equation on pixel indices: with centre (10,10) and both radii 2, pixel
                // (12,10) gives exactly 1.0 and counts, while (12,11) gives 1.25 and does not.
                return (dx * dx) / rx2 + (dy * dy) / ry2 <= 1.0;
            },
            modeDebug: () => $"Inspection ellipse center=({centerXLocal:F1},{centerYLocal:F1})");
    }

    public static RoiStatistics? MeasurePolygon(string filePath, IReadOnlyList<(double X, double Y)> points, double spacingMm = 1.0, double sliceSpacingMm = 1.0, bool isMm2 = false, int frame = 0)
    {
        // Returns before the file is opened, with Area left at 0.
        if (points.Count < 3)
            return new RoiStatistics { Count = 0, Debug = "Polygon must have at least 3 points." };

        // Shoelace sum; for the square (0,0),(4,0),(4,4),(0,4) the terms are 0, 16, 16, 0, so
        // rawArea is 32/2 = 16.
        double area = 0;
        for (int i = 0; i < points.Count; i++)
        {
            var p1 = points[i];
            var p2 = points[(i + 1) % points.Count];
            area += (p1.X * p2.Y) - (p2.X * p1.Y);
        }
        double rawArea = Math.Abs(area) / 2.0;
        // Both spacings multiply the area together. The flag reported as AreaIsMm2 is convert, so
        // isMm2 with a zero spacing gives a pixel area marked as such.
        bool convert = isMm2 && spacingMm > 0 && sliceSpacingMm > 0;
        double finalArea = convert ? rawArea * spacingMm * sliceSpacingMm : rawArea;

        // The vertex bounding box is not clamped here; ComputeRaw clips it to the image.
        double minX = points.Min(p => p.X);
        double maxX = points.Max(p => p.X);
        double minY = points.Min(p => p.Y);
        double maxY = points.Max(p => p.Y);

        // Pixel index (x, y) is tested at its centre (x+0.5, y+0.5).
        return ComputeRaw(
            filePath,
            frame,
            finalArea,
            convert,
            bounds: (w, h) => (
                MinX: (int)Math.Floor(minX),
                MaxX: (int)Math.Ceiling(maxX),
                MinY: (int)Math.Floor(minY),
                MaxY: (int)Math.Ceiling(maxY)),
            inside: (x, y) => PointInPolygon(x + 0.5, y + 0.5),
            modeDebug: () => $"Inspection polygon points={points.Count}");

        // Even-odd ray casting toward +x, flipping inside at each edge crossed. The Y test only
        // passes for edges that straddle y, so the divisor is never zero. On the square above,
        // centre (2.5,2.5) crosses only the edge at x=4 and is inside.
        bool PointInPolygon(double x, double y)
        {
            bool inside = false;
            int j = points.Count - 1;
            for (int i = 0; i < points.Count; i++)
            {
                if (((points[i].Y > y) != (points[j].Y > y)) &&
                    (x < (points[j].X - points[i].X) * (y - points[i].Y) / (points[j].Y - points[i].Y) + points[i].X))
                    inside = !inside;
                j = i;
            }
            return inside;
        }
    }

    static RoiStatistics? ComputeRaw(
        string? filePath,
        int frame,
        double finalArea,
        bool isMm2,
        Func<int, int, (int MinX, int MaxX, int MinY, int MaxY)> bounds,
        Func<int, int, bool> inside,
        Func<string> modeDebug)
    {
        // Early exits still carry the area computed by the caller.
        if (string.IsNullOrWhiteSpace(filePath)) return new RoiStatistics { Count = 0, Area = finalArea, AreaIsMm2 = isMm2, Debug = "filePath가 null이거나 비었습니다" };
        if (!File.Exists(filePath)) return new RoiStatistics { Count = 0, Area = finalArea, AreaIsMm2 = isMm2, Debug = "File not found" };

        try
        {
            DicomFile file;
            // If opening with SkipLargeTags throws, the file is opened again with default options.
            try
            {
                file = DicomFile.Open(filePath, FileReadOption.SkipLargeTags);
            }
            catch
            {
                file = DicomFile.Open(filePath, FileReadOption.Default);
            }

            var dataset = file.Dataset;
            int rows = dataset.GetSingleValueOrDefault<int>(DicomTag.Rows, 0);
            int columns = dataset.GetSingleValueOrDefault<int>(DicomTag.Columns, 0);
            if (rows <= 0 || columns <= 0)
            {
                return new RoiStatistics { Count = 0, Area = finalArea, AreaIsMm2 = isMm2, Debug = $"데이터셋 이미지 크기 오류 cols={columns}, rows={rows}" };
            }

            double rescaleSlope = GetDoubleOrDefault(dataset, DicomTag.RescaleSlope, 1.0);
            double rescaleIntercept = GetDoubleOrDefault(dataset, DicomTag.RescaleIntercept, 0.0);
            string modality0 = (dataset.GetSingleValueOrDefault<string>(DicomTag.Modality, "") ?? "").ToUpperInvariant();
            // CT is always HU and DX, CR, DR and XA never are. Any other modality counts as HU
            // only when slope or intercept is more than 0.01 from the identity, so MR with slope 1
            // and intercept 0 gives false and slope 2.5 gives true.
            bool isHu = modality0 == "CT"
                         || (modality0 != "DX" && modality0 != "CR" && modality0 != "DR" && modality0 != "XA"
                             && (Math.Abs(rescaleIntercept) > 0.01 || Math.Abs(rescaleSlope - 1.0) > 0.01));

            // A missing or zero frame count becomes 1, and the requested frame is clamped into
            // range.
            int NumberOfFrames = Math.Max(1, dataset.GetSingleValueOrDefault<int>(DicomTag.NumberOfFrames, 1));
            frame = Math.Clamp(frame, 0, NumberOfFrames - 1);

            int bitsAllocated = dataset.GetSingleValueOrDefault<int>(DicomTag.BitsAllocated, 16);
            int bitsStored = dataset.GetSingleValueOrDefault<int>(DicomTag.BitsStored, bitsAllocated);
            bool pixelRepresentation = dataset.GetSingleValueOrDefault<int>(DicomTag.PixelRepresentation, 0) == 1;
            int samplesPerPixel = Math.Max(1, dataset.GetSingleValueOrDefault<int>(DicomTag.SamplesPerPixel, 1));
            int planarConfiguration = dataset.GetSingleValueOrDefault<int>(DicomTag.PlanarConfiguration, 0);
            string transferSyntax = dataset.InternalTransferSyntax?.UID?.Name ?? "unknown";

            string headerDebug =
                $"mod={modality0}, bits={bitsStored}/{bitsAllocated}, signed={(pixelRepresentation ? 1 : 0)}, " +
                $"SPP={samplesPerPixel}, XSZ={transferSyntax}";

            // Despite the names, these are whole-frame byte counts for 8-bit and 16-bit
            // single-sample data; for 512×512 they are 262144 and 524288. They serve as minimum
            // buffer sizes in the fallback below.
            int rowStride = rows * columns;
            int rowStride16 = rows * columns * 2;

            byte[]? rawPixel = null;
            string rawError = "";
            try
            {
                rawPixel = ReadRawFrameDiagnostics(dataset, frame, rows, columns, bitsAllocated, samplesPerPixel);
            }
            catch (Exception ex)
            {
                rawError = ex.Message;
            }

            if (rawPixel == null || rawPixel.Length == 0)
            {
                return new RoiStatistics
                {
                    Count = 0,
                    Area = finalArea,
                    AreaIsMm2 = isMm2,
                    IsHu = isHu,
                    Debug = $"Raw pixel을 읽지 못했습니다. {headerDebug} | {rawError}"
                };
            }

            int bytePerChannel = Math.Max(1, bitsAllocated / 8);
            int xStride = bytePerChannel * (planarConfiguration == 0 ? samplesPerPixel : 1);
            int yStride;

            // With planar configuration 1 the channels are separate planes, so the offsets stay in
            // the first plane and only the first channel is measured. Interleaved 8-bit RGB with
            // 100 columns gives xStride 3 and yStride 300.
            if (planarConfiguration == 1 && samplesPerPixel > 1)
            {
                xStride = bytePerChannel;
                yStride = columns * bytePerChannel;
            }
            else
            {
                xStride = bytePerChannel * samplesPerPixel;
                yStride = columns * xStride;
            }

            // A buffer shorter than the declared layout is reread as single-sample 16-bit if it
            // holds rows·columns·2 bytes, otherwise as 8-bit if it holds rows·columns bytes,
            // otherwise the call fails. A 512×512 frame declared as 16-bit RGB but holding 524288
            // bytes is read as 16-bit grayscale.
            if (rawPixel.Length < rows * yStride)
            {
                if (bitsAllocated > 8 && rawPixel.Length >= rowStride16)
                {
                    samplesPerPixel = 1;
                    bytePerChannel = 2;
                    xStride = 2;
                    yStride = columns * 2;
                    planarConfiguration = 0;
                }
                else if (rawPixel.Length >= rowStride)
                {
                    samplesPerPixel = 1;
                    bytePerChannel = 1;
                    bitsAllocated = 8;
                    bitsStored = Math.Min(bitsStored, 8);
                    xStride = 1;
                    yStride = columns;
                }
                else
                {
                    return new RoiStatistics
                    {
                        Count = 0,
                        Area = finalArea,
                        AreaIsMm2 = isMm2,
                        IsHu = isHu,
                        Debug = $"버퍼 크기가 유효하지 않습니다. raw={rawPixel.Length}, expected≥{rowStride16} | {headerDebug}"
                    };
                }
            }

            // This is the first call of bounds, made before any inside call, which the Measure
            // closures need. The box is then clipped to the image.
            var (minX, maxX, minY, maxY) = bounds(columns, rows);
            int boundedMinX = Math.Max(0, minX);
            int boundedMaxX = Math.Min(columns - 1, maxX);
            int boundedMinY = Math.Max(0, minY);
            int boundedMaxY = Math.Min(rows - 1, maxY);

            double sum = 0;
            double sum2 = 0;
            // These start values are replaced by the first pixel; the count==0 return keeps them
            // from being reported.
            double hMin = double.MaxValue;
            double hMax = double.MinValue;
            int count = 0;

            // Above 16 bits, four little-endian bytes are read and no bitsStored mask is applied.
            bool use16 = bitsAllocated > 8;
            bool use24 = bitsAllocated > 16;

            for (int y = boundedMinY; y <= boundedMaxY; y++)
            {
                for (int x = boundedMinX; x <= boundedMaxX; x++)
                {
                    if (!inside(x, y)) continue;

                    int offset;
                    if (planarConfiguration == 1 && samplesPerPixel > 1)
                    {
                        offset = y * columns * bytePerChannel + x * bytePerChannel;
                    }
                    else
                    {
                        offset = y * yStride + x * xStride;
                    }

                    // Pixels whose offset lies outside the buffer are skipped and not counted.
                    if (offset < 0 || offset >= rawPixel.Length) continue;

                    double raw;
                    if (use24 && offset + 4 <= rawPixel.Length)
                    {
                        uint v24 = (uint)rawPixel[offset]
                                   | ((uint)rawPixel[offset + 1] << 8)
                                   | ((uint)rawPixel[offset + 2] << 16)
                                   | ((uint)rawPixel[offset + 3] << 24);
                        raw = pixelRepresentation ? unchecked((int)v24) : v24;
                    }
                    else if (use16 && offset + 2 <= rawPixel.Length)
                    {
                        // Little-endian 16-bit value masked to bitsStored and sign-extended from
                        // that width: with 12 stored bits, 0xFFF (4095) is at least 2048, so it
                        // becomes 4095 − 4096 = −1.
                        int v = (rawPixel[offset] | (rawPixel[offset + 1] << 8)) & 0xFFFF;
                        int bits = bitsStored >= 16 ? 0xFFFF : ((1 << bitsStored) - 1);
                        v &= bits;

                        if (pixelRepresentation)
                        {
                            int bits2 = Math.Clamp(bitsStored, 1, 16);
                            if (v >= (1 << (bits2 - 1))) v -= (1 << bits2);
                            raw = v;
                        }
                        else
                        {
                            raw = v;
                        }
                    }
                    else
                    {
                        // A signed 8-bit value above 127 is wrapped, so 200 becomes −56.
                        raw = rawPixel[offset];
                        if (pixelRepresentation && raw > 127) raw -= 256;
                    }

                    // Modality rescale, e.g. raw 1024 with slope 1 and intercept −1024 gives 0.
                    double hu = raw * rescaleSlope + rescaleIntercept;
                    sum += hu;
                    sum2 += hu * hu;
                    hMin = Math.Min(hMin, hu);
                    hMax = Math.Max(hMax, hu);
                    count++;
                }
            }

            if (count == 0)
            {
                return new RoiStatistics
                {
                    Count = 0,
                    Area = finalArea,
                    AreaIsMm2 = isMm2,
                    IsHu = isHu,
                    Debug = $"ROI 내부 픽셀 없음 {modeDebug()} | {headerDebug}"
                };
            }

            double mean = sum / count;
            // Population variance as E[x²] − mean², floored at 0 because rounding can make it
            // slightly negative.
            double variance = Math.Max(0, (sum2 / count) - (mean * mean));

            return new RoiStatistics
            {
                Mean = mean,
                Min = hMin,
                Max = hMax,
                StdDev = Math.Sqrt(variance),
                Count = count,
                IsHu = isHu,
                Area = finalArea,
                AreaIsMm2 = isMm2,
                Debug = $"OK count={count} | {headerDebug} | slope={rescaleSlope:0.0000}, intercept={rescaleIntercept:0.0000}"
            };
        }
        catch (Exception ex)
        {
            // Any other exception becomes a Count 0 result that keeps the area.
            return new RoiStatistics { Count = 0, Area = finalArea, AreaIsMm2 = isMm2, Debug = "Exception: " + ex.Message };
        }
    }

    /// <summary>
    /// First reads the frame directly and returns it if it holds rows·columns·bytesPerPixel bytes.
    /// If it is shorter and the transfer syntax is encapsulated, the dataset is transcoded to
    /// Explicit VR Little Endian and read again, and the result is accepted at the smaller of the
    /// expected size and rows·columns. Otherwise the short buffer is returned and ComputeRaw's size
    /// checks decide.
    /// </summary>
    static byte[]? ReadRawFrameDiagnostics(DicomDataset dataset, int frame, int rows, int columns, int bitsAlloc, int samplesPerPixel)
    {
        int bytesPerPixel = Math.Max(1, bitsAlloc / 8 * Math.Max(1, samplesPerPixel));
        int expectedBytes = rows * columns * bytesPerPixel;

        byte[]? ReadFrame(DicomDataset source)
        {
            var pixelData = DicomPixelData.Create(source, false);
            int frameIndex = frame;
            // A frame index past the pixel data's own frame count falls back to frame 0.
            if (frameIndex >= pixelData.NumberOfFrames) frameIndex = 0;
            return TryGetBufferData(pixelData.GetFrame(frameIndex));
        }

        byte[]? raw = ReadFrame(dataset);
        if (raw != null && raw.Length >= expectedBytes) return raw;

        DicomTransferSyntax? ts = dataset.InternalTransferSyntax;
        if (ts != null && ts.IsEncapsulated)
        {
            try
            {
                var inFile = new DicomFile(dataset);
                var transcoded = new FellowOakDicom.Imaging.Codec.DicomTranscoder(
                    ts,
                    DicomTransferSyntax.ExplicitVRLittleEndian,
                    null,
                    null).Transcode(inFile);
                raw = ReadFrame(transcoded.Dataset);
                if (raw != null && raw.Length >= Math.Min(expectedBytes, rows * columns)) return raw;
            }
            catch
            {
                // A failed transcode returns null even when a short direct read exists.
                return null;
            }
        }

        return raw;
    }

    /// <summary>
    /// Tries the buffer's Data array first. If that throws or is empty, it copies through
    /// GetByteRange, which only works when the size is positive and fits in an int.
    /// </summary>
    static byte[]? TryGetBufferData(IByteBuffer? buffer)
    {
        if (buffer == null) return null;
        try
        {
            byte[] arr = buffer.Data;
            if (arr is not null && arr.Length > 0) return arr;
        }
        catch { }

        try
        {
            long size = buffer.Size;
            if (size <= 0 || size > int.MaxValue) return null;
            var copy = new byte[(int)size];
            buffer.GetByteRange(0, (int)size, copy);
            return copy;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Tries a typed double read first, then parses the string value with invariant culture, so
    /// "-1024" gives −1024. If both fail, def is returned.
    /// </summary>
    static double GetDoubleOrDefault(DicomDataset dataset, DicomTag tag, double def)
    {
        try
        {
            if (dataset.TryGetSingleValue<double>(tag, out var val)) return val;
        }
        catch { }

        try
        {
            var s = dataset.GetSingleValueOrDefault<string>(tag, "");
            if (double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d)) return d;
        }
        catch { }

        return def;
    }
}

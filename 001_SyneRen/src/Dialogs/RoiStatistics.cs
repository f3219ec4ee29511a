/*
 * Measures the mean, minimum, maximum, standard deviation and pixel count of rescaled pixel values
 * inside a single point, an ellipse or a polygon on one frame of a DICOM file, using fo-dicom.
 * Each public measure method works out its shape's geometry and area, then hands Compute two
 * callbacks: one returns a bounding box once the image width and height are known, and one tests
 * whether a given pixel lies inside the shape. Compute reads the header tags and fetches raw frame
 * bytes through GetRawFramePixelBytes, which transcodes encapsulated data as a fallback. It then
 * decodes each in-shape sample as little-endian, applies slope and intercept, and accumulates sums
 * in one pass.
 */
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using FellowOakDicom.IO.Buffer;
using Resources;

namespace Dialogs;

/// <summary>
/// Computes statistics over a pixel region of ONE slice of a <see cref="DicomFile"/>.
/// Stored values are passed through the rescale slope/intercept (Hounsfield units for CT).
/// A file that can't be opened or decoded yields a result with a zero count and the reason
/// in <see cref="RoiResult.Debug"/>; nothing here throws.
/// <para>
/// Every entry point shares one core (<see cref="Compute"/>). A fresh <see cref="DicomFile"/> is
/// opened from disk every call.
/// </para>
/// </summary>
internal static class RoiStatistics
{
    /// <summary>
    /// Mean, Min, Max and StdDev carry values only when Count is above zero; Debug always holds a
    /// human-readable reason or summary.
    /// </summary>
    public readonly struct RoiResult
    {
        public double Mean { get; init; }
        public double Min { get; init; }
        public double Max { get; init; }
        public double StdDev { get; init; }
        public int Count { get; init; }
        public bool IsHu { get; init; }
        /// <summary>
        /// Area comes from the shape's geometry and not from Count, so it can differ from the
        /// number of pixels actually sampled.
        /// </summary>
        public double Area { get; init; }
        public bool AreaIsMm2 { get; init; }
        public string Debug { get; init; }
    }

    /// <summary>
    /// Samples exactly the one pixel that contains the point, with an area of 1 in pixel units; for
    /// example (10.7, 3.2) reads pixel (10, 3).
    /// </summary>
    public static RoiResult? MeasureAtPoint(
        string filePath,
        double centerXPx,
        double centerYPx,
        int sliceIndex = 0)
    {
        // Floor maps a continuous coordinate to the pixel containing it, so -0.3 becomes -1; the
        // bounds callback then clamps that to 0.
        var xCentre = (int)Math.Floor(centerXPx); var yCentre = (int)Math.Floor(centerYPx);
        return Compute(
            filePath, sliceIndex, 1, false,
            (w, h) => { xCentre = Math.Clamp(xCentre, 0, w - 1); yCentre = Math.Clamp(yCentre, 0, h - 1); return (xCentre, xCentre, yCentre, yCentre); },
            (xx, yy) => xx == xCentre && yy == yCentre,
            () => $"1x1 px at ({xCentre}, {yCentre})");
    }

    public static RoiResult? MeasureEllipse(
        string filePath,
        double centerXPx,
        double centerYPx,
        double radiusXPx,
        double radiusYPx,
        double pixelSpacingRowMm = 1,
        double pixelSpacingColumnMm = 1,
        bool haveTrueMmSpacing = false,
        int sliceIndex = 0)
    {
        // Radii below half a pixel are raised to 0.5 so the squared radii used as divisors below
        // are never zero.
        var radiusX = Math.Max(0.5, radiusXPx); var radiusY = Math.Max(0.5, radiusYPx);
        // With true spacing, each radius is scaled to millimetres; for example rx=10, ry=5 px with
        // column spacing 0.5 and row spacing 0.8 gives pi*5*4, about 62.8 mm², otherwise pi*50,
        // about 157 px.
        var pixelArea = haveTrueMmSpacing && pixelSpacingColumnMm > 0 && pixelSpacingRowMm > 0
            ? Math.PI * (radiusX * pixelSpacingColumnMm) * (radiusY * pixelSpacingRowMm) : Math.PI * radiusX * radiusY;
        var areaIsMm2 = haveTrueMmSpacing && pixelSpacingColumnMm > 0 && pixelSpacingRowMm > 0;
        var radiusXSquared = radiusX * radiusX; var radiusYSquared = radiusY * radiusY;
        // Shifting by half a pixel lets integer indices act as pixel centres: a centre at 10.5
        // becomes 10.0, which lands exactly on pixel 10.
        var x = centerXPx - 0.5; var y = centerYPx - 0.5;

        return Compute(
            filePath, sliceIndex, pixelArea, areaIsMm2,
            (w, h) =>
            {
                // Clamping mutates the captured x and y, so the inside test uses the same clamped
                // centre as the box.
                x = Math.Clamp(x, 0, w - 1); y = Math.Clamp(y, 0, h - 1);
                // The box is rounded outward so no pixel the ellipse touches is missed; Compute
                // clips it to the image afterwards.
                return ((int)Math.Floor(x - radiusX), (int)Math.Ceiling(x + radiusX),
                    (int)Math.Floor(y - radiusY), (int)Math.Ceiling(y + radiusY));
            },
            (xx, yy) =>
            {
                var dx = xx - x; var dy = yy - y;
                // This is the normalised ellipse inequality; with rx=2 and ry=1, an offset of
                // dx=1, dy=0.5 gives 0.25+0.25=0.5, so the pixel is inside.
                return dx * dx / radiusXSquared + dy * dy / radiusYSquared <= 1;
            },
            () => $"ellipse at ({x:F1}, {y:F1})");
    }

    /// <param name="pts">Image-space vertices, nearest-neighbor centred on +0.5 below.</param>
    public static RoiResult? MeasurePolygon(string filePath, IReadOnlyList<(double X, double Y)> pts, double pixelSpacingRowMm = 1, double pixelSpacingColumnMm = 1, bool haveTrueMmSpacing = false, int sliceIndex = 0)
    {
        // Fewer than three vertices cannot enclose an area, so the result has zero count and no
        // area.
        if (pts.Count < 3) return new RoiResult { Count = 0, Debug = Localizer.Choose("fewer than 3 vertices", StringTable.ons()) };

        double signedArea = 0;
        // Shoelace sum, where the modulo closes the last edge back to the first vertex; the square
        // (0,0),(4,0),(4,4),(0,4) sums to 32, which gives an area of 16.
        for (var i = 0; i < pts.Count; i++)
        {
            var (x1, y1) = pts[i]; var (x2, y2) = pts[(i + 1) % pts.Count];
            signedArea += x1 * y2 - x2 * y1;
        }
        // Taking the absolute value makes the area independent of whether the vertices wind
        // clockwise or counter-clockwise.
        var pixelArea = Math.Abs(signedArea) / 2;
        var areaIsMm2 = haveTrueMmSpacing && pixelSpacingRowMm > 0 && pixelSpacingColumnMm > 0;
        var area = areaIsMm2 ? pixelArea * pixelSpacingRowMm * pixelSpacingColumnMm : pixelArea;

        // The vertex bounding box is used as given and ignores the image size; Compute clips it.
        var bx0 = pts.Min(p => p.X); var bx1 = pts.Max(p => p.X);
        var by0 = pts.Min(p => p.Y); var by1 = pts.Max(p => p.Y);

        return Compute(
            filePath, sliceIndex, area, areaIsMm2,
            (_, _) => ((int)Math.Floor(bx0), (int)Math.Ceiling(bx1), (int)Math.Floor(by0), (int)Math.Ceiling(by1)),
            (xx, yy) =>
            {
                // Each pixel is tested at its centre, while the vertices themselves are used
                // unshifted.
                var cx = xx + 0.5; var cy = yy + 0.5;
                var inside = false;
                // Even-odd ray casting: j trails i so every edge, including last-to-first, is
                // visited. An edge toggles the state when it straddles cy and meets the rightward
                // ray beyond cx. The strict straddle test excludes horizontal edges, so yj - yi is
                // never zero here.
                for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                {
                    var (xi, yi) = pts[i]; var (xj, yj) = pts[j];
                    var crossesRay = (yi > cy) != (yj > cy)
                                     && cx < (xj - xi) * (cy - yi) / (yj - yi) + xi;
                    if (crossesRay) inside = !inside;
                }
                return inside;
            },
            () => $"polygon with {pts.Count} vertices");
    }

    /// <summary>
    /// defaultArea and areaIsMm2 pass through unchanged into every result, including failures.
    /// boundsFor receives (width, height), which is (cols, rows).
    /// </summary>
    private static RoiResult? Compute(
        string filePath,
        int sliceIndex,
        double defaultArea,
        bool areaIsMm2,
        Func<int, int, (int XMin, int XMax, int YMin, int YMax)> boundsFor,
        Func<int, int, bool> isInside,
        Func<string> fallbackDescription)
    {
        if (string.IsNullOrWhiteSpace(filePath)) return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, Debug = "no file loaded in this tab" };
        if (!File.Exists(filePath)) return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, Debug = "file not found on disk" };

        try
        {
            DicomFile df;
            // The first open reads all elements; if it throws, the second open uses default
            // options, and a second failure reaches the outer catch.
            try { df = DicomFile.Open(filePath, FileReadOption.ReadAll); }
            catch { df = DicomFile.Open(filePath); }
            var d = df.Dataset;
            var rows = d.GetSingleValueOrDefault(DicomTag.Rows, 0);
            var cols = d.GetSingleValueOrDefault(DicomTag.Columns, 0);
            // Rows and Columns default to 0 when missing, which lands here.
            if (rows <= 0 || cols <= 0) return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, Debug = $"unusable pixel header: {cols}x{rows}" };

            var slope = SafeDouble(d, DicomTag.RescaleSlope, 1);
            var intercept = SafeDouble(d, DicomTag.RescaleIntercept, 0);
            var modality = (d.GetSingleValueOrDefault(DicomTag.Modality, "?") ?? "?").ToUpperInvariant();
            var modalityHasHuLut = modality is not ("MR" or "US" or "PT" or "NM");
            // CT is always treated as HU. Other modalities count as HU only when the rescale
            // differs from identity by more than 0.01, and MR, US, PT and NM never do; a missing
            // modality ("?") behaves like any other. For example, CR with intercept -1024 counts
            // as HU.
            var isHu = modality == "CT" || modalityHasHuLut && (Math.Abs(intercept) > 0.01 || Math.Abs(slope - 1) > 0.01);

            // The frame count is at least 1, and the slice is clamped into range: slice 5 on a
            // 3-frame file reads frame 2.
            var frames = Math.Max(1, d.GetSingleValueOrDefault(DicomTag.NumberOfFrames, 1));
            sliceIndex = Math.Clamp(sliceIndex, 0, frames - 1);

            var allocBits = d.GetSingleValueOrDefault(DicomTag.BitsAllocated, 16);
            var storedBits = d.GetSingleValueOrDefault(DicomTag.BitsStored, allocBits);
            var pixelRepresentation = d.GetSingleValueOrDefault(DicomTag.PixelRepresentation, 0);
            var samplesPerPixel = Math.Max(1, d.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1));
            var planarConfig = d.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0);
            var transferSyntax = d.InternalTransferSyntax?.UID?.Name ?? "unknown";
            var dataDesc = $"{modality} {storedBits}/{allocBits}-bit {(pixelRepresentation == 1 ? "signed" : "unsigned")} " +
                $"{samplesPerPixel}spp ts={transferSyntax}";

            var frameSize = rows * cols;
            // This is the size of a single-sample 16-bit frame, used as the threshold in the
            // short-buffer fallback and in its message.
            var frameSizeBytes = rows * cols * 2;

            byte[] pixelBytes = null;
            var pixelFail = "?";
            // A decode exception is kept as text for the Debug message instead of ending the
            // measurement.
            try { pixelBytes = GetRawFramePixelBytes(d, sliceIndex, rows, cols, allocBits, samplesPerPixel); }
            catch (Exception ex) { pixelFail = ex.Message; }

            if (pixelBytes == null || pixelBytes.Length == 0)
                return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, IsHu = isHu, Debug = string.Concat("pixel decode failed after trying raw bytes + DicomTranscoder fallback: ", dataDesc, ", frame ", pixelFail) };

            var bytesPerSample = Math.Max(1, allocBits / 8);
            int pixelStride, rowStride;
            // In planar data the first plane's samples are contiguous, so one sample is the step
            // between pixels.
            if (planarConfig == 1 && samplesPerPixel > 1)
            {
                // Planar layout (PlanarConfiguration==1): the whole first plane comes first.
                pixelStride = bytesPerSample;
                rowStride = cols * bytesPerSample;
            }
            else
            {
                // Interleaved samples sit together per pixel; 8-bit RGB gives a stride of 3 and a
                // row of 3*cols bytes.
                pixelStride = bytesPerSample * samplesPerPixel;
                rowStride = cols * pixelStride;
            }

            // If the buffer is shorter than the declared layout, it is reinterpreted as
            // single-sample data. That is 16-bit if there are at least rows*cols*2 bytes,
            // otherwise 8-bit if there are at least rows*cols bytes, otherwise the measurement
            // gives up.
            if (pixelBytes.Length < rows * rowStride)
            {
                if (allocBits > 8 && pixelBytes.Length >= frameSizeBytes)
                {
                    samplesPerPixel = 1;
                    bytesPerSample = 2;
                    pixelStride = 2;
                    rowStride = cols * 2;
                    planarConfig = 0;
                }
                else if (pixelBytes.Length >= frameSize)
                {
                    samplesPerPixel = 1;
                    bytesPerSample = 1;
                    allocBits = 8;
                    storedBits = Math.Min(storedBits, 8);
                    pixelStride = 1;
                    rowStride = cols;
                }
                else
                {
                    return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, IsHu = isHu, Debug = string.Format(System.Globalization.CultureInfo.InvariantCulture, "pixel buffer too small: {0} bytes (need at least {1}) for {2}", pixelBytes.Length, frameSizeBytes, dataDesc) };
                }
            }

            // Clipping the shape's box keeps every row and column inside the image.
            var (xMin, xMax, yMin, yMax) = boundsFor(cols, rows);
            xMin = Math.Max(0, xMin); xMax = Math.Min(cols - 1, xMax); yMin = Math.Max(0, yMin); yMax = Math.Min(rows - 1, yMax);

            double sum = 0, sumSq = 0, min = double.MaxValue, max = double.MinValue;
            var count = 0;

            // The sample width follows BitsAllocated, possibly lowered above: more than 16 reads 4
            // bytes, 9 to 16 reads 2, and anything else reads 1, all little-endian.
            var is16 = allocBits > 8;
            var is32 = allocBits > 16;
            for (var row = yMin; row <= yMax; row++)
            {
                for (var col = xMin; col <= xMax; col++)
                {
                    if (!isInside(col, row)) continue;

                    // Only the first sample of each pixel is read (the first plane for planar data).
                    int byteIdx;
                    if (planarConfig == 1 && samplesPerPixel > 1)
                        byteIdx = row * cols * bytesPerSample + col * bytesPerSample;
                    else
                        byteIdx = row * rowStride + col * pixelStride;

                    // Indices past the end of the buffer are skipped rather than read.
                    if (byteIdx < 0 || byteIdx >= pixelBytes.Length) continue;

                    double raw;
                    if (is32 && byteIdx + 4 <= pixelBytes.Length)
                    {
                        var val = (uint)pixelBytes[byteIdx] | ((uint)pixelBytes[byteIdx + 1] << 8) | ((uint)pixelBytes[byteIdx + 2] << 16) | ((uint)pixelBytes[byteIdx + 3] << 24);
                        // Casting to int reinterprets the 32 bits as two's complement for signed
                        // data.
                        raw = pixelRepresentation == 1 ? (double)(int)val : (double)val;
                    }
                    else if (is16 && byteIdx + 2 <= pixelBytes.Length)
                    {
                        var value = (pixelBytes[byteIdx] | (pixelBytes[byteIdx + 1] << 8)) & ushort.MaxValue;
                        // Bits above BitsStored are masked off; 12 stored bits gives a mask of
                        // 0x0FFF.
                        var stored = storedBits >= 16 ? ushort.MaxValue : (1 << storedBits) - 1;
                        value &= stored;
                        if (pixelRepresentation == 1)
                        {
                            var bits = Math.Clamp(storedBits, 1, 16);
                            // Sign-extends from BitsStored: 12-bit 0xFFF (4095) is at least 2048,
                            // so it becomes 4095-4096 = -1.
                            if (value >= 1 << (bits - 1))
                                value -= 1 << bits;
                            raw = value;
                        }
                        else
                            raw = value;
                    }
                    else
                    {
                        raw = pixelBytes[byteIdx];
                        // For 8-bit signed data, values above 127 wrap to negative, so 200 becomes
                        // -56.
                        if (pixelRepresentation == 1 && raw > 127) raw -= 256;
                    }

                    // The modality rescale is applied to every sample; raw 1000 with slope 1 and
                    // intercept -1024 gives -24.
                    var v = raw * slope + intercept;
                    sum += v; sumSq += v * v;
                    if (v < min) min = v;
                    if (v > max) max = v;
                    count++;
                }
            }

            // Count stays zero when the shape misses the image or every index falls outside the
            // buffer.
            if (count == 0)
                return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, IsHu = isHu, Debug = $"0 pixels sampled over {fallbackDescription()} ({dataDesc})" };

            var mean = sum / count;
            // Population variance is E[v²] minus mean², clamped at zero because rounding can push
            // it slightly negative.
            var variance = Math.Max(0, sumSq / count - mean * mean);
            return new RoiResult { Mean = mean, Min = min, Max = max, StdDev = Math.Sqrt(variance), Count = count, IsHu = isHu, Area = defaultArea, AreaIsMm2 = areaIsMm2, Debug = $"{count} pixels {dataDesc} slope={slope:F3} intercept={intercept:F3}" };
        }
        catch (Exception ex)
        {
            return new RoiResult { Count = 0, Area = defaultArea, AreaIsMm2 = areaIsMm2, Debug = "exception: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns the native frame bytes when they fill a whole frame. Encapsulated syntaxes are
    /// transcoded to explicit VR little endian and read again, a failure there gives null, and
    /// other short data is returned as is.
    /// </summary>
    private static byte[] GetRawFramePixelBytes(DicomDataset d, int sliceIndex, int rows, int cols, int bitsAllocated, int samplesPerPixel)
    {
        // Precedence makes this bytes per sample times samples, which is bytes per pixel; 16-bit
        // RGB gives 2*3 = 6.
        var bytesPerSample = Math.Max(1, bitsAllocated / 8 * Math.Max(1, samplesPerPixel));
        var frameSize = rows * cols * bytesPerSample;
        var Data = ReadFrame(d);
        if (Data != null && Data.Length >= frameSize) return Data;

        var ts = d.InternalTransferSyntax;
        if (ts != null && ts.IsEncapsulated)
        {
            try
            {
                // The dataset is wrapped in a DicomFile because Transcode takes a file.
                var file = new DicomFile(d);
                var transcoded = new DicomTranscoder(ts, DicomTransferSyntax.ExplicitVRLittleEndian).Transcode(file);
                Data = ReadFrame(transcoded.Dataset);
                // The transcoded data is accepted at the smaller of the full frame size and one
                // byte per pixel, leaving layout decisions to Compute's size checks.
                if (Data != null && Data.Length >= Math.Min(frameSize, rows * cols))
                    return Data;
            }
            catch
            {
                return null;
            }
        }

        return Data; // may be null/too small - the caller's own size checks handle that

        byte[] ReadFrame(DicomDataset dataset)
        {
            var pixelData = DicomPixelData.Create(dataset, false);
            var frame = sliceIndex;
            // The frame index falls back to 0 when the pixel data holds fewer frames than the
            // requested index.
            if (frame >= pixelData.NumberOfFrames) frame = 0;
            return GetRawFramePixelBytes(pixelData.GetFrame(frame));
        }
    }

    /// <summary>
    /// Prefers the buffer's Data array; if that is empty or throws, the bytes are copied with
    /// GetByteRange. Sizes above int.MaxValue are rejected because an array length is an int.
    /// </summary>
    private static byte[] GetRawFramePixelBytes(IByteBuffer buf)
    {
        if (buf == null) return null;
        try
        {
            var bytes = buf.Data;
            if (bytes != null && bytes.Length > 0) return bytes;
        }
        catch { }
        try
        {
            var size = buf.Size;
            if (size <= 0 || size > int.MaxValue) return null;
            var len = (int)size;
            var outp = new byte[len];
            buf.GetByteRange(0, len, outp);
            return outp;
        }
        catch { return null; }
    }

    /// <summary>
    /// Tries a typed read first, then parses the string value with invariant culture; the "?"
    /// default never parses, so a missing tag yields the fallback.
    /// </summary>
    private static double SafeDouble(DicomDataset d, DicomTag tag, double fallback)
    {
        try { if (d.TryGetSingleValue(tag, out double v)) return v; } catch { }
        try { if (double.TryParse(d.GetSingleValueOrDefault(tag, "?"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v)) return v; } catch { }
        return fallback;
    }
}

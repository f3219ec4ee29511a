/*
 * Builds an offline HTML viewer for the chosen series of the given studies: either a single file,
 * or a folder holding the viewer page plus script blobs. ExportSeriesAsync walks every instance
 * and frame. It reads meta and spacing through ReadMetaAndSpacing and renders with one
 * DicomImageLoader. PackFrame appends each frame's bytes to a shared in-memory buffer, and
 * CloseVolume spills that buffer into temporary volume files once it reaches MaxBufferBytes. Each
 * frame record points into a volume by file index, offset and length, and the study, series and
 * frame records together form a JSON manifest. The manifest goes into a "VSP1" pack, optionally
 * AES-GCM encrypted with a PBKDF2 key, which is written as base64 into the embedded template;
 * deletion of the temporary folder is attempted whether or not the export succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Dialogs;
using FellowOakDicom;
using Resources;

namespace Imaging;

/// <summary>Exports selected studies as a self-contained offline HTML viewer pack, optionally de-identified and AES-GCM encrypted.</summary>
internal static class DicomExporter
{
    /// <summary>
    /// A non-empty Password turns on encryption. HidePatient strips identifying meta keys and sets
    /// the manifest's zh flag, Compact enables binning and quantisation in PackFrame, and Lang
    /// fills the manifest and the __LANG__ placeholder.
    /// </summary>
    public sealed class ExportOptions { public string? Password { get; init; } public bool HidePatient { get; init; } public bool Compact { get; init; } public string Lang { get; init; } = "en"; }
    /// <summary>
    /// Skipped counts external video series, unreadable instances and frames that failed to load.
    /// Folder is set only when volumes are split into separate files, and Bytes then covers the
    /// whole folder.
    /// </summary>
    public sealed class ExportResult { public int Images { get; set; } public int Skipped { get; set; } public long Bytes { get; set; } public string? Folder { get; set; } public string OpenFile { get; set; } = StringTable.GetString15(); }
    /// <summary>
    /// The same count is written into packMeta so the viewer can derive the identical key from the
    /// password.
    /// </summary>
    public const int Pbkdf2Iterations = 310_000;
    public const long MaxBufferBytes = 64L * 1024 * 1024; // frame data is cut into volumes of this size

    public static string FolderOpenName => Localizer.Choose("Open viewer.html", "ビューアを開く.html");

    /// <param name="scope">Studies with their selected series; only these are scanned.</param>
    public static async Task<ExportResult> ExportSeriesAsync(string outputPath, IReadOnlyList<(StudyViewModel Study, IReadOnlyList<DicomSeries> Series)> scope, ExportOptions options, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var result = new ExportResult();
        var render = new DicomImageLoader(1);
        var studiesJson = new List<object>();
        // A unique temporary folder for the volume files, removed in the outer finally.
        string folder = Path.Combine(Path.GetTempPath(), "vsp_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var files = new List<string>();
        // CloseVolume reassigns this variable, so later code always sees the current buffer.
        var buffer = new MemoryStream();
        try
        {
            // Used only for progress text; each series counts at least 1, so series of 0 and 10
            // instances give total 11.
            int total = scope.Sum(s => s.Series.Sum(x => Math.Max(1, x.Instances.Count))), n = 0;
            foreach (var (study, series) in scope)
            {
                var seriesJson = new List<object>();
                Dictionary<string, string>? patientMeta = null;
                foreach (var sr in series)
                {
                    if (sr.IsExternalVideo) { result.Skipped++; continue; }
                    var frameJson = new List<object>();
                    byte[]? thumbJpeg = null;
                    // For 5 instances mid is 2; for 0 instances the frame loop never runs and no
                    // thumbnail is made.
                    int mid = sr.Instances.Count / 2; // representative slice for the mosaic thumbnail
                    int[]? seriesFlags = null;
                    // With at least 3 non-cine instances, one orientation is taken from the middle
                    // slice and applied to every frame, so the whole stack flips and rotates
                    // alike. The rotation is normalised to 0–359, so -90 becomes 270.
                    if (sr.Instances.Count >= 3 && !sr.IsCine)
                    { var middleGeometry = ImageGeometry.LoadFromFile(sr.Instances[mid].FilePath); if (middleGeometry != null && middleGeometry.Valid) { var (fh, fv, rt) = ImageGeometry.FindBestOrientation(middleGeometry, false, false, 0); seriesFlags = [fh ? 1 : 0, fv ? 1 : 0, ((rt % 360) + 360) % 360]; } }
                    for (int i = 0; i < sr.Instances.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var inst = sr.Instances[i]; n++;
                        // Reports on every fifth instance only.
                        if (n % 5 == 0) progress?.Report(Localizer.Choose($"Processing… {n}/{total}", $"テンソル処理中… {n}/{total}"));
                        var metaAndSpacing = ReadMetaAndSpacing(inst.FilePath);
                        if (metaAndSpacing == null) { result.Skipped++; continue; }
                        // The first readable instance in any series of the study supplies the
                        // study's patient meta.
                        patientMeta ??= metaAndSpacing.Value.Meta;
                        var geometry = ImageGeometry.LoadFromFile(inst.FilePath);
                        var (gh, gv, grt) = ImageGeometry.FindBestOrientation(geometry, false, false, 0);
                        var pair = ImageGeometry.GetOrientationPair(geometry, false, false, 0);
                        string[]? orient = pair.HasValue ? new[] { pair.Value.Item1, pair.Value.Item2 } : null;
                        int[] flags = seriesFlags ?? new[] { gh ? 1 : 0, gv ? 1 : 0, ((grt % 360) + 360) % 360 };
                        var first = await render.LoadImageAsync(inst.FilePath, null, null, ct, 0);
                        if (first == null) { result.Skipped++; continue; }
                        // A NumberOfFrames of 0 is treated as one frame.
                        int frames = Math.Max(1, first.NumberOfFrames);
                        for (int f = 0; f < frames; f++)
                        {
                            // Frame 0 reuses the image already loaded above.
                            var image = f == 0 ? first : await render.LoadImageAsync(inst.FilePath, null, null, ct, f);
                            if (image == null) { result.Skipped++; continue; }
                            // The thumbnail uses the middle instance's first frame, with the same
                            // flips and rotation as the frames. If that frame fails to load, thumb
                            // stays null.
                            if (i == mid && f == 0)
                                thumbJpeg = JpegBytes(MosaicScale(XformBitmap(image.Bitmap, flags)), 80);
                            // The check runs before a frame is written, so a volume may exceed
                            // MaxBufferBytes by one frame, but no frame ever spans two volumes.
                            if (buffer.Length >= MaxBufferBytes) CloseVolume();
                            // This is the index the current buffer will receive, because
                            // CloseVolume adds to files only when it writes one out.
                            int fileIndex = files.Count;
                            // Pins the current stream in a local so the Task.Run lambda writes
                            // into the buffer whose index was just taken.
                            var output = buffer;
                            // Awaited before the next frame, so writes to the buffer stay
                            // sequential and offsets grow in order.
                            frameJson.Add(await Task.Run(() => PackFrame(image, metaAndSpacing.Value.Spacing, output, options.Compact, fileIndex, orient, flags), ct));
                            result.Images++;
                        }
                    }
                    // Series with no packed frames are left out; a study with no remaining series
                    // is left out below.
                    if (frameJson.Count == 0) continue;
                    // Cine is also true when a single instance produced several frames.
                    seriesJson.Add(new { desc = sr.Description, number = sr.SeriesNumber, type = sr.Modality, cine = sr.IsCine || (frameJson.Count > 1 && sr.Instances.Count == 1), thumb = thumbJpeg == null ? null : Convert.ToBase64String(thumbJpeg), frames = frameJson });
                }
                if (seriesJson.Count == 0) continue;
                var meta = patientMeta ?? new();
                // Keys are removed before type is added, so type is always kept.
                if (options.HidePatient)
                    foreach (var k in new[] { "name", "id", "resp", "site", "date", "sbirds" })
                        meta.Remove(k);
                meta["type"] = study.Modality;
                // Falls back to the study's description when no instance supplied one.
                if (string.IsNullOrEmpty(meta.GetValueOrDefault("sd"))) meta["sd"] = study.StudyDescription;
                studiesJson.Add(new { meta, series = seriesJson });
            }
            // Throws when nothing was packed; the outer finally still disposes the buffer and
            // removes the temporary folder.
            if (studiesJson.Count == 0) throw new InvalidOperationException(Localizer.Choose("No readable images in the selection.", "選択内容に表示可能な画像がありません。"));

            // Flushes the last partial buffer, so files holds at least one volume from here on.
            CloseVolume();
            bool split = files.Count > 1;
            progress?.Report(Localizer.Choose("Finishing…", "最終処理中…"));
            // A vol of 0 tells the viewer the single volume is inline in the pack.
            var manifest = new { v = 1, lang = options.Lang, made = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), zh = options.HidePatient, cs = ThemeColorHex(), vol = split ? files.Count : 0, studies = studiesJson };
            var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest);
            // With one volume, its bytes follow the manifest inside the pack. With several, inlineVolume
            // is empty and the volumes go to separate files.
            byte[] inlineVolume = split ? [] : await File.ReadAllBytesAsync(files[0], ct);
            // Pack layout is "VSP1", a 4-byte manifest length in BitConverter's byte order, the
            // manifest, then the inline volume. A 1000-byte manifest with a 5000-byte volume gives
            // 6008 bytes.
            var pack = new byte[8 + manifestBytes.Length + inlineVolume.Length];
            Encoding.ASCII.GetBytes("VSP1").CopyTo(pack, 0); BitConverter.GetBytes((uint)manifestBytes.Length).CopyTo(pack, 4);
            manifestBytes.CopyTo(pack, 8); inlineVolume.CopyTo(pack, 8 + manifestBytes.Length);
            byte[]? key = null;
            string packMeta = "null";
            try
            {
                // Without a password the pack stays plain and the __PACK__ placeholder gets the
                // literal null.
                if (!string.IsNullOrEmpty(options.Password))
                {
                    var salt = RandomNumberGenerator.GetBytes(16); var nonce = RandomNumberGenerator.GetBytes(12);
                    // Salt, nonce and iteration count go into packMeta as base64, so the viewer
                    // can rebuild the key. The pack ciphertext itself carries no nonce prefix.
                    key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(options.Password), salt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
                    pack = AesGcmEncrypt(key, nonce, pack);
                    packMeta = JsonSerializer.Serialize(new { s = Convert.ToBase64String(salt), iv = Convert.ToBase64String(nonce), i = Pbkdf2Iterations });
                }
                const string marker = "VSP1V1\n";
                var template = LoadViewerTemplate();
                // The marker is dropped: the head gets its placeholders filled, the base64 pack is
                // written after it, and the tail follows. A missing marker throws.
                var idx = template.IndexOf(marker, StringComparison.Ordinal);
                if (idx < 0) throw new InvalidOperationException("pack VSP1V1 header not found");
                var head = template[..idx].Replace("__PACK__", packMeta).Replace("__LANG__", options.Lang);
                var tail = template[(idx + marker.Length)..];

                if (split)
                {
                    // For example, an outputPath of scan.html becomes a folder named scan beside
                    // it, holding the viewer page and a blobs subfolder. outputPath then points to
                    // the page inside that folder.
                    string dir = Path.Combine(Path.GetDirectoryName(outputPath)!, Path.GetFileNameWithoutExtension(outputPath));
                    string blobs = Path.Combine(dir, "blobs"); Directory.CreateDirectory(blobs);
                    outputPath = Path.Combine(dir, FolderOpenName);
                    for (int v = 0; v < files.Count; v++)
                    {
                        progress?.Report(Localizer.Choose($"Encrypting {v + 1}/{files.Count}", $"歯列解析中… {v + 1}/{files.Count}"));
                        var raw = await File.ReadAllBytesAsync(files[v], ct);
                        // Each volume reuses the key with a fresh 12-byte nonce, stored as nonce,
                        // then ciphertext, then tag.
                        if (key != null) { byte[] nonce = RandomNumberGenerator.GetBytes(12); var enc = AesGcmEncrypt(key, nonce, raw); raw = new byte[12 + enc.Length]; nonce.CopyTo(raw, 0); enc.CopyTo(raw, 12); }
                        await using var blobStream = new FileStream(Path.Combine(blobs, $"v{v}.js"), FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
                        await using var blobWriter = new StreamWriter(blobStream, new UTF8Encoding(false));
                        // Each blob is a script that creates the global __g array if it is unset
                        // and stores its base64 volume in slot v.
                        await blobWriter.WriteAsync($"if(!__g)var __g=[];__g[{v}]=\"");
                        await WriteBase64Async(blobWriter, raw);
                        await blobWriter.WriteAsync("\";");
                    }
                    result.Folder = dir;
                }

                // In the split case the pack written here holds only the manifest.
                await using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                await using (var sw = new StreamWriter(fs, new UTF8Encoding(false)))
                {
                    await sw.WriteAsync(head);
                    await WriteBase64Async(sw, pack);
                    await sw.WriteAsync(tail);
                }
                // In the split case Bytes sums every file under the folder, including the viewer
                // page.
                result.OpenFile = outputPath; result.Bytes = result.Folder != null ? new DirectoryInfo(result.Folder).EnumerateFiles("*.*", SearchOption.AllDirectories).Sum(f => f.Length) : new FileInfo(outputPath).Length;
            }
            finally { if (key != null) CryptographicOperations.ZeroMemory(key); }
            return result;
        }
        finally
        {
            buffer.Dispose();
            // Cleanup failures are ignored so they cannot mask the result or the original
            // exception.
            try { Directory.Delete(folder, true); } catch { }
        }

        // Writes the buffered frame data to the next temporary volume file and starts a fresh buffer.
        void CloseVolume()
        {
            // An empty buffer writes no file, so calling this again right after a flush adds no
            // empty volume.
            if (buffer.Length == 0) return;
            string path = Path.Combine(folder, $"v{files.Count}.bin");
            File.WriteAllBytes(path, buffer.ToArray());
            files.Add(path);
            // Disposes the filled stream; the outer finally disposes whichever buffer is current
            // at the end.
            buffer.Dispose(); buffer = new MemoryStream();
        }
    }

    static byte[] AesGcmEncrypt(byte[] key, byte[] nonce, byte[] plain)
    {
        var result = new byte[plain.Length + 16]; // ciphertext followed by the 16-byte tag
        // Uses a 16-byte tag and no associated data, matching the tag space reserved above.
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, plain, result.AsSpan(0, plain.Length), result.AsSpan(plain.Length, 16));
        return result;
    }

    /// <summary>Writes data as base64 in 3 MiB chunks, so no padding appears between chunks.</summary>
    static async Task WriteBase64Async(StreamWriter sw, byte[] data)
    {
        // 3 MiB is a multiple of 3, so every chunk except the last encodes to base64 without
        // padding. 3,145,728 bytes become exactly 4,194,304 characters, and the joined chunks
        // equal one encoding of the whole array.
        for (int off = 0; off < data.Length; off += 3 * 1024 * 1024)
            await sw.WriteAsync(Convert.ToBase64String(data, off, Math.Min(3 * 1024 * 1024, data.Length - off)));
    }

    /// <summary>Reads the offline viewer page template embedded in the assembly.</summary>
    static string LoadViewerTemplate()
    {
        // A missing resource throws instead of producing an empty page.
        using var stream = typeof(DicomExporter).Assembly.GetManifestResourceStream("VetSliceDicomViewer.Assets.OfflineViewer.html") ?? throw new InvalidOperationException("Offline viewer template is missing.");
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Reads the patient meta values and the pixel spacing from a DICOM file; <c>null</c> on read failure.</summary>
    static (Dictionary<string, string> Meta, double[]? Spacing)? ReadMetaAndSpacing(string file)
    {
        try
        {
            // Large elements such as pixel data are read only on demand, so reading tags stays
            // cheap.
            var ds = DicomFile.Open(file, FileReadOption.ReadLargeOnDemand).Dataset;
            var meta = new Dictionary<string, string>
            {
                ["name"] = DicomValue(DicomTag.PatientName).Replace('^', ' ').Trim(),
                ["id"] = DicomValue(DicomTag.PatientID),
                ["sex"] = DicomValue(DicomTag.PatientSex),
                ["age"] = DicomValue(DicomTag.PatientAge),
                ["sp"] = DicomValue(DicomTag.PatientSpeciesDescription),
                ["br"] = DicomValue(DicomTag.PatientBreedDescription),
                ["resp"] = DicomValue(DicomTag.ResponsiblePerson).Replace('^', ' ').Trim(),
                ["site"] = DicomValue(DicomTag.InstitutionName),
                ["date"] = NormalizeStudyDate(DicomValue(DicomTag.StudyDate)),
                ["sd"] = DicomValue(DicomTag.StudyDescription),
            };
            // Empty values are dropped so missing tags never reach the manifest. ToList
            // materialises the keys first, because removing entries while enumerating the
            // dictionary would throw.
            foreach (string k in meta.Where(static kv => string.IsNullOrEmpty(kv.Value)).Select(static kv => kv.Key).ToList())
                meta.Remove(k);
            var (px, py, ok) = PixelSpacingReader.ReadPixelSpacing(file);
            // Spacing is kept only when the read succeeded and both values are positive.
            return (meta, ok && px > 0 && py > 0 ? new double[] { px, py } : null);

            // Control characters U+0000–U+001F are replaced, then the result is trimmed.
            string DicomValue(DicomTag tag) => Regex.Replace(DicomTextRecovery.ReadBestString(ds, tag), @"[\u0000-\u001F]", StringTable.GetString15()).Trim();
        }
        catch { return null; }
    }

    /// <summary>
    /// R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    static string ThemeColorHex()
    {
        var c = ColorSettings.GetDefaultColor();
        return $"#{c.R:X2}{c.G:X2}{c.B:X2}";
    }

    /// <summary>Normalize an 8-column DICOM date string (YYYYMMDD) to YYYY-MM-DD when enough characters are present; otherwise pass through.</summary>
    static string NormalizeStudyDate(string s) => s.Length < 8 ? s : $"{s.Substring(0, 4)}-{s.Substring(4, 2)}-{s.Substring(6, 2)}";

    /// <summary>Stores one frame: the raw intensity values as delta-coded gzip when available (windowed in the browser), else a JPEG of the rendered image.</summary>
    static object PackFrame(DicomImageLoader.LoadedImage image, double[]? spacing, MemoryStream w, bool compact, int fileIndex, string[]? orient, int[] xform)
    {
        // The offset where this frame's bytes begin in the current volume; len is measured after
        // writing.
        long anchor = w.Length;
        var liveWindow = image.LiveWindow;
        // The raw-value path needs stored values for every pixel; otherwise the rendered JPEG is
        // used.
        if (liveWindow != null && liveWindow.Stored.Length >= liveWindow.Cols * liveWindow.Rows)
        {
            int cols = liveWindow.Cols, rows = liveWindow.Rows;
            int[] px = liveWindow.Stored;
            double slopeHU = liveWindow.Slope;
            int mn = int.MaxValue, mx = int.MinValue;
            for (int i = 0; i < cols * rows; i++) { int v = px[i]; if (v < mn) mn = v; if (v > mx) mx = v; }

            if (compact)
            {
                // Rounds Max(cols, rows)/2048 up: 2048 gives 1, 3000 gives 2, 4097 gives 3.
                int bin = (Math.Max(cols, rows) + 2047) / 2048;
                if (bin > 1) // decimate by plain binning before quantising
                {
                    // Integer division drops leftover edge pixels, so 3001×2500 with bin 2 becomes
                    // 1500×1250. Each output pixel is the mean of its bin×bin block, and spacing
                    // grows by bin.
                    int n = cols / bin, m = rows / bin;
                    var bx = new int[n * m];
                    for (int yy = 0; yy < m; yy++)
                        for (int xx = 0; xx < n; xx++)
                        {
                            long s = 0;
                            for (int biny = 0; biny < bin; biny++) { int yb = (yy * bin + biny) * cols + xx * bin; for (int binx = 0; binx < bin; binx++) s += px[yb + binx]; }
                            bx[yy * n + xx] = (int)Math.Round(s / (double)(bin * bin));
                        }
                    px = bx; cols = n; rows = m;
                    if (spacing != null) spacing = [spacing[0] * bin, spacing[1] * bin];
                }
                int quantStep = 1; // at most 512 intensity steps across the window
                // maxStep is the window width in stored units. For a 4000 HU window with slope 1,
                // quantStep doubles to 4 and leaves 1000 steps.
                double maxStep = image.WindowWidth / Math.Max(1e-9, Math.Abs(liveWindow.Slope));
                while (maxStep / (quantStep * 2) >= 512) quantStep *= 2;
                // Values are rewritten only when binning or quantisation changed something.
                if (quantStep > 1 || bin > 1)
                {
                    var qx = new int[cols * rows];
                    for (int i2 = 0; i2 < qx.Length; i2++) qx[i2] = (int)Math.Round(px[i2] / (double)quantStep);
                    // The slope is multiplied by quantStep, so stored × slope + intercept still gives
                    // the original intensity. min and max are then recomputed on the quantised
                    // values.
                    px = qx; slopeHU *= quantStep; mn = int.MaxValue; mx = int.MinValue;
                    foreach (int v in px) { if (v < mn) mn = v; if (v > mx) mx = v; }
                }
            }

            int n0 = cols * rows;
            // The smallest fitting layout wins; min -1024 and max 3071 give "16s".
            string kind = mn >= 0 && mx <= 255 ? "8" : (mn >= 0 && mx <= 65535) ? "16" : (mn >= -32768 && mx <= 32767) ? "16s" : "32f";
            byte[] buf;
            // Delta coding stores each pixel minus its left neighbour, and the first column of
            // each row as is. Deltas wrap modulo 256, which the viewer can undo.
            if (kind == "8") { buf = new byte[n0]; for (int i = 0; i < n0; i++) buf[i] = (byte)(px[i] - (i % cols == 0 ? 0 : px[i - 1])); }
            else if (kind != "32f") { buf = new byte[n0 * 2]; for (int i = 0; i < n0; i++) { int d = px[i] - (i % cols == 0 ? 0 : px[i - 1]) & 0xFFFF; buf[i] = (byte)d; buf[n0 + i] = (byte)(d >> 8); } }
            else { buf = new byte[n0 * 4]; Buffer.BlockCopy(px, 0, buf, 0, n0 * 4); }

            // leaveOpen keeps the buffer usable; disposing the gzip stream flushes its trailer
            // before len is measured.
            using (var gz = new GZipStream(w, CompressionLevel.Optimal, leaveOpen: true)) gz.Write(buf, 0, buf.Length);
            // min and max are converted back to intensities with the possibly scaled slope and the
            // intercept.
            return new { kind = "nii_hu", w = cols, h = rows, interp = kind, slope = slopeHU, intercept = liveWindow.Intercept, mono1 = liveWindow.Mono1, ww = image.WindowWidth, wc = image.WindowCenter, min = mn * slopeHU + liveWindow.Intercept, max = mx * slopeHU + liveWindow.Intercept, ps = spacing, o = orient, p = xform, c = fileIndex, off = anchor, len = w.Length - anchor };
        }
        // The fallback stores the rendered bitmap as a quality-90 JPEG.
        byte[] bytes = JpegBytes(image.Bitmap, 90);
        w.Write(bytes, 0, bytes.Length);
        return new { kind = "jpeg", w = image.Bitmap.PixelWidth, h = image.Bitmap.PixelHeight, ps = spacing, o = orient, p = xform, c = fileIndex, off = anchor, len = w.Length - anchor };
    }

    static BitmapSource XformBitmap(BitmapSource s, int[] xf)
    {
        // An all-zero transform returns the source unchanged.
        if (xf[0] == 0 && xf[1] == 0 && xf[2] == 0) return s;
        var tg = new TransformGroup();
        // The flip comes before the rotation in the group, matching the order the flags were found
        // in.
        tg.Children.Add(new ScaleTransform(xf[0] != 0 ? -1 : 1, xf[1] != 0 ? -1 : 1));
        tg.Children.Add(new RotateTransform(xf[2]));
        var tb = new TransformedBitmap(s, tg); tb.Freeze(); return tb;
    }

    /// <summary>Downscale for the in-pack mosaic thumbnail (160px long edge).</summary>
    static BitmapSource MosaicScale(BitmapSource s)
    {
        // 512×256 gives f=0.3125 and a 160×80 thumbnail; images already 160 or smaller are
        // returned as is.
        double f = 160d / Math.Max(s.PixelWidth, s.PixelHeight);
        if (f >= 1) return s;
        var tb = new TransformedBitmap(s, new ScaleTransform(f, f)); tb.Freeze(); return tb;
    }

    /// <summary>Encode a render for in-pack storage (8-bit BGR/Gray JPEG).</summary>
    static byte[] JpegBytes(BitmapSource src, int quality)
    {
        var enc = new JpegBitmapEncoder { QualityLevel = quality };
        // Any format other than Bgr24 or Gray8 is converted to Bgr24 first; the converted bitmap
        // is frozen so it can be used off its creating thread.
        BitmapSource s = src.Format == PixelFormats.Bgr24 || src.Format == PixelFormats.Gray8 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgr24, null, 0);
        if (s != src) s.Freeze();
        enc.Frames.Add(BitmapFrame.Create(s));
        using var ms = new MemoryStream(); enc.Save(ms); return ms.ToArray();
    }
}

/*
 * Turns a DICOM file path into a frozen WPF bitmap plus patient and study text. It chooses among a
 * CPU grayscale renderer, a direct color converter, a WPF JPEG frame decoder and the FO-DICOM
 * DicomImage renderer. LoadImageAsync is the entry point: it checks an LRU bitmap cache keyed by
 * path, frame and window, then waits on a semaphore that caps concurrent decodes, runs LoadCore on
 * the thread pool and stores the result, trimming by item count and estimated bytes. LoadCore
 * keeps at most one multiframe dataset resident, so later frames of that file skip reading and
 * transcoding. Two separate locks guard the bitmap cache and the dataset cache, and this class
 * never holds both at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.Codec;
using Resources;

namespace Dialogs;

/// <summary>
/// Loads DICOM images through FO-DICOM, with a decoded-bitmap LRU cache and a
/// decoded multiframe dataset cache.
/// </summary>
internal sealed class DicomImageLoader
{
    // Concurrent decode limit.
    private readonly SemaphoreSlim _decodeSemaphore;

    /// <summary>
    /// Floor for the TrimCache item limit. The effective limit is the larger of this and
    /// _maxCacheItems, so a configured slice count can raise the limit above 96 but never lower it.
    /// </summary>
    private const int MaxCacheItems = 96;
    /// <summary>
    /// Byte budget compared against _cacheBytes. Eviction continues past the item limit until the
    /// estimated total fits, but the newest entry is kept even if it alone exceeds this.
    /// </summary>
    private const long MaxCacheBytes = 256L * 1024 * 1024; // 256 MB
    /// <summary>
    /// Running sum of the EstimateCost values held in _cacheCosts, changed only under _cacheLock.
    /// </summary>
    private long _cacheBytes;
    /// <summary>
    /// Set by LoadCore on a pool thread when a file's transfer syntax is rejected, and kept until
    /// another rejected path overwrites it. It is volatile so another thread reading it sees the
    /// latest path without taking a lock.
    /// </summary>
    public volatile string? UnsupportedPath;

    // Decoded multiframe dataset cache — only the selected multiframe file
    // is kept resident.
    private readonly Dictionary<string, DicomDataset> _decodedDatasets
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Frame counts for the datasets above. LoadCore uses them to keep the largest count seen for a
    /// path when a later read of the same dataset reports fewer frames.
    /// </summary>
    private readonly Dictionary<string, int> _decodedFrameCounts
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards both decoded dictionaries. LoadCore holds it while loading and transcoding a file, so
    /// a second load of another file waits here even when the semaphore allows more concurrency.
    /// </summary>
    private readonly object _decodedDatasetsLock = new();

    // LRU bitmap cache, keyed by path, frame and window.
    private readonly Dictionary<string, LoadedImage> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Recency list of cache keys, most recent first; TrimCache evicts from the tail. Each key in
    /// _cache appears here once, which is why hits and inserts call Remove before AddFirst.
    /// </summary>
    private readonly LinkedList<string> _order = new();
    private readonly object _cacheLock = new();

    /// <summary>
    /// Used when ViewerSettings.Load throws; loaded settings and ApplySettings clamp it to at least
    /// 4.
    /// </summary>
    private int _maxCacheItems = 16;
    /// <summary>
    /// Per-key byte estimates, so replacing or evicting an entry subtracts exactly what was added
    /// to _cacheBytes.
    /// </summary>
    private readonly Dictionary<string, long> _cacheCosts = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Passed to DicomFileLoader.LoadFile together with _ioRetries; zero is allowed after clamping.
    /// </summary>
    private int _ioTimeoutSeconds = 20;

    // Dicom IO retry count.
    private int _ioRetries = 1;

    /// <summary>
    /// Reads cache and IO limits from stored viewer settings; a zero or negative concurrency
    /// becomes 1. If loading the settings throws, the field defaults of 16 items, 20 seconds and 1
    /// retry stay in place.
    /// </summary>
    public DicomImageLoader(int decodeConcurrency = 1)
    {
        int concurrency = Math.Max(1, decodeConcurrency);
        _decodeSemaphore = new SemaphoreSlim(concurrency, concurrency);

        try
        {
            var settings = ViewerSettings.Load();
            // Example: a stored MaxDecodedSliceCache of 2 becomes 4, and TrimCache still applies
            // its floor of MaxCacheItems.
            _maxCacheItems = Math.Max(4, settings.MaxDecodedSliceCache);
            _ioTimeoutSeconds = Math.Max(0, settings.IoTimeoutSeconds);
            _ioRetries = Math.Max(0, settings.MaxIoRetries);
        }
        catch 
        {
            // Config yükleme başarısız olursa defaults kullan
        }
    }

    /// <summary>
    /// Replaces the limits at runtime without locking or trimming. A lower item limit takes effect
    /// on the next insert, and the new IO values apply only to files not already in the dataset
    /// cache.
    /// </summary>
    public void ApplySettings(LoadingProfile profile)
    {
        _maxCacheItems = Math.Max(4, profile.MaxDecodedSliceCache);
        _ioTimeoutSeconds = Math.Max(0, profile.IoTimeoutSeconds);
        _ioRetries = Math.Max(0, profile.MaxIoRetries);
    }

    /// <summary>Tüm sayfa/dataset cache'ini temizle.</summary>
    public void ClearCaches()
    {
        // The dataset lock is released before the bitmap lock is taken, so the two are never held
        // together.
        lock (_decodedDatasetsLock)
        {
            _decodedDatasets.Clear();
            _decodedFrameCounts.Clear();
        }
        lock (_cacheLock)
        {
            _cache.Clear();
            _order.Clear();
            _cacheCosts.Clear();
            // Reset together with the dictionaries, so the byte total stays equal to the sum of
            // _cacheCosts.
            _cacheBytes = 0;
        }
    }

    /// <summary>
    /// Approximates the memory one cache entry holds: bitmap pixels at their bytes per pixel, plus
    /// 4 bytes per stored int for the live-window buffer, plus 1024 for overhead. Example: a
    /// 512x512 Bgra32 grayscale slice costs 1,048,576 + 1,048,576 + 1024 = 2,098,176 bytes.
    /// </summary>
    private static long EstimateCost(LoadedImage image)
    {
        // Integer division, so formats under 8 bits per pixel count as 1 byte per pixel.
        long bitmapBytes = (long)image.Bitmap.PixelWidth * image.Bitmap.PixelHeight
                           * Math.Max(1, image.Bitmap.Format.BitsPerPixel / 8);
        int[]? stored = image.LiveWindow?.Stored;
        long storedBytes = stored != null ? stored.Length * 4L : 0L;
        return bitmapBytes + storedBytes + 1024L;
    }

    /// <summary>
    /// Returns null instead of throwing on any failure or cancellation; the only failure detail
    /// left behind is UnsupportedPath. The key uses the requested frameIndex before LoadCore clamps
    /// it, so an out-of-range index gets its own entry holding the last frame's image.
    /// </summary>
    public async Task<LoadedImage?> LoadImageAsync(string path, double? windowWidth = null, double? windowCenter = null, CancellationToken cancellation = default, int frameIndex = 0)
    {
        try
        {
            if (cancellation.IsCancellationRequested) return null;

            // Each distinct window pair is a separate entry. A null width or center is written as
            // a placeholder, so "no window" and a real value never share a key.
            string separator = StringTable.CacheKeySeparator();
            string widthKey = windowWidth?.ToString(StringTable.GetString171()) ?? StringTable.MissingWindowKey();
            string centerKey = windowCenter?.ToString(StringTable.GetString171()) ?? StringTable.MissingWindowKey();
            string key = $"{path}{separator}{frameIndex}{separator}{widthKey}{separator}{centerKey}";

            lock (_cacheLock)
            {
                // Fast path that skips the semaphore: a hit moves the key to the front of the LRU
                // order.
                if (_cache.TryGetValue(key, out var cached))
                {
                    _order.Remove(key);
                    _order.AddFirst(key);
                    return cached;
                }
            }

            // Throws OperationCanceledException if the token fires while waiting, and the outer
            // catch turns that into null. The throw happens before the try, so the finally does
            // not release a slot that was never acquired.
            await _decodeSemaphore.WaitAsync(cancellation);
            try
            {
                if (cancellation.IsCancellationRequested) return null;

                // Checked again after the wait, because another call for the same key may have
                // decoded and stored it while this one was queued.
                lock (_cacheLock)
                {
                    if (_cache.TryGetValue(key, out var cached))
                    {
                        _order.Remove(key);
                        _order.AddFirst(key);
                        return cached;
                    }
                }

                // Decoding runs on the thread pool so the caller's thread is not blocked, and the
                // semaphore slot stays held until it finishes.
                LoadedImage? res = await Task.Run(() => LoadCore(path, windowWidth, windowCenter, cancellation, frameIndex), cancellation);
                if (res is not null)
                {
                    lock (_cacheLock)
                    {
                        // When an entry is replaced, its old cost is subtracted first so
                        // _cacheBytes does not count it twice.
                        if (_cacheCosts.TryGetValue(key, out long previousCost))
                        {
                            _cacheBytes -= previousCost;
                        }
                        long byteCost = EstimateCost(res);
                        _cache[key] = res;
                        _cacheCosts[key] = byteCost;
                        _cacheBytes += byteCost;
                        _order.Remove(key);
                        _order.AddFirst(key);
                        // Runs inside the same lock; TrimCache relies on that because it takes no
                        // lock itself.
                        TrimCache();
                    }
                }
                return res;
            }
            finally
            {
                _decodeSemaphore.Release();
            }
        }
        catch (OperationCanceledException) { return null; }
        catch { return null; }
    }

    /// <summary>
    /// Evicts least recently used keys from the tail until both the count limit and the byte budget
    /// are met, stopping when one entry remains. Example with defaults: the limit is max(16, 96) =
    /// 96, so a 97th insert evicts the oldest key unless the byte budget already forced earlier
    /// evictions.
    /// </summary>
    private void TrimCache()
    {
        int limit = Math.Max(_maxCacheItems, MaxCacheItems);
        while (_order.Count > 1 && (_order.Count > limit || _cacheBytes > MaxCacheBytes))
        {
            string lru = _order.Last!.Value;
            _order.RemoveLast();
            _cache.Remove(lru);
            if (_cacheCosts.Remove(lru, out long cost))
            {
                _cacheBytes -= cost;
            }
        }
    }

    /// <summary>
    /// Synchronous decode for one frame. It gets or loads the dataset, decides color versus
    /// grayscale, and resolves the window from defaults, file tags and caller values. It then tries
    /// the renderers in order and copies text tags into a LoadedImage. It returns null on
    /// cancellation, a missing file, unreadable or unsupported data, or no pixel data.
    /// </summary>
    private LoadedImage? LoadCore(
        string path,
        double? width,
        double? center,
        CancellationToken ct,
        int frameIndex = 0)
    {
        if (ct.IsCancellationRequested) return null;
        // Checked before taking the dataset lock, so a missing file does not wait behind another
        // load.
        if (!File.Exists(path)) return null;

        // Bu dosya için decode edilmiş dataset'i önbellekten al; yoksa FO-DICOM ile yükle.
        DicomDataset? dataset;
        lock (_decodedDatasetsLock)
        {
            // Only multiframe datasets are stored, so single-frame files are read from disk again
            // on every bitmap-cache miss.
            if (!_decodedDatasets.TryGetValue(path, out dataset))
            {
                try
                {
                    DicomFile? dicomFile = Imaging.DicomFileLoader.LoadFile(path, _ioTimeoutSeconds, _ioRetries, ct);
                    if (dicomFile is null) return null;
                    dataset = dicomFile.Dataset;
                    // Prefers the transfer syntax from the file meta header and falls back to the
                    // dataset's own.
                    var metaTransferSyntax = dicomFile.FileMetaInfo?.TransferSyntax ?? dataset.InternalTransferSyntax;
                    if (Imaging.DicomStreamReader.IsUnsupportedTransferSyntax(metaTransferSyntax))
                    {
                        // Recorded for callers, then null is returned like any other failure.
                        this.UnsupportedPath = path;
                        return null;
                    }

                    // Converting encapsulated datasets to explicit VR little
                    // endian keeps the fallback renderer and native decoder on the
                    // same clean source dataset.
                    if (dataset.InternalTransferSyntax?.IsEncapsulated == true)
                    {
                        try
                        {
                            var transcoder = new DicomTranscoder(
                                dataset.InternalTransferSyntax,
                                DicomTransferSyntax.ExplicitVRLittleEndian);
                            // On success both the file and the dataset are replaced. If
                            // transcoding throws, the dataset keeps its encapsulated syntax, which
                            // IsOriginalPreservingEncapsulated later detects for JPEG frames.
                            dicomFile = transcoder.Transcode(dicomFile);
                            dataset = dicomFile.Dataset;
                        }
                        catch
                        {
                            // Keep the original dataset.
                        }
                    }
                }
                catch (Exception)
                {
                    return null; // DICOM değilse / okunamıyorsa sessizce boş göster
                }

                // A multiframe load evicts any previous dataset first, so at most one file's
                // decoded dataset is resident.
                int frames = GetFrameCount(dataset);
                if (frames > 1)
                {
                    // A decoded multiframe dataset is the selected-series
                    // working set. Do not keep old datasets resident behind it.
                    _decodedDatasets.Clear();
                    _decodedFrameCounts.Clear();

                    _decodedDatasets[path] = dataset;
                    _decodedFrameCounts[path] = frames;
                }
            }
        }

        if (ct.IsCancellationRequested) return null;

        // Any one of the three pixel data tags is enough to continue.
        if (!dataset.Contains(DicomTag.PixelData)
            && !dataset.Contains(DicomTag.FloatPixelData)
            && !dataset.Contains(DicomTag.DoubleFloatPixelData))
        {
            return null;
        }

        // Recomputed from the dataset, then raised to any larger count stored for this path; only
        // counts above 1 are written back.
        int frameCount = GetFrameCount(dataset);
        lock (_decodedDatasetsLock)
        {
            int cachedFrameCount;
            if (_decodedFrameCounts.TryGetValue(path, out cachedFrameCount)
                && cachedFrameCount > frameCount)
            {
                frameCount = cachedFrameCount;
            }
            if (frameCount > 1)
            {
                _decodedFrameCounts[path] = frameCount;
            }
        }

        if (frameCount < 1)
        {
            frameCount = 1;
        }

        // Example: a request for frame 12 of a 10-frame file renders frame 9, and a negative index
        // renders frame 0.
        frameIndex = Math.Clamp(frameIndex, 0, frameCount - 1);

        // Upper-cased and trimmed so the prefix and equality tests below match regardless of case
        // or padding.
        string photo = GetTagString(dataset, DicomTag.PhotometricInterpretation).ToUpperInvariant().Trim();
        int samplesPerPixel = 1;
        try
        {
            // If the value cannot be read, the default of 1 is kept.
            samplesPerPixel = dataset.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1);
        }
        catch
        {
        }

        // Three or more samples per pixel, or any of the three color photometric prefixes, marks
        // the image as color.
        bool isColor = samplesPerPixel >= 3
                       || photo.StartsWith(StringTable.ColorPhotometricPrefix1())
                       || photo.StartsWith(StringTable.ColorPhotometricPrefix2())
                       || photo.StartsWith(StringTable.ColorPhotometricPrefix3());

        // Defaults used only when neither the caller nor the file supplies
        // window values.
        double effectiveWindowWidth = isColor ? 256 : 400;
        double effectiveWindowCenter = isColor ? 128 : 40;

        try
        {
            // Only the first value of a backslash-separated multi-value is used; for example,
            // 400\1500 gives 400. A width of zero or below, or text that does not parse, leaves
            // the default.
            string fileWW = GetTagString(dataset, DicomTag.WindowWidth);
            string fileWC = GetTagString(dataset, DicomTag.WindowCenter);
            if (!isColor && double.TryParse(fileWW.Split('\\')[0],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var dataWW) && dataWW > 0)
            {
                effectiveWindowWidth = dataWW;
            }
            // The center accepts any parsed number, including zero or negatives, unlike the width.
            if (!isColor && double.TryParse(fileWC.Split('\\')[0],
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var dataWC))
            {
                effectiveWindowCenter = dataWC;
            }
        }
        catch { /* eksik tag — varsayılanda kal */ }
        // Caller values override file values only for grayscale. Color images keep 256 and 128,
        // and those values end up in the returned LoadedImage.
        if (!isColor && width.HasValue && width.Value > 0) effectiveWindowWidth = width.Value;
        if (!isColor && center.HasValue) effectiveWindowCenter = center.Value;

        if (ct.IsCancellationRequested) return null;

        BitmapSource? bitmap = null;
        double renderWindowWidth = effectiveWindowWidth;
        double renderWindowCenter = effectiveWindowCenter;
        RawPixelData? liveWindow = null;
        // The CPU grayscale renderer decodes only frame 0, so it is used just for single-frame
        // grayscale; multiframe grayscale goes to DicomImage below.
        if (frameCount == 1 && !isColor)
        {
            bitmap = RenderGrayscaleSafely(dataset, effectiveWindowWidth, effectiveWindowCenter,
                out renderWindowWidth, out renderWindowCenter, out _, out liveWindow);
        }
        // Direct color conversion also reads only frame 0, hence the same single-frame condition.
        BitmapSource? encapsulatedColor = isColor && frameCount == 1
            ? RenderEncapsulatedColor(dataset, photo)
            : null;
        // Multiframe color, or single-frame color that RenderEncapsulatedColor rejected, still
        // gets WPF JPEG decoding when the dataset kept a baseline or extended JPEG syntax.
        if (encapsulatedColor is null && isColor && IsOriginalPreservingEncapsulated(dataset))
        {
            encapsulatedColor = RenderEncapsulatedFrame(dataset, frameIndex);
        }

        BitmapSource output;
        // Precedence: the color or JPEG result first, then CPU grayscale, then the generic
        // DicomImage renderer.
        if (encapsulatedColor is not null)
        {
            output = encapsulatedColor;
        }
        else if (bitmap is not null)
        {
            output = bitmap;
            // Copied back so the reported window matches what the grayscale bitmap was drawn with.
            effectiveWindowWidth = renderWindowWidth;
            effectiveWindowCenter = renderWindowCenter;
        }
        else
        {
            DicomImage image;
            // The image is built for frame 0; the requested frame is chosen at render time below.
            try { image = new DicomImage(dataset, 0); }
            catch (Exception)
            {
                return null;
            }
            try
            {
                // DicomImage may report more frames than the tags did. The higher count is used
                // and the index is clamped again.
                if (image.NumberOfFrames > frameCount) frameCount = image.NumberOfFrames;
                frameIndex = Math.Clamp(frameIndex, 0, Math.Max(0, frameCount - 1));
            }
            catch { }

            // color → UseVOILUT = false; mono → WindowWidth/WindowCenter.
            try
            {
                if (!isColor)
                {
                    image.WindowWidth = effectiveWindowWidth;
                    image.WindowCenter = effectiveWindowCenter;
                }
                else
                {
                    image.UseVOILUT = false;
                }
            }
            catch { }

            if (ct.IsCancellationRequested) return null;

            System.Drawing.Bitmap soft;
            try
            {
                // Force a deep, fully-owned bitmap clone before WPF conversion.
                soft = (frameCount > 1 ? image.RenderImage(frameIndex) : image.RenderImage(0)).AsClonedBitmap();
            }
            catch (Exception)
            {
                // Decoder hiccup on this particular transfer syntax; retry with
                // an image built for the selected frame.
                try
                {
                    // The second attempt builds the DicomImage for the selected frame and renders
                    // its first frame, with the same window settings reapplied.
                    var fallbackImage = new DicomImage(dataset, frameIndex);
                    try
                    {
                        if (!isColor)
                        {
                            fallbackImage.WindowWidth = effectiveWindowWidth;
                            fallbackImage.WindowCenter = effectiveWindowCenter;
                        }
                        else
                        {
                            fallbackImage.UseVOILUT = false;
                        }
                    }
                    catch { }

                    soft = fallbackImage.RenderImage(0).AsClonedBitmap();
                }
                catch (Exception)
                {
                    return null;
                }
            }

            try
            {
                // Frozen so the bitmap can be used across threads. The System.Drawing clone is
                // disposed in every case, because its pixels have already been copied into the WPF
                // buffer.
                output = RenderBitmapFromGeneric(soft);
                output.Freeze();
            }
            finally
            {
                soft.Dispose();
            }
        }

        // Person-name component separators are replaced through StringTable before trimming.
        string rawName = GetTagString(dataset, DicomTag.PatientName)
            .Replace(StringTable.PersonNameSeparator(),
                     StringTable.GetString323())
            .Trim();

        return new LoadedImage
        {
            Bitmap = output,
            WindowWidth = effectiveWindowWidth,
            WindowCenter = effectiveWindowCenter,
            PatientName = rawName,
            PatientId = GetTagString(dataset, DicomTag.PatientID),
            PatientAge = GetTagString(dataset, DicomTag.PatientAge),
            PatientSex = GetTagString(dataset, DicomTag.PatientSex),
            StudyDate = FormatDicomDate(GetTagString(dataset, DicomTag.StudyDate)),
            StudyDescription = GetTagString(dataset, DicomTag.StudyDescription),
            SeriesDescription = GetTagString(dataset, DicomTag.SeriesDescription),
            SeriesNumber = GetTagString(dataset, DicomTag.SeriesNumber),
            Modality = GetTagString(dataset, DicomTag.Modality),
            InstitutionName = GetTagString(dataset, DicomTag.InstitutionName),
            NumberOfFrames = frameCount,
            FrameIndex = frameIndex,
            // Live window state exists only for the CPU grayscale path.
            LiveWindow = bitmap is not null ? liveWindow : null
        };
    }

    /// <summary>
    /// Reads the frame count from the NumberOfFrames tag, first as an integer and then as parsed
    /// text, accepting only values above 1. When the tag is absent and neither the modality nor the
    /// SOP class is on the multiframe lists, DicomPixelData decides instead. The count starts at 1
    /// and only grows, so it is never below 1.
    /// </summary>
    private static int GetFrameCount(DicomDataset ds)
    {
        int frames = 1;
        try
        {
            if (ds.TryGetSingleValue(DicomTag.NumberOfFrames, out int authoritativeFrames)
                && authoritativeFrames > 1)
            {
                frames = authoritativeFrames;
            }
            else if (int.TryParse(ds.GetSingleValueOrDefault<string>(DicomTag.NumberOfFrames, StringTable.GetString15()),
                                  NumberStyles.Integer,
                                  CultureInfo.InvariantCulture,
                                  out int parsedFrames)
                && parsedFrames > 1)
            {
                frames = parsedFrames;
            }
        }
        catch { }

        // A present tag counts here even when its value is 1, and that skips the pixel data probe.
        bool hasFrameCountTag = ds.Contains(DicomTag.NumberOfFrames) || IsMultiframeModality(ds);

        // Without a frame-count tag or multiframe-capable modality, the
        // DicomPixelData layer is asked for the true frame count.
        if (!hasFrameCountTag)
        {
            try
            {
                // Creating the pixel data view can throw on malformed data; the count found so far
                // is then kept.
                var pd = DicomPixelData.Create(ds);
                if (pd.NumberOfFrames > frames) frames = pd.NumberOfFrames;
            }
            catch { }
        }

        if (frames >= 1) return frames;

        return 1;
    }

    /// <summary>
    /// True when the trimmed, upper-cased Modality equals one of ten StringTable entries, or else
    /// when the SOP Class UID matches one of ten others. GetFrameCount uses it only to skip the
    /// pixel data probe.
    /// </summary>
    private static bool IsMultiframeModality(DicomDataset ds)
    {
        string modality = ds.GetSingleValueOrDefault<string>(DicomTag.Modality, StringTable.GetString15()).Trim().ToUpperInvariant();
        if (modality == StringTable.MultiframeModality1()
            || modality == StringTable.MultiframeModality2()
            || modality == StringTable.MultiframeModality3()
            || modality == StringTable.MultiframeModality4()
            || modality == StringTable.MultiframeModality5()
            || modality == StringTable.MultiframeModality6()
            || modality == StringTable.MultiframeModality7()
            || modality == StringTable.MultiframeModality8()
            || modality == StringTable.MultiframeModality9()
            || modality == StringTable.MultiframeModality10())
        {
            return true;
        }

        // The UID is compared exactly, without trimming or any case change.
        string sop = ds.GetSingleValueOrDefault<string>(DicomTag.SOPClassUID, StringTable.GetString15());
        return sop == StringTable.MultiframeSopClass1()
            || sop == StringTable.MultiframeSopClass2()
            || sop == StringTable.MultiframeSopClass3()
            || sop == StringTable.MultiframeSopClass4()
            || sop == StringTable.MultiframeSopClass5()
            || sop == StringTable.MultiframeSopClass6()
            || sop == StringTable.MultiframeSopClass7()
            || sop == StringTable.MultiframeSopClass8()
            || sop == StringTable.MultiframeSopClass9()
            || sop == StringTable.MultiframeSopClass10();
    }

    /// <summary>
    /// All tag text in this class is read through DicomTextRecovery.ReadBestString.
    /// </summary>
    private static string GetTagString(DicomDataset ds, DicomTag tag) => DicomTextRecovery.ReadBestString(ds, tag);

    /// <summary>
    /// Splits the first eight characters into groups of four, two and two, with a StringTable
    /// separator between groups. Characters after the eighth are dropped, and shorter, empty or
    /// null values pass through unchanged.
    /// </summary>
    private static string FormatDicomDate(string raw)
    {
        if (string.IsNullOrEmpty(raw) || raw.Length < 8) return raw;
        return raw[..4] + StringTable.GetString287() + raw.Substring(4, 2) + StringTable.GetString287() + raw.Substring(6, 2);
    }

    /// <summary>
    /// Window stored values into a caller-owned Bgra32 buffer:
    /// rescale (slope/intercept) → window → 0-255, with optional inversions.
    /// </summary>
    public static void FillWindowedGrayscale(
        int[] stored,
        int cols,
        int rows,
        double slope,
        double intercept,
        bool mono1,
        bool invert,
        double windowWidth,
        double windowCenter,
        byte[] output)
    {
        // Writes min(cols*rows, stored.Length) pixels and leaves the rest of output untouched;
        // output must hold 4 bytes per written pixel.
        int pixelCount = cols * rows;
        // A non-positive width becomes 1, so nearly every value maps to 0 or 255 around the
        // center.
        if (windowWidth <= 0) windowWidth = 1;
        double lowerBound = windowCenter - windowWidth / 2.0;
        double scale = 255.0 / windowWidth;
        int count = Math.Min(pixelCount, stored.Length);
        for (int i = 0; i < count; i++)
        {
            // Example: center 40 and width 400 give lowerBound -160 and scale 0.6375. A stored
            // 1000 with slope 1 and intercept -1024 is -24, giving (-24 + 160) * 0.6375 = 86.7,
            // which rounds to 87.
            double v = (stored[i] * slope + intercept - lowerBound) * scale;
            if (v < 0) v = 0;
            else if (v > 255) v = 255;
            byte px = (byte)(v + 0.5);
            // Both flags together cancel out, so an inverted MONOCHROME1 frame renders like an
            // uninverted MONOCHROME2 one.
            if (mono1) px = (byte)(255 - px);
            if (invert) px = (byte)(255 - px);
            // Bgra32 layout: equal blue, green and red, then opaque alpha.
            int pos = i * 4;
            output[pos] = px;
            output[pos + 1] = px;
            output[pos + 2] = px;
            output[pos + 3] = 255;
        }
    }

    /// <summary>
    /// Render one monochrome frame: stored value → rescale (Slope/Intercept) →
    /// window → 0-255. Returns the live-window state (stored frame + geometry)
    /// so the window can be re-applied in memory without re-decoding.</summary>
    private static BitmapSource? RenderGrayscaleSafely(
        DicomDataset ds,
        double windowWidth,
        double windowCenter,
        out double outWindowWidth,
        out double outWindowCenter,
        out string error,
        out RawPixelData? live)
    {
        // The outputs start as the inputs, so every early return reports the requested window and
        // a null live state.
        outWindowWidth = windowWidth;
        outWindowCenter = windowCenter;
        error = StringTable.InitialRenderError();
        live = null;
        ModalityLutState lut = default;
        try
        {
            string photo = GetTagString(ds, DicomTag.PhotometricInterpretation).ToUpperInvariant().Trim();
            // Only the two monochrome photometric values pass. Anything else returns null, and
            // LoadCore falls back to DicomImage.
            if (photo != StringTable.InvertedGrayscalePhotometric()
                && photo != StringTable.GrayscalePhotometric())
            {
                error = StringTable.NotGrayscaleError() + photo;
                return null;
            }

            int samples = ds.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, (ushort)1);
            if (samples != 1)
            {
                error = StringTable.UnsupportedSamplesError() + samples;
                return null;
            }

            // A zero or absent Rows or Columns ends here, before any allocation.
            int rows = ds.GetSingleValueOrDefault(DicomTag.Rows, (ushort)0);
            int cols = ds.GetSingleValueOrDefault(DicomTag.Columns, (ushort)0);
            if (rows <= 0 || cols <= 0)
            {
                error = StringTable.InvalidDimensionsError();
                return null;
            }

            // An absent BitsAllocated is treated as 16. Values up to 8 are read as one byte per
            // pixel, and anything above as two.
            int bitsAllocated = ds.GetSingleValueOrDefault(DicomTag.BitsAllocated, (ushort)16);
            bool signed = ds.GetSingleValueOrDefault(DicomTag.PixelRepresentation, (ushort)0) == 1;

            lut.RescaleSlope = 1.0;
            lut.RescaleIntercept = 0.0;
            // Each value is read in its own try, so a bad slope does not discard a valid
            // intercept.
            try { lut.RescaleSlope = ds.GetSingleValueOrDefault(DicomTag.RescaleSlope, 1.0); } catch { }
            try { lut.RescaleIntercept = ds.GetSingleValueOrDefault(DicomTag.RescaleIntercept, 0.0); } catch { }

            // Only frame 0 is read; LoadCore calls this only for single-frame images.
            var pd = DicomPixelData.Create(ds);
            if (pd.NumberOfFrames < 1)
            {
                error = StringTable.NoFramesError();
                return null;
            }
            var buffer = pd.GetFrame(0).Data;
            if (buffer is null || buffer.Length == 0)
            {
                error = StringTable.EmptyFrameError();
                return null;
            }

            int pixelCount = rows * cols;
            var stored = new int[pixelCount];

            if (bitsAllocated <= 8)
            {
                // A buffer longer than needed is accepted; only a short buffer is rejected.
                if (buffer.Length < pixelCount)
                {
                    error = StringTable.ShortBufferError() + buffer.Length + StringTable.ShortBufferExpected() + pixelCount + StringTable.GetString153();
                    return null;
                }
                for (int i = 0; i < pixelCount; i++)
                {
                    int v = buffer[i];
                    // Signed 8-bit example: 200 becomes -56.
                    if (signed && v > 127) v -= 256;
                    stored[i] = v;
                }
            }
            else
            {
                if (buffer.Length < pixelCount * 2)
                {
                    error = StringTable.ShortBufferError() + buffer.Length + StringTable.ShortBufferExpected() + pixelCount * 2 + StringTable.GetString153();
                    return null;
                }
                for (int i = 0; i < pixelCount; i++)
                {
                    // Little-endian pairing. Example: bytes 0x18 and 0xFC give 0xFC18 = 64536,
                    // which becomes -1000 when PixelRepresentation is 1.
                    byte lo = buffer[i * 2];
                    int hi = buffer[i * 2 + 1];
                    int val = lo | (hi << 8);
                    if (signed && val > 32767) val -= 65536;
                    stored[i] = val;
                }
            }

            // Example: center 40 and width 400 give WindowStart -160 and Scale 0.6375, so a
            // rescaled -160 maps to 0 and 240 maps to 255.
            if (windowWidth <= 0) windowWidth = 400;
            lut.WindowStart = windowCenter - windowWidth / 2.0;
            lut.Scale = 255.0 / Math.Max(1e-6, windowWidth);
            // The inverted photometric form flips the output here and is recorded as Mono1 in the
            // live state.
            lut.Invert = photo == StringTable.InvertedGrayscalePhotometric();

            int stride = cols * 4;
            var output = new byte[stride * rows];

            for (int i = 0; i < pixelCount; i++)
            {
                byte px = ApplyModalityLut(stored[i], ref lut);
                int pos = i * 4;
                output[pos] = px;
                output[pos + 1] = px;
                output[pos + 2] = px;
                output[pos + 3] = 255;
            }

            // Created at 96 DPI with a stride of 4 bytes per column, and frozen so the cached
            // bitmap can be read from any thread.
            var result = BitmapSource.Create(
                cols,
                rows,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                output,
                stride);
            result.Freeze();

            outWindowWidth = windowWidth;
            outWindowCenter = windowCenter;

            // The stored array is handed over by reference, so FillWindowedGrayscale can later
            // re-window it with the same slope, intercept and inversion.
            live = new RawPixelData
            {
                Stored = stored,
                Cols = cols,
                Rows = rows,
                Slope = lut.RescaleSlope,
                Intercept = lut.RescaleIntercept,
                Mono1 = lut.Invert
            };

            return result;
        }
        catch (Exception ex)
        {
            error = StringTable.GrayscaleRenderError() + ex.Message;
            return null;
        }
    }

    /// <summary>
    /// Converts frame 0 of three-sample, one-byte-per-sample color data to Bgra32 on the CPU. It
    /// runs only when the photometric value starts with the first color prefix or the modality is
    /// one of two StringTable entries. Data shorter than three bytes per pixel, or any exception,
    /// returns null so LoadCore can try the next renderer.
    /// </summary>
    private static BitmapSource? RenderEncapsulatedColor(DicomDataset ds, string photo)
    {
        try
        {
            if (ds.GetSingleValueOrDefault(DicomTag.SamplesPerPixel, 1) < 3 || !ds.Contains(DicomTag.PixelData))
            {
                return null;
            }

            string modality = GetTagString(ds, DicomTag.Modality).ToUpperInvariant();
            bool colorSop = photo.StartsWith(StringTable.ColorPhotometricPrefix1());
            if (!colorSop
                && modality != StringTable.ColorModality1()
                && modality != StringTable.ColorModality2())
            {
                return null;
            }

            // GetSingleValue throws when Rows or Columns is missing, and the catch turns that into
            // null.
            int rows = ds.GetSingleValue<int>(DicomTag.Rows);
            int cols = ds.GetSingleValue<int>(DicomTag.Columns);
            int planarConfiguration = ds.GetSingleValueOrDefault(DicomTag.PlanarConfiguration, 0);
            byte[] data = DicomPixelData.Create(ds).GetFrame(0).Data;
            int pixelCount = rows * cols;
            if (data.Length < pixelCount * 3)
            {
                return null;
            }

            // A matching photometric prefix forces YBR conversion; otherwise the chroma statistics
            // decide.
            bool looksLikeYbr = colorSop
                                || LooksLikeYbr(data, pixelCount, planarConfiguration);

            var output = new byte[pixelCount * 4];
            for (int i = 0; i < pixelCount; i++)
            {
                byte channel0;
                byte channel1;
                byte channel2;
                // Planar configuration 0 interleaves the three samples per pixel; any other value
                // stores three whole planes one after another.
                if (planarConfiguration == 0)
                {
                    channel0 = data[i * 3];
                    channel1 = data[i * 3 + 1];
                    channel2 = data[i * 3 + 2];
                }
                else
                {
                    channel0 = data[i];
                    channel1 = data[pixelCount + i];
                    channel2 = data[pixelCount * 2 + i];
                }

                byte red;
                byte green;
                byte blue;
                if (looksLikeYbr)
                {
                    // Full-range YCbCr to RGB using the JFIF constants. Example: Y 128, Cb 128 and
                    // Cr 200 give red 128 + 1.402 * 72 = 228.9, rounded to 229; green 76.6,
                    // rounded to 77; and blue 128.
                    double y = channel0;
                    double cb = channel1 - 128.0;
                    double cr = channel2 - 128.0;
                    red = ClampToByte(y + 1.402 * cr);
                    green = ClampToByte(y - 0.344136 * cb - 0.714136 * cr);
                    blue = ClampToByte(y + 1.772 * cb);
                }
                else
                {
                    red = channel0;
                    green = channel1;
                    blue = channel2;
                }

                int pos = i * 4;
                // Written in Bgra32 byte order: blue, green, red, alpha.
                output[pos] = blue;
                output[pos + 1] = green;
                output[pos + 2] = red;
                output[pos + 3] = 255;
            }

            var result = BitmapSource.Create(
                cols,
                rows,
                96,
                96,
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                output,
                cols * 4);
            result.Freeze();
            return result;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// True only for encapsulated baseline or extended JPEG, the syntaxes RenderEncapsulatedFrame
    /// hands to the WPF JPEG decoder. Every other syntax, encapsulated or not, returns false.
    /// </summary>
    private static bool IsOriginalPreservingEncapsulated(DicomDataset ds)
    {
        var ts = ds.InternalTransferSyntax;
        if (ts is null || !ts.IsEncapsulated) return false;
        string uid = ts.UID.UID;
        return uid == DicomTransferSyntax.JPEGProcess1.UID.UID
            || uid == DicomTransferSyntax.JPEGProcess2_4.UID.UID;
    }

    /// <summary>
    /// Decodes one compressed frame as a JPEG stream and converts it to Bgra32, with the index
    /// clamped to the available frames. Fewer than 4 bytes, zero decoded frames or any exception
    /// return null.
    /// </summary>
    private static BitmapSource? RenderEncapsulatedFrame(DicomDataset ds, int frameIndex)
    {
        try
        {
            var pixelData = DicomPixelData.Create(ds);
            int index = Math.Clamp(frameIndex, 0, Math.Max(0, pixelData.NumberOfFrames - 1));
            var buffer = pixelData.GetFrame(index).Data;
            if (buffer is null || buffer.Length < 4) return null;

            // Baseline JPEG frames are decoded directly by WPF's JPEG decoder.
            using var stream = new MemoryStream(buffer);
            // OnLoad decodes eagerly, so the bitmap stays valid after the using block disposes the
            // stream.
            var decoder = new JpegBitmapDecoder(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0) return null;

            // Wrapping the converted source in a WriteableBitmap copies the pixels out of the
            // conversion chain before freezing.
            var converted = new WriteableBitmap(new FormatConvertedBitmap(
                decoder.Frames[0],
                System.Windows.Media.PixelFormats.Bgra32,
                null,
                0));
            converted.Freeze();
            return converted;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Samples about 4000 evenly spaced pixels. Example: 640x480 has 307,200 pixels and a stride of
    /// 76, so 4,043 samples are read. Both mean chroma values must then lie strictly between 110
    /// and 150.
    /// </summary>
    private static bool LooksLikeYbr(byte[] data, int pixelCount, int planarConfig)
    {
        // Heuristic: both chroma channels cluster near 128 for YBR data.
        long sumCb = 0, sumCr = 0;
        int n = 0;
        int stride = Math.Max(1, pixelCount / 4000);
        for (int i = 0; i < pixelCount; i += stride)
        {
            byte cb, cr;
            if (planarConfig == 0)
            {
                cb = data[i * 3 + 1];
                cr = data[i * 3 + 2];
            }
            else
            {
                cb = data[pixelCount + i];
                cr = data[pixelCount * 2 + i];
            }
            sumCb += cb; sumCr += cr; n++;
        }
        // Reached only when pixelCount is zero or negative.
        if (n == 0) return false;
        double meanCb = (double)sumCb / n;
        double meanCr = (double)sumCr / n;
        return meanCb > 110 && meanCb < 150 && meanCr > 110 && meanCr < 150;
    }

    /// <summary>
    /// Rounds to the nearest integer before clamping, so 228.9 becomes 229 and -3.2 becomes 0.
    /// </summary>
    private static byte ClampToByte(double v)
    {
        int r = (int)Math.Round(v);
        return (byte)Math.Clamp(r, 0, 255);
    }

    /// <summary>
    /// Copies a locked System.Drawing bitmap into a new WPF BitmapSource. It maps 24-bit RGB to
    /// Bgr24, 32-bit RGB to Bgr32, 8-bit indexed to Gray8, 32-bit ARGB to Bgra32, and any other
    /// format to Bgr32. The bits are unlocked in every case; the caller still owns and disposes the
    /// bitmap.
    /// </summary>
    private static BitmapSource RenderBitmapFromGeneric(System.Drawing.Bitmap cloned)
    {
        System.Drawing.Imaging.BitmapData raw = cloned.LockBits(
            new System.Drawing.Rectangle(0, 0, cloned.Width, cloned.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            cloned.PixelFormat);
        try
        {
        System.Windows.Media.PixelFormat fmt;
            var pf = cloned.PixelFormat;
            // System.Drawing stores these formats in blue-green-red memory order, so the WPF Bgr
            // formats match without swapping bytes.
            if (pf == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                fmt = System.Windows.Media.PixelFormats.Bgr24;
            else if (pf == System.Drawing.Imaging.PixelFormat.Format32bppRgb)
                fmt = System.Windows.Media.PixelFormats.Bgr32;
            else if (pf == System.Drawing.Imaging.PixelFormat.Format8bppIndexed)
                fmt = System.Windows.Media.PixelFormats.Gray8;
            else if (pf == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                fmt = System.Windows.Media.PixelFormats.Bgra32;
            else // any other format
                fmt = System.Windows.Media.PixelFormats.Bgr32;
            int stride = raw.Stride;
            // Row padding is included in the copy, so the stride passed to BitmapSource.Create
            // matches the copied rows.
            int byteCount = Math.Abs(stride) * cloned.Height;
            byte[] buffer = new byte[byteCount];
            System.Runtime.InteropServices.Marshal.Copy(raw.Scan0, buffer, 0, byteCount);

            return BitmapSource.Create(
                cloned.Width, cloned.Height,
                96, 96,
                fmt,
                null,
                buffer,
                Math.Abs(stride));
        }
        finally
        {
            cloned.UnlockBits(raw);
        }
    }

    /// <summary>
    /// Same rescale-and-window arithmetic as FillWindowedGrayscale, but with at most one inversion,
    /// taken from the LUT state. The state is passed by ref so the struct is not copied for each
    /// pixel.
    /// </summary>
    private static byte ApplyModalityLut(double stored, ref ModalityLutState lut)
    {
        double v = (stored * lut.RescaleSlope + lut.RescaleIntercept - lut.WindowStart) * lut.Scale;
        if (v < 0) v = 0;
        else if (v > 255) v = 255;
        byte px = (byte)(v + 0.5);
        if (!lut.Invert) return px;
        return (byte)(255 - px);
    }

    /// <summary>
    /// Immutable result that is cached and shared, so LoadImageAsync can return the same instance
    /// to many callers.
    /// </summary>
    public sealed class LoadedImage
    {
        public required BitmapSource Bitmap { get; init; }
        /// <summary>
        /// The window actually used: defaults, file values or caller values for grayscale, and 256
        /// and 128 for color.
        /// </summary>
        public double WindowWidth { get; init; }
        public double WindowCenter { get; init; }
        public string PatientName { get; init; } = StringTable.GetString15();
        public string PatientId { get; init; } = StringTable.GetString15();
        public string PatientAge { get; init; } = StringTable.GetString15();
        public string PatientSex { get; init; } = StringTable.GetString15();
        public string StudyDate { get; init; } = StringTable.GetString15();
        public string StudyDescription { get; init; } = StringTable.GetString15();
        public string SeriesDescription { get; init; } = StringTable.GetString15();
        public string SeriesNumber { get; init; } = StringTable.GetString15();
        public string Modality { get; init; } = StringTable.GetString15();
        public string InstitutionName { get; init; } = StringTable.GetString15();
        /// <summary>
        /// The frame count after LoadCore's clamping, raised to any larger count that DicomImage
        /// reported; FrameIndex is the clamped index actually rendered.
        /// </summary>
        public int NumberOfFrames { get; init; } = 1;
        public int FrameIndex { get; init; }
        /// <summary>CPU-window live state (stored frame + geometry);
        /// null for encapsulated/color/generic renders.</summary>
        public RawPixelData? LiveWindow { get; init; }
    }

    /// <summary>
    /// Stored frame values with the parsed slope/intercept and the frame
    /// geometry, for in-memory re-windowing.
    /// </summary>
    public sealed class RawPixelData
    {
        /// <summary>
        /// One int per pixel in row-major order, Cols * Rows long, holding raw stored values before
        /// slope and intercept are applied.
        /// </summary>
        public required int[] Stored { get; init; }
        public int Cols { get; init; }
        public int Rows { get; init; }
        public double Slope { get; init; } = 1.0;
        public double Intercept { get; init; }
        /// <summary>MONOCHROME1: inverted at window time.</summary>
        public bool Mono1 { get; init; }
    }

    /// <summary>
    /// Per-render parameters for ApplyModalityLut: WindowStart is the center minus half the width,
    /// and Scale is 255 divided by the width.
    /// </summary>
    private struct ModalityLutState
    {
        public double RescaleSlope;
        public double RescaleIntercept;
        public double WindowStart;
        public double Scale;
        public bool Invert;
    }
}

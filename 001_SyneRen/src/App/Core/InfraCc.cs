using App.Dialogs;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace App.Core
{
    internal static class DicomFileOpener
    {
        public static FellowOakDicom.DicomFile OpenWithRetry(string path, int timeoutSeconds, int maxRetries, System.Threading.CancellationToken cancellationToken = default)
        {
            try
            {
                var task = OpenWithRetryAsync(path, timeoutSeconds, maxRetries, cancellationToken);
                // GetResult rethrows the original exception rather than an AggregateException, so
                // the OperationCanceledException catch below can match it.
                return task.GetAwaiter().GetResult();
            }
            // A cancelled token, including one cancelled while waiting between
            // retry attempts, yields null instead of an exception.
            catch (System.OperationCanceledException)
            {
                return null;
            }
        }

        public static async System.Threading.Tasks.Task<FellowOakDicom.DicomFile> OpenWithRetryAsync(string path, int timeoutSeconds, int maxRetries, System.Threading.CancellationToken cancellationToken = default)
        {
            // maxRetries 2 gives 3 attempts. Zero or negative values still give one attempt.
            int maxAttempts = Math.Max(1, maxRetries + 1);
            for (int attempt = 0; attempt < maxAttempts; attempt++)
            {
                // Checked before every attempt, so a cancel between attempts stops without opening
                // the file again.
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Run the blocking File.Open off the UI thread to avoid hard
                    // hangs on slow network/CIFS mounts. If timeoutSeconds <= 0,
                    // we do not impose a per-attempt timeout.
                    if (timeoutSeconds <= 0)
                    {
                        var openTask = System.Threading.Tasks.Task.Run(
                            () => FellowOakDicom.DicomFile.Open(path),
                            cancellationToken);
                        return await openTask;
                    }

                    TimeSpan t = new TimeSpan(0, 0, timeoutSeconds);
                    // The linked source fires on either the caller's cancel or the timeout. The
                    // when-filter on the catch below tells the two apart by checking only the
                    // caller's token.
                    using var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(t);
                    var timeoutTask = System.Threading.Tasks.Task.Run(() => FellowOakDicom.DicomFile.Open(path), cts.Token);
                    // WaitAsync ends the await when the linked token fires. A DicomFile.Open
                    // already running on the pool thread is not interrupted and keeps running in
                    // the background.
                    return await timeoutTask.WaitAsync(cts.Token);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // Per-attempt timeout fired; the loop moves on to the next attempt.
                    _ = new TimeoutException(Picker.Pick(Resources.Strings.szi() + (timeoutSeconds) + Resources.Strings.szj() + path, Resources.Strings.szk() + (timeoutSeconds) + Resources.Strings.szj() + path));
                }
                catch (OperationCanceledException)
                {
                    // Outer caller cancelled; propagate without retrying.
                    throw;
                }
                catch (Exception)
                {
                    // Last attempt -> give up; earlier attempts back off briefly.
                    if (attempt + 1 >= maxAttempts)
                    {
                        break;
                    }
                    // The pause uses the caller's token, so a cancel during it throws out of the
                    // method. Async callers see OperationCanceledException, and the sync wrapper
                    // returns null. A timed-out attempt skips this pause and retries at once.
                    await System.Threading.Tasks.Task.Delay(80, cancellationToken);
                }
            }

            // All attempts failed.
            return null;
        }
    }

    internal static class ZipExtractor
    {
        // Defensive limits against ZIP bombs.
        private const int MaxZipEntries = 500_000;
        /// <summary>
        /// 1 GiB is 1024³ bytes. Below, it serves as the free-space margin the destination drive
        /// must keep.
        /// </summary>
        private const long MaxUncompressedBytes = 1_073_741_824; // 1 GiB

        public static void ExtractZip(string zipPath, string destinationPath, System.Threading.CancellationToken cancellationToken = default)
        {
            string fullDestinationPath = System.IO.Path.GetFullPath(destinationPath);
            System.IO.Directory.CreateDirectory(fullDestinationPath);
            // The trailing separator keeps the prefix check below exact: without it, a destination
            // of "C:\out" would also accept paths under "C:\outside".
            string destinationRoot = fullDestinationPath.EndsWith(System.IO.Path.DirectorySeparatorChar)
                ? fullDestinationPath
                : fullDestinationPath + System.IO.Path.DirectorySeparatorChar;
            using var archive = System.IO.Compression.ZipFile.OpenRead(zipPath);

            // Pre-flight: reject archives with an absurd number of entries and
            // total declared uncompressed size. The reported Length is advisory
            // (attackers can lie about it) but still useful as a first gate.
            if (archive.Entries.Count > MaxZipEntries)
            {
                throw new System.IO.InvalidDataException(Picker.Pick(Resources.Strings.qpr() + (archive.Entries.Count).ToString(Resources.Strings.qps()) + Resources.Strings.qpt(), Resources.Strings.qpu() + (archive.Entries.Count).ToString(Resources.Strings.qps()) + Resources.Strings.qpv()));
            }
            long declaredTotal = 0;
            // The running sum is added inside the check. A total that wraps past long.MaxValue
            // turns negative and is rejected like a negative entry Length.
            foreach (var entry in archive.Entries)
            {
                // A negative Length would underflow; reject outright.
                if (entry.Length < 0 || (declaredTotal += entry.Length) < 0)
                {
                    throw new System.IO.InvalidDataException(Picker.Pick(Resources.Strings.qpw(), Resources.Strings.qpx()));
                }
            }

            // Disk-headroom gate: refuse to start if the destination drive
            // can't even hold the declared payload plus a safety margin.
            long driveReserve = TryGetDriveReserveBytes(fullDestinationPath);
            // A result of -1 means the free space is unknown, and the gate is skipped. With 5 GiB
            // free, archives declaring more than 4 GiB are refused. With less than 1 GiB free, the
            // right side is negative, so every archive is refused, even an empty one.
            if (driveReserve >= 0 && declaredTotal > driveReserve - MaxUncompressedBytes)
            {
                // Shifting right by 20 converts bytes to MiB: 3,221,225,472 becomes 3072.
                throw new System.IO.IOException(Picker.Pick(Resources.Strings.qpy() + (declaredTotal >> 20).ToString(Resources.Strings.qps()) + Resources.Strings.qpz() + (driveReserve >> 20).ToString(Resources.Strings.qps()) + Resources.Strings.qqa(), Resources.Strings.qqb() + (declaredTotal >> 20).ToString(Resources.Strings.qps()) + Resources.Strings.qqc() + (driveReserve >> 20).ToString(Resources.Strings.qps()) + Resources.Strings.qqd()));
            }

            // Bounded copy buffer, the same size as the Stream.CopyTo default,
            // while still allowing a cooperative cancellation check.
            var buffer = new byte[81920];

            foreach (var entry in archive.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();

                // GetFullPath resolves ".." segments, and Combine returns a rooted entry name
                // unchanged. Both cases are therefore caught by the prefix check that follows,
                // before anything is written.
                string candidateFullPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullDestinationPath, entry.FullName));
                bool outsideDestination = !candidateFullPath.StartsWith(destinationRoot, System.StringComparison.OrdinalIgnoreCase);
                if (outsideDestination)
                {
                    throw new System.IO.InvalidDataException(Picker.Pick(Resources.Strings.qqe(), Resources.Strings.qqf()));
                }

                // ZIP entry names normally use '/'. Names ending in '\' are also treated as
                // directories.
                bool isDirectoryEntry = entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');
                if (isDirectoryEntry)
                {
                    System.IO.Directory.CreateDirectory(candidateFullPath);
                    continue;
                }

                // This creates the parent folders of entries that have no explicit directory
                // entry. The parent is never null because the path lies under destinationRoot.
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(candidateFullPath)!);
                using var source = entry.Open();
                // FileMode.Create overwrites any existing file at the entry's path.
                using var target = new System.IO.FileStream(candidateFullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);

                // Stream with a cancellation poll after each buffer copy so
                // large extractions remain interruptible.
                long copied = 0;
                int read;
                while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                {
                    copied += read;
                    // Enforce the per-entry declared length so a lied-about
                    // Length value cannot bypass the size gate above.
                    if (copied > entry.Length)
                    {
                        throw new System.IO.InvalidDataException(Picker.Pick(Resources.Strings.qqg(), Resources.Strings.qqh()));
                    }
                    // The length check runs before the write, so no byte beyond the entry's
                    // declared Length reaches the disk.
                    target.Write(buffer, 0, read);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
        }

        private static long TryGetDriveReserveBytes(string path)
        {
            try
            {
                string root = System.IO.Path.GetPathRoot(path);
                // Returning -1 means unknown. Exceptions, such as those from paths DriveInfo
                // cannot resolve, also map to -1.
                if (string.IsNullOrEmpty(root)) return -1;
                var drive = new System.IO.DriveInfo(root);
                return drive.AvailableFreeSpace;
            }
            catch
            {
                return -1;
            }
        }
    }

    /// <summary>
    /// WPF render-to-PNG helpers for capturing visible UI controls and composing panel strips.
    /// </summary>
    internal static class ScreenshotCapture
    {
        // =====================================================================
        // Screenshots / exports
        // =====================================================================

        /// <summary>
        /// Where screenshots are saved. Falls back to a folder on the user's
        /// Desktop when no folder is configured.
        /// </summary>
        public static string GetScreenshotFolder()
        {
            string configured;
            try
            {
                // If reading the setting throws, the built-in value is used instead. Either value
                // still goes through the blank check below.
                configured = global::Dialogs.ViewerSettings.Load().ScreenshotFolder;
            }
            catch
            {
                configured = Resources.Strings.lkn();
            }
            if (string.IsNullOrWhiteSpace(configured))
                configured = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), Resources.Strings.mla());
            System.IO.Directory.CreateDirectory(configured);
            return configured;
        }

        /// <summary>
        /// Renders a visible WPF element to a <see cref="System.Windows.Media.Imaging.BitmapSource"/>
        /// at the element's device DPI. Returns <c>null</c> if the element has not
        /// been laid out (zero width or height).
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource CaptureElement(System.Windows.FrameworkElement element)
        {
            try
            {
                // Force a fresh layout pass so the element reports current
                // dimensions before we snapshot it.
                element.UpdateLayout();
                if (element.ActualWidth < 1 || element.ActualHeight < 1) return null;

                // Capture at the visual's own device pixel density, taken from
                // the PresentationSource transform or else the DpiScale, to
                // avoid a blurred snapshot on HiDPI displays.
                double dpiX = 1.0, dpiY = 1.0;
                try
                {
                    var source = System.Windows.PresentationSource.FromVisual(element);
                    if (source?.CompositionTarget != null)
                    {
                        var matrix = source.CompositionTarget.TransformToDevice;
                        // These are scale factors relative to 96 DPI: 1.5 means 144 DPI.
                        dpiX = matrix.M11;
                        dpiY = matrix.M22;
                    }
                    else
                    {
                        var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(element);
                        dpiX = dpiScale.DpiScaleX;
                        dpiY = dpiScale.DpiScaleY;
                    }
                }
                catch
                {
                    // Fallback: DPI 1.0 is acceptable when the element is not currently
                    // rendered or the PresentationSource is unavailable.
                    try
                    {
                        var dpiScale = System.Windows.Media.VisualTreeHelper.GetDpi(element);
                        dpiX = dpiScale.DpiScaleX;
                        dpiY = dpiScale.DpiScaleY;
                    }
                    catch
                    {
                        // Expected-ignore: visual may not be connected to a DPI-aware source
                    }
                }

                // Scales below 0.5, such as 0 from a detached visual, are treated as invalid and
                // reset to 1.0.
                if (dpiX < 0.5) dpiX = 1.0;
                if (dpiY < 0.5) dpiY = 1.0;

                double contentWidth = System.Math.Max(1, element.ActualWidth);
                double contentHeight = System.Math.Max(1, element.ActualHeight);
                // For example, a 400 × 300 DIP element at scale 1.5 gives a 600 × 450 pixel
                // bitmap.
                int width = System.Math.Max(1, (int)System.Math.Round(contentWidth * dpiX));
                int height = System.Math.Max(1, (int)System.Math.Round(contentHeight * dpiY));

                // When the element is offset within its parent, render a larger
                // surface that includes the offset and crop the element out of it.
                var offset = System.Windows.Media.VisualTreeHelper.GetOffset(element);
                // Offsets under half a DIP are ignored and rendered as if there were none.
                if (System.Math.Abs(offset.X) >= 0.5 || System.Math.Abs(offset.Y) >= 0.5)
                {
                    // Negative offsets are clamped to zero. With offset (10, 20) at scale 1.5, the
                    // surface grows by 15 × 30 pixels and the element is cropped from (15, 30).
                    int parentX = (int)System.Math.Round(System.Math.Max(0, offset.X) * dpiX);
                    int parentY = (int)System.Math.Round(System.Math.Max(0, offset.Y) * dpiY);
                    var parentBitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                        parentX + width, parentY + height,
                        96.0 * dpiX, 96.0 * dpiY,
                        System.Windows.Media.PixelFormats.Pbgra32);
                    parentBitmap.Render(element);
                    var cropped = new System.Windows.Media.Imaging.CroppedBitmap(parentBitmap,
                        new System.Windows.Int32Rect(parentX, parentY, width, height));
                    // Freezing makes the bitmap read-only, so it can be used from other threads.
                    cropped.Freeze();
                    return cropped;
                }

                var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    width, height, 96.0 * dpiX, 96.0 * dpiY, System.Windows.Media.PixelFormats.Pbgra32);
                bitmap.Render(element);
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                // Any rendering failure also yields null, the same as an element that has not been
                // laid out.
                return null;
            }
        }

        /// <summary>
        /// Produces a single image by placing a list of panel images side by side
        /// on a black background as tall as the tallest panel.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource StitchHorizontally(System.Collections.Generic.IEnumerable<System.Windows.Media.Imaging.BitmapSource> panels)
        {
            var list = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(panels, p => p != null && p.PixelWidth > 0 && p.PixelHeight > 0));
            if (list.Count == 0) return null;
            // A single panel is returned as is, with no copy and no background.
            if (list.Count == 1) return list[0];

            int height = System.Linq.Enumerable.Max(list, p => p.PixelHeight);
            int totalWidth = System.Linq.Enumerable.Sum(list, p => p.PixelWidth);

            var visual = new System.Windows.Media.DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                double x = 0;
                foreach (var panel in list)
                {
                    // The black fill spans the full strip height and covers the area below shorter
                    // panels. Panels of 600 × 450 and 300 × 200 give a 900 × 450 image in which
                    // the second panel's lower 250 rows are black.
                    dc.DrawRectangle(System.Windows.Media.Brushes.Black, null,
                        new System.Windows.Rect(x, 0, panel.PixelWidth, height));
                    // Pixel sizes are used as DIPs in a 96-DPI target, so each panel is copied one
                    // pixel to one pixel.
                    dc.DrawImage(panel, new System.Windows.Rect(x, 0, panel.PixelWidth, panel.PixelHeight));
                    x += panel.PixelWidth;
                }
            }

            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(totalWidth, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        /// <summary>Writes a PNG to the screenshot folder and returns its absolute path.</summary>
        public static string SavePng(System.Windows.Media.Imaging.BitmapSource image, string prefix)
        {
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));

            string fileName = Resources.Strings.mll() + prefix + Resources.Strings.mlm() + System.DateTime.Now.ToString(Resources.Strings.mln()) + Resources.Strings.mlo();
            string fullPath = System.IO.Path.Combine(GetScreenshotFolder(), fileName);
            // File.Create overwrites an existing file, so two saves with the same prefix that
            // produce the same timestamp text share one file.
            using var stream = System.IO.File.Create(fullPath);
            encoder.Save(stream);
            return fullPath;
        }
    }

    internal static class ProtectedStorage
    {
        private static readonly byte[] ProtectedPayloadMagic = { 0x4A, 0x53, 0x01, 0x02 };

        public static void SaveProtected<T>(string path, T value)
        {
            var json = System.Text.Json.JsonSerializer.Serialize(value);
            var plaintext = System.Text.Encoding.UTF8.GetBytes(json);
            // With CurrentUser scope, only the same Windows user account can decrypt the data.
            var ciphertext = System.Security.Cryptography.ProtectedData.Protect(plaintext, GetEntropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);

            var payload = new byte[ProtectedPayloadMagic.Length + ciphertext.Length];
            System.Buffer.BlockCopy(ProtectedPayloadMagic, 0, payload, 0, ProtectedPayloadMagic.Length);
            System.Buffer.BlockCopy(ciphertext, 0, payload, ProtectedPayloadMagic.Length, ciphertext.Length);

            var directory = System.IO.Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a bare root path, and CreateDirectory would then
            // throw. The path must include a directory.
            System.IO.Directory.CreateDirectory(directory);
            if (System.IO.File.Exists(path))
            {
                try
                {
                    // On Windows, overwriting a file marked Hidden or System through
                    // File.WriteAllBytes throws. The attributes set by the previous save are
                    // therefore cleared first.
                    System.IO.File.SetAttributes(path, System.IO.FileAttributes.Normal);
                }
                catch
                {
                    // Expected ignore: the subsequent WriteAllBytes will throw if
                    // the file stays locked.
                }
            }

            System.IO.File.WriteAllBytes(path, payload);

            try
            {
                System.IO.File.SetAttributes(path, System.IO.FileAttributes.Hidden | System.IO.FileAttributes.System);
            }
            catch
            {
                // Expected ignore: hiding the file is cosmetic; the payload is
                // already encrypted.
            }

            try
            {
                var attributes = System.IO.File.GetAttributes(directory);
                // OR-ing keeps the directory's existing attributes and adds Hidden.
                System.IO.File.SetAttributes(directory, attributes | System.IO.FileAttributes.Hidden);
            }
            catch
            {
                // Expected ignore: directory hiding is cosmetic.
            }
        }

        public static T0 LoadProtected<T0>(string path) where T0 : class
        {
            if (!System.IO.File.Exists(path)) return null;

            try
            {
                byte[] bytes = System.IO.File.ReadAllBytes(path);

                // A file no longer than the header is not decrypted. It falls through to the
                // legacy readers.
                if (bytes.Length > ProtectedPayloadMagic.Length
                    && System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(bytes, 0, ProtectedPayloadMagic.Length), ProtectedPayloadMagic))
                {
                    // The range slice passes only the bytes after the header to Unprotect.
                    var plaintext = System.Security.Cryptography.ProtectedData.Unprotect(bytes[ProtectedPayloadMagic.Length..], GetEntropy(), System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return System.Text.Json.JsonSerializer.Deserialize<T0>(System.Text.Encoding.UTF8.GetString(plaintext));
                }
            }
            catch (Exception)
            {
                // A file that has the current header but fails to decrypt or parse returns null
                // here. It is never retried as a legacy format.
                return null;
            }

            // Backward compatibility: read legacy payloads.
            try
            {
                string legacyText = System.IO.File.ReadAllText(path);
                if (legacyText.StartsWith(Resources.Strings.qqq(), System.StringComparison.Ordinal))
                {
                    var cipher = System.Convert.FromBase64String(legacyText[Resources.Strings.qqq().Length..]);
                    // The legacy format was protected without entropy, so null is passed here to
                    // match.
                    var plaintext = System.Security.Cryptography.ProtectedData.Unprotect(cipher, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                    return System.Text.Json.JsonSerializer.Deserialize<T0>(System.Text.Encoding.UTF8.GetString(plaintext));
                }

                // Legacy plaintext config from older builds.
                if (legacyText.TrimStart().StartsWith(Resources.Strings.qqr()))
                {
                    return System.Text.Json.JsonSerializer.Deserialize<T0>(legacyText);
                }
            }
            catch (Exception)
            {
                return null;
            }

            // Content in no known format yields null, the same as a missing file.
            return null;
        }

        private static byte[] GetEntropy()
        {
            // Entropy bound to the machine and user names.
            var seed = Resources.Strings.qqs() + Environment.MachineName + Resources.Strings.lxm() + Environment.UserName;
            // Hashing yields 32 bytes of entropy whatever the lengths of the names.
            return System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(seed));
        }
    }
}

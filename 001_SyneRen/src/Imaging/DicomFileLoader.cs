using FellowOakDicom;

namespace Imaging;

internal static class DicomFileLoader
{
    /// <summary>
    /// Opens a DICOM file, optionally limiting each attempt to a number of seconds, and retries
    /// after failed reads. On total failure returns null.
    /// </summary>
    public static async Task<DicomFile?> LoadFileAsync(
        string filePath, int perAttemptSeconds, int retryCount, CancellationToken ct = default)
    {
        // A negative retry count still gives one attempt; a retry count of 2 gives three.
        int attempts = Math.Max(1, retryCount + 1);
        for (int i = 0; i < attempts; i++)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // Zero or less means no time limit for each attempt.
                if (perAttemptSeconds <= 0)
                {
                    return await Task.Run(() => DicomFile.Open(filePath), ct);
                }

                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(TimeSpan.FromSeconds(perAttemptSeconds));
                // WaitAsync lets the caller stop waiting when the time runs out, even though
                // DicomFile.Open itself is not cancelled and may keep running in the background.
                return await Task.Run(() => DicomFile.Open(filePath), cts.Token).WaitAsync(cts.Token);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                // A timed-out attempt is retried straight away.
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                bool lastAttempt = i + 1 >= attempts;
                if (lastAttempt) break;
                // Short pause before retrying after a read error; a timeout skips this pause.
                await Task.Delay(80, ct);
            }
        }
        // Reached when every attempt timed out or the last one failed with an error.
        return null;
    }

    /// <summary>
    /// Blocking wrapper; returns null when the load is cancelled.
    /// </summary>
    public static DicomFile? LoadFile(
        string filePath, int perAttemptSeconds, int retryCount, CancellationToken ct = default)
    {
        try
        {
            return LoadFileAsync(filePath, perAttemptSeconds, retryCount, ct)
                .GetAwaiter().GetResult();
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}

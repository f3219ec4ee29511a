/*
 * Sends a DICOM dataset to a remote node with C-STORE. It first tries a SOP Instance UID chosen by
 * the caller, and falls back to a freshly generated one when that attempt fails or cannot be
 * confirmed. After a successful first store, an image-level C-FIND checks that the node holds the
 * instance with the expected Instance Number. A store failure or a confirmed mismatch marks the
 * endpoint in a process-wide dictionary and in saved client settings, so later sends go straight
 * to a new UID. Helpers derive hash-based UIDs, compare instance numbers, and check local files,
 * deleting those whose number differs.
 */
using FellowOakDicom;
using FellowOakDicom.Network;
using FellowOakDicom.Network.Client;
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
namespace Imaging;

internal static class ExportFileValidator
{
    /// <summary>
    /// Endpoints marked during this process; keys compare case-insensitively and the bool value
    /// means nothing beyond presence.
    /// </summary>
    private static readonly ConcurrentDictionary<string, bool> DisabledEndpoints = new(StringComparer.OrdinalIgnoreCase);
    private const int Limit = 10;

    private static string EndpointKey(ClientSettings settings)
    {
        // Host, port and both AE titles joined by separator strings, so settings naming the same
        // node in different letter case share one key.
        return $"{settings.RemoteHost}{Resources.Strings.lwk()}{settings.RemotePort}{Resources.Strings.lxm()}{settings.RemoteAeTitle}{Resources.Strings.lxm()}{settings.LocalAeTitle}";
    }

    public static string HashKey(string value)
    {
        // The first 16 digest bytes go after a zero byte and are then reversed, because BigInteger
        // reads little-endian; the zero becomes the top byte, so the number is never negative. A
        // digest starting 0x01 0x02 gives a 128-bit value whose highest byte is 0x01, printed in
        // decimal after a fixed prefix.
        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(value));
        byte[] bytes = new byte[17];
        Array.Copy(hash, 0, bytes, 1, 16);
        Array.Reverse(bytes);
        return Resources.Strings.qkl() + new BigInteger(bytes).ToString(CultureInfo.InvariantCulture);
    }

    public static string CreateUid(string scope, string value)
    {
        // The same scope and value, ignoring whitespace around the value, always give the same
        // string.
        return HashKey(Resources.Strings.qld() + scope + Resources.Strings.qle() + value.Trim());
    }

    private static bool IsOverwriteDisabled(ClientSettings settings)
    {
        // The dictionary covers endpoints marked in this run, while the saved setting holds a
        // single endpoint marked earlier.
        return DisabledEndpoints.ContainsKey(EndpointKey(settings)) ||
               string.Equals(settings.NoOverwriteFor, EndpointKey(settings), StringComparison.OrdinalIgnoreCase);
    }

    private static void DisableOverwrite(ClientSettings settings, string reason)
    {
        string key = EndpointKey(settings);
        // TryAdd fails when the endpoint is already marked, so saving and logging run once per
        // endpoint per process.
        if (!DisabledEndpoints.TryAdd(key, true))
            return;
        try
        {
            // Settings are reloaded instead of using the passed object; a failed save or log is
            // swallowed and the in-memory mark stays.
            ClientSettings saved = ClientSettings.Load();
            saved.NoOverwriteFor = key;
            saved.Save();
        }
        catch
        {
        }
        try
        {
            Dialogs.DiagnosticLog.WriteLog(Resources.Strings.qlf(), Dialogs.Localizer.Choose(Resources.Strings.qlg(), Resources.Strings.qlh()) + reason);
        }
        catch
        {
        }
    }

    public static async Task<(string? Error, string Token)> SendAsync(ClientSettings settings, DicomDataset dataset, string sopUid, CancellationToken cancellationToken = default)
    {
        // These values are read before SOPInstanceUID changes and serve as C-FIND keys during
        // verification.
        string studyUid = dataset.GetSingleValueOrDefault(DicomTag.StudyInstanceUID, Resources.Strings.lkn());
        string seriesUid = dataset.GetSingleValueOrDefault(DicomTag.SeriesInstanceUID, Resources.Strings.lkn());
        string patientId = dataset.GetSingleValueOrDefault(DicomTag.PatientID, Resources.Strings.lkn());
        string instanceNumber = dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, Resources.Strings.lkn()).Trim();
        if (!IsOverwriteDisabled(settings))
        {
            // The dataset is changed in place, so afterwards the caller's object holds whichever
            // UID was sent last.
            dataset.AddOrUpdate(DicomTag.SOPInstanceUID, sopUid);
            (DicomState? State, string Status) firstResult = await SendStoreAsync(settings, dataset, cancellationToken);
            DicomState? firstState = firstResult.State;
            string firstStatus = firstResult.Status;
            if (firstState == DicomState.Success || firstState == DicomState.Warning)
            {
                // Anything but false counts as success, so a verification that could not decide
                // (null) still returns the caller's UID; only a confirmed mismatch marks the
                // endpoint.
                if (await VerifyStoredInstanceAsync(settings, studyUid, seriesUid, patientId, sopUid, instanceNumber, cancellationToken) != false)
                {
                    return (Error: null, Token: sopUid);
                }
                DisableOverwrite(settings, Dialogs.Localizer.Choose(Resources.Strings.syz(), Resources.Strings.sza()));
            }
            else if (firstState == DicomState.Failure)
            {
                DisableOverwrite(settings, firstStatus);
            }
            else
            {
                // A null state means no response or an exception; it is returned as an error
                // without a retry and without marking the endpoint.
                return (Error: firstStatus, Token: sopUid);
            }
        }
        // Reached when the endpoint was already marked, or when the first store was rejected or
        // mismatched. The returned Token is this new UID even when the second store fails.
        string newSopUid = DicomUID.Generate().UID;
        dataset.AddOrUpdate(DicomTag.SOPInstanceUID, newSopUid);
        (DicomState? State, string Status) secondResult = await SendStoreAsync(settings, dataset, cancellationToken);
        DicomState? secondState = secondResult.State;
        string secondStatus = secondResult.Status;
        return (Error: secondState == DicomState.Success || secondState == DicomState.Warning ? null : secondStatus, Token: newSopUid);
    }

    private static async Task<(DicomState? State, string Status)> SendStoreAsync(ClientSettings settings, DicomDataset dataset, CancellationToken cancellationToken)
    {
        try
        {
            var file = new DicomFile(dataset);
            IDicomClient client = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle, settings.RemoteAeTitle);
            client.ServiceOptions.MaxPDULength = 16384u;
            client.ClientOptions.AssociationRequestTimeoutInMs = 15000;
            // The state stays null if no response arrives, and the status keeps its localized
            // default text.
            DicomState? state = null;
            string status = Dialogs.Localizer.Choose(Resources.Strings.syx(), Resources.Strings.syy());
            var request = new DicomCStoreRequest(file, DicomPriority.Medium);
            request.OnResponseReceived += (_, response) =>
            {
                state = response.Status.State;
                status = response.Status.ToString();
            };
            // The request has to be queued before SendAsync, which opens the association and sends
            // what is queued.
            await client.AddRequestAsync(request);
            using CancellationTokenSource liveCancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // Caps the send at 20 seconds on top of the caller's token; a timeout or cancellation
            // lands in the catch below.
            liveCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(20.0));
            await client.SendAsync(liveCancellationTokenSource.Token);
            return (State: state, Status: status);
        }
        catch (Exception ex)
        {
            return (State: null, Status: ex.Message);
        }
    }

    private static async Task<bool?> VerifyStoredInstanceAsync(ClientSettings settings, string studyUid, string seriesUid, string patientId, string sopUid, string instanceNumber, CancellationToken cancellationToken)
    {
        string targetSopUid = sopUid;
        // Without an expected number there is nothing to compare, so the result is undecided.
        if (instanceNumber.Length == 0)
        {
            return null;
        }
        bool mismatch = false;
        for (int i = 0; i < 3; i++)
        {
            if (i > 0)
            {
                // The delay sits outside the try, so cancellation during it throws to the caller
                // rather than returning a result.
                await Task.Delay(700, cancellationToken);
            }

            string? foundInstanceNumber = null;
            try
            {
                DicomCFindRequest request =
                    new DicomCFindRequest(DicomQueryRetrieveLevel.Image, DicomPriority.Medium);
                request.Dataset.AddOrUpdate(DicomTag.QueryRetrieveLevel, Resources.Strings.soz());
                if (!string.IsNullOrWhiteSpace(patientId))
                {
                    request.Dataset.AddOrUpdate(DicomTag.PatientID, patientId);
                }

                request.Dataset.AddOrUpdate(DicomTag.StudyInstanceUID, studyUid);
                request.Dataset.AddOrUpdate(DicomTag.SeriesInstanceUID, seriesUid);
                request.Dataset.AddOrUpdate(DicomTag.SOPInstanceUID, targetSopUid);
                // An empty-valued return key so that the node reports each match's Instance
                // Number.
                request.Dataset.AddOrUpdate(DicomTag.InstanceNumber, Resources.Strings.lkn());
                request.OnResponseReceived += (_, response) =>
                {
                    // Matches arrive as Pending responses; the final response carries no match and
                    // is ignored.
                    if (response.Status.State != DicomState.Pending || response.Dataset == null)
                    {
                        return;
                    }

                    if (response.Dataset.GetSingleValueOrDefault(DicomTag.SOPInstanceUID, Resources.Strings.lkn()) != targetSopUid)
                    {
                        return;
                    }

                    foundInstanceNumber = response.Dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, Resources.Strings.lkn()).Trim();
                };
                IDicomClient client = DicomClientFactory.Create(settings.RemoteHost, settings.RemotePort, settings.UseDicomTls, settings.LocalAeTitle,
                    settings.RemoteAeTitle);
                client.ServiceOptions.MaxPDULength = 16384u;
                client.ClientOptions.AssociationRequestTimeoutInMs = 15000;
                await client.AddRequestAsync(request);
                using CancellationTokenSource liveCancellationTokenSource =
                    CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                liveCancellationTokenSource.CancelAfter(TimeSpan.FromSeconds(10.0));
                await client.SendAsync(liveCancellationTokenSource.Token);
            }
            catch
            {
                // A query error ends the checks. Example: attempt one finds 5 where 6 is expected,
                // attempt two finds nothing, and attempt three throws, giving false.
                return mismatch ? false : null;
            }

            if (foundInstanceNumber != null)
            {
                if (InstanceNumbersEqual(foundInstanceNumber, instanceNumber))
                {
                    return true;
                }

                mismatch = true;
            }
        }

        // Three tries with no match at all give null; any mismatch without a later match gives
        // false.
        return mismatch ? false : null;
    }

    private static bool InstanceNumbersEqual(string first, string second)
    {
        // Numeric forms compare by value, so "007" equals "7"; other text must match exactly.
        if (long.TryParse(first, out var firstNumber) && long.TryParse(second, out var secondNumber))
        {
            return firstNumber == secondNumber;
        }

        return string.Equals(first, second, StringComparison.Ordinal);
    }

    public static string ReadInstanceNumber(string path)
    {
        try
        {
            return DicomFile.Open(path, FileReadOption.SkipLargeTags)
                .Dataset.GetSingleValueOrDefault(DicomTag.InstanceNumber, Resources.Strings.lkn()).Trim();
        }
        catch
        {
            // An unreadable or missing file yields the same default value as a dataset without the
            // tag.
            return Resources.Strings.lkn();
        }
    }

    public static bool MatchesFileInstance(string path, string instanceNumber)
    {
        if (!File.Exists(path))
        {
            return false;
        }

        if (InstanceNumbersEqual(ReadInstanceNumber(path), instanceNumber))
        {
            return true;
        }

        // A file whose number differs is deleted as a side effect, and a failed delete is ignored.
        try
        {
            File.Delete(path);
        }
        catch
        {
        }

        return false;
    }
}
internal sealed record PacsResult(string? SeriesUid, string? SopUid, string? InstanceNumber, string? Unused)
{
    public string Token => SnapshotPackager.FormatInstanceKey(SopUid, InstanceNumber);

    /// <summary>
    /// Null never matches; otherwise the value must equal either the formatted Token or the bare
    /// SopUid.
    /// </summary>
    public bool MatchesSop(string? value)
    {
        if (value != null)
        {
            if (!(value == Token))
            {
                return value == SopUid;
            }

            return true;
        }

        return false;
    }
}

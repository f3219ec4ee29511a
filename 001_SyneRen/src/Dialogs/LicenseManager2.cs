/*
 * Stores this machine's license record and the trial start, writing through ProtectedFileStore
 * into a per-user folder under local application data. Activate normalizes a typed serial with
 * NormalizeSerial and sends placeholder serials to StartTrial; any other serial gets a record
 * bound to GetMachineFingerprint, which ValidateLicense and VerifyLease later read back. The trial
 * start is written both to a clock file and to a current-user registry value, and ReadTrialStart
 * takes the earlier of the two, so deleting one copy does not restart the trial. The lease, expiry
 * and trial-refresh methods each load the same record file, change it and save it again, and they
 * swallow any failure.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using Imaging;
using Microsoft.Win32;
using Resources;

namespace Dialogs;

/// <summary>
/// Persists the viewer's license, bound to a machine fingerprint, and the
/// start of the trial window (kept both in a file and in the registry).
/// </summary>
internal sealed class LicenseManager2
{
    /// <summary>
    /// Trial length in days: StartTrial and RefreshLease use it, and it is Activate's default
    /// lifetime for timed serials.
    /// </summary>
    public const int TrialDays = 90;
    public const int GraceDays = 14;
    /// <summary>
    /// Serial written into every trial record; IsPlaceholderSerial compares input against it after
    /// removing the separator string.
    /// </summary>
    public static readonly string TrialSerial = StringTable.TrialSerialText();

    internal static readonly string SerialPrefix = StringTable.SerialPrefixText();
    private static readonly string LegacyPrefix = StringTable.LegacyPrefixText();
    private static readonly string StartValueName = StringTable.StartedValueName();

    /// <summary>
    /// Serials with this prefix are timed: Activate gives them an expiry, and SetExpiry refuses to
    /// clear it.
    /// </summary>
    private static string TimedSerialPrefix => SerialPrefix + StringTable.TimedPrefixSuffix();

    /// <summary>
    /// Serialized shape of the license file; the JSON names are pinned, so renaming a C# property
    /// does not break files that are already written.
    /// </summary>
    public sealed class LicenseRecord
    {
        [JsonPropertyName("Serial")]
        public string Serial { get; set; } = StringTable.GetString15();
        [JsonPropertyName("MachineId")]
        public string MachineId { get; set; } = StringTable.GetString15();
        [JsonPropertyName("Edition")]
        public string Edition { get; set; } = StringTable.DefaultEditionName();
        [JsonPropertyName("ActivatedUtc")]
        public DateTime ActivatedUtc { get; set; }
        /// <summary>
        /// Null means no expiry: ValidateLicense skips the date check and DescribeLicense shows the
        /// perpetual text.
        /// </summary>
        [JsonPropertyName("ExpiresUtc")]
        public DateTime? ExpiresUtc { get; set; }
        [JsonPropertyName("LastOnlineOkUtc")]
        public DateTime? LastOnlineOkUtc { get; set; }
        /// <summary>
        /// Signed lease and its signature. SaveLease stores only a pair that LicenseService accepts
        /// for this serial and fingerprint, and ClearLease nulls both.
        /// </summary>
        [JsonPropertyName("LeaseMessage")]
        public string? LeaseMessage { get; set; }
        [JsonPropertyName("LeaseSignature")]
        public string? LeaseSignature { get; set; }
    }

    /// <summary>
    /// Content of the clock file, which holds only the trial start; WriteTrialStart keeps a second
    /// copy in the registry.
    /// </summary>
    private sealed class ClockRecord
    {
        [JsonPropertyName("StartedUtc")]
        public DateTime StartedUtc { get; set; }
    }

    /// <summary>
    /// Per-user folder that holds both the license file and the clock file.
    /// </summary>
    private static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StringTable.GetString126(), StringTable.LicenseFolderName());

    private static string LicensePath => Path.Combine(DataDirectory, StringTable.LicenseFileName());

    private static string ClockPath => Path.Combine(DataDirectory, StringTable.ClockFileName());

    /// <summary>
    /// Stores a lease only when a record with a non-blank serial exists and the lease validates
    /// against that serial and this machine's fingerprint. In every other case, and on any
    /// exception, the file is left unchanged.
    /// </summary>
    public static void SaveLease(string message, string signature)
    {
        try
        {
            var lic = LoadLicense();
            if (lic is null || string.IsNullOrWhiteSpace(lic.Serial)) return;
            if (!LicenseService.TryValidateLease(message, signature, lic.Serial,
                    GetMachineFingerprint(), out _, out _)) return;
            lic.LeaseMessage = message;
            lic.LeaseSignature = signature;
            // Records when a lease was last accepted.
            lic.LastOnlineOkUtc = DateTime.UtcNow;
            ProtectedFileStore.SaveProtected(LicensePath, lic);
        }
        catch { }
    }

    /// <summary>
    /// Nulls both lease fields, and skips the write when there is no record or both fields are
    /// already null.
    /// </summary>
    public static void ClearLease()
    {
        try
        {
            var lic = LoadLicense();
            if (lic is null || (lic.LeaseMessage is null && lic.LeaseSignature is null)) return;
            lic.LeaseMessage = null;
            lic.LeaseSignature = null;
            ProtectedFileStore.SaveProtected(LicensePath, lic);
        }
        catch { }
    }

    /// <summary>
    /// Updates the stored expiry for real serials only; a missing record, a blank serial or a
    /// placeholder serial is left alone.
    /// </summary>
    public static void SetExpiry(DateTime? expiresUtc)
    {
        try
        {
            var lic = LoadLicense();
            if (lic is null || string.IsNullOrWhiteSpace(lic.Serial) || IsPlaceholderSerial(lic.Serial))
                return;

            bool trialSerial = lic.Serial.StartsWith(TimedSerialPrefix, StringComparison.OrdinalIgnoreCase);
            DateTime? sanitized;
            // The value is relabeled as UTC without conversion, so callers must pass UTC. A null
            // request on a timed serial returns early, so this method can never make a timed
            // serial perpetual.
            if (expiresUtc is { } candidate)
                sanitized = DateTime.SpecifyKind(candidate, DateTimeKind.Utc);
            else if (trialSerial)
                return;
            else
                sanitized = null;

            // Skips the disk write when the value is unchanged.
            if (lic.ExpiresUtc == sanitized) return;
            lic.ExpiresUtc = sanitized;
            ProtectedFileStore.SaveProtected(LicensePath, lic);
        }
        catch { }
    }

    /// <summary>
    /// Checks the stored lease through LicenseService against the current serial and fingerprint;
    /// that service fills in the reason.
    /// </summary>
    public static bool VerifyLease(out string reason)
    {
        var lic = LoadLicense();
        if (lic is null || string.IsNullOrWhiteSpace(lic.Serial))
        {
            reason = Localizer.Choose(StringTable.NotActivatedA(), StringTable.NotActivatedB());
            return false;
        }
        return LicenseService.TryValidateLease(lic.LeaseMessage, lic.LeaseSignature, lic.Serial,
            GetMachineFingerprint(), out reason, out _);
    }

    /// <summary>
    /// Joins machine name, user name and the first active, non-loopback MAC that is non-empty and
    /// not the sentinel value, then hashes the text with SHA-256 and keeps the first 6 of its 32
    /// bytes as 12 uppercase hex characters. A new machine name, a different user account or a
    /// change of first adapter changes the result, and the stored MachineId then stops matching.
    /// Any exception returns a fixed fallback text.
    /// </summary>
    public static string GetMachineFingerprint()
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(Environment.MachineName).Append('|');
            sb.Append(Environment.UserName).Append('|');
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var mac = nic.GetPhysicalAddress()?.ToString();
                if (string.IsNullOrEmpty(mac) || mac == StringTable.EmptyMacAddress()) continue;
                sb.Append(mac);
                // Only the first qualifying adapter counts, so the enumeration order the OS
                // reports matters.
                break;
            }
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()));
            return Convert.ToHexString(bytes.AsSpan(0, 6));
        }
        catch { return StringTable.UnknownMachine(); }
    }

    /// <summary>
    /// Compares case-insensitively: the trimmed input, with two substitutions applied, against
    /// TrialSerial with the separator substitution applied, and also against the sample serial.
    /// </summary>
    public static bool IsPlaceholderSerial(string? serial)
    {
        var normalized = (serial ?? StringTable.GetString15()).Trim()
            .Replace(StringTable.GetString323(), StringTable.GetString15())
            .Replace(StringTable.GetString287(), StringTable.GetString15());
        var trial = TrialSerial.Replace(StringTable.GetString287(), StringTable.GetString15());
        return normalized.Equals(trial, StringComparison.OrdinalIgnoreCase) ||
               normalized.Equals(StringTable.SampleSerial(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Upper-cases and trims the input and applies one substitution; a placeholder then maps to
    /// TrialSerial and succeeds. Otherwise the input must split on dashes into five groups: the
    /// serial prefix, then four groups of four ASCII letters or digits. Because empty entries are
    /// dropped, doubled dashes collapse. On success the serial is rebuilt with the separator
    /// string, so case and spacing variants of one serial all end in the same form.
    /// </summary>
    public static bool NormalizeSerial(string? serialInput, out string normalized, out string reason)
    {
        normalized = (serialInput ?? StringTable.GetString15()).Trim().ToUpperInvariant()
            .Replace(StringTable.GetString323(), StringTable.GetString15());
        reason = StringTable.GetString15();
        if (IsPlaceholderSerial(normalized))
        {
            normalized = TrialSerial;
            return true;
        }

        var parts = normalized.Split('-', StringSplitOptions.RemoveEmptyEntries);
        // This check runs before the general format check, so old serials get the legacy message
        // rather than the generic invalid one.
        if (parts.Length == 5 && parts[0] == LegacyPrefix)
        {
            reason = Localizer.Choose(StringTable.LegacySerialA(), StringTable.LegacySerialB());
            return false;
        }
        if (parts.Length != 5 || parts[0] != SerialPrefix
            || parts[1].Length != 4 || parts[2].Length != 4 || parts[3].Length != 4 || parts[4].Length != 4
            || !parts.Skip(1).All(part => part.All(ch => char.IsAsciiHexDigit(ch) || char.IsAsciiLetterOrDigit(ch))))
        {
            reason = Localizer.Choose(StringTable.InvalidSerialA(), StringTable.InvalidSerialB());
            return false;
        }

        var sep = StringTable.GetString287();
        normalized = SerialPrefix + sep + parts[1] + sep + parts[2] + sep + parts[3] + sep + parts[4];
        return true;
    }

    /// <summary>
    /// Any exception from the store becomes null, and callers treat null the same as "not
    /// activated".
    /// </summary>
    public static LicenseRecord? LoadLicense()
    {
        try { return ProtectedFileStore.LoadProtected<LicenseRecord>(LicensePath); }
        catch { return null; }
    }

    /// <summary>
    /// Runs its checks in order and stops at the first failure, which sets reason: a record with a
    /// serial, a valid serial format, the machine binding for non-placeholder serials, then expiry.
    /// </summary>
    public static bool ValidateLicense(out string reason)
    {
        reason = StringTable.GetString15();
        var lic = LoadLicense();
        if (lic is null || string.IsNullOrWhiteSpace(lic.Serial))
        { reason = Localizer.Choose(StringTable.NotActivatedA(), StringTable.NotActivatedB()); return false; }

        if (!NormalizeSerial(lic.Serial, out _, out var serialReason))
        { reason = serialReason; return false; }

        // A serial lease is only valid on the machine it was issued for.
        if (!IsPlaceholderSerial(lic.Serial))
        {
            var machine = GetMachineFingerprint();
            // An empty stored MachineId skips this check, so only records that hold a fingerprint
            // are tied to a machine.
            if (!string.IsNullOrEmpty(lic.MachineId)
                && !string.Equals(lic.MachineId, machine, StringComparison.OrdinalIgnoreCase))
            { reason = Localizer.Choose(StringTable.OtherMachineA(), StringTable.OtherMachineB()); return false; }
        }

        if (lic.ExpiresUtc.HasValue)
        {
            // A record that expires at noon UTC is still valid at exactly noon and fails one tick
            // later.
            if (DateTime.UtcNow > lic.ExpiresUtc.Value)
            { reason = IsPlaceholderSerial(lic.Serial)
                ? Localizer.Choose(StringTable.TrialExpiredA(), StringTable.TrialExpiredB())
                : Localizer.Choose(StringTable.ExpiredA(), StringTable.ExpiredB()); return false; }
        }

        reason = StringTable.OkText();
        return true;
    }

    /// <summary>
    /// Trial-like input goes to StartTrial. Any other valid serial writes a fresh record and
    /// returns DescribeLicense's text as reason. On a write failure, reason is the localized
    /// message plus the exception text.
    /// </summary>
    public static bool Activate(string? serialInput, out string reason, int trialDays = TrialDays)
    {
        if (!NormalizeSerial(serialInput, out var normalized, out reason))
            return false;

        if (IsPlaceholderSerial(normalized))
            return StartTrial(out reason);

        var current = LoadLicense();
        var machine = GetMachineFingerprint();
        // Activation is refused only when the stored record has this same serial with a different,
        // non-empty fingerprint; a different serial simply overwrites the record.
        if (current is not null
            && string.Equals(current.Serial, normalized, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(current.MachineId)
            && !string.Equals(current.MachineId, machine, StringComparison.OrdinalIgnoreCase))
        {
            reason = Localizer.Choose(StringTable.SerialInUseA(), StringTable.SerialInUseB());
            return false;
        }

        // A serial without the timed prefix becomes the full edition with no expiry. A timed
        // serial expires trialDays after now, 90 days by default.
        var isFullSerial = !normalized.StartsWith(TimedSerialPrefix, StringComparison.OrdinalIgnoreCase);
        // The new record has no lease fields, so this write discards any lease saved earlier.
        var license = new LicenseRecord
        {
            Serial = normalized,
            MachineId = machine,
            Edition = isFullSerial ? StringTable.FullEditionName() : StringTable.DefaultEditionName(),
            ActivatedUtc = DateTime.UtcNow,
            ExpiresUtc = isFullSerial
                ? null
                : DateTime.UtcNow.AddDays(trialDays),
        };

        try
        {
            ProtectedFileStore.SaveProtected(LicensePath, license);
            reason = DescribeLicense(license);
            return true;
        }
        catch (Exception ex)
        {
            reason = Localizer.Choose(StringTable.WriteFailedA(), StringTable.WriteFailedB()) + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the status line from three parts: an edition label (trial, full, or the default), an
    /// expiry part, and the machine fingerprint.
    /// </summary>
    public static string DescribeLicense(LicenseRecord? lic)
    {
        if (lic is null) return Localizer.Choose(StringTable.NoLicenseA(), StringTable.NoLicenseB());
        var edition = IsPlaceholderSerial(lic.Serial)
            ? Localizer.Choose(StringTable.TrialEditionLabelA(), StringTable.TrialEditionLabelB())
            : (string.Equals(lic.Edition, StringTable.FullEditionName(), StringComparison.OrdinalIgnoreCase)
                ? Localizer.Choose(StringTable.FullEditionLabelA(), StringTable.FullEditionLabelB())
                : Localizer.Choose(StringTable.EditionLabelA(), StringTable.DefaultEditionName()));

        string exp;
        if (lic.ExpiresUtc is { } e)
        {
            var expiresUtc = DateTime.SpecifyKind(e, DateTimeKind.Utc);
            // Rounds up and never goes below zero: 36 hours remaining gives Ceiling(1.5) = 2, and
            // an already expired record shows 0.
            var daysLeft = Math.Max(0, (int)Math.Ceiling((expiresUtc - DateTime.UtcNow).TotalDays));
            var dateText = expiresUtc.ToLocalTime().ToString(StringTable.GetString117());
            exp = Localizer.Choose(
                dateText + StringTable.DaysLeftA() + daysLeft + StringTable.DaysLeftEndA(),
                StringTable.ExpiresPrefixB() + dateText + StringTable.GetString181() + daysLeft + StringTable.DaysLeftEndB());
        }
        else
        {
            exp = Localizer.Choose(StringTable.PerpetualA(), StringTable.PerpetualB());
        }

        return Localizer.Choose(
            StringTable.StatusPrefixA() + edition + StringTable.GetString181() + exp + StringTable.MachineLabel() + lic.MachineId + StringTable.GetString153(),
            StringTable.StatusPrefixB() + edition + StringTable.GetString181() + exp + StringTable.MachineLabel() + lic.MachineId + StringTable.GetString153());
    }

    /// <summary>
    /// Uses the stored start when it is plausible; otherwise it uses now and writes that as the new
    /// start. It fails with the end date once the trial is over, and otherwise writes a trial
    /// record.
    /// </summary>
    private static bool StartTrial(out string reason)
    {
        var started = ReadTrialStart();
        if (started.HasValue && !IsPlausibleStart(started.Value))
            started = null;

        var startUtc = started ?? DateTime.UtcNow;
        if (!started.HasValue)
            WriteTrialStart(startUtc);

        var expiresUtc = startUtc.AddDays(TrialDays);
        // A start at day 0 expires at day 90, so a call one second past day 90 fails.
        if (DateTime.UtcNow > expiresUtc)
        {
            var endText = expiresUtc.ToLocalTime().ToString(StringTable.GetString117());
            reason = Localizer.Choose(
                StringTable.TrialEndedA() + endText + StringTable.GetString153(),
                StringTable.TrialEndedB() + endText + StringTable.GetString153());
            return false;
        }

        // Replaces the whole record, including any lease fields.
        var license = new LicenseRecord
        {
            Serial = TrialSerial,
            MachineId = GetMachineFingerprint(),
            Edition = StringTable.TrialEditionName(),
            ActivatedUtc = startUtc,
            ExpiresUtc = expiresUtc,
        };

        try
        {
            ProtectedFileStore.SaveProtected(LicensePath, license);
            reason = DescribeLicense(license);
            return true;
        }
        catch (Exception ex)
        {
            reason = Localizer.Choose(StringTable.WriteFailedA(), StringTable.WriteFailedB()) + ex.Message;
            return false;
        }
    }

    // The trial start is kept in two places; the earlier of both wins.
    private static DateTime? ReadTrialStart()
    {
        DateTime? fromFile = null;
        try
        {
            var clock = ProtectedFileStore.LoadProtected<ClockRecord>(ClockPath);
            // Requiring a value after the Unix epoch rejects a default DateTime read from an empty
            // record.
            if (clock is not null && clock.StartedUtc > DateTime.UnixEpoch)
                fromFile = DateTime.SpecifyKind(clock.StartedUtc, DateTimeKind.Utc);
        }
        catch { }

        DateTime? fromRegistry = null;
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(StringTable.TrialRegistryKey());
            var text = key?.GetValue(StartValueName) as string;
            // The text is parsed in round-trip form and converted to UTC; missing or unparsable
            // text leaves this source null.
            if (!string.IsNullOrWhiteSpace(text)
                && DateTime.TryParse(text, null, DateTimeStyles.RoundtripKind, out var parsed))
                fromRegistry = parsed.ToUniversalTime();
        }
        catch { }

        if (!fromFile.HasValue) return fromRegistry;
        if (!fromRegistry.HasValue) return fromFile;
        return fromFile.Value <= fromRegistry.Value ? fromFile : fromRegistry;
    }

    /// <summary>
    /// Takes the earlier of the given start (replaced by now if implausible) and the stored
    /// plausible start, and writes it to both stores. It then rebuilds the trial record, keeping
    /// lease fields only when the existing record was already a placeholder. The result depends
    /// only on dates, because save failures are ignored.
    /// </summary>
    public static bool RefreshLease(DateTime startUtc)
    {
        startUtc = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);
        var stored = ReadTrialStart();
        if (stored.HasValue && !IsPlausibleStart(stored.Value))
            stored = null;
        if (!IsPlausibleStart(startUtc))
            startUtc = DateTime.UtcNow;

        // Given a start 10 days ago and a stored start 20 days ago, the stored one wins, so the
        // trial ends 70 days from now.
        var effectiveStart = !stored.HasValue || startUtc < stored.Value ? startUtc : stored.Value;
        WriteTrialStart(effectiveStart);
        var expiresUtc = effectiveStart.AddDays(TrialDays);

        try
        {
            var existing = LoadLicense();
            var keepLease = existing is not null && IsPlaceholderSerial(existing.Serial);
            var license = new LicenseRecord
            {
                Serial = TrialSerial,
                MachineId = GetMachineFingerprint(),
                Edition = StringTable.TrialEditionName(),
                ActivatedUtc = effectiveStart,
                ExpiresUtc = expiresUtc,
                LastOnlineOkUtc = keepLease ? existing!.LastOnlineOkUtc : null,
                LeaseMessage = keepLease ? existing!.LeaseMessage : null,
                LeaseSignature = keepLease ? existing!.LeaseSignature : null,
            };
            ProtectedFileStore.SaveProtected(LicensePath, license);
        }
        catch { }

        return DateTime.UtcNow <= expiresUtc;
    }

    /// <summary>
    /// Accepts a start only if it is after a fixed cutoff and before one day from now. Default
    /// values and clocks set far ahead fall through to the other source or to now.
    /// </summary>
    private static bool IsPlausibleStart(DateTime value)
    {
        value = value.ToUniversalTime();
        if (value > new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc))
            return value < DateTime.UtcNow.AddDays(1);
        return false;
    }

    /// <summary>
    /// Writes the two copies independently, so a failure in one does not stop the other. The
    /// registry text uses the round-trip format that ReadTrialStart parses.
    /// </summary>
    private static void WriteTrialStart(DateTime startUtc)
    {
        startUtc = DateTime.SpecifyKind(startUtc, DateTimeKind.Utc);
        try
        {
            ProtectedFileStore.SaveProtected(ClockPath, new ClockRecord { StartedUtc = startUtc });
        }
        catch { }

        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(StringTable.TrialRegistryKey());
            key?.SetValue(StartValueName, startUtc.ToString(StringTable.RoundtripFormat()));
        }
        catch { }
    }
}

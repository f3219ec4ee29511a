using System;
using System.Windows;
using Resources;

namespace Dialogs;

/// <summary>
/// Checks the stored signed lease before protected actions run. A successful
/// check is cached for a short time; a lease stays usable for a grace period
/// after its stamp.
/// </summary>
internal static class LicenseGate
{
    /// <summary>
    /// UTC tick count until which the last successful check is trusted without rechecking. Zero
    /// means nothing is cached. It is read and written through Interlocked so the 64-bit value is
    /// never torn on 32-bit processes.
    /// </summary>
    private static long _lastOkUtcTicks;
    private static readonly TimeSpan CacheLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan GracePeriod = TimeSpan.FromDays(30);

    public static bool IsLicensed(out string reason)
    {
        reason = StringTable.GetString15();
        var now = DateTime.UtcNow.Ticks;
        // A cached success skips loading the file and verifying the lease signature.
        if (System.Threading.Interlocked.Read(ref _lastOkUtcTicks) > now)
            return true;

        bool ok;
        try
        {
            var lic = LicenseManager2.LoadLicense();
            if (lic is null || string.IsNullOrWhiteSpace(lic.Serial))
            {
                reason = Localizer.Choose(StringTable.GateNotActivatedA(), StringTable.GateNotActivatedB());
                return false;
            }
            // The lease is accepted until 30 days after its stamp. For example, a stamp of 1 March
            // stays valid through 31 March.
            ok = LicenseService.TryReadLeaseExpiry(
                    lic.LeaseMessage, lic.LeaseSignature,
                    lic.Serial, LicenseManager2.GetMachineFingerprint(),
                    out var stampUtc)
                 && DateTime.UtcNow <= stampUtc + GracePeriod;
        }
        catch { ok = false; }

        if (!ok)
        {
            reason = Localizer.Choose(StringTable.GateInvalidA(), StringTable.GateInvalidB());
            return false;
        }
        // Only successes are cached, so a failing check is repeated on every call.
        System.Threading.Interlocked.Exchange(ref _lastOkUtcTicks, (DateTime.UtcNow + CacheLifetime).Ticks);
        return true;
    }

    /// <summary>
    /// Convenience wrapper: if the license is not valid, show a modal warning
    /// and return <c>false</c>. Callers should <c>return</c> (or not proceed)
    /// when this returns <c>false</c>.
    /// </summary>
    public static bool IsLicensedOrPrompt(Window? owner)
    {
        if (IsLicensed(out var reason)) return true;
        DiagnosticLog.WriteLog(StringTable.GateLogTag(), StringTable.GetString15());
        var caption = Localizer.Choose(StringTable.GateCaptionA(), StringTable.GateCaptionB());
        if (owner is not null && owner.IsLoaded)
            MessageBox.Show(owner, reason, caption,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            MessageBox.Show(reason, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }
}

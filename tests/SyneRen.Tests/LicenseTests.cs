using Dialogs;
using Resources;
using Xunit;

namespace SyneRen.Tests;

/// <summary>The licence checks refuse whatever this repository holds: no record, bad serials, unsigned leases.</summary>
public class LicenseTests
{
    [Fact]
    public void GateAndValidationRefuseWhenNoLicenceIsStored()
    {
        // No licence record exists in the test environment, so the gate must refuse and still give
        // a non-empty reason.
        Assert.False(LicenseGate.IsLicensed(out var gateReason));
        Assert.NotEmpty(gateReason);
        Assert.False(LicenseManager2.ValidateLicense(out _));
        Assert.False(LicenseManager2.VerifyLease(out _));
    }

    [Theory]
    [InlineData("ABC")]
    [InlineData("XX-1234-5678-9ABC-DEF0")]
    public void MalformedSerialIsRejected(string serial)
    {
        Assert.False(LicenseManager2.NormalizeSerial(serial, out _, out var reason));
        Assert.NotEmpty(reason);
        Assert.False(LicenseManager2.Activate(serial, out _));
    }

    [Fact]
    public void WellFormedSerialGetsPastTheFormatCheckToTheServiceRefusal()
    {
        // A leading space and lower case must both be accepted: the serial comes back trimmed and
        // upper-cased, as the next line asserts.
        Assert.True(LicenseManager2.NormalizeSerial(" " + LicenseManager2.SerialPrefix.ToLowerInvariant() + "-1234-5678-9abc-def0", out var serial, out _));
        Assert.Equal(LicenseManager2.SerialPrefix + "-1234-5678-9ABC-DEF0", serial);

        var status = LicenseService.CheckLicenseAsync(serial).GetAwaiter().GetResult();
        // An unreachable service and a refused serial both count as refusal, so the test passes
        // with or without a network.
        Assert.False(status.ServerReachable && status.SerialValid);
        Assert.False(LicenseManager2.ValidateLicense(out _));
    }

    [Fact]
    public void WellFormedLeaseWithForgedSignatureIsRefused()
    {
        string serial = LicenseManager2.SerialPrefix + "-1234-5678-9ABC-DEF0";
        string machine = LicenseManager2.GetMachineFingerprint();
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The fields are joined by "|" and the expiry is one day (86,400,000 ms) after now, so the
        // lease can fail only on its signature.
        string message = string.Join("|", StringTable.opr(), StringTable.ops(), "nonce", serial, machine,
            StringTable.oev(), "", (now + 86_400_000).ToString(), now.ToString());
        // Well-formed Base64 of 64 bytes, so refusal cannot come from a decoding error.
        string forged = Convert.ToBase64String(new byte[64]);

        Assert.False(LicenseService.TryValidateLease(message, forged, serial, machine, out _, out _));
        Assert.False(LicenseService.TryReadLeaseExpiry(message, forged, serial, machine, out _));
    }

    [Theory]
    [InlineData("http://opn/setup.exe")]          // not https
    [InlineData("https://user@opn/setup.exe")]    // user info
    [InlineData("https://elsewhere.example/x")]   // host outside the list
    [InlineData("https://opo/setup.exe")]         // second host, path outside its prefixes
    [InlineData("setup.exe")]                     // not absolute
    public void UpdateDownloadOutsideAllowedHostsIsRefused(string url)
    {
        // Both checks must refuse every case: an allowed-host check alone is not enough to open a
        // link.
        Assert.False(LicenseService.IsAllowedUrl(url));
        Assert.False(LicenseService.OpenInBrowser(url));
    }

    [Fact]
    public void UpdateCheckWithoutAServerOffersNothing()
    {
        // Any path on the first allowed host passes the URL check, yet with no update server
        // answering the check yields null.
        Assert.True(LicenseService.IsAllowedUrl("https://" + StringTable.opn() + "/any/path"));
        Assert.Null(LicenseService.CheckForUpdateAsync().GetAwaiter().GetResult());
    }
}

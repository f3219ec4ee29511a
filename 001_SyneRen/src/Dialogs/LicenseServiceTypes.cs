using System;

namespace Dialogs
{
    /// <summary>
    /// Result of an online licence check (LicenseService.CheckLicenseAsync); read by App.OnStartup
    /// and LicenseWindow.
    /// </summary>
    internal sealed class ActivationStatus
    {
        public bool ServerReachable { get; set; }
        public bool SerialValid { get; set; }
        public DateTime? ServerExpiresUtc { get; set; }
        public string SerialMessage { get; set; }
        public LeaseToken SignedLease { get; set; }
    }

    /// <summary>
    /// The exact signed text of a verified server reply and its signature, stored by
    /// LicenseManager2.SaveLease so it can be checked again offline.
    /// </summary>
    internal sealed class LeaseToken
    {
        public string Message { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>Remote settings read by LicenseService.FetchRemoteSettingsAsync.</summary>
    internal sealed class UpdateInfo
    {
        public string VersionString { get; set; }
    }

    /// <summary>A verified update offer from LicenseService.CheckForUpdateAsync.</summary>
    internal sealed class UpdateManifest
    {
        public string Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public bool Mandatory { get; set; }
        public string ReleaseNotes { get; set; }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Dialogs;
using SyneRen.Services;

namespace SyneRen;

/// <summary>
/// Start-up update check: asks the update server (LicenseService.CheckForUpdateAsync, signed and
/// host-checked there) for a newer version, offers it in UpdateWindow, downloads the installer,
/// checks its SHA-256 and code signature, and starts it.
/// </summary>
internal static class AppUpdater
{
    private static readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Returns false when the application must end: the installer was started, or a mandatory
    /// update was declined. No offer, or an offer that is not newer, returns true.
    /// </summary>
    public static async Task<bool> CheckForUpdateAsync()
    {
        UpdateManifest manifest = await LicenseService.CheckForUpdateAsync();
        if (manifest == null || !LicenseService.IsNewerVersion(manifest.Version, LicenseService.GetAssemblyVersion()))
        {
            return true;
        }

        bool installed = new UpdateWindow(manifest, GetInstallScope()).ShowDialog() == true;
        return !installed && !manifest.Mandatory;
    }

    /// <summary>A copy under Program Files was installed for all users; any other for this user.</summary>
    private static InstallScope GetInstallScope()
    {
        string dir = AppContext.BaseDirectory;
        foreach (Environment.SpecialFolder root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            string path = Environment.GetFolderPath(root);
            if (!string.IsNullOrEmpty(path) && dir.StartsWith(path, StringComparison.OrdinalIgnoreCase))
            {
                return InstallScope.PerMachine;
            }
        }
        return InstallScope.PerUser;
    }

    /// <summary>
    /// Downloads the installer into a fresh folder under the temp root (cleaned at a later start)
    /// and returns its path. A hash mismatch throws InvalidDataException, a failed signature check
    /// a ViewerException with the verifier's message.
    /// </summary>
    public static async Task<string> DownloadInstallerAsync(UpdateManifest manifest, IProgress<ProgressState> progress, CancellationToken token)
    {
        Uri uri = new Uri(manifest.DownloadUrl.Trim());
        string folder = Path.Combine(TempFolders.TempRoot, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, Path.GetFileName(uri.AbsolutePath));

        progress?.Report(new ProgressState(0, null, true));
        using (HttpResponseMessage res = await httpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token))
        {
            res.EnsureSuccessStatusCode();
            long? total = res.Content.Headers.ContentLength;
            using Stream source = await res.Content.ReadAsStreamAsync(token);
            using FileStream target = File.Create(path);
            byte[] buffer = new byte[81920];
            long done = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), token);
                done += read;
                if (total > 0)
                {
                    double percent = done * 100.0 / total.Value;
                    progress?.Report(new ProgressState(percent, percent.ToString("0") + " %", false));
                }
            }
        }

        string hash;
        using (FileStream stream = File.OpenRead(path))
        {
            hash = Convert.ToHexString(await SHA256.HashDataAsync(stream, token)).ToLowerInvariant();
        }
        if (!string.Equals(hash, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException(hash);
        }
        if (!SignatureVerifier.VerifyFileSignature(path, out string error))
        {
            File.Delete(path);
            throw new ViewerException(error);
        }
        return path;
    }

    /// <summary>An installer for all users is started elevated.</summary>
    public static void LaunchInstaller(string path, InstallScope scope)
    {
        var info = new ProcessStartInfo(path) { UseShellExecute = true };
        if (scope == InstallScope.PerMachine)
        {
            info.Verb = "runas";
        }
        Process.Start(info);
    }
}

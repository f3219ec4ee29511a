/*
 * Starts a WPF DICOM viewer and runs the chain of checks that must pass before the main window
 * opens. It first sets up crash logging, DICOM codecs and temp-folder cleanup. It then checks the
 * license offline, checks it again online and, when the server answered, checks for updates, with
 * an optional login after that. The online check falls back to the stored signed lease when the
 * server cannot be reached, and any failed check can reopen the license window in a retry loop.
 * Both the online path and the retry loop finish the same way: they report the event and
 * heartbeat, store the server expiry and save any signed lease. OnExit removes tracked temp
 * directories and, if the settings ask for it, clears the file cache.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Dialogs;
using FellowOakDicom;
using FellowOakDicom.Imaging;
using FellowOakDicom.Imaging.NativeCodec;
using Imaging;

namespace SyneRen;

internal partial class App : System.Windows.Application
{
    /// <summary>
    /// Set only when the license server answered during EnsureValidLicenseOnlineAsync; OnStartup
    /// runs the update check only when this is true, so starts without a server answer skip
    /// updating.
    /// </summary>
    private static bool _licenseEverCheckedOnline = false;

    /// <summary>
    /// The static constructor hooks process-wide handlers before any App instance exists, so
    /// exceptions on background threads and in unobserved tasks are also logged and shown.
    /// </summary>
    static App()
    {
        // A thrown object that is not an Exception is wrapped in a new Exception carrying its
        // text, so ShowUnhandledException always receives an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
            ShowUnhandledException("AppDomain (Uncaught)", ev.ExceptionObject as Exception
                                                           ?? new Exception(ev.ExceptionObject?.ToString()));
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ev) =>
        {
            ShowUnhandledException("TaskScheduler (Unobserved)", ev.Exception);
            // Marking the exception observed stops the runtime from escalating it further once it
            // has been reported.
            ev.SetObserved();
        };
    }

    public App()
    {
        // UI-thread exceptions are marked handled, so the application keeps running after the
        // error box instead of terminating.
        this.DispatcherUnhandledException += (_, ev) =>
        {
            ShowUnhandledException("UI Thread", ev.Exception);
            ev.Handled = true;
        };

        InitializeComponent();
    }

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        WindowHelper.RegisterWindowLoadedHandler();

        try
        {
            ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;

            TempFolders.MigrateLegacyFolders();

            // Registering the code-pages provider makes legacy encodings available through
            // Encoding.GetEncoding, which .NET Core leaves out by default.
            System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

            // Codecs are registered before DicomStreamReader reports codec status, so the reported
            // status reflects this registration.
            RegisterCodecsSafe();

            DicomStreamReader.WriteCodecStatus();

            base.OnStartup(e);

            try
            {
                // Subdirectories older than three hours are removed under both the current and
                // legacy roots; any failure is swallowed so that cleanup cannot block startup.
                TempDirectoryManager.DeleteOldSubdirectories(TempFolders.TempRoot, TimeSpan.FromHours(3));
                TempDirectoryManager.DeleteOldSubdirectories(TempFolders.LegacyTempRoot, TimeSpan.FromHours(3));
            }
            catch
            {
            }

            LicenseManager.Trim();

            {
                // The offline validation result decides whether the what's-new notice is shown; if
                // the license does not validate, the app exits unless the license window returns
                // true with ActivatedOk set.
                WhatsNewManager.EvaluateVisibility(LicenseManager2.ValidateLicense(out _));
                if (!LicenseManager2.ValidateLicense(out _))
                {
                    var lw = new LicenseWindow();
                    var lr = lw.ShowDialog();
                    if (lr != true || !lw.ActivatedOk)
                    {
                        Shutdown();
                        return;
                    }
                }
            }

            if (!await EnsureValidLicenseOnlineAsync())
            {
                Shutdown();
                return;
            }

            // The update check runs only when the server was reached; a false result from
            // CheckForUpdateAsync ends the application.
            if (_licenseEverCheckedOnline && !await AppUpdater.CheckForUpdateAsync())
            {
                Shutdown();
                return;
            }

            ShowLicenseExpiringSoon(7);

            if (UserManager.LoginEnabled)
            {
                var login = new LoginWindow();
                if (login.ShowDialog() != true)
                {
                    Shutdown();
                    return;
                }
            }

            var window = new MainWindow();

            if (Session.SignedIn)
            {
                window.Title = $"{window.Title}  — Giriş yapan: {Session.CurrentId}";
            }

            MainWindow = window;
            ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose;

            window.Show();
            // ApplicationIdle priority delays the what's-new window until the dispatcher has
            // finished the main window's higher-priority loading and rendering work.
            window.Dispatcher.BeginInvoke(() => WhatsNewManager.ShowWhatsNew(window), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        catch (Exception ex)
        {
            // Any exception during startup is logged and shown, then the application shuts down,
            // because no main window has been set to keep it alive.
            ShowUnhandledException("Startup", ex);
            Shutdown();
        }
    }

    /// <summary>
    /// Returns whether startup may continue. A missing serial returns false, and an unreachable
    /// server falls back to lease verification. An invalid serial clears the lease and enters the
    /// prompt loop with the server's message. A placeholder serial is also checked against the
    /// machine fingerprint, and a false result there means the license moved to another computer.
    /// Otherwise the usage is reported and the expiry and signed lease are stored.
    /// </summary>
    private static async Task<bool> EnsureValidLicenseOnlineAsync()
    {
        try
        {
            var current = LicenseManager2.LoadLicense();
            if (current == null || string.IsNullOrWhiteSpace(current.Serial))
            {
                return false;
            }

            var st = await LicenseService.CheckLicenseAsync(current.Serial);

            if (!st.ServerReachable)
            {
                var activated = await EnsureLicenseValidAsync();
                return activated;
            }

            _licenseEverCheckedOnline = true;

            if (!st.SerialValid)
            {
                LicenseManager2.ClearLease();
                var activated = await EnsureLicenseValidateOnceAsync(st.SerialMessage);
                return activated;
            }

            if (LicenseManager2.IsPlaceholderSerial(current.Serial))
            {
                var db = await LicenseService.ValidateLeaseAsync(current.Serial, LicenseManager2.GetMachineFingerprint());
                if (db == false)
                {
                    LicenseManager2.ClearLease();
                    var activated = await EnsureLicenseValidateOnceAsync(Localizer.Choose("Başka bilgisayara aktarıldı.", "Transferred to another computer."));
                    return activated;
                }
            }

            await LicenseService.SendEventAsync(current.Serial, current.ExpiresUtc);

            await LicenseService.ReportHeartbeatAsync(current.Serial);

            LicenseManager2.SetExpiry(st.ServerExpiresUtc);

            var signed = st.SignedLease;
            if (signed != null)
            {
                LicenseManager2.SaveLease(signed.Message, signed.Signature);
            }

            return true;
        }
        catch
        {
            // Any exception, including a network failure during reporting, is handled like an
            // unreachable server, so the stored lease decides.
            return await EnsureLicenseValidAsync();
        }
    }

    /// <summary>
    /// Shows LicenseWindow with the current reason, then rechecks the newly saved license in the
    /// same way as the online path. Each failed check replaces the reason and shows the window
    /// again. Cancelling, failed activation or a missing serial returns false.
    /// </summary>
    private static async Task<bool> EnsureLicenseValidateOnceAsync(string? reason)
    {
        var effectiveReason = reason ?? Localizer.Choose("Lisans doğrulanamadı. Lütfen tekrar deneyin.", "License could not be verified. Please try again.");
        while (true)
        {
            var w = new LicenseWindow(effectiveReason);
            var r = w.ShowDialog();
            if (r != true || !w.ActivatedOk)
            {
                return false;
            }

            var entered = LicenseManager2.LoadLicense();
            if (entered == null || string.IsNullOrWhiteSpace(entered.Serial))
            {
                return false;
            }

            ActivationStatus st;
            try
            {
                st = await LicenseService.CheckLicenseAsync(entered.Serial);
            }
            catch
            {
                // A failed server call is treated as unreachable so that the stored signed lease
                // decides the outcome.
                st = new ActivationStatus { ServerReachable = false };
            }

            if (!st.ServerReachable)
            {
                // While offline, the license is accepted only if the stored lease verifies;
                // otherwise the verification message becomes the next prompt.
                if (LicenseManager2.VerifyLease(out var msg))
                {
                    return true;
                }

                effectiveReason = msg;
                continue;
            }

            if (!st.SerialValid)
            {
                LicenseManager2.ClearLease();
                // Keeps the previous reason when the server gives no message.
                effectiveReason = st.SerialMessage ?? effectiveReason;
                continue;
            }

            if (LicenseManager2.IsPlaceholderSerial(entered.Serial))
            {
                var deep = await LicenseService.ValidateLeaseAsync(entered.Serial, LicenseManager2.GetMachineFingerprint());
                if (deep == false)
                {
                    LicenseManager2.ClearLease();
                    effectiveReason = Localizer.Choose("Başka bilgisayara aktarıldı.", "Transferred to another computer.");
                    continue;
                }
            }

            await LicenseService.SendEventAsync(entered.Serial, entered.ExpiresUtc);

            await LicenseService.ReportHeartbeatAsync(entered.Serial);

            LicenseManager2.SetExpiry(st.ServerExpiresUtc);

            var signed = st.SignedLease;
            if (signed != null)
            {
                LicenseManager2.SaveLease(signed.Message, signed.Signature);
            }

            return true;
        }
    }

    /// <summary>
    /// Tries full registration with the WinForms image manager and the native transcoder. If that
    /// throws, it registers core services only. If that also throws, the failure is swallowed and
    /// startup continues.
    /// </summary>
    private static void RegisterCodecsSafe()
    {
        // 1) WinForms image manager + native transcoder (JPEG/JPEG-LS/JPEG2000)
        try
        {
            new DicomSetupBuilder()
                .RegisterServices(s => s
                    .AddFellowOakDicom()
                    .AddImageManager<FellowOakDicom.Imaging.WinFormsImageManager>()
                    .AddTranscoderManager<NativeTranscoderManager>())
                .Build();
            return;
        }
        catch
        {
        }

        // 2) Core-only fallback
        try
        {
            new DicomSetupBuilder()
                .RegisterServices(s => s.AddFellowOakDicom())
                .Build();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Overwrites crash.txt under the SyneRen folder in local application data, then writes a
    /// second copy next to the executable without the inner-exception section. It then shows the
    /// exception type, the message and the log path. If anything outside the inner try fails, the
    /// fallback shows only the full exception text.
    /// </summary>
    private static void ShowUnhandledException(string prefix, Exception ex)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyneRen");
            Directory.CreateDirectory(folder);
            var log = Path.Combine(folder, "crash.txt");

            var content =
                DateTime.Now + "\n" + prefix + "\n\n" + ex?.ToString()
                + "\n\n-- INNER --\n" + ex.InnerException;

            File.WriteAllText(log, content);

            try
            {
                var desktopLog = Path.Combine(AppContext.BaseDirectory, "crash.txt");
                File.WriteAllText(desktopLog,
                    DateTime.Now + "\n" + prefix + "\n\n" + ex?.ToString());
            }
            catch
            {
            }

            MessageBox.Show(
                ex.GetType().Name + ": " + ex.Message +
                Localizer.Choose("\n\nDetay:\n", "\n\nDetails:\n") + log,
                Localizer.Choose("Uygulama Hatası", "Application Error"),
                MessageBoxButton.OK,
                MessageBoxImage.Error
            );
        }
        catch
        {
            try { MessageBox.Show(ex.ToString(), Localizer.Choose("Uygulama Hatası", "Application Error")); }
            catch { }
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Each cleanup step has its own try, so a failure in one step does not skip the other
            // step or base.OnExit.
            TempDirectoryManager.DeleteTrackedDirectories();
        }
        catch
        {
        }

        try
        {
            if (ViewerSettings.Load().AutoClearCacheOnExit)
            {
                FileCache.ClearCache();
            }
        }
        catch
        {
        }

        base.OnExit(e);
    }

    /// <summary>
    /// If the stored lease verifies, the license passes at once; otherwise the lease's failure
    /// message becomes the reason shown in the prompt loop.
    /// </summary>
    private static async Task<bool> EnsureLicenseValidAsync()
    {
        if (LicenseManager2.VerifyLease(out var message))
        {
            return true;
        }

        return await EnsureLicenseValidateOnceAsync(message);
    }

    /// <summary>
    /// Warns only when the time to expiry is above zero and at most daysThreshold days; any error
    /// is swallowed. For example, 2.3 days remaining shows 3 days left, while an expired license or
    /// one 10 days out shows nothing. The expiry time is shown in local time.
    /// </summary>
    private static void ShowLicenseExpiringSoon(int daysThreshold = 7)
    {
        try
        {
            var st = LicenseManager2.LoadLicense();
            if (st?.ExpiresUtc == null)
            {
                return;
            }

            var days = (st.ExpiresUtc.Value - DateTime.UtcNow).TotalDays;
            if (days <= 0 || days > daysThreshold)
            {
                return;
            }

            var left = (int)Math.Ceiling(days);
            var local = st.ExpiresUtc.Value.ToLocalTime();
            var when = local.ToString("dd.MM.yyyy HH:mm");

            var message = Localizer.Choose(
                $"Lisans süreniz bitmek üzere.\nKalan gün: {left} gün\nBitiş tarihi: {when}",
                $"Your license is about to expire.\nDays left: {left}\nExpiry date: {when}");
            var caption = Localizer.Choose("Lisans Uyarısı", "License Warning");

            MessageBox.Show(message, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch
        {
        }
    }
}

/*
 * Serial-number activation dialog. A serial is normalized locally, checked with the license server
 * and activated locally. Then either a lease check (placeholder serials) or storing the server
 * expiry follows, plus saving any signed lease. On success a summary is shown and the dialog
 * closes with DialogResult true. After loading, a best-effort server version check may append a
 * newer-version note to the version text. ActivatedOk and DialogResult report the outcome to the
 * caller.
 */
using System.Threading.Tasks;
using System.Windows;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

/// <summary>
/// Aktivierungsdialog: der Benutzer gibt seine Seriennummer ein, die App prueft sie beim
/// License-Server und speichert den signierten Lease lokal.
/// </summary>
internal partial class LicenseWindow : Window
{
    /// <summary>True wenn die Aktivierung erfolgreich war.</summary>
    public bool ActivatedOk { get; private set; }

    public LicenseWindow() : this(null) { }

    /// <summary>
    /// The stored serial fills the text box unless it is a placeholder serial, while preFillSerial
    /// is shown only in the status line.
    /// </summary>
    public LicenseWindow(string preFillSerial)
    {
        InitializeComponent();

        this.VersionText.Text = Localizer.Choose(StringTable.GetString137(), StringTable.GetString138()) + LicenseService.GetAssemblyVersion();
        // Clearing any locally set Height lets SizeToContent.Height size the window vertically to
        // its content.
        this.ClearValue(HeightProperty);
        this.SizeToContent = SizeToContent.Height;
        this.ProductNameText.Text = ProductInfo.GetProductName();
        this.CopyrightText.Text = StringTable.GetString139();
        this.MachineIdText.Text = StringTable.GetString140() + LicenseManager2.GetMachineFingerprint();
        LicenseManager2.LicenseRecord current = LicenseManager2.LoadLicense();
        if (current != null && !LicenseManager2.IsPlaceholderSerial(current.Serial))
            this.SerialTextBox.Text = current.Serial;
        if (!string.IsNullOrWhiteSpace(preFillSerial))
            this.StatusText.Text = preFillSerial;
        this.Loaded += OnLoaded;
    }

    /// <summary>
    /// The version text is rebuilt from the base label rather than appended to, so the
    /// newer-version suffix appears at most once; any failure leaves the plain version text.
    /// </summary>
    private async Task CheckServerVersionAsync()
    {
        // Versionsabgleich: Client-Version gegen die vom Server gemeldete Version.
        try
        {
            UpdateInfo si = await LicenseService.FetchRemoteSettingsAsync();
            if (si is not null && LicenseService.IsNewerVersion(si.VersionString, LicenseService.GetAssemblyVersion()))
                this.VersionText.Text =
                    Localizer.Choose(StringTable.GetString137(), StringTable.GetString138()) + LicenseService.GetAssemblyVersion() +
                    Localizer.Choose(StringTable.GetNewerVersionPrimary(), StringTable.GetNewerVersionSecondary()) + si.VersionString;
        }
        catch { /* Server-Version ist Best-Effort, Aktivierung geht auch ohne */ }
    }

    /// <summary>
    /// Steps run in order and each failure writes StatusText and returns early: normalize, server
    /// check, local activation, lease or expiry handling, lease save, summary.
    /// </summary>
    private async void OnActivate(object? sender, RoutedEventArgs e)
    {
        if (!LicenseManager2.NormalizeSerial(this.SerialTextBox.Text, out string serial, out string serialError)) { this.StatusText.Text = serialError; return; }

        UIElement? button = sender as UIElement;
        // Disabling the clicked control blocks a second activation while awaits are pending; the
        // finally re-enables it only while the window is still loaded.
        if (button != null) button.IsEnabled = false;

        this.StatusText.Text = Localizer.Choose(StringTable.GetCheckingPrimary(), StringTable.GetCheckingSecondary());
        try
        {
            ActivationStatus server = await LicenseService.CheckLicenseAsync(serial);

            // Unreachability takes precedence, and a server-supplied message is preferred over the
            // generic invalid-serial text.
            if (!server.ServerReachable || !server.SerialValid)
            {
                // Server nicht erreichbar oder Seriennummer ungueltig
                this.StatusText.Text = !server.ServerReachable
                    ? Localizer.Choose(StringTable.GetServerUnreachablePrimary(), StringTable.GetServerUnreachableSecondary())
                    : server.SerialMessage ?? Localizer.Choose(StringTable.GetSerialInvalidPrimary(), StringTable.GetSerialInvalidSecondary());
                return;
            }

            if (!LicenseManager2.Activate(serial, out string clientErr, 90))
            {
                this.StatusText.Text = clientErr;
                return;
            }

            if (LicenseManager2.IsPlaceholderSerial(serial))
            {
                bool? leaseValid = await LicenseService.ValidateLeaseAsync(serial, LicenseManager2.GetMachineFingerprint());
                // Only an explicit false rejects; a null result lets activation continue.
                if (leaseValid == false)
                {
                    this.StatusText.Text = Localizer.Choose(StringTable.GetLeaseRejectedPrimary(), StringTable.GetLeaseRejectedSecondary());
                    return;
                }
            }
            else
            {
                // Non-placeholder serials take their expiry from the server response.
                LicenseManager2.SetExpiry(server.ServerExpiresUtc);
            }

            // Signierten Lease lokal speichern
            LeaseToken signedLease = server.SignedLease;
            // A missing signed lease is tolerated, and activation still succeeds.
            if (signedLease != null)
            {
                LicenseManager2.SaveLease(signedLease.Message, signedLease.Signature);
            }

            string summary = LicenseManager2.DescribeLicense(LicenseManager2.LoadLicense());
            this.ActivatedOk = true;
            MessageBox.Show(summary, StringTable.GetString12(), MessageBoxButton.OK, MessageBoxImage.Information);
            // Setting DialogResult requires the window to have been opened with ShowDialog.
            this.DialogResult = true;
            this.Close();
        }
        finally { if (button != null && this.IsLoaded) button.IsEnabled = true; }
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        this.ActivatedOk = false;
        this.DialogResult = false;
        this.Close();
    }

    /// <summary>
    /// CheckServerVersionAsync catches its own exceptions, so this async void handler never
    /// rethrows.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        await CheckServerVersionAsync();
    }
}

/*
 * Loads, repairs and saves the client's connection, retrieve and layout settings as one protected
 * file under the roaming application-data folder. Load tries the current file first, then a legacy
 * file, which it moves to the current path, and otherwise falls back to first-run defaults. Every
 * settings object read from disk passes through ApplyPostLoadFixes, which resets blank or unknown
 * values, runs version upgrades and clamps ranges before the caller sees it. Save writes the
 * current instance back to the same path that Load reads first.
 */
using Resources;

namespace Imaging;

/// <summary>
/// Persistent client settings, kept in a protected file under %APPDATA%.
/// </summary>
internal sealed class ClientSettings
{
    public const string RetrieveModeAuto = "Auto";
    public const string RetrieveModeCMove = "C-MOVE";
    public const string RetrieveModeCGet = "C-GET";
    /// <summary>
    /// Upper bound used when ApplyPostLoadFixes clamps CtMrParallelMoves.
    /// </summary>
    public const int CtMrParallelMovesLimit = 6;
    /// <summary>
    /// New settings start at this version, and any loaded settings below it get their
    /// RetrieveMethod reset to the default.
    /// </summary>
    public const int SettingsVersionCurrent = 2;
    public const string ScreenLayoutWorklistFirst = "WorklistFirst";
    public const string ScreenLayoutViewerFirst = "ViewerFirst";
    public const string ScreenLayoutSingle = "Single";

    public string LocalAeTitle { get; set; } = StringTable.DefaultLocalAeTitle();
    public int LocalListenPort { get; set; } = 11112;
    public string RemoteHost { get; set; } = "";
    public int RemotePort { get; set; } = 104;
    public string RemoteAeTitle { get; set; } = "SXPACS";
    public string RemoteDescription { get; set; } = StringTable.DefaultRemoteDescription();
    public string RetrieveMethod { get; set; } = StringTable.DefaultRetrieveMethod();
    public string CGetUnsupportedFor { get; set; } = "";
    public string UncompressedOnlyFor { get; set; } = "";
    public string NoOverwriteFor { get; set; } = "";
    /// <summary>
    /// ApplyPostLoadFixes overwrites this with 1 on every load, whatever value is stored.
    /// </summary>
    public int MaxActiveDownloads { get; set; } = 1;
    public int CtMrParallelMoves { get; set; } = 4;
    public bool StayConnected { get; set; }

    /// <summary>
    /// A value of 0, the type default, makes ApplyPostLoadFixes run both upgrade steps in turn.
    /// </summary>
    public int SettingsVersion { get; set; }

    public string CharacterSet { get; set; } = StringTable.DefaultCharacterSet();

    public bool EnforceCallingAeCheck { get; set; }

    public bool UseDicomTls { get; set; }

    public string ScreenLayout { get; set; } = StringTable.DefaultScreenLayout();

    /// <summary>
    /// Rebuilt on each access, one folder level deeper than the legacy path.
    /// </summary>
    private static string FilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.GetString126(),
            StringTable.SettingsFolderName(),
            StringTable.SettingsFileName());

    private static string LegacyDicomViewerPath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.GetString126(),
            StringTable.LegacySettingsFileName());

    /// <summary>
    /// Any exception, including one thrown by ApplyPostLoadFixes, is caught and yields first-run
    /// settings instead.
    /// </summary>
    public static ClientSettings Load()
    {
        try
        {
            var settings = ProtectedFileStore.LoadProtected<ClientSettings>(FilePath);
            if (settings != null)
            {
                ApplyPostLoadFixes(settings);
                return settings;
            }

            // Reached only when the current file returned null.
            var legacy = ProtectedFileStore.LoadProtected<ClientSettings>(LegacyDicomViewerPath);
            if (legacy != null)
            {
                ApplyPostLoadFixes(legacy);
                // Delete runs only if SaveProtected did not throw. A failed migration is ignored
                // and the legacy object is still returned, so the next launch finds the legacy
                // file again.
                try
                {
                    ProtectedFileStore.SaveProtected(FilePath, legacy);
                    File.Delete(LegacyDicomViewerPath);
                }
                catch { }

                return legacy;
            }

            return CreateFirstRunSettings();
        }
        catch
        {
            return CreateFirstRunSettings();
        }
    }

    /// <summary>
    /// First launch only: returns fresh <see cref="ClientSettings"/> with built-in defaults,
    /// already marked with the current <see cref="SettingsVersion"/>.
    /// </summary>
    private static ClientSettings CreateFirstRunSettings() =>
        new()
        {
            SettingsVersion = SettingsVersionCurrent
        };

    /// <summary>
    /// After reading from disk: reset an empty or legacy AE title, pin retrieve concurrency,
    /// apply one-time upgrades for older settings versions, then clamp ranges and defaults.
    /// </summary>
    private static void ApplyPostLoadFixes(ClientSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.LocalAeTitle) ||
            s.LocalAeTitle == StringTable.LegacyAutoLocalAeTitle())
            s.LocalAeTitle = StringTable.DefaultLocalAeTitle();

        s.MaxActiveDownloads = 1;
        // Upgrade from version 0: a stored CtMrParallelMoves of exactly 3 becomes 4, other values
        // are kept.
        if (s.SettingsVersion < 1)
        {
            if (s.CtMrParallelMoves == 3)
                s.CtMrParallelMoves = 4;
            s.SettingsVersion = 1;
        }

        // This also runs for version 0, because the previous block has just set it to 1. For
        // example, stored version 1 gets RetrieveMethod replaced and is marked 2.
        if (s.SettingsVersion < SettingsVersionCurrent)
        {
            s.RetrieveMethod = StringTable.DefaultRetrieveMethod();
            s.SettingsVersion = SettingsVersionCurrent;
        }

        // For example, 0 becomes 1 and 9 becomes 6, so values outside 1 to CtMrParallelMovesLimit
        // never survive a load.
        s.CtMrParallelMoves = Math.Clamp(s.CtMrParallelMoves, 1, CtMrParallelMovesLimit);

        // Still needed for files already at the current version, which skip the upgrade reset
        // above.
        if (string.IsNullOrWhiteSpace(s.RetrieveMethod))
            s.RetrieveMethod = StringTable.DefaultRetrieveMethod();

        if (string.IsNullOrWhiteSpace(s.CharacterSet))
            s.CharacterSet = StringTable.DefaultCharacterSet();

        // A null layout or any string other than the three accepted values falls back to the
        // default layout.
        var layout = s.ScreenLayout;
        if (layout != StringTable.DefaultScreenLayout()
            && layout != StringTable.SecondScreenLayout()
            && layout != StringTable.ThirdScreenLayout())
        {
            s.ScreenLayout = StringTable.DefaultScreenLayout();
        }
    }

    /// <summary>
    /// Failures are swallowed, so the caller gets no signal that nothing was written.
    /// </summary>
    public void Save()
    {
        try
        {
            ProtectedFileStore.SaveProtected(FilePath, this);
        }
        catch { }
    }
}

/*
 * Holds per-user application preferences as a JSON file in the roaming application data folder.
 * Load reads the file, repairs out-of-range values and upgrades older files, and writes back only
 * when an upgrade happened; Save serializes the current object.
 */
using Resources;

namespace Imaging;

internal sealed class AppSettings
{
    private const int CurrentSettingsVersion = 2;
    public string HospitalName { get; set; } = StringTable.GetString15();
    public string HospitalPhone { get; set; } = StringTable.GetString15();
    public int PrintKeyColumns { get; set; } = 2;
    public string AuthorName { get; set; } = Environment.UserName;
    public string SharedTemplateFolder { get; set; } = StringTable.GetString15();
    public string SharedDataFolder { get; set; } = StringTable.GetString15();
    public string EchoCalcTemplate { get; set; } = StringTable.GetString15();
    public string LastReportCreator { get; set; } = StringTable.GetString15();
    public bool SyncWithPacs { get; set; }
    public int SettingsVersion { get; set; } = CurrentSettingsVersion;
    public int PollSeconds { get; set; } = 20;

    /// <summary>The application's data folder name (under ApplicationData / LocalApplicationData).</summary>
    public static string AppFolder => StringTable.GetString126();

    /// <summary>Folder, under <see cref="AppFolder"/>, that holds one profile folder per user.</summary>
    public const string UsersFolderName = "Users";

    /// <summary>File name of the per-user <see cref="Settings"/>.</summary>
    public const string SessionSettingsFileName = "session-settings.json";

    static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), StringTable.GetString126(), StringTable.pfc());

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                AppSettings s = System.Text.Json.JsonSerializer.Deserialize<AppSettings>(json) ?? new();
                // If the stored text does not contain the StringTable.pfd() string, the file is
                // treated as version 1 and takes the upgrade below, whatever version was
                // deserialized.
                if (!json.Contains(StringTable.pfd())) s.SettingsVersion = 1;
                if (string.IsNullOrWhiteSpace(s.AuthorName)) s.AuthorName = Environment.UserName;
                // Keeps the poll interval between 5 and 600 seconds, so 2 becomes 5 and 900
                // becomes 600; the clamped value is only persisted if the upgrade below saves.
                s.PollSeconds = Math.Clamp(s.PollSeconds, 5, 600);
                // The upgrade turns SyncWithPacs off and then saves, so the reset happens once and
                // later loads already see the current version.
                if (s.SettingsVersion < CurrentSettingsVersion)
                {
                    s.SyncWithPacs = false;
                    s.SettingsVersion = CurrentSettingsVersion;
                    s.Save();
                }
                return s;
            }
        }
        catch { }
        // A missing file or any read or parse error yields defaults, and these defaults are not
        // written to disk.
        return new();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

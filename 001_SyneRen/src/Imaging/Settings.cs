using SyneRen;
using SyneRen.Services;
using System;
using System.IO;
using System.Text.Json;

namespace Imaging;

/// <summary>
/// Per-user settings: the template seeded when the app needs to create one,
/// and how new templates are scoped by default.
/// </summary>
internal sealed class Settings
{
    public string DefaultTemplateName  { get; set; } = string.Empty;
    public TemplateScope DefaultTemplateScope { get; set; } = TemplateScope.Personal;

    internal static string GetSettingsPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        AppSettings.AppFolder, AppSettings.SessionSettingsFileName);

    /// <summary>Never throws; bad or missing files yield the defaults.</summary>
    public static Settings Load()
    {
        try
        {
            // The path depends on who is signed in at call time. Before sign-in, this reads the
            // shared legacy file.
            string path = Session.GetProfilePath(GetSettingsPath());
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(path)) ?? new Settings();
        }
        catch { }
        return new Settings();
    }

    /// <summary>Best-effort: the settings are a nicety, not critical state.</summary>
    public void Save()
    {
        try
        {
            string file = Session.GetProfilePath(GetSettingsPath());
            // The profile folder may not exist before the first save, so it is created here.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            File.WriteAllText(file, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

using System.Text.Json;
using System.Text.Json.Serialization;
using Imaging;

namespace Dialogs;

/// <summary>One saved configuration in the shared folder: the user's settings files under a name.</summary>
internal sealed class SaveSlot
{
    public string Name { get; set; } = string.Empty;
    public string Computer { get; set; } = string.Empty;
    public DateTime SavedAt { get; set; }

    /// <summary>File name (as the settings class names it) → file text.</summary>
    public Dictionary<string, string> Files { get; set; } = new();

    /// <summary>Where the slot was read from; not stored.</summary>
    [JsonIgnore]
    public string Path { get; set; } = string.Empty;
}

/// <summary>
/// Configuration slots of the settings window (SaveDialog): the per-user settings files that
/// Session maps into the profile folder are saved under a name in the shared data folder
/// (AppSettings.SharedDataFolder) and imported back into the current user's profile.
/// </summary>
internal static class SlotStore
{
    private const string SlotFolderName = "Settings";
    private const string SlotExtension = ".json";

    /// <summary>The settings files a slot carries, by their path outside any profile.</summary>
    private static IEnumerable<string> SettingsFiles() => new[]
    {
        ViewerPreferences.BuildSettingsPath(),
        LayoutSettings.GetSettingsFilePath(),
        KeyBindingSettings.GetDefaultSettingsPath(),
        ColorStore.SettingsFilePath,
        ColorSettings.GetSettingsPath(),
        UserSettings.GetSettingsPath(),
        Settings.GetSettingsPath(),
    };

    /// <summary>The slot folder in the shared data folder, or null when no shared folder is set.</summary>
    public static string? GetFolder()
    {
        string shared = AppSettings.Load().SharedDataFolder;
        return string.IsNullOrWhiteSpace(shared) ? null : System.IO.Path.Combine(shared.Trim(), SlotFolderName);
    }

    public static string DefaultName => Session.CurrentId ?? Environment.UserName;

    /// <summary>The name without characters a file name cannot hold, trimmed; empty when nothing is left.</summary>
    public static string SanitizeName(string name)
    {
        char[] invalid = System.IO.Path.GetInvalidFileNameChars();
        return new string((name ?? string.Empty).Where(c => !invalid.Contains(c)).ToArray()).Trim().Trim('.').Trim();
    }

    public static string GetFilePath(string folder, string name) =>
        System.IO.Path.Combine(folder, SanitizeName(name) + SlotExtension);

    /// <summary>Writes the current user's settings files as slot <paramref name="name"/>; returns the slot's path.</summary>
    public static string Save(string folder, string name)
    {
        var slot = new SaveSlot { Name = name.Trim(), Computer = Environment.MachineName, SavedAt = DateTime.Now };
        foreach (string file in SettingsFiles())
        {
            // The user's own copy when there is one, else the shared file (as the settings classes read).
            string source = Session.ResolveProfileFile(file);
            if (File.Exists(source))
                slot.Files[System.IO.Path.GetFileName(file)] = File.ReadAllText(source);
        }
        Directory.CreateDirectory(folder);
        string path = GetFilePath(folder, name);
        File.WriteAllText(path, JsonSerializer.Serialize(slot, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    /// <summary>The readable slots in <paramref name="folder"/>, newest first; unreadable files are left out.</summary>
    public static List<SaveSlot> ListSlots(string folder)
    {
        var slots = new List<SaveSlot>();
        if (!Directory.Exists(folder)) return slots;
        foreach (string file in Directory.EnumerateFiles(folder, "*" + SlotExtension))
        {
            try
            {
                SaveSlot slot = JsonSerializer.Deserialize<SaveSlot>(File.ReadAllText(file));
                if (slot == null) continue;
                slot.Path = file;
                slots.Add(slot);
            }
            catch { }
        }
        return slots.OrderByDescending(s => s.SavedAt).ToList();
    }

    /// <summary>
    /// Writes the slot's files into the current user's settings (profile folder when signed in).
    /// Returns how many files the slot offered and how many were skipped: names that are no
    /// settings file of this version, or that could not be written.
    /// </summary>
    public static (int offered, int skipped) Import(string path)
    {
        SaveSlot slot = JsonSerializer.Deserialize<SaveSlot>(File.ReadAllText(path)) ?? new SaveSlot();
        var known = SettingsFiles().ToDictionary(f => System.IO.Path.GetFileName(f), StringComparer.OrdinalIgnoreCase);
        int skipped = 0;
        foreach (var (fileName, text) in slot.Files)
        {
            if (!known.TryGetValue(fileName, out string file))
            {
                skipped++;
                continue;
            }
            try
            {
                string target = Session.GetProfilePath(file);
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target)!);
                File.WriteAllText(target, text);
            }
            catch
            {
                skipped++;
            }
        }
        ColorStore.ResetCache();
        return (slot.Files.Count, skipped);
    }
}

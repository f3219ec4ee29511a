/*
 * Holds per-user label settings and derives an ordered label list from three fixed sections plus
 * an optional extra label. The list is used to step from one label to the next in the chosen
 * direction. Settings are stored as JSON under the roaming application data folder through
 * Session's profile paths. Load repairs an out-of-range font size or start label, and both Load
 * and Save swallow every error.
 */
namespace Imaging;

using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Dialogs;
using Resources;

/// <summary>
/// Per-user label settings: start label, direction, whether L8 is listed, colour and font size.
/// </summary>
internal sealed class UserSettings
{
    /// <summary>Label sections in display order: name, mark, count. Count = how many labels the section has.</summary>
    public static readonly (string Name, string Digit, int Count)[] sections =
    {
        (StringTable.GetFirstSectionPrefix(), Localizer.Choose(StringTable.GetFirstSectionMark(), StringTable.GetFirstSectionMarkAlt()), 7),
        (StringTable.GetSecondSectionPrefix(), Localizer.Choose(StringTable.GetSecondSectionMark(), StringTable.GetSecondSectionMarkAlt()), 13),
        (StringTable.GetString226(), Localizer.Choose(StringTable.GetThirdSectionMark(), StringTable.GetThirdSectionMarkAlt()), 7),
    };

    /// <summary>Every label, in display order.</summary>
    public IReadOnlyList<string> GetLabels()
    {
        // Example: the counts 7, 13 and 7 give 27 labels, each a section name plus a number from 1
        // to that section's count, and 28 when IncludeL8 is set.
        var list = new List<string>();
        foreach (var (name, _, count) in sections)
            for (int i = 1; i <= count; i++) list.Add(name + i.ToString());
        if (IncludeL8) list.Add(StringTable.GetExtraLabel());
        return list;
    }

    public string Start { get; set; } = StringTable.GetDefaultStartLabel();
    public bool Down { get; set; } = true;
    public bool IncludeL8 { get; set; } = false;
    public string Color { get; set; } = StringTable.GetDefaultLabelColor();
    public double FontSize { get; set; } = 16;

    /// <summary>The label that comes after <paramref name="current"/> in the configured direction.</summary>
    public string? GetAdjacentLabel(string current)
    {
        var labels = GetLabels();
        int idx = IndexOfLabel(labels, current);
        if (idx < 0) return null;

        // Down steps toward the end of the list. Example: with Down at index 6, the last label of
        // the first section, the result is index 7, the first label of the second section.
        // Stepping past either end gives null.
        int target = Down ? idx + 1 : idx - 1;
        if (target < 0 || target >= labels.Count) return null;
        return labels[target];
    }

    public static int IndexOfLabel(IReadOnlyList<string> labels, string? label)
    {
        // Returns the first case-insensitive ordinal match; null or no match gives -1.
        if (label == null) return -1;
        for (int i = 0; i < labels.Count; i++)
            if (string.Equals(labels[i], label, StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    internal static string GetSettingsPath()
    {
        return System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            StringTable.GetString126(), StringTable.GetUserSettingsFileName());
    }

    public static UserSettings Load()
    {
        try
        {
            string path = Session.ResolveProfileFile(GetSettingsPath());
            if (File.Exists(path))
            {
                var s = JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(path)) ?? new();
                // Example: a stored font size of 60 becomes 48, and 4 becomes 8.
                s.FontSize = Math.Clamp(s.FontSize, 8, 48);
                // A start label not in the current list, such as the extra label while IncludeL8
                // is off, reverts to the default.
                if (IndexOfLabel(s.GetLabels(), s.Start) < 0) s.Start = StringTable.GetDefaultStartLabel();
                return s;
            }
        }
        catch { }
        // A missing file, unreadable JSON or any other error all give default settings.
        return new UserSettings();
    }

    public void Save()
    {
        try
        {
            string path = Session.GetProfilePath(GetSettingsPath());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Errors are swallowed, so the caller is never told that a save failed.
            File.WriteAllText(path, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

/*
 * Decides at startup whether to show the release notes and shows them once the main window exists.
 * EvaluateVisibility compares the running assembly's base version with the last-seen version
 * stored as JSON, sets the shared _firstLaunchIsUpdate flag, and records the current version
 * straight away when there is nothing to show. ShowWhatsNew must run after EvaluateVisibility: it
 * consumes the flag, records the version, looks up the matching entry in Releases and shows it in
 * a modal dialog. Versions are compared on their first three dot-separated parts only.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using Dialogs;
using SyneRen;
using Resources;

namespace Imaging
{
/// <summary>
/// Shows the latest release notes, automatically after an update. The version the user last
/// saw goes to a file under LocalApplicationData.
/// </summary>
internal static class WhatsNewManager
{
    public static readonly string VersionLabel = Localizer.Choose(StringTable.WhatsNewVersionLabel(), StringTable.WhatsNewVersionLabelAlt());

    /// <summary>The items worth calling out per release — not a full changelog.</summary>
    public static readonly WhatsNewRelease[] Releases =
    {
        new WhatsNewRelease(StringTable.WhatsNewReleaseVersion(), StringTable.WhatsNewReleaseDate(), new WhatsNewItem[]
        {
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem1Title(), StringTable.WhatsNewItem1TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem1Text(), StringTable.WhatsNewItem1TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem2Title(), StringTable.WhatsNewItem2TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem2Text(), StringTable.WhatsNewItem2TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem3Title(), StringTable.WhatsNewItem3TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem3Text(), StringTable.WhatsNewItem3TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem4Title(), StringTable.WhatsNewItem4TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem4Text(), StringTable.WhatsNewItem4TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem5Title(), StringTable.WhatsNewItem5TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem5Text(), StringTable.WhatsNewItem5TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem6Title(), StringTable.WhatsNewItem6TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem6Text(), StringTable.WhatsNewItem6TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem7Title(), StringTable.WhatsNewItem7TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem7Text(), StringTable.WhatsNewItem7TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem8Title(), StringTable.WhatsNewItem8TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem8Text(), StringTable.WhatsNewItem8TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem9Title(), StringTable.WhatsNewItem9TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem9Text(), StringTable.WhatsNewItem9TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem10Title(), StringTable.WhatsNewItem10TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem10Text(), StringTable.WhatsNewItem10TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem11Title(), StringTable.WhatsNewItem11TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem11Text(), StringTable.WhatsNewItem11TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem12Title(), StringTable.WhatsNewItem12TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem12Text(), StringTable.WhatsNewItem12TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem13Title(), StringTable.WhatsNewItem13TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem13Text(), StringTable.WhatsNewItem13TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem14Title(), StringTable.WhatsNewItem14TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem14Text(), StringTable.WhatsNewItem14TextAlt())),
            new WhatsNewItem(Localizer.Choose(StringTable.WhatsNewItem15Title(), StringTable.WhatsNewItem15TitleAlt()), Localizer.Choose(StringTable.WhatsNewItem15Text(), StringTable.WhatsNewItem15TextAlt()))
        })
    };

    /// <summary>
    /// Recomputed on each access; both Load and Save go through this path.
    /// </summary>
    private static string VersionFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        StringTable.GetString126(), StringTable.WhatsNewStateFileName());

    private sealed class VersionState
    {
        public string? LastSeenVersion { get; set; }
    }

    /// <summary>
    /// Set by EvaluateVisibility and cleared by ShowWhatsNew; it starts false, so ShowWhatsNew
    /// called before EvaluateVisibility does nothing.
    /// </summary>
    private static bool _firstLaunchIsUpdate;

    public static WhatsNewRelease? FindRelease(string version)
    {
        // Both sides are normalized, so a two-part version matches a release listed with three
        // parts; the first match wins and null comes back when none matches.
        var normalized = BaseVersion(version);
        return Releases.FirstOrDefault(release => BaseVersion(release.Version) == normalized);
    }

    private static string BaseVersion(string? version)
    {
        var parts = (version ?? StringTable.GetString15()).Split('+', '-')[0].Split('.');
        return string.Join(StringTable.GetString198(), parts.Concat(Enumerable.Repeat(StringTable.VersionPadPart(), 3)).Take(3));
    }

    public static void EvaluateVisibility(bool firstLaunchAfterUpdate)
    {
        try
        {
            var current = BaseVersion(LicenseService.GetAssemblyVersion());
            var last = Load()?.LastSeenVersion;

            // No file yet: only show the notes when the caller says this launch follows an update.
            if (last == null)
            {
                // Reached when the file is missing, unreadable or holds no version, so the
                // caller's flag alone decides.
                _firstLaunchIsUpdate = firstLaunchAfterUpdate;
            }
            else
            {
                // Any difference counts, a downgrade included; differences only after '+' or '-',
                // or past the third part, do not.
                _firstLaunchIsUpdate = BaseVersion(last) != current;
            }

            // Nothing to show: record the current version right away.
            if (!_firstLaunchIsUpdate)
            {
                // A failure here drops into the catch below, which hides the notes.
                Save(current);
            }
        }
        catch
        {
            // Any exception, from the version lookup, Load's result or Save, means the notes are
            // not shown.
            _firstLaunchIsUpdate = false;
        }
    }

    /// <summary>Call once the main window is up, so the dialog can be owned by it.</summary>
    public static void ShowWhatsNew(Window owner)
    {
        if (!_firstLaunchIsUpdate) return;
        // Cleared before anything else so a second call does nothing.
        _firstLaunchIsUpdate = false;

        var current = LicenseService.GetAssemblyVersion();
        // The version is recorded before the dialog opens, so a dialog that fails or is closed
        // early still won't reappear next launch; a failed save is ignored.
        try { Save(BaseVersion(current)); } catch { }

        var notes = FindRelease(current);
        // No notes for this version: the version stays recorded and no dialog is shown.
        if (notes == null) return;

        // ShowDialog blocks until the user closes the window; errors from building or showing it
        // are swallowed.
        try { new WhatsNewWindow(notes) { Owner = owner }.ShowDialog(); } catch { }
    }

    private static VersionState? Load()
    {
        try
        {
            // Missing file, unreadable text or malformed JSON all yield null, which
            // EvaluateVisibility treats as no saved state.
            return File.Exists(VersionFile)
                ? JsonSerializer.Deserialize<VersionState>(File.ReadAllText(VersionFile))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void Save(string version)
    {
        // The folder is created first because WriteAllText does not create missing directories;
        // the file is then overwritten whole with the single field.
        Directory.CreateDirectory(Path.GetDirectoryName(VersionFile)!);
        File.WriteAllText(VersionFile, JsonSerializer.Serialize(new VersionState { LastSeenVersion = version }));
    }

    /// <summary>One bullet on the What's New dialog — a heading and a sentence or two under it.</summary>
    internal sealed record WhatsNewItem(string Title, string Text);

    /// <summary>One release's notes: its version, date and bullets.</summary>
    internal sealed record WhatsNewRelease(string Version, string Date, WhatsNewItem[] Items);
}
}

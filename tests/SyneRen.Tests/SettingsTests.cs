using System.Reflection;
using System.Text.Json;
using Dialogs;
using Imaging;
using Resources;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Settings kept as plain JSON files (no DPAPI) and the What's New state: they survive a restart.
/// Shares the per-user settings files with TemplateRepositoryTests, so both run in one collection.
/// </summary>
[Collection("Per-user settings files")]
public class SettingsTests
{
    private static string LocalAppDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126());

    [Fact]
    public void ShortcutsRoundTripAndBlankCaptureKeysGetTheirDefault()
    {
        var prefs = new ViewerPreferences { ToolPan = "Ctrl+P", CaptureLayout1 = " " };
        prefs.Save();

        var loaded = ViewerPreferences.Load();
        Assert.Equal("Ctrl+P", loaded.ToolPan);
        Assert.Equal(new ViewerPreferences().CaptureLayout1, loaded.CaptureLayout1);
        File.Delete(ViewerPreferences.BuildSettingsPath());
    }

    [Fact]
    public void MenuLayoutRoundTripsAndAnOldSchemaIsReset()
    {
        var layout = LayoutSettings.CreateDefault();
        layout.Account = "vet";
        layout.Main[0].Visible = false;
        layout.Save();
        var loaded = LayoutSettings.Load();
        Assert.Equal("vet", loaded.Account);
        Assert.False(loaded.Main[0].Visible);

        loaded.SchemaVersion = 5;
        File.WriteAllText(LayoutSettings.GetSettingsFilePath(), JsonSerializer.Serialize(loaded));
        var reset = LayoutSettings.Load();
        Assert.True(reset.Main[0].Visible);
        Assert.Equal(6, reset.SchemaVersion);
        File.Delete(LayoutSettings.GetSettingsFilePath());
    }

    [Fact]
    public void KeyBindingsRoundTripAndBlankKeysGetTheirDefault()
    {
        var keys = new KeyBindingSettings { ToolZoom = "Z", ToolAngle = "" };
        keys.Save();

        var loaded = KeyBindingSettings.Load();
        Assert.Equal("Z", loaded.ToolZoom);
        Assert.Equal(new KeyBindingSettings().ToolAngle, loaded.ToolAngle);
        File.Delete(KeyBindingSettings.GetDefaultSettingsPath());
    }

    [Fact]
    public void ConfigurationSlotSavesAndImportsTheSettingsFiles()
    {
        string folder = Path.Combine(TestEnvironment.Root, "slots");
        new KeyBindingSettings { ToolZoom = "Q" }.Save();
        string path = SlotStore.Save(folder, " my/slot ");
        Assert.Equal(Path.Combine(folder, "myslot.json"), path);

        new KeyBindingSettings { ToolZoom = "W" }.Save();
        var slot = Assert.Single(SlotStore.ListSlots(folder));
        Assert.Equal("my/slot", slot.Name);
        Assert.Equal(Environment.MachineName, slot.Computer);

        // A file this version does not know is offered but skipped.
        slot.Files["unknown.json"] = "{}";
        File.WriteAllText(path, JsonSerializer.Serialize(slot));
        var (offered, skipped) = SlotStore.Import(path);
        Assert.Equal(slot.Files.Count, offered);
        Assert.Equal(1, skipped);
        Assert.Equal("Q", KeyBindingSettings.Load().ToolZoom);
        Assert.Equal("", SlotStore.SanitizeName(" ..\0 "));
        File.Delete(KeyBindingSettings.GetDefaultSettingsPath());
    }

    [Fact]
    public void ReportSettingsKeepPacsSyncAndOnlyAFileWithoutVersionKeyIsMigrated()
    {
        string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), StringTable.GetString126(), StringTable.pfc());
        new AppSettings { SyncWithPacs = true }.Save();
        Assert.True(AppSettings.Load().SyncWithPacs);

        // A file from before the version key: PACS sync is turned off once, and the file is rewritten.
        File.WriteAllText(file, "{\"SyncWithPacs\":true}");
        Assert.False(AppSettings.Load().SyncWithPacs);
        Assert.Equal(2, JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(file))!.SettingsVersion);
        File.Delete(file);
    }

    [Fact]
    public void WhatsNewIsShownOnceForANewVersion()
    {
        string stateFile = Path.Combine(LocalAppDir, StringTable.WhatsNewStateFileName());
        var due = typeof(WhatsNewManager).GetField("_firstLaunchIsUpdate", BindingFlags.NonPublic | BindingFlags.Static)!;
        File.Delete(stateFile);

        // First start: nothing due unless the caller says it follows an update; the version is recorded.
        WhatsNewManager.EvaluateVisibility(false);
        Assert.False((bool)due.GetValue(null)!);
        string seen = File.ReadAllText(stateFile);

        // The recorded version was seen: not due again, even on a start that follows an update.
        WhatsNewManager.EvaluateVisibility(true);
        Assert.False((bool)due.GetValue(null)!);

        // An older version was seen last: due, and the state stays pending until the notes are shown.
        string old = "{\"LastSeenVersion\":\"0.0.1\"}";
        File.WriteAllText(stateFile, old);
        WhatsNewManager.EvaluateVisibility(false);
        Assert.True((bool)due.GetValue(null)!);
        Assert.Equal(old, File.ReadAllText(stateFile));
        Assert.NotEqual(old, seen);
        File.Delete(stateFile);
    }
}

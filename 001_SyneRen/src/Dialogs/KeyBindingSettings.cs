/*
 * Holds one string shortcut per viewer, window-preset and volume action, each initialised from
 * StringTable, and round-trips the whole object through System.Text.Json. Load reads the profile
 * file, repairs selected null or blank values, runs the version-gated upgrades and returns the
 * result. It returns a fresh default instance when the file is absent, unreadable or deserializes
 * to null. Save writes every public property, including both version markers, back as indented
 * JSON, so upgrades Load applies in memory persist only once Save runs. Save swallows all errors,
 * and Load swallows any raised while reading or parsing.
 */
using System;
using System.IO;
using System.Text.Json;
using Imaging;
using Resources;

namespace Dialogs;

/// <summary>
/// Keyboard shortcuts for viewer tools, window presets and volume controls, persisted as JSON.
/// </summary>
internal sealed class KeyBindingSettings
{
    // -------- state / persistence --------
    //
    // Load falls back per action: an action whose key is missing or blank gets
    // its built-in default, so a partially edited file still loads every other
    // action correctly.
    //
    // One-shot migrations:
    //   FovKeysVersion < 1 and empty FovToggle -> default
    //   VolumeKeysVersion < 1 and empty VolumeCrop -> default
    //   empty AlignmentAssist -> legacy string property from the raw JSON

    private static string GetSettingsFilePath() => Session.GetProfilePath(GetDefaultSettingsPath());

    /// <summary>
    /// Per-user base location: LocalApplicationData plus a folder and file name taken from
    /// StringTable. Load passes it through Session.ResolveProfileFile, while Save goes through
    /// GetSettingsFilePath and Session.GetProfilePath, so a change to the location has to keep both
    /// routes in step.
    /// </summary>
    internal static string GetDefaultSettingsPath() =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.KeyBindingsFileName());

    // -------- Fields (initialized to common defaults) --------

    public string ToolSelect { get; set; } = StringTable.DefaultSelectKey();
    public string ToolPan { get; set; } = StringTable.DefaultPanKey();
    /// <summary>
    /// Shares its StringTable default with many other actions (AlignmentAssist, MatchDone, ResDown,
    /// ResUp, the View* directions and others), so changing that one entry changes all of them
    /// together.
    /// </summary>
    public string ToolWwwc { get; set; } = StringTable.GetString15();
    public string ToolLength { get; set; } = StringTable.DefaultLengthKey();
    public string ToolEllipse { get; set; } = StringTable.DefaultEllipseKey();
    public string ToolAngle { get; set; } = StringTable.DefaultAngleKey();
    public string ToolArrow { get; set; } = StringTable.DefaultArrowKey();
    public string ToolText { get; set; } = StringTable.DefaultTextKey();
    public string ToolRotate3d { get; set; } = StringTable.GetString225();
    public string ToolRot2d { get; set; } = StringTable.DefaultRotate2dKey();
    public string ToolZoom { get; set; } = StringTable.DefaultZoomKey();
    public string RotateCw { get; set; } = StringTable.DefaultRotateCwKey();
    public string RotateCcw { get; set; } = StringTable.DefaultRotateCcwKey();
    public string FlipH { get; set; } = StringTable.DefaultFlipHorizontalKey();
    public string FlipV { get; set; } = StringTable.DefaultFlipVerticalKey();
    public string Reset { get; set; } = StringTable.DefaultResetFullKey();
    /// <summary>
    /// Starts with the same default as Reset. Load reads Reset only to fill a blank ResetFull.
    /// </summary>
    public string ResetFull { get; set; } = StringTable.DefaultResetFullKey();
    public string ResetPartial { get; set; } = StringTable.DefaultResetPartialKey();
    public string FovToggle { get; set; } = StringTable.DefaultFovToggleKey();
    /// <summary>
    /// Schema version for <see cref="FovToggle"/> migrations. Values below 1
    /// fill an empty FovToggle with its default once.
    /// </summary>
    public int FovKeysVersion { get; set; }
    public string FovConfirm { get; set; } = StringTable.DefaultFovConfirmKey();

    /// <summary>Keyboard shortcut to toggle the reference line overlay.</summary>
    public string RefLines { get; set; } = StringTable.DefaultRefLinesKey();

    /// <summary>Keyboard shortcut to toggle VR/3D cursor visibility.</summary>
    public string VrCursor { get; set; } = StringTable.DefaultVrCursorKey();

    // Window presets + misc chrome shortcuts.

    public string WindowSoft { get; set; } = StringTable.GetString173();
    public string WindowBone { get; set; } = StringTable.GetString175();
    public string WindowLung { get; set; } = StringTable.DefaultWindowLungKey();
    public string Settings { get; set; } = StringTable.DefaultSettingsKey();
    public string Close { get; set; } = StringTable.DefaultCloseKey();

    /// <summary>Global "undo the last action" shortcut.</summary>
    public string Undo { get; set; } = StringTable.DefaultUndoKey();

    // Quick-capture layout triggers.
    public string CaptureLayout1 { get; set; } = StringTable.DefaultCaptureLayout1Key();
    public string CaptureLayout2 { get; set; } = StringTable.DefaultCaptureLayout2Key();
    public string CaptureLayout3 { get; set; } = StringTable.DefaultCaptureLayout3Key();
    public string CaptureLayoutAll { get; set; } = StringTable.DefaultCaptureLayoutAllKey();

    /// <summary>
    /// If this is still blank after deserializing, Load searches the raw JSON for a legacy property
    /// name and copies its string value here.
    /// </summary>
    public string AlignmentAssist { get; set; } = StringTable.GetString15();

    public string MatchDone { get; set; } = StringTable.GetString15();

    // Volume / VR.
    public string Cursor3D { get; set; } = StringTable.DefaultCropKey();
    public string ResDown { get; set; } = StringTable.GetString15();
    public string ResUp { get; set; } = StringTable.GetString15();
    /// <summary>
    /// Uses the same default key as Cursor3D.
    /// </summary>
    public string VolumeCrop { get; set; } = StringTable.DefaultCropKey();
    public string VolumeCropClear { get; set; } = StringTable.GetString15();
    /// <summary>
    /// Reuses the ToolText default, as ViewDorsal reuses the ToolLength default.
    /// </summary>
    public string ViewVentral { get; set; } = StringTable.DefaultTextKey();
    public string ViewDorsal { get; set; } = StringTable.DefaultLengthKey();
    public string ViewLeft { get; set; } = StringTable.GetString15();
    public string ViewRight { get; set; } = StringTable.GetString15();
    public string ViewCranial { get; set; } = StringTable.GetString15();
    public string ViewCaudal { get; set; } = StringTable.GetString15();
    public string VolumeViewReset { get; set; } = StringTable.GetString15();
    public string VolumeQuality { get; set; } = StringTable.GetString15();

    /// <summary>
    /// Schema version for the crop migration in <see cref="Load"/>. Same
    /// marker pattern as <see cref="FovKeysVersion"/>.
    /// </summary>
    public int VolumeKeysVersion { get; set; }

    /// <summary>
    /// Reuses the ToolArrow default, and VolumeShade below reuses the ToolSelect default.
    /// </summary>
    public string WindowAngio { get; set; } = StringTable.DefaultArrowKey();
    public string ModeMip { get; set; } = StringTable.DefaultModeMipKey();
    public string ModeMinIp { get; set; } = StringTable.DefaultModeMinIpKey();
    public string ModeAip { get; set; } = StringTable.DefaultModeAipKey();
    public string ModeIso { get; set; } = StringTable.DefaultModeIsoKey();
    public string ModeVr { get; set; } = StringTable.DefaultModeVrKey();
    public string VolumeShade { get; set; } = StringTable.DefaultSelectKey();
    public string VolumeFlipZ { get; set; } = StringTable.GetString15();
    public string VolumeRotateMode { get; set; } = StringTable.DefaultVolumeRotateModeKey();

    // -------- persistence --------

    /// <summary>
    /// Load the persisted bindings, falling back to defaults per-field. Runs
    /// the one-shot upgrades that older settings files need.
    /// </summary>
    public static KeyBindingSettings Load()
    {
            var path = Session.ResolveProfileFile(GetDefaultSettingsPath());
        try
        {
            if (File.Exists(path))
            {
                // The deserializer builds the object with the parameterless constructor, so
                // initialisers run first and any property absent from the file keeps its default.
                // Only explicit null or blank values in the JSON need the repairs below. Property
                // names match case-sensitively by default.
                var loaded = JsonSerializer.Deserialize<KeyBindingSettings>(File.ReadAllText(path));
                // A file whose content is the JSON literal null lands here as null and falls
                // through to a default instance.
                if (loaded is not null)
                {
                    // Fill any missing fields from the built-in defaults so new keys light up
                    // without forcing the user to delete their settings file.
                    if (string.IsNullOrWhiteSpace(loaded.ResetFull) && !string.IsNullOrWhiteSpace(loaded.Reset)) {
                        loaded.ResetFull = loaded.Reset;
                    }
                    // Only null is replaced here. With {"ResetFull":"","Reset":""}, neither branch
                    // fires and ResetFull stays empty.
                    loaded.ResetFull ??= StringTable.DefaultResetFullKey();
                    loaded.ResetPartial ??= StringTable.DefaultResetPartialKey();
                    if (string.IsNullOrWhiteSpace(loaded.RefLines)) {
                        loaded.RefLines = StringTable.DefaultRefLinesKey();
                    }
                    // Unlike most checks, this tests only for null, so an empty string stored in
                    // the file is kept as-is.
                    if (loaded.VrCursor is null) {
                        loaded.VrCursor = StringTable.DefaultVrCursorKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.Undo)) {
                        loaded.Undo = StringTable.DefaultUndoKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.CaptureLayout1)) {
                        loaded.CaptureLayout1 = StringTable.DefaultCaptureLayout1Key();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.CaptureLayout2)) {
                        loaded.CaptureLayout2 = StringTable.DefaultCaptureLayout2Key();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.CaptureLayout3)) {
                        loaded.CaptureLayout3 = StringTable.DefaultCaptureLayout3Key();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.CaptureLayoutAll)) {
                        loaded.CaptureLayoutAll = StringTable.DefaultCaptureLayoutAllKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.ToolAngle)) {
                        loaded.ToolAngle = StringTable.DefaultAngleKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.ToolArrow)) {
                        loaded.ToolArrow = StringTable.DefaultArrowKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.ToolText)) {
                        loaded.ToolText = StringTable.DefaultTextKey();
                    }
                    if (string.IsNullOrWhiteSpace(loaded.FovConfirm)) {
                        loaded.FovConfirm = StringTable.DefaultFovConfirmKey();
                    }
                    // Files written before the marker existed read 0, so this runs once. After the
                    // marker is 1, a blank FovToggle is no longer replaced on later loads. The new
                    // value reaches disk only when Save is called.
                    if (loaded.FovKeysVersion < 1) {
                        if (string.IsNullOrWhiteSpace(loaded.FovToggle))
                                loaded.FovToggle = StringTable.DefaultFovToggleKey();
                        loaded.FovKeysVersion = 1;
                    }
                    // Same one-time pattern as the FovToggle upgrade, applied to VolumeCrop.
                    if (loaded.VolumeKeysVersion < 1) {
                        if (string.IsNullOrWhiteSpace(loaded.VolumeCrop))
                                loaded.VolumeCrop = StringTable.DefaultCropKey();
                        loaded.VolumeKeysVersion = 1;
                    }
                    if (string.IsNullOrWhiteSpace(loaded.AlignmentAssist)) {
                        try
                        {
                                // Reads and parses the file a second time because the legacy
                                // property has no matching C# property. A failure is caught
                                // locally, so the rest of the loaded object is still returned.
                                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                                // The value is taken only when it is a JSON string. Numbers,
                                // objects or null leave AlignmentAssist blank.
                                if (doc.RootElement.TryGetProperty(StringTable.LegacyAlignmentAssistPropertyName(), out var legacy)
                                    && legacy.ValueKind == JsonValueKind.String) loaded.AlignmentAssist = legacy.GetString() ?? StringTable.GetString15();
                        }
                        catch
                        { /* ignore */
}
                    }

                    // Returned without saving, so repairs and version bumps stay in memory until
                    // Save runs.
                    return loaded;
                }
            }
        }
        catch
        { /* ignore */
}
        // Reached when the file does not exist, when reading or parsing throws, or when
        // deserialization yields null.
        return new KeyBindingSettings();
    }

    /// <summary>
    /// Serializes this whole instance to disk with indentation.
    /// </summary>
    public void Save()
    {
        try
        {
            // Creates the profile folder first so the write does not fail on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsFilePath()));
            // Overwrites the whole file with every public property. Any exception is swallowed, so
            // the caller gets no signal that the save failed.
            File.WriteAllText(GetSettingsFilePath(), JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        { /* ignore */
}
    }
}

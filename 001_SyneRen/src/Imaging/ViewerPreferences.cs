/*
 * Stores one keyboard-shortcut string per viewer command and persists the whole set as indented
 * JSON in a settings file under the local application data folder, with the file path passed
 * through Session profile helpers. Load reads that file and, before returning it, refills selected
 * blank or null commands with defaults; on any failure it returns a fresh default instance.
 * MatchesShortcut tests a WPF key event against one stored "modifier+…+key" string, and
 * DescribeShortcut builds such a string from a key event.
 */
using Resources;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Input;

namespace Imaging;

internal sealed class ViewerPreferences
{
    /// <summary>
    /// Every command is a public read/write string, so each one is written to the JSON by Save and
    /// checked by IsShortcutInUse. Many commands share the GetString15() initializer. Properties
    /// absent from a loaded file keep these initializer values, because System.Text.Json only
    /// assigns properties that are present.
    /// </summary>
    public string ToolPan { get; set; } = StringTable.ouz();
    public string ToolZoom { get; set; } = StringTable.ovc();
    public string ToolWwwc { get; set; } = StringTable.GetString15();
    public string ToolLength { get; set; } = StringTable.ntd();
    public string ToolAngle { get; set; } = StringTable.ouw();
    public string ToolEllipse { get; set; } = StringTable.ova();
    public string ToolHuProbe { get; set; } = StringTable.GetString15();
    public string ToolArrow { get; set; } = StringTable.mim();
    public string ToolText { get; set; } = StringTable.ovb();
    public string ToolFreehand { get; set; } = StringTable.GetString15();
    public string ToolPencil { get; set; } = StringTable.GetString15();
    public string ToolSpineLabel { get; set; } = StringTable.GetString15();
    public string ToolVhs { get; set; } = StringTable.ntc();
    public string ToolVlas { get; set; } = StringTable.GetString15();
    public string ToolTpa { get; set; } = StringTable.GetString15();
    public string ToolNa { get; set; } = StringTable.GetString15();
    public string ToolTtir { get; set; } = StringTable.GetString15();
    public string ToolKidneyL2L { get; set; } = StringTable.GetString15();
    public string ToolKidneyL2R { get; set; } = StringTable.GetString15();
    public string ToolEtTube { get; set; } = StringTable.GetString15();
    public string ToolSelect { get; set; } = StringTable.GetString15();
    public string RotateCw { get; set; } = StringTable.ovd();
    public string RotateCcw { get; set; } = StringTable.ove();
    public string FlipH { get; set; } = StringTable.phk();
    public string FlipV { get; set; } = StringTable.phl();
    public string Invert { get; set; } = StringTable.mil();
    public string Reset { get; set; } = StringTable.oup();
    public string Undo { get; set; } = StringTable.our();
    public string Layout1x1 { get; set; } = StringTable.ovj();
    public string Layout1x2 { get; set; } = StringTable.ovk();
    public string Layout1x3 { get; set; } = StringTable.ovl();
    public string Layout1x4 { get; set; } = StringTable.ocl();
    public string PrevImage { get; set; } = StringTable.phu();
    public string NextImage { get; set; } = StringTable.phv();
    public string ToggleCursor3D { get; set; } = StringTable.one();
    public string WindowSoft { get; set; } = StringTable.GetString173();
    public string WindowBone { get; set; } = StringTable.GetString175();
    public string WindowLung { get; set; } = StringTable.nwz();
    public string SyncWwwl { get; set; } = StringTable.GetString15();
    public string SyncZoom { get; set; } = StringTable.GetString15();
    public string SyncScroll { get; set; } = StringTable.ljt();
    public string OpenFolder { get; set; } = StringTable.phw();
    public string Settings { get; set; } = StringTable.ovh();
    public string CaptureLayout1 { get; set; } = StringTable.odd();
    public string CaptureLayout2 { get; set; } = StringTable.ous();
    public string CaptureLayout3 { get; set; } = StringTable.ouu();
    public string CaptureLayoutAll { get; set; } = StringTable.ouv();
    public string ToggleAnnotation { get; set; } = StringTable.oom();
    public string KeyImage { get; set; } = StringTable.phx();
    public string OpenMpr { get; set; } = StringTable.GetString15();
    public string OpenReg { get; set; } = StringTable.GetString15();
    public string OpenVolume { get; set; } = StringTable.GetString15();
    public string OpenPacs { get; set; } = StringTable.GetString15();
    public string ToolStack { get; set; } = StringTable.GetString15();
    public string SaveWork { get; set; } = StringTable.phy();
    public string OpenReport { get; set; } = StringTable.GetString15();
    public string ResetSaved { get; set; } = StringTable.GetString15();
    public string ToggleMeasurements { get; set; } = StringTable.GetString15();
    public string AnnotColor { get; set; } = StringTable.GetString15();
    public string CinePlay { get; set; } = StringTable.GetString15();
    public string ExportCd { get; set; } = StringTable.GetString15();
    public string ExportDicom { get; set; } = StringTable.GetString15();

    /// <summary>
    /// Save writes through Session.GetProfilePath, while Load reads through
    /// Session.ResolveProfileFile. Both start from the same base path.
    /// </summary>
    private static string ProfileSettingsPath() => Session.GetProfilePath(BuildSettingsPath());
    /// <summary>
    /// The base settings location combines LocalApplicationData, a folder name and a file name
    /// taken from StringTable.
    /// </summary>
    internal static string BuildSettingsPath() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.pdb());

    /// <summary>
    /// Any exception from reading or parsing is swallowed and gives defaults, as does a missing
    /// file or JSON that deserializes to null.
    /// </summary>
    public static ViewerPreferences Load()
    {
        try
        {
            var path = Session.ResolveProfileFile(BuildSettingsPath());
            if (File.Exists(path))
            {
                var loaded = JsonSerializer.Deserialize<ViewerPreferences>(File.ReadAllText(path));
                if (loaded != null)
                {
                    // The fresh instance supplies the constructor defaults used to repair values
                    // that the file holds as null or blank.
                    var defaults = new ViewerPreferences();
                    loaded.CaptureLayout1 = string.IsNullOrWhiteSpace(loaded.CaptureLayout1) ? defaults.CaptureLayout1 : loaded.CaptureLayout1;
                    loaded.CaptureLayout2 = string.IsNullOrWhiteSpace(loaded.CaptureLayout2) ? defaults.CaptureLayout2 : loaded.CaptureLayout2;
                    loaded.CaptureLayout3 = string.IsNullOrWhiteSpace(loaded.CaptureLayout3) ? defaults.CaptureLayout3 : loaded.CaptureLayout3;
                    loaded.CaptureLayoutAll = string.IsNullOrWhiteSpace(loaded.CaptureLayoutAll) ? defaults.CaptureLayoutAll : loaded.CaptureLayoutAll;
                    loaded.ToggleAnnotation = string.IsNullOrWhiteSpace(loaded.ToggleAnnotation) ? defaults.ToggleAnnotation : loaded.ToggleAnnotation;
                    if (string.IsNullOrWhiteSpace(loaded.ToolArrow)) loaded.ToolArrow = defaults.ToolArrow;
                    if (string.IsNullOrWhiteSpace(loaded.ToolAngle)) loaded.ToolAngle = defaults.ToolAngle;
                    // The HU probe is reset only when null. A saved empty or whitespace value is
                    // kept, unlike the neighbouring tools, which are reset on whitespace too.
                    if (loaded.ToolHuProbe == null) loaded.ToolHuProbe = defaults.ToolHuProbe;
                    if (string.IsNullOrWhiteSpace(loaded.ToolText)) loaded.ToolText = defaults.ToolText;
                    // Undo is reset when blank, and also when it equals ovi(). ovi() is the key
                    // name DescribeShortcut emits for Escape.
                    if (string.IsNullOrWhiteSpace(loaded.Undo) || loaded.Undo == StringTable.ovi()) loaded.Undo = StringTable.our();
                    // The VHS default is restored only if no other command already holds it
                    // (case-insensitive). This keeps one key from being bound to two commands.
                    if (string.IsNullOrWhiteSpace(loaded.ToolVhs) && !loaded.IsShortcutInUse(defaults.ToolVhs))
                        loaded.ToolVhs = defaults.ToolVhs;
                    // These commands are repaired only when the file holds an explicit null. Empty
                    // strings remain, so the command stays unbound.
                    loaded.ToolNa ??= StringTable.GetString15();
                    loaded.ToolTtir ??= StringTable.GetString15();
                    loaded.ToolKidneyL2L ??= StringTable.GetString15();
                    loaded.ToolKidneyL2R ??= StringTable.GetString15();
                    loaded.ToolEtTube ??= StringTable.GetString15();
                    loaded.ToolFreehand ??= StringTable.GetString15();
                    loaded.ToolPencil ??= StringTable.GetString15();
                    loaded.ToolSpineLabel ??= StringTable.GetString15();
                    return loaded;
                }
            }
        }
        catch
        {
        }

        return new ViewerPreferences();
    }

    /// <summary>
    /// Reflection walks every readable string property, including the one being repaired. It
    /// returns true on the first case-insensitive match against the current values.
    /// </summary>
    private bool IsShortcutInUse(string shortcut)
    {
        foreach (var property in typeof(ViewerPreferences).GetProperties())
        {
            if (property.PropertyType != typeof(string) || !property.CanRead)
            {
                continue;
            }

            if (string.Equals(property.GetValue(this) as string, shortcut, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The directory is created first so the write does not fail on a new profile. Any I/O or
    /// serialization error is silently dropped, leaving the previous file as it was.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ProfileSettingsPath())!);
            File.WriteAllText(ProfileSettingsPath(), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Blank or whitespace shortcuts never match. The text is split on '+': the last segment is the
    /// key and earlier segments are modifiers. Modifier segments other than the four StringTable
    /// names are ignored.
    /// </summary>
    public static bool MatchesShortcut(KeyEventArgs keyArgs, string shortcut)
    {
        if (string.IsNullOrWhiteSpace(shortcut))
        {
            return false;
        }

        var parts = shortcut.Split('+');
        var needsCtrl = false;
        var needsShift = false;
        var needsAlt = false;
        var keyName = parts[^1].Trim();
        foreach (var part in parts.Take(parts.Length - 1))
        {
            // Modifiers are upper-cased, so their spelling is case-insensitive. Two different
            // names both mean Ctrl.
            var modifier = part.Trim().ToUpperInvariant();
            if (modifier == StringTable.phg() || modifier == StringTable.phh()) needsCtrl = true;
            if (modifier == StringTable.phi()) needsShift = true;
            if (modifier == StringTable.phj()) needsAlt = true;
        }

        // Each modifier must match exactly, and the check reads the live Keyboard.Modifiers state
        // rather than the event. "Ctrl+D1" fails while Shift is also held, and "D1" fails while
        // Ctrl is held.
        if (needsCtrl != ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control))
        {
            return false;
        }

        if (needsShift != ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift))
        {
            return false;
        }

        if (needsAlt != ((Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt))
        {
            return false;
        }

        // Alt combinations arrive as Key.System and IME input as Key.ImeProcessed. The real key is
        // taken from SystemKey or ImeProcessedKey instead.
        var pressedKey = keyArgs.Key == Key.System ? keyArgs.SystemKey : keyArgs.Key == Key.ImeProcessed ? keyArgs.ImeProcessedKey : keyArgs.Key;
        // Either name maps to the open-bracket key. ovf() is the name DescribeShortcut produces
        // for it.
        if (keyName == StringTable.ovf() || keyName == StringTable.phk())
        {
            return pressedKey == Key.OemOpenBrackets;
        }

        if (keyName == StringTable.ovg() || keyName == StringTable.phl())
        {
            return pressedKey == Key.OemCloseBrackets;
        }

        // An enum-style digit name matches both the top-row and numpad digit. This relies on D0–D9
        // and NumPad0–NumPad9 being contiguous. "Ctrl+D3" gives digit 3 and accepts Key.D3 or
        // Key.NumPad3.
        if (keyName.Length == 2 && char.ToUpperInvariant(keyName[0]) == 'D' && char.IsDigit(keyName[1]))
        {
            var digit = keyName[1] - '0';
            return pressedKey == (Key.D0 + digit) || pressedKey == (Key.NumPad0 + digit);
        }

        // A bare digit, as DescribeShortcut writes it, is treated the same way: "7" accepts Key.D7
        // or Key.NumPad7.
        if (keyName.Length == 1 && char.IsDigit(keyName[0]))
        {
            var digit = keyName[0] - '0';
            return pressedKey == (Key.D0 + digit) || pressedKey == (Key.NumPad0 + digit);
        }

        // Any other name is parsed case-insensitively as a Key member. An empty key segment, as in
        // "Ctrl+", fails here and returns false.
        if (!Enum.TryParse<Key>(keyName, true, out var namedKey))
        {
            return false;
        }

        // SystemKey is compared as well, so an Alt-modified key still matches when Key itself was
        // not System.
        return pressedKey == namedKey || keyArgs.SystemKey == namedKey;
    }

    /// <summary>
    /// Returns null when only a modifier, a Windows key or nothing usable was pressed, so a caller
    /// recording a shortcut can keep waiting for a real key.
    /// </summary>
    public static string? DescribeShortcut(KeyEventArgs keyArgs)
    {
        var key = keyArgs.Key == Key.System ? keyArgs.SystemKey : keyArgs.Key == Key.ImeProcessed ? keyArgs.ImeProcessedKey : keyArgs.Key;
        if (key is Key.None or Key.LWin or Key.RWin or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.System)
        {
            return null;
        }

        // A modifier counts if either physical key is down or the event's device reports it.
        // Either source alone is enough.
        var hasCtrl = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl) || (keyArgs.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0;
        var hasShift = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift) || (keyArgs.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0;
        var hasAlt = Keyboard.IsKeyDown(Key.LeftAlt) || Keyboard.IsKeyDown(Key.RightAlt) || (keyArgs.KeyboardDevice.Modifiers & ModifierKeys.Alt) != 0;
        // Parts are ordered Ctrl, Shift, Alt, then the key. Ctrl+Shift+NumPad4 yields phm(), phn()
        // and "4" joined by pht().
        var parts = new List<string>();
        if (hasCtrl) parts.Add(StringTable.phm());
        if (hasShift) parts.Add(StringTable.phn());
        if (hasAlt) parts.Add(StringTable.pho());
        // Both digit rows collapse to the bare digit, so a recorded numpad 5 later matches top-row
        // 5 as well. Keys without a special case use the Key enum name, which MatchesShortcut can
        // parse back.
        var keyName = key switch
        {
            Key.OemOpenBrackets => StringTable.ovf(),
            Key.OemCloseBrackets => StringTable.ovg(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (key - Key.NumPad0))).ToString(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (key - Key.D0))).ToString(),
            Key.Space => StringTable.phq(),
            Key.Escape => StringTable.ovi(),
            Key.Enter => StringTable.oux(),
            Key.Back => StringTable.phr(),
            Key.Tab => StringTable.phs(),
            Key.Delete => StringTable.mqo(),
            Key.OemPlus => StringTable.php(),
            Key.OemComma => StringTable.mjd(),
            Key.OemMinus => StringTable.GetString287(),
            Key.OemPeriod => StringTable.GetString198(),
            _ => key.ToString()
        };
        parts.Add(keyName);
        return string.Join(StringTable.pht(), parts);
    }
}

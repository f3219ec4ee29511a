/*
 * Holds one keyboard shortcut string per viewer action, saves them as JSON, and converts between
 * WPF key events and those strings. Load reads the stored file, puts defaults back into blank or
 * null entries, and returns a fresh instance when the file is missing or cannot be read. Save
 * writes the current values back. GetShortcutName turns a key press into a string with modifiers
 * in Ctrl, Shift, Alt order, and IsShortcutPressed splits a stored string on '+' and tests it
 * against a key event. Load and Save swallow every exception, so callers never see I/O or JSON
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows.Input;

namespace App.Dicom;

/// <summary>
/// Per-action shortcut strings. Each value uses the format Ctrl+Shift+Alt+Key.
/// </summary>
internal sealed class ViewerPreferences
{
    /// <summary>
    /// Initial values come from StringTable, and Load copies them back into the entries it repairs.
    /// System.Text.Json runs these initializers before it reads the file, so a property absent from
    /// the file keeps its default, while one written as null in the file becomes null.
    /// </summary>
    public string ToolPan { get; set; } = StringTable.GetStringSegment316();
    public string ToolZoom { get; set; } = StringTable.GetStringSegment317();
    public string ToolWwwc { get; set; } = StringTable.GetStringSegment019();
    public string ToolLength { get; set; } = StringTable.GetStringSegment192();
    public string ToolAngle { get; set; } = StringTable.GetStringSegment318();
    public string ToolEllipse { get; set; } = StringTable.GetStringSegment319();
    public string ToolHuProbe { get; set; } = StringTable.GetStringSegment019();
    public string ToolArrow { get; set; } = StringTable.GetStringSegment186();
    public string ToolText { get; set; } = StringTable.GetStringSegment320();
    public string ToolFreehand { get; set; } = StringTable.GetStringSegment019();
    public string ToolPencil { get; set; } = StringTable.GetStringSegment019();
    public string ToolSpineLabel { get; set; } = StringTable.GetStringSegment019();
    public string ToolVhs { get; set; } = StringTable.GetStringSegment191();
    public string ToolVlas { get; set; } = StringTable.GetStringSegment019();
    public string ToolTpa { get; set; } = StringTable.GetStringSegment019();
    public string ToolNa { get; set; } = StringTable.GetStringSegment019();
    public string ToolTtir { get; set; } = StringTable.GetStringSegment019();
    public string ToolKidneyL2L { get; set; } = StringTable.GetStringSegment019();
    public string ToolKidneyL2R { get; set; } = StringTable.GetStringSegment019();
    public string ToolEtTube { get; set; } = StringTable.GetStringSegment019();
    public string ToolSelect { get; set; } = StringTable.GetStringSegment019();
    public string RotateCw { get; set; } = StringTable.GetStringSegment321();
    public string RotateCcw { get; set; } = StringTable.GetStringSegment322();
    /// <summary>
    /// The default FlipH and FlipV strings are the same StringTable entries that IsShortcutPressed
    /// accepts as names for the bracket keys, so these defaults match Key.OemOpenBrackets and
    /// Key.OemCloseBrackets.
    /// </summary>
    public string FlipH { get; set; } = StringTable.GetStringSegment302();
    public string FlipV { get; set; } = StringTable.GetStringSegment304();
    public string Invert { get; set; } = StringTable.GetStringSegment190();
    public string Reset { get; set; } = StringTable.GetStringSegment323();
    public string Undo { get; set; } = StringTable.GetStringSegment296();
    public string Layout1x1 { get; set; } = StringTable.GetStringSegment324();
    public string Layout1x2 { get; set; } = StringTable.GetStringSegment325();
    public string Layout1x3 { get; set; } = StringTable.GetStringSegment326();
    public string Layout1x4 { get; set; } = StringTable.GetStringSegment327();
    public string PrevImage { get; set; } = StringTable.GetStringSegment328();
    public string NextImage { get; set; } = StringTable.GetStringSegment329();
    public string ToggleCursor3D { get; set; } = StringTable.GetStringSegment330();
    public string WindowSoft { get; set; } = StringTable.GetStringSegment064();
    public string WindowBone { get; set; } = StringTable.GetStringSegment083();
    public string WindowLung { get; set; } = StringTable.GetStringSegment331();
    public string SyncWwwl { get; set; } = StringTable.GetStringSegment019();
    public string SyncZoom { get; set; } = StringTable.GetStringSegment019();
    public string SyncScroll { get; set; } = StringTable.GetStringSegment173();
    public string OpenFolder { get; set; } = StringTable.GetStringSegment332();
    public string Settings { get; set; } = StringTable.GetStringSegment333();
    public string CaptureLayout1 { get; set; } = StringTable.GetStringSegment334();
    public string CaptureLayout2 { get; set; } = StringTable.GetStringSegment335();
    public string CaptureLayout3 { get; set; } = StringTable.GetStringSegment336();
    public string CaptureLayoutAll { get; set; } = StringTable.GetStringSegment337();
    public string ToggleAnnotation { get; set; } = StringTable.GetStringSegment188();
    public string KeyImage { get; set; } = StringTable.GetStringSegment338();
    public string OpenMpr { get; set; } = StringTable.GetStringSegment019();
    public string OpenReg { get; set; } = StringTable.GetStringSegment019();
    public string OpenVolume { get; set; } = StringTable.GetStringSegment019();
    public string OpenPacs { get; set; } = StringTable.GetStringSegment019();
    public string ToolStack { get; set; } = StringTable.GetStringSegment019();
    public string SaveWork { get; set; } = StringTable.GetStringSegment339();
    public string OpenReport { get; set; } = StringTable.GetStringSegment019();
    public string ResetSaved { get; set; } = StringTable.GetStringSegment019();
    public string ToggleMeasurements { get; set; } = StringTable.GetStringSegment019();
    public string AnnotColor { get; set; } = StringTable.GetStringSegment019();
    public string CinePlay { get; set; } = StringTable.GetStringSegment019();
    public string ExportCd { get; set; } = StringTable.GetStringSegment019();
    public string ExportDicom { get; set; } = StringTable.GetStringSegment019();

    /// <summary>
    /// Save writes to this path, which is the default location passed through
    /// UserSession.GetProfilePath.
    /// </summary>
    private static string GetSettingsPath() =>
        UserSession.GetProfilePath(GetDefaultSettingsPath());

    /// <summary>
    /// Builds a path under the local application data folder from two StringTable segments. The
    /// last segment is the file name, since Save creates only its parent directory.
    /// </summary>
    internal static string GetDefaultSettingsPath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetStringSegment099(), StringTable.GetStringSegment294());

    public static ViewerPreferences Load()
    {
        try
        {
            // Load resolves its path through UserSession.ResolveLocalPath, which is a different
            // call from the GetProfilePath used by Save.
            var path = UserSession.ResolveLocalPath(GetDefaultSettingsPath());
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // Deserialize returns null when the file holds the JSON literal null, and that
                // case falls through to a new default instance.
                var loadedValue = JsonSerializer.Deserialize<ViewerPreferences>(json);
                if (loadedValue is not null)
                {
                    // A fresh instance supplies the defaults. IsNullOrWhiteSpace treats an empty
                    // or spaces-only saved value the same as a missing one, so each of these
                    // actions gets its default back.
                    var defaults = new ViewerPreferences();
                    loadedValue.CaptureLayout1 = string.IsNullOrWhiteSpace(loadedValue.CaptureLayout1)
                        ? defaults.CaptureLayout1
                        : loadedValue.CaptureLayout1;
                    loadedValue.CaptureLayout2 = string.IsNullOrWhiteSpace(loadedValue.CaptureLayout2)
                        ? defaults.CaptureLayout2
                        : loadedValue.CaptureLayout2;
                    loadedValue.CaptureLayout3 = string.IsNullOrWhiteSpace(loadedValue.CaptureLayout3)
                        ? defaults.CaptureLayout3
                        : loadedValue.CaptureLayout3;
                    loadedValue.CaptureLayoutAll = string.IsNullOrWhiteSpace(loadedValue.CaptureLayoutAll)
                        ? defaults.CaptureLayoutAll
                        : loadedValue.CaptureLayoutAll;
                    loadedValue.ToggleAnnotation = string.IsNullOrWhiteSpace(loadedValue.ToggleAnnotation)
                        ? defaults.ToggleAnnotation
                        : loadedValue.ToggleAnnotation;
                    if (string.IsNullOrWhiteSpace(loadedValue.ToolArrow))
                        loadedValue.ToolArrow = defaults.ToolArrow;
                    if (string.IsNullOrWhiteSpace(loadedValue.ToolAngle))
                        loadedValue.ToolAngle = defaults.ToolAngle;
                    // Unlike the entries above, ToolHuProbe is replaced only when null, so a saved
                    // empty or whitespace value is kept as it is.
                    if (loadedValue.ToolHuProbe is null)
                        loadedValue.ToolHuProbe = defaults.ToolHuProbe;
                    if (string.IsNullOrWhiteSpace(loadedValue.ToolText))
                        loadedValue.ToolText = defaults.ToolText;
                    // Undo is reset when it is blank and also when it equals the string
                    // GetShortcutName produces for the Escape key. A saved Undo bound to that name
                    // therefore does not survive a load.
                    if (string.IsNullOrWhiteSpace(loadedValue.Undo) || string.Equals(loadedValue.Undo, StringTable.GetStringSegment295(), StringComparison.Ordinal))
                        loadedValue.Undo = StringTable.GetStringSegment296();
                    // The VHS default is restored only if no property already holds that string,
                    // compared ignoring case. This keeps the restore from binding a second action
                    // to the same shortcut; otherwise ToolVhs stays blank.
                    if (string.IsNullOrWhiteSpace(loadedValue.ToolVhs) && !loadedValue.IsShortcutInUse(defaults.ToolVhs))
                        loadedValue.ToolVhs = defaults.ToolVhs;
                    // New vet tools — keep defaults when config is from before these existed.
                    loadedValue.ToolNa            ??= StringTable.GetStringSegment019();
                    // These ??= lines act only on an explicit null in the file, because an absent
                    // property already keeps its initializer value. Empty strings are left as they
                    // are.
                    loadedValue.ToolTtir          ??= StringTable.GetStringSegment019();
                    loadedValue.ToolKidneyL2L     ??= StringTable.GetStringSegment019();
                    loadedValue.ToolKidneyL2R     ??= StringTable.GetStringSegment019();
                    loadedValue.ToolEtTube        ??= StringTable.GetStringSegment019();
                    loadedValue.ToolFreehand      ??= StringTable.GetStringSegment019();
                    loadedValue.ToolPencil        ??= StringTable.GetStringSegment019();
                    loadedValue.ToolSpineLabel    ??= StringTable.GetStringSegment019();
                    return loadedValue;
                }
            }
        }
        catch { }
        // Reached when the file is missing, when it deserializes to null, or when any exception is
        // thrown while reading or parsing.
        return new ViewerPreferences();
    }

    /// <summary>
    /// Uses reflection to scan every public readable string property of this instance and reports
    /// whether any equals value, ignoring case. A string property added to the class is included
    /// automatically.
    /// </summary>
    private bool IsShortcutInUse(string? value)
    {
        foreach (var property in typeof(ViewerPreferences).GetProperties())
        {
            if (property.PropertyType != typeof(string) || !property.CanRead)
                continue;
            // A null value matches any property that is null, since string.Equals returns true for
            // two nulls.
            if (string.Equals(property.GetValue(this) as string, value, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Creates the parent directory if needed, then writes indented JSON of all public properties.
    /// Any failure, such as a denied write, is discarded, and the caller gets no signal.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GetSettingsPath())!);
            File.WriteAllText(GetSettingsPath(), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Returns true only when the held modifiers match the shortcut exactly and the key also
    /// matches. For example, "Ctrl+S" fails while Shift is also held, because each wanted flag must
    /// equal the actual state; being a subset is not enough.
    /// </summary>
    public static bool IsShortcutPressed(KeyEventArgs e, string? shortcut)
    {
        // A null or blank shortcut never matches, so an unbound action cannot fire.
        if (string.IsNullOrWhiteSpace(shortcut)) return false;

        // The last '+'-separated part is the key, and all earlier parts are modifier tokens.
        // Unknown modifier tokens are ignored, and a string with no '+' is a bare key that needs
        // no modifiers.
        var parts = shortcut.Split('+');
        var wantsCtrl = false;
        var wantsShift = false;
        var wantsAlt = false;
        var key = parts[^1].Trim();

        foreach (var part in parts.Take(parts.Length - 1))
        {
            // Tokens are upper-cased before they are compared, so modifier names match in any
            // case. Two different tokens both set the Ctrl flag.
            var token = part.Trim().ToUpperInvariant();
            if (token == StringTable.GetStringSegment297() || token == StringTable.GetStringSegment298()) wantsCtrl = true;
            if (token == StringTable.GetStringSegment299()) wantsShift = true;
            if (token == StringTable.GetStringSegment300()) wantsAlt = true;
        }

        // The modifiers come from the global Keyboard.Modifiers state, not from the event.
        var actualCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var actualShift = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        var actualAlt = (Keyboard.Modifiers & ModifierKeys.Alt) != 0;
        if (wantsCtrl != actualCtrl) return false;
        if (wantsShift != actualShift) return false;
        if (wantsAlt != actualAlt) return false;

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey. IME input
        // reports Key.ImeProcessed and puts the key in ImeProcessedKey. Unwrapping both lets Alt
        // shortcuts and IME keyboards match.
        var actualKey = e.Key == Key.System ? e.SystemKey : (e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key);
        // The key token is compared case-sensitively here, unlike the modifier tokens and the
        // Enum.TryParse fallback.
        if (key == StringTable.GetStringSegment301() || key == StringTable.GetStringSegment302()) return actualKey == Key.OemOpenBrackets;
        if (key == StringTable.GetStringSegment303() || key == StringTable.GetStringSegment304()) return actualKey == Key.OemCloseBrackets;
        // "D7" and "7" both give digit 7 and match either Key.D7 or Key.NumPad7. This works
        // because D0–D9 and NumPad0–NumPad9 are consecutive in the Key enum, so adding 7 to each
        // base lands on the right key.
        if (key.Length == 2 && char.ToUpperInvariant(key[0]) == 'D' && char.IsDigit(key[1]))
        {
            int digit = key[1] - '0';
            return actualKey == (Key.D0 + digit) || actualKey == (Key.NumPad0 + digit);
        }
        if (key.Length == 1 && char.IsDigit(key[0]))
        {
            int digit = key[0] - '0';
            return actualKey == (Key.D0 + digit) || actualKey == (Key.NumPad0 + digit);
        }

        // Any other token is parsed as a Key enum name, ignoring case. An unknown name means the
        // shortcut never matches.
        if (!Enum.TryParse<Key>(key, true, out var parsedKey))
            return false;

        // The extra SystemKey comparison also accepts the key when WPF reported it under
        // SystemKey.
        return actualKey == parsedKey || e.SystemKey == parsedKey;
    }

    /// <summary>
    /// Converts a key press into the shortcut string format. It returns null when the press is only
    /// a modifier key, so a caller recording a shortcut can wait for a real key.
    /// </summary>
    public static string? GetShortcutName(KeyEventArgs e)
    {
        var key = e.Key == Key.System ? e.SystemKey : (e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key);
        // After unwrapping, a bare Alt press arrives with SystemKey set to LeftAlt or RightAlt, so
        // this check rejects it too.
        if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin or Key.System)
            return null;

        // Each modifier counts as held if either of its physical keys is down or if the event's
        // keyboard device reports it.
        var wantsCtrl =
            Keyboard.IsKeyDown(Key.LeftCtrl) ||
            Keyboard.IsKeyDown(Key.RightCtrl) ||
            (e.KeyboardDevice.Modifiers & ModifierKeys.Control) != 0;
        var wantsAlt =
            Keyboard.IsKeyDown(Key.LeftAlt) ||
            Keyboard.IsKeyDown(Key.RightAlt) ||
            (e.KeyboardDevice.Modifiers & ModifierKeys.Alt) != 0;
        var wantsShift =
            Keyboard.IsKeyDown(Key.LeftShift) ||
            Keyboard.IsKeyDown(Key.RightShift) ||
            (e.KeyboardDevice.Modifiers & ModifierKeys.Shift) != 0;

        // Modifiers are added in Ctrl, Shift, Alt order whatever order they were pressed in, so
        // each combination has one stable string.
        var parts = new List<string>();
        if (wantsCtrl) parts.Add(StringTable.GetStringSegment305());
        if (wantsShift) parts.Add(StringTable.GetStringSegment306());
        if (wantsAlt) parts.Add(StringTable.GetStringSegment307());

        // Punctuation and control keys get names from StringTable, and the bracket names are among
        // the tokens IsShortcutPressed maps back to the bracket keys. Other keys use the Key enum
        // name, which the Enum.TryParse step reads back.
        var keyName = key switch
        {
            Key.OemOpenBrackets => StringTable.GetStringSegment301(),
            Key.OemCloseBrackets => StringTable.GetStringSegment303(),
            Key.OemMinus => StringTable.GetStringSegment128(),
            Key.OemPlus => StringTable.GetStringSegment308(),
            Key.OemComma => StringTable.GetStringSegment309(),
            Key.OemPeriod => StringTable.GetStringSegment152(),
            Key.Space => StringTable.GetStringSegment310(),
            Key.Escape => StringTable.GetStringSegment295(),
            Key.Enter => StringTable.GetStringSegment311(),
            Key.Back => StringTable.GetStringSegment312(),
            Key.Tab => StringTable.GetStringSegment313(),
            Key.Delete => StringTable.GetStringSegment314(),
            >= Key.D0 and <= Key.D9 => ((char)('0' + (int)key - (int)Key.D0)).ToString(),
            >= Key.NumPad0 and <= Key.NumPad9 => ((char)('0' + (int)key - (int)Key.NumPad0)).ToString(),
            _ => key.ToString()
        };

        // The digit arms make NumPad7 and D7 both give (char)('0' + 7) = "7". IsShortcutPressed
        // matches that single digit against both keys.
        parts.Add(keyName);
        // The parts are joined with a separator taken from StringTable, while IsShortcutPressed
        // splits stored strings on '+'.
        return string.Join(StringTable.GetStringSegment315(), parts);
    }
}

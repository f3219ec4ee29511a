/*
 * Holds process-wide disc-mode state read from a JSON settings file in the application's base
 * directory. Trim must succeed before Current is set; gem then resolves the image folder from
 * Current, relative to the settings file's directory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Resources;

namespace Dialogs;

/// <summary>
/// Disc-mode (CD/USB viewer) state for the process, not licensing: App.OnStartup calls Trim, which
/// alone sets it, and nothing here resets it. The settings file is the one ViewerExporter writes.
/// </summary>
internal static class LicenseManager
{
    public static bool IsActive { get; private set; }

    public static ra? Current { get; private set; }

    /// <summary>
    /// Trailing separators are trimmed because AppContext.BaseDirectory normally ends with one.
    /// </summary>
    public static string AppDirectory =>
        AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    public static string ConfigPath => Path.Combine(AppDirectory, StringTable.obv());

    public static string ConfigDirectory => Path.GetDirectoryName(ConfigPath) ?? AppDirectory;

    /// <summary>실행 폴더의 뷰어 설정 파일을 읽어 디스크 모드를 켠다.</summary>
    public static bool Trim()
    {
        // Every failure, including a missing file, malformed JSON or a read error, returns false
        // and leaves IsActive and Current as they were.
        try
        {
            if (!File.Exists(ConfigPath))
            {
                return false;
            }

            // Default options match property names case-sensitively against the attributed names.
            // Properties absent from the JSON keep their initialiser values, so a file without
            // Mode passes the check below.
            var settings = JsonSerializer.Deserialize<ra>(File.ReadAllText(ConfigPath), (JsonSerializerOptions?)null);
            if (settings == null)
            {
                return false;
            }

            if (!string.Equals(settings.Mode, StringTable.ocb(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            Current = settings;
            IsActive = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static string? gem()
    {
        if (Current == null)
        {
            return null;
        }

        // An empty or whitespace DicomFolder falls back to the class default. A relative value is
        // resolved against ConfigDirectory and normalised, and a folder that does not exist yields
        // null, the same as having no settings.
        var folder = string.IsNullOrWhiteSpace(Current.DicomFolder) ? StringTable.obr() : Current.DicomFolder;
        var fullPath = Path.IsPathRooted(folder)
            ? folder
            : Path.GetFullPath(Path.Combine(ConfigDirectory, folder));
        if (!Directory.Exists(fullPath))
        {
            return null;
        }

        return fullPath;
    }

    public sealed class ra
    {
        [JsonPropertyName("Mode")]
        public string Mode { get; set; } = StringTable.ocb();

        [JsonPropertyName("DicomFolder")]
        public string DicomFolder { get; set; } = StringTable.obr();

        [JsonPropertyName("PatientName")]
        public string PatientName { get; set; } = StringTable.GetString15();

        [JsonPropertyName("PatientId")]
        public string PatientId { get; set; } = StringTable.GetString15();

        [JsonPropertyName("StudyDate")]
        public string StudyDate { get; set; } = StringTable.GetString15();

        [JsonPropertyName("AllowOpenOther")]
        public bool AllowOpenOther { get; set; }
    }
}

/*
 * Stores one machine-wide switch, ForcePacsSave, as indented JSON in a file under the common
 * application data folder, so every user of the machine shares it. The getter rereads the file on
 * each access, and SavePacsSaveSetting rewrites the whole file and then writes a diagnostic log
 * entry.
 */
using Dialogs;
using Resources;

namespace Imaging;

internal sealed class PacsSaveSettings
{
    public bool ForcePacsSave { get; set; }
}

internal static class PacsSaveStore
{
    static string FilePath => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.CommonApplicationData), StringTable.GetString126(), StringTable.pew());

    public static bool ForcePacsSave
    {
        get
        {
            try
            {
                // A missing file, an unreadable file, invalid JSON or a JSON null all read as
                // false.
                return File.Exists(FilePath)
                    && System.Text.Json.JsonSerializer.Deserialize<PacsSaveSettings>(File.ReadAllText(FilePath))
                        ?.ForcePacsSave == true;
            }
            catch { return false; }
        }
    }

    public static void SavePacsSaveSetting(bool value)
    {
        // Unlike the getter, errors from creating the folder or writing the file reach the caller;
        // only the logging step below is guarded.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, System.Text.Json.JsonSerializer.Serialize(
            new PacsSaveSettings { ForcePacsSave = value },
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

        try
        {
            DiagnosticLog.WriteLog(StringTable.pex(),
                value ? Localizer.Choose(StringTable.pfa(), StringTable.pfb())
                      : Localizer.Choose(StringTable.pey(), StringTable.pez()));
        }
        catch { }
    }
}

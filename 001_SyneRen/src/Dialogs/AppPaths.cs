namespace Dialogs;

/// <summary>The application's folders.</summary>
internal static class AppPaths
{
    /// <summary>The application's local data folder (cache, licence, logs live under it).</summary>
    public static string RootDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.GetString126());

    /// <summary>
    /// Writes the study's stored report (shots, views, key images) as JSON into the local data
    /// folder, named after the study UID, and returns the file's path.
    /// </summary>
    public static string ExportStudy(Imaging.StudyViewModel study, Imaging.Report report)
    {
        Directory.CreateDirectory(RootDir);
        string path = Path.Combine(RootDir, study.StudyInstanceUid + ".json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(report));
        return path;
    }
}

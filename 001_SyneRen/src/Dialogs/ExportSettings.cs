/*
 * Persists a list of named folder entries as indented JSON in a file under the application-data
 * folder. Load returns an empty catalog when the file is absent or cannot be read or parsed, and
 * Save creates the folder before writing and ignores any error.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Dialogs;

internal sealed class FolderEntry
{
    public string Name { get; set; } = Resources.StringTable.GetString15();
    public string IdPrefix { get; set; } = Resources.StringTable.GetString15();
}

internal sealed class FolderCatalog
{
    public List<FolderEntry> Folders { get; set; } = new();

    private static string GetFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Resources.StringTable.GetString126(), Resources.StringTable.GetFoldersFileName());

    public static FolderCatalog Load()
    {
        try
        {
            // If the file holds the JSON literal null, deserialization gives null, so a new empty
            // catalog is returned in its place.
            if (File.Exists(GetFilePath()))
                return System.Text.Json.JsonSerializer.Deserialize<FolderCatalog>(
                    File.ReadAllText(GetFilePath())) ?? new FolderCatalog();
        }
        catch
        {
        }
        return new FolderCatalog();
    }

    public void Save()
    {
        try
        {
            // WriteAllText does not create missing directories, so the folder is created first.
            Directory.CreateDirectory(Path.GetDirectoryName(GetFilePath())!);
            File.WriteAllText(GetFilePath(), System.Text.Json.JsonSerializer.Serialize(this,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}

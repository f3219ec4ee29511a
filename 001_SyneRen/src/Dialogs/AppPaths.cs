namespace Dialogs;

/// <summary>The application's folders.</summary>
internal static class AppPaths
{
    /// <summary>The application's local data folder (cache, licence, logs live under it).</summary>
    public static string RootDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.GetString126());
}

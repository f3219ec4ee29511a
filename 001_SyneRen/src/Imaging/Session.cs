using SyneRen;
using System;
using System.IO;

namespace Imaging;

/// <summary>
/// Where the signed-in user's private data lives: a per-user folder under
/// the local application data folder.
/// </summary>
internal static class Session
{
    /// <summary>The current user's id, or null when nobody is signed in.</summary>
    public static string? CurrentId { get; private set; }

    /// <summary>Whether the current user is an administrator.</summary>
    public static bool IsAdmin { get; private set; }

    /// <summary>True once somebody has signed in.</summary>
    public static bool SignedIn => CurrentId is not null;

    public static void SignIn(string id, bool isAdmin)
    {
        // The id is stored exactly as given and becomes part of ProfileDir.
        CurrentId = id;
        IsAdmin   = isAdmin;
    }

    /// <summary>
    /// The signed-in user's profile folder, or null when nobody is signed in.
    /// </summary>
    public static string? ProfileDir =>
        CurrentId is null ? null
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                       AppSettings.AppFolder, AppSettings.UsersFolderName, CurrentId.ToLowerInvariant());

    /// <summary>
    /// File that the current user should WRITE to: the same file name in the
    /// signed-in user's own folder, or the legacy path when nobody is signed in.
    /// </summary>
    public static string GetProfilePath(string legacyPath)
    {
        string? dir = ProfileDir;
        // Only the file name is kept. Any subfolders in the legacy path are not carried into the
        // profile folder.
        return dir is null ? legacyPath : Path.Combine(dir, Path.GetFileName(legacyPath));
    }

    /// <summary>
    /// File that the current user should READ: their profile copy if it exists,
    /// otherwise the legacy shared file.
    /// </summary>
    public static string ResolveProfileFile(string legacyPath)
    {
        string written = GetProfilePath(legacyPath);
        // A user keeps reading the shared file until their first write creates a profile copy.
        return File.Exists(written) ? written : legacyPath;
    }

    /// <summary>Removes a user's whole profile folder.</summary>
    public static void DeleteProfile(string id)
    {
        try
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                      AppSettings.AppFolder, AppSettings.UsersFolderName, id.ToLowerInvariant());
            // The recursive delete removes everything under the folder. Errors such as locked
            // files are swallowed, so part of the folder may remain.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
    }
}

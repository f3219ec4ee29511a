using System.IO;

namespace App.Dicom;

/// <summary>
/// Which account is currently signed in, and its per-account profile folder.
/// A small static holder: the signed-in account is a process-wide session fact.
/// </summary>
internal static class UserSession
{
    /// <summary>
    /// A null CurrentId means nobody is signed in. SignedIn and ProfileDir both depend on it.
    /// </summary>
    public static string? CurrentId { get; private set; }
    public static bool IsAdmin { get; private set; }
    public static bool SignedIn => CurrentId != null;

    public static void SetUser(string id, bool isAdmin)
    {
        CurrentId = id;
        IsAdmin = isAdmin;
    }

    /// <summary>
    /// The signed-in account's folder under local application data. Null when no one is signed in.
    /// </summary>
    public static string? ProfileDir => CurrentId == null
        ? null
        : Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            StringTable.GetStringSegment099(), StringTable.GetStringSegment340(), CurrentId.ToLowerInvariant());

    /// <summary>
    /// Places the file name of a path under the signed-in account's folder. With nobody signed in
    /// the path is left untouched.
    /// </summary>
    public static string GetProfilePath(string path) =>
        ProfileDir == null ? path : Path.Combine(ProfileDir, Path.GetFileName(path));

    /// <summary>
    /// The per-account path only if a file exists there; the given path otherwise.
    /// </summary>
    public static string ResolveLocalPath(string path)
    {
        // Only the file name is kept, so any folder in the given path is replaced by the account
        // folder.
        string scoped = GetProfilePath(path);
        return File.Exists(scoped) ? scoped : path;
    }

    /// <summary>
    /// Deletes an account's profile folder outright. Wrapped in a try so a stray file handle
    /// can't turn the deletion into a crash.
    /// </summary>
    public static void ClearProfileCache(string accountId)
    {
        try
        {
            // This builds the same folder as ProfileDir. Ids that differ only in case share one
            // folder because the id is lower-cased.
            string dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                StringTable.GetStringSegment099(), StringTable.GetStringSegment340(), accountId.ToLowerInvariant());
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
    }
}

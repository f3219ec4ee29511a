using SyneRen;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Imaging;

/// <summary>One sign-in account. The password is never stored — only a random
/// salt and the PBKDF2 hash derived from it.</summary>
internal sealed class User
{
    public string Id   { get; set; } = string.Empty;
    public string Salt { get; set; } = string.Empty;
    public string Hash { get; set; } = string.Empty;
    public bool IsAdmin { get; set; }
}

/// <summary>Local accounts for the pre-login screen.</summary>
internal sealed class UserStore
{
    public bool LoginEnabled { get; set; }
    public List<User> Users { get; set; } = new();
}

/// <summary>
/// Reads and writes the login database, and answers "is this id/password
/// allowed to sign in". Passwords are stored as salted PBKDF2-SHA256 hashes;
/// the salt is 16 random bytes, Base64-encoded.
/// </summary>
internal static class UserManager
{
    public const string AdminId       = "admin";
    public const string AdminName     = "admin";

    /// <summary>
    /// Every hash runs 100,000 PBKDF2 rounds. The count is not stored per user, so changing it
    /// makes every existing hash fail to verify.
    /// </summary>
    private const int Iterations = 100_000;

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        AppSettings.AppFolder,
        RemoteStoreSettings.ConfigFolder,
        RemoteStoreSettings.LoginFileName);

    /// <summary>Null when the file cannot be read —
    /// <see cref="LoadUsers"/> always reinstates the admin account on top of this.</summary>
    private static UserStore? ReadFile()
    {
        try { return ProtectedFileStore.LoadProtected<UserStore>(FilePath); }
        catch { return null; }
    }

    /// <summary>
    /// Loads the database, always guaranteeing that the built-in
    /// <see cref="AdminId"/>/<see cref="AdminName"/> account exists.
    /// </summary>
    public static UserStore LoadUsers()
    {
        // A missing or unreadable file gives an empty store with LoginEnabled false, plus the
        // admin added below.
        UserStore db = ReadFile() ?? new UserStore();
        db.Users ??= new List<User>();

        // Drop malformed entries.
        db.Users.RemoveAll(u => u is null || string.IsNullOrWhiteSpace(u.Id));

        User? admin = FindUser(db, AdminId);
        if (admin is null)
            db.Users.Insert(0, CreateUser(AdminId, AdminName, isAdmin: true));
        else
            admin.IsAdmin = true;                 // restore a demoted admin account

        return db;
    }

    public static void SaveUsers(UserStore db) =>
        ProtectedFileStore.SaveProtected(FilePath, db);

    /// <summary>True when the configured login database enforces sign-in.</summary>
    public static bool LoginEnabled
    {
        // Each read reloads the file, and any failure reports sign-in as disabled.
        get { try { return LoadUsers().LoginEnabled; } catch { return false; } }
    }

    public static User? FindUser(UserStore db, string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return null;
        // The query is trimmed and matched ignoring case, so "Admin " finds "admin". If two ids
        // differ only in case, the first one in list order wins.
        return db.Users.FirstOrDefault(u => string.Equals(u.Id, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Letters and digits, plus '-', '.' and '_', not made of dots only,
    /// 32 characters maximum.
    /// </summary>
    public static bool IsValidUserName(string? id)
    {
        id = (id ?? string.Empty).Trim();
        if (id.Length is < 1 or > 32) return false;
        // An id made only of dots passes the character check below, so it has to be rejected here.
        if (id.Trim('.').Length == 0) return false;    // all dots: "." / ".." / "..."
        return id.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '_');
    }

    public static User CreateUser(string id, string password, bool isAdmin)
    {
        var user = new User { Id = id.Trim(), IsAdmin = isAdmin };
        SetPassword(user, password);
        return user;
    }

    /// <summary>Re-hashes <paramref name="user"/> against a fresh random salt.</summary>
    public static void SetPassword(User user, string password)
    {
        // A fresh salt on every change means two users with the same password get different
        // hashes.
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        user.Salt = Convert.ToBase64String(salt);
        user.Hash = Convert.ToBase64String(Hash(password, salt));
    }

    public static bool VerifyPassword(User user, string password)
    {
        try
        {
            // Damaged Base64 in Salt or Hash throws, and the catch below turns it into a failed
            // sign-in.
            byte[] salt     = Convert.FromBase64String(user.Salt);
            byte[] expected = Convert.FromBase64String(user.Hash);
            // The comparison takes the same time however many leading bytes match. A stored hash
            // of a different length gives false.
            return CryptographicOperations.FixedTimeEquals(Hash(password, salt), expected);
        }
        catch { return false; }
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? string.Empty),
                                  salt, Iterations, HashAlgorithmName.SHA256, 32);
}

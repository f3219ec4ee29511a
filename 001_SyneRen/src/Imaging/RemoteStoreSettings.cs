namespace Imaging;

/// <summary>Where the user database (LoginDatabase) is kept under the application folder.</summary>
internal static class RemoteStoreSettings
{
    public const string ConfigFolder = "Config";

    public const string LoginFileName = "users.dat";
}

namespace SyneRen.Services;

/// <summary>
/// Where the running copy is installed, which decides how AppUpdater starts the installer: for
/// all users (needs elevation) or for the current user only.
/// </summary>
internal enum InstallScope
{
    PerUser,
    PerMachine,
}

using System.Runtime.CompilerServices;

namespace SyneRen.Tests;

/// <summary>
/// Points the per-user folders (ApplicationData, LocalApplicationData) of the whole test run at a
/// fresh temporary folder, so tests never read or write the real profile.
/// </summary>
internal static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "syneren-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
    }
}

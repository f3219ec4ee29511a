using System.Diagnostics;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Runs the built 003 launcher under Mono the way a CD/USB export lays it out: the launcher at the
/// root, the viewer in Program. Mono must be installed (.ci/run does it); without it the test fails.
/// </summary>
public class CdLauncherTests
{
#if DEBUG
    private const string Configuration = "Debug";
#else
    private const string Configuration = "Release";
#endif

    [Fact]
    public void LauncherStartsViewerInProgramFolderAndExitsZero()
    {
        var repo = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(repo.FullName, "SyneRen.sln")))
        {
            repo = repo.Parent ?? throw new InvalidOperationException("SyneRen.sln not found above " + AppContext.BaseDirectory);
        }

        var launcher = Path.Combine(repo.FullName, "003_VetSliceCdLauncher", "bin", Configuration, "net48", "VetSliceCdLauncher.exe");
        var root = Directory.CreateTempSubdirectory("cdlauncher").FullName;
        try
        {
            File.Copy(launcher, Path.Combine(root, "VetSliceCdLauncher.exe"));
            var program = Directory.CreateDirectory(Path.Combine(root, "Program")).FullName;
            // The viewer stand-in is a shell script that writes the folder it was started in.
            var viewer = Path.Combine(program, "VetSliceCdViewer.exe");
            var record = Path.Combine(root, "ran-in.txt");
            File.WriteAllText(viewer, "#!/bin/sh\npwd > \"" + record + ".part\" && mv \"" + record + ".part\" \"" + record + "\"\n");
            File.SetUnixFileMode(viewer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

            var start = new ProcessStartInfo("mono") { WorkingDirectory = root, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(root, "VetSliceCdLauncher.exe"));
            using var mono = Process.Start(start)!;
            Assert.True(mono.WaitForExit(60_000), "launcher did not exit");
            Assert.Equal(0, mono.ExitCode);

            // The launcher returns without waiting for the viewer, so wait for its record.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!File.Exists(record) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }

            Assert.True(File.Exists(record), "viewer was not started");
            Assert.Equal(program, File.ReadAllText(record).Trim());
        }
        finally
        {
            Directory.Delete(root, true);
        }
    }
}

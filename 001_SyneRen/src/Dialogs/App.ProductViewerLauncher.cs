/*
 * Builds a self-contained export folder: the studies' DICOM files go into a subfolder, a viewer
 * program found on disk is copied beside them, and settings, a readme and sometimes a start file
 * are written. ExportSeriesAsync drives the whole sequence and returns the name of the file to
 * open. FindViewerFolder decides which viewer installation is used, CopyViewerFiles and
 * CopyDirectory copy it, and IsViewerFolder is the test that both the search and its fallback rely
 * on. When a launcher sits in the viewer folder, the viewer goes into its own subfolder and the
 * launcher becomes the start file.
 */
using System.IO;
using System.Text.Json;
using System.Reflection;
using Imaging;
using Resources;

namespace Dialogs;

internal static class ViewerExporter
{
    public const string ViewerExecutableName = "VetSliceCdViewer.exe";
    private const string RuntimeFolderName = "CdViewerRuntime";
    public const string ProgramFolderName = "Program";
    private const string LauncherExecutableName = "VetSliceCdLauncher.exe";
    public static readonly string ViewerFolderName = Localizer.Choose(StringTable.obz(), StringTable.oca());
    /// <summary>
    /// Throws before touching the disk when the folder is blank or there are no studies, and throws
    /// after creating folders when none of the instance files exist. Cancellation is checked before
    /// each DICOM copy and passed to the background copies, so a cancelled export leaves a partly
    /// filled folder.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> ExportSeriesAsync(string outputFolder, System.Collections.Generic.IReadOnlyList<StudyViewModel> studies, System.IProgress<string> progress = null, System.Threading.CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            throw new ArgumentException(Localizer.Choose(StringTable.rbb(), StringTable.rbc()));
        }

        if (studies == null || studies.Count == 0)
        {
            throw new InvalidOperationException(Localizer.Choose(StringTable.ocz(), StringTable.oda()));
        }

        Directory.CreateDirectory(outputFolder);
        var dicomFolder = Path.Combine(outputFolder, StringTable.obr());
        Directory.CreateDirectory(dicomFolder);
        progress?.Report(Localizer.Choose(StringTable.rbd(), StringTable.rbe()));
        // Instances whose file no longer exists are dropped, and a path reached through two series
        // or studies is copied once, compared case-insensitively.
        var files = studies.SelectMany(study => study.Series).SelectMany(series => series.Instances).Select(instance => instance.FilePath).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (files.Count == 0)
        {
            throw new InvalidOperationException(Localizer.Choose(StringTable.rbf(), StringTable.rbg()));
        }

        var copied = 0;
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourcePath in files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // copied counts files started, so progress appears at the 20th, 40th and later files,
            // and the fallback name below uses this position.
            copied++;
            if (copied % 20 == 0)
            {
                progress?.Report(Localizer.Choose(StringTable.rbh() + copied + StringTable.GetString252() + files.Count, StringTable.rbi() + copied + StringTable.GetString252() + files.Count));
            }

            var fileName = Path.GetFileName(sourcePath);
            // A path ending in a separator has no file name, so one is built from the running
            // count formatted with a string-table pattern.
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = StringTable.rbj() + copied.ToString(StringTable.odb()) + StringTable.osi();
            }

            var targetName = fileName;
            var suffix = 1;
            // Files from different folders can share a name. For example, a second IM1.dcm becomes
            // IM1, then the string-table separator, then 1, then .dcm; the suffix keeps rising
            // until the set accepts the name.
            while (!usedNames.Add(targetName))
            {
                targetName = Path.GetFileNameWithoutExtension(fileName) + StringTable.ltv() + suffix + Path.GetExtension(fileName);
                suffix++;
            }

            var targetPath = Path.Combine(dicomFolder, targetName);
            // Each copy runs on the thread pool and overwrites any target left by an earlier
            // export.
            await System.Threading.Tasks.Task.Run(() => File.Copy(sourcePath, targetPath, true), cancellationToken);
        }

        progress?.Report(Localizer.Choose(StringTable.rbk(), StringTable.rbl()));
        // The viewer is looked up only after all DICOM files are copied, so a missing viewer
        // throws with those copies already on disk.
        var viewerFolder = FindViewerFolder() ?? throw new InvalidOperationException(Localizer.Choose(StringTable.rbm(), StringTable.rbn()) + Localizer.Choose(StringTable.rbo(), StringTable.rbp()) + Localizer.Choose(StringTable.rbq(), StringTable.rbr()) + Localizer.Choose(StringTable.rbs(), StringTable.rbt()));
        var launcherPath = Path.Combine(viewerFolder, StringTable.rbu());
        var hasLauncher = File.Exists(launcherPath);
        // With a launcher, the viewer is isolated in a subfolder, and the launcher is copied to
        // the output root under the localized viewer folder name, which then serves as the start
        // file.
        var targetFolder = hasLauncher ? Path.Combine(outputFolder, StringTable.rbv()) : outputFolder;
        Directory.CreateDirectory(targetFolder);
        await System.Threading.Tasks.Task.Run(() => CopyViewerFiles(viewerFolder, targetFolder, cancellationToken), cancellationToken);
        if (hasLauncher)
        {
            File.Copy(launcherPath, Path.Combine(outputFolder, ViewerFolderName), true);
        }

        var startFile = hasLauncher ? ViewerFolderName : StringTable.obq();
        // Only the first study supplies patient details, even when several studies were exported;
        // missing values become the string-table default, so the JSON holds no nulls.
        var study = studies[0];
        var settings = new LicenseManager.ra
        {
            Mode = StringTable.ocb(),
            DicomFolder = hasLauncher ? StringTable.rbw() : StringTable.obr(),
            PatientName = study.PatientName ?? StringTable.GetString15(),
            PatientId = study.PatientId ?? StringTable.GetString15(),
            StudyDate = study.StudyDate ?? StringTable.GetString15(),
            AllowOpenOther = false
        };
        // This settings file name is the one CopyViewerFiles skips, so a settings file in the
        // source viewer folder never overwrites this one.
        File.WriteAllText(Path.Combine(targetFolder, StringTable.obv()), JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }), System.Text.Encoding.UTF8);
        var readme = new System.Text.StringBuilder();
        readme.AppendLine(Localizer.Choose(StringTable.rbx(), StringTable.rby()));
        readme.AppendLine(StringTable.rbz());
        readme.AppendLine();
        readme.AppendLine(Localizer.Choose(StringTable.rca() + startFile + StringTable.rcb(), StringTable.rcc() + startFile + StringTable.GetString198()));
        readme.AppendLine(Localizer.Choose(StringTable.rcd(), StringTable.rce()));
        readme.AppendLine(Localizer.Choose(StringTable.rcf(), StringTable.rcg()));
        readme.AppendLine();
        // Unlike the settings, the readme uses the raw study fields, so a null value leaves its
        // label with nothing after it.
        readme.AppendLine(Localizer.Choose(StringTable.lmy() + study.PatientName, StringTable.lmz() + study.PatientName));
        readme.AppendLine(StringTable.rch() + study.PatientId);
        readme.AppendLine(Localizer.Choose(StringTable.rci() + study.StudyDate, StringTable.rcj() + study.StudyDate));
        readme.AppendLine(Localizer.Choose(StringTable.rck() + files.Count, StringTable.rcl() + files.Count));
        readme.AppendLine();
        readme.AppendLine(Localizer.Choose(StringTable.rcm(), StringTable.rcn()));
        readme.AppendLine(StringTable.rco());
        File.WriteAllText(Path.Combine(outputFolder, Localizer.Choose(StringTable.rcp(), StringTable.rcq())), readme.ToString(), System.Text.Encoding.UTF8);
        // Without a launcher, a fixed ASCII text file from the string table is written to the
        // output root as well.
        if (!hasLauncher)
        {
            File.WriteAllText(Path.Combine(outputFolder, Localizer.Choose(StringTable.rcr(), StringTable.rcs())), StringTable.rct(), System.Text.Encoding.ASCII);
        }

        progress?.Report(Localizer.Choose(StringTable.rcu() + files.Count + StringTable.rcv() + outputFolder, StringTable.rcw() + files.Count + StringTable.rcx() + outputFolder));
        return startFile;
    }
    private static string FindViewerFolder()
    {
        var folders = new List<string>();
        // Normalizes each path to a full path and keeps only its first occurrence, compared
        // case-insensitively; blank or unresolvable paths are ignored. The resulting list order is
        // the search priority.
        void AddFolder(string path)
        {
            var fullPath = path;
            if (string.IsNullOrWhiteSpace(fullPath))
            {
                return;
            }

            try
            {
                fullPath = Path.GetFullPath(fullPath.Trim());
            }
            catch
            {
                return;
            }

            if (!folders.Exists(folder => string.Equals(folder, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                folders.Add(fullPath);
            }
        }

        AddFolder(LicenseManager.AppDirectory);
        AddFolder(AppContext.BaseDirectory);
        AddFolder(Environment.CurrentDirectory);
        // Assembly.Location can be empty, for example in a single-file app, hence the check before
        // taking its directory.
        try
        {
            var assemblyPath = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(assemblyPath))
            {
                AddFolder(Path.GetDirectoryName(assemblyPath));
            }
        }
        catch
        {
        }

        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
            {
                AddFolder(Path.GetDirectoryName(processPath));
            }
        }
        catch
        {
        }

        // ToArray snapshots the list, because AddFolder appends to it inside the loop. Depth 0 is
        // the folder itself and is already present, so at most seven ancestors are added per
        // folder, fewer when the root is reached.
        foreach (var folder in folders.ToArray())
        {
            var directory = new DirectoryInfo(folder);
            for (var depth = 0; depth < 8 && directory != null; depth++, directory = directory.Parent)
            {
                AddFolder(directory.FullName);
            }
        }

        // For each folder, candidates come in this order: a named subfolder, the folder itself,
        // then two build-output layouts for each of two configuration names. The first candidate
        // that passes IsViewerFolder wins, so earlier folders and earlier layouts take precedence.
        var candidates = new List<string>();
        foreach (var folder in folders)
        {
            candidates.Add(Path.Combine(folder, StringTable.obi()));
            candidates.Add(folder);
            foreach (var configuration in new[] { StringTable.obk(), StringTable.nns() })
            {
                candidates.Add(Path.Combine(folder, StringTable.obl(), StringTable.obm(), configuration, StringTable.obn()));
                candidates.Add(Path.Combine(folder, StringTable.obm(), configuration, StringTable.obn(), StringTable.obi()));
            }
        }

        foreach (var candidate in candidates)
        {
            if (IsViewerFolder(candidate))
            {
                return candidate;
            }
        }

        // Fallback: a recursive file search under each folder, skipping folders with either of two
        // string-table names. It returns the first matching file's directory that passes
        // IsViewerFolder; an enumeration error ends the search in that folder only.
        foreach (var folder in folders)
        {
            try
            {
                if (!Directory.Exists(folder))
                {
                    continue;
                }

                var folderName = Path.GetFileName(folder);
                if (string.Equals(folderName, StringTable.obo(), StringComparison.OrdinalIgnoreCase) || string.Equals(folderName, StringTable.obp(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(folder, StringTable.obq(), SearchOption.AllDirectories))
                {
                    var directory = Path.GetDirectoryName(file);
                    if (IsViewerFolder(directory))
                    {
                        return directory;
                    }
                }
            }
            catch
            {
            }
        }

        // Null here makes ExportSeriesAsync throw its viewer-not-found error.
        return null;
    }
    /// <summary>
    /// Copies top-level files except the settings file, names with one string-table suffix and
    /// names with either of two prefixes, then copies each subdirectory not in the excluded set.
    /// The DICOM folder name is excluded, so a folder of that name inside the viewer is never
    /// merged into the exported DICOM folder.
    /// </summary>
    private static void CopyViewerFiles(string viewerFolder, string targetFolder, System.Threading.CancellationToken cancellationToken)
    {
        var excluded = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { StringTable.obr(), StringTable.obs(), StringTable.obt(), StringTable.obu() };
        foreach (var file in Directory.EnumerateFiles(viewerFolder, StringTable.GetString251(), SearchOption.TopDirectoryOnly))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file);
            if (name.Equals(StringTable.obv(), StringComparison.OrdinalIgnoreCase) || name.EndsWith(StringTable.obw(), StringComparison.OrdinalIgnoreCase) || name.StartsWith(StringTable.obx(), StringComparison.OrdinalIgnoreCase) || name.StartsWith(StringTable.oby(), StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            File.Copy(file, Path.Combine(targetFolder, name), true);
        }

        foreach (var directory in Directory.EnumerateDirectories(viewerFolder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            if (!excluded.Contains(name) && !name.Equals(StringTable.obr(), StringComparison.OrdinalIgnoreCase))
            {
                CopyDirectory(directory, Path.Combine(targetFolder, name), cancellationToken);
            }
        }
    }
    /// <summary>
    /// Recursively mirrors a tree and overwrites existing files. Cancellation is checked only
    /// before each file, so a cancel takes effect between files, not inside a copy.
    /// </summary>
    private static void CopyDirectory(string sourceFolder, string targetFolder, System.Threading.CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(targetFolder);
        foreach (var f in Directory.EnumerateFiles(sourceFolder))
        {
            cancellationToken.ThrowIfCancellationRequested();
            File.Copy(f, Path.Combine(targetFolder, Path.GetFileName(f)), true);
        }

        foreach (var f in Directory.EnumerateDirectories(sourceFolder))
        {
            CopyDirectory(f, Path.Combine(targetFolder, Path.GetFileName(f)), cancellationToken);
        }
    }
    /// <summary>
    /// The marker file is the same name used as the start file when there is no launcher; a null or
    /// empty path yields false rather than throwing.
    /// </summary>
    internal static bool IsViewerFolder(string folder) => !string.IsNullOrEmpty(folder) && Directory.Exists(folder) && File.Exists(Path.Combine(folder, StringTable.obq()));
}

/*
 * Builds a self-contained disc folder from patient studies. The image files are copied into a
 * subfolder, then a viewer runtime found on the local machine is copied beside them, and a JSON
 * settings file and a readme are written last. ExportToDiscAsync drives the whole export:
 * FindViewerRuntimeFolder locates the runtime, CopyRuntime copies its top level with exclusions,
 * and CopyDirectory copies each subfolder it keeps. IsViewerFolder is the one test for a usable
 * runtime folder and is shared by both search passes. Progress text goes to the optional
 * IProgress, and the cancellation token is checked between file copies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using App.Core;
using Strings = Resources.Strings;

namespace App.Dialogs;

internal static class Launcher
{
    public const string ViewerExecutableName = "ZalvoDexCdViewer.exe";
    private const string RuntimeFolderName = "CdViewerRuntime";
    public const string ProgramTypeName = "Program";
    private const string LauncherExecutableName = "ZalvoDexCdLauncher.exe";

    /// <summary>
    /// Computed once when the class is first used. It names the launcher copy placed at the output
    /// root and becomes the returned entry name whenever the runtime folder holds a launcher.
    /// </summary>
    public static readonly string ViewerCopyFileName = Picker.Pick(Strings.oyw(), Strings.oyx());

    /// <summary>선택한 검사의 영상과 뷰어 런타임을 디스크용 폴더에 만든다. 실행할 파일 이름을 돌려준다.</summary>
    public static async Task<string> ExportToDiscAsync(
        string outputFolder,
        IReadOnlyList<PatientStudy> studies,
        IProgress<string>? progress = null,
        CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(outputFolder))
        {
            throw new ArgumentException(Picker.Pick(Strings.sls(), Strings.slt()));
        }

        if (studies == null || studies.Count == 0)
        {
            throw new InvalidOperationException(Picker.Pick(Strings.ozx(), Strings.ozy()));
        }

        // CreateDirectory does nothing for folders that already exist, so exporting into an
        // existing folder merges with its contents and overwrites same-named files.
        Directory.CreateDirectory(outputFolder);
        var dicomFolder = Path.Combine(outputFolder, Strings.oyo());
        Directory.CreateDirectory(dicomFolder);
        progress?.Report(Picker.Pick(Strings.slu(), Strings.slv()));

        // Flattens every instance of every series of every study into source paths. Paths whose
        // file no longer exists are dropped, and duplicates are removed ignoring case, so a file
        // referenced by two studies is copied only once.
        var files = studies
            .SelectMany(study => study.Series)
            .SelectMany(series => series.Instances)
            .Select(instance => instance.FilePath)
            .Where(File.Exists)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Reached when none of the referenced files exists on disk, even if the studies list
        // instances.
        if (files.Count == 0)
        {
            throw new InvalidOperationException(Picker.Pick(Strings.slw(), Strings.slx()));
        }

        var index = 0;
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var sourceFile in files)
        {
            // Cancellation is honoured between files; a copy already started by Task.Run runs to
            // completion.
            token.ThrowIfCancellationRequested();
            index++;
            // Progress is reported only on every 20th file, so 45 files report at 20 and 40, and
            // exports under 20 files show no count message.
            if (index % 20 == 0)
            {
                progress?.Report(Picker.Pick(
                    $"{Strings.sly()}{index}{Strings.ltq()}{files.Count}",
                    $"{Strings.slz()}{index}{Strings.ltq()}{files.Count}"));
            }

            var name = Path.GetFileName(sourceFile);
            // A path with no file-name part gets a generated name built from the running index,
            // formatted with the string-table format.
            if (string.IsNullOrEmpty(name))
            {
                name = $"{Strings.sma()}{index.ToString(Strings.ozz())}{Strings.qax()}";
            }

            var uniqueName = name;
            var suffix = 1;
            // HashSet.Add returns false for a name already taken, ignoring case, and the suffix
            // then counts up from 1 for this file. For example, a third file named IM1.dcm tries
            // IM1.dcm, then the name with suffix 1, then suffix 2, which is kept.
            while (!usedNames.Add(uniqueName))
            {
                uniqueName = $"{Path.GetFileNameWithoutExtension(name)}{Strings.mlm()}{suffix}{Path.GetExtension(name)}";
                suffix++;
            }

            var destinationFile = Path.Combine(dicomFolder, uniqueName);
            // Overwrites any same-named file left in the image folder by an earlier export.
            await Task.Run(() => File.Copy(sourceFile, destinationFile, true), token);
        }

        progress?.Report(Picker.Pick(Strings.smb(), Strings.smc()));

        // Without a runtime the export fails here, after the images have already been copied into
        // the output folder.
        var runtimeFolder = FindViewerRuntimeFolder() ?? throw new InvalidOperationException(string.Concat(
            Picker.Pick(Strings.smd(), Strings.sme()),
            Picker.Pick(Strings.smf(), Strings.smg()),
            Picker.Pick(Strings.smh(), Strings.smi()),
            Picker.Pick(Strings.smj(), Strings.smk())));

        // When the runtime folder holds the launcher file, the runtime goes into a subfolder and
        // only the launcher copy sits at the output root. Otherwise the runtime is copied straight
        // into the output folder next to the images.
        var launcherPath = Path.Combine(runtimeFolder, Strings.sml());
        var hasLauncher = File.Exists(launcherPath);
        var targetFolder = hasLauncher ? Path.Combine(outputFolder, Strings.smm()) : outputFolder;
        Directory.CreateDirectory(targetFolder);

        await Task.Run(() => CopyRuntime(runtimeFolder, targetFolder, token), token);

        if (hasLauncher)
        {
            File.Copy(launcherPath, Path.Combine(outputFolder, ViewerCopyFileName), true);
        }

        // The returned name is either the launcher copy or the viewer executable named by
        // Strings.oyn(), the same file IsViewerFolder requires.
        var entryName = hasLauncher ? ViewerCopyFileName : Strings.oyn();
        // Only the first study supplies patient details to both the settings and the readme, even
        // when several studies are exported.
        var study = studies[0];

        // Missing patient fields fall back to one string-table value here, while the readme below
        // concatenates them as they are, where null becomes empty text. DicomFolder differs by
        // layout because with a launcher the settings file sits in a subfolder that is a sibling
        // of the image folder.
        var settings = new ViewerState.ViewerSettings
        {
            Mode = Strings.oyy(),
            DicomFolder = hasLauncher ? Strings.smn() : Strings.oyo(),
            PatientName = study.PatientName ?? Strings.lkn(),
            PatientId = study.PatientId ?? Strings.lkn(),
            StudyDate = study.StudyDate ?? Strings.lkn(),
            AllowOpenOther = false
        };
        // CopyRuntime skips any runtime file with this name, so the settings file in targetFolder
        // is always the one written here.
        File.WriteAllText(
            Path.Combine(targetFolder, Strings.oys()),
            JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }),
            Encoding.UTF8);

        // The readme goes to the output root and names entryName, so its instructions point at
        // whichever file the chosen layout made runnable. It also reports the copied file count.
        var readme = new StringBuilder();
        readme.AppendLine(Picker.Pick(Strings.smo(), Strings.smp()));
        readme.AppendLine(Strings.smq());
        readme.AppendLine();
        readme.AppendLine(Picker.Pick(
            string.Concat(Strings.smr(), entryName, Strings.sms()),
            string.Concat(Strings.smt(), entryName, Strings.lro())));
        readme.AppendLine(Picker.Pick(Strings.smu(), Strings.smv()));
        readme.AppendLine(Picker.Pick(Strings.smw(), Strings.smx()));
        readme.AppendLine();
        readme.AppendLine(Picker.Pick(
            string.Concat(Strings.mec(), study.PatientName),
            string.Concat(Strings.med(), study.PatientName)));
        readme.AppendLine($"{Strings.smy()}{study.PatientId}");
        readme.AppendLine(Picker.Pick(
            string.Concat(Strings.smz(), study.StudyDate),
            string.Concat(Strings.sna(), study.StudyDate)));
        readme.AppendLine(Picker.Pick(
            $"{Strings.snb()}{files.Count}",
            $"{Strings.snc()}{files.Count}"));
        readme.AppendLine();
        readme.AppendLine(Picker.Pick(Strings.snd(), Strings.sne()));
        readme.AppendLine(Strings.snf());
        File.WriteAllText(
            Path.Combine(outputFolder, Picker.Pick(Strings.sng(), Strings.snh())),
            readme.ToString(),
            Encoding.UTF8);

        // Only the layout without a launcher gets this extra fixed-content file, written as ASCII.
        if (!hasLauncher)
        {
            File.WriteAllText(
                Path.Combine(outputFolder, Picker.Pick(Strings.sni(), Strings.snj())),
                Strings.snk(),
                Encoding.ASCII);
        }

        progress?.Report(Picker.Pick(
            $"{Strings.snl()}{files.Count}{Strings.snm()}{outputFolder}",
            $"{Strings.snn()}{files.Count}{Strings.sno()}{outputFolder}"));

        return entryName;
    }

    /// <summary>
    /// Returns the first folder that passes IsViewerFolder, or null. Roots come from the app, base,
    /// current, assembly and process directories plus up to seven ancestors of each. Fixed
    /// candidate layouts are checked for every root before any recursive search, so a candidate
    /// match always wins over a deep one.
    /// </summary>
    private static string? FindViewerRuntimeFolder()
    {
        var roots = new List<string>();

        // Normalises each path to a full path and keeps only its first occurrence, comparing
        // without case. Blank input or a path GetFullPath rejects is silently dropped. Insertion
        // order is also the search order.
        void AddRoot(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            string fullPath;
            try
            {
                fullPath = Path.GetFullPath(path.Trim());
            }
            catch
            {
                return;
            }

            if (!roots.Exists(existing => string.Equals(existing, fullPath, StringComparison.OrdinalIgnoreCase)))
            {
                roots.Add(fullPath);
            }
        }

        AddRoot(ViewerState.AppDirectory);
        AddRoot(AppContext.BaseDirectory);
        AddRoot(Environment.CurrentDirectory);

        try
        {
            var location = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(location))
            {
                AddRoot(Path.GetDirectoryName(location));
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
                AddRoot(Path.GetDirectoryName(processPath));
            }
        }
        catch
        {
        }

        // A snapshot is iterated because AddRoot appends to roots during the loop. Depth 0 re-adds
        // the root itself as a duplicate, so each root contributes at most seven ancestors; the
        // walk stops early at the drive root, where Parent is null.
        foreach (var root in roots.ToArray())
        {
            var directory = new DirectoryInfo(root);
            for (var depth = 0; depth < 8 && directory != null; depth++, directory = directory.Parent)
            {
                AddRoot(directory.FullName);
            }
        }

        // Each root yields two direct candidates plus two nested layouts for each of the two
        // configuration names, six in all, kept in root order.
        var candidates = new List<string>();
        foreach (var root in roots)
        {
            candidates.Add(Path.Combine(root, Strings.oyg()));
            candidates.Add(root);
            foreach (var configuration in new[] { Strings.oyh(), Strings.ojr() })
            {
                candidates.Add(Path.Combine(root, Strings.oyi(), Strings.oyj(), configuration, Strings.oyk()));
                candidates.Add(Path.Combine(root, Strings.oyj(), configuration, Strings.oyk(), Strings.oyg()));
            }
        }

        foreach (var candidate in candidates)
        {
            if (IsViewerFolder(candidate))
            {
                return candidate;
            }
        }

        // Fallback pass: recursively searches every existing root for the viewer executable,
        // skipping roots whose own folder name matches either excluded name. Any exception, such
        // as an unreadable subfolder, abandons only that root.
        foreach (var root in roots)
        {
            try
            {
                if (!Directory.Exists(root))
                {
                    continue;
                }

                var folderName = Path.GetFileName(root);
                if (string.Equals(folderName, Strings.oyl(), StringComparison.OrdinalIgnoreCase)
                    || string.Equals(folderName, Strings.oym(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(root, Strings.oyn(), SearchOption.AllDirectories))
                {
                    var folder = Path.GetDirectoryName(file);
                    if (IsViewerFolder(folder))
                    {
                        return folder;
                    }
                }
            }
            catch
            {
            }
        }

        return null;
    }

    /// <summary>
    /// Copies the runtime's top-level files except the settings file and names matching the
    /// excluded suffix or prefixes. Every subfolder outside the excluded names is copied in full
    /// through CopyDirectory. Excluding the Strings.oyo() name keeps a runtime folder of that name
    /// from merging into the exported image folder when both share outputFolder.
    /// </summary>
    private static void CopyRuntime(string sourceFolder, string targetFolder, CancellationToken token)
    {
        var excludedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Strings.oyo(),
            Strings.oyp(),
            Strings.oyq(),
            Strings.oyr()
        };

        foreach (var file in Directory.EnumerateFiles(sourceFolder, Strings.ltp(), SearchOption.TopDirectoryOnly))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(file);
            if (!name.Equals(Strings.oys(), StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith(Strings.oyt(), StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(Strings.oyu(), StringComparison.OrdinalIgnoreCase)
                && !name.StartsWith(Strings.oyv(), StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(file, Path.Combine(targetFolder, name), true);
            }
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceFolder))
        {
            token.ThrowIfCancellationRequested();
            var name = Path.GetFileName(directory);
            if (!excludedFolders.Contains(name) && !name.Equals(Strings.oyo(), StringComparison.OrdinalIgnoreCase))
            {
                CopyDirectory(directory, Path.Combine(targetFolder, name), token);
            }
        }
    }

    /// <summary>
    /// Recursive copy with no exclusions and overwrite enabled. The token is checked before each
    /// file, so cancelling stops at the next file at any depth.
    /// </summary>
    private static void CopyDirectory(string sourceFolder, string targetFolder, CancellationToken token)
    {
        Directory.CreateDirectory(targetFolder);
        foreach (var file in Directory.EnumerateFiles(sourceFolder))
        {
            token.ThrowIfCancellationRequested();
            File.Copy(file, Path.Combine(targetFolder, Path.GetFileName(file)), true);
        }

        foreach (var directory in Directory.EnumerateDirectories(sourceFolder))
        {
            CopyDirectory(directory, Path.Combine(targetFolder, Path.GetFileName(directory)), token);
        }
    }

    /// <summary>
    /// A folder qualifies only if the path is non-empty, exists as a directory and contains the
    /// viewer executable named by Strings.oyn().
    /// </summary>
    internal static bool IsViewerFolder(string? folder)
    {
        return !string.IsNullOrEmpty(folder)
            && Directory.Exists(folder)
            && File.Exists(Path.Combine(folder, Strings.oyn()));
    }
}

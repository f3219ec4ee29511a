/*
 * Moves a user's app data from a legacy-named folder to the current-named one, first in
 * LocalApplicationData and then in ApplicationData, and exposes the matching temp roots. Every
 * step swallows errors, so migration never throws but may stop partway and leave files behind.
 */
using System;
using System.IO;
using Resources;

namespace Dialogs;

internal static class TempFolders
{
	public const string AppFolderName = "VetSliceDicomViewer";

	public const string LegacyFolderName = "SyneRen";

	public static string TempRoot => Path.Combine(Path.GetTempPath(), StringTable.GetString126());

	public static string LegacyTempRoot => Path.Combine(Path.GetTempPath(), StringTable.GetString2217());

	public static void MigrateLegacyFolders()
	{
		MigrateFolder(Environment.SpecialFolder.LocalApplicationData);
		MigrateFolder(Environment.SpecialFolder.ApplicationData);
	}

	private static void MigrateFolder(Environment.SpecialFolder folder)
	{
		try
		{
			string folderPath = Environment.GetFolderPath(folder);
			string legacyFolder = Path.Combine(folderPath, StringTable.GetString2217());
			string currentFolder = Path.Combine(folderPath, StringTable.GetString126());
			if (!Directory.Exists(legacyFolder))
			{
				return;
			}
			// When the target does not exist yet, the whole folder is renamed in one move. If that
			// fails, the file-by-file merge below runs instead.
			if (!Directory.Exists(currentFolder))
			{
				try
				{
					Directory.Move(legacyFolder, currentFolder);
					return;
				}
				catch
				{
				}
			}
			MoveContents(legacyFolder, currentFolder);
			DeleteEmptyDirectories(legacyFolder);
		}
		catch
		{
		}
	}

	private static void MoveContents(string source, string target)
	{
		Directory.CreateDirectory(target);
		foreach (string file in Directory.EnumerateFiles(source))
		{
			string targetFile = Path.Combine(target, Path.GetFileName(file));
			if (File.Exists(targetFile))
			{
				// A file already in the target wins, and the legacy copy stays, which keeps its
				// folder from being deleted later.
				continue;
			}
			try
			{
				File.Move(file, targetFile);
			}
			catch
			{
				try
				{
					// Copy then delete is tried when a plain move fails. If the delete fails, the
					// file remains in both places.
					File.Copy(file, targetFile);
					File.Delete(file);
				}
				catch
				{
				}
			}
		}
		foreach (string subfolder in Directory.EnumerateDirectories(source))
		{
			MoveContents(subfolder, Path.Combine(target, Path.GetFileName(subfolder)));
		}
	}

	private static void DeleteEmptyDirectories(string directory)
	{
		try
		{
			foreach (string subfolder in Directory.EnumerateDirectories(directory))
			{
				DeleteEmptyDirectories(subfolder);
			}
			// Only a directory with no entries is deleted. A single enumerator step checks this
			// without listing the whole folder.
			if (!Directory.EnumerateFileSystemEntries(directory).GetEnumerator().MoveNext())
			{
				Directory.Delete(directory);
			}
		}
		catch
		{
		}
	}
}

/*
 * Keeps one default color as a hex string, read lazily from a per-user settings file and cached in
 * memory. DefaultHex falls back to a built-in string when the file is missing, unreadable or
 * invalid. SaveDefaultHex validates, updates the cache, then writes the file, and ResetCachedHex
 * makes the next read go back to disk.
 */
using System;
using System.IO;
using System.Windows.Media;
using Imaging;
using Resources;

namespace Dialogs;

internal static class ColorSettings
{
	public const string GoldHex = "#F5D76E";

	private static string cachedHex;

	internal static string GetSettingsPath()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.GetString2216());
	}

	public static string DefaultHex
	{
		get
		{
			// The fallback is cached as well, so the file is read at most once until
			// ResetCachedHex clears the cache.
			if (cachedHex != null)
			{
				return cachedHex;
			}
			try
			{
				string text = Session.ResolveProfileFile(GetSettingsPath());
				if (File.Exists(text))
				{
					string value = File.ReadAllText(text).Trim();
					if (TryParseColor(value, out System.Windows.Media.Color _))
					{
						return cachedHex = value;
					}
				}
			}
			catch
			{
			}
			return cachedHex = StringTable.GetString406();
		}
	}

	public static void ResetCachedHex()
	{
		cachedHex = null;
	}

	public static System.Windows.Media.Color GetDefaultColor()
	{
		TryParseColor(DefaultHex, out System.Windows.Media.Color result);
		return result;
	}

	public static void SaveDefaultHex(string hex)
	{
		if (!TryParseColor(hex, out System.Windows.Media.Color _))
		{
			return;
		}
		// The cache is set before writing, so a failed write still changes the default for this
		// run.
		cachedHex = hex;
		try
		{
			string filePath = Session.GetProfilePath(GetSettingsPath());
			Directory.CreateDirectory(Path.GetDirectoryName(filePath));
			File.WriteAllText(filePath, hex);
		}
		catch
		{
		}
	}

	private static bool TryParseColor(string hex, out System.Windows.Media.Color color)
	{
		// Loading the fallback color first leaves a usable out value even when parsing fails, and
		// GetDefaultColor relies on that.
		color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(StringTable.GetString406());
		if (string.IsNullOrWhiteSpace(hex))
		{
			return false;
		}
		try
		{
			color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
			return true;
		}
		catch
		{
			return false;
		}
	}
}

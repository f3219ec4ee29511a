/*
 * Turns persisted viewer settings into a tuning profile for loading a folder. ViewerSettings is
 * read from a JSON file under the local application data folder; defaults are used when the file
 * is missing or unreadable. LoadingProfile.Create picks the network or the local group of values
 * depending on the folder path and ForceLowLoadMode, then clamps them into safe ranges. Describe
 * renders the chosen profile as text in two language variants for the UI.
 */
namespace Dialogs;
using Resources;
using System;
using System.IO;
using System.Text.Json;

/// <summary>
/// Immutable snapshot of the loading limits for one folder; build it only through Create so the
/// network/local choice and clamping are applied.
/// </summary>
internal sealed class LoadingProfile
{
	public bool IsNetworkPath { get; }

	public int HeaderConcurrency { get; }

	public int DecodeConcurrency { get; }

	public int ThumbnailMaxSeries { get; }

	public int DelayBetweenFilesMs { get; }

	public bool EnableThumbnails { get; }

	public bool UseLocalCache { get; }

	public bool BlockNetworkZip { get; }

	public int IoTimeoutSeconds { get; }

	public int MaxIoRetries { get; }

	public int MaxDecodedSliceCache { get; }

	/// <summary>
	/// Clamps every count so consumers need no checks: concurrency is at least 1, limits, delays,
	/// timeouts and retries are at least 0, and the decoded slice cache is at least 4.
	/// </summary>
	private LoadingProfile(bool isNetworkPath, int headerConcurrency, int decodeConcurrency, int thumbnailMaxSeries, int delayBetweenFilesMs, bool enableThumbnails, bool useLocalCache, bool blockNetworkZip, int ioTimeoutSeconds, int maxIoRetries, int maxDecodedSliceCache)
	{
		IsNetworkPath = isNetworkPath;
		HeaderConcurrency = Math.Max(1, headerConcurrency);
		DecodeConcurrency = Math.Max(1, decodeConcurrency);
		ThumbnailMaxSeries = Math.Max(0, thumbnailMaxSeries);
		DelayBetweenFilesMs = Math.Max(0, delayBetweenFilesMs);
		EnableThumbnails = enableThumbnails;
		UseLocalCache = useLocalCache;
		BlockNetworkZip = blockNetworkZip;
		IoTimeoutSeconds = Math.Max(0, ioTimeoutSeconds);
		MaxIoRetries = Math.Max(0, maxIoRetries);
		MaxDecodedSliceCache = Math.Max(4, maxDecodedSliceCache);
	}

	/// <summary>
	/// When no settings are passed they are reloaded from disk on each call. ForceLowLoadMode sends
	/// even local folders down the network branch. On that branch the slice cache is capped at 12
	/// before the constructor's floor of 4: a stored 16 gives 12, and a stored 2 gives 4. The local
	/// branch always turns zip blocking off, whatever the setting says.
	/// </summary>
	public static LoadingProfile Create(string folderPath, ViewerSettings settings = null)
	{
		if (settings == null)
		{
			settings = ViewerSettings.Load();
		}
		if (settings.ForceLowLoadMode || PathIsOnNetwork(folderPath))
		{
			return new LoadingProfile(isNetworkPath: true, settings.NetworkHeaderConcurrency, settings.NetworkDecodeConcurrency, settings.NetworkThumbnailMaxSeries, settings.NetworkDelayBetweenFilesMs, settings.NetworkEnableThumbnails, settings.NetworkUseLocalCache, settings.BlockNetworkZip, settings.IoTimeoutSeconds, settings.MaxIoRetries, Math.Min(12, settings.MaxDecodedSliceCache));
		}
		return new LoadingProfile(isNetworkPath: false, settings.LocalHeaderConcurrency, settings.LocalDecodeConcurrency, settings.LocalThumbnailMaxSeries, settings.LocalDelayBetweenFilesMs, settings.LocalEnableThumbnails, settings.LocalUseLocalCache, blockNetworkZip: false, settings.IoTimeoutSeconds, settings.MaxIoRetries, settings.MaxDecodedSliceCache);
	}

	/// <summary>
	/// Returns false for blank input and for any exception, so a bad or unreachable path counts as
	/// local rather than stopping the load.
	/// </summary>
	public static bool PathIsOnNetwork(string rootPath)
	{
		if (string.IsNullOrWhiteSpace(rootPath))
		{
			return false;
		}
		try
		{
			// Paths with this fixed prefix count as network paths without asking the OS about a
			// drive.
			if (rootPath.StartsWith(StringTable.ndx(), StringComparison.Ordinal))
			{
				return true;
			}
			string pathRoot = Path.GetPathRoot(rootPath);
			if (string.IsNullOrEmpty(pathRoot))
			{
				return false;
			}
			// Only drive-letter roots are checked: "Z:\data" gives root "Z:\", trimmed to "Z:",
			// which DriveInfo then reports as Network or not.
			string text = pathRoot.TrimEnd('\\');
			if (text.Length >= 2 && text[1] == ':' && new DriveInfo(text).DriveType == DriveType.Network)
			{
				return true;
			}
		}
		catch
		{
		}
		return false;
	}

	/// <summary>
	/// Builds each sentence twice from parallel string sets and lets Localizer.Choose pick one. The
	/// local text leaves out zip blocking and the slice cache limit. The network text shows the
	/// thumbnail series limit only when thumbnails are on.
	/// </summary>
	public string Describe()
	{
		string zip = BlockNetworkZip ? StringTable.luy() : StringTable.lux();
		if (!IsNetworkPath)
		{
			string thumbnails = EnableThumbnails ? StringTable.luy() : StringTable.lux();
			string localText = $"{StringTable.ovn()}{HeaderConcurrency}{StringTable.ovo()}{DecodeConcurrency}{StringTable.ovp()}{thumbnails}{StringTable.GetString153()}";
			string localTextAlt = $"{StringTable.ovq()}{HeaderConcurrency}{StringTable.ovr()}{DecodeConcurrency}{StringTable.ovs()}{thumbnails}{StringTable.GetString153()}";
			return Localizer.Choose(localText, localTextAlt);
		}
		string thumbnailLimitText = !EnableThumbnails ? StringTable.lux() : $"{StringTable.ovu()}{ThumbnailMaxSeries}";
		string networkText = $"{StringTable.ovt()}{HeaderConcurrency}{StringTable.ovo()}{DecodeConcurrency}{StringTable.ovp()}{thumbnailLimitText}{StringTable.ovv()}{zip}{StringTable.ovw()}{MaxDecodedSliceCache}{StringTable.GetString153()}";
		string thumbnailLimitTextAlt = !EnableThumbnails ? StringTable.lux() : $"{StringTable.ovy()}{ThumbnailMaxSeries}";
		string networkTextAlt = $"{StringTable.ovx()}{HeaderConcurrency}{StringTable.ovr()}{DecodeConcurrency}{StringTable.ovs()}{thumbnailLimitTextAlt}{StringTable.ovz()}{zip}{StringTable.owa()}{MaxDecodedSliceCache}{StringTable.GetString153()}";
		return Localizer.Choose(networkText, networkTextAlt);
	}
}
/// <summary>
/// Mutable settings that round-trip through JSON via their public properties. Initializers supply
/// the defaults for any value the file leaves out.
/// </summary>
internal sealed class ViewerSettings
{
	public const bool EnableDiagnostics = false;

	private int networkDelayBetweenFilesMs;

	private int localDelayBetweenFilesMs;

	public int NetworkHeaderConcurrency { get; set; } = 4;


	public int NetworkDecodeConcurrency { get; set; } = 2;


	public int NetworkThumbnailMaxSeries { get; set; } = 30;


	/// <summary>
	/// Has no validation, so negative values can be stored; LoadingProfile clamps them to 0.
	/// </summary>
	public int NetworkDelayBetweenFilesMs
	{
		get
		{
			return networkDelayBetweenFilesMs;
		}
		set
		{
			networkDelayBetweenFilesMs = value;
		}
	}

	public bool NetworkEnableThumbnails { get; set; } = true;


	public bool NetworkUseLocalCache { get; set; } = true;


	public int LocalHeaderConcurrency { get; set; } = 6;


	public int LocalDecodeConcurrency { get; set; } = 2;


	public int LocalThumbnailMaxSeries { get; set; } = 200;


	public int LocalDelayBetweenFilesMs
	{
		get
		{
			return localDelayBetweenFilesMs;
		}
		set
		{
			localDelayBetweenFilesMs = value;
		}
	}

	public bool LocalEnableThumbnails { get; set; } = true;


	public bool LocalUseLocalCache { get; set; } = true;


	/// <summary>
	/// When true, LoadingProfile.Create uses the network values and zip blocking even for local
	/// folders.
	/// </summary>
	public bool ForceLowLoadMode { get; set; }

	public bool BlockNetworkZip { get; set; } = true;


	public int IoTimeoutSeconds { get; set; } = 20;


	public int MaxIoRetries { get; set; } = 1;


	/// <summary>
	/// The network profile caps this at 12, and both profiles raise it to at least 4.
	/// </summary>
	public int MaxDecodedSliceCache { get; set; } = 16;


	public bool AutoClearCacheOnExit { get; set; }

	public bool CollectTrainingData { get; set; }

	public string ScreenshotFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.ltj());


	public static ViewerSettings CreateBlank()
	{
		return new ViewerSettings();
	}

	/// <summary>
	/// Only the network group is changed; every local value and all other settings keep their
	/// defaults.
	/// </summary>
	public static ViewerSettings CreateNetworkPreset()
	{
		ViewerSettings obj = new ViewerSettings
		{
			NetworkHeaderConcurrency = 2,
			NetworkDecodeConcurrency = 1,
			NetworkThumbnailMaxSeries = 20,
			NetworkDelayBetweenFilesMs = 10,
			NetworkEnableThumbnails = true,
			NetworkUseLocalCache = true
		};
		return obj;
	}

	public static ViewerSettings CreateFullPreset()
	{
		ViewerSettings obj = new ViewerSettings
		{
			NetworkHeaderConcurrency = 6,
			NetworkDecodeConcurrency = 3,
			NetworkThumbnailMaxSeries = 50,
			NetworkDelayBetweenFilesMs = 0,
			NetworkEnableThumbnails = true,
			NetworkUseLocalCache = true,
			LocalHeaderConcurrency = 8,
			LocalDecodeConcurrency = 4,
			LocalThumbnailMaxSeries = 300
		};
		return obj;
	}

	private static string SettingsFilePath()
	{
		return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.owb());
	}

	/// <summary>
	/// Any failure, or JSON that deserializes to null, yields a fresh default instance, so callers
	/// never receive null.
	/// </summary>
	public static ViewerSettings Load()
	{
		try
		{
			string settingsPath = SettingsFilePath();
			if (File.Exists(settingsPath))
			{
				ViewerSettings settings = JsonSerializer.Deserialize<ViewerSettings>(File.ReadAllText(settingsPath));
				if (settings != null)
				{
					string defaultScreenshotFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), StringTable.ltj());
					// Resets a saved screenshot folder to the desktop default if it is blank or
					// contains any of these fixed fragments. The last fragment triggers a reset
					// only when the default folder name is missing from the path.
					if (string.IsNullOrWhiteSpace(settings.ScreenshotFolder) || settings.ScreenshotFolder.IndexOf(StringTable.nzz(), StringComparison.OrdinalIgnoreCase) >= 0 || settings.ScreenshotFolder.IndexOf(StringTable.GetString126(), StringComparison.OrdinalIgnoreCase) >= 0 || settings.ScreenshotFolder.IndexOf(StringTable.owc(), StringComparison.OrdinalIgnoreCase) >= 0 || (settings.ScreenshotFolder.IndexOf(StringTable.owd(), StringComparison.OrdinalIgnoreCase) >= 0 && settings.ScreenshotFolder.IndexOf(StringTable.ltj(), StringComparison.OrdinalIgnoreCase) < 0))
					{
						settings.ScreenshotFolder = defaultScreenshotFolder;
					}
					return settings;
				}
			}
		}
		catch
		{
		}
		return new ViewerSettings();
	}

	/// <summary>
	/// Creates the settings directory first so the very first save can succeed; write errors are
	/// swallowed, so a failed save leaves the old file untouched and unreported.
	/// </summary>
	public void Save()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath()));
			File.WriteAllText(SettingsFilePath(), JsonSerializer.Serialize(this, new JsonSerializerOptions
			{
				WriteIndented = true
			}));
		}
		catch
		{
		}
	}

	/// <summary>
	/// Shallow copy; every property is a value type or an immutable string, so editing the copy
	/// never changes the original.
	/// </summary>
	public ViewerSettings Clone()
	{
		return (ViewerSettings)MemberwiseClone();
	}

	/// <summary>
	/// Overwrites this instance in place, so code that already holds a reference sees the new
	/// values; only the properties assigned below are copied.
	/// </summary>
	public void CopyFrom(ViewerSettings source)
	{
		NetworkHeaderConcurrency = source.NetworkHeaderConcurrency;
		NetworkDecodeConcurrency = source.NetworkDecodeConcurrency;
		NetworkThumbnailMaxSeries = source.NetworkThumbnailMaxSeries;
		NetworkDelayBetweenFilesMs = source.NetworkDelayBetweenFilesMs;
		NetworkEnableThumbnails = source.NetworkEnableThumbnails;
		NetworkUseLocalCache = source.NetworkUseLocalCache;
		LocalHeaderConcurrency = source.LocalHeaderConcurrency;
		LocalDecodeConcurrency = source.LocalDecodeConcurrency;
		LocalThumbnailMaxSeries = source.LocalThumbnailMaxSeries;
		LocalDelayBetweenFilesMs = source.LocalDelayBetweenFilesMs;
		LocalEnableThumbnails = source.LocalEnableThumbnails;
		LocalUseLocalCache = source.LocalUseLocalCache;
		ForceLowLoadMode = source.ForceLowLoadMode;
		AutoClearCacheOnExit = source.AutoClearCacheOnExit;
		CollectTrainingData = source.CollectTrainingData;
		ScreenshotFolder = source.ScreenshotFolder;
	}
}

/*
 * Holds the client's network, retrieval, layout and modality-filter preferences and persists them
 * through ProtectedStorage. Load reads the current settings file first. If that gives nothing, it
 * falls back to a legacy path, copying that file forward and deleting it, and otherwise builds
 * defaults. Every instance read from disk passes through Clamp, which repairs blank, unknown or
 * out-of-range values and runs one-time migrations keyed on SettingsVersion. Save writes the whole
 * object back to the current path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using App.Dialogs;

namespace App.Core
{
    internal sealed class ClientSettings
    {
        public const string AutoMode                = "Auto";
        public const string CMoveMethod             = "C-MOVE";
        public const string CGetMethod              = "C-GET";
        /// <summary>
        /// Upper bound that Clamp applies to CtMrParallelMoves; the lower bound there is 1.
        /// </summary>
        public const int    MaxParallelMovesCeiling = 6;

        private bool   _stayConnected = false;
        /// <summary>
        /// Starts at 0, so an instance that never had SettingsVersion assigned goes through every
        /// migration step in Clamp.
        /// </summary>
        private int    _settingsVersion = 0;

        /// <summary>
        /// Must equal the highest SettingsVersion that Clamp's migration steps assign (currently
        /// 2), because CreateDefault stamps fresh settings with this value so they skip every step.
        /// </summary>
        public const int LatestSettingsVersion = 2;
        public const string WorklistFirstLayout = "WorklistFirst";
        public const string ViewerFirstLayout   = "ViewerFirst";
        public const string SingleLayout        = "Single";

        public string LocalAeTitle      { get; set; } = Resources.Strings.qku();
        public int    LocalListenPort   { get; set; } = 11112;
        public string RemoteHost        { get; set; } = Resources.Strings.lkn();
        public int    RemotePort        { get; set; } = 104;
        public string RemoteAeTitle     { get; set; } = Resources.Strings.qky();
        public string RemoteDescription { get; set; } = Resources.Strings.njl();
        public string RetrieveMethod    { get; set; } = Resources.Strings.qkv();
        public string CGetUnsupportedFor { get; set; } = Resources.Strings.lkn();
        public string UncompressedOnlyFor { get; set; } = Resources.Strings.lkn();
        public string NoOverwriteFor     { get; set; } = Resources.Strings.lkn();
        public int    MaxActiveDownloads { get; set; } = 1;
        public int    CtMrParallelMoves { get; set; } = 4;

        public bool StayConnected
        {
            get => _stayConnected;
            set => _stayConnected = value;
        }

        /// <summary>
        /// Settings-migration generation marker. Bumped by migration steps so they run exactly once even when
        /// their underlying trigger (e.g. CtMrParallelMoves==3) repeats across restarts.
        /// </summary>
        public int SettingsVersion
        {
            get => _settingsVersion;
            set => _settingsVersion = value;
        }
        public string CharacterSet       { get; set; } = Resources.Strings.qkw();
        public bool   EnforceCallingAeCheck { get; set; } = false;
        public bool   UseDicomTls           { get; set; } = false;

        private string _screenLayout = Resources.Strings.qkx();

        public string ScreenLayout
        {
            get => _screenLayout;
            set => _screenLayout = value;
        }

        /// <summary>
        /// The field initializer gives each new instance its own list, so editing one instance's
        /// filters does not affect another's.
        /// </summary>
        private List<ModalityFilter> _modalityFilters = DefaultModalityFilters();

        public List<ModalityFilter> ModalityFilters
        {
            get => _modalityFilters;
            set => _modalityFilters = value;
        }

        /// <summary>
        /// Builds new objects on every call, so callers can modify the returned list without
        /// touching any other settings instance.
        /// </summary>
        public static List<ModalityFilter> DefaultModalityFilters()
        {
            return new List<ModalityFilter>
            {
                new ModalityFilter { Code = Resources.Strings.ooy(), Label = Resources.Strings.ooy() },
                new ModalityFilter { Code = Resources.Strings.pap(), Label = Resources.Strings.qkn() },
                new ModalityFilter { Code = Resources.Strings.oza(), Label = Picker.Pick(Resources.Strings.qko(), Resources.Strings.qkp()) },
                new ModalityFilter { Code = Resources.Strings.pao(), Label = Resources.Strings.qkq() },
                new ModalityFilter { Code = Resources.Strings.pan(), Label = Resources.Strings.qkr() }
            };
        }

        /// <summary>
        /// Normalizes codes by trimming, upper-casing, dropping blanks and removing duplicates, so
        /// " ct" and "CT" both become a single "CT"; the Visible flag is not consulted.
        /// </summary>
        public string[] GetModalityCodes()
        {
            var codes = (ModalityFilters ?? new List<ModalityFilter>())
                .Select(f => (f.Code ?? Resources.Strings.lkn()).Trim().ToUpperInvariant())
                .Where(c => c.Length > 0)
                .Distinct()
                .ToArray();
            // This fallback returns the default codes as they are, without the trim and upper-case
            // step.
            if (codes.Length == 0)
                return DefaultModalityFilters().Select(f => f.Code).ToArray();
            return codes;
        }

        private static string SettingsFilePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Resources.Strings.lou(),
                Resources.Strings.pzh(),
                Resources.Strings.qks());

        /// <summary>
        /// The legacy file sits directly under the first AppData folder, while the current file is
        /// one folder deeper.
        /// </summary>
        private static string LegacySettingsFilePath =>
            System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Resources.Strings.lou(),
                Resources.Strings.qkt());

        public static ClientSettings Load()
        {
            // Any exception from either load or from Clamp ends in defaults, so an unreadable file
            // silently resets every setting.
            try
            {
                var loaded = ProtectedStorage.LoadProtected<ClientSettings>(SettingsFilePath);
                if (loaded != null)
                {
                    Clamp(loaded);
                    return loaded;
                }

                var legacy = ProtectedStorage.LoadProtected<ClientSettings>(LegacySettingsFilePath);
                if (legacy != null)
                {
                    Clamp(legacy);
                    // Copying forward is best effort. If the save fails, the legacy file is read
                    // again on the next Load. If only the delete fails, the new file takes
                    // precedence from then on.
                    try
                    {
                        ProtectedStorage.SaveProtected<ClientSettings>(SettingsFilePath, legacy);
                        File.Delete(LegacySettingsFilePath);
                    }
                    catch (Exception) { }
                    return legacy;
                }

                // Reached only when both loads return null.
                return CreateDefault();
            }
            catch (Exception)
            {
                return CreateDefault();
            }
        }

        private static ClientSettings CreateDefault()
        {
            // Stamping the latest version makes Clamp's migrations treat a fresh install as
            // already migrated.
            return new ClientSettings { SettingsVersion = LatestSettingsVersion }; // fresh install, all current behavior
        }

        /// <summary>
        /// Mutates the instance in place. The migrations run before the range clamp and the blank
        /// checks, so the values they assign still get validated afterwards.
        /// </summary>
        private static void Clamp(ClientSettings s)
        {
            // A blank local AE title, or one equal to a specific reserved value, is replaced with
            // the default.
            if (string.IsNullOrWhiteSpace(s.LocalAeTitle) || s.LocalAeTitle == Resources.Strings.qiq())
                s.LocalAeTitle = Resources.Strings.qku();

            // Forced back to 1 on every load, whatever value was saved.
            s.MaxActiveDownloads = 1;

            // One-time migrations, gated by SettingsVersion generation marker so a legitimate
            // user choice of 3 does not re-trigger on every restart.
            if (s.SettingsVersion < 1)
            {
                // Only an exact 3 is changed, so 3 becomes 4 while 2 or 5 stay as they are.
                if (s.CtMrParallelMoves == 3)
                    s.CtMrParallelMoves = 4;
                s.SettingsVersion = 1;
            }

            if (s.SettingsVersion < 2)
            {
                // Settings below version 2 lose any saved retrieve method once, in favour of the
                // default.
                s.RetrieveMethod = Resources.Strings.qkv();
                s.SettingsVersion = 2;
            }

            // Pulls the value into the range 1 to 6; for example, 0 becomes 1 and 9 becomes 6.
            s.CtMrParallelMoves = Math.Clamp(s.CtMrParallelMoves, 1, MaxParallelMovesCeiling);

            if (string.IsNullOrWhiteSpace(s.RetrieveMethod))
                s.RetrieveMethod = Resources.Strings.qkv();
            if (string.IsNullOrWhiteSpace(s.CharacterSet))
                s.CharacterSet = Resources.Strings.qkw();
            // Any layout string other than the three accepted values, including null, reverts to
            // the default layout.
            if (s.ScreenLayout != Resources.Strings.qkx() && s.ScreenLayout != Resources.Strings.mdb() && s.ScreenLayout != Resources.Strings.mdc())
                s.ScreenLayout = Resources.Strings.qkx();
            // A list with at least one non-blank code is kept as it is, including its blank
            // entries; GetModalityCodes drops those later.
            if (s.ModalityFilters == null || s.ModalityFilters.Count == 0 || s.ModalityFilters.All(f => string.IsNullOrWhiteSpace(f.Code)))
                s.ModalityFilters = DefaultModalityFilters();
        }

        public void Save()
        {
            // Exceptions are swallowed, so the caller gets no signal when the write does not
            // happen.
            try { ProtectedStorage.SaveProtected<ClientSettings>(SettingsFilePath, this); }
            catch (Exception) { }
        }
    }
}

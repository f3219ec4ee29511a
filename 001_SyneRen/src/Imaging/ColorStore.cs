/*
 * Keeps the stroke color settings in one cached object that GetSettings loads lazily from a JSON
 * file, and every accessor goes through it. Getters treat blank strings as unset and return null.
 * Setters change only the cached object, and nothing is persisted until SaveSettings serializes
 * the whole object. ResetCache discards the cache so the next access rereads the file.
 * GetToolColor and GetToolColorOrDefault return a stored color only in per-tool mode.
 */
using System.IO;
using System.Text.Json;

namespace Imaging
{
    // Paleta de colores de los trazos de acotación.
    //   global   = una sola paleta para todas las herramientas (por defecto)
    //   per-tool = un color distinto por herramienta
    // Se guarda en %LocalAppData% y se carga una vez.
    internal static class ColorStore
    {
        /// <summary>
        /// Properties missing from the JSON keep these initializer defaults, but an explicit null
        /// replaces them, which is why GetSettings checks Colors and Tpa after loading.
        /// </summary>
        private sealed class ColorSettingsData
        {
            [System.Text.Json.Serialization.JsonPropertyName("PerTool")]
            public bool PerTool { get; set; } = false; // global por defecto
            [System.Text.Json.Serialization.JsonPropertyName("Colors")]
            public System.Collections.Generic.Dictionary<string, string> Colors { get; set; } = new System.Collections.Generic.Dictionary<string, string>();
            // Colores por defecto de las pastillas T/P/A.
            [System.Text.Json.Serialization.JsonPropertyName("Tpa")]
            public string[] Tpa { get; set; } = new string[3];
            // Grosor (px) de las líneas.
            [System.Text.Json.Serialization.JsonPropertyName("LineThickness")]
            public double LineThickness { get; set; }
        }

        /// <summary>
        /// Null until the first access and again after ResetCache.
        /// </summary>
        private static ColorSettingsData cachedSettings;
        internal static string SettingsFilePath { get { return System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), Resources.StringTable.GetString126(), Resources.StringTable.pdd()); } }
        /// <summary>
        /// The first call reads the file; every later call returns the same instance until
        /// ResetCache is called.
        /// </summary>
        private static ColorSettingsData GetSettings()
        {
            if (cachedSettings != null)
            {
                return cachedSettings;
            }

            try
            {
                var path = Session.ResolveProfileFile(SettingsFilePath);
                if (System.IO.File.Exists(path))
                {
                    var loaded = System.Text.Json.JsonSerializer.Deserialize<ColorSettingsData>(System.IO.File.ReadAllText(path));
                    if (loaded != null)
                    {
                        if (loaded.Colors == null)
                        {
                            loaded.Colors = new System.Collections.Generic.Dictionary<string, string>();
                        }

                        // A Tpa array of any other length, for example 2, is replaced by three
                        // nulls, so indexes 0 to 2 are always valid, even though any values it
                        // held are lost.
                        if (loaded.Tpa == null || loaded.Tpa.Length != 3)
                        {
                            loaded.Tpa = new string[3];
                        }

                        return cachedSettings = loaded;
                    }
                }
            }
            catch
            {
            }

            // A missing file, bad JSON or an IO error all end up with defaults in the cache, so
            // the file is not retried until ResetCache.
            return cachedSettings = new ColorSettingsData();
        }

        public static bool PerTool { get { return GetSettings().PerTool; } set { GetSettings().PerTool = value; } }

        public static string GetColor(string key)
        {
            // A key whose stored value is blank is reported as missing.
            if (!GetSettings().Colors.TryGetValue(key, out var hex) || string.IsNullOrWhiteSpace(hex))
            {
                return null;
            }

            return hex;
        }

        public static void SetColor(string key, string hex)
        {
            // A blank color removes the key rather than storing an empty entry.
            if (string.IsNullOrWhiteSpace(hex))
            {
                GetSettings().Colors.Remove(key);
            }
            else
            {
                GetSettings().Colors[key] = hex;
            }
        }

        public static string GetToolHex(int index)
        {
            // An index outside 0 to 2 returns null instead of throwing.
            if (index < 0 || index >= 3 || string.IsNullOrWhiteSpace(GetSettings().Tpa[index]))
            {
                return null;
            }

            return GetSettings().Tpa[index];
        }

        public static void SetToolHex(int index, string hex)
        {
            if (index >= 0 && index < 3)
            {
                GetSettings().Tpa[index] = hex ?? Resources.StringTable.GetString15();
            }
        }

        public static void ResetCache()
        {
            cachedSettings = null;
        }

        /// <summary>
        /// A stored value of zero or less, including the zero default when the file lacks it, reads
        /// as 1.0.
        /// </summary>
        public static double LineThickness { get { return GetSettings().LineThickness > 0 ? GetSettings().LineThickness : 1.0; } set { GetSettings().LineThickness = value; } }

        /// <summary>
        /// Creates the folder if needed; any failure is swallowed and the values stay only in
        /// memory.
        /// </summary>
        public static void SaveSettings()
        {
            try
            {
                var path = Session.GetProfilePath(SettingsFilePath);
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(GetSettings()));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns null for blank or unparsable text instead of throwing.
        /// </summary>
        private static System.Windows.Media.Color? ParseColor(string hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
            {
                return null;
            }

            try
            {
                return (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
            }
            catch
            {
                return null;
            }
        }

        public static System.Windows.Media.Color? GetToolColor(string key)
        {
            if (!GetSettings().PerTool)
            {
                return null;
            }

            return ParseColor(GetColor(key));
        }

        public static System.Windows.Media.Color GetToolColorOrDefault(int index, System.Windows.Media.Color fallback)
        {
            // In global mode this always returns the fallback; in per-tool mode a blank or
            // unparsable Tpa[index] also returns the fallback.
            return (GetSettings().PerTool ? ParseColor(GetToolHex(index)) : null) ?? fallback;
        }
    }
}

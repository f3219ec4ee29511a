/*
 * Loads, saves and deletes report templates kept as JSON files. LoadAllTemplates merges the
 * built-in templates, those in the shared folder from settings and those in the personal folder,
 * in that order. GetTemplatePath derives each file name from the template name, so SaveTemplate
 * overwrites a template with the same name in the chosen scope. PersonalDir moves users to a
 * per-profile folder and seeds it once from the older single folder.
 */
using Dialogs;
using SyneRen.Services;
using Resources;

namespace Imaging;

internal sealed class ReportTemplate
{
    public string Name { get; set; } = StringTable.GetString15();
    public Document Findings { get; set; } = new();
    public Document Impression { get; set; } = new();
    public string Calc { get; set; }
    public string Author { get; set; } = StringTable.GetString15();
    public string UpdatedAt { get; set; } = StringTable.GetString15();

    /// <summary>
    /// Scope and FilePath are not stored in the JSON; LoadFolder and SaveTemplate set them.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TemplateScope Scope { get; set; }

    [System.Text.Json.Serialization.JsonIgnore]
    public string? FilePath { get; set; }
}

internal static class TemplateRepository
{
    /// <summary>
    /// WhenWritingNull leaves a null Calc out of the saved file.
    /// </summary>
    static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    static string LegacyPersonalDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.ApplicationData), StringTable.GetString126(), StringTable.pfe());

    public static string PersonalDir
    {
        get
        {
            string? profileDir = Session.ProfileDir;
            // Without a session profile, the legacy folder is used as it is.
            if (profileDir is null) return LegacyPersonalDir;
            string dir = Path.Combine(profileDir, StringTable.pfe());
            if (!Directory.Exists(dir))
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    // Copying runs only when the profile folder is first created and never
                    // overwrites a file; any error is swallowed and the folder path is still
                    // returned.
                    if (Directory.Exists(LegacyPersonalDir))
                        foreach (string file in Directory.GetFiles(LegacyPersonalDir, StringTable.pdh()))
                            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), false);
                }
                catch { }
            }
            return dir;
        }
    }

    public static List<ReportTemplate> LoadAllTemplates(AppSettings settings, out string? sharedError)
    {
        sharedError = null;
        var list = new List<ReportTemplate>();
        list.AddRange(ReportTemplates.Templates());
        if (!string.IsNullOrWhiteSpace(settings.SharedTemplateFolder))
        {
            try
            {
                if (Directory.Exists(settings.SharedTemplateFolder))
                    list.AddRange(LoadFolder(settings.SharedTemplateFolder, TemplateScope.Shared));
                else
                    sharedError = Localizer.Choose(StringTable.pff(), StringTable.pfg()) + settings.SharedTemplateFolder;
            }
            catch (System.Exception ex) { sharedError = Localizer.Choose(StringTable.pfh(), StringTable.pfi()) + ex.Message; }
        }
        // Errors in the personal folder are ignored, while problems with the shared folder are
        // reported through sharedError.
        try { list.AddRange(LoadFolder(PersonalDir, TemplateScope.Personal)); } catch { }
        return list;
    }

    static IEnumerable<ReportTemplate> LoadFolder(string folder, TemplateScope scope)
    {
        if (!Directory.Exists(folder)) yield break;
        // Files are read in case-insensitive path order, and a file that cannot be read or parsed,
        // or that parses to null, is skipped without failing the whole folder.
        foreach (string path in Directory.EnumerateFiles(folder, StringTable.pdh())
                     .OrderBy(p => p, StringComparer.CurrentCultureIgnoreCase))
        {
            ReportTemplate? template = null;
            try { template = System.Text.Json.JsonSerializer.Deserialize<ReportTemplate>(File.ReadAllText(path), Json); } catch { }
            if (template is null) continue;
            if (string.IsNullOrWhiteSpace(template.Name)) template.Name = Path.GetFileNameWithoutExtension(path);
            template.Scope = scope; template.FilePath = path;
            yield return template;
        }
    }

    public static string GetScopeFolder(TemplateScope scope, AppSettings settings) => scope switch
    {
        TemplateScope.Shared => settings.SharedTemplateFolder,
        TemplateScope.Personal => PersonalDir,
        _ => throw new InvalidOperationException(Localizer.Choose(StringTable.pfj(), StringTable.pfk()))
    };

    public static string GetTemplatePath(string name, TemplateScope scope, AppSettings settings)
        => Path.Combine(GetScopeFolder(scope, settings), SafeName(name) + StringTable.oti());

    public static void SaveTemplate(ReportTemplate template, TemplateScope scope, AppSettings settings)
    {
        string folder = GetScopeFolder(scope, settings);
        // The shared folder may be unset in settings; the built-in scope has already thrown in
        // GetScopeFolder.
        if (string.IsNullOrWhiteSpace(folder)) throw new InvalidOperationException(Localizer.Choose(StringTable.pfl(), StringTable.pfm()));
        Directory.CreateDirectory(folder);
        template.UpdatedAt = System.DateTime.Now.ToString(StringTable.noo());
        string dest = GetTemplatePath(template.Name, scope, settings);
        // Because the template is written to a temporary file and then moved over the destination,
        // a failed write leaves any existing template file intact.
        string tmp = dest + StringTable.osq();
        File.WriteAllText(tmp, System.Text.Json.JsonSerializer.Serialize(template, Json));
        File.Move(tmp, dest, true);
        template.Scope = scope; template.FilePath = dest;
    }

    public static void DeleteTemplate(ReportTemplate template)
    {
        // Built-in templates and templates never saved to disk have no file, so nothing is
        // deleted.
        if (template.Scope == TemplateScope.BuiltIn || string.IsNullOrEmpty(template.FilePath)) return;
        File.Delete(template.FilePath);
    }

    static string SafeName(string name)
    {
        // Trims the name, replaces each invalid file-name character with '_' and keeps at most 80
        // characters, so "CT/Chest" becomes "CT_Chest"; a name left empty falls back to a fixed
        // StringTable name.
        string clean = new string(name.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        if (clean.Length > 80) clean = clean[..80];
        return clean.Length == 0 ? StringTable.pfn() : clean;
    }
}

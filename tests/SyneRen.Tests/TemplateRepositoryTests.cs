using Imaging;
using SyneRen.Services;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// Tests in one xUnit collection run one at a time, so they do not overwrite each other's per-user
/// files.
/// </summary>
[Collection("Per-user settings files")]
public class TemplateRepositoryTests
{
    [Fact]
    public void SavedPersonalTemplateLoadsBack()
    {
        // An empty folder means there is no shared location, and loading then reports no shared
        // error.
        var settings = new AppSettings { SharedTemplateFolder = "" };
        // The unique name lets Single pick out this template among personal templates left by
        // other runs.
        var template = new ReportTemplate { Name = "Thorax dog " + Guid.NewGuid().ToString("N")[..6] };

        TemplateRepository.SaveTemplate(template, TemplateScope.Personal, settings);
        var loaded = TemplateRepository.LoadAllTemplates(settings, out var sharedError);

        Assert.Null(sharedError);
        var back = Assert.Single(loaded, t => t.Name == template.Name);
        Assert.Equal(TemplateScope.Personal, back.Scope);
        Assert.True(File.Exists(back.FilePath));
    }

    [Fact]
    public void SharedScopeWithoutFolderIsRefused()
    {
        var settings = new AppSettings { SharedTemplateFolder = "" };
        Assert.Throws<InvalidOperationException>(() =>
            TemplateRepository.SaveTemplate(new ReportTemplate { Name = "x" }, TemplateScope.Shared, settings));
    }

    [Fact]
    public void OverwriteKeepsOneTemplateAndDeleteRemovesIt()
    {
        // A fresh shared folder, so Single below sees only this test's template.
        var settings = new AppSettings { SharedTemplateFolder = Path.Combine(TestEnvironment.Root, "shared-" + Guid.NewGuid().ToString("N")) };
        string name = "Echo cat";

        TemplateRepository.SaveTemplate(new ReportTemplate { Name = name, Author = "first" }, TemplateScope.Shared, settings);
        // Saving the same name again replaces the first template, as the single "second" author
        // shows.
        TemplateRepository.SaveTemplate(new ReportTemplate { Name = name, Author = "second" }, TemplateScope.Shared, settings);
        var saved = Assert.Single(TemplateRepository.LoadAllTemplates(settings, out _), t => t.Scope == TemplateScope.Shared);
        Assert.Equal("second", saved.Author);

        TemplateRepository.DeleteTemplate(saved);
        Assert.DoesNotContain(TemplateRepository.LoadAllTemplates(settings, out _), t => t.Scope == TemplateScope.Shared);
    }

    [Fact]
    public void MissingSharedFolderIsReportedAndBuiltInsAreNeverDeleted()
    {
        // This folder is never created, so loading reports a shared error but still returns the
        // built-ins.
        var settings = new AppSettings { SharedTemplateFolder = Path.Combine(TestEnvironment.Root, "absent") };

        var templates = TemplateRepository.LoadAllTemplates(settings, out var sharedError);
        Assert.NotNull(sharedError);
        var builtIn = templates.First(t => t.Scope == TemplateScope.BuiltIn);

        // Deleting a built-in must leave it in place: the next load still lists it.
        TemplateRepository.DeleteTemplate(builtIn);
        Assert.Contains(TemplateRepository.LoadAllTemplates(settings, out _), t => t.Scope == TemplateScope.BuiltIn && t.Name == builtIn.Name);
    }

    [Fact]
    public void DefaultTemplateChoiceIsKeptWithItsScope()
    {
        // Save then Load must round-trip the name together with its scope.
        new Settings { DefaultTemplateName = "Echo dog", DefaultTemplateScope = TemplateScope.Shared }.Save();

        var back = Settings.Load();
        Assert.Equal("Echo dog", back.DefaultTemplateName);
        Assert.Equal(TemplateScope.Shared, back.DefaultTemplateScope);
    }
}

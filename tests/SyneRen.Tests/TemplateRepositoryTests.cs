using Imaging;
using SyneRen.Services;
using Xunit;

namespace SyneRen.Tests;

public class TemplateRepositoryTests
{
    [Fact]
    public void SavedPersonalTemplateLoadsBack()
    {
        var settings = new AppSettings { SharedTemplateFolder = "" };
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
}

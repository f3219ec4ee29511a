using Imaging;
using Xunit;

namespace SyneRen.Tests;

public class ReportStoreTests
{
    [Fact]
    public void SavedReportLoadsBackWithItsTextAndKeyImages()
    {
        // A fresh study UID per run keeps this key apart from reports written by earlier runs.
        string key = ReportStore.BuildCacheKey("1.2.826.0.1." + Guid.NewGuid().ToString("N")[..8], "", "", "");

        ReportStore.UpdateReport(key, r =>
        {
            r.FindingsDoc = Document.FromText("Mild mitral regurgitation");
            r.ImpressionDoc = Document.FromText("MMVD stage B1");
            r.KeyImages.Add(new KeyImage { SeriesUid = "1.2.3", ImageIndex = 4 });
        });
        var back = ReportStore.LoadReport(key);

        Assert.NotNull(back);
        Assert.Equal("Mild mitral regurgitation", back.FindingsDoc!.Blocks.Single().PlainText);
        Assert.Equal("MMVD stage B1", back.ImpressionDoc!.Blocks.Single().PlainText);
        var image = Assert.Single(back.KeyImages);
        Assert.Equal(("1.2.3", 4), (image.SeriesUid, image.ImageIndex));
    }

    [Fact]
    public void StudyUidWinsOverTheFallbackPartsAndBadCharactersAreReplaced()
    {
        // With a study UID present, name, ID and date do not affect the key.
        Assert.Equal(ReportStore.BuildCacheKey("1.2.3", "Rex", "A1", "20240101"), ReportStore.BuildCacheKey("1.2.3", "Max", "B2", "20230101"));
        // Without a study UID, the other parts form the key and must tell these reports apart.
        Assert.NotEqual(ReportStore.BuildCacheKey("", "Rex", "A1", "20240101"), ReportStore.BuildCacheKey("", "Max", "B2", "20230101"));

        // "/" and ":" must not reach the key, which serves as a file name.
        string key = ReportStore.BuildCacheKey("1.2/3:4", "", "", "");
        Assert.DoesNotContain(key, c => Path.GetInvalidFileNameChars().Contains(c));
    }
}

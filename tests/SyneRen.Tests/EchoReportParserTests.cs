using Dialogs;
using Resources;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// The WPF-free rules the echo calculations rest on: reading a measured value, the ratio helper
/// and finding the columns of a calculated table. (The Teichholz and Simpson results are written
/// into a FlowDocument by FillCalculatedCells, which needs WPF and does not run here.)
/// </summary>
public class EchoReportParserTests
{
    [Theory]
    [InlineData("12.3 mm", 12.3)]
    [InlineData("3,5", 3.5)]
    [InlineData("-0.75", -0.75)]
    [InlineData("1,234.5", 1234.5)]
    public void ParseNumberReadsTheLeadingNumber(string text, double expected)
        => Assert.Equal(expected, EchoReportParser.ParseNumber(text));

    [Theory]
    [InlineData("")]
    [InlineData("mild")]
    public void ParseNumberGivesNullForText(string text)
        => Assert.Null(EchoReportParser.ParseNumber(text));

    [Fact]
    public void LaToAortaRatioIsWorkedOutByHand()
    {
        // LA 30 mm over Ao 20 mm = 1.5; a zero or missing divisor leaves the cell empty.
        Assert.Equal(1.5, EchoReportParser.Divide(EchoReportParser.ParseNumber("30 mm"), EchoReportParser.ParseNumber("20")));
        Assert.Null(EchoReportParser.Divide(30, 0));
        Assert.Null(EchoReportParser.Divide(null, 20));
    }

    static string Average => Localizer.Choose(StringTable.AverageColumnPrimary(), StringTable.AverageColumnSecondary());
    static string Measurement1 => Localizer.Choose(StringTable.Measurement1ColumnPrimary(), StringTable.Measurement1ColumnSecondary());
    static string Measurement2 => Localizer.Choose(StringTable.Measurement2ColumnPrimary(), StringTable.Measurement2ColumnSecondary());

    [Fact]
    public void BuiltInEchoTemplatesHaveACalculatedTableAndAKnownFormula()
    {
        var templates = ReportTemplates.Templates().ToList();
        Assert.Equal(new[] { StringTable.FormulaTeichholz(), StringTable.FormulaSimpson() }, templates.Select(t => t.Calc));
        foreach (var template in templates)
        {
            var table = template.Findings.Blocks.First(b => b.IsTable);
            var map = EchoReportParser.ParseColumnMap(table.Rows[0].Select(c => c.Text).ToList());

            Assert.NotNull(map);
            Assert.Equal(new[] { 1, 2, 3 }, map.Inputs);
            Assert.Equal((4, 5), (map.AverageColumn, map.Ref));
        }
    }

    [Fact]
    public void TableWithoutTheAverageAfterTheLabelGivesNoCalculation()
    {
        Assert.Null(EchoReportParser.ParseColumnMap(new[] { "Item", Measurement1, Measurement2 }));
        Assert.Null(EchoReportParser.ParseColumnMap(new[] { Average, Measurement1 }));
    }
}

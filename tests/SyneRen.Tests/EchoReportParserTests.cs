using Dialogs;
using Xunit;

namespace SyneRen.Tests;

/// <summary>
/// The WPF-free rules the echo calculations rest on: reading a measured value and the ratio
/// helper. (Filling a FlowDocument needs WPF, which does not run here.)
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
}

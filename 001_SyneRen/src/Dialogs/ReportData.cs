using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Imaging;

namespace Dialogs;

/// <summary>
/// 放射病历的内容：医院页眉、诊疗信息表、描述、诊断、关键影像与报告署名。
/// 由调用方组装后传入，<see cref="ReportDocumentBuilder.BuildReportDocument"/> 据此出纸。
/// </summary>
internal sealed class ReportData
{
    /// <summary>
    /// A blank or whitespace name is left out of both the header and the footer.
    /// </summary>
    public string HospitalName { get; init; } = Resources.Strings.lkn();
    public string HospitalPhone { get; init; } = Resources.Strings.lkn();
    /// <summary>
    /// Null draws no logo in either the header or the footer.
    /// </summary>
    public BitmapSource? HospitalLogo { get; init; }

    /// <summary>诊疗信息，按显示顺序，每项 (名, 值)。</summary>
    public List<(string Name, string Value)> Info { get; init; } = new();

    /// <summary>描述 / 发现。</summary>
    public Document? Findings { get; init; }

    /// <summary>诊断 / 提示。</summary>
    public Document? Impression { get; init; }

    /// <summary>
    /// A blank or whitespace signature adds no signature paragraph.
    /// </summary>
    public string Signature { get; init; } = Resources.Strings.lkn();

    /// <summary>关键影像：(图像, 题注)。为空时整节不出。</summary>
    public List<(BitmapSource Image, string Caption)> KeyImages { get; init; } = new();

    /// <summary>Footer text at the left of every page (patient); blank draws none.</summary>
    public string FooterLeft { get; init; } = Resources.Strings.lkn();
}

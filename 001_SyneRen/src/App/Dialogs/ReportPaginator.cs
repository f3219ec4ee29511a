/*
 * Wraps the paginator of a report FlowDocument so each A4 page comes back with a header and footer
 * drawn over the laid-out content. The constructor sets the page size and computes the page count
 * up front. Page count, size and source are forwarded to the wrapped paginator. GetPage takes each
 * formatted page and draws its header and footer into an overlay from the ReportData fields.
 * FitSize and FormatPhoneNumber serve that drawing, and the app icon is loaded once and shared by
 * all instances.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace App.Dialogs;

/// <summary>
/// 报告分页器：按 A4 页面对报告文档分页，并在每页上叠加页眉
/// （应用名与图标、医院名、电话、医院标志）与页脚（医院标志与名称、页码）。
/// </summary>
internal sealed class ReportPaginator : DocumentPaginator
{
    private readonly DocumentPaginator inner;
    private readonly ReportData data;

    public ReportPaginator(FlowDocument document, ReportData data)
    {
        this.data = data;
        inner = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // The page size must be set before ComputePageCount so that pagination runs at A4.
        inner.PageSize = new Size(ReportBuilder.PageWidth, ReportBuilder.PageHeight);
        // 预先完成分页，后续 PageCount/GetPage 直接复用。
        inner.ComputePageCount();
    }

    public override bool IsPageCountValid => inner.IsPageCountValid;
    public override int PageCount => inner.PageCount;
    /// <summary>
    /// Setting PageSize writes through to the wrapped paginator, and GetPage passes the same size
    /// to every page it returns.
    /// </summary>
    public override Size PageSize { get => inner.PageSize; set => inner.PageSize = value; }

    public override IDocumentPaginatorSource Source => inner.Source;

    public override DocumentPage GetPage(int pageNumber)
    {
        var src = inner.GetPage(pageNumber);

        // 在排好的页面上叠加页眉与页脚。
        var container = new ContainerVisual();
        // The page's own visual is added first and the overlay second, so the header and footer
        // render on top of the content. Bleed and content boxes are kept from the source page.
        container.Children.Add(src.Visual);
        var overlay = new DrawingVisual();
        using (var dc = overlay.RenderOpen()) DrawHeaderFooter(dc, pageNumber);
        container.Children.Add(overlay);
        return new DocumentPage(container, PageSize, src.BleedBox, src.ContentBox);
    }

    private static BitmapImage? LoadAppIcon()
    {
        try
        {
            var icon = new BitmapImage();
            icon.BeginInit();
            icon.UriSource = new Uri(Resources.Strings.ntc(), UriKind.Absolute);
            icon.DecodePixelWidth = 128;
            // OnLoad caching plus Freeze make the decoded icon usable after init from any thread.
            // Any load failure returns null, and the header text then starts at the left margin.
            icon.CacheOption = BitmapCacheOption.OnLoad;
            icon.EndInit();
            icon.Freeze();
            return icon;
        }
        catch { return null; }
    }

    // ---- 页眉与页脚 ----------------------------------
    private void DrawHeaderFooter(DrawingContext dc, int pageIndex)
    {
        // These must equal ReportBuilder's SideMargin, PageWidth and PageHeight, or the overlay
        // will not line up with the reserved bands.
        const double M = 52, W = 793.7, H = 1122.5;
        var darkBrush = new SolidColorBrush(Color.FromRgb(0x11, 0x18, 0x27));
        var logoBrush = new SolidColorBrush(Color.FromRgb(0x0E, 0x7A, 0xA8));
        var grayBrush = new SolidColorBrush(Color.FromRgb(0x5B, 0x67, 0x78));
        var rulePen = new Pen(new SolidColorBrush(Color.FromRgb(0xC9, 0xD1, 0xDC)), 1);
        var name = CreateText(Resources.Strings.lkk(), 17, logoBrush, FontWeights.Bold);
        double x = M;
        var app = AppIcon;
        if (app != null)
        {
            // The 26-unit icon is centered vertically on the name text, and the name moves right
            // by the icon width plus a 7-unit gap.
            dc.DrawImage(app, new Rect(M, M + 6 + (name.Height - 26) / 2.0, 26, 26));
            x = M + 26 + 7;
        }
        dc.DrawText(name, new Point(x, M + 6));

        double y = M + 2;
        var bizName = string.IsNullOrWhiteSpace(data.HospitalName) ? null : CreateText(data.HospitalName, 13, darkBrush, FontWeights.SemiBold);
        var bizPhone = string.IsNullOrWhiteSpace(data.HospitalPhone) ? null : CreateText(FormatPhoneNumber(data.HospitalPhone.Trim()), 11, grayBrush, FontWeights.Normal);
        // Hospital name and phone are right-aligned at the margin and stacked. Without a name, the
        // phone takes the name's top position.
        if (bizName != null) { dc.DrawText(bizName, new Point(W - M - bizName.Width, y)); y += bizName.Height; }
        if (bizPhone != null) dc.DrawText(bizPhone, new Point(W - M - bizPhone.Width, y));
        var logo = data.HospitalLogo;
        if (logo != null)
        {
            double w0 = Math.Max(bizName?.Width ?? 0, bizPhone?.Width ?? 0);
            var lsz = FitSize(logo, 140, 30);
            // The logo fits a 140×30 box and sits left of the wider text line, with an 8-unit gap
            // only when there is text. With no text it is right-aligned at the margin.
            double lx = W - M - w0 - (w0 > 0 ? 8 : 0) - lsz.Width;
            dc.DrawImage(logo, new Rect(lx, M + 1 + (30 - lsz.Height) / 2.0, lsz.Width, lsz.Height));
        }
        // 页眉下分隔线与页脚上分隔线。
        dc.DrawLine(rulePen, new Point(M, M + 44 - 8), new Point(W - M, M + 44 - 8));
        // The header rule is at 52 + 36 = 88, above the body start at 96. Here y0 = 1122.5 − 52 −
        // 20 = 1050.5, so the footer rule at 1046.5 lies below the body end at 1040.5.
        double y0 = H - M - 30 + 10;
        dc.DrawLine(rulePen, new Point(M, y0 - 4), new Point(W - M, y0 - 4));
        double x0 = M;
        var label = string.IsNullOrWhiteSpace(data.HospitalName) ? null : CreateText(data.HospitalName, 10, grayBrush, FontWeights.Normal);
        var lmark = data.HospitalLogo;
        if (lmark != null)
        {
            var lsz = FitSize(lmark, 80, 16);
            // Without a label, the logo is centered on an assumed 14-unit line. The label then
            // starts 6 units after the logo.
            double labelHeight = label?.Height ?? 14.0;
            double mid_y = y0 + labelHeight / 2.0;
            dc.DrawImage(lmark, new Rect(x0, mid_y - lsz.Height / 2.0, lsz.Width, lsz.Height));
            x0 += lsz.Width + 6;
        }
        if (label != null) dc.DrawText(label, new Point(x0, y0));

        // The total is never smaller than the current page number.
        var pageNoTxt = CreateText($"{pageIndex + 1}{Resources.Strings.mdt()}{Math.Max(PageCount, pageIndex + 1)}", 10, grayBrush, FontWeights.Normal);
        dc.DrawText(pageNoTxt, new Point(W - M - pageNoTxt.Width, y0));
    }

    // ---- 电话号码格式化 ------------------------------------------
    /// <summary>按前缀与位数给纯数字电话号码加分隔符；其他输入原样返回。</summary>
    internal static string FormatPhoneNumber(string number)
    {
        // The empty check must come first because later branches read number[0]. Any non-digit
        // character, such as a space or dash, returns the input unchanged.
        if (number.Length == 0 || !number.All(char.IsAsciiDigit)) return number;

        if (number.StartsWith(Resources.Strings.ntd()))
        {
            // Here the first two digits are replaced by the resource prefix. A 9-digit number
            // keeps digits 2–4 and 5–8 around the separator, and a 10-digit number keeps 2–5 and
            // 6–9.
            return number.Length switch
            {
                9 => Resources.Strings.nte() + number.Substring(2, 3) + Resources.Strings.luz() + number.Substring(5),
                10 => Resources.Strings.nte() + number.Substring(2, 4) + Resources.Strings.luz() + number.Substring(6),
                _ => number,
            };
        }
        // For example, 12345678 becomes 1234, the separator, then 5678.
        if (number.Length == 8 && number[0] == '1')
            return number.Substring(0, 4) + Resources.Strings.luz() + number.Substring(4);
        if (number.Length == 12 && number.StartsWith(Resources.Strings.ntf()))
            return $"{number.Substring(0, 4)}{Resources.Strings.luz()}{number.Substring(4, 4)}{Resources.Strings.luz()}{number.Substring(8)}";
        // A number with a leading zero groups as 3-3-4 at 10 digits (0123456789 → 012, 345, 6789)
        // or as 3-4-4 at 11 digits. Other lengths pass through unchanged.
        if (number[0] == '0')
        {
            return number.Length switch
            {
                10 => $"{number.Substring(0, 3)}{Resources.Strings.luz()}{number.Substring(3, 3)}{Resources.Strings.luz()}{number.Substring(6)}",
                11 => $"{number.Substring(0, 3)}{Resources.Strings.luz()}{number.Substring(3, 4)}{Resources.Strings.luz()}{number.Substring(7)}",
                _ => number,
            };
        }
        return number;
    }

    // ---- 图像尺寸 ----------------------------------
    /// <summary>在 maxWidth × maxHeight 的框内保持宽高比的图像尺寸；无像素时返回 maxHeight 见方。</summary>
    private static Size FitSize(BitmapSource image, double maxWidth, double maxHeight)
    {
        // A bitmap with no pixels gets a maxHeight square. Otherwise the smaller ratio wins: a
        // 280×30 logo in a 140×30 box scales by 0.5 to 140×15.
        if (image.PixelWidth <= 0 || image.PixelHeight <= 0) return new Size(maxHeight, maxHeight);
        double scale = Math.Min(maxWidth / image.PixelWidth, maxHeight / image.PixelHeight);
        return new Size(image.PixelWidth * scale, image.PixelHeight * scale);
    }

    /// <summary>
    /// Loaded once per process and null if loading failed.
    /// </summary>
    private static readonly BitmapImage? AppIcon = LoadAppIcon();

    /// <summary>
    /// Text uses the report body font and the current culture, with pixels-per-dip fixed at 1.0.
    /// </summary>
    private static FormattedText CreateText(string text, double size, Brush brush, FontWeight weight) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(ReportBuilder.BodyFont, FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1.0);
}

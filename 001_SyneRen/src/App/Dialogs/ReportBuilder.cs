/*
 * Builds the printable report as a WPF FlowDocument sized to A4. BuildDocument adds a centered
 * title, an optional info table of name/value pairs, the findings and impression sections, an
 * optional grid of key images and a right-aligned signature. It then calls FlowDocumentConverter's
 * ApplyDarkPalette and ApplyTableIndent on the finished document. The page padding set here
 * reserves the top and bottom bands that ReportPaginator draws into. Brushes are frozen once and
 * reused by every document, and ScaleImage shrinks oversized bitmaps before they are placed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using App.Core;

namespace App.Dialogs;

/// <summary>
/// 放射病历的排版：把一份报告组装成 A4 流式文档（标题、诊疗信息表、
/// 描述、诊断、关键影像、署名）。页眉页脚由 <see cref="ReportPaginator"/> 叠加。
/// </summary>
internal static class ReportBuilder
{
    /// <summary>
    /// 793.7 × 1122.5 is A4 (210 × 297 mm) in WPF units of 1/96 inch. ReportPaginator uses this
    /// page size and repeats these values in its drawing code, so the two must change together.
    /// </summary>
    public const double PageWidth = 793.7;
    public const double PageHeight = 1122.5;
    public const double SideMargin = 52;
    /// <summary>
    /// HeaderHeight and LogoMaxHeight are added to the top and bottom page padding. With the 52
    /// margin, body text starts 96 from the top and stops 82 above the bottom edge.
    /// </summary>
    public const double HeaderHeight = 44;
    public const double LogoMaxHeight = 30;

    private static readonly Brush TextBrush = CreateFrozenBrush(Color.FromRgb(0x11, 0x18, 0x27));   // 正文与标题 #111827
    private static readonly Brush LabelBrush = CreateFrozenBrush(Color.FromRgb(0x5B, 0x67, 0x78));   // 标签/题注 #5b6778
    private static readonly Brush RuleBrush = CreateFrozenBrush(Color.FromRgb(0xC9, 0xD1, 0xDC));   // 边框与分隔线 #c9d1dc
    private static readonly Brush HeaderCellBrush = CreateFrozenBrush(Color.FromRgb(0xF1, 0xF4, 0xF8));   // 左列底 #f1f4f8
    public static readonly FontFamily BodyFont = new(Resources.Strings.lnz());

    /// <summary>
    /// A frozen brush is immutable, so one instance can be shared by every document built here,
    /// even across threads.
    /// </summary>
    private static Brush CreateFrozenBrush(Color color) { var brush = new SolidColorBrush(color); brush.Freeze(); return brush; }

    /// <summary>A4 版心宽度（页宽减去两侧页边距）。</summary>
    public static double ContentWidth => PageWidth - 2 * SideMargin;

    /// <summary>组装整份报告文档（未分页）。</summary>
    public static FlowDocument BuildDocument(ReportData data, int columns)
    {
        // ColumnWidth equal to the full page width keeps the flow document in a single column.
        var document = new FlowDocument
        {
            PageWidth = ReportBuilder.PageWidth,
            PageHeight = ReportBuilder.PageHeight,
            // 上沿让出页眉，下沿让出页脚。
            PagePadding = new Thickness(SideMargin, SideMargin + HeaderHeight, SideMargin, SideMargin + LogoMaxHeight),
            ColumnWidth = ReportBuilder.PageWidth,
            FontFamily = BodyFont,
            FontSize = 12.5,
            Foreground = TextBrush,
            Background = Brushes.White,
            TextAlignment = TextAlignment.Left,
        };

        document.Blocks.Add(new Paragraph(new Run(Picker.Pick(Resources.Strings.lux(), Resources.Strings.luy())))
        {
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        });

        // With no entries the info table is skipped entirely.
        if (data.Info.Count > 0) document.Blocks.Add(CreateInfoTable(data.Info));

        AddSection(document, Picker.Pick(Resources.Strings.nsx(), Resources.Strings.nsy()), data.Findings);
        AddSection(document, Picker.Pick(Resources.Strings.nsz(), Resources.Strings.nta()), data.Impression);

        if (data.KeyImages.Count > 0)
        {
            document.Blocks.Add(CreateSectionHeading(Resources.Strings.ntb()));
            // Column count is clamped to 1 or 2, so 0 becomes 1 and 5 becomes 2.
            document.Blocks.Add(CreateImageTable(data.KeyImages, Math.Clamp(columns, 1, 2)));
        }

        // A blank or whitespace-only signature adds no paragraph.
        if (!string.IsNullOrWhiteSpace(data.Signature))
        {
            document.Blocks.Add(new Paragraph(new Run(data.Signature))
            {
                TextAlignment = TextAlignment.Right,
                Foreground = LabelBrush,
                Margin = new Thickness(0, 18, 0, 0)
            });
        }

        // Both calls run after every block is in place, so they see the whole document, including
        // the blocks moved in from the sections.
        FlowDocumentConverter.ApplyDarkPalette(document);
        FlowDocumentConverter.ApplyTableIndent(document, ContentWidth);
        return document;
    }

    private static Paragraph CreateSectionHeading(string text) => new(new Run(text))
    {
        FontSize = 14,
        FontWeight = FontWeights.Bold,
        Margin = new Thickness(0, 16, 0, 6),
        Padding = new Thickness(0, 0, 0, 3),
        BorderBrush = RuleBrush,
        BorderThickness = new Thickness(0, 0, 0, 1),
    };

    private static void AddSection(FlowDocument target, string title, ReportDocument? doc)
    {
        // A null section, or one whose plain text is blank, adds neither a heading nor content.
        if (doc == null || string.IsNullOrWhiteSpace(FlowDocumentConverter.ToPlainText(doc))) return;
        target.Blocks.Add(CreateSectionHeading(title));
        // 先填入临时文档，再把块逐一移入报告。
        var temp = new System.Windows.Documents.FlowDocument();
        FlowDocumentConverter.FillFromModel(temp, doc);
        // ToList takes a snapshot because the loop removes blocks from temp. Each block is
        // detached before it is added, since a WPF block can belong to only one collection.
        foreach (var block in temp.Blocks.ToList())
        {
            temp.Blocks.Remove(block);
            target.Blocks.Add(block);
        }
    }
// 诊疗信息表：每行两组（字段名, 值）；奇数个时最后一个值跨到行尾
    private static Table CreateInfoTable(List<(string Name, string Value)> info)
    {
        // The table draws only its top and left border and each cell draws its right and bottom,
        // so every grid line is drawn once. The columns alternate label and value widths in a 0.8
        // : 1.7 ratio.
        var table = new Table { CellSpacing = 0, BorderBrush = RuleBrush, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 0, 0, 4) };
        foreach (var width in new[] { .8, 1.7, .8, 1.7 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        for (int start = 0; start < info.Count; start += 2)
        {
            var row = new TableRow();
            for (int index = start; index < start + 2; index++)
            {
                if (index >= info.Count) break;
                var (name, v) = info[index];
                row.Cells.Add(CreateTableCell(name, HeaderCellBrush, true));
                var lv = CreateTableCell(v, null, false);
                // With five entries the rows hold 0–1, then 2–3, then entry 4 alone. Entry 4
                // equals both start and Count − 1, so its value spans the remaining three columns.
                if (index == info.Count - 1 && index == start) lv.ColumnSpan = 3; // 奇数个：最后一个值向右延伸
                row.Cells.Add(lv);
            }
            group.Rows.Add(row);
        }
        return table;
    }

    internal static TableCell CreateTableCell(string text, Brush? background, bool bold)
    {
        // Margin 0 removes the paragraph's default spacing, leaving the cell padding as the only
        // gap.
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        return new TableCell(paragraph)
        {
            Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = RuleBrush,
            BorderThickness = new Thickness(0, 0, 1, 1),
            Background = background,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        };
    }
// 关键影像表：按列数排布，每格为黑底图像与题注
    private static Table CreateImageTable(List<(BitmapSource Image, string Caption)> images, int columns)
    {
        // CellSpacing 8 is the same spacing that is subtracted 8 × (columns + 1) times below.
        var table = new Table { CellSpacing = 8 };
        for (int i = 0; i < columns; i++)
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var rg = new TableRowGroup();
        table.RowGroups.Add(rg);

        // Pane width is the content width minus the spacing on both sides and between columns. For
        // two columns that is (689.7 − 24) / 2 ≈ 332.9; the height cap is 270 for two columns and
        // 400 for one.
        double globalPaneWidth = (ContentWidth - 8 * (columns + 1)) / columns;
        double paneCap = columns == 1 ? 400 : 270;

        for (int start = 0; start < images.Count; start += columns)
        {
            var tr = new TableRow();
            for (int i = 0; i < columns; i++)
            {
                var cell = new TableCell();
                // Empty slots in the last row still get an empty cell, so every row has the same
                // number of cells.
                if (start + i < images.Count)
                {
                    var (image, caption) = images[start + i];
                    // ar is width / height, with height floored at 1 to avoid dividing by zero. A
                    // 1000×500 image in two columns gets height ≈166.4 and width ≈332.9, while a
                    // 500×1000 image hits the 270 cap and gets width 135.
                    double ar = image.PixelWidth / Math.Max(1.0, image.PixelHeight);
                    double h = Math.Min(paneCap, globalPaneWidth / ar);

                    var imageBorder = new System.Windows.Controls.Border
                    {
                        Background = Brushes.Black,
                        Width = h * ar,
                        Height = h,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        Child = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Uniform }
                    };
                    cell.Blocks.Add(new BlockUIContainer(imageBorder) { Margin = new Thickness(0) });
                    cell.Blocks.Add(new Paragraph(new Run(caption))
                    {
                        FontSize = 10.5,
                        Foreground = LabelBrush,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 3, 0, 4)
                    });
                }
                tr.Cells.Add(cell);
            }
            rg.Rows.Add(tr);
        }
        return table;
    }

    /// <summary>长边超过 <paramref name="maxPixels"/> 像素的图像按比例缩小；不放大。</summary>
    public static BitmapSource ScaleImage(BitmapSource source, int maxPixels = 1400)
    {
        int longSide = Math.Max(source.PixelWidth, source.PixelHeight);
        // The same instance is returned when it is already within the limit. For example,
        // 2800×1400 with the default of 1400 scales by 0.5 to 1400×700, and the scaled result is
        // frozen.
        if (longSide <= maxPixels) return source;
        double scale = maxPixels / (double)longSide;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }
}

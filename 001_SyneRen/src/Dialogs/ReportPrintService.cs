/*
 * Builds an A4 report from a ReportData as a WPF FlowDocument, paginates it with a drawn header
 * and footer on every page, and shows the result in a preview window that can print it.
 * ReportDocumentBuilder assembles the blocks and shares its page constants with ReportPaginator,
 * which wraps the flow document's own paginator and lays a header/footer visual over each page.
 * PrintPreviewWindow rebuilds the document when it loads and whenever the image-column choice
 * changes. Each rebuild writes the pages to a temporary XPS file, reopens that file read-only and
 * displays it. Printing sends that fixed document, so a rebuild must have succeeded before
 * anything can print.
 */
using System.IO;
using System.IO.Packaging;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using Imaging;
using Resources;

namespace Dialogs;

/// <summary>
/// Static builder whose page constants are also read by ReportPaginator, so the padding reserved
/// here and the header and footer drawn there stay in step.
/// </summary>
static class ReportDocumentBuilder
{
    // A4 at 96 DPI.
    public const double PageWidth = 793.7;
    public const double PageHeight = 1122.5;
    /// <summary>
    /// Same margin on all four sides; HeaderHeight and FooterHeight are added on top of it to
    /// reserve bands for the overlay.
    /// </summary>
    public const double PageMargin = 52;
    public const double HeaderHeight = 44;
    public const double FooterHeight = 30;

    /// <summary>
    /// Frozen brushes are read-only, so one instance can be shared by every document this builder
    /// creates.
    /// </summary>
    static readonly Brush Ink = Frozen(Color.FromRgb(17, 24, 39));
    static readonly Brush Muted = Frozen(Color.FromRgb(91, 103, 120));
    static readonly Brush line = Frozen(Color.FromRgb(201, 209, 220));
    static readonly Brush Header = Frozen(Color.FromRgb(241, 244, 248));
    public static readonly FontFamily BodyFontFamily = new(StringTable.GetString105());

    static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 793.7 - 2 * 52 = 689.7 units of usable width.
    /// </summary>
    public static double ContentWidth => PageWidth - PageMargin * 2;

    /// <summary>
    /// Adds the title, the optional info table, the findings and impression sections, the key image
    /// grid and the signature, in that order. keyColumns is clamped to 1..2, so 0 becomes 1 and 3
    /// becomes 2.
    /// </summary>
    public static FlowDocument BuildReportDocument(ReportData report, int keyColumns)
    {
        // ColumnWidth equal to the page width keeps the text in a single column. The top padding
        // is 52 + 44 = 96 and the bottom padding is 52 + 30 = 82, which leaves the header and
        // footer bands free.
        var document = new FlowDocument
        {
            PageWidth = PageWidth,
            PageHeight = PageHeight,
            PagePadding = new Thickness(PageMargin, PageMargin + HeaderHeight, PageMargin, PageMargin + FooterHeight),
            ColumnWidth = PageWidth,
            FontFamily = BodyFontFamily,
            FontSize = 12.5,
            Foreground = Ink,
            Background = Brushes.White,
            TextAlignment = TextAlignment.Left
        };

        var title = new Paragraph(new Run(Localizer.Choose(StringTable.GetString285(), StringTable.GetString286())))
        {
            FontSize = 20,
            FontWeight = FontWeights.Bold,
            TextAlignment = TextAlignment.Center,
            Margin = new Thickness(0, 0, 0, 14)
        };
        document.Blocks.Add(title);

        // The info table is added only when there is at least one field.
        if (report.Info.Count > 0)
            document.Blocks.Add(InfoTable(report.Info));
        // AppendDocument skips an empty section, so no heading appears without text beneath it.
        AppendDocument(document, Localizer.Choose(StringTable.GetString1520(), StringTable.GetString1521()), report.Findings);
        AppendDocument(document, Localizer.Choose(StringTable.GetString1522(), StringTable.GetString1523()), report.Impression);
        if (report.KeyImages.Count > 0)
        {
            document.Blocks.Add(Heading(StringTable.GetString1524()));
            document.Blocks.Add(ImageTable(report.KeyImages, Math.Clamp(keyColumns, 1, 2)));
        }
        if (!string.IsNullOrWhiteSpace(report.Signature))
        {
            document.Blocks.Add(new Paragraph(new Run(report.Signature))
            {
                TextAlignment = TextAlignment.Right,
                Foreground = Muted,
                Margin = new Thickness(0, 18, 0, 0)
            });
        }

        // Colours and table margins are applied last so they reach every block, including those
        // moved in from the sections.
        FlowDocumentConverter.ApplyThemeColors(document);
        FlowDocumentConverter.ApplyTableMargins(document, ContentWidth);
        return document;
    }

    /// <summary>
    /// The one-unit bottom border underlines the heading across the full content width.
    /// </summary>
    static Paragraph Heading(string text) =>
        new(new Run(text))
        {
            FontSize = 14,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 16, 0, 6),
            Padding = new Thickness(0, 0, 0, 3),
            BorderBrush = line,
            BorderThickness = new Thickness(0, 0, 0, 1)
        };

    /// <summary>
    /// Converts a section through a temporary FlowDocument, then moves its blocks across. A block
    /// can have only one parent, so each block is removed from the source before it is added to the
    /// destination. ToList takes a snapshot so the source collection can change during the loop.
    /// </summary>
    static void AppendDocument(FlowDocument destination, string title, Document document)
    {
        if (document is null || string.IsNullOrWhiteSpace(FlowDocumentConverter.ToPlainText(document)))
            return;
        destination.Blocks.Add(Heading(title));
        var source = new FlowDocument();
        FlowDocumentConverter.LoadDocumentModel(source, document);
        foreach (var block in source.Blocks.ToList())
        {
            source.Blocks.Remove(block);
            destination.Blocks.Add(block);
        }
    }

    /// <summary>
    /// Lays out fields two per row across four star columns in a label:value:label:value ratio of
    /// .8:1.7:.8:1.7. With an odd count the last row is padded. For example, 3 fields give 2 rows,
    /// and the second row holds field 2 plus a filler pair built from StringTable.GetString15().
    /// </summary>
    static Table InfoTable(List<(string Field, string Value)> info)
    {
        // The table draws only its left and top edges and each cell draws its right and bottom
        // edges, so every grid line is drawn once.
        var table = new Table { CellSpacing = 0, BorderBrush = line, BorderThickness = new Thickness(1, 1, 0, 0), Margin = new Thickness(0, 0, 0, 4) };
        foreach (var width in new double[] { .8, 1.7, .8, 1.7 })
            table.Columns.Add(new TableColumn { Width = new GridLength(width, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        for (var index = 0; index < info.Count; index += 2)
        {
            var row = new TableRow();
            for (var pair = index; pair < index + 2; pair++)
            {
                var label = pair < info.Count ? info[pair].Field : StringTable.GetString15();
                var value = pair < info.Count ? info[pair].Value : StringTable.GetString15();
                row.Cells.Add(CreateTableCell(label, Header, true));
                row.Cells.Add(CreateTableCell(value, null, false));
            }
            group.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// Passing a null background leaves the cell unfilled. Bold picks SemiBold rather than Bold.
    /// </summary>
    internal static TableCell CreateTableCell(string text, Brush background, bool bold)
    {
        var paragraph = new Paragraph(new Run(text)) { Margin = new Thickness(0) };
        return new TableCell(paragraph)
        {
            Background = background,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
            Padding = new Thickness(6, 4, 6, 4),
            BorderBrush = line,
            BorderThickness = new Thickness(0, 0, 1, 1)
        };
    }

    /// <summary>
    /// Builds rows of keyColumns cells. The last row keeps empty cells so the columns stay aligned.
    /// The height cap is 400 with one column and 270 with two.
    /// </summary>
    static Table ImageTable(List<(BitmapSource Image, string Text)> images, int keyColumns)
    {
        var table = new Table { CellSpacing = 8 };
        for (var column = 0; column < keyColumns; column++) table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        var group = new TableRowGroup();
        table.RowGroups.Add(group);
        // Spacing of 8 occurs keyColumns + 1 times across the content width of 689.7. With two
        // columns each image gets (689.7 - 24) / 2 = 332.85. With one column it gets 673.7.
        var imageWidth = (ContentWidth - 8 * (keyColumns + 1)) / keyColumns;
        var imageHeight = keyColumns == 1 ? 400.0 : 270;
        for (var index = 0; index < images.Count; index += keyColumns)
        {
            var row = new TableRow();
            for (var column = 0; column < keyColumns; column++)
            {
                var cell = new TableCell();
                if (index + column < images.Count)
                {
                    var (image, caption) = images[index + column];
                    // Math.Max keeps a zero pixel height from dividing by zero. With two columns,
                    // a 1000x500 image has ratio 2 and height min(270, 332.85 / 2) = 166.4. A
                    // 500x1000 image has ratio .5, so its height caps at 270 and its width is 135.
                    var ratio = image.PixelWidth / Math.Max(1d, image.PixelHeight);
                    var height = Math.Min(imageHeight, imageWidth / ratio);
                    // The border takes the image's exact aspect size, so the black background hugs
                    // the image instead of filling the cell.
                    var border = new Border
                    {
                        Background = Brushes.Black,
                        Child = new System.Windows.Controls.Image { Source = image, Stretch = Stretch.Uniform },
                        Width = height * ratio,
                        Height = height,
                        HorizontalAlignment = HorizontalAlignment.Center
                    };
                    cell.Blocks.Add(new BlockUIContainer(border) { Margin = new Thickness(0) });
                    cell.Blocks.Add(new Paragraph(new Run(caption))
                    {
                        FontSize = 10.5,
                        Foreground = Muted,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 3, 0, 4)
                    });
                }
                row.Cells.Add(cell);
            }
            group.Rows.Add(row);
        }
        return table;
    }

    /// <summary>
    /// Caps the longer side at maxSize while keeping the aspect. With the default of 1400, a
    /// 2800x1400 source scales by .5 to 1400x700. Smaller sources are returned unchanged.
    /// </summary>
    public static BitmapSource ScaleImage(BitmapSource source, int maxSize = 1400)
    {
        var size = Math.Max(source.PixelWidth, source.PixelHeight);
        if (size <= maxSize) return source;
        var scale = (double)maxSize / size;
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return scaled;
    }
}
/// <summary>
/// Delegates pagination to the FlowDocument's own paginator and adds an overlay on each page it
/// returns.
/// </summary>
sealed class ReportPaginator : DocumentPaginator
{
    readonly DocumentPaginator _pages;
    readonly ReportData _report;

    public ReportPaginator(FlowDocument document, ReportData report)
    {
        _report = report;
        _pages = ((IDocumentPaginatorSource)document).DocumentPaginator;
        // Fixing the page size and counting the pages up front means PageCount is known when the
        // footer draws its page total.
        _pages.PageSize = new Size(ReportDocumentBuilder.PageWidth, ReportDocumentBuilder.PageHeight);
        _pages.ComputePageCount();
    }

    public override bool IsPageCountValid => _pages.IsPageCountValid;
    public override int PageCount => _pages.PageCount;
    public override Size PageSize { get => _pages.PageSize; set => _pages.PageSize = value; }
    public override IDocumentPaginatorSource Source => _pages.Source;

    /// <summary>
    /// The page visual is added first and the overlay second, so the header and footer draw on top.
    /// The bleed and content boxes pass through unchanged.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var page = _pages.GetPage(pageNumber);
        var overlay = new DrawingVisual();
        using (var dc = overlay.RenderOpen())
            DrawHeader(dc, pageNumber);

        var decorated = new ContainerVisual();
        decorated.Children.Add(page.Visual);
        decorated.Children.Add(overlay);
        return new DocumentPage(decorated, PageSize, page.BleedBox, page.ContentBox);
    }

    /// <summary>
    /// Margin, page size and footer height are the ReportDocumentBuilder constants. The
    /// header rule sits at 52 + 36 = 88, inside the 52..96 header band. The footer text starts at
    /// 1122.5 - 52 - 30 + 10 = 1050.5, with its rule 4 units above.
    /// </summary>
    void DrawHeader(DrawingContext dc, int pageIndex)
    {
        var margin = ReportDocumentBuilder.PageMargin;
        var width = ReportDocumentBuilder.PageWidth;
        var height = ReportDocumentBuilder.PageHeight;
        var dark = new SolidColorBrush(Color.FromRgb(17, 24, 39));
        var teal = new SolidColorBrush(Color.FromRgb(14, 122, 168));
        var muted = new SolidColorBrush(Color.FromRgb(91, 103, 120));
        var rule = new Pen(new SolidColorBrush(Color.FromRgb(201, 209, 220)), 1);

        // The left title's baseline area starts at 52 + 6 = 58.
        var left = Styled(StringTable.GetString12(), 17, teal, FontWeights.Bold);
        dc.DrawText(left, new Point(margin, margin + 6));

        // Name and phone are right-aligned. The phone moves down by the name's height only when a
        // name was drawn; otherwise it takes the name's place at 54.
        var top = margin + 2;
        if (!string.IsNullOrWhiteSpace(_report.HospitalName))
        {
            var name = Styled(_report.HospitalName, 13, dark, FontWeights.SemiBold);
            dc.DrawText(name, new Point(width - margin - name.Width, top));
            top += name.Height;
        }
        if (!string.IsNullOrWhiteSpace(_report.HospitalPhone))
        {
            var phone = Styled(_report.HospitalPhone, 11, muted, FontWeights.Normal);
            dc.DrawText(phone, new Point(width - margin - phone.Width, top));
        }

        dc.DrawLine(rule, new Point(margin, margin + 36), new Point(width - margin, margin + 36));
        var footerY = height - margin - ReportDocumentBuilder.FooterHeight + 10;
        dc.DrawLine(rule, new Point(margin, footerY - 4), new Point(width - margin, footerY - 4));
        if (!string.IsNullOrWhiteSpace(_report.FooterLeft))
            dc.DrawText(Styled(_report.FooterLeft, 10, muted, FontWeights.Normal), new Point(margin, footerY));
        // pageIndex is zero-based, hence the + 1. The Math.Max means the total shown is never
        // smaller than the current page number.
        var page = Styled($"{pageIndex + 1}{StringTable.GetString517()}{Math.Max(PageCount, pageIndex + 1)}", 10, muted, FontWeights.Normal);
        dc.DrawText(page, new Point(width - margin - page.Width, footerY));
    }

    /// <summary>
    /// A pixels-per-DIP of 1 measures the text in the same 96 DPI units as the page constants.
    /// </summary>
    static FormattedText Styled(string text, double size, Brush brush, FontWeight weight) =>
        new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(ReportDocumentBuilder.BodyFontFamily, FontStyles.Normal, weight, FontStretches.Normal), size, brush, 1);
}

/// <summary>
/// Preview window that holds the current temporary XPS file open while the viewer shows it.
/// </summary>
sealed class PrintPreviewWindow : Window
{
    readonly ReportData _report;
    readonly DocumentViewer _viewer = new();
    readonly RadioButton _two;
    readonly RadioButton _one;
    readonly TextBlock _pageInfo;
    /// <summary>
    /// _xpsPath, _xps and _pages describe one rendered file and are cleared together by CloseXps.
    /// </summary>
    string? _xpsPath;
    XpsDocument? _xps;
    FixedDocumentSequence? _pages;

    public PrintPreviewWindow(ReportData report)
    {
        _report = report;
        Title = Localizer.Choose(StringTable.GetString1529(), StringTable.GetString1530());
        Width = 900;
        Height = 1000;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(11, 15, 20));
        Foreground = Brushes.White;
        try { Icon = new BitmapImage(new Uri(StringTable.GetString1531())); }
        catch { }

        _two = new RadioButton { Content = Localizer.Choose(StringTable.GetString1525(), StringTable.GetString1526()), Margin = new Thickness(6, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        _one = new RadioButton { Content = Localizer.Choose(StringTable.GetString1527(), StringTable.GetString1528()), VerticalAlignment = VerticalAlignment.Center };
        _pageInfo = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(143, 163, 191)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0)
        };
        (AppSettings.Load().PrintKeyColumns == 1 ? _one : _two).IsChecked = true;
        _one.Foreground = _two.Foreground = Brushes.White;
        _two.Checked += (_, _) => RefreshPages(true);
        _one.Checked += (_, _) => RefreshPages(true);

        var panel = new DockPanel { Margin = new Thickness(12, 10, 12, 10), LastChildFill = false };
        var modePanel = new StackPanel { Orientation = Orientation.Horizontal };
        var choice = new StackPanel { Orientation = Orientation.Horizontal };
        choice.Children.Add(new TextBlock { Text = StringTable.GetString1532(), VerticalAlignment = VerticalAlignment.Center, Foreground = Brushes.White });
        choice.Children.Add(_two);
        choice.Children.Add(_one);
        // The column choice affects only the image grid, so it is hidden when there are no key
        // images.
        if (report.KeyImages.Count == 0) choice.Visibility = Visibility.Collapsed;
        modePanel.Children.Add(choice);
        modePanel.Children.Add(_pageInfo);
        DockPanel.SetDock(modePanel, Dock.Left);
        panel.Children.Add(modePanel);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        actions.Children.Add(Action(Localizer.Choose(StringTable.GetString1533(), StringTable.GetString1534()), Print, false));
        actions.Children.Add(Action(Localizer.Choose(StringTable.GetString1535(), StringTable.GetString1536()), PrintToPdf, true));
        actions.Children.Add(Action(Localizer.Choose(StringTable.GetString1537(), StringTable.GetString1013()), (_, _) => Close(), false));
        DockPanel.SetDock(actions, Dock.Right);
        panel.Children.Add(actions);

        var shell = new DockPanel();
        DockPanel.SetDock(panel, Dock.Top);
        shell.Children.Add(panel);
        shell.Children.Add(_viewer);
        Content = shell;

        // The first build waits for Loaded, because RefreshPages does nothing before the window is
        // loaded.
        Loaded += (_, _) => RefreshPages(false);
        Closed += (_, _) => DisposePages();
    }

    Button Action(string label, RoutedEventHandler click, bool primary)
    {
        var button = new Button
        {
            Content = label,
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(16, 6, 16, 6)
        };
        // When no style is found under the key, the button keeps its default look.
        if (TryFindResource(primary ? StringTable.GetString112() : StringTable.GetString111()) is Style style)
            button.Style = style;
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Any state other than "one" checked counts as two columns.
    /// </summary>
    int KeyColumns => _one.IsChecked == true ? 1 : 2;

    /// <summary>
    /// Rebuilds the whole preview. When remember is true, the column choice is saved only if it
    /// differs from the stored value, and settings failures are ignored. Any build failure is shown
    /// in the page info text instead of being thrown.
    /// </summary>
    void RefreshPages(bool remember)
    {
        if (!IsLoaded) return;
        if (remember)
        {
            try
            {
                var settings = AppSettings.Load();
                if (settings.PrintKeyColumns != KeyColumns)
                {
                    settings.PrintKeyColumns = KeyColumns;
                    settings.Save();
                }
            }
            catch { }
        }

        try
        {
            // The previous file is released and deleted before a new one is written.
            CloseXps();
            var paginator = new ReportPaginator(ReportDocumentBuilder.BuildReportDocument(_report, KeyColumns), _report);
            var directory = Path.Combine(System.IO.Path.GetTempPath(), StringTable.GetString126(), StringTable.GetString1538());
            Directory.CreateDirectory(directory);
            // Removes leftover files older than a day before writing the new one.
            CleanupTemporaryFiles(directory);
            _xpsPath = Path.Combine(directory, string.Concat(StringTable.GetString1539(), Guid.NewGuid().ToString(StringTable.GetString1540()), StringTable.GetString1541()));
            // Disposing the writable package closes the file, so it can be reopened read-only for
            // the viewer.
            using (var package = new XpsDocument(_xpsPath, System.IO.FileAccess.ReadWrite, CompressionOption.Maximum))
                XpsDocument.CreateXpsDocumentWriter(package).Write(paginator);
            _xps = new XpsDocument(_xpsPath, System.IO.FileAccess.Read);
            _pages = _xps.GetFixedDocumentSequence();
            _viewer.Document = _pages;
            _pageInfo.Text = Localizer.Choose($"{paginator.PageCount}{StringTable.GetString1542()}", $"{paginator.PageCount}{StringTable.GetString1543()}");
        }
        catch (Exception ex)
        {
            _pageInfo.Text = string.Concat(Localizer.Choose(StringTable.GetString1544(), StringTable.GetString1545()), ex.Message);
        }
    }

    /// <summary>
    /// Detaches the viewer before closing the package, then deletes the file. Each step swallows
    /// its own failure so the later steps still run and the fields are always reset.
    /// </summary>
    void CloseXps()
    {
        _viewer.Document = null;
        _pages = null;
        try { _xps?.Close(); }
        catch { }
        _xps = null;
        if (_xpsPath is not null)
        {
            try { File.Delete(_xpsPath); }
            catch { }
            _xpsPath = null;
        }
    }

    void DisposePages() => CloseXps();

    /// <summary>
    /// Files written within the last 24 hours are kept; for example, one last written 30 hours ago
    /// is deleted. A failure on one file does not stop the others, and a failure to enumerate ends
    /// the cleanup quietly.
    /// </summary>
    static void CleanupTemporaryFiles(string directory)
    {
        try
        {
            foreach (var path in Directory.EnumerateFiles(directory, StringTable.GetString1546()))
            {
                if (File.GetLastWriteTimeUtc(path) >= DateTime.UtcNow.AddDays(-1)) continue;
                try { File.Delete(path); }
                catch { }
            }
        }
        catch { }
    }

    void Print(object sender, RoutedEventArgs e) => PrintTo(null);

    /// <summary>
    /// With a null queue the print dialog is shown and cancelling returns. A given queue skips the
    /// dialog. Nothing happens until a preview has been built.
    /// </summary>
    void PrintTo(PrintQueue? queue)
    {
        if (_pages is null) return;
        var dialog = new PrintDialog();
        if (queue is not null) dialog.PrintQueue = queue;
        else if (dialog.ShowDialog() != true) return;

        try
        {
            // Forces A4 portrait to match the page constants the document was laid out with.
            dialog.PrintTicket ??= new PrintTicket();
            dialog.PrintTicket.PageMediaSize = new PageMediaSize(PageMediaSizeName.ISOA4);
            dialog.PrintTicket.PageOrientation = PageOrientation.Portrait;
            dialog.PrintDocument(_pages.DocumentPaginator, Localizer.Choose(StringTable.GetString1549(), StringTable.GetString1550()));
            // The status text differs between the dialog path and the direct-queue path.
            _pageInfo.Text = queue is null
                ? Localizer.Choose(StringTable.GetString1551(), StringTable.GetString1552())
                : Localizer.Choose(StringTable.GetString1553(), StringTable.GetString1554());
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, string.Concat(Localizer.Choose(StringTable.GetString1555(), StringTable.GetString1556()), ex.Message), Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// When the named queue is not found, an information message is shown and nothing prints.
    /// </summary>
    void PrintToPdf(object sender, RoutedEventArgs e)
    {
        var queue = PrintPdfQueue();
        if (queue is null)
        {
            MessageBox.Show(this, Localizer.Choose(StringTable.GetString1547(), StringTable.GetString1548()), Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        PrintTo(queue);
    }

    /// <summary>
    /// Looks up a local print queue by name, ignoring case. Returns null when there is no match or
    /// when the print server cannot be queried.
    /// </summary>
    PrintQueue? PrintPdfQueue()
    {
        try
        {
            using var server = new LocalPrintServer();
            return server.GetPrintQueues().FirstOrDefault(q => string.Equals(q.Name, StringTable.GetString4148(), StringComparison.OrdinalIgnoreCase));
        }
        catch { return null; }
    }
}

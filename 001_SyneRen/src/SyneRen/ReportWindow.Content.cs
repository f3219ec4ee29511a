/*
 * Builds two text forms of a list of report sections: an HTML body wrapped in a header of byte
 * offsets, and an RTF body. It also holds the report window's constructor, content loading,
 * editing events and table layout. Each section is either free text, written line by line, or a
 * grid of cells; grid column widths become percentages for HTML and cumulative right edges for
 * RTF. Loading and programmatic updates set isInitializing so that text-change handlers neither
 * mark the report dirty nor raise ContentEdited. AvailableWidth is the shared base for hit-testing
 * a table's right edge and for fitting calculator tables to their content.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    /// <summary>
    /// Sections are appended in list order, and the finished body goes through WrapClipboardHtml. A
    /// text section is written one line at a time. A grid section becomes a table whose column
    /// widths are each width's share of the sum, so widths 1 and 3 give 25 and 75. Empty text lines
    /// and empty cells get a fixed filler string instead of nothing.
    /// </summary>
    private static string BuildHtmlBody(List<ReportSection> groupings)
    {
        StringBuilder stringBuilder = new StringBuilder();
        foreach (ReportSection eachTableInfo in groupings)
        {
            double totalWidth;
            if (eachTableInfo.Grid == null)
            {
                // Null text falls back to a string-table default, and one string-table replacement
                // runs before the split on '\n', so each resulting line is encoded on its own.
                string[] array = (eachTableInfo.Text ?? StringTable.GetString15()).Replace(StringTable.GetString1608(), StringTable.GetString130()).Split('\n');
                foreach (string text in array)
                {
                    stringBuilder.Append(StringTable.GetString1610()).Append((text.Length != 0) ? EncodeHtml(text) : StringTable.GetString1611()).Append(StringTable.GetString1612());
                }
            }
            else
            {
                // If the widths sum to zero, each percentage below is 0/0 and formats as NaN. An
                // empty Widths list writes no column entries.
                totalWidth = eachTableInfo.Widths.Sum();
                _ = stringBuilder.Append(StringTable.GetString1613());
                _ = stringBuilder.Append(StringTable.GetString1614()).Append(eachTableInfo.WidthPercent).Append(StringTable.GetString1615());
                _ = stringBuilder.Append(StringTable.GetString1616());
                foreach (double item in eachTableInfo.Widths)
                {
                    // For widths 2, 2 and 4 the written values are 25, 25 and 50, formatted with a
                    // string-table format.
                    _ = stringBuilder.Append(StringTable.GetString1617()).Append((item / totalWidth * 100.0).ToString(StringTable.GetString1618())).Append(StringTable.GetString1619());
                }

                _ = stringBuilder.Append(StringTable.GetString1620());
                foreach (List<CellOptions> eachRow in eachTableInfo.Grid)
                {
                    _ = stringBuilder.Append(StringTable.GetString1621());
                    foreach (CellOptions info in eachRow)
                    {
                        _ = stringBuilder.Append(StringTable.GetString1622());
                        // The bold marker and the span go inside the cell's opening text before
                        // the quote and '>' close it. The span is written only when it is above 1.
                        if (info.IsBold)
                        {
                            _ = stringBuilder.Append(StringTable.GetString1623());
                        }

                        _ = stringBuilder.Append('"');
                        if (info.Span > 1)
                        {
                            _ = stringBuilder.Append(StringTable.GetString1624()).Append(info.Span).Append(StringTable.GetString1317());
                        }

                        _ = stringBuilder.Append('>');
                        // Multi-line cell text is split on '\n', and each line is encoded and
                        // joined with a string-table separator, so line breaks survive. Empty text
                        // gets the same filler as an empty line.
                        _ = stringBuilder.Append((info.Text.Length != 0) ? string.Join(StringTable.GetString1625(), info.Text.Split('\n').Select(EncodeHtml)) : StringTable.GetString1611());
                        _ = stringBuilder.Append(StringTable.GetString1626());
                    }

                    _ = stringBuilder.Append(StringTable.GetString1627());
                }

                _ = stringBuilder.Append(StringTable.GetString1628());
            }
        }

        return WrapClipboardHtml(stringBuilder.ToString());
    }

    private static string EncodeHtml(string text)
    {
        return WebUtility.HtmlEncode(text);
    }

    /// <summary>
    /// Prefixes the body with a header formatted with four UTF-8 byte offsets: header length, total
    /// end, body start and body end. UTF-8 byte counts are used because non-ASCII characters take
    /// more than one byte. The header is measured once, formatted with zeros, so the offsets hold
    /// only when the real numbers format to the same byte count. For example, a 100-byte header, a
    /// 20-byte prefix, a 50-byte body and a 30-byte suffix give 100, 200, 120 and 170.
    /// </summary>
    private static string WrapClipboardHtml(string text)
    {
        int byteCount = Encoding.UTF8.GetByteCount(string.Format(StringTable.GetString1629(), 0, 0, 0, 0));
        int htmlFragmentStartPos = byteCount + Encoding.UTF8.GetByteCount(StringTable.GetString1630());
        int fragmentEnd = htmlFragmentStartPos + Encoding.UTF8.GetByteCount(text);
        int htmlEnd = fragmentEnd + Encoding.UTF8.GetByteCount(StringTable.GetString1631());

        return string.Format(StringTable.GetString1629(), byteCount, htmlEnd, htmlFragmentStartPos, fragmentEnd) + StringTable.GetString1630() + text + StringTable.GetString1631();
    }

    /// <summary>
    /// The body opens with a string-table prefix and is closed by the final '}', with sections
    /// written in order. Text lines are escaped with EscapeRtfText. Each grid row first writes one
    /// right-edge entry per cell, then the cell contents.
    /// </summary>
    private static string BuildRtfBody(List<ReportSection> grouping)
    {
        var stringBuilder = new StringBuilder();
        _ = stringBuilder.Append(StringTable.GetString1632());
        foreach (ReportSection eachTableInfo in grouping)
        {
            if (eachTableInfo.Grid == null)
            {
                string[] array = (eachTableInfo.Text ?? StringTable.GetString15()).Replace(StringTable.GetString1608(), StringTable.GetString130()).Split('\n');
                foreach (string text in array)
                {
                    _ = stringBuilder.Append(StringTable.GetString1633()).Append(EscapeRtfText(text)).Append(StringTable.GetString1634());
                }
            }
            else
            {
                double total = eachTableInfo.Widths.Sum();
                // WidthPercent is used as a width percentage of 9000 units, with integer division. For
                // example, 50 gives 4500.
                int rtfPercentageClipRight = 9000 * eachTableInfo.WidthPercent / 100;
                // Right edges accumulate. With widths 1, 1 and 2 and WidthPercent 100, the edges
                // are 2250, 4500 and 9000.
                var list = new List<int>();
                double soFar = 0.0;
                foreach (double item in eachTableInfo.Widths)
                {
                    soFar += item;
                    list.Add((int)Math.Round(soFar / total * rtfPercentageClipRight));
                }

                foreach (List<CellOptions> eachRow in eachTableInfo.Grid)
                {
                    _ = stringBuilder.Append(StringTable.GetString1635());
                    // spanTotal counts the columns covered so far, so a cell ends at the edge of
                    // the last column it spans. Min clamps rows that span past the column count to
                    // the last edge, and with no widths every cell ends at the table's full right
                    // edge. With edges 2250, 4500 and 9000, cells spanning 2 and 1 end at 4500 and
                    // 9000.
                    int spanTotal = 0;
                    foreach (CellOptions info in eachRow)
                    {
                        spanTotal += info.Span;
                        int rightEdge = ((list.Count != 0) ? list[Math.Min(list.Count, spanTotal) - 1] : rtfPercentageClipRight);
                        _ = stringBuilder.Append(StringTable.GetString1636()).Append(StringTable.GetString1637()).Append(rightEdge)
                            .Append(' ');
                    }

                    // A second pass over the same row writes the contents, after all of the row's
                    // edge entries have been written.
                    foreach (CellOptions info2 in eachRow)
                    {
                        _ = stringBuilder.Append(StringTable.GetString1638());
                        if (info2.IsBold)
                        {
                            _ = stringBuilder.Append(StringTable.GetString1639()).Append(EscapeRtfText(info2.Text)).Append('}');
                        }
                        else
                        {
                            _ = stringBuilder.Append(EscapeRtfText(info2.Text));
                        }

                        _ = stringBuilder.Append(StringTable.GetString1640());
                    }

                    _ = stringBuilder.Append(StringTable.GetString1641());
                }

                _ = stringBuilder.Append(StringTable.GetString1642());
            }
        }

        _ = stringBuilder.Append('}');
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Drops '\r' and replaces backslash, braces, '\n' and tab with string-table sequences.
    /// Characters below U+0080 are kept as they are; every other UTF-16 code unit is written as a
    /// signed 16-bit number followed by '?'. The cast to short makes code units above 32767
    /// negative, so U+00E9 gives 233 and U+FFFD gives -3.
    /// </summary>
    private static string EscapeRtfText(string text)
    {
        var stringBuilder = new StringBuilder();
        foreach (char c in text)
        {
            switch (c)
            {
                case '\r':
                    // Each case ends with continue, which skips the ASCII check below, so a
                    // special character is written only once.
                    continue;
                case '\\':
                    _ = stringBuilder.Append(StringTable.GetString1643());
                    continue;
                case '{':
                    _ = stringBuilder.Append(StringTable.GetString1644());
                    continue;
                case '}':
                    _ = stringBuilder.Append(StringTable.GetString1645());
                    continue;
                case '\n':
                    _ = stringBuilder.Append(StringTable.GetString1646());
                    continue;
                case '\t':
                    _ = stringBuilder.Append(StringTable.GetString1647());
                    continue;
            }

            if (c < '\u0080')
            {
                _ = stringBuilder.Append(c);
            }
            else
            {
                _ = stringBuilder.Append(StringTable.GetString1648()).Append((short)c).Append('?');
            }
        }

        return stringBuilder.ToString();
    }

    /// <summary>
    /// One ColumnResizeHandler is created per editor and receives its cursor and mouse events. The
    /// cursor query is registered with handledEventsToo, so the handler still sees it after the
    /// text box has marked it handled.
    /// </summary>
    private void AttachResizeHandlers(RichTextBox contentRichTextBox)
    {
        var resizeHandler = new ColumnResizeHandler { Owner = this, TextBox = contentRichTextBox };
        resizeHandler.TextBox.AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(resizeHandler.OnQueryCursor), handledEventsToo: true);
        resizeHandler.TextBox.PreviewMouseLeftButtonDown += resizeHandler.OnMouseDown;
        resizeHandler.TextBox.PreviewMouseMove += resizeHandler.OnMouseMove;
        resizeHandler.TextBox.PreviewMouseLeftButtonUp += resizeHandler.OnMouseUp;
        resizeHandler.TextBox.LostMouseCapture += resizeHandler.OnLostCapture;
    }

    private static double ContentLeftOffset(RichTextBox richTextBox)
    {
        // Sums left border, padding and page padding: the x offset from the box's edge to where
        // document content starts.
        return richTextBox.BorderThickness.Left + richTextBox.Padding.Left + richTextBox.Document.PagePadding.Left;
    }

    /// <summary>
    /// Returns the first table, in document order, whose right edge lies within 5 units of the
    /// point horizontally. The flag is true when the point is also within 6 units of the table's
    /// bottom, and false when it lies between top and bottom. For example, offset 8, text width 400
    /// and 50 percent put the edge at 208, so x from 203 to 213 qualifies. Returns null when
    /// nothing matches or the text width is not positive.
    /// </summary>
    private static (Table table, bool isColumnResizeHandle)? HitTestTableResize(RichTextBox richTextBox, Point clientPosition)
    {
        double richTextBoxTextWidth = AvailableWidth(richTextBox);

        if (richTextBoxTextWidth <= 0)
        {
            return null;
        }

        foreach (Table item in richTextBox.Document.Blocks.OfType<Table>())
        {
            // Rows without cells are dropped, so the first and last rows used for top and bottom
            // each have a cell. Tables with no such rows are skipped.
            var list = item.RowGroups.SelectMany((TableRowGroup x) => x.Rows).Where((TableRow x) => x.Cells.Count > 0)
                .ToList();
            if (list.Count == 0)
            {
                continue;
            }

            // Capture table start and end Y positions to allow the mouse cursor graphic to be applied.
            var tableCell = list[0].Cells[0];
            // The top is the first cell's content start, minus its top padding and 1. The bottom
            // is the lowest content end in the last row, plus padding and 1.
            double top = tableCell.ContentStart.GetCharacterRect(LogicalDirection.Forward).Top
                         - tableCell.Padding.Top - 1.0;
            double y = list[list.Count - 1].Cells.Max((TableCell x) =>
                x.ContentEnd.GetCharacterRect(LogicalDirection.Backward).Bottom + x.Padding.Bottom + 1.0);

            // An empty character rect reports infinite edges, so a table without usable layout is
            // skipped rather than hit-tested.
            if (double.IsInfinity(top) || double.IsInfinity(y))
            {
                continue;
            }

            double rightEdge = ContentLeftOffset(richTextBox)
                          + richTextBoxTextWidth * Math.Min(FlowDocumentConverter.GetWidthPercent(item), 100) / 100.0;
            bool nearRightEdge = Math.Abs(clientPosition.X - rightEdge) <= 5.0;
            // The bottom test runs first, so a point near the bottom-right corner reports the
            // resize handle even though it is also inside the vertical range.
            if (nearRightEdge && Math.Abs(clientPosition.Y - y) <= 6.0)
            {
                return (table: item, isColumnResizeHandle: true);
            }

            if (nearRightEdge && clientPosition.Y >= top && clientPosition.Y <= y)
            {
                return (table: item, isColumnResizeHandle: false);
            }
        }

        return null;
    }

    private string studyDateText = StringTable.GetString15();

    private readonly List<(TextPointer, string, Brush)> PendingColors = new List<(TextPointer, string, Brush)>();

    /// <summary>
    /// Both editors receive the same document defaults and handlers, so handlers that care which
    /// editor fired compare the sender. Calculator setup runs last, after both editors are wired.
    /// </summary>
    public ReportWindow(bool isCalculator = false)
    {
        SourceInitialized += OnSourceInitialized;
        InitializeComponent();
        editor = FindingsEditor;
        FindingsEditor.IsDocumentEnabled = true;
        // OnCalcTextChanged restarts this timer on each edit, so Tick fires only after 400 ms
        // without further edits.
        refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
        refreshTimer.Tick += OnRefreshTimerTick;
        foreach (RichTextBox richTextBox in new RichTextBox[] { FindingsEditor, ImpressionEditor })
        {
            ApplyDocumentDefaults(richTextBox.Document);
            richTextBox.GotKeyboardFocus += OnEditorFocusChanged;
            richTextBox.TextChanged += OnCalcTextChanged;
            richTextBox.PreviewKeyDown += OnReportKeyDown;
            richTextBox.PreviewTextInput += OnEditorTextInput;
            richTextBox.SelectionChanged += OnEditorSelectionChanged;
            richTextBox.PreviewMouseLeftButtonUp += OnEditorMouseUp;
            CommandManager.AddPreviewExecutedHandler(richTextBox, OnCommandExecuted);
            richTextBox.PreviewDragOver += OnRichTextDragOver;
            richTextBox.PreviewDrop += OnRichTextDrop;
            richTextBox.ContextMenu = new ContextMenu { Style = TryFindResource(StringTable.GetString195()) as Style };
            richTextBox.ContextMenuOpening += OnContextMenuOpening;
            richTextBox.SizeChanged += OnRichTextSizeChanged;
            AttachResizeHandlers(richTextBox);
            HookTextInput(richTextBox);
        }

        if (isCalculator)
        {
            InitializeCalculator();
        }
    }

    /// <summary>
    /// Subtracts both paddings, both page paddings, the system vertical scroll bar width and a
    /// fixed 4 from the actual width. A narrow or unmeasured box can give zero or less, which
    /// callers check. For example, width 600, paddings 2 each, page paddings 4 each and a 17 scroll
    /// bar give 567.
    /// </summary>
    private static double AvailableWidth(RichTextBox richTextBoxWithTables)
    {
        return richTextBoxWithTables.ActualWidth
               - richTextBoxWithTables.Padding.Left
               - richTextBoxWithTables.Padding.Right
               - richTextBoxWithTables.Document.PagePadding.Left
               - richTextBoxWithTables.Document.PagePadding.Right
               - SystemParameters.VerticalScrollBarWidth
               - 2 * 2;
    }

    /// <summary>
    /// Table margins are applied in every window; fitting columns to content runs only in
    /// calculator mode.
    /// </summary>
    private void ApplyDocumentWidth(RichTextBox richTextBox)
    {
        FlowDocumentConverter.ApplyTableMargins(richTextBox.Document, AvailableWidth(richTextBox));

        if (IsCalculator)
        {
            FitTablesToWidth(richTextBox);
        }
    }

    /// <summary>
    /// Tables that pass IsMultiColumn are grouped by column count. Single-span cell text is
    /// measured to get a minimum width per column, the group's width percent is raised if those
    /// minimums do not fit, and every table in the group then receives the same column widths.
    /// </summary>
    private void FitTablesToWidth(RichTextBox richTextBox)
    {
        // Set column widths based on the contents, ending up with all tables having the same multiple-column widths.

        // Starting point for overall <Table> width.
        double availableWidth = AvailableWidth(richTextBox);
        if (availableWidth <= 0)
        // Can happen.
        {
            return;
        }

        // FormattedText needs the box's DPI scale to measure text the way it will be drawn.
        double pixelsPerDip = VisualTreeHelper.GetDpi(richTextBox).PixelsPerDip;

        var contentRichTextBox = richTextBox;
        foreach (var sameColumnTables in contentRichTextBox.Document.Blocks.OfType<Table>().Where(IsMultiColumn)
                     .GroupBy((Table x) => x.Columns.Count))
        {
            var list = sameColumnTables.ToList();
            int tableColumnCount = sameColumnTables.Key;
            var minWidths = new double[tableColumnCount];
            foreach (Table item in list)
            {
                foreach (TableRow tableRow in item.RowGroups.SelectMany((TableRowGroup x) => x.Rows))
                {
                    int i = 0;
                    foreach (TableCell tableCell in tableRow.Cells)
                    {
                        // ColumnSpan below 1 counts as 1. Spanning cells and cells past the column
                        // count advance the index but add no minimum, so only single-column cells
                        // size columns.
                        int span = Math.Max(1, tableCell.ColumnSpan);
                        if (span != 1 || i >= tableColumnCount) // or skip if the cell will span multiple columns for now
                        {
                            i += span;
                            continue;
                        }

                        var typeface = new Typeface(tableCell.FontFamily, tableCell.FontStyle, tableCell.FontWeight,
                            tableCell.FontStretch);
                        double textWidth = 0.0;
                        // Each line is measured separately and the widest counts, so lines of 40
                        // and 90 units contribute 90.
                        string[] lines = EchoReportParser.GetCellText(tableCell).Split('\n');
                        foreach (string text in lines)
                        {
                            textWidth = Math.Max(textWidth,
                                new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, tableCell.FontSize,
                                        Brushes.Black, pixelsPerDip).WidthIncludingTrailingWhitespace);
                        }

                        // Cells holding an inline UI element get 18 extra units.
                        if (tableCell.Blocks.OfType<Paragraph>().Any(paragraph => paragraph.Inlines.OfType<InlineUIContainer>().Any()))
                        {
                            textWidth += 18.0;
                        }

                        // The candidate is text width, plus left and right padding, plus 6; for
                        // example 90 with paddings 2 and 2 gives 100, kept only if it beats the
                        // column's current minimum.
                        minWidths[i] = Math.Max(minWidths[i], textWidth + tableCell.Padding.Left + tableCell.Padding.Right + 6.0);

                        i += span;
                    }
                }
            }

            for (int num2 = 0; num2 < tableColumnCount; num2++)
            {
                // Every column gets at least 28, including columns that had no single-span cell.
                minWidths[num2] = Math.Max(minWidths[num2], 28.0);
            }

            // The group starts from its largest width percent, capped at 100. If that share of the
            // available width is below the required width, the percent is raised and rounded up.
            // For example, available 500 and minimums summing to 298 give 300 required; 50 percent
            // fits only 250, so the percent becomes 60.
            double requiredWidth = minWidths.Sum() + 2.0;
            int widthPercent = Math.Min(list.Max(FlowDocumentConverter.GetWidthPercent), 100);
            if (availableWidth * widthPercent / 100.0 < requiredWidth && widthPercent < 100)
            {
                widthPercent = Math.Min(100, (int)Math.Ceiling(requiredWidth / availableWidth * 100.0));
            }

            foreach (Table item2 in list)
            {
                if (FlowDocumentConverter.GetWidthPercent(item2) != widthPercent)
                {
                    FlowDocumentConverter.SetWidthPercent(item2, widthPercent);
                }
            }

            // Margins are reapplied after the group's percent may have changed.
            FlowDocumentConverter.ApplyTableMargins(richTextBox.Document, availableWidth);

            double targetWidth = availableWidth * widthPercent / 100.0;
            var anyTable = list[0];
            // The first table's existing widths are kept only when their star values sum above
            // zero and IsWideEnough accepts every column against the minimums and target width.
            // Otherwise every table gets fixed pixel widths equal to the minimums.
            double totalStars = anyTable.Columns.Sum(static (TableColumn x) => x.Width.Value);
            var widthFilter = new ColumnWidthFilter { MinWidths = minWidths, TotalWidth = targetWidth, TotalStars = totalStars };
            var widths = totalStars > 0.0 && anyTable.Columns.Select<TableColumn, bool>(widthFilter.IsWideEnough)
                .All(static flag => flag)
                ? anyTable.Columns.Select(static x => x.Width).ToArray()
                : minWidths.Select(static x => new GridLength(x, GridUnitType.Pixel)).ToArray();
            foreach (Table item3 in list)
            {
                for (int num5 = 0; num5 < tableColumnCount; num5++)
                {
                    if (item3.Columns[num5].Width != widths[num5])
                    {
                        item3.Columns[num5].Width = widths[num5];
                    }
                }
            }
        }
    }

    /// <summary>
    /// Sets IsDirty before notifying subscribers, so handlers see the report as dirty.
    /// </summary>
    private void RaiseContentEdited()
    {
        IsDirty = true;
        contentEditedHandlers?.Invoke();
    }

    /// <summary>
    /// Null means there is no calculation text; SetContent, OnCalcTextChanged and
    /// RefreshCalculation skip calculated-cell work in that case.
    /// </summary>
    public string? Calc
    {
        get => calcText;
        private set => calcText = value;
    }

    public bool IsDirty
    {
        get => isDirtyFlag;
        private set => isDirtyFlag = value;
    }

    /// <summary>
    /// Raised after IsDirty is set by edits in either editor or the creator box, never while
    /// isInitializing is true.
    /// </summary>
    public event Action? ContentEdited
    {
        add => contentEditedHandlers += value;
        remove => contentEditedHandlers -= value;
    }

    /// <summary>
    /// Everything runs with isInitializing set, so TextChanged events fired by the load neither set
    /// IsDirty nor restart the timer. The finally clears the flag even if loading throws, while
    /// IsDirty is cleared and the banner hidden only after a successful load. Calculated cells are
    /// filled before theme colours and the refresh, and widths are applied last, once content is in
    /// place.
    /// </summary>
    public void SetContent(Document findingsDoc, Document impressionDoc, string? calc)
    {
        isInitializing = true;

        try
        {
            FlowDocumentConverter.LoadDocumentModel(FindingsEditor.Document, findingsDoc);
            FlowDocumentConverter.LoadDocumentModel(ImpressionEditor.Document, impressionDoc);

            Calc = calc;
            currentTemplate = null;
            if (Calc != null)
            {
                EchoReportParser.FillCalculatedCells(FindingsEditor.Document, Calc);
            }

            if (IsCalculator)
            {
                FlowDocumentConverter.ApplyThemeColors(FindingsEditor.Document);
            }

            RefreshCalculatedCells();

            ApplyDocumentWidth(FindingsEditor);
            ApplyDocumentWidth(ImpressionEditor);
        }
        finally
        {
            isInitializing = false;
        }

        IsDirty = false;
        HideBanner();
    }

    /// <summary>
    /// Each read converts the live editor document anew; Findings and IsContentEmpty each trigger
    /// further conversions.
    /// </summary>
    public Document FindingsDoc => FlowDocumentConverter.ToDocumentModel(FindingsEditor.Document);

    public Document ImpressionDoc => FlowDocumentConverter.ToDocumentModel(ImpressionEditor.Document);

    public string Findings => FlowDocumentConverter.ToPlainText(FindingsDoc);

    public string Impression => FlowDocumentConverter.ToPlainText(ImpressionDoc);

    public bool IsContentEmpty => FindingsDoc.IsEmpty && ImpressionDoc.IsEmpty;

    /// <remarks>
    /// Clears the dirty flag.
    /// </remarks>
    public void MarkClean()
    {
        IsDirty = false;
    }

    public string ReportCreator
    {
        get { return ReportCreatorBox.Text; }
        // A null value becomes a string-table default. The flag keeps OnReportCreatorTextChanged
        // from treating a programmatic assignment as a user edit.
        set
        {
            isInitializing = true;
            try
            {
                ReportCreatorBox.Text = value ?? StringTable.GetString15();
            }
            finally
            {
                isInitializing = false;
            }
        }
    }

    private void OnReportCreatorTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isInitializing)
        {
            return;
        }

        IsDirty = true;
        contentEditedHandlers?.Invoke();
    }

    private static void ApplyDocumentDefaults(FlowDocument document)
    {
        document.PagePadding = new Thickness(4);
        document.FontFamily = new FontFamily(StringTable.GetString105());
        document.FontSize = 14;
        // NaN line height lets WPF size lines automatically from the font.
        document.LineHeight = double.NaN;
    }

    /// <summary>
    /// This handler is shared by both editors, but the refresh timer restarts only for
    /// FindingsEditor and only while Calc is set. Stop before Start resets the 400 ms countdown.
    /// </summary>
    private void OnCalcTextChanged(object sender, TextChangedEventArgs e)
    {
        if (isInitializing)
        {
            return;
        }

        IsDirty = true;
        contentEditedHandlers?.Invoke();
        if (Calc != null && sender == FindingsEditor)
        {
            refreshTimer.Stop();
            refreshTimer.Start();
        }
    }

    /// <summary>
    /// Refilling calculated cells changes the document, so isInitializing is set around it to keep
    /// those changes from counting as edits. Table fitting runs after the flag is cleared.
    /// </summary>
    private void RefreshCalculation()
    {
        if (Calc == null)
        {
            return;
        }

        isInitializing = true;
        try
        {
            EchoReportParser.FillCalculatedCells(FindingsEditor.Document, Calc);
        }
        finally
        {
            isInitializing = false;
        }

        if (IsCalculator)
        {
            FitTablesToWidth(FindingsEditor);
        }
    }

    public void SetTitles(string patientCaption, string studyCaption)
    {
        PatientLabel.Text = patientCaption;
        StudyLabel.Text = studyCaption;
    }

    public void SetFooterText(string value)
    {
        FooterBlock.Text = value;
    }

    public void SetNoteText(string value)
    {
        StatusText.Text = value;
    }

    /// <summary>
    /// Only one banner action is held; a later call replaces both the text and the action.
    /// </summary>
    public void ShowBanner(string text, Action action)
    {
        BannerText.Text = text;
        bannerAction = action;
        BannerBorder.Visibility = Visibility.Visible;
    }

    public void HideBanner()
    {
        BannerBorder.Visibility = Visibility.Collapsed;
        bannerAction = null;
    }

    /// <summary>
    /// The action is copied before HideBanner clears the field and is invoked after hiding, so an
    /// action that shows a new banner keeps it visible.
    /// </summary>
    private void OnBannerActionClick(object sender, RoutedEventArgs e)
    {
        var action = bannerAction;
        HideBanner();
        action?.Invoke();
    }

    private void OnBannerDismissClick(object sender, RoutedEventArgs e)
    {
        HideBanner();
    }

    public event Action? SaveRequested
    {
        add => saveHandlers += value;
        remove => saveHandlers -= value;
    }

    public event Action? PrintRequested
    {
        add => printHandlers += value;
        remove => printHandlers -= value;
    }

    private void OnPrintClick(object sender, RoutedEventArgs e)
    {
        printHandlers?.Invoke();
    }

    public event Action? DeleteRequested
    {
        // Subscribers are stored in clearRequested.
        add => clearRequested += value;
        remove => clearRequested -= value;
    }

    public event Action? RefreshRequested
    {
        add => refreshHandlers += value;
        remove => refreshHandlers -= value;
    }

    public event Action? SettingsChanged
    {
        add => settingsChangedHandlers += value;
        remove => settingsChangedHandlers -= value;
    }

    /// <summary>
    /// Save, print and refresh clicks simply forward to subscribers; with none attached, the click
    /// does nothing.
    /// </summary>
    private void OnSaveClick(object sender, RoutedEventArgs e)
    {
        saveHandlers?.Invoke();
    }

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        refreshHandlers?.Invoke();
    }
}

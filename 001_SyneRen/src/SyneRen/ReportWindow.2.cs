/*
 * Builds the report window, which hosts two rich-text editors, and puts their selected tables on
 * the clipboard as plain text, HTML and RTF. The constructor gives both editors the same document
 * style and event handlers, including a per-editor column-resize handler. When a selection spans a
 * table, copying collects the overlapping blocks into ColumnWidthState parts, and the three
 * builders each render that same list. Table layout code measures cell text so that tables with
 * the same column count get shared column widths in calculator mode. LoadReport fills both editors
 * from report models, clears per-table state and then rebuilds, recalculates and fits tables in a
 * fixed order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Core;
using App.Dialogs;
using Strings = Resources.Strings;

namespace SyneRen
{
    internal partial class ReportWindow : Window
    {
        /// <summary>
        /// The optional flag only switches to the calculator view after both editors are fully
        /// wired.
        /// </summary>
        public ReportWindow(bool calc = false)
        {
            // Subscribed before InitializeComponent so the handler is in place before the window's
            // source can be created.
            SourceInitialized += OnSourceInitialized;
            InitializeComponent();

            // The findings editor is the active editor until OnEditorFocused reports keyboard
            // focus in another one.
            activeEditor = ContentEditor;
            ContentEditor.IsDocumentEnabled = true;

            // The idle timer is only created and hooked here; nothing in this constructor starts
            // it.
            refreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(400) };
            refreshTimer.Tick += OnIdleTick;

            // Both editors get the same style and the same handlers, so each handler has to work
            // out from its sender which editor raised it.
            foreach (var rtb in new[] { ContentEditor, ImpressionEditor })
            {
                ApplyDocumentStyle(rtb.Document);

                rtb.GotKeyboardFocus += OnEditorFocused;
                rtb.TextChanged += OnFindingsTextChanged;
                rtb.PreviewKeyDown += OnEditorKeyDown;
                rtb.PreviewTextInput += OnTextComposed;
                rtb.SelectionChanged += OnEditorLoaded;
                rtb.PreviewMouseLeftButtonUp += OnEditorMouseDown;
                // Registered through CommandManager so built-in editing commands such as copy and
                // paste reach RichTextBox_PreviewExecuted before the control runs them.
                CommandManager.AddPreviewExecutedHandler(rtb, RichTextBox_PreviewExecuted);
                rtb.PreviewDragOver += OnEditorDragOver;
                rtb.PreviewDrop += OnEditorDrop;
                rtb.ContextMenu = new ContextMenu { Style = TryFindResource(Strings.context_menu_style) as Style };
                rtb.ContextMenuOpening += OnContextMenuOpening;
                rtb.SizeChanged += OnEditorResized;

                AttachColumnResizeHandlers(rtb);
                HookInputEvents(rtb);
            }
            if (calc)
                ShowCalculatorView();
        }

        /// <summary>
        /// Calc and IsDirty only wrap backing fields, and their setters are private, so only this
        /// class can change them.
        /// </summary>
        public string? Calc { get => calcText; private set => calcText = value; }
        public bool IsDirty { get => awaitingUpdate; private set => awaitingUpdate = value; }

        private string blankText = Strings.empty;
        /// <summary>
        /// Subscribers are stored in the contentChanged delegate, which MarkEdited invokes.
        /// </summary>
        public event Action? ContentEdited { add => contentChanged += value; remove => contentChanged -= value; }

        private readonly List<InputRow> inputRows = new();
        /// <summary>
        /// Both per-table collections are keyed by Table instance and are cleared on every
        /// LoadReport, because a reload creates new tables.
        /// </summary>
        private readonly Dictionary<Table, List<int>> columnWidthsByTable = new();
        private readonly HashSet<Table> collapsedTables = new();
        private readonly List<(TextPointer Start, string Url, Brush Saved)> pendingHighlights = new();

        /// <summary>
        /// Returns false when the selection is empty, holds only whitespace inside one cell, or
        /// touches no table. A true result means the clipboard was handled here.
        /// </summary>
        private bool CopySelection(RichTextBox editor)
        {
            var s = editor.Selection;
            if (s.IsEmpty)
                return false;

            var ss = FindTableLocation(s.Start);
            var se = FindTableLocation(s.End);
            // Start and end in the same cell: only the trimmed cell text is copied, with no HTML
            // or RTF format.
            if (ss != null && se != null && ReferenceEquals(ss.Cell, se.Cell))
            {
                var item = s.Text.Trim();
                if (item.Length == 0)
                    return false;

                return CopyToClipboard(item, null, null);
            }

            var parts = new List<ColumnWidthState>();
            bool hit = false;
            // Keeps every top-level block that overlaps the selection. Tables go in through
            // BuildTableSection, and other blocks are clipped to the selected range.
            foreach (var item in editor.Document.Blocks)
                if (item.ElementEnd.CompareTo(s.Start) > 0 && item.ElementStart.CompareTo(s.End) < 0)
                {
                    if (item is Table table) { hit = true; parts.Add(BuildTableSection(table, s)); }
                    else
                        parts.Add(new()
                        {
                            Text = new TextRange(MaxPointer(item.ContentStart, s.Start), MinPointer(item.ContentEnd, s.End)).Text.TrimEnd('\r', '\n')
                        });
                }
            // Without a table there is nothing table-specific to export, so the method returns
            // false.
            if (!hit) return false;
            return CopyToClipboard(BuildPlainText(parts), BuildHtml(parts), BuildRtf(parts));
        }

        /// <summary>
        /// Return the later or earlier of two pointers, to clip a block's content range to the
        /// selection.
        /// </summary>
        private static TextPointer MaxPointer(TextPointer a, TextPointer b) => a.CompareTo(b) < 0 ? b : a;
        private static TextPointer MinPointer(TextPointer a, TextPointer b) => a.CompareTo(b) > 0 ? b : a;

        /// <summary>
        /// Every row that overlaps the selection is taken whole, with all its cells, together with
        /// the table's column widths and width percent.
        /// </summary>
        private static ColumnWidthState BuildTableSection(Table table, TextSelection s)
        {
            var rows = new List<List<CellInfo>>();
            foreach (var rg in table.RowGroups) foreach (var row in rg.Rows)
            {
                // A new factory per row, so the header and footer flags set for one row never
                // carry over to the next.
                var factory = new CellInfoFactory();
                if (row.ContentEnd.CompareTo(s.Start) > 0 && row.ContentStart.CompareTo(s.End) < 0)
                {
                    factory.IsHeader = Equals(row.Tag, FlowDocumentConverter.HeaderRowTag);
                    // A footer row is one cell spanning more than one column.
                    factory.IsFooter = row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1;
                    rows.Add(row.Cells.Select(factory.CreateInfo).ToList());
                }
            }
            var cols = table.Columns.Select(c => c.Width.Value).ToList();
            int percent = FlowDocumentConverter.GetWidthPercent(table);
            // A width percent outside 1–100, such as 0 or 150, becomes 100.
            return new() { Rows = rows, Columns = cols, Percent = percent > 0 && percent <= 100 ? percent : 100 };
        }

        /// <summary>
        /// UnicodeText and Text always carry the plain version. HTML is added as a UTF-8 stream and
        /// RTF as a string, each only when given.
        /// </summary>
        private bool CopyToClipboard(string text, string? table, string? rtf)
        {
            try
            {
                var data = new DataObject();
                data.SetData(DataFormats.UnicodeText, text);
                data.SetData(DataFormats.Text, text);
                if (table is not null)
                    data.SetData(DataFormats.Html, new MemoryStream(Encoding.UTF8.GetBytes(table)));
                if (rtf is not null)
                    data.SetData(DataFormats.Rtf, rtf);
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(data, true);
                statusText.Text = Picker.Pick(table is null ? Strings.tbl : Strings.tbl_html,
                                              table is null ? Strings.pst : Strings.pst_html);
                return true;
            }
            catch (Exception ex)
            {
                // On failure the exception message is appended to the status text instead of being
                // thrown.
                statusText.Text = Picker.Pick(Strings.tbl_msg, Strings.pst_msg) + ex.Message;
                return true;
            }
        }

        /// <summary>
        /// Rows become lines and cells become fields joined by Strings.table. Line breaks inside a
        /// cell are replaced and tabs become spaces, so a cell never adds fields or rows.
        /// </summary>
        private static string BuildPlainText(List<ColumnWidthState> parts)
        {
            var sb = new StringBuilder();
            foreach (var v in parts)
            {
                if (v.Rows is null)
                    sb.Append(v.Text).Append(Strings.row_end);
                else
                    foreach (var row in v.Rows)
                    {
                        var cells = new List<string>();
                        foreach (var c in row)
                        {
                            cells.Add(c.Text.Replace(Strings.line_feed, Strings.ru_row_end).Replace('\t', ' '));
                            // A cell spanning three columns adds two empty fields after its text,
                            // so later cells stay under their own columns.
                            for (int i = 1; i < c.Span; i++)
                                cells.Add(Strings.empty);
                        }
                        sb.Append(string.Join(Strings.table, cells).TrimEnd('\t')).Append(Strings.row_end);
                    }
            }
            // Trailing line breaks are trimmed so the text does not end with an empty row.
            return sb.ToString().TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Non-table parts become one paragraph per line, with Strings.emptyp for empty lines.
        /// Tables get a colgroup of percentage widths and cells with colspan.
        /// </summary>
        private static string BuildHtml(List<ColumnWidthState> parts)
        {
            var sb = new StringBuilder();
            foreach (var v in parts)
            {
                if (v.Rows is null)
                {
                    foreach (var line in (v.Text ?? Strings.empty).Replace(Strings.row_end, Strings.line_feed).Split('\n'))
                        sb.Append(Strings.ptag).Append(line.Length == 0 ? Strings.emptyp : HtmlEncodeText(line)).Append(Strings.p_end);
                    continue;
                }
                double sum = v.Columns.Sum();
                sb.Append(Strings.table_start);
                sb.Append(Strings.table_width).Append(v.Percent).Append(Strings.table_width_end);
                sb.Append(Strings.colgroup);
                foreach (var width in v.Columns)
                    sb.Append(Strings.col_start).Append((width / sum * 100d).ToString(Strings.pct_format)).Append(Strings.col_end);
                sb.Append(Strings.colgroup_end);
                foreach (var row in v.Rows)
                {
                    sb.Append(Strings.rowtag);
                    foreach (var c in row)
                    {
                        sb.Append(Strings.pstart);
                        if (c.IsHead) sb.Append(Strings.b);
                        sb.Append('"');
                        if (c.Span > 1) sb.Append(Strings.span).Append(c.Span).Append(Strings.sq);
                        sb.Append('>');
                        // Line breaks inside a cell are rejoined with Strings.BrTag after
                        // HTML-encoding each line.
                        sb.Append(c.Text.Length == 0 ? Strings.emptyp : string.Join(Strings.BrTag, c.Text.Split('\n').Select(HtmlEncodeText)));
                        sb.Append(Strings.pend);
                    }
                    sb.Append(Strings.rowtag_end);
                }
                sb.Append(Strings.tagend);
            }
            // The fragment is wrapped in the header the clipboard HTML format needs.
            return BuildHtmlClipboardFormat(sb.ToString());
        }

        private static string HtmlEncodeText(string text) => WebUtility.HtmlEncode(text);

        /// <summary>
        /// Offsets are UTF-8 byte counts. Start is the size of the header formatted with zeros, so
        /// the header has to keep the same byte length once the real offsets are put in.
        /// </summary>
        private static string BuildHtmlClipboardFormat(string text)
        {
            var enc = Encoding.UTF8;
            int startHtml = enc.GetByteCount(string.Format(Strings.html, 0, 0, 0, 0));
            int startFragment = startHtml + Encoding.UTF8.GetByteCount(Strings.he);
            int endFragment = startFragment + Encoding.UTF8.GetByteCount(text);
            int endHtml = endFragment + Encoding.UTF8.GetByteCount(Strings.hfot);
            return string.Format(Strings.html, startHtml, endHtml, startFragment, endFragment) + Strings.he + text + Strings.hfot;
        }

        /// <summary>
        /// Emits one RTF document. Each table row first lists the right-edge position of every
        /// cell, then the cell contents.
        /// </summary>
        private static string BuildRtf(List<ColumnWidthState> parts)
        {
            var sb = new StringBuilder();
            sb.Append(Strings.rtf_header);
            foreach (var v in parts)
            {
                if (v.Rows is null)
                {
                    foreach (var line in (v.Text ?? Strings.empty).Replace(Strings.row_end, Strings.line_feed).Split('\n'))
                        sb.Append(Strings.xtpar).Append(EscapeRtf(line)).Append(Strings.xppar);
                    continue;
                }
                double total = v.Columns.Sum();
                // The table's share of 9000 units, e.g. Percent 50 gives 4500.
                int rem = 9000 * v.Percent / 100;
                var end = new List<int>();
                double s = 0;
                // Cumulative right edges, e.g. widths 100, 200, 100 with rem 9000 give 2250, 6750,
                // 9000.
                foreach (var w in v.Columns)
                {
                    s += w;
                    end.Add((int)Math.Round(s / total * rem));
                }
                foreach (var row in v.Rows)
                {
                    sb.Append(Strings.rowtag2);
                    int widths = 0;
                    foreach (var c in row)
                    {
                        // The running span sum picks the edge where a cell ends. A span-2 cell
                        // then a span-1 cell use end[1] and end[2], and the index is capped at the
                        // last column.
                        widths = widths + c.Span;
                        // A table with no columns puts every cell edge at the full width rem.
                        int wf = end.Count == 0 ? rem : end[Math.Min(end.Count, widths) - 1];
                        sb.Append(Strings.cell_def).Append(Strings.cellx).Append(wf).Append(' ');
                    }
                    foreach (var c in row)
                    {
                        sb.Append(Strings.intbl);
                        if (c.IsHead) sb.Append(Strings.xb).Append(EscapeRtf(c.Text)).Append('}');
                        else sb.Append(EscapeRtf(c.Text));
                        sb.Append(Strings.emdash);
                    }
                    sb.Append(Strings.row_end2);
                }
                sb.Append(Strings.pap);
            }
            sb.Append('}');
            return sb.ToString();
        }

        /// <summary>
        /// Drops carriage returns, turns line feeds into paragraph breaks and escapes backslashes,
        /// braces and tabs. Non-ASCII characters are written as their signed 16-bit code followed
        /// by '?' as the fallback character.
        /// </summary>
        private static string EscapeRtf(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in s)
            {
                switch (c)
                {
                    case '\r':
                        break;
                    case '\\':
                        sb.Append(Strings.dblbs);
                        break;
                    case '{':
                        sb.Append(Strings.bsclsbrac);
                        break;
                    case '}':
                        sb.Append(Strings.bsopbrac);
                        break;
                    case '\n':
                        sb.Append(Strings.par);
                        break;
                    case '\t':
                        sb.Append(Strings.tabchr);
                        break;
                    default:
                        if (c < 128) sb.Append(c);
                        else sb.Append(Strings.u).Append((short)c).Append('?');
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each editor gets its own ColumnResizeHandler, holding the window and editor it works on.
        /// </summary>
        private void AttachColumnResizeHandlers(RichTextBox rtb)
        {
            var state = new ColumnResizeHandler { Owner = this, Editor = rtb };
            // handledEventsToo is true so the cursor query reaches the handler even after the
            // RichTextBox has handled it.
            state.Editor.AddHandler(Mouse.QueryCursorEvent, new QueryCursorEventHandler(state.OnQueryCursor), true);
            state.Editor.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(state.OnMouseDown);
            state.Editor.PreviewMouseMove += new MouseEventHandler(state.OnMouseMove);
            state.Editor.PreviewMouseLeftButtonUp += new MouseButtonEventHandler(state.OnMouseUp);
            // Losing capture is routed to OnMouseLeave, so a drag ends even when the button-up is
            // never seen.
            state.Editor.LostMouseCapture += new MouseEventHandler(state.OnMouseLeave);
        }

        /// <summary>
        /// X offset, inside the editor, of the document's left content edge.
        /// </summary>
        private static double GetLeftInset(RichTextBox rtb) =>
            rtb.BorderThickness.Left + rtb.Padding.Left + rtb.Document.PagePadding.Left;

        /// <summary>
        /// Hit-tests the right edge of each table. Interior is true within 6 px of the table's
        /// bottom and false along the rest of its height. Null means no table edge is near.
        /// </summary>
        private static (Table Table, bool Interior)? FindResizableColumnAt(RichTextBox rtb, Point point)
        {
            double width = GetContentWidth(rtb);
            if (width <= 0) return null;

            foreach (var table in rtb.Document.Blocks.OfType<Table>())
            {
                var rows = table.RowGroups.SelectMany(g => g.Rows).Where(r => r.Cells.Count > 0).ToList();
                if (rows.Count == 0) continue;
                var first = rows[0].Cells[0];
                // Vertical extent runs from the first cell's first character to the lowest bottom
                // in the last row, widened by cell padding plus 1.
                double top = first.ContentStart.GetCharacterRect(LogicalDirection.Forward).Top - first.Padding.Top - 1;
                double bottom = rows[^1].Cells.Max(c => c.ContentEnd.GetCharacterRect(LogicalDirection.Backward).Bottom + c.Padding.Bottom + 1);
                // Character rectangles can be infinite before layout, and such tables are skipped.
                if (double.IsInfinity(top) || double.IsInfinity(bottom)) continue;
                // E.g. inset 10, width 600, percent 50 puts the edge at x 310, and any X from 305
                // to 315 counts as near.
                double x = GetLeftInset(rtb) + width * Math.Min(FlowDocumentConverter.GetWidthPercent(table), 100) / 100d;
                bool near = Math.Abs(point.X - x) <= 5;
                if (near && Math.Abs(point.Y - bottom) <= 6) return (table, true);
                if (near && point.Y >= top && point.Y <= bottom) return (table, false);
            }
            return null;
        }

        /// <summary>
        /// The scroll-bar width and 4 more are subtracted. Before layout this can be zero or
        /// negative, and the callers then stop.
        /// </summary>
        private static double GetContentWidth(RichTextBox rtb) =>
            rtb.ActualWidth - rtb.Padding.Left - rtb.Padding.Right - rtb.Document.PagePadding.Left - rtb.Document.PagePadding.Right - SystemParameters.VerticalScrollBarWidth - 4;

        private void AutoFitTables(RichTextBox rtb)
        {
            // Indentation is always reapplied. Per-column fitting only happens in calculator mode.
            FlowDocumentConverter.ApplyTableIndent(rtb.Document, GetContentWidth(rtb));
            if (IsCalculator) ApplyColumnWidths(rtb);
        }

        /// <summary>
        /// Tables with the same column count form one family and end up with identical column
        /// widths.
        /// </summary>
        private void ApplyColumnWidths(RichTextBox rtb)
        {
            double width = GetContentWidth(rtb);
            if (width <= 0) return;
            double dpi = VisualTreeHelper.GetDpi(rtb).PixelsPerDip;

            foreach (var group in rtb.Document.Blocks.OfType<Table>().Where(IsResizableTable).GroupBy(t => t.Columns.Count))
            {
                var filter = new ColumnWidthFilter();
                var family = group.ToList();
                int cols = group.Key;
                filter.Thresholds = new double[cols];

                foreach (var table in family)
                    foreach (var row in table.RowGroups.SelectMany(g => g.Rows))
                    {
                        int col = 0;
                        foreach (var cell in row.Cells)
                        {
                            int span = Math.Max(1, cell.ColumnSpan);
                            // Only single-span cells are measured; spanning cells just move the
                            // column index forward by their span.
                            if (span == 1 && col < cols)
                            {
                                var typeface = new Typeface(cell.FontFamily, cell.FontStyle, cell.FontWeight, cell.FontStretch);
                                double text = 0;
                                foreach (var line in CalculationRenderer.ExtractText(cell).Split('\n'))
                                    text = Math.Max(text, new FormattedText(line,
                                        CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                                        typeface, cell.FontSize, Brushes.Black, dpi).WidthIncludingTrailingWhitespace);
                                // Paragraphs holding an embedded UI element get 18 more for that
                                // element.
                                if (cell.Blocks.OfType<Paragraph>().Any(v => v.Inlines.Any(c => c is InlineUIContainer)))
                                    text += 18;
                                // E.g. a widest line of 40 with padding 4 and 4 needs 40 + 8 + 6 =
                                // 54.
                                filter.Thresholds[col] = Math.Max(filter.Thresholds[col], text + cell.Padding.Left + cell.Padding.Right + 6);
                            }
                            col = col + span;
                        }
                    }

                // No column is sized below 28.
                for (int i = 0; i < cols; i++)
                    filter.Thresholds[i] = Math.Max(filter.Thresholds[i], 28);

                // Every table in the family is forced to full width before the indent is
                // recomputed.
                int pct = 100;
                foreach (var table in family)
                    if (FlowDocumentConverter.GetWidthPercent(table) != pct) FlowDocumentConverter.SetWidthPercent(table, pct);
                FlowDocumentConverter.ApplyTableIndent(rtb.Document, width);
                filter.WidthScale = width * pct / 100d;

                var first = family[0];
                filter.TotalWidth = first.Columns.Sum(c => c.Width.Value);
                // If the first table already has a positive total and every column passes
                // IsColumnWideEnough, its widths are kept. Otherwise the measured minimums are
                // used as absolute widths.
                var targets = filter.TotalWidth > 0 && first.Columns.Select(filter.IsColumnWideEnough).All(v => v)
                    ? first.Columns.Select(c => c.Width).ToArray()
                    : filter.Thresholds.Select(v => new GridLength(v)).ToArray();

                // A width is only written when it differs from the target.
                foreach (var table in family)
                    for (int i = 0; i < cols; i++)
                        if (table.Columns[i].Width != targets[i])
                            table.Columns[i].Width = targets[i];
            }
        }

        /// <summary>
        /// Sets the dirty flag and raises ContentEdited.
        /// </summary>
        private void MarkEdited()
        {
            IsDirty = true;
            contentChanged?.Invoke();
        }

        /// <summary>
        /// The order matters: fill both documents, render the calculation, restyle, rebuild,
        /// refresh the calculator view, recalculate tables, then fit tables in both editors.
        /// </summary>
        public void LoadReport(ReportDocument? findings, ReportDocument? impression, string? calc)
        {
            // dirtyPending stays true for the whole load and is reset in finally, even if a step
            // throws.
            dirtyPending = true;
            try
            {
                // In calculator mode the heading blocks are removed from the passed findings model
                // itself before it is shown.
                if (IsCalculator && findings != null)
                    ReportTemplates.RemoveHeadingBlocks(findings);
                FlowDocumentConverter.FillFromModel(ContentEditor.Document, findings);
                FlowDocumentConverter.FillFromModel(ImpressionEditor.Document, impression);
                Calc = calc;
                // Calculation state and per-table widths and collapse state are cleared so nothing
                // from the previous report survives.
                calcState = null;
                columnWidthsByTable.Clear();
                collapsedTables.Clear();
                if (Calc != null)
                    CalculationRenderer.ExtractText(ContentEditor.Document, Calc);
                if (IsCalculator)
                    FlowDocumentConverter.ApplyLightPalette(ContentEditor.Document);
                RebuildReport();
                RefreshCalculatorView();
                RecalculateTables();
                AutoFitTables(ContentEditor);
                AutoFitTables(ImpressionEditor);
            }
            finally
            {
                dirtyPending = false;
            }
            // Only reached when the load did not throw. An exception skips clearing the dirty flag
            // and hiding the message.
            IsDirty = false;
            HideMessage();
        }
    }
}

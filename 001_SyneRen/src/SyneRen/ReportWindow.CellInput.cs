/*
 * Handles table and text interaction in the report editor's rich text boxes: dragging a table's
 * right edge to set its width percent, holding back text colours until IME composition ends, the
 * grid popup for inserting tables, and refusing drops on non-editable positions. Small helper
 * classes hold the owning window and an editor and forward events to window methods such as
 * InsertTable, SetTableWidthPercent and ApplyDocumentWidth. The resize handler shares
 * resizingTable with the window. Mouse down sets it and captures the mouse, move updates the
 * percent, and mouse up or lost capture clears it. Row, column and width commands map onto
 * InsertRow, InsertColumn and ResizeColumn with a direction flag or a scale factor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Dialogs;
using Imaging;
using SyneRen.Services;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    private sealed record CalcRequest(Document Doc, string? Calc, ReportTemplate? Template, bool Dirty);

    private sealed class CellOptions
    {
        public bool IsHeader;
        public bool IsBanner;
        /// <summary>Header and banner cells are the ones copied in bold.</summary>
        public bool IsBold => IsHeader || IsBanner;
        public string Text = StringTable.GetString15();
        public int Span = 1;
    }

    /// <summary>Drags the right edge of a table to set its width percent.</summary>
    private sealed class ColumnResizeHandler
    {
        public ReportWindow Owner;
        public RichTextBox TextBox;

        internal void OnQueryCursor(object sender, QueryCursorEventArgs e)
        {
            // While a drag is in progress the resize cursor stays, even off the edge.
            if (Owner.resizingTable != null)
            {
                e.Cursor = Cursors.SizeWE;
                e.Handled = true;
                return;
            }
            // With no drag under way, the cursor changes only over a hit; elsewhere the event
            // stays unhandled and the box keeps its usual cursor.
            var hit = HitTestTableResize(TextBox, Mouse.GetPosition(TextBox));
            if (hit.HasValue)
            {
                // A hit flagged as a column resize handle shows the diagonal cursor, and a plain
                // table edge shows the horizontal one.
                e.Cursor = hit.Value.isColumnResizeHandle ? Cursors.SizeNWSE : Cursors.SizeWE;
                e.Handled = true;
            }
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var hit = HitTestTableResize(TextBox, e.GetPosition(TextBox));
            // A press away from an edge is left to caret placement and selection.
            if (!hit.HasValue) return;
            // Capturing the mouse keeps move events coming to this box after the pointer leaves
            // it, and OnMouseMove needs both the stored table and the capture.
            Owner.resizingTable = hit.Value.table;
            TextBox.CaptureMouse();
            e.Handled = true;
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (Owner.resizingTable == null || !TextBox.IsMouseCaptured) return;
            double width = AvailableWidth(TextBox);
            // A zero or negative width would make the percent division meaningless, so the move is
            // ignored.
            if (width <= 0d) return;
            // Percent of the text width measured from the left inset: 300 px of 600 gives 50.
            int percent = (int)Math.Round((e.GetPosition(TextBox).X - ContentLeftOffset(TextBox)) / width * 100d);
            // An unchanged rounded percent skips the margin pass and status update, so small
            // pointer moves cost nothing.
            if (percent == FlowDocumentConverter.GetWidthPercent(Owner.resizingTable)) return;
            FlowDocumentConverter.SetWidthPercent(Owner.resizingTable, percent);
            FlowDocumentConverter.ApplyTableMargins(TextBox.Document, width);
            // The status text reads the percent back from the table rather than showing the
            // computed value.
            Owner.StatusText.Text = Localizer.Choose(
                $"{Strings.obh()}{FlowDocumentConverter.GetWidthPercent(Owner.resizingTable)}{Strings.ndn()}",
                $"{Strings.obi()}{FlowDocumentConverter.GetWidthPercent(Owner.resizingTable)}{Strings.ndn()}");
            e.Handled = true;
        }

        internal void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Release ends the drag, then applies the document width and raises the edit event
            // once per drag, not once per move.
            if (Owner.resizingTable == null) return;
            Owner.resizingTable = null;
            TextBox.ReleaseMouseCapture();
            Owner.ApplyDocumentWidth(TextBox);
            Owner.RaiseContentEdited();
            e.Handled = true;
        }

        internal void OnLostCapture(object sender, MouseEventArgs e)
        {
            // Capture lost any other way only ends the drag; no width is applied and no edit is
            // raised.
            Owner.resizingTable = null;
        }
    }

    /// <summary>
    /// Whether a column keeps its star width: its share of TotalStars (a non-star column counts
    /// as 1) times TotalWidth must reach the measured minimum at its index.
    /// </summary>
    private sealed class ColumnWidthFilter
    {
        public double[] MinWidths;
        public double TotalWidth;
        public double TotalStars;

        /// <summary>
        /// Example: a star column of 2 with TotalStars 4 and TotalWidth 400 gets 200 and is kept if
        /// MinWidths[index] is at most 200.
        /// </summary>
        internal bool IsWideEnough(TableColumn column, int index)
            => (column.Width.IsStar ? column.Width.Value : 1d) / TotalStars * TotalWidth >= MinWidths[index];
    }

    /// <summary>Typing in a colour, and the IME composition state of one editor.</summary>
    private sealed class TextInputContext
    {
        public ReportWindow Owner;
        public RichTextBox Editor;

        internal void OnTextInput(object sender, TextCompositionEventArgs e) => Owner.OnTextComposed(Editor, e);

        internal void MarkComposing(object sender, TextCompositionEventArgs e)
        {
            // Only IME compositions set the flag; plain typed text leaves it unchanged.
            if (e.TextComposition is FrameworkTextComposition)
                Owner.IsComposing = true;
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Any key other than ImeProcessed ends the composition; colours held back are applied.
            if (e.Key != Key.ImeProcessed && Owner.IsComposing)
            {
                Owner.IsComposing = false;
                Owner.ApplyPendingColors();
            }
            // An unmodified Space outside composition is handled only when InsertColoredText
            // returns true; otherwise the space is typed normally.
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None && !Owner.IsComposing
                && Owner.InsertColoredText(Editor, Strings.lwj()))
                e.Handled = true;
        }
    }

    /// <summary>The 10 x 8 grid popup of the insert-table button.</summary>
    private sealed class CellPickerControls
    {
        public ReportWindow Owner;
        public RichTextBox Editor;
        public Popup Host;
        public TextBlock Label;
        public CheckBox HeaderRowCheck;
        /// <summary>
        /// Cells are indexed [row, column], matching the Row and Column of each handler.
        /// </summary>
        public Border[,] Cells;
    }

    private sealed class CellPickerHandlers
    {
        public CellPickerControls Picker;
        /// <summary>
        /// Row and Column are the zero-based position of the cell this handler belongs to.
        /// </summary>
        public int Row;
        public int Column;

        internal void ShowCellHighlight(object sender, MouseEventArgs e)
        {
            // The label shows one-based counts: Row 2 and Column 4 display 3 and 5.
            Picker.Label.Text = Localizer.Choose(
                $"{Row + 1}{Strings.shp()}{Column + 1}{Strings.shq()}",
                $"{Row + 1}{Strings.shr()}{Column + 1}{Strings.shs()}");
            // Every cell from the top-left corner to the hovered one is filled.
            for (int r = 0; r < Picker.Cells.GetLength(0); r++)
                for (int c = 0; c < Picker.Cells.GetLength(1); c++)
                    Picker.Cells[r, c].Background = r <= Row && c <= Column
                        ? (Brush)Picker.Owner.FindResource(Strings.sht())
                        : Brushes.Transparent;
        }

        internal void ConfirmCellSelection(object sender, MouseButtonEventArgs e)
        {
            // The popup closes before insertion. The header row is added only when the check box
            // is explicitly checked, so an indeterminate state counts as no.
            Picker.Host.IsOpen = false;
            Picker.Owner.InsertTable(Picker.Editor, Row + 1, Column + 1, Picker.HeaderRowCheck.IsChecked == true);
        }
    }

    /// <summary>One width preset of the table-width menu.</summary>
    private sealed class RowRefresher
    {
        public ReportWindow Owner;
        public int Percent;

        internal void ApplyWidth() => Owner.SetTableWidthPercent(Percent);
    }

    private sealed class ReportSection
    {
        public string? Text;
        public List<List<CellOptions>>? Grid;
        public List<double>? Widths;
        /// <summary>
        /// WidthPercent starts at 100, the full text width.
        /// </summary>
        public int WidthPercent = 100;
    }

    /// <summary>
    /// Ties a cell to its enclosing row, row group and table so callers need no further parent
    /// lookups.
    /// </summary>
    private sealed record CellLocation(TableCell Cell, TableRow Row, TableRowGroup Group, Table Table);

    // =================================================================
    // ドラッグ＆ドロップ
    // =================================================================
    private void OnRichTextDragOver(object sender, DragEventArgs e)
    {
        var box = (RichTextBox)sender;
        TextPointer? pos = box.GetPositionFromPoint(e.GetPosition(box), true);
        // Positions that are not editable show the no-drop effect; when no position is found, the
        // default drag handling stays.
        if (pos != null && !IsPointerEditable(pos))
        {
            e.Effects = DragDropEffects.None;
            e.Handled = true;
        }
    }

    private void OnRichTextDrop(object sender, DragEventArgs e)
    {
        var box = (RichTextBox)sender;
        TextPointer? pos = box.GetPositionFromPoint(e.GetPosition(box), true);
        // A drop on a non-editable position is marked handled, while other drops pass on
        // unchanged.
        if (pos != null && !IsPointerEditable(pos))
            e.Handled = true;
    }

    private void OnRichTextSizeChanged(object sender, SizeChangedEventArgs e)
        => ApplyDocumentWidth((RichTextBox)sender);

    /// <summary>
    /// Only calculated tables with at least two columns count; a one-column calculated table does
    /// not.
    /// </summary>
    private bool IsMultiColumn(Table table)
        => IsCalculatedTable(table) && table.Columns.Count >= 2;

    // =================================================================
    // 文字色の遅延適用
    // =================================================================
    private void ApplyPendingColors()
    {
        // While composing, queued colours wait; OnKeyDown calls this again once composition ends.
        if (IsComposing || PendingColors.Count == 0) return;

        foreach (var (start, text, brush) in PendingColors)
        {
            // The end is found by stepping one insertion position per character of the queued
            // text; if the document ends first, the entry is skipped.
            TextPointer? end = start;
            for (int i = 0; i < text.Length && end != null; i++)
                end = end.GetNextInsertionPosition(LogicalDirection.Forward);
            if (end == null) continue;

            var range = new TextRange(start, end);
            // The colour applies only if the range still holds the queued text, so text edited
            // after queuing stays uncoloured.
            if (range.Text == text)
                range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
        }
        // The queue is cleared after every pass, skipped entries included, so none are retried.
        PendingColors.Clear();
    }

    // =================================================================
    // コマンド
    // =================================================================
    private void InsertCalcRowAbove() => InsertRow(false);

    private void InsertCalcRowBelow() => InsertRow(true);

    /// <summary>
    /// The factors are reciprocal: 1.25 × 0.8 = 1.0, so widening then narrowing restores the
    /// original width.
    /// </summary>
    private void WidenCalcColumn() => ResizeColumn(1.25);

    private void NarrowCalcColumn() => ResizeColumn(0.8);

    /// <summary>
    /// Above and left pass false, below and right pass true; the calc commands make the same calls
    /// as the plain ones.
    /// </summary>
    private void InsertRowAbove() => InsertRow(false);

    private void InsertRowBelow() => InsertRow(true);

    private void InsertColumnLeft() => InsertColumn(false);

    private void InsertColumnRight() => InsertColumn(true);

    private void WidenColumn() => ResizeColumn(1.25);

    private void NarrowColumn() => ResizeColumn(0.8);
}

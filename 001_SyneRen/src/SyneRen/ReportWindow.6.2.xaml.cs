using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Imaging;
using SyneRen.Services;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    private sealed record CalcRequest(Document Doc, string? Calc, ReportTemplate? Template, bool Dirty);

    private sealed class CellOptions
    {
        public bool Enabled;
        public string Title = StringTable.GetString15();
        public int Span = 1;
    }

    private sealed class ReportSection
    {
        public string? Heading;
        public List<List<CellOptions>>? Grid;
        public List<double>? Widths;
        public int MaxRows = 100;
    }

    private sealed record CellLocation(TableCell Cell, TableRow Row, TableRowGroup Group, Table Table);

    // =================================================================
    // ドラッグ＆ドロップ
    // =================================================================
    private void OnRichTextDragOver(object sender, DragEventArgs e)
    {
        var box = (RichTextBox)sender;
        TextPointer? pos = box.GetPositionFromPoint(e.GetPosition(box), true);
        // A null position means the pointer is not over text, so the drag is left to default
        // handling; only protected positions refuse the drop.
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
        if (pos != null && !IsPointerEditable(pos))
            e.Handled = true;
    }

    private void OnRichTextSizeChanged(object sender, SizeChangedEventArgs e)
        => ApplyDocumentWidth((RichTextBox)sender);

    private bool IsMultiColumn(Table table)
        => IsCalculatedTable(table) && table.Columns.Count >= 2;

    // =================================================================
    // 文字色の遅延適用
    // =================================================================
    private void ApplyPendingColors()
    {
        // Colours wait while text composition is in progress, and the queue is kept until a later
        // call.
        if (IsComposing || PendingColors.Count == 0) return;

        foreach (var (start, text, brush) in PendingColors)
        {
            TextPointer? end = start;
            // Advances one insertion position per character, so a span of N characters needs N
            // steps; if the document ends first, end becomes null and the entry is skipped.
            for (int i = 0; i < text.Length && end != null; i++)
                end = end.GetNextInsertionPosition(LogicalDirection.Forward);
            if (end == null) continue;

            var range = new TextRange(start, end);
            // Colour is applied only when the range still holds the same text, so an entry whose
            // position moved after later edits is dropped rather than recolouring other
            // characters.
            if (range.Text == text)
                range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
        }
        // Every queued entry is discarded after one pass, including those skipped, so a colour is
        // never retried.
        PendingColors.Clear();
    }

    // =================================================================
    // コマンド
    // =================================================================
    private void DisableOption() => InsertRow(false);

    private void EnableOption() => InsertRow(true);

    /// <summary>
    /// 1.25 and 0.8 are reciprocals, so one increase followed by one decrease restores the width.
    /// </summary>
    private void IncreaseFontSize() => ResizeColumn(1.25);

    private void DecreaseFontSize() => ResizeColumn(0.8);

    private void ClearOption() => InsertRow(false);

    private void SetOption() => InsertRow(true);

    private void UnsetFlag() => InsertColumn(false);

    private void SetFlag() => InsertColumn(true);

    private void IncreaseLineScale() => ResizeColumn(1.25);

    private void DecreaseLineScale() => ResizeColumn(0.8);
}

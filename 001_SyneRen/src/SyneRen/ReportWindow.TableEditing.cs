/*
 * Edits tables in the report's RichTextBox: normalizing column widths, deleting rows, columns and
 * whole tables, toggling header rows, and moving between cells with Tab. Tables with a column map
 * while Calc is set count as calculated. CanEditCell decides which of their cells may change, and
 * OnCommandExecuted and IsSelectionBlocked use it to stop edits. In the average column of such
 * tables, ShowCalcCell replaces the cell's content with the chosen value and a small marker
 * button, and ShowFormulaMenu and CommitCellValue write a picked choice back into the cell.
 * Several methods read the shared editor field, so the key handler points it at the sender before
 * calling helpers that act on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    /// <summary>
    /// Adds star columns until the table has GetColumnCount columns. Absolute widths become star
    /// weights relative to their average, with a floor of 0.05. For example, 100 and 200 average to
    /// 150 and become 0.667* and 1.333*. Auto widths become 1*.
    /// </summary>
    private static void NormalizeColumns(Table table)
    {
        while (table.Columns.Count < GetColumnCount(table))
        {
            table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });
        }
        // DefaultIfEmpty(1) stops Average from throwing when no column has an absolute width. In
        // that case the loop below converts nothing.
        double avgWidth = table.Columns.Where(col => col.Width.IsAbsolute).Select(col => col.Width.Value).DefaultIfEmpty(1).Average();
        foreach (TableColumn col in table.Columns)
        {
            if (col.Width.IsAbsolute)
            {
                col.Width = new GridLength(Math.Max(.05, col.Width.Value / avgWidth), GridUnitType.Star);
            }
            else if (!col.Width.IsStar)
            {
                col.Width = new GridLength(1, GridUnitType.Star);
            }
        }
    }
    /// <summary>
    /// Does nothing when the caret is outside a table. Otherwise it sets the percentage, then
    /// reapplies the document width and raises the edited notification.
    /// </summary>
    private void SetTableWidthPercent(int percent)
    {
        CellLocation? data = GetCurrentTableLocation();
        if (data == null)
        {
            return;
        }
        FlowDocumentConverter.SetWidthPercent(data.Table, percent);
        ApplyDocumentWidth(editor);
        RaiseContentEdited();
    }
    private void DeleteRow()
    {
        CellLocation? data = GetCurrentTableLocation();
        if (data == null)
        {
            return;
        }
        // The header row of a calculated table cannot be deleted. A status warning is shown
        // instead.
        if (IsCalculatedTable(data.Table) && Equals(data.Row.Tag, FlowDocumentConverter.HeaderRowTag))
        {
            StatusText.Text = Localizer.Choose(StringTable.ActionTableHeaderRowWarning(), StringTable.ActionTableHeaderRowWarningDescription());
            return;
        }
        // Taken before removal, so the caret can land on the same position in the group or on its
        // new last row.
        int rowIndex = data.Group.Rows.IndexOf(data.Row);
        FlowDocumentConverter.TableLayout? layout = FlowDocumentConverter.GetTableLayout(data.Table);
        if (layout != null)
        {
            // Hidden row cells anchored to the row being removed are re-anchored to the row before
            // it in whole-table order. If the deleted row was the first in the table, the anchor
            // becomes null.
            List<TableRow> rows = data.Table.RowGroups.SelectMany(group => group.Rows).ToList();
            int index = rows.IndexOf(data.Row);
            TableRow? previous = index > 0 ? rows[index - 1] : null;
            for (int i = 0; i < layout.HiddenRowCells.Count; i++)
            {
                if (layout.HiddenRowCells[i].Anchor == data.Row)
                {
                    layout.HiddenRowCells[i] = layout.HiddenRowCells[i] with { Anchor = previous };
                }
            }
        }
        data.Group.Rows.Remove(data.Row);

        // When the last row of the whole table goes, the table itself is removed. If only this
        // group became empty, the caret is not moved.
        if (data.Table.RowGroups.Sum(group => group.Rows.Count) == 0)
        {
            RemoveTableBlock(data.Table);
            return;
        }
        TableRowCollection groupRows = data.Group.Rows;
        if (groupRows.Count > 0)
        {
            MoveCaretToCell(editor, groupRows[Math.Min(rowIndex, groupRows.Count - 1)].Cells[0]);
        }
    }
    /// <summary>
    /// Refuses when the table has hidden columns or is calculated. cellIndex is the position in the
    /// row's Cells collection, not a visual column, so spans earlier in the row shift which cell is
    /// removed.
    /// </summary>
    private void DeleteColumn()
    {
        CellLocation? data = GetCurrentTableLocation();
        if (data == null || FlowDocumentConverter.HasHiddenColumns(data.Table) || IsCalculatedTable(data.Table))
        {
            return;
        }
        int cellIndex = data.Row.Cells.IndexOf(data.Cell);
        if (cellIndex < data.Table.Columns.Count)
        {
            data.Table.Columns.RemoveAt(cellIndex);
        }
        foreach (TableRowGroup group in data.Table.RowGroups)
        {
            foreach (TableRow row in group.Rows)
            {
                // A row made of one spanning cell loses one column of span instead of the cell.
                // Rows with fewer cells than cellIndex are left untouched.
                if (row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1)
                {
                    row.Cells[0].ColumnSpan--;
                }
                else if (cellIndex < row.Cells.Count)
                {
                    row.Cells.RemoveAt(cellIndex);
                }
            }
        }
        if (data.Table.RowGroups.SelectMany(group => group.Rows).All(row => row.Cells.Count == 0))
        {
            RemoveTableBlock(data.Table);
            return;
        }
        // The caret goes to the cell now at the same index, or to the row's last cell when the
        // deleted one was last.
        if (data.Row.Cells.Count > 0)
        {
            MoveCaretToCell(editor, data.Row.Cells[Math.Min(cellIndex, data.Row.Cells.Count - 1)]);
        }
    }
    private void ToggleRowHighlight()
    {
        CellLocation? data = GetCurrentTableLocation();
        if (data == null)
        {
            return;
        }
        // Un-marking a header clears the tag and the local background and font weight, so the row
        // falls back to inherited formatting.
        if (Equals(data.Row.Tag, FlowDocumentConverter.HeaderRowTag))
        {
            data.Row.Tag = null;
            data.Row.ClearValue(TextElement.BackgroundProperty);
            data.Row.ClearValue(TextElement.FontWeightProperty);
        }
        else
        {
            FlowDocumentConverter.MarkHeaderRow(data.Row);
        }
        RaiseContentEdited();
    }
    private void RemoveTable()
    {
        CellLocation? data = GetCurrentTableLocation();
        if (data == null)
        {
            return;
        }
        RemoveTableBlock(data.Table);
    }
    /// <summary>
    /// NextBlock is read before removal, while the table is still linked to its siblings. Only
    /// tables held directly by the document or by a Section are removed.
    /// </summary>
    private void RemoveTableBlock(Table table)
    {
        FlowDocument document = editor.Document;
        Block? nextBlock = table.NextBlock;
        if (table.Parent is FlowDocument)
        {
            _ = document.Blocks.Remove(table);
        }
        else if (table.Parent is Section section)
        {
            _ = section.Blocks.Remove(table);
        }
        // An empty document gets a blank paragraph, so the caret has an insertion position to go
        // to.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph());
        }
        _ = editor.Focus();
        // The caret moves to the block that followed the table, or to the last block when there
        // was none.
        editor.CaretPosition = (nextBlock ?? document.Blocks.LastBlock).ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        IsDirty = true;
    }
    private void OnReportKeyDown(object sender, KeyEventArgs e)
    {
        RichTextBox richText = (RichTextBox)sender;
        Key systemKey = e.Key == Key.System ? e.SystemKey : e.Key;
        // Alt+Shift+arrows act only inside a table. Left and Right scale the column width by 0.8
        // or 1.25, which are reciprocal so one step each way cancels out. Up and Down change the
        // table width by ±10. With Alt held, WPF reports Key.System and the real key in SystemKey.
        if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Shift) && systemKey is Key.Left or Key.Up or Key.Right or Key.Down && FindTableLocation(richText.CaretPosition) != null)
        {
            editor = richText;
            switch (systemKey)
            {
                case Key.Right:
                case Key.Left:
                    ResizeColumn(systemKey == Key.Right ? 1.25 : .8);
                    break;
                default:
                    StepTableWidth(systemKey == Key.Up ? 10 : -10);
                    break;
            }
            e.Handled = true;
        }
        else if (e is { Key: Key.Enter or Key.Space or Key.F4 } or { Key: Key.System, SystemKey: Key.Down })
        {
            (TableCell Cell, string[] Choices)? calcCell = FindCalcCellAt(richText.Selection.Start);
            if (calcCell != null)
            {
                (TableCell tableCell, string[] choices) = calcCell.Value;
                ShowFormulaMenu(richText, tableCell, choices);
                e.Handled = true;
            }
        }
        // Tab handling follows. Tab is never handled by the branches above, so these checks do not
        // overlap.
        if (e.Key != Key.Tab)
        {
            return;
        }
        CellLocation? cell = FindTableLocation(richText.CaretPosition);
        if (cell == null)
        {
            return;
        }
        if (IsCalculatedTable(cell.Table))
        {
            // Builds a row-major list of the non-header cells. Tab and Shift+Tab step through this
            // list, selecting the whole content of the target cell.
            List<TableCell> list = cell.Table.RowGroups.SelectMany(group => group.Rows).SelectMany(row => from item in row.Cells select (row, cell: item)).Where(tuple => !Equals(tuple.row.Tag, FlowDocumentConverter.HeaderRowTag)).Select(tuple => tuple.cell).ToList();
            int index = list.IndexOf(cell.Cell);
            bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // An index of -1 starts from the list's end when going backward, or its start when
            // going forward. At either end the target falls out of range and nothing moves. The
            // key is still handled, so no tab character is typed.
            int targetIndex = ((index >= 0) ? (index + (backward ? (-1) : 1)) : (backward ? (list.Count - 1) : 0));
            if (targetIndex >= 0 && targetIndex < list.Count)
            {
                TableCell tableCell = list[targetIndex];
                richText.Selection.Select(tableCell.ContentStart.GetInsertionPosition(LogicalDirection.Forward), tableCell.ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
            }
            e.Handled = true;
        }
        else
        {
            List<TableRow> list2 = cell.Table.RowGroups.SelectMany(group => group.Rows).ToList();
            int rowIndex = list2.IndexOf(cell.Row);
            int cellIndex = cell.Row.Cells.IndexOf(cell.Cell);
            bool backward = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            TableCell? target = null;
            // Backward goes to the previous cell, or to the last cell of the previous row in
            // whole-table order.
            if (backward)
            {
                if (cellIndex > 0)
                {
                    target = cell.Row.Cells[cellIndex - 1];
                }
                else if (rowIndex > 0 && list2[rowIndex - 1].Cells.Count > 0)
                {
                    TableCellCollection cells = list2[rowIndex - 1].Cells;
                    target = cells[cells.Count - 1];
                }
            }
            else if (cellIndex + 1 < cell.Row.Cells.Count)
            {
                target = cell.Row.Cells[cellIndex + 1];
            }
            else if (rowIndex + 1 < list2.Count && list2[rowIndex + 1].Cells.Count > 0)
            {
                target = list2[rowIndex + 1].Cells[0];
            }
            else
            {
                editor = richText;
                InsertRow(true);
                target = cell.Group.Rows[cell.Group.Rows.IndexOf(cell.Row) + 1].Cells[0];
            }

            // Target stays null for Shift+Tab in the first cell of the first row. The key is still
            // handled, so focus does not leave the editor.
            if (target != null)
            {
                richText.CaretPosition = target.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
                richText.Selection.Select(target.ContentStart.GetInsertionPosition(LogicalDirection.Forward), target.ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
            }

            e.Handled = true;
        }
    }
    private bool IsCalculatedTable(Table table)
    {
        // Needs both a Calc object and a column map. Without Calc, no table is treated as
        // calculated.
        return Calc != null && EchoReportParser.FindColumnMap(table) != null;
    }
    /// <summary>
    /// Rules for calculated tables: header rows are locked; single spanning rows are free; rows too
    /// short to reach the average column are locked. The label cell is editable only for unknown
    /// labels. Calculated known-label rows are locked. Choice-label rows allow only the average
    /// column. Input columns are always editable, and the average column only when no inputs are
    /// defined. Other cells are editable only when the row's label is unknown.
    /// </summary>
    private bool CanEditCell(CellLocation data)
    {
        if (!IsCalculatedTable(data.Table))
        {
            return true;
        }
        // The map is certain to exist here because IsCalculatedTable found it just above.
        EchoReportParser.ColumnMap tableCalc = EchoReportParser.FindColumnMap(data.Table)!;
        if (Equals(data.Row.Tag, FlowDocumentConverter.HeaderRowTag))
        {
            return false;
        }
        if (data.Row.Cells.Count == 1 && data.Row.Cells[0].ColumnSpan > 1)
        {
            return true;
        }
        // With AverageColumn 3, a row of three cells (indexes 0 to 2) cannot reach it and is
        // locked.
        if (data.Row.Cells.Count <= tableCalc.AverageColumn)
        {
            return false;
        }
        int columnIndex = data.Row.Cells.IndexOf(data.Cell);
        string text = EchoReportParser.GetCellText(data.Row.Cells[0]);
        bool isKnownLabel = ReportTemplates.IsKnownLabel(text);
        // The order of checks matters. The label cell is decided before the calculated-label lock,
        // and that lock is applied before the choice and input rules.
        if (columnIndex == 0)
        {
            return !isKnownLabel;
        }
        if (isKnownLabel && EchoReportParser.IsCalculatedLabel(text))
        {
            return false;
        }
        if (EchoReportParser.IsChoiceLabel(text))
        {
            return columnIndex == tableCalc.AverageColumn;
        }
        if (tableCalc.Inputs.Contains(columnIndex))
        {
            return true;
        }
        if (columnIndex == tableCalc.AverageColumn)
        {
            return tableCalc.Inputs.Length == 0;
        }
        return !isKnownLabel;
    }
    private bool IsPointerEditable(TextPointer position)
    {
        CellLocation? data = FindTableLocation(position);
        // Positions outside any table are always editable.
        return data == null || CanEditCell(data);
    }
    private static bool IsWithinCalcMarker(DependencyObject obj)
    {
        // Walks up the visual tree until GetParent returns null. It looks for an element tagged
        // with the marker tag that ShowCalcCell puts on its button border.
        while (obj != null)
        {
            if (obj is FrameworkElement { Tag: string tag } && tag == StringTable.CalcMarkerTag())
            {
                return true;
            }
            obj = VisualTreeHelper.GetParent(obj);
        }
        return false;
    }
    private void RefreshCalculatedCells()
    {
        if (Calc == null)
        {
            return;
        }
        // Only tables placed directly in the findings document's block list are visited. The lists
        // are copied before the loop starts.
        foreach (Table item in FindingsEditor.Document.Blocks.OfType<Table>().Where(IsCalculatedTable).ToList())
        {
            foreach (TableRow row in item.RowGroups.SelectMany(group => group.Rows).ToList())
            {
                EchoReportParser.ColumnMap map = EchoReportParser.FindColumnMap(item)!;
                // Rebuilds the average cell of each non-header row whose label has choices. The
                // cell keeps its current text, so the marker button is restored.
                if (row.Cells.Count > map.AverageColumn && !Equals(row.Tag, FlowDocumentConverter.HeaderRowTag) && EchoReportParser.GetChoices(EchoReportParser.GetCellText(row.Cells[0]), Calc) != null)
                {
                    TableCell cell = row.Cells[map.AverageColumn];
                    ShowCalcCell(FindingsEditor, cell, EchoReportParser.GetCellText(cell));
                }
            }
        }
    }

    private void ShowCalcCell(RichTextBox richText, TableCell cell, string result)
    {

        // The marker border carries the calc marker tag, a hand cursor and a tooltip. Its text
        // block sits centered inside it.
        Border content = new(){ Tag = StringTable.CalcMarkerTag(), Width = 15, Height = 15, Margin = new Thickness(3, 0, 0, 0), CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(Color.FromRgb(213, 219, 227)), BorderBrush = new SolidColorBrush(Color.FromRgb(154, 165, 177)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = Localizer.Choose(StringTable.ActionTableEvaluate(), StringTable.ActionTableEvaluateDescription()) };
        content.Child = new TextBlock { Text = StringTable.ActionTableEvaluateFormula(), FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(51, 59, 71)), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -2, 0, 0) };
        Border border = content;
        border.MouseLeftButtonDown += delegate
        {
            // Choices are looked up from the row's label at click time, not when the marker is
            // built.
            string[]? choices = EchoReportParser.GetChoices(GetRowKey(cell), Calc);
            if (choices != null)
            {
                ShowFormulaMenu(richText, cell, choices);
            }
        };

        Paragraph paragraph = new()
        {
            Margin = new Thickness(0),
            TextAlignment = TextAlignment.Right
        };
        // An empty result adds no run, so the cell shows only the marker.
        if (result.Length > 0)
        {
            paragraph.Inlines.Add(new Run(result));
        }
        paragraph.Inlines.Add(new InlineUIContainer(border) { BaselineAlignment = BaselineAlignment.Center });
        // The old blocks are cleared first, so repeated calls replace the cell's content instead
        // of stacking markers.
        cell.Blocks.Clear();
        cell.Blocks.Add(paragraph);
    }

    private static string GetRowKey(TableCell cell)
    {
        // Falls back to StringTable.GetString15() when the cell is not in a row or the row has no
        // cells.
        if (cell.Parent is not TableRow row || row.Cells.Count <= 0)
        {
            return StringTable.GetString15();
        }
        return EchoReportParser.GetCellText(row.Cells[0]);
    }

    private void UpdateCaretBrush(RichTextBox richText)
    {
        bool dark;
        if (IsCalculator)
        {
            dark = true;
        }
        else
        {
            CellLocation? data = FindTableLocation(richText.CaretPosition);
            // Only a local solid background on the cell counts. Its luma is computed with weights
            // 0.299, 0.587 and 0.114. White gives 255, above 160, so the caret is dark. A
            // (60,60,60) background gives 60, so the caret is light. With no local background the
            // caret is light.
            dark = data?.Cell.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush background && 0.299 * background.Color.R + 0.587 * background.Color.G + 0.114 * background.Color.B > 160;
        }
        Brush brush = dark ? darkCaretBrush : new SolidColorBrush(Color.FromRgb(232, 238, 247));
        // The brush is assigned only when its color actually differs from the current one.
        if (richText.CaretBrush is not SolidColorBrush current || current.Color != ((SolidColorBrush)brush).Color)
        {
            richText.CaretBrush = brush;
        }
    }

    /// <summary>
    /// Returns a cell only when the position is in an editable cell of a calculated table, that
    /// cell is in the average column, and the row's label yields choices.
    /// </summary>
    private (TableCell Cell, string[] Choices)? FindCalcCellAt(TextPointer position)
    {
        CellLocation? data = FindTableLocation(position);
        if (data == null || !IsCalculatedTable(data.Table) || !CanEditCell(data))
        {
            return null;
        }
        if (data.Row.Cells.IndexOf(data.Cell) != EchoReportParser.FindColumnMap(data.Table)!.AverageColumn)
        {
            return null;
        }
        string[]? choices = EchoReportParser.GetChoices(EchoReportParser.GetCellText(data.Row.Cells[0]), Calc);
        if (choices != null)
        {
            return (data.Cell, choices);
        }
        return null;
    }

    private void ShowFormulaMenu(RichTextBox richText, TableCell cell, string[] choices)
    {
        // The menu opens below a 1-pixel strip just left of the cell's first character, measured
        // within the RichTextBox.
        Rect characterRect = cell.ContentStart.GetInsertionPosition(LogicalDirection.Forward).GetCharacterRect(LogicalDirection.Forward);
        ContextMenu popup = new()
        {
            PlacementTarget = richText,
            Placement = PlacementMode.Bottom,
            PlacementRectangle = new Rect(characterRect.Left - 4, characterRect.Top, 1, characterRect.Height + 2),
            Style = TryFindResource(StringTable.GetString195()) as Style
        };
        string currentText = EchoReportParser.GetCellText(cell);
        foreach (string choice in choices)
        {
            // Each choice is prefixed with a selected or unselected marker, depending on whether
            // it equals the cell's current text. Picking one commits it.
            popup.Items.Add(CreateMenuItem((choice == currentText ? StringTable.ActionTableCalculationSelected() : StringTable.ActionTableCalculationUnselected()) + choice, delegate
            {
                CommitCellValue(richText, cell, choice);
            }, true));
        }
        popup.Items.Add(CreateMenuSeparator());
        popup.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.ActionTableCalculationClear(), StringTable.ActionTableCalculationClearDescription()), delegate
        {
            // Clear commits StringTable.GetString15() as the cell's value.
            CommitCellValue(richText, cell, StringTable.GetString15());
        }, true));
        popup.IsOpen = true;
    }

    private void CommitCellValue(RichTextBox richText, TableCell cell, string text)
    {
        // Rebuilds the cell, then returns focus to the editor and places the caret at the end of
        // the cell.
        ShowCalcCell(richText, cell, text);
        _ = richText.Focus();
        richText.CaretPosition = cell.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        RaiseContentEdited();
    }
    private bool IsSelectionBlocked(RichTextBox richText)
    {
        if (Calc == null)
        {
            return false;
        }
        TextSelection selection = richText.Selection;
        CellLocation? startCell = FindTableLocation(selection.Start);
        CellLocation? endCell = FindTableLocation(selection.End);
        // Blocked when either end is in a locked cell, or when either end is in a table and the
        // two ends are not in the same cell. A selection from body text into a cell has startCell
        // null and endCell set, so it is blocked.
        if (!IsPointerEditable(selection.Start) || !IsPointerEditable(selection.End) || (startCell != null || endCell != null) && startCell?.Cell != endCell?.Cell)
        {
            StatusText.Text = Localizer.Choose(StringTable.ActionTableEditingWarningCellSelection(), StringTable.ActionTableEditingWarningCellSelectionDescription());
            return true;
        }
        return false;
    }
    private void OnCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        RichTextBox richText = (RichTextBox)sender;
        // Calculator mode swallows bold, italic and underline toggles.
        if (IsCalculator && (e.Command == EditingCommands.ToggleBold || e.Command == EditingCommands.ToggleItalic || e.Command == EditingCommands.ToggleUnderline))
        {
            e.Handled = true;
            return;
        }
        if (e.Command == ApplicationCommands.Copy)
        {
            // The copy is marked handled only when CopySelection reports success. Otherwise the
            // default copy runs.
            if (CopySelection(richText))
            {
                e.Handled = true;
            }
            return;
        }
        if (Calc == null)
        {
            return;
        }
        // Only these content-changing commands are examined. Everything else passes through.
        if (!(e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Cut || e.Command == ApplicationCommands.Delete || e.Command == EditingCommands.Delete || e.Command == EditingCommands.Backspace || e.Command == EditingCommands.DeleteNextWord || e.Command == EditingCommands.DeletePreviousWord || e.Command == EditingCommands.EnterParagraphBreak || e.Command == EditingCommands.EnterLineBreak || e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo))
        {
            return;
        }
        if (e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo)
        {
            // Undo and Redo run normally. Recalculation is queued at Background priority, so it
            // runs after the undo has been applied.
            _ = Dispatcher.BeginInvoke(new Action(RefreshCalculation), DispatcherPriority.Background);
            return;
        }
        (TableCell Cell, string[] Choices)? calcCell = FindCalcCellAt(richText.Selection.Start);
        // When the whole selection is inside one formula cell, delete-type commands clear its
        // value and breaks open the menu. Other commands, such as paste or cut, only show a
        // warning. All of them are marked handled.
        if (calcCell.HasValue && FindTableLocation(richText.Selection.End)?.Cell == calcCell.Value.Cell)
        {
            (TableCell tableCell, string[] choices) = calcCell.Value;
            if (e.Command == EditingCommands.Backspace || e.Command == EditingCommands.Delete || e.Command == ApplicationCommands.Delete || e.Command == EditingCommands.DeletePreviousWord || e.Command == EditingCommands.DeleteNextWord)
            {
                CommitCellValue(richText, tableCell, StringTable.GetString15());
            }
            else if (e.Command == EditingCommands.EnterParagraphBreak || e.Command == EditingCommands.EnterLineBreak)
            {
                ShowFormulaMenu(richText, tableCell, choices);
            }
            else
            {
                StatusText.Text = Localizer.Choose(StringTable.ActionTableEditingWarningCalculated(), StringTable.ActionTableEditingWarningCalculatedDescription());
            }
            e.Handled = true;
            return;
        }
        bool isBreak = e.Command == EditingCommands.EnterParagraphBreak || e.Command == EditingCommands.EnterLineBreak;
        // A blocked selection suppresses the command. A line or paragraph break anywhere inside a
        // calculated table is suppressed too, so no extra paragraphs enter its cells.
        if (IsSelectionBlocked(richText) || isBreak && FindTableLocation(richText.Selection.Start) is CellLocation location && IsCalculatedTable(location.Table))
        {
            e.Handled = true;
        }
    }
}

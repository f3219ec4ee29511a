/*
 * Carries out the table commands of the report window's rich text editors: inserting and deleting
 * rows and columns, scaling and equalizing column widths, toggling header rows, setting table
 * width and removing whole tables. Most commands start from GetCurrentTableLocation, change the
 * located Table, Group, Row or Cell, and then refocus a cell or call MarkEdited. A table counts as
 * a calculator table when Calc is set and CalculationRenderer.ExtractText yields a layout for it.
 * Such tables keep their header rows and columns, confine editing and Tab to their input cells,
 * and get result badges from RecalculateTables. OnEditorKeyDown sets activeEditor before calling
 * these commands, because they act on that editor.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using App.Core;
using App.Dialogs;
using Resources;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    #region Table toolbar operation processing handler

    //Style of items in menu lookup
    private Style? MenuStyle => TryFindResource(Strings.MenuItemStyleKey()) as Style;

    //Menu item style generation
    private MenuItem CreateMenuItem(string header, Action? action, bool enable = true)
    {
        // The style comes from the MenuStyle lookup on each call, so a missing resource leaves
        // Style null.
        var result = new MenuItem()
        {
            Header = header,
            Style = MenuStyle,
            IsEnabled = enable,
        };
        // With a null action the item has no Click handler and does nothing when clicked.
        if (action != null)
            result.Click += (_, _) => action();
        return result;
    }

    //Delimiting line generation in menu
    private static Separator CreateSeparator() => new()
    {
        Background = new SolidColorBrush(Color.FromRgb(58, 74, 98)),
        Margin = new(4, 2, 4, 2)
    };

    //Number of columns the table needs
    private static int GetColumnCount(Table table) =>
        Math.Max(table.Columns.Count,
            table.RowGroups.SelectMany(_ => _.Rows).Select(_ => _.Cells.Sum(c => c.ColumnSpan)).DefaultIfEmpty(1).Max());

    //Insert row
    private void InsertRow(bool after)
    {
        // Nothing is inserted unless the caret is inside a table.
        var location = GetCurrentTableLocation();
        if (location is null)
            return;

        var newRow = new TableRow();
        // The new row gets as many cells as the widest row needs, counting spans. A table with two
        // declared columns and a merged row of span 3 gets three new cells.
        var colCount = GetColumnCount(location.Table);
        // calcLayout is non-null only for calculator tables. Its Avg and Inputs give the role of
        // each column.
        var calcLayout = IsFormulaTable(location.Table) ? CalculationRenderer.ExtractText(location.Table) : null;
        for (int i = 0; i < colCount; i++)
        {
            var cell = FlowDocumentConverter.CreateCell();
            if (calcLayout != null)
            {
                // Every cell except the Avg one gets the calculator colors. When the layout has no
                // inputs, the Avg cell is colored too.
                if (i != calcLayout.Avg || calcLayout.Inputs.Length == 0)
                {
                    cell.Background = FlowDocumentConverter.ParseBrush(Strings.CalcCellBackground());
                    cell.Foreground = FlowDocumentConverter.ParseBrush(Strings.CalcCellForeground());
                }
            }
            newRow.Cells.Add(cell);
        }
        if (IsCalculator)
            FlowDocumentConverter.ApplyLightPalette(newRow);

        // idx is the position within the caret's row group, so the new row stays in that group,
        // before or after the caret row.
        int idx = location.Group.Rows.IndexOf(location.Row);
        location.Group.Rows.Insert(after ? idx + 1 : idx, newRow);
        // Focus goes to the cell in the caret's position, clamped to the new row's last cell. A
        // caret at index 4 with three new cells lands on index 2.
        FocusCell(activeEditor, newRow.Cells[Math.Min(location.Row.Cells.IndexOf(location.Cell), newRow.Cells.Count - 1)]);
    }

    //Insert column
    private void InsertColumn(bool after)
    {
        var location = GetCurrentTableLocation();
        // Tables reported to have hidden columns are left unchanged.
        if (location is null || FlowDocumentConverter.HasHiddenColumns(location.Table))
            return;

        // colIdx is a cell index, so with merged cells earlier in the row it may differ from the
        // visual column.
        var colIdx = location.Row.Cells.IndexOf(location.Cell) + (after ? 1 : 0);

        // Declared columns are first padded up to the span-based count, so the insert position
        // refers to a full column list.
        while (location.Table.Columns.Count < GetColumnCount(location.Table))
            location.Table.Columns.Add(new TableColumn() { Width = new GridLength(1, GridUnitType.Star) });

        //New column
        var insertAt = Math.Min(colIdx, location.Table.Columns.Count);
        // The new column gets one star share, the same as the padded columns.
        location.Table.Columns.Insert(insertAt, new TableColumn() { Width = new GridLength(1, GridUnitType.Star) });

        //Add a cell to each line
        TableCell? focused = null;
        foreach (var group in location.Table.RowGroups)
            foreach (var row in group.Rows)
            {
                // A row made of a single merged cell grows its span instead of getting a cell, so
                // it still covers the whole width.
                if (row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1)
                {
                    row.Cells[0].ColumnSpan++;
                    continue;
                }
                var newCell = FlowDocumentConverter.CreateCell();
                // Rows with fewer cells than colIdx get the new cell appended at their end.
                row.Cells.Insert(Math.Min(colIdx, row.Cells.Count), newCell);
                // Only the new cell in the caret row is kept for focusing.
                if (row == location.Row)
                    focused = newCell;
            }

        if (null != focused)
            FocusCell(activeEditor, focused);
    }

    //Scale the column width by a factor, factor < 1 is narrow
    private void ResizeColumn(double factor)
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        // Normalizing first turns every width into a star weight, so the weights below can be
        // compared.
        NormalizeColumnWidths(location.Table);

        var colIdx = location.Row.Cells.IndexOf(location.Cell);
        // A cell index past the declared columns, which merged cells can produce, leaves the
        // widths unchanged.
        if (colIdx < 0 || colIdx >= location.Table.Columns.Count)
            return;
        var c1 = location.Table.Columns[colIdx];
        // adjust is the summed star weight of all the other columns, and the column's share is
        // newWidth / (adjust + newWidth).
        var adjust = location.Table.Columns.Where(_ => _ != c1).Sum(_ => _.Width.Value);
        //Convert new width to star-type
        var newWidth = c1.Width.Value * factor;
        // Solving share = w / (adjust + w) gives the bounds: adjust*0.05/0.95 means 5% and
        // adjust*0.85/0.15 means 85%. With three other columns of weight 1, adjust is 3, so w
        // stays between about 0.158 and 17. A single-column table has adjust 0 and is not clamped.
        if (adjust > 0)
            newWidth = Math.Clamp(newWidth,
                adjust * 0.05 / 0.95,  //At least 5% of the table width
                adjust * 0.85 / 0.15  //At most 85% of the table width
            );
        c1.Width = new GridLength(newWidth, GridUnitType.Star);
        // The status bar then shows the share. Weight 1.25 against adjust 3 gives 1.25 / 4.25,
        // about 29.4 percent. When adjust is 0 the text is cleared.
        MarkEdited();

        //Displays the current column share (%) in the status bar
        statusText.Text = !(adjust > 0)
            ? Strings.EmptyText()
            : Picker.Pick(
                $"{Strings.ColumnShareLabel()}{(newWidth / (adjust + newWidth) * 100).ToString(Strings.PercentFormat())}{Strings.PercentSuffix()}",
                $"{Strings.ColumnShareLabelAlt()}{(newWidth / (adjust + newWidth) * 100).ToString(Strings.PercentFormat())}{Strings.PercentSuffix()}");
    }

    //Table column width equalization
    private void EqualizeColumnWidths()
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        // Normalizing also adds any missing columns, so every column gets the same single star
        // weight below.
        NormalizeColumnWidths(location.Table);

        foreach (var c in location.Table.Columns)
            c.Width = new GridLength(1, GridUnitType.Star);
        MarkEdited();
    }

    //Legalizing Table Column Width Length
    private static void NormalizeColumnWidths(Table table)
    {
        // Missing declared columns are added first, each with one star share.
        while (table.Columns.Count < GetColumnCount(table))
            table.Columns.Add(new TableColumn() { Width = new GridLength(1, GridUnitType.Star) });
        //Absolute widths are converted relative to their average
        var normFactor = table.Columns
            .Where(_ => _.Width.IsAbsolute).Select(_ => _.Width.Value).DefaultIfEmpty(1.0).Average();
        // Absolute widths of 100 and 300 average 200 and become 0.5 and 1.5 stars, with a floor of
        // 0.05. Auto widths become 1 star, and existing star widths stay as they are.
        foreach (var col in table.Columns)
            if (col.Width.IsAbsolute)
                col.Width = new GridLength(Math.Max(0.05, col.Width.Value / normFactor), GridUnitType.Star);
            else if (!col.Width.IsStar)
                col.Width = new GridLength(1, GridUnitType.Star);
    }

    //Set table width
    private void ApplyTableStyle(int percent)
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        FlowDocumentConverter.SetWidthPercent(location.Table, percent);
        // After the width changes, the tables of the active editor are fitted again.
        AutoFitTables(activeEditor);
        MarkEdited();
    }

    //Delete row
    private void DeleteRow()
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        // The header row of a calculator table cannot be deleted; a message is shown instead.
        if (IsFormulaTable(location.Table) && Equals(location.Row.Tag, FlowDocumentConverter.HeaderRowTag))
        {
            statusText.Text = Picker.Pick(Strings.HeaderRowLocked(), Strings.HeaderRowLockedAlt());
            return;
        }

        // The index is taken before removal so focus can return to the same position.
        int idx = location.Group.Rows.IndexOf(location.Row);
        // layout is null for tables without stored layout data, and then no pending rows are
        // moved.
        var layout = FlowDocumentConverter.GetTableLayout(location.Table);
        if (layout != null)
        {
            //Pending rows anchored to the deleted row move to the previous row
            var allRows = location.Table.RowGroups.SelectMany(_ => _.Rows).ToList();
            // The position is counted across all row groups, so previous may lie in an earlier
            // group. It is null when the first row is deleted.
            var pos = allRows.IndexOf(location.Row);
            var previous = pos > 0 ? allRows[pos - 1] : null;
            for (int i = 0; i < layout.PendingRows.Count; i++)
            {
                if (layout.PendingRows[i].Anchor == location.Row)
                {
                    // The entry is cloned and the clone stored back at the same index, so the
                    // anchor is changed on the copy.
                    var moved = layout.PendingRows[i].Clone();
                    moved.Anchor = previous;
                    layout.PendingRows[i] = moved;
                }
            }
        }

        location.Group.Rows.Remove(location.Row);
        // When no rows are left in any group, the whole table is removed.
        if (location.Table.RowGroups.Sum(_ => _.Rows.Count) == 0)
        {
            RemoveTable(location.Table);
            return;
        }
        var rows = location.Group.Rows;
        // Focus goes to the row now at the old index, or to the group's last row. If this group is
        // empty but others still have rows, no cell is focused.
        if (rows.Count > 0)
            FocusCell(activeEditor, rows[Math.Min(idx, rows.Count - 1)].Cells[0]);
    }

    //Delete column
    private void DeleteColumn()
    {
        var location = GetCurrentTableLocation();
        // Calculator tables and tables with hidden columns keep their columns.
        if (location is null || FlowDocumentConverter.HasHiddenColumns(location.Table) || IsFormulaTable(location.Table))
            return;

        var colIdx = location.Row.Cells.IndexOf(location.Cell);
        // The cell index doubles as the column index. If it is past the declared columns, only
        // cells are removed.
        if (colIdx < location.Table.Columns.Count)
            location.Table.Columns.RemoveAt(colIdx);

        foreach (var group in location.Table.RowGroups)
            foreach (var row in group.Rows)
            {
                // A single merged cell shrinks its span instead of being removed; rows shorter
                // than colIdx are left alone.
                if (row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1)
                    row.Cells[0].ColumnSpan--;
                else if (colIdx < row.Cells.Count)
                    row.Cells.RemoveAt(colIdx);
            }

        // When every row has lost its last cell, the table is removed.
        if (location.Table.RowGroups.SelectMany(_ => _.Rows).All(_ => _.Cells.Count == 0))
        {
            RemoveTable(location.Table);
            return;
        }
        // Focus stays in the caret row, clamped to its last remaining cell.
        if (location.Row.Cells.Count > 0)
            FocusCell(activeEditor, location.Row.Cells[Math.Min(colIdx, location.Row.Cells.Count - 1)]);
    }

    //Toggle header row
    private void ToggleHeaderRow()
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        // Switching off clears only the row's own tag, background and font weight; values set on
        // its cells stay.
        if (Equals(location.Row.Tag, FlowDocumentConverter.HeaderRowTag))
        {
            location.Row.Tag = null;
            location.Row.ClearValue(TextElement.BackgroundProperty);
            location.Row.ClearValue(TextElement.FontWeightProperty);
        }
        else
            FlowDocumentConverter.MarkAsHeaderRow(location.Row);
        MarkEdited();
    }

    //Delete table
    private void DeleteTable()
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;
        RemoveTable(location.Table);
    }

    //Removes the table from the document and moves the caret to the following block
    private void RemoveTable(Table table)
    {
        var document = activeEditor.Document;
        // The following block is taken before removal, while the table is still linked to its
        // siblings.
        var next = table.NextBlock;
        // A table whose parent is neither the document nor a Section stays in place, though the
        // caret still moves.
        if (table.Parent is FlowDocument)
            document.Blocks.Remove(table);
        else if (table.Parent is Section section)
            section.Blocks.Remove(table);

        // An empty document gets an empty paragraph so the caret has a block to land in.
        if (document.Blocks.Count == 0)
            document.Blocks.Add(new Paragraph());
        activeEditor.Focus();
        // When the table was the last block, the caret falls back to the document's last block.
        activeEditor.CaretPosition = (next ?? document.Blocks.LastBlock).ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        IsDirty = true;
    }

    //Keyboard handling inside the editor tables
    private void OnEditorKeyDown(object sender, KeyEventArgs e)
    {
        var editor = (RichTextBox)sender;
        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so key
        // holds the pressed key either way.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;

        //Alt+Shift+arrows: column width and zoom
        if (Keyboard.Modifiers == (ModifierKeys.Alt | ModifierKeys.Shift)
            && key is Key.Left or Key.Up or Key.Right or Key.Down
            && FindTableLocation(editor.CaretPosition) != null)
        {
            // The commands act on activeEditor, so it is set to the sending editor first.
            activeEditor = editor;
            // Right scales by 1.25 and Left by 0.8, which undoes one Right step before clamping.
            // Up and Down change zoom by 10.
            if (key is Key.Left or Key.Right)
                ResizeColumn(key == Key.Right ? 1.25 : 0.8);
            else
                SetZoom(key == Key.Up ? 10 : -10);
            e.Handled = true;
            return;
        }

        //Enter, Space, F4 or Alt+Down opens the option list of the cell
        if (e.Key is Key.Enter or Key.Space or Key.F4 || (e.Key == Key.System && e.SystemKey == Key.Down))
        {
            // The key is only consumed when the selection starts in an option cell; otherwise
            // handling goes on below.
            var option = FindOptionCell(editor.Selection.Start);
            if (option.HasValue)
            {
                ShowOptionPicker(editor, option.Value.Item1, option.Value.Item2);
                e.Handled = true;
                return;
            }
        }

        // Keys other than Tab keep their default handling.
        if (e.Key != Key.Tab)
            return;
        var location = FindTableLocation(editor.CaretPosition);
        if (location is null)
            return;

        //Calculator table: Tab cycles through the input cells
        if (IsFormulaTable(location.Table))
        {
            // Input cells are gathered in document order, skipping header rows, by checking each
            // cell's index against layout.Inputs.
            var layout = CalculationRenderer.ExtractText(location.Table);
            var inputCells = location.Table.RowGroups.SelectMany(_ => _.Rows)
                .SelectMany(r => r.Cells.Select(c => (Row: r, Cell: c)))
                .Where(p => !Equals(p.Row.Tag, FlowDocumentConverter.HeaderRowTag)
                            && layout.Inputs.Contains(p.Row.Cells.IndexOf(p.Cell)))
                .Select(p => p.Cell)
                .ToList();
            var current = inputCells.IndexOf(location.Cell);
            var back = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
            // From a non-input cell, Tab goes to the first input and Shift+Tab to the last. Past
            // either end target is out of range, so the selection stays put but the key is still
            // consumed.
            var target = current < 0 ? (back ? inputCells.Count - 1 : 0) : current + (back ? -1 : 1);
            if (target >= 0 && target < inputCells.Count)
            {
                var cell = inputCells[target];
                editor.Selection.Select(cell.ContentStart.GetInsertionPosition(LogicalDirection.Forward),
                    cell.ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
            }
            e.Handled = true;
            return;
        }

        //Ordinary table: Tab moves to the next cell, adding a row at the end
        var rows = location.Table.RowGroups.SelectMany(_ => _.Rows).ToList();
        var rowIdx = rows.IndexOf(location.Row);
        var colIdx = location.Row.Cells.IndexOf(location.Cell);
        // Shift reverses the direction, wrapping into the previous row's last cell.
        var backward = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;
        TableCell? next = null;
        if (backward)
        {
            // Shift+Tab in the first cell of the first row finds no target, so the caret stays
            // where it is.
            if (colIdx > 0)
                next = location.Row.Cells[colIdx - 1];
            else if (rowIdx > 0 && rows[rowIdx - 1].Cells.Count > 0)
            {
                var cells = rows[rowIdx - 1].Cells;
                next = cells[cells.Count - 1];
            }
        }
        else if (colIdx + 1 < location.Row.Cells.Count)
            next = location.Row.Cells[colIdx + 1];
        else if (rowIdx + 1 < rows.Count && rows[rowIdx + 1].Cells.Count > 0)
            next = rows[rowIdx + 1].Cells[0];
        else
        {
            // Tab in the table's last cell appends a row to the caret row's group via InsertRow.
            activeEditor = editor;
            InsertRow(true);
            // The new row sits right after the caret row in the same group, so its first cell is
            // the target.
            next = location.Group.Rows[location.Group.Rows.IndexOf(location.Row) + 1].Cells[0];
        }

        if (next != null)
        {
            // The whole content of the target cell is selected, so typing replaces it.
            editor.CaretPosition = next.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            editor.Selection.Select(next.ContentStart.GetInsertionPosition(LogicalDirection.Forward),
                next.ContentEnd.GetInsertionPosition(LogicalDirection.Backward));
        }
        // Tab is always consumed inside a table, so no tab character is ever typed there.
        e.Handled = true;
    }

    //Is the table a calculator table?
    private bool IsFormulaTable(Table table) =>
        Calc != null && CalculationRenderer.ExtractText(table) != null;

    //Table structure processing selector for insertion and deletion
    private bool IsEditableCell(CellPosition location)
    {
        // Cells of ordinary tables are always editable.
        if (!IsFormulaTable(location.Table))
            return true;
        var layout = CalculationRenderer.ExtractText(location.Table);
        // Header rows of calculator tables are never editable.
        if (Equals(location.Row.Tag, FlowDocumentConverter.HeaderRowTag))
            return false;
        //Merged content line
        if (location.Row.Cells.Count == 1 && location.Row.Cells[0].ColumnSpan > 1)
            return true;
        // Rows too short to reach the Avg column are locked.
        if (location.Row.Cells.Count <= layout.Avg)
            return false;
        var colIdx = location.Row.Cells.IndexOf(location.Cell);
        // The text of the row's first cell is checked against the known template names.
        var srcText = CalculationRenderer.ExtractText(location.Row.Cells[0]);
        var srcEq = ReportTemplates.HasKnownName(srcText);
        // The label cell can be edited only when its text is not a known name.
        if (colIdx == 0)
            return !srcEq;
        // When the label is known and the ExtractText check on it is true, the whole row is
        // locked.
        if (srcEq && CalculationRenderer.ExtractText(srcText))
            return false;
        // Note rows open only their Avg cell.
        if (CalculationRenderer.IsNoteRow(srcText))
            return colIdx == layout.Avg;
        // Input columns are open. The Avg column is open only when there are no inputs, and other
        // columns only in rows with an unknown label. With Inputs {1, 2}, Avg 3 and a known label,
        // column 1 is editable and columns 3 and 4 are not.
        return layout.Inputs.Contains(colIdx)
          || (colIdx == layout.Avg ? layout.Inputs.Length == 0 : !srcEq);
    }
    //Table structure processing selector for insertion and deletion
    private bool IsEditablePosition(TextPointer position)
    {
        // Positions outside any table are always editable.
        var location = FindTableLocation(position);
        return location is null || IsEditableCell(location);
    }

    //Is the element inside a result marker?
    private static bool IsInsideMarker(DependencyObject v)
    {
        // The visual tree is walked upward until its root, whose parent is null, ends the loop.
        while (null != v)
        {
            // The tag matched here is the one InsertResultAnchor gives its badges.
            if (v is FrameworkElement fe && fe.Tag is string s && s == Strings.ResultAnchorTag())
                return true;
            v = VisualTreeHelper.GetParent(v);
        }
        return false;
    }

    //Process when the "Calculate" operation is enabled
    private void RecalculateTables()
    {
        // Nothing is done without Calc or in calculator mode.
        if (null == Calc || IsCalculator)
            return;
        // Only top-level tables of ContentEditor are scanned, not those inside sections. The lists
        // are copied because cells are rewritten during the loop.
        foreach (var tbl in ContentEditor.Document.Blocks.OfType<Table>().Where(IsFormulaTable).ToList())
        {
            foreach (var row in tbl.RowGroups.SelectMany(_ => _.Rows).ToList())
            {
                var layout = CalculationRenderer.ExtractText(tbl);
                // Rows too short to have an Avg cell are skipped, as are header rows below.
                if (row.Cells.Count <= layout.Avg)
                    continue;
                if (Equals(row.Tag, FlowDocumentConverter.HeaderRowTag))
                    continue;
                // Rows whose label yields null from ExtractText with Calc get no badge.
                if (CalculationRenderer.ExtractText(CalculationRenderer.ExtractText(row.Cells[0]), Calc) is null)
                    continue;
                // The Avg cell is rewritten with its own current text followed by a badge.
                var cell = row.Cells[layout.Avg];
                InsertResultAnchor(ContentEditor, cell,
                    CalculationRenderer.ExtractText(cell));
            }
        }
    }
    private void InsertResultAnchor(RichTextBox richBox, TableCell cell, string targetText)
    {
        //Marker badge next to the calculated value
        var badge = new Border()
        {
            Tag = Strings.ResultAnchorTag(),
            Width = 15,
            Height = 15,
            Margin = new(3, 0, 0, 0),
            CornerRadius = new(3),
            Background = new SolidColorBrush(Color.FromRgb(213, 219, 227)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(154, 165, 177)),
            BorderThickness = new(1),
            Cursor = Cursors.Hand,
            ToolTip = Picker.Pick(Strings.ResultAnchorTooltip(), Strings.ResultAnchorTooltipAlt()),
            Child = new TextBlock()
            {
                Text = Strings.ResultAnchorGlyph(),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(51, 59, 71)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new(0, -2, 0, 0)
            }
        };
        // Clicking the badge focuses the cell in the editor it was created for.
        badge.MouseLeftButtonDown += (_, _) => FocusCell(richBox, cell);
        var para = new Paragraph { Margin = new(0), TextAlignment = TextAlignment.Right };
        // Empty text gives a paragraph holding only the badge.
        if (targetText.Length > 0)
            para.Inlines.Add(new Run(targetText));
        para.Inlines.Add(new InlineUIContainer(badge) { BaselineAlignment = BaselineAlignment.Center });
        // All existing blocks of the cell are replaced, so earlier formatting in it is lost.
        cell.Blocks.Clear();
        cell.Blocks.Add(para);
    }

    //Gets the row name from the first cell of the row
    private static string GetRowLabel(TableCell cell)
    {
        // A cell that is not directly inside a row, or a row with no cells, gives the empty text.
        if (cell.Parent is not TableRow row || row.Cells.Count <= 0)
            return Strings.EmptyText();
        return CalculationRenderer.ExtractText(row.Cells[0]);
    }

    //The background color changes the brush of the Caret to increase the contrast
    private void UpdateCaretBrush(RichTextBox box)
    {
        // Only a solid background set locally on the caret's cell is taken into account. Outside
        // tables or in calculator mode, bg is null and the pale caret is used.
        var bg = IsCalculator
            ? null
            : FindTableLocation(box.CaretPosition)?.Cell.ReadLocalValue(TextElement.BackgroundProperty) as SolidColorBrush;
        // The weights give a perceived brightness on the 0–255 scale. White scores 255 and is
        // light; (58, 74, 98) scores about 72 and is dark.
        var light = bg is not null && 0.299 * bg.Color.R + 0.587 * bg.Color.G + 0.114 * bg.Color.B > 160;
        Brush goal = light ? DefaultTextBrush : new SolidColorBrush(Color.FromRgb(232, 238, 247));
        // The brush is replaced only when its color would actually change.
        if (box.CaretBrush is not SolidColorBrush cur || cur.Color != ((SolidColorBrush)goal).Color)
            box.CaretBrush = goal;
    }
    #endregion
}

/*
 * Helper classes nested inside ReportWindow that carry state into its event handlers and LINQ
 * queries. DelegateCache keeps static delegate fields, filled on first use and pointing at methods
 * of one shared instance, plus predicates and selectors over report templates, report blocks and
 * WPF flow-document tables. Each of the other small classes holds the window, the editor and
 * captured values for one feature: dragging column widths, cell option menus, highlight swatches,
 * IME input tracking, the grid pop-up for inserting tables, and the template context menu. Column
 * dragging shares Owner.summaryTable across mouse down, move and up. IME handling shares
 * Owner.isEchoSummary between composition start and the next key press.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using App.Core;
using App.Dialogs;
using SyneRen.Services;
using Strings = Resources.Strings;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    private sealed class DelegateCache
    {
        /// <summary>
        /// The static fields are filled lazily with ??= pointing at methods of Shared (see
        /// CellSpanSum, GetTextBoxes, CellCountSum), so later calls reuse one delegate instead of
        /// creating a new one each time.
        /// </summary>
        public static Func<ReportTemplate, bool> CalcPresentFilter;
        public static Func<ReportTemplate, bool> BuiltInCalcFilter;
        public static Func<ReportBlock, bool> TextParagraphFilter;
        public static Func<TableCell2, string> TrimmedTextSelector;
        public static Func<TableCell2, int> SpanSelector;
        public static Func<int, double> WidthSelector;
        public static Func<ReportBuilder2.Kpi, double> UnitWidthSelector;
        public static Func<TableCell2, string> ItemTextSelector;
        public static Func<TableCell2, string> CellTextSelector;
        public static Func<int, bool> PositiveFilter;
        public static Func<List<TableCell2>, List<TableCell2>> CopyItemsSelector;
        public static Func<TextRun, TextRun> StyledRunCloner;
        public static Func<TableCell2, TableCell2> BlockCloner;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsSelector;
        public static Func<TableCell, int> CellSpanSelector;
        public static Func<TableRow, int> RowSpanSelector;
        public static Func<TableCell2, string> BlockTextSelector;
        public static Func<ReportBlock, bool> TableParagraphFilter;
        public static Func<KeyValuePair<int, TextBox>, bool> PositiveKeyFilter;
        public static Func<KeyValuePair<int, TextBox>, TextBox> TextBoxSelector;
        public static Func<InputRow, IEnumerable<TextBox>> TextBoxesSelector;
        public static Func<ReportTemplate, bool> CalcScopeFilter;
        public static Func<string, bool> NonEmptyFilter;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForPaddingSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForSpanSelector;
        public static Func<TableColumn, double> ColumnWidthSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForSortSelector;
        public static Func<TableRow, bool> RowHasCellsFilter;
        public static Func<TableCell, double> CellBottomSelector;
        public static Func<Table, int> ColumnCountSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForJoinSelector;
        public static Func<Paragraph, bool> InlineContainerFilter;
        public static Func<TableColumn, double> StarWidthSelector;
        public static Func<bool, bool> PassThroughFilter;
        public static Func<TableColumn, GridLength> ColumnGridLengthSelector;
        public static Func<double, GridLength> GridLengthConverter;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForTakeSelector;
        public static Func<TableCell, int> CellCountSelector;
        public static Func<TableRow, int> ColumnSpanValueSelector;
        public static Func<TableColumn, double> AbsoluteWidthSelector;
        public static Func<TableColumn, bool> AbsoluteWidthFilter;
        public static Func<TableColumn, double> WidthValueSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForMapSelector;
        public static Func<TableRowGroup, int> RowCountSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForFilterSelector;
        public static Func<TableRow, bool> NoCellsFilter;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForSkipSelector;
        public static Func<TableRow, IEnumerable<(TableRow, TableCell)>> RowCellPairSelector;
        public static Func<(TableRow, TableCell), TableCell> SecondCellSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForGroupSelector;
        public static Func<TableRowGroup, IEnumerable<TableRow>> RowsForLayoutSelector;
        public static Action RefreshAction;
        public static Func<ReportBlock, bool> TableParagraphFilter2;
        public static Func<TableCell2, string> TrimmedTextSelector2;

        public static readonly DelegateCache Shared = new DelegateCache();

        internal bool IsCalcPresent(ReportTemplate a) => a.Calc != null;

        /// <summary>
        /// Both conditions must hold: Calc equals the resource string and Scope is BuiltIn; a
        /// matching Calc under another scope is rejected.
        /// </summary>
        internal bool IsBuiltInCalc(ReportTemplate a) => a.Calc == Strings.nxl() && a.Scope == TemplateScope.BuiltIn;

        /// <summary>
        /// Accepts only non-table blocks whose text is not blank and does not begin with the
        /// resource prefix once leading whitespace is trimmed, so an indented prefix is still
        /// excluded.
        /// </summary>
        internal bool IsTextParagraph(ReportBlock a)
            => !a.IsTable && a.PlainText.Trim().Length > 0 && !a.PlainText.TrimStart().StartsWith(Strings.sho());

        internal string TrimmedText(TableCell2 a) => a.Text.Trim();

        /// <summary>
        /// A zero or negative span counts as one column: Span 0 gives 1, Span 3 gives 3.
        /// </summary>
        internal int SpanOrOne(TableCell2 a) => Math.Max(1, a.Span);

        /// <summary>
        /// Returns a relative weight: index 0 gets 2.2 and every other index gets 1, so with three
        /// columns the weights are 2.2, 1 and 1.
        /// </summary>
        internal double WidthForIndex(int a) => a != 0 ? 1d : 2.2;

        internal double UnitWidth(ReportBuilder2.Kpi a) => 1d;

        internal string CellTrimmedText(TableCell2 a) => a.Text.Trim();

        internal string TrimmedCellText(TableCell2 a) => a.Text.Trim();

        internal bool IsPositive(int a) => a > 0;

        internal List<TableCell2> CopyItems(List<TableCell2> a) => a.ToList();

        internal TextRun CloneStyledRun(TextRun a) => new TextRun { Text = a.Text, B = a.B, I = a.I, U = a.U };

        /// <summary>
        /// Builds a new cell with the same Span, and builds its Paras as a new list by passing each
        /// paragraph through CloneBlockWithRuns, so later changes to the copy's list leave the
        /// source list unchanged.
        /// </summary>
        internal TableCell2 CloneBlock(TableCell2 a)
        {
            var copy = new TableCell2 { Span = a.Span };
            copy.Paras = a.Paras.Select(CloneBlockWithRuns).ToList();
            return copy;
        }

        internal IEnumerable<TableRow> GetRows(TableRowGroup a) => a.Rows;

        /// <summary>
        /// Sums the column spans in a row, counting each cell as at least 1: spans 1 and 2 give 3.
        /// CellCountSum below adds the raw ColumnSpan with no floor.
        /// </summary>
        internal int CellSpanSum(TableRow a) => a.Cells.Sum(CellSpanSelector ??= Shared.ColumnSpanOrOne);

        internal int ColumnSpanOrOne(TableCell a) => Math.Max(1, a.ColumnSpan);

        internal string CellText(TableCell2 a) => a.Text;

        internal bool IsTableParagraph(ReportBlock a) => a.IsTable;

        /// <summary>
        /// Keeps only the inputs whose key is above zero, so keys of zero or below are left out,
        /// and yields their TextBox values in the order of Inputs.
        /// </summary>
        internal IEnumerable<TextBox> GetTextBoxes(InputRow a)
            => a.Inputs.Where(PositiveKeyFilter ??= Shared.HasPositiveKey).Select(TextBoxSelector ??= Shared.GetTextBox);

        internal bool HasPositiveKey(KeyValuePair<int, TextBox> a) => a.Key > 0;

        internal TextBox GetTextBox(KeyValuePair<int, TextBox> a) => a.Value;

        /// <summary>
        /// Needs a Calc and a Scope other than the enum's default value.
        /// </summary>
        internal bool HasCalcAndScope(ReportTemplate a) => a.Calc != null && a.Scope != default;

        internal bool IsNonEmpty(string a) => a.Length > 0;

        internal IEnumerable<TableRow> RowsForWidth(TableRowGroup a) => a.Rows;

        internal IEnumerable<TableRow> RowsForCount(TableRowGroup a) => a.Rows;

        /// <summary>
        /// Auto or other non-star, non-absolute widths count as 1. Star and pixel values are used
        /// as they are, with a floor of 0.05: Auto gives 1, 0.01* gives 0.05, 120px gives 120.
        /// </summary>
        internal double ColumnWidthValue(TableColumn a)
        {
            if (!a.Width.IsStar && !a.Width.IsAbsolute) return 1d;
            return Math.Max(0.05, a.Width.Value);
        }

        internal IEnumerable<TableRow> RowsForHeight(TableRowGroup a) => a.Rows;

        internal bool HasCells(TableRow a) => a.Cells.Count > 0;

        /// <summary>
        /// Takes the bottom of the character rectangle just before the end of the cell's content,
        /// then adds the cell's bottom padding and 1 more unit. The result depends on the document
        /// already being laid out.
        /// </summary>
        internal double CellBottomEdge(TableCell a)
            => a.ContentEnd.GetCharacterRect(LogicalDirection.Backward).Bottom + a.Padding.Bottom + 1d;

        internal int ColumnCount(Table a) => a.Columns.Count;

        internal IEnumerable<TableRow> RowsForPadding(TableRowGroup a) => a.Rows;

        internal bool HasInlineContainers(Paragraph a) => a.Inlines.OfType<InlineUIContainer>().Any();

        /// <summary>
        /// Non-star columns count as a weight of 1, so pixel widths are not mixed with star values
        /// here.
        /// </summary>
        internal double StarWidthValue(TableColumn a) => a.Width.IsStar ? a.Width.Value : 1d;

        internal bool PassThrough(bool a) => a;

        internal GridLength ColumnGridLength(TableColumn a) => a.Width;

        /// <summary>
        /// Divides by ten and rounds to two decimals as a star length: 25 gives 2.5*, 33.333 gives
        /// 3.33*.
        /// </summary>
        internal GridLength ToGridLength(double a) => new GridLength(Math.Round(a / 10d, 2), GridUnitType.Star);

        internal IEnumerable<TableRow> RowsForSpan(TableRowGroup a) => a.Rows;

        internal int CellCountSum(TableRow a) => a.Cells.Sum(CellCountSelector ??= Shared.ColumnSpanValue);

        internal int ColumnSpanValue(TableCell a) => a.ColumnSpan;

        internal double AbsoluteWidthValue(TableColumn a) => a.Width.Value;

        internal bool IsAbsoluteWidth(TableColumn a) => a.Width.IsAbsolute;

        internal double WidthValue(TableColumn a) => a.Width.Value;

        internal IEnumerable<TableRow> RowsForSort(TableRowGroup a) => a.Rows;

        internal int RowCount(TableRowGroup a) => a.Rows.Count;

        internal IEnumerable<TableRow> RowsForFilter(TableRowGroup a) => a.Rows;

        internal bool HasNoCells(TableRow a) => a.Cells.Count == 0;

        internal IEnumerable<TableRow> RowsForMap(TableRowGroup a) => a.Rows;

        internal IEnumerable<(TableRow, TableCell)> PairCellsWithRow(TableRow a) => a.Cells.Select(cell => (a, cell));

        internal TableCell SecondCell((TableRow, TableCell) x) => x.Item2;

        internal IEnumerable<TableRow> RowsForJoin(TableRowGroup a) => a.Rows;

        internal IEnumerable<TableRow> RowsForTake(TableRowGroup a) => a.Rows;

        /// <summary>
        /// Directory.CreateDirectory does nothing if the folder already exists, so the process
        /// start that follows always receives an existing folder path as its argument.
        /// </summary>
        internal void OpenPersonalFolder()
        {
            Directory.CreateDirectory(ItemCatalog.PersonalDir);
            Process.Start(Strings.rkc(), ItemCatalog.PersonalDir);
        }

        /// <summary>
        /// Only a table block with a non-null, non-empty Rows list counts. Text blocks always
        /// return false.
        /// </summary>
        internal bool HasRows(ReportBlock a)
        {
            if (a.IsTable)
            {
                var rows = a.Rows;
                return rows != null && rows.Count > 0;
            }
            return false;
        }

        internal string CellTextValue(TableCell2 a) => a.Text;
    }

    /// <summary>表格列宽拖拽。</summary>
    private sealed class ColumnResizeHandler
    {
        /// <summary>
        /// Owner.summaryTable marks a drag in progress. It is set on mouse down, read on each move,
        /// and cleared on mouse up or mouse leave.
        /// </summary>
        public ReportWindow Owner;
        public RichTextBox Editor;

        internal void OnQueryCursor(object sender, QueryCursorEventArgs e)
        {
            // While a drag is in progress the cursor stays horizontal-resize wherever the pointer
            // is, even when it has moved off the column edge.
            if (Owner.summaryTable != null)
            {
                e.Cursor = Cursors.SizeWE;
                e.Handled = true;
                return;
            }
            var hit = FindResizableColumnAt(Editor, Mouse.GetPosition(Editor));
            if (hit.HasValue)
            {
                // A hit whose second value is true shows the diagonal resize cursor; otherwise the
                // horizontal one is shown.
                e.Cursor = hit.Value.Item2 ? Cursors.SizeNWSE : Cursors.SizeWE;
                e.Handled = true;
            }
        }

        internal void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            var hit = FindResizableColumnAt(Editor, e.GetPosition(Editor));
            if (!hit.HasValue) return;
            // Storing the hit table and capturing the mouse keeps move events reaching the editor
            // while the pointer travels over other content.
            Owner.summaryTable = hit.Value.Item1;
            Editor.CaptureMouse();
            e.Handled = true;
        }

        internal void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (Owner.summaryTable == null || !Editor.IsMouseCaptured) return;
            double width = GetContentWidth(Editor);
            // A zero or negative content width returns early, so the percentage below never
            // divides by zero.
            if (width <= 0d) return;
            var pos = e.GetPosition(Editor);
            // The pointer position, measured from the content's left inset, is turned into a
            // rounded percentage of the content width. With width 600, inset 20 and X 320 the
            // result is (320 − 20) / 600 × 100 = 50.
            int percent = (int)Math.Round((pos.X - GetLeftInset(Editor)) / width * 100d);
            // An unchanged percentage returns early, so the indent pass and the status text run
            // only when the width really changes.
            if (percent == FlowDocumentConverter.GetWidthPercent(Owner.summaryTable)) return;
            FlowDocumentConverter.SetWidthPercent(Owner.summaryTable, percent);
            FlowDocumentConverter.ApplyTableIndent(Editor.Document, width);
            Owner.statusText.Text = Picker.Pick(
                $"{Strings.obh()}{FlowDocumentConverter.GetWidthPercent(Owner.summaryTable)}{Strings.ndn()}",
                $"{Strings.obi()}{FlowDocumentConverter.GetWidthPercent(Owner.summaryTable)}{Strings.ndn()}");
            e.Handled = true;
        }

        internal void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only a drag that is still active is finished. After OnMouseLeave has cleared the
            // table, a later mouse up returns here, and AutoFitTables and MarkEdited do not run.
            if (Owner.summaryTable == null) return;
            Owner.summaryTable = null;
            Editor.ReleaseMouseCapture();
            // Refitting the tables and marking the report edited happen once, at the end of the
            // drag, rather than on every move.
            Owner.AutoFitTables(Editor);
            Owner.MarkEdited();
            e.Handled = true;
        }

        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            // Ends the drag state without releasing the mouse capture or running the refit that
            // OnMouseUp performs.
            Owner.summaryTable = null;
        }
    }

    private sealed class CaretCellHandler
    {
        public RichTextBox Editor;
        public ReportWindow Owner;

        internal void OnSelectionChanged()
        {
            // Cell options are shown only for a bare caret; a selected range shows nothing.
            if (Editor.Selection.IsEmpty)
            {
                var hit = Owner.FindOptionCell(Editor.CaretPosition);
                if (hit.HasValue)
                    Owner.ShowCellOptions(Editor, hit.Value.Item1, hit.Value.Item2);
            }
        }
    }

    private sealed class ColumnWidthFilter
    {
        public double TotalWidth;
        public double WidthScale;
        public double[] Thresholds;

        /// <summary>
        /// The column's star value (a non-star column counts as 1) is scaled against the total and
        /// compared with the threshold at the same index. Star 2, total 8, scale 100 gives 25,
        /// which passes a threshold of 20. The index must lie within Thresholds.
        /// </summary>
        internal bool IsColumnWideEnough(TableColumn column, int index)
            => (column.Width.IsStar ? column.Width.Value : 1d) / TotalWidth * WidthScale >= Thresholds[index];
    }

    private sealed class CalculatorContext
    {
        public AppSettings Template2;

        /// <summary>
        /// Same name test as MatchesEchoName, but also rejects templates whose Scope is the enum's
        /// default value.
        /// </summary>
        internal bool MatchesEchoNamed(ReportTemplate a) => a.Name == Template2.EchoCalcTemplate && a.Scope != default;

        internal bool MatchesEchoName(ReportTemplate a) => a.Name == Template2.EchoCalcTemplate;
    }

    private sealed class PopupContext
    {
        public ReportWindow Owner;
        public ReportWindow Source;

        internal void OnClosing(object sender, CancelEventArgs e)
        {
            // Takes a snapshot of the source window's document, Calc, calc state and dirty flag
            // while the window is closing, before it is gone, and stores it on Owner.
            Owner.lastWindowState = new ReportState(Source.FindingsDoc, Source.Calc, Source.calcState, Source.IsDirty);
        }

        internal void OnClosed(object sender, EventArgs e)
        {
            // Drops Owner's reference to the closed pop-up window.
            Owner.pasteWindow = null;
        }
    }

    private sealed class HighlightPopupContext
    {
        public Popup Popup;
        public ReportWindow Owner;
        public RichTextBox Editor;
    }

    private sealed class HighlightSwatch
    {
        public Border Border;
        public string Text;
        public HighlightPopupContext PopupState;

        internal void OnMouseEnter(object sender, MouseEventArgs e)
        {
            Border.BorderBrush = Brushes.White;
        }

        internal void OnMouseLeave(object sender, MouseEventArgs e)
        {
            Border.BorderBrush = Brushes.Transparent;
        }

        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            PopupState.Popup.IsOpen = false;
            // The pop-up is closed before the highlight is applied to the editor with this
            // swatch's Text.
            PopupState.Owner.ApplyHighlight(PopupState.Editor, Text);
        }
    }

    private sealed class EditorInputContext
    {
        public ReportWindow Owner;
        public RichTextBox Editor;

        internal void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            Owner.OnTextComposed(Editor, e);
        }

        internal void OnTextCompositionStart(object sender, TextCompositionEventArgs e)
        {
            // Only IME compositions (FrameworkTextComposition) set the flag, so plain typed
            // characters leave it unchanged.
            if (e.TextComposition is FrameworkTextComposition)
                Owner.isEchoSummary = true;
        }

        internal void OnKeyDown(object sender, KeyEventArgs e)
        {
            // The first key that is not ImeProcessed after a composition ends the composition
            // state and applies the highlights held back during it.
            if (e.Key != Key.ImeProcessed && Owner.isEchoSummary)
            {
                Owner.isEchoSummary = false;
                Owner.ApplyPendingHighlights();
            }
            // Because the flag is cleared above, a Space that ends a composition can still reach
            // this check in the same key press. Marking the event handled stops the space from
            // being typed only when InsertHighlightedText reports success.
            if (e.Key == Key.Space && Keyboard.Modifiers == ModifierKeys.None && !Owner.isEchoSummary
                && Owner.InsertHighlightedText(Editor, Strings.lwj()))
            {
                e.Handled = true;
            }
        }
    }

    /// <summary>「表格」按钮的 10×8 网格弹窗。</summary>
    private sealed class GridPopupState
    {
        public TextBlock LabelText;
        public Border[,] CellBorders;
        public ReportWindow Owner;
        public Popup Popup;
        public RichTextBox Editor;
        public CheckBox ApplyCheckBox;
    }

    private sealed class GridCellSelector
    {
        public int Row2;
        public int Column;
        public GridPopupState GridState;

        internal void OnMouseOver(object sender, MouseEventArgs e)
        {
            // The label shows the 1-based size under the pointer: hovering Row2 2 and Column 4
            // reads as 3 rows by 5 columns.
            GridState.LabelText.Text = Picker.Pick(
                $"{Row2 + 1}{Strings.shp()}{Column + 1}{Strings.shq()}",
                $"{Row2 + 1}{Strings.shr()}{Column + 1}{Strings.shs()}");
            for (int r = 0; r < 10; r++)
            {
                for (int c = 0; c < 8; c++)
                {
                    // Fills every grid cell at or above and left of the hovered cell with the
                    // resource brush and clears the rest. FindResource throws if the key is
                    // missing.
                    GridState.CellBorders[r, c].Background = r <= Row2 && c <= Column
                        ? (Brush)GridState.Owner.FindResource(Strings.sht())
                        : Brushes.Transparent;
                }
            }
        }

        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            GridState.Popup.IsOpen = false;
            // Converts the zero-based hover position into row and column counts. An unchecked or
            // indeterminate check box passes false.
            GridState.Owner.InsertTable(GridState.Editor, Row2 + 1, Column + 1, GridState.ApplyCheckBox.IsChecked.GetValueOrDefault());
        }
    }

    private sealed class RowSelectAction
    {
        public int Index;
        public ReportWindow Owner;

        internal void Run()
        {
            Owner.ApplyTableStyle(Index);
        }
    }

    private sealed class ActionInvoker
    {
        public Action Action;

        internal void OnInvoke(object sender, RoutedEventArgs e)
        {
            Action.Invoke();
        }
    }

    private sealed class ColumnMatchFilter
    {
        public TableColumn Column;

        internal bool IsOtherColumn(TableColumn a) => a != Column;
    }

    private sealed class CellFilter
    {
        public ReportWindow Owner;
        public CellPosition Context;

        /// <summary>
        /// Builds a CellPosition from the cell, its row, the row's parent cast to TableRowGroup,
        /// and the table from Context. The cast throws if a row's parent is not a TableRowGroup.
        /// </summary>
        internal bool Matches((TableRow, TableCell) x)
            => Owner.IsEditableCell(new CellPosition(x.Item2, x.Item1, (TableRowGroup)x.Item1.Parent, Context.Table));
    }

    private sealed class CellClickHandler
    {
        public TableCell Cell2;
        public ReportWindow Owner;
        public RichTextBox Editor;

        internal void OnClick(object sender, MouseButtonEventArgs e)
        {
            // The click is marked handled before the lookup, so the editor does not act on it even
            // when no options exist.
            e.Handled = true;
            // The options come from the row label and Owner.Calc; a null result means the cell has
            // no option menu.
            string[] options = CalculationRenderer.ExtractText(GetRowLabel(Cell2), Owner.Calc);
            if (options != null)
                Owner.ShowCellOptions(Editor, Cell2, options);
        }
    }

    private sealed class CellMenuContext
    {
        public ReportWindow Owner;
        public RichTextBox Editor;
        public TableCell Cell3;

        internal void ClearCell()
        {
            Owner.ReplaceCellText(Editor, Cell3, Strings.lkn());
        }
    }

    private sealed class CellMenuItemContext
    {
        public string Text;
        public CellMenuContext Parent;

        internal void SetText()
        {
            Parent.Owner.ReplaceCellText(Parent.Editor, Parent.Cell3, Text);
        }
    }

    /// <summary>模板右键菜单。</summary>
    private sealed class ContextMenuBuilder
    {
        public ContextMenu ContextMenu;
        public ReportWindow Owner;
        public List<ReportTemplate> Templates;
        public ReportTemplate Selected;

        internal void AddTemplateItems(string header, TemplateScope scope, string emptyText)
        {
            // Adds a header item built with no action, then the matching templates. When none
            // match, a placeholder item with no action is added instead.
            ContextMenu.Items.Add(Owner.CreateMenuItem(header, null, false));
            // A template is listed only if it has the requested scope and IsTemplateForMode
            // accepts it for the current mode.
            var templates = Templates.Where(t => t.Scope == scope && Owner.IsTemplateForMode(t)).ToList();
            if (templates.Count == 0)
                ContextMenu.Items.Add(Owner.CreateMenuItem(Strings.nyc() + emptyText, null, false));
            foreach (var template in templates)
            {
                // The foreach variable is a fresh variable on each pass, so each item's closure
                // applies its own template.
                var item = Owner.CreateMenuItem(Strings.nyc() + template.Name, () => Owner.ApplyTemplate(template), true);
                if (!string.IsNullOrEmpty(template.UpdatedAt) || !string.IsNullOrEmpty(template.Author))
                    item.ToolTip = string.Concat(template.Author, Strings.lqx(), template.UpdatedAt).Trim(' ', '·');
                ContextMenu.Items.Add(item);
            }
        }

        internal void AddTemplates()
        {
            Owner.ShowTemplateManager(Templates);
        }

        internal void ApplySelected()
        {
            Owner.UpdateTemplate(Selected);
        }

        /// <summary>
        /// Treats the enum's default Scope value as the built-in group; IsUserVisible takes every
        /// other scope. Both also require the current mode.
        /// </summary>
        internal bool IsBuiltInVisible(ReportTemplate a) => a.Scope == default && Owner.IsTemplateForMode(a);

        internal bool IsUserVisible(ReportTemplate a) => a.Scope != default && Owner.IsTemplateForMode(a);

        internal void ResetToDefault()
        {
            var settings = DefaultTemplateSettings.Load();
            // Clearing the default is done by saving the resource string as the template name; the
            // saved scope is left as it was.
            settings.DefaultTemplateName = Strings.lkn();
            settings.Save();
            Owner.statusText.Text = Picker.Pick(Strings.shu(), Strings.shv());
        }
    }

    private sealed class RenameTemplateAction
    {
        public ReportTemplate Template4;
        public ContextMenuBuilder Owner;

        internal void Rename()
        {
            Owner.Owner.RenameTemplate(Template4);
        }
    }

    private sealed class DeleteTemplateAction
    {
        public ReportTemplate Template5;
        public ContextMenuBuilder Owner;

        internal void Delete()
        {
            Owner.Owner.DeleteTemplate(Template5);
        }
    }

    private sealed class AddItemContext
    {
        public ReportTemplate Template6;
        public ContextMenuBuilder Owner;

        internal void SetAsDefault()
        {
            var settings = DefaultTemplateSettings.Load();
            // Both the name and the scope are saved, so two templates with the same name in
            // different scopes can be told apart.
            settings.DefaultTemplateName = Template6.Name;
            settings.DefaultTemplateScope = Template6.Scope;
            settings.Save();
            Owner.Owner.statusText.Text = string.Format(Picker.Pick(Strings.shw(), Strings.shx()), Template6.Name);
        }
    }

    private sealed partial class DefaultTemplateContext
    {
        public DefaultTemplateSettings Settings;
        public ReportWindow Owner;
    }
}

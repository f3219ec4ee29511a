/*
 * Holds the report window's theme brushes and field-label table, and wires the rich text editors'
 * events (focus, typed text, mouse down, drag over, drop, resize) to the class's table and formula
 * helpers. Typed text goes to formula-cell editing first, then to table input, and is marked
 * handled when either accepts it. The small commands pass a fixed flag or scale factor to
 * InsertRow, InsertColumn or ResizeColumn. The grid and delete paths then call LoadCalculation
 * before RebuildReport. Queued highlights in pendingHighlights are applied in one pass and then
 * cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;              
using System.Windows;           
using System.Windows.Controls; 
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;     
using System.Windows.Threading;
using App.Core;
using App.Dialogs;
using Resources;

namespace SyneRen
{
    internal partial class ReportWindow : Window
    {
        #region #0 op Brushes (theme colors)

        /// <summary>
        /// Each brush is built once from three color bytes by CreateBrush and shared by every
        /// instance of the window.
        /// </summary>
        private static readonly Brush SlateBrush             = CreateBrush(0x7D, 0x8C, 0xA3);
        private static readonly Brush AccentBlueBrush        = CreateBrush(0x7F, 0xA8, 0xF5);
        private static readonly Brush BorderLightBrush       = CreateBrush(0xD8, 0xE1, 0xEE);
        private static readonly Brush SurfaceBrush           = CreateBrush(0xF2, 0xF6, 0xFC);
        private static readonly Brush MutedTextBrush         = CreateBrush(0x8C, 0x9B, 0xB2);
        private static readonly Brush SubtleTextBrush        = CreateBrush(0x4A, 0x5A, 0x72);
        private static readonly Brush DeepBackgroundBrush    = CreateBrush(0x19, 0x23, 0x31);
        private static readonly Brush PanelBackgroundBrush   = CreateBrush(0x13, 0x1B, 0x27);
        private static readonly Brush CardBackgroundBrush    = CreateBrush(0x12, 0x1A, 0x27);
        private static readonly Brush HeaderBackgroundBrush  = CreateBrush(0x14, 0x1D, 0x2A);
        private static readonly Brush RowBackgroundBrush     = CreateBrush(0x14, 0x1C, 0x28);
        private static readonly Brush GridLineBrush          = CreateBrush(0x2A, 0x35, 0x48);
        private static readonly Brush LabelBrush             = CreateBrush(0xEA, 0xF0, 0xF8);
        private static readonly Brush SecondaryTextBrush     = CreateBrush(0x8C, 0xA0, 0xBC);
        private static readonly Brush DividerBrush           = CreateBrush(0x5E, 0x73, 0x91);
        private static readonly Brush StrongBorderBrush      = CreateBrush(0x3E, 0x4F, 0x68);

        private static readonly Brush ErrorBrush             = CreateBrush(0xF0, 0x62, 0x5C);
        private static readonly Brush ErrorBackgroundBrush   = CreateBrush(0x2A, 0x14, 0x16);

        private static readonly Brush WarningBrush           = CreateBrush(0xF5, 0xD7, 0x6E);
        private static readonly Brush WarningBackgroundBrush = CreateBrush(0x2A, 0x24, 0x10);

        private static readonly Brush SuccessBrush           = CreateBrush(0x33, 0xC5, 0x7D);
        private static readonly Brush SuccessBackgroundBrush = CreateBrush(0x12, 0x33, 0x21);

        private static readonly Brush SelectionBrush         = CreateBrush(0x1D, 0x2A, 0x44);
        private static readonly Brush LinkBrush              = CreateBrush(0x3D, 0x7A, 0xE8);
        private static readonly Brush LinkLightBrush         = CreateBrush(0xCF, 0xE0, 0xFF);
        private static readonly Brush LinkHoverBrush         = CreateBrush(0x9C, 0xC0, 0xFF);
        private static readonly Brush ShadowBrush            = CreateBrush(0x1E, 0x2A, 0x3D);
        #endregion

        #region Field labels

        /// <summary>
        /// Eight label pairs, evaluated once when the type initializes. The first item of each pair
        /// is whatever Picker.Pick returns for its two strings.
        /// </summary>
        private static readonly System.ValueTuple<string, string>[] FieldLabels = new[]
        {
            (Picker.Pick(Strings.ofw(), Strings.ofx()), Strings.ofy()),
            (Picker.Pick(Strings.ofz(), Strings.oga()), Strings.ogb()),
            (Picker.Pick(Strings.ogc(), Strings.ogd()), Strings.oge()),
            (Picker.Pick(Strings.ogf(), Strings.ogg()), Strings.ogh()),
            (Picker.Pick(Strings.ogi(), Strings.ogj()), Strings.ogk()),
            (Picker.Pick(Strings.ogl(), Strings.ogm()), Strings.ogn()),
            (Picker.Pick(Strings.ogo(), Strings.ogp()), Strings.ogq()),
            (Picker.Pick(Strings.ogr(), Strings.ogs()), Strings.ogt()),
        };
        private static readonly Brush DefaultTextBrush = Brushes.Black;

        #endregion

        /// <summary>
        /// True only for a single cell spanning more than one column. One cell with Span 3 gives
        /// true, while one cell with Span 1 or two cells give false. An empty list gives false, and
        /// the count test short-circuits before cells[0] is read.
        /// </summary>
        internal static bool BuildPlainText(List<TableCell2> cells)
        {
            return cells.Count == 1 && cells[0].Span > 1;
        }

        private static bool HasFilledCell(List<TableCell2> cells, ref CellCursor cursor)
        {
            // The bounds check comes first so an out-of-range ValueCol gives false instead of
            // throwing. Text made only of whitespace counts as empty.
            return cursor.Row4.ValueCol < cells.Count && cells[cursor.Row4.ValueCol].Text.Trim().Length > 0;
        }

        /// <summary>
        /// Only Type and Runs are set on the copy. Runs are cloned one by one through
        /// CloneStyledRun, and a null Runs list becomes an empty one.
        /// </summary>
        internal static ReportBlock CloneBlockWithRuns(ReportBlock block)
        {
            return new ReportBlock
            {
                Type = Strings.nvh(),
                Runs = (block.Runs ?? new List<TextRun>()).Select(DelegateCache.Shared.CloneStyledRun).ToList()
            };
        }

        private void ResetAndRefresh()
        {
            // Unlike the grid and delete paths, this one rebuilds without calling LoadCalculation.
            EditTable();
            RebuildReport();
        }

        private void ApplyGridOff()
        {
            // Order matters: the row change is made, the calculation reloaded, and only then is
            // the report rebuilt from the result.
            InsertRow(false);
            LoadCalculation();
            RebuildReport();
        }

        private void ApplyGridOn()
        {
            InsertRow(true);
            LoadCalculation();
            RebuildReport();
        }

        private void RefreshAfterInsert()
        {
            DeleteRow();
            LoadCalculation();
            RebuildReport();
        }

        private void OnSourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point at which the window has a native handle, which
            // the frame styling needs.
            WindowFrameHelper.ApplyDarkMode(this);
        }

        private void OnIdleTick(object sender, EventArgs e)
        {
            // Stopping the timer first makes the tick one-shot: LoadCalculation runs once until
            // the timer is started again.
            refreshTimer.Stop();
            LoadCalculation();
        }

        private void OnEditorFocused(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Remembers the last editor to take keyboard focus. The cast assumes this handler is
            // attached only to RichTextBox controls.
            activeEditor = (RichTextBox)sender;
        }

        private void OnTextComposed(object sender, TextCompositionEventArgs e)
        {
            var editor = (RichTextBox)sender;
            // Formula cells win over table input. Setting Handled keeps the editor from inserting
            // the typed text itself.
            var formula = FindFormulaCell(editor.Selection.Start);
            if (formula.HasValue)
            {
                var (cell, parts) = formula.Value;
                EditFormulaCell(editor, cell, parts);
                e.Handled = true;
                return;
            }
            if (HandleTableInput(editor))
            {
                e.Handled = true;
            }
        }

        private void OnEditorLoaded(object sender, RoutedEventArgs e)
        {
            UpdateCaretBrush((RichTextBox)sender);
        }

        private void OnEditorMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks on a marker element return before anything is queued. Other clicks queue
            // OnSelectionChanged at Input priority, so it runs after the editor has handled the
            // click and moved its selection.
            var handler = new CaretCellHandler();
            handler.Owner = this;
            handler.Editor = (RichTextBox)sender;
            if (e.OriginalSource is FrameworkElement element && IsInsideMarker(element))
            {
                return;
            }
            Dispatcher.BeginInvoke(new Action(handler.OnSelectionChanged), DispatcherPriority.Input);
        }

        private void OnEditorDragOver(object sender, DragEventArgs e)
        {
            var editor = (RichTextBox)sender;
            // With snapping on, the nearest text position is returned. A null position leaves the
            // drag allowed, and a non-editable position shows the no-drop effect.
            TextPointer position = editor.GetPositionFromPoint(e.GetPosition(editor), true);
            if (position != null && !IsEditablePosition(position))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
            }
        }

        private void OnEditorDrop(object sender, DragEventArgs e)
        {
            var editor = (RichTextBox)sender;
            TextPointer position = editor.GetPositionFromPoint(e.GetPosition(editor), true);
            // Marking the drop handled stops the editor from inserting dragged content where
            // editing is not allowed.
            if (position != null && !IsEditablePosition(position))
            {
                e.Handled = true;
            }
        }

        private void OnEditorResized(object sender, SizeChangedEventArgs e)
        {
            // Tables are refitted on every size change of the editor.
            AutoFitTables((RichTextBox)sender);
        }

        private bool IsResizableTable(Table table)
        {
            // A table qualifies only if it is a formula table with at least two columns.
            return IsFormulaTable(table) && table.Columns.Count >= 2;
        }

        private void ApplyPendingHighlights2()
        {
            // While isEchoSummary is set, the queue is kept rather than cleared, so those
            // highlights can still be applied on a later call.
            if (isEchoSummary || pendingHighlights.Count == 0)
            {
                return;
            }
            foreach (var (start, text, brush) in pendingHighlights)
            {
                TextPointer end = start;
                // Steps forward one insertion position per character. For "abc", three steps give
                // the range end. If the document ends first, end becomes null and the entry is
                // skipped.
                for (int i = 0; i < text.Length && end != null; i++)
                {
                    end = end.GetNextInsertionPosition(LogicalDirection.Forward);
                }
                if (end != null)
                {
                    var range = new TextRange(start, end);
                    // The brush is applied only if the range still holds the expected text, so
                    // entries made stale by edits are dropped.
                    if (range.Text == text)
                    {
                        range.ApplyPropertyValue(TextElement.ForegroundProperty, brush);
                    }
                }
            }
            // Every entry is removed, whether or not it was applied.
            pendingHighlights.Clear();
        }

        private void HideGrid()
        {
            InsertRow(false);
        }

        private void ShowGrid()
        {
            InsertRow(true);
        }

        private void ZoomIn()
        {
            // The factors 1.25 and 0.8 multiply to 1.0, so one zoom in followed by one zoom out
            // returns to the starting width.
            ResizeColumn(1.25);
        }

        private void ZoomOut()
        {
            ResizeColumn(0.8);
        }

        private void HideRuler()
        {
            InsertRow(false);
        }

        private void ShowRuler()
        {
            InsertRow(true);
        }

        private void CollapseSide()
        {
            InsertColumn(false);
        }

        private void ExpandSide()
        {
            InsertColumn(true);
        }

        private void ZoomInLarge()
        {
            ResizeColumn(1.25);
        }

        private void ZoomOutLarge()
        {
            ResizeColumn(0.8);
        }

        /// <summary>
        /// A snapshot of document, calculation text, template and dirty flag. As a record, two
        /// snapshots compare by value.
        /// </summary>
        private sealed record ReportState(ReportDocument Doc, string Calc, ReportTemplate Template, bool Dirty);

        /// <summary>
        /// Groups one input row's table row, layout and controls. ColumnInputs maps a column index
        /// to its text box.
        /// </summary>
        private sealed class InputRow
        {
            public TableRow Row;
            public Table Table;
            public CalculationRenderer.CalculatorLayout Layout;
            public TextBlock Label;
            public TextBox Input;
            public TextBlock UnitText;
            public TextBlock ResultText;
            public Border Frame;
            public string Key = Strings.lkn();
            public readonly Dictionary<int, TextBox> ColumnInputs = new Dictionary<int, TextBox>();
        }

        private sealed class CellInfo
        {
            public bool IsHeader;
            public string Text = Strings.lkn();
            /// <summary>
            /// Span defaults to 1, meaning a cell covers one column unless set otherwise.
            /// </summary>
            public int Span = 1;
        }

        private sealed class ColumnWidthState
        {
            public string Title;
            public List<List<CellInfo>> Rows;
            public List<double> Widths;
            /// <summary>
            /// Zoom starts at 100 before any ResizeColumn call changes it.
            /// </summary>
            public int Zoom = 100;
        }

        /// <summary>
        /// Locates a cell together with the row, row group and table that contain it.
        /// </summary>
        private sealed record CellPosition(TableCell Cell, TableRow Row, TableRowGroup Group, Table Table);
    }
}

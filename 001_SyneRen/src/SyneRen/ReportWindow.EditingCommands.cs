/*
 * Implements the report window's editing tools: clearing, closing, Ctrl+S and plain-text export,
 * bold/italic/underline and text color, colored typing with IME support, table insertion, and the
 * table menus and column or width edits. Every tool works on the `editor` field, which
 * `OnContextMenuOpening` points at the right-clicked box. The chosen color is stored in
 * `currentColor` and reused for later typing. IME results wait in `PendingColors` until a later
 * dispatcher pass. Table commands find the caret's cell by walking up from `editor.CaretPosition`
 * to a `CellLocation` and then edit that table's rows, cells and columns. Table menus are rebuilt
 * on each opening from `GetTableMenuItems`, so their entries match the table under the caret.
 */
using Dialogs;
using Imaging;
using Microsoft.Win32;
using Resources;
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using TableRow = System.Windows.Documents.TableRow;

namespace SyneRen
{
    /// <summary>
    /// Interaction logic for ReportWindow.xaml
    /// </summary>
    internal partial class ReportWindow : Window
    {
        private void OnClearClicked(object? s, RoutedEventArgs e)
        {
            // Nothing to clear: tell the user instead of asking.
            if (IsContentEmpty)
            {
                // With no content, only the status line changes, and no confirmation dialog
                // appears.
                StatusText.Text = Localizer.Choose(StringTable.ReportAddNothing(), StringTable.ReportAddNothingEn());
                return;
            }

            // Confirmation first, clear second.
            if (MessageBox.Show(this,
                    Localizer.Choose(StringTable.ReportAddSaveQ(), StringTable.ReportAddSaveQEn()),
                    Localizer.Choose(StringTable.ReportAddSaveTitle(), StringTable.ReportAddSaveTitleEn()),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
                return;

            // Clearing runs only after OK; Cancel or closing the dialog leaves everything as it
            // was.
            SetContent(null, null, null);
            // Anyone subscribed to `clearRequested` is told after the content is reset; with no
            // subscribers the null-conditional skips the call.
            clearRequested?.Invoke();
            StatusText.Text = Localizer.Choose(StringTable.GetString317(), StringTable.GetString318());
            Title = Localizer.Choose(StringTable.GetString285(), StringTable.GetString286());
        }

        private void OnCloseClicked(object? s, RoutedEventArgs e) => Close();

        private void OnSaveShortcut(object? s, KeyEventArgs e)
        {
            // Ctrl+S
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S)
            {
                // Ctrl+S saves the report rather than exporting it to a file.
                saveHandlers?.Invoke();
                // This is set only for the exact Ctrl+S combination, so Ctrl+Shift+S and other
                // keys pass through to the editor.
                e.Handled = true;
            }
        }

        /// <summary>Exports the report as a plain-text file.</summary>
        private void OnExportTextClicked(object? s, RoutedEventArgs e)
        {
            // The dialog's title, filter and suggested file name each come in two languages and
            // are picked by `Localizer.Choose`.
            SaveFileDialog dlg = new()
            {
                Title = Localizer.Choose(StringTable.ReportTextSavePicTitle(), StringTable.ReportTextSavePicTitleEn()),
                Filter = Localizer.Choose(StringTable.ReportTextSaveFilter(), StringTable.ReportTextSaveFilterEn()),
                FileName = Localizer.Choose(StringTable.ReportTextSaveFilename(), StringTable.ReportTextSaveFilenameEn())
            };
            // `ShowDialog` returns a nullable bool, so `false` and `null` both count as cancel and
            // nothing is written.
            if (dlg.ShowDialog(this) != true) return;

            // Blank lines keep the header, findings and impression visually distinct.
            StringBuilder sb = new();
            // The output order is patient line, study line, a blank line, the findings heading and
            // text, another blank line, then the impression heading and text.
            sb.AppendLine(PatientLabel.Text);
            sb.AppendLine(StudyLabel.Text);
            sb.AppendLine();
            sb.AppendLine(Localizer.Choose(StringTable.ReportFindings(), StringTable.ReportFindingsEn()));
            sb.AppendLine(Findings);
            sb.AppendLine();
            sb.AppendLine(Localizer.Choose(StringTable.ReportImpression(), StringTable.ReportImpressionEn()));
            sb.AppendLine(Impression);

            try
            {
                // `new UTF8Encoding(true)` writes a byte-order mark at the start of the file.
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Only I/O, access and security failures are caught; the message goes to the
                // status line and the success text is skipped.
                StatusText.Text = ex.Message;
                return;
            }
            // On success the status shows only the file name, not the full path, after the
            // localized prefix.
            StatusText.Text = Localizer.Choose(StringTable.ReportTextSaveDone(), StringTable.ReportTextSaveDoneEn()) + Path.GetFileName(dlg.FileName);
        }

        /// <summary>
        /// The toggle commands act on the editor's current selection, or on the caret's formatting
        /// when nothing is selected.
        /// </summary>
        private void OnBoldClicked(object? s, RoutedEventArgs e) =>
            EditingCommands.ToggleBold.Execute(null, editor);

        private void OnItalicClicked(object? s, RoutedEventArgs e) =>
            EditingCommands.ToggleItalic.Execute(null, editor);

        private void OnUnderlineClicked(object? s, RoutedEventArgs e) =>
            EditingCommands.ToggleUnderline.Execute(null, editor);

        private void OnColorButtonClicked(object? s, RoutedEventArgs e)
        {
            // The box is captured here so each swatch's click handler colors the box that was
            // current when the palette opened.
            RichTextBox target = editor;

            // Build a palette popup with the color swatches
            Popup popup = new()
            {
                PlacementTarget = ColorButton,
                Placement = PlacementMode.Bottom,
                StaysOpen = false,
                AllowsTransparency = true
            };

            // Swatches are laid out in one horizontal row, one for each entry in `colorChoices`,
            // in list order.
            StackPanel panel = new()
            {
                Orientation = Orientation.Horizontal
            };

            foreach ((string Name, string Hex) color in colorChoices)
            {
                // Each pass copies the name and hex into new locals, so each swatch's lambdas
                // capture that swatch's own color.
                string name = color.Name;
                string hex  = color.Hex;

                Border swatch = new()
                {
                    Width  = 22,
                    Height = 22,
                    Margin = new Thickness(3),
                    CornerRadius = new CornerRadius(4),
                    Background   = FlowDocumentConverter.ParseBrush(hex),
                    Cursor       = Cursors.Hand,
                    ToolTip      = name,
                    BorderBrush  = Brushes.Transparent,
                    BorderThickness = new Thickness(2)
                };

                // Hovering shows a white outline. The transparent two-pixel border keeps the
                // swatch the same size when the outline appears.
                swatch.MouseEnter += (_, _) => swatch.BorderBrush = Brushes.White;
                swatch.MouseLeave += (_, _) => swatch.BorderBrush = Brushes.Transparent;

                swatch.MouseLeftButtonUp += (_, _) =>
                {
                    // Clicking a swatch applies its color and closes the popup. Because
                    // `StaysOpen` is false, clicking elsewhere also closes it without a change.
                    ApplyColor(target, hex);
                    popup.IsOpen = false;
                };

                panel.Children.Add(swatch);
            }

            popup.Child = new Border
            {
                Background      = new SolidColorBrush(Color.FromRgb(0x1E, 0x2A, 0x3D)),
                BorderBrush     = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(4),
                Child           = panel
            };

            // A new popup is built on every click, so changes to `colorChoices` show up the next
            // time the palette opens.
            popup.IsOpen = true;
        }

        private void ApplyColor(RichTextBox editor, string hex)
        {
            // The color is stored even when nothing is selected, so text typed later through
            // `InsertColoredText` or the IME path uses it.
            currentColor = hex;
            ColorIndicator.Background = FlowDocumentConverter.ParseBrush(hex);
            // Focus returns to the editor first, so the user can keep typing after picking a color
            // from the popup.
            editor.Focus();

            // If there's an active selection, apply immediately
            if (!editor.Selection.IsEmpty)
            {
                // An existing selection is recolored at once and reported as an edit. An empty
                // selection changes only the stored color and the indicator.
                editor.Selection.ApplyPropertyValue(TextElement.ForegroundProperty, FlowDocumentConverter.ParseBrush(hex));
                RaiseContentEdited();
            }
        }

        private void HookTextInput(RichTextBox editor)
        {
            // The context object carries the window and editor, so its handlers can reach back
            // into this window's state.
            TextInputContext context = new() { Owner = this, Editor = editor };

            // `PreviewTextInput` fires before the box inserts the text, so a handler can insert
            // colored text itself and mark the event handled.
            context.Editor.PreviewTextInput += context.OnTextInput;

            // Composition start is watched even when already handled.
            context.Editor.AddHandler(TextCompositionManager.PreviewTextInputStartEvent,
                new TextCompositionEventHandler(context.MarkComposing), handledEventsToo: true);

            // Key presses are routed to the same context object as the text input and
            // composition-start events.
            context.Editor.PreviewKeyDown += context.OnKeyDown;
        }

        private void OnTextComposed(RichTextBox editor, TextCompositionEventArgs e)
        {
            // Nothing happens when another handler has already taken the input, no color is
            // chosen, or the text is empty; in those cases the box inserts the text normally.
            if (e.Handled || currentColor == null || string.IsNullOrEmpty(e.Text)) return;
            // A color string that does not parse to a solid brush also leaves typing untouched.
            if (FlowDocumentConverter.ParseBrush(currentColor) is not SolidColorBrush brush) return;

            // IME result: record the range so the color is applied after the composition commits
            if (e.TextComposition is FrameworkRichTextComposition composition)
            {
                // A composition result means composing has ended, so the flag is cleared before
                // the range is recorded.
                IsComposing = false;
                TextPointer? start = composition.ResultStart;
                if (start != null)
                {
                    // `GetPositionAtOffset(0, Backward)` makes a pointer at the same spot with
                    // backward gravity. Text inserted there lands after it, so it stays at the
                    // start of the composed text.
                    PendingColors.Add((start.GetPositionAtOffset(0, LogicalDirection.Backward), e.Text, brush));
                }
                // The color is not applied here because the composed text is committed only after
                // this handler returns.
                DeferUpdate();
                return;
            }

            // Non-IME input — apply at the caret/selection directly
            if (InsertColoredText(editor, e.Text))
            {
                // Marking the event handled stops the box from inserting the same text again. When
                // the insert is refused, the box inserts the text normally.
                e.Handled = true;
            }
        }

        private bool InsertColoredText(RichTextBox editor, string text)
        {
            // A false return means nothing was inserted, and the caller lets the box handle the
            // input itself.
            if (currentColor == null) return false;
            if (FlowDocumentConverter.ParseBrush(currentColor) is not SolidColorBrush brush) return false;
            // Both ends of the selection must be editable; otherwise the insert is refused and the
            // text is not placed here.
            if (!IsPointerEditable(editor.Selection.Start) || !IsPointerEditable(editor.Selection.End))
                return false;

            // `BeginChange` and `EndChange` group the deletion and insertion into one change unit.
            // The `finally` block keeps that pairing even if an insert throws.
            editor.BeginChange();
            try
            {
                // Delete any selection first
                if (!editor.Selection.IsEmpty)
                {
                    // Typed text replaces any selection, as in normal typing, so the selection's
                    // text is replaced before inserting.
                    editor.Selection.Text = StringTable.GetString15();
                }

                // Re-capture caret after possible deletion
                TextPointer caretPos = editor.CaretPosition;
                TextPointer end;

                // Check if caret's parent is already a Run with the same color — reuse it
                if (caretPos.Parent is Run run && run.Foreground is SolidColorBrush runBrush
                    && runBrush.Color == brush.Color)
                {
                    // The offset is taken before inserting. Text typed into an existing run adds
                    // one symbol per character, so the end lies at `offset + text.Length`; for
                    // example, offset 12 plus "ab" gives 14.
                    int offset = editor.Document.ContentStart.GetOffsetToPosition(caretPos);
                    caretPos.InsertTextInRun(text);
                    // If the offset cannot be resolved, the current caret is used as the end.
                    end = editor.Document.ContentStart.GetPositionAtOffset(offset + text.Length) ?? editor.CaretPosition;
                }
                else
                {
                    // Create a new Run with the active color
                    Run newRun = new(text, caretPos.GetInsertionPosition(LogicalDirection.Forward))
                    {
                        Foreground = brush
                    };
                    // The `Run(string, TextPointer)` constructor inserts the run into the document
                    // at that position, so the new text is already placed and only its end is
                    // needed.
                    end = newRun.ContentEnd;
                }

                // A zero-length selection at a backward-gravity copy of the end puts the caret
                // just after the inserted text.
                TextPointer r = end.GetPositionAtOffset(0, LogicalDirection.Backward);
                editor.Selection.Select(r, r);
            }
            finally
            {
                editor.EndChange();
            }

            // Reaching here means the colored text was inserted, so the caller marks the input
            // handled.
            return true;
        }

        // ---- IME support ----

        private void DeferUpdate()
        {
            // Apply pending IME colors on a later dispatcher cycle
            Dispatcher.BeginInvoke(new Action(ApplyPendingColors), DispatcherPriority.Background);
        }

        // ---- Traverse text tree up to enclosing Table ----

        private static CellLocation? FindTableLocation(TextPointer pos)
        {
            // The walk starts at the pointer's parent and climbs `TextElement` parents. It stops
            // with null once it reaches something that is not a `TextElement`, such as the
            // `FlowDocument`.
            DependencyObject? current = pos.Parent;
            while (current is TextElement elem)
            {
                // A match needs the full chain cell → row → group → table. In nested tables the
                // innermost complete chain near the pointer wins.
                if (elem is TableCell cell
                    && cell.Parent is TableRow row
                    && row.Parent is TableRowGroup group
                    && group.Parent is Table table)
                {
                    return new CellLocation(cell, row, group, table);
                }
                current = elem.Parent;
            }
            return null;
        }

        // ---- Shared context detection ----

        /// <summary>Resolves the active table location from the current editor.</summary>
        private CellLocation? GetCurrentTableLocation()
            => FindTableLocation(editor.CaretPosition);

        /// <summary>
        /// Returns the top-level block at the caret, or <c>null</c> if the caret isn't
        /// inside a proper flow document block.
        /// </summary>
        private static Block? GetCurrentBlock(RichTextBox editor)
        {
            // The walk climbs from the caret through `TextElement` parents and returns the first
            // `Block` whose parent is the `FlowDocument` itself.
            DependencyObject? current = editor.CaretPosition.Parent;
            while (current is TextElement elem)
            {
                // A caret inside a table cell's paragraph yields the enclosing top-level `Table`,
                // because that paragraph's parent is a cell, not the document.
                if (elem is Block block
                    && block.Parent is FlowDocument) // top-level block only
                    return block;
                current = elem.Parent;
            }
            return null;
        }

        // ---- Insert table picker ----

        private void OnTableGridClicked(object? s, RoutedEventArgs e)
        {
            // The picker object holds the popup, the hint label, the checkbox and the cell array,
            // so every per-cell handler reaches the same shared state.
            CellPickerControls picker = new()
            {
                Owner = this,
                Editor = editor,
                Host = new Popup
                {
                    PlacementTarget = InsertButton,
                    Placement = PlacementMode.Bottom,
                    StaysOpen = false,
                    AllowsTransparency = true
                },
                Label = new TextBlock
                {
                    Text = Localizer.Choose(StringTable.ReportHoverTip(), StringTable.ReportHoverTipEn()),
                    Foreground = Brushes.White,
                    Margin = new Thickness(2, 0, 0, 6),
                    FontSize = 12
                },
                HeaderRowCheck = new CheckBox
                {
                    Content = Localizer.Choose(StringTable.ReportBorderless(), StringTable.ReportBorderlessEn()),
                    IsChecked = true,
                    Foreground = Brushes.White,
                    Margin = new Thickness(0, 6, 0, 0),
                    FontSize = 12
                }
            };

            // The grid offers up to 10 rows by 8 columns; these limits also size the `Cells` array
            // that the handlers index.
            const int maxRows = 10, maxCols = 8;
            UniformGrid grid = new() { Rows = maxRows, Columns = maxCols };
            picker.Cells = new Border[maxRows, maxCols];

            for (int r = 0; r < maxRows; r++)
            {
                for (int c = 0; c < maxCols; c++)
                {
                    // Each cell gets its own handler object with its zero-based row and column, so
                    // hovering and clicking know which grid position was used.
                    CellPickerHandlers handlers = new() { Picker = picker, Row = r, Column = c };
                    Border cell = new()
                    {
                        Width = 18,
                        Height = 18,
                        Margin = new Thickness(1),
                        BorderBrush = FlowDocumentConverter.TableBorderBrush,
                        BorderThickness = new Thickness(1),
                        Background = Brushes.Transparent,
                        Cursor = Cursors.Hand
                    };
                    cell.MouseEnter += handlers.ShowCellHighlight;
                    cell.MouseLeftButtonUp += handlers.ConfirmCellSelection;
                    // The border is stored at `[r, c]` before it is added to the grid, so the
                    // array and the visual grid use the same layout.
                    handlers.Picker.Cells[r, c] = cell;
                    grid.Children.Add(cell);
                }
            }

            StackPanel content = new();
            content.Children.Add(picker.Label);
            content.Children.Add(grid);
            content.Children.Add(picker.HeaderRowCheck);

            picker.Host.Child = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0x1E, 0x2A, 0x3D)),
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8),
                Child = content
            };

            // The popup sits below `InsertButton`. Because `StaysOpen` is false, a click outside
            // it closes the popup without inserting anything.
            picker.Host.IsOpen = true;
        }

        private void InsertTable(RichTextBox editor, int rows, int cols, bool withHeader)
        {
            // The table is built to the requested size before its position is chosen.
            Table table = FlowDocumentConverter.CreateEmptyTable(rows, cols, withHeader);

            FlowDocument doc = editor.Document;

            // Insert after the caret block so the table lands where the caret is.
            Block? caretBlock = GetCurrentBlock(editor);
            // With no top-level block at the caret, such as in an empty document, the table is
            // appended at the end.
            if (caretBlock == null)
            {
                // Whitespace-only text counts as empty here, because `Trim` is applied before the
                // length check.
                doc.Blocks.Add(table);
            }
            else if (caretBlock is Paragraph p
                && new TextRange(p.ContentStart, p.ContentEnd).Text.Trim().Length == 0)
            {
                // An empty paragraph at the caret stays below the new table
                doc.Blocks.InsertBefore(caretBlock, table);
            }
            else
            {
                // A paragraph with content, or a non-paragraph block such as a table, gets the new
                // table right after it.
                doc.Blocks.InsertAfter(caretBlock, table);
            }

            // Leave a paragraph after the table so the caret has somewhere solid to land.
            if (table.NextBlock == null)
                doc.Blocks.Add(new Paragraph());

            // The caret moves into the first cell of the first row of the first row group, so the
            // new table must have at least one of each.
            MoveCaretToCell(editor, table.RowGroups[0].Rows[0].Cells[0]);
        }

        private static void MoveCaretToCell(RichTextBox editor, TableCell cell)
        {
            // The box is focused first, so the caret set in the next step is visible and the user
            // can type at once.
            editor.Focus();
            // `GetInsertionPosition(Forward)` moves from the cell's raw start to the first spot
            // where text can be typed, inside the cell's block.
            editor.CaretPosition = cell.ContentStart
                .GetInsertionPosition(LogicalDirection.Forward);
        }

        // ---- Table menu ----

        private void OnMoreButtonClicked(object? s, RoutedEventArgs e)
        {
            // The menu is rebuilt on each click, so its entries match the table under the caret at
            // that moment.
            ContextMenu menu = new()
            {
                PlacementTarget = ContextMenuButton,
                Placement = PlacementMode.Bottom,
                Style = TryFindResource(StringTable.GetString195()) as Style
            };

            if (GetCurrentTableLocation() == null)
            {
                // Outside a table the menu shows only a disabled notice, with no action.
                menu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.ReportNotInTable(), StringTable.ReportNotInTableEn()), null, false));
            }
            else
            {
                foreach (Control item in GetTableMenuItems())
                    menu.Items.Add(item);
            }

            // The menu opens below `ContextMenuButton`.
            menu.IsOpen = true;
        }

        /// <summary>
        /// The table menu at the caret. A calculated table offers properties, row insert and
        /// delete (not on its header row) and widths; any other table also offers columns, the
        /// header-row toggle and removal (column entries are off while columns are hidden).
        /// </summary>
        private IEnumerable<Control> GetTableMenuItems()
        {
            // This method is an iterator, so the caret's table is looked up when the menu
            // enumerates it, not when the method is called.
            CellLocation? location = GetCurrentTableLocation();
            if (location != null && IsCalculatedTable(location.Table))
            {
                // A calculated table's header row is marked by `HeaderRowTag`; on that row,
                // insert-above and delete are disabled.
                bool isHeader = Equals(location.Row.Tag, FlowDocumentConverter.HeaderRowTag);
                yield return CreateMenuItem(Localizer.Choose(Strings.nws(), Strings.nwt()), EditTableProperties, true);
                yield return CreateMenuSeparator();
                yield return CreateMenuItem(Localizer.Choose(Strings.nwu(), Strings.nwv()), InsertCalcRowAbove, !isHeader);
                yield return CreateMenuItem(Localizer.Choose(Strings.nww(), Strings.nwx()), InsertCalcRowBelow, true);
                yield return CreateMenuItem(Localizer.Choose(Strings.nwy(), Strings.nwz()), DeleteRow, !isHeader);
                // Entries with a null action and `enabled` set to false are inert labels in the
                // menu.
                yield return CreateMenuItem(Localizer.Choose(Strings.sia(), Strings.sib()), null, false);
                yield return CreateMenuSeparator();
                yield return CreateMenuItem(Localizer.Choose(Strings.sic(), Strings.sid()), WidenCalcColumn, true);
                yield return CreateMenuItem(Localizer.Choose(Strings.sie(), Strings.sif()), NarrowCalcColumn, true);
                yield return CreateMenuItem(Localizer.Choose(Strings.sig(), Strings.sih()), ResetColumnWidths, true);
                yield return BuildTableWidthMenu();
                yield return CreateMenuItem(Localizer.Choose(Strings.sii(), Strings.sij()), null, false);
                yield break;
            }
            // Column insert and delete are disabled whenever the table has hidden columns,
            // matching the guard inside `InsertColumn`.
            bool hiddenColumns = location != null && FlowDocumentConverter.HasHiddenColumns(location.Table);
            yield return CreateMenuItem(Localizer.Choose(Strings.nwu(), Strings.nwv()), InsertRowAbove, true);
            yield return CreateMenuItem(Localizer.Choose(Strings.nww(), Strings.nwx()), InsertRowBelow, true);
            yield return CreateMenuItem(Localizer.Choose(Strings.sik(), Strings.sil()), InsertColumnLeft, !hiddenColumns);
            yield return CreateMenuItem(Localizer.Choose(Strings.sim(), Strings.sin()), InsertColumnRight, !hiddenColumns);
            yield return CreateMenuSeparator();
            yield return CreateMenuItem(Localizer.Choose(Strings.nwy(), Strings.nwz()), DeleteRow, true);
            yield return CreateMenuItem(Localizer.Choose(Strings.sio(), Strings.sip()), DeleteColumn, !hiddenColumns);
            yield return CreateMenuItem(Localizer.Choose(Strings.siq(), Strings.sir()), ToggleRowHighlight, true);
            yield return CreateMenuSeparator();
            yield return CreateMenuItem(Localizer.Choose(Strings.sic(), Strings.sid()), WidenColumn, true);
            yield return CreateMenuItem(Localizer.Choose(Strings.sie(), Strings.sif()), NarrowColumn, true);
            yield return CreateMenuItem(Localizer.Choose(Strings.sig(), Strings.sih()), ResetColumnWidths, true);
            yield return BuildTableWidthMenu();
            yield return CreateMenuSeparator();
            yield return CreateMenuItem(Localizer.Choose(Strings.sis(), Strings.sit()), RemoveTable, true);
        }

        private MenuItem BuildTableWidthMenu()
        {
            MenuItem top = new MenuItem { Header = Localizer.Choose(StringTable.ReportColW(), StringTable.ReportColWEn()), Style = MenuStyle };

            CellLocation? location = GetCurrentTableLocation();
            // With no table at the caret, 100 is treated as the current width.
            int currentPct = location != null ? FlowDocumentConverter.GetWidthPercent(location.Table) : 100;

            // Presets go from 100 down to 30 in steps of 10. If the table's width is not one of
            // these, no preset is marked.
            int[] presets = { 100, 90, 80, 70, 60, 50, 40, 30 };
            foreach (int pct in presets)
            {
                // Each preset has its own refresher object holding its percent, so every entry
                // applies its own value when clicked.
                RowRefresher refresher = new() { Owner = this, Percent = pct };
                top.Items.Add(CreateMenuItem(
                    (refresher.Percent == currentPct ? StringTable.ReportColWCheck() : StringTable.ReportColWUnchecked()) + $"{refresher.Percent}{StringTable.ReportUnit()}",
                    refresher.ApplyWidth, true));
            }

            return top;
        }

        private void StepTableWidth(int delta)
        {
            CellLocation? location = GetCurrentTableLocation();
            // This does nothing when the caret is not in a table.
            if (location == null) return;

            // The result is rounded down to a multiple of 10 and kept between 20 and 100. For
            // example, 75 + 10 = 85 becomes 80, and 25 − 10 = 15 becomes 10, then 20.
            int pct = Math.Clamp((FlowDocumentConverter.GetWidthPercent(location.Table) + delta) / 10 * 10, 20, 100);
            SetTableWidthPercent(pct);
            StatusText.Text = Localizer.Choose(
                $"{StringTable.ReportTableWidth()}{pct}{StringTable.ReportUnit()}",
                $"{StringTable.ReportTableWidthEn()}{pct}{StringTable.ReportUnit()}");
        }

        // ---- Table editing ----

        private void OnContextMenuOpening(object? s, ContextMenuEventArgs e)
        {
            RichTextBox target = (RichTextBox)s!;
            // The right-clicked box becomes `editor`, so the table commands offered in this menu
            // act on this box and its caret.
            editor = target;

            // Rebuild the menu on every right-click.
            ContextMenu menu = target.ContextMenu;
            // Old entries are cleared first; without this, each right-click would add another copy
            // of every entry.
            menu.Items.Clear();
            // Cut, copy and paste are bound as commands targeted at this box, so WPF enables them
            // according to that box's state.
            menu.Items.Add(new MenuItem
            {
                Header = Localizer.Choose(StringTable.ReportCutBtn(), StringTable.ReportCutBtnEn()),
                Command = ApplicationCommands.Cut,
                CommandTarget = target,
                Style = MenuStyle
            });

            menu.Items.Add(new MenuItem
            {
                Header = Localizer.Choose(StringTable.ReportCopyBtn(), StringTable.ReportCopyBtnEn()),
                Command = ApplicationCommands.Copy,
                CommandTarget = target,
                Style = MenuStyle
            });

            menu.Items.Add(new MenuItem
            {
                Header = Localizer.Choose(StringTable.ReportPasteBtn(), StringTable.ReportPasteBtnEn()),
                Command = ApplicationCommands.Paste,
                CommandTarget = target,
                Style = MenuStyle
            });

            // Table entries are added only when the right-clicked box's caret is inside a table,
            // below a separator.
            if (FindTableLocation(target.CaretPosition) != null)
            {
                menu.Items.Add(CreateMenuSeparator());
                foreach (Control item in GetTableMenuItems())
                    menu.Items.Add(item);
            }
        }

        /// <summary>
        /// The style is looked up on each access, so a missing resource gives null and the item
        /// falls back to its default style.
        /// </summary>
        private Style? MenuStyle => TryFindResource(StringTable.GetString194()) as Style;

        private MenuItem CreateMenuItem(string header, Action? action, bool enabled = true)
        {
            MenuItem item = new()
            {
                Header = header,
                Style = MenuStyle,
                IsEnabled = enabled
            };
            // A Click handler is attached only when an action is given; a null action leaves an
            // inert item.
            if (action != null)
                item.Click += (_, _) => action();
            return item;
        }

        private static Separator CreateMenuSeparator()
        {
            return new Separator
            {
                Background = new SolidColorBrush(Color.FromRgb(0x3A, 0x4A, 0x62)),
                Margin = new Thickness(4, 2, 4, 2)
            };
        }

        private static int GetColumnCount(Table table)
        {
            // The count is the larger of the declared column count and the widest row's total cell
            // span. For example, two declared columns and a row with spans 1 and 2 give 3; a table
            // with no rows falls back to `Math.Max(Columns.Count, 1)`.
            return Math.Max(table.Columns.Count,
                table.RowGroups.SelectMany(group => group.Rows)
                    .Select(row => row.Cells.Sum(cell => cell.ColumnSpan))
                    .DefaultIfEmpty(1)
                    .Max());
        }

        private void InsertRow(bool below)
        {
            CellLocation? location = GetCurrentTableLocation();
            if (location == null) return;

            TableRow row = new();
            int columnCount = GetColumnCount(location.Table);
            // Only calculated tables look up the column map, and the map decides how the new row's
            // cells are colored.
            EchoReportParser.ColumnMap? map = IsCalculatedTable(location.Table) ? EchoReportParser.FindColumnMap(location.Table) : null;

            for (int i = 0; i < columnCount; i++)
            {
                TableCell cell = FlowDocumentConverter.CreateTableCell();
                // In a calculated table every new cell gets the calculation colors except the
                // average column, which gets them only when the map has no inputs. For example,
                // with `AverageColumn` 3 and two inputs, cells 0–2 are shaded and cell 3 is not.
                if (map != null && (i != map.AverageColumn || map.Inputs.Length == 0))
                {
                    cell.Background = FlowDocumentConverter.ParseBrush(StringTable.ReportCalcCellBackground());
                    cell.Foreground = FlowDocumentConverter.ParseBrush(StringTable.ReportCalcCellForeground());
                }
                row.Cells.Add(cell);
            }

            // Theme colors are applied to the whole new row only when `IsCalculator` is true.
            if (IsCalculator)
                FlowDocumentConverter.ApplyThemeColors(row);

            int rowIdx = location.Group.Rows.IndexOf(location.Row);
            // Above inserts at the current row's index and pushes it down; below inserts at index
            // + 1.
            location.Group.Rows.Insert(below ? rowIdx + 1 : rowIdx, row);
            // The caret moves to the new cell at the same position as the caret's cell, clamped to
            // the new row's last cell.
            MoveCaretToCell(editor, row.Cells[Math.Min(location.Row.Cells.IndexOf(location.Cell), row.Cells.Count - 1)]);
        }

        private void InsertColumn(bool right)
        {
            CellLocation? location = GetCurrentTableLocation();
            // This does nothing outside a table or when the table has hidden columns.
            if (location == null || FlowDocumentConverter.HasHiddenColumns(location.Table)) return;

            Table table = location.Table;
            // The insert index is the caret cell's position in its row, plus one when inserting to
            // the right.
            int colIdx = location.Row.Cells.IndexOf(location.Cell) + (right ? 1 : 0);

            // Missing `TableColumn` entries are added as 1-star columns first, so the declared
            // columns match `GetColumnCount` before inserting.
            while (table.Columns.Count < GetColumnCount(table))
                table.Columns.Add(new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            // The new 1-star column is placed at the insert index, or appended when the index is
            // past the end.
            table.Columns.Insert(Math.Min(colIdx, table.Columns.Count), new TableColumn { Width = new GridLength(1, GridUnitType.Star) });

            TableCell? caretCell = null;
            foreach (TableRowGroup group in table.RowGroups)
            {
                foreach (TableRow row in group.Rows)
                {
                    // A row made of one cell spanning several columns is widened by one instead of
                    // getting a new cell.
                    if (row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1)
                    {
                        row.Cells[0].ColumnSpan++;
                    }
                    else
                    {
                        TableCell cell = FlowDocumentConverter.CreateTableCell();
                        // In other rows a new cell goes at the same index, or at the end of
                        // shorter rows.
                        row.Cells.Insert(Math.Min(colIdx, row.Cells.Count), cell);
                        // The caret's own row records its new cell, so the caret can move into it.
                        // If that row was a single spanning cell, no cell is recorded and the
                        // caret stays put.
                        if (row == location.Row)
                            caretCell = cell;
                    }
                }
            }

            if (caretCell != null)
                MoveCaretToCell(editor, caretCell);
        }

        private void ResizeColumn(double factor)
        {
            CellLocation? location = GetCurrentTableLocation();
            if (location == null) return;

            Table table = location.Table;
            // Columns are normalized before widths are read, because the caret cell's index is
            // used directly as a `TableColumn` index.
            NormalizeColumns(table);

            int colIdx = location.Row.Cells.IndexOf(location.Cell);
            // If the caret cell's index has no matching column, the method returns without
            // changing anything.
            if (colIdx < 0 || colIdx >= table.Columns.Count) return;

            TableColumn col = table.Columns[colIdx];

            // Widths are treated as star values and summed over every other column to get this
            // column's share.
            double restTotal = table.Columns.Where(c => c != col)
                .Sum(c => c.Width.Value);
            double newStar = col.Width.Value * factor;

            // With no other width to compare against, such as in a single-column table, the new
            // width is applied without a clamp.
            if (restTotal > 0)
            {
                // The clamp keeps this column between 5% and 85% of the total. For example, with
                // the rest at 3 and this column at 1, a factor of 1.25 gives 1.25, inside [0.158,
                // 17], which is a 29.4% share.
                double maxStar = restTotal * 0.85 / 0.15;
                newStar = Math.Clamp(newStar, restTotal * 0.05 / 0.95, maxStar);
            }

            col.Width = new GridLength(newStar, GridUnitType.Star);

            RaiseContentEdited();
            // The status shows the new share as a percentage of all star widths. With no other
            // columns it shows the `GetString15` text instead.
            StatusText.Text = restTotal > 0
                ? Localizer.Choose(
                    $"{StringTable.ReportColumnShare()}{(newStar / (restTotal + newStar) * 100).ToString(StringTable.ReportPercentFormat())}{StringTable.ReportUnit()}",
                    $"{StringTable.ReportColumnShareEn()}{(newStar / (restTotal + newStar) * 100).ToString(StringTable.ReportPercentFormat())}{StringTable.ReportUnit()}")
                : StringTable.GetString15();
        }

        private void ResetColumnWidths()
        {
            CellLocation? location = GetCurrentTableLocation();
            if (location == null) return;

            // Columns are normalized before reset, so every column that exists afterwards gets 1
            // star.
            NormalizeColumns(location.Table);
            // Giving every column 1 star splits the table width equally; for example, four columns
            // get 25% each.
            foreach (TableColumn c in location.Table.Columns)
                c.Width = new GridLength(1, GridUnitType.Star);

            RaiseContentEdited();
        }
    }
}

/*
 * Builds the calculator-mode parts of the report window: collapsible rows in formula tables, the
 * KPI and stage summary cards, the mode and template buttons, and the table edit dialog flow.
 * Hidden-row index lists are kept per Table instance in columnWidthsByTable. Tables are rebuilt
 * rather than edited in place, so each rebuild swaps the old Table for a new one in its parent
 * block collection and moves the map entry to the new key. ApplyHiddenRows later copies those
 * lists into a ReportDocument by matching tables in document order. After a table changes,
 * LoadCalculation runs again before the report or tables are recomputed, and MarkEdited flags the
 * change.
 */
using App.Core;
using App.Dialogs;
using n;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace SyneRen
{
    internal partial class ReportWindow
    {
        /// <summary>
        /// Returns a clickable header line for a table's collapsible rows; the label text depends
        /// on the current state, and when collapsed it includes how many rows are hidden. The
        /// returned element sits inside a Border that draws a one-pixel bottom rule.
        /// </summary>
        private UIElement CreateRowHeader(Table table, bool expanded, int hiddenCount)
        {
            TextBlock label = new TextBlock { Text = expanded
            ? Picker.Pick(Strings.nxh(), Strings.nxi())
            : Picker.Pick(Strings.nxd() + hiddenCount + Strings.nxe(), Strings.nxf() + hiddenCount + Strings.nxg()), FontSize = 12.5, Foreground = LinkBrush, Cursor = Cursors.Hand, Margin = new Thickness(12, 7, 0, 7), ToolTip = Picker.Pick(Strings.nxj(), Strings.nxk()) };
            // The handler captures the state from when the header was built and requests the
            // opposite state. The whole table is then rebuilt, so each toggle depends on a freshly
            // created header.
            label.MouseLeftButtonUp += delegate
            {
                ApplyRowVisibility(table, !expanded);
            };
            return new Border { BorderBrush = DeepBackgroundBrush, BorderThickness = new Thickness(0, 0, 0, 1), Child = label };
        }

        /// <summary>
        /// Rebuilds a table with its stored hidden rows either shown or hidden. The remembered list
        /// is taken from the map first and falls back to the block's current HiddenRows, then to an
        /// empty list, so a table can be collapsed again after it was expanded.
        /// </summary>
        private void ApplyRowVisibility(Table table, bool expanded)
        {
            ReportBlock block = FlowDocumentConverter.ToTableBlock(table);
            List<int> list = columnWidthsByTable.GetValueOrDefault(table) ?? block.HiddenRows?.ToList() ?? [];
            if (expanded)
            {
                // Expanding clears HiddenRows on the block only, while the full list survives in
                // the map for the next collapse.
                block.HiddenRows = null;
            }
            else
            {
                List<List<TableCell2>>? rows = block.Rows;
                // The first row is treated as the header and its cell texts give the column
                // layout; an empty table leaves layout null.
                CalculationRenderer.CalculatorLayout? layout = (rows != null && rows.Count > 0) ? CalculationRenderer.ExtractText(rows[0].Select((TableCell2 z) => z.Text).ToList()) : null;
                // Rows that still hold values stay visible even if they were listed. Example: a
                // stored list of [2, 3, 5] on a 4-row table where row 2 has a filled input cell
                // and row 3 does not gives [3, 5], because index 5 is past the row count and is
                // kept unchanged. With a null layout, every stored index is hidden.
                block.HiddenRows = (from row in list
                                    where layout == null || row >= rows!.Count || !IsValueRow(rows[row], layout)
                                    select row).ToList();
            }
            Table newTable = FlowDocumentConverter.CreateTable(block);
            FlowDocumentConverter.ApplyLightPalette(newTable);
            // If the table is not a direct child of a FlowDocument or Section, nothing is replaced
            // and the maps and report are left as they were.
            if (!ReplaceBlock(table, newTable))
            {
                return;
            }
            // Both collections are keyed by the Table instance, so the entries for the discarded
            // table are removed and the list is re-stored under the new one.
            columnWidthsByTable.Remove(table);
            collapsedTables.Remove(table);
            columnWidthsByTable[newTable] = list;
            if (expanded)
            {
                collapsedTables.Add(newTable);
            }
            // The calculation is reloaded against the new table before the report is rebuilt and
            // the edit is recorded.
            LoadCalculation();
            this.RebuildReport();
            MarkEdited();
        }

        /// <summary>
        /// Decides whether a row carries data that must stay visible. Rows with no cells, or with a
        /// first cell spanning several columns, never count.
        /// </summary>
        private static bool IsValueRow(List<TableCell2> cells, CalculationRenderer.CalculatorLayout layout)
        {
            if (cells.Count == 0 || cells[0].Span > 1)
            {
                return false;
            }
            string text = cells[0].Text;
            // For rows whose first cell passes hea, only the Avg column matters, and it must exist
            // in the row and hold non-blank text.
            if (CalculationRenderer.hea(text))
            {
                return layout.Avg < cells.Count && cells[layout.Avg].Text.Trim().Length > 0;
            }
            // This is the single-string overload of ExtractText, unlike the list overload used for
            // the header; a true result excludes the row.
            if (CalculationRenderer.ExtractText(text))
            {
                return false;
            }
            // Otherwise the row counts if any input column that exists in it is non-blank. A
            // layout with no input columns falls back to the Avg column check.
            return (from ii in layout.Inputs
                    where cells.Count > ii && cells[ii].Text.Trim().Length > 0
                    select ii).Any() || (layout.Inputs.Length == 0 && layout.Avg < cells.Count && cells[layout.Avg].Text.Trim().Length > 0);
        }

        /// <summary>문서 블록(FlowDocument/섹션 직계)에서 교체.</summary>
        private static bool ReplaceBlock(Table oldTable, Table newTable)
        {
            // Only direct children of a FlowDocument or a Section can be swapped. Inserting before
            // removing keeps the new table at the old position.
            switch (oldTable.Parent)
            {
                case FlowDocument document:
                    document.Blocks.InsertBefore(oldTable, newTable);
                    document.Blocks.Remove(oldTable);
                    return true;
                case Section section:
                    section.Blocks.InsertBefore(oldTable, newTable);
                    section.Blocks.Remove(oldTable);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Copies the stored hidden-row lists into the table blocks of a model document and returns
        /// the same instance, changed in place. Outside calculator mode, or when no lists are
        /// stored, the document is returned untouched.
        /// </summary>
        private ReportDocument ApplyHiddenRows(ReportDocument document)
        {
            if (!IsCalculator || columnWidthsByTable.Count == 0)
            {
                return document;
            }
            // Editor tables and model table blocks are paired by position, so both sequences must
            // list tables in the same order; the loop stops at the shorter one.
            List<Table> tables = ContentEditor.Document.Blocks.OfType<Table>().ToList();
            List<ReportBlock> blocks = (from x in document.Blocks
                                        where x.IsTable
                                        select x).ToList();
            for (int i = 0; i < tables.Count && i < blocks.Count; i++)
            {
                if (columnWidthsByTable.TryGetValue(tables[i], out var value))
                {
                    // A copy of the stored list is written so later edits to the map do not change
                    // the model. An empty list becomes null.
                    blocks[i].HiddenRows = ((value.Count > 0) ? value.ToList() : null);
                }
            }
            return document;
        }

        private void FocusFirstInput()
        {
            // Focuses the first text box of the first input row that has one, in row order; does
            // nothing when there are no text boxes.
            inputRows.SelectMany((InputRow x) => x.TextBoxes).FirstOrDefault()?.Focus();
        }

        /// <summary>
        /// Only acts in calculator mode. Values are recomputed first, and the summary strip is
        /// rebuilt afterwards.
        /// </summary>
        private void RefreshCalculatorView()
        {
            if (!IsCalculator)
            {
                return;
            }
            this.UpdateCalculatedValues();
            UpdateSummary();
        }

        private void OnModeButtonClick(object sender, RoutedEventArgs e)
        {
            // ZoomOutButton selects the calculator named by nxm, and any other sender selects the
            // one named by nxl.
            string text = ((sender == ZoomOutButton) ? Strings.nxm() : Strings.nxl());
            // Clicking the mode already active with no template loaded does nothing. Otherwise the
            // first template with a matching Calc is selected, and nothing happens if none
            // matches.
            if (!(Calc == text && calcState == null))
            {
                ReportTemplate? template = ReportTemplates.EnumerateTemplates().FirstOrDefault((ReportTemplate x) => x.Calc == text);
                if (template != null)
                {
                    this.SelectTemplate(template);
                }
            }
        }

        /// <summary>
        /// The two mode buttons are highlighted only when no template state is loaded and Calc
        /// matches their mode. PrintButton is highlighted exactly when a template is loaded.
        /// </summary>
        private void UpdateModeButtons()
        {
            if (!IsCalculator)
            {
                return;
            }
            bool noTemplate = calcState == null;
            foreach ((Button button, bool active) in new (Button, bool)[]
            {
                (ZoomInButton, noTemplate && Calc == Strings.nxl()),
                (ZoomOutButton, noTemplate && Calc == Strings.nxm()),
                (PrintButton, !noTemplate)
            })
            {
                button.Background = active ? LinkBrush : Brushes.Transparent;
                button.Foreground = active ? Brushes.White : CreateBrush(184, 196, 214);
                button.FontWeight = active ? FontWeights.Bold : FontWeights.Normal;
            }
            // With a template loaded, the button caption shows that template's name followed by a
            // fixed suffix.
            PrintButton.Content = noTemplate ? Picker.Pick(Strings.nxo(), Strings.nxp()) : calcState!.Name + Strings.nxn();
        }

        private void OnItemMenuClick(object sender, RoutedEventArgs e)
        {
            // Only catalog templates with both Calc and Scope set are offered; the second output
            // of jre is discarded.
            List<ReportTemplate> templates = ItemCatalog.jre(AppSettings.jqt(), out string _).Where((ReportTemplate x) => x.Calc != null && x.Scope != null).ToList();
            ContextMenu menu = new ContextMenu
            {
                PlacementTarget = PrintButton,
                Placement = PlacementMode.Bottom,
                Style = TryFindResource(Strings.lrl()) as Style
            };
            foreach (ReportTemplate template in templates)
            {
                // The template currently loaded, found by reference or by equal name, gets a
                // different prefix from the others. Each item's handler captures its own template.
                menu.Items.Add(CreateMenuItem((!ReferenceEquals(calcState, template) && calcState?.Name != template.Name) ? (Strings.mgs() + template.Name) : (Strings.nvz() + template.Name), delegate
                {
                    SelectTemplate(template);
                }, true));
            }
            // An empty catalog produces one placeholder item with no action, so the menu never
            // opens empty.
            if (templates.Count == 0)
            {
                menu.Items.Add(CreateMenuItem(Picker.Pick(Strings.nxq(), Strings.nxr()), null, false));
            }
            menu.IsOpen = true;
        }

        /// <summary>계산기 설정 안내</summary>
        private void OnHelpClick(object sender, RoutedEventArgs e)
        {
            // GetPlainText receives true for every mode except the one named by nxm; its text is
            // joined with a fixed help note.
            MessageBox.Show(this, ReportTemplates.GetPlainText(Calc != Strings.nxm()) + Strings.loz() + Picker.Pick(Strings.nxs(), Strings.nxt()), Picker.Pick(Strings.nxu(), Strings.nxv()), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Creates a solid brush and freezes it, which makes it unmodifiable and lets it be shared
        /// between cards at lower cost.
        /// </summary>
        private static Brush CreateBrush(byte r, byte g, byte b)
        {
            SolidColorBrush brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Rebuilds the header subtitle and the whole card grid from the current editor content; it
        /// only acts in calculator mode. Each call clears the grid's children and columns first, so
        /// repeated calls do not stack cards.
        /// </summary>
        private void UpdateSummary()
        {
            if (IsCalculator)
            {
                Dictionary<string, (string, string)> values = ReportBuilder2.BuildValueMap(FlowDocumentConverter.ToDocumentModel(ContentEditor.Document));
                ReportBuilder2.ReportModel model = ReportBuilder2.BuildReport(Calc, values);
                // The first subtitle part appears only when the key produced by hec exists and its
                // first value is non-empty; otherwise a fixed string from lkn is used. Empty parts
                // are dropped before joining.
                string text = (values.TryGetValue(CalculationRenderer.hec(Strings.nxw()), out (string, string) value) && value.Item1.Length > 0)
                    ? Picker.Pick(Strings.nxx() + value.Item1 + Strings.nxy(), Strings.nxz() + value.Item1 + Strings.nxy())
                    : Strings.lkn();
                string text2 = ((Calc == Strings.nxm()) ? Strings.nyb() : Strings.nya());
                HeaderTitle.Inlines.Clear();
                HeaderTitle.Inlines.Add(new Run(Picker.Pick(Strings.num(), Strings.nun())));
                HeaderTitle.Inlines.Add(new Run(Strings.nyc() + string.Join(Strings.lqx(), new string[2] { text, text2 }.Where((string s) => s.Length > 0)))
                {
                    FontSize = 12.5,
                    FontWeight = FontWeights.Normal,
                    Foreground = SecondaryTextBrush
                });
                this.UpdateModeButtons();
                Grid grid = MainGrid;
                grid.Children.Clear();
                grid.ColumnDefinitions.Clear();
                // One star-sized column per KPI, wider when the KPI has explanation lines.
                // Example: three KPIs where only the second has lines give widths 1, 1.3 and 1
                // stars, followed by 1.35 for the stage card at column 3.
                for (int i = 0; i < model.Kpis.Count; i++)
                {
                    grid.ColumnDefinitions.Add(new ColumnDefinition
                    {
                        Width = new GridLength((model.Kpis[i].Lines != null) ? 1.3 : 1.0, GridUnitType.Star)
                    });
                    Border card = CreateKpiCard(model.Kpis[i]);
                    card.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
                    Grid.SetColumn(card, i);
                    grid.Children.Add(card);
                }
                grid.ColumnDefinitions.Add(new ColumnDefinition
                {
                    Width = new GridLength(1.35, GridUnitType.Star)
                });
                Border stageCard = CreateStageCard(model.Stage);
                Grid.SetColumn(stageCard, model.Kpis.Count);
                grid.Children.Add(stageCard);
            }
        }

        /// <summary>정밀 KPI 카드(팔레트별 배경·테두리, 등급 태그/라벨/값/기준/해설 줄)</summary>
        private static Border CreateKpiCard(ReportBuilder2.Kpi kpi)
        {
            Brush background;
            Brush border;
            Brush valueBrush;
            Brush tagForeground;
            Brush tagBackground;
            switch (kpi.Level)
            {
                case ReportBuilder2.Level.High:
                case ReportBuilder2.Level.Low:
                    (background, border, valueBrush, tagForeground, tagBackground) = (ErrorBackgroundBrush, ErrorBrush, ErrorBrush, Brushes.White, ErrorBrush);
                    break;
                case ReportBuilder2.Level.Mid:
                    (background, border, valueBrush, tagForeground, tagBackground) = (WarningBackgroundBrush, WarningBrush, WarningBrush, CreateBrush(36, 24, 0), WarningBrush);
                    break;
                case ReportBuilder2.Level.Normal:
                    (background, border, valueBrush, tagForeground, tagBackground) = (RowBackgroundBrush, GridLineBrush, SuccessBrush, SuccessBrush, SuccessBackgroundBrush);
                    break;
                // Any other level gets a neutral card, and its value color depends on whether the
                // value equals the string from nyd.
                default:
                    (background, border, valueBrush, tagForeground, tagBackground) = (RowBackgroundBrush, GridLineBrush, (kpi.Value == Strings.nyd()) ? StrongBorderBrush : LabelBrush, SecondaryTextBrush, RowBackgroundBrush);
                    break;
            }
            DockPanel headerPanel = new DockPanel();
            // The tag is added before the label so it docks right, and the label, as the last
            // child, fills the remaining width.
            if ((kpi.Tag.Length > 0))
            {
                Border tag = new Border
                {
                    Background = tagBackground,
                    CornerRadius = new CornerRadius(8.0),
                    Padding = new Thickness(7.0, 1.0, 7.0, 1.0),
                    Child = new TextBlock
                    {
                        Text = kpi.Tag,
                        FontSize = 10.5,
                        FontWeight = FontWeights.Bold,
                        Foreground = tagForeground
                    }
                };
                DockPanel.SetDock(tag, Dock.Right);
                headerPanel.Children.Add(tag);
            }
            headerPanel.Children.Add(new TextBlock
            {
                Text = kpi.Label,
                FontSize = 12.0,
                FontWeight = FontWeights.SemiBold,
                Foreground = SecondaryTextBrush,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center
            });
            StackPanel stack = new StackPanel();
            stack.Children.Add(headerPanel);
            stack.Children.Add(new TextBlock
            {
                Text = kpi.Value,
                FontSize = 21.0,
                FontWeight = FontWeights.Bold,
                Foreground = valueBrush,
                Margin = new Thickness(0.0, 1.0, 0.0, 0.0),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
            if ((kpi.RefText.Length > 0))
            {
                stack.Children.Add(new TextBlock
                {
                    Text = kpi.RefText,
                    FontSize = 10.5,
                    Foreground = DividerBrush,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            // A null Lines list yields no lines. A line's marker is chosen from its level: Normal
            // and High get their own markers and colors, and every other level, including Low and
            // Mid, shares the nwb marker in the divider color.
            List<(string, ReportBuilder2.Level)> list = kpi.Lines ?? [];
            foreach ((string, ReportBuilder2.Level) tuple in list)
            {
                TextBlock textBlock = new TextBlock
                {
                    FontSize = 11.0,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (tuple.Item2 != ReportBuilder2.Level.None) ? LabelBrush : DividerBrush
                };
                textBlock.Inlines.Add(new Run((tuple.Item2 == ReportBuilder2.Level.Normal) ? Strings.nvz() : ((tuple.Item2 == ReportBuilder2.Level.High) ? Strings.nvy() : Strings.nwb()))
                {
                    Foreground = ((tuple.Item2 == ReportBuilder2.Level.High) ? ErrorBrush : ((tuple.Item2 == ReportBuilder2.Level.Normal) ? SuccessBrush : DividerBrush)),
                    FontWeight = FontWeights.Bold
                });
                textBlock.Inlines.Add(new Run(tuple.Item1));
                stack.Children.Add(textBlock);
            }
            // The note row is always added, separated by a top rule, and the same note is repeated
            // as the card's tooltip.
            stack.Children.Add(new Border
            {
                BorderBrush = ShadowBrush,
                BorderThickness = new Thickness(0.0, 1.0, 0.0, 0.0),
                Margin = new Thickness(0.0, 5.0, 0.0, 0.0),
                Padding = new Thickness(0.0, 4.0, 0.0, 0.0),
                Child = new TextBlock
                {
                    Text = kpi.Note,
                    FontSize = 10.5,
                    Foreground = SecondaryTextBrush,
                    TextWrapping = TextWrapping.Wrap
                }
            });
            return new Border
            {
                Background = background,
                BorderBrush = border,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(10.0, 8.0, 10.0, 8.0),
                Child = stack,
                ToolTip = kpi.Note
            };
        }

        /// <summary>
        /// Builds the stage card. The headline is red for High, dimmed for None, and white for
        /// every other level.
        /// </summary>
        private static Border CreateStageCard(ReportBuilder2.StageSummary stage)
        {
            StackPanel stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = stage.Title,
                FontSize = 12.0,
                FontWeight = FontWeights.Bold,
                Foreground = LinkHoverBrush
            });
            stack.Children.Add(new TextBlock
            {
                Text = stage.Headline,
                FontSize = 17.0,
                FontWeight = FontWeights.Bold,
                Foreground = ((stage.Level == ReportBuilder2.Level.High) ? ErrorBrush : ((stage.Level == ReportBuilder2.Level.None) ? SecondaryTextBrush : Brushes.White)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0.0, 2.0, 0.0, 3.0)
            });
            // Lines are read without a null check, so a StageSummary must supply a list. Each
            // line's nullable flag picks the marker: null gives the nwb marker, true a red nvz
            // marker, and false a dim nwa marker.
            List<(bool?, string)> list = stage.Lines;
            foreach ((bool?, string) tuple in list)
            {
                TextBlock textBlock = new TextBlock
                {
                    FontSize = 11.0,
                    TextWrapping = TextWrapping.Wrap,
                    Foreground = (!tuple.Item1.HasValue) ? DividerBrush : LinkLightBrush
                };
                if (tuple.Item1.HasValue)
                {
                    textBlock.Inlines.Add(new Run(tuple.Item1.GetValueOrDefault() ? Strings.nvz() : Strings.nwa())
                    {
                        Foreground = (tuple.Item1.GetValueOrDefault() ? ErrorBrush : SecondaryTextBrush),
                        FontWeight = FontWeights.Bold
                    });
                }
                else
                {
                    textBlock.Inlines.Add(new Run(Strings.nwb()));
                }
                textBlock.Inlines.Add(new Run(tuple.Item2));
                stack.Children.Add(textBlock);
            }
            return new Border
            {
                Background = SelectionBrush,
                BorderBrush = LinkBrush,
                BorderThickness = new Thickness(1.0),
                CornerRadius = new CornerRadius(8.0),
                Padding = new Thickness(11.0, 8.0, 11.0, 8.0),
                Child = stack
            };
        }

        /// <summary>
        /// Opens the edit dialog for the formula table under the caret and, on confirmation,
        /// replaces the table with one rebuilt from the dialog's hidden rows and columns.
        /// Non-formula tables and a caret outside a table are ignored.
        /// </summary>
        private void EditTable()
        {
            CellPosition? location = GetCurrentTableLocation();
            if (location == null || !IsFormulaTable(location.Table))
            {
                return;
            }
            // The editor is captured before the calculation is reloaded and is later used for
            // auto-fitting and for placing the caret.
            RichTextBox editor = activeEditor;
            LoadCalculation();
            ReportBlock block = FlowDocumentConverter.ToTableBlock(location.Table);
            // In calculator mode the dialog starts from the stored hidden-row list rather than the
            // table's own state.
            if (IsCalculator && columnWidthsByTable.TryGetValue(location.Table, out var value))
            {
                block.HiddenRows = ((value.Count > 0) ? value.ToList() : null);
            }
            TableEditDialog dialog = new TableEditDialog(block)
            {
                Owner = this
            };
            bool? result = dialog.ShowDialog();
            // A cancelled or closed dialog returns false or null, and both leave the table
            // unchanged.
            if (!result.GetValueOrDefault())
            {
                return;
            }
            block.HiddenRows = dialog.HiddenRows;
            block.HiddenCols = dialog.HiddenCols;
            Table newTable = FlowDocumentConverter.CreateTable(block);
            if (IsCalculator)
            {
                FlowDocumentConverter.ApplyLightPalette(newTable);
            }
            // Same swap as ReplaceBlock. An unsupported parent ends the method after the dialog
            // without changing anything.
            switch (location.Table.Parent)
            {
                case FlowDocument document:
                    document.Blocks.InsertBefore(location.Table, newTable);
                    document.Blocks.Remove(location.Table);
                    break;
                case Section section:
                    section.Blocks.InsertBefore(location.Table, newTable);
                    section.Blocks.Remove(location.Table);
                    break;
                default:
                    return;
            }
            LoadCalculation();
            RecalculateTables();
            this.AutoFitTables(editor);
            MarkEdited();
            int hiddenRowCount = block.HiddenRows?.Count ?? 0;
            int hiddenColCount = block.HiddenCols?.Count ?? 0;
            statusText.Text = ((hiddenRowCount + hiddenColCount > 0) ? (Picker.Pick(Strings.nye() + hiddenRowCount + Strings.nyf() + hiddenColCount + Strings.nyg(), Strings.nyh() + hiddenRowCount + Strings.nyi() + hiddenColCount + Strings.nyj())) : Picker.Pick(Strings.nyk(), Strings.nyl()));
            // Rows from all row groups are flattened, the first row is skipped as the header, and
            // the caret goes to the first cell of the next row. A table with only one row leaves
            // the caret where it was.
            TableCell? firstCell = (from rg in newTable.RowGroups
                                    from row in rg.Rows
                                    select row).Skip(1).FirstOrDefault()?.Cells.FirstOrDefault();
            if (firstCell != null)
            {
                editor.Focus();
                editor.CaretPosition = firstCell.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            }
        }
    }
}

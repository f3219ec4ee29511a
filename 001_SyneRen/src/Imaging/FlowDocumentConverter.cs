using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using Resources;

namespace Imaging
{
    internal static class FlowDocumentConverter
    {
        /// <summary>
        /// Frozen so one instance can be shared by every table and cell that CreateTable and
        /// CreateTableCell build.
        /// </summary>
        public static readonly Brush TableBorderBrush = CreateFrozenBrush(Color.FromRgb(58, 74, 98));

        public static readonly Brush HeaderBackgroundBrush = CreateFrozenBrush(Color.FromRgb(31, 44, 64));

        /// <summary>
        /// Read by IsThemeApplied on the nearest enclosing FlowDocument; with the default false,
        /// ReadColor returns colors exactly as found.
        /// </summary>
        public static readonly DependencyProperty ThemeAppliedProperty = DependencyProperty.RegisterAttached(StringTable.pei(), typeof(bool), typeof(FlowDocumentConverter), new PropertyMetadata(false));

        private const string NearWhiteHex = "#FEFEFE";

        public const string DarkTextHex = "#1F2937";

        public const string PaleBackgroundHex = "#E8EEF7";

        /// <summary>
        /// Maps color strings to their themed replacements, ignoring case; ApplyThemeColors applies
        /// it forward and ReadColor reverses it through ReverseBackgroundColorMap.
        /// </summary>
        private static readonly Dictionary<string, string> BackgroundColorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [StringTable.nfn()] = StringTable.npz(), [StringTable.ofg()] = StringTable.pej(), [StringTable.ofe()] = StringTable.pek(), [StringTable.ofh()] = StringTable.pel(), [StringTable.pem()] = StringTable.pen() };

        private static readonly Dictionary<string, string> ForegroundColorMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [StringTable.njy()] = StringTable.nav(), [StringTable.npz()] = StringTable.peo(), [StringTable.pep()] = StringTable.peq() };

        /// <summary>
        /// ToDictionary requires the map's values to be distinct; a repeated value would throw
        /// while the type initializes.
        /// </summary>
        private static readonly Dictionary<string, string> ReverseBackgroundColorMap = BackgroundColorMap.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> ReverseForegroundColorMap = ForegroundColorMap.ToDictionary(pair => pair.Value, pair => pair.Key, StringComparer.OrdinalIgnoreCase);

        private static readonly Brush ThemedBorderBrush = CreateFrozenBrush(Color.FromRgb(160, 170, 184));

        /// <summary>
        /// Holds themed values, not keys, because ApplyThemeColors tests a cell's background
        /// against this set only after RemapColor has already replaced it.
        /// </summary>
        private static readonly HashSet<string> HighlightBackgrounds = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { BackgroundColorMap[StringTable.ofg()], BackgroundColorMap[StringTable.ofh()] };

        private static readonly BrushConverter BrushParser = new BrushConverter();

        /// <summary>
        /// The default of 100 means full width; SetWidthPercent clamps stored values to 20..100.
        /// </summary>
        public static readonly DependencyProperty WidthPercentProperty = DependencyProperty.RegisterAttached(StringTable.per(), typeof(int), typeof(FlowDocumentConverter), new PropertyMetadata(100));

        /// <summary>
        /// TableToModel compares row tags to this object with object.Equals to count header rows.
        /// </summary>
        public static readonly object HeaderRowTag = StringTable.pes();

        /// <summary>
        /// The default -1 means no value column; a value of 0 or more turns on HideEmptyRows in
        /// TableToModel.
        /// </summary>
        public static readonly DependencyProperty ValueColumnProperty = DependencyProperty.RegisterAttached(StringTable.pet(), typeof(int), typeof(FlowDocumentConverter), new PropertyMetadata(-1));

        /// <summary>
        /// Carries the hidden columns, full column count and hidden row groups from ToTable to
        /// TableToModel.
        /// </summary>
        private static readonly DependencyProperty TableLayoutProperty = DependencyProperty.RegisterAttached(StringTable.peu(), typeof(TableLayout), typeof(FlowDocumentConverter), new PropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Per-row record of the full-grid column and span of each rendered cell, plus the cells
        /// that fell entirely into hidden columns.
        /// </summary>
        private static readonly DependencyProperty RowSpanMapProperty = DependencyProperty.RegisterAttached(StringTable.pev(), typeof(RowSpanMap), typeof(FlowDocumentConverter), new PropertyMetadata((PropertyChangedCallback)null));

        private static Brush CreateFrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// After conversion, trailing empty non-table blocks are removed, stopping at the first
        /// table or non-empty block; for example blocks [text, table, empty, empty] become [text,
        /// table].
        /// </summary>
        public static Document ToDocumentModel(FlowDocument flowDocument)
        {
            var document = new Document();
            foreach (var block in flowDocument.Blocks)
            {
                // Each top-level block starts from the initial prefix, which nested list levels
                // extend.
                AppendBlock(document.Blocks, block, StringTable.GetString15());
            }
            while (document.Blocks.Count > 0)
            {
                var last = document.Blocks[document.Blocks.Count - 1];
                if (last.IsTable || !last.IsEmpty)
                {
                    break;
                }
                document.Blocks.RemoveAt(document.Blocks.Count - 1);
            }
            return document;
        }

        /// <summary>
        /// Recursive dispatcher: paragraphs become model blocks with the prefix as a leading run,
        /// tables go to TableToModel, lists and sections recurse, and any other block type adds
        /// nothing.
        /// </summary>
        private static void AppendBlock(List<Block2> blocks, Block block, string prefix)
        {
            if (block is Paragraph paragraph)
            {
                var model = new Block2
                {
                    Type = StringTable.nku(),
                    Runs = new List<Run2>()
                };
                // The prefix run carries no formatting and is added only when there is a prefix to
                // show.
                if (prefix.Length > 0)
                {
                    model.Runs.Add(new Run2
                    {
                        Text = prefix
                    });
                }
                AppendInlines(paragraph.Inlines, model.Runs);
                blocks.Add(model);
                return;
            }
            if (block is Table table)
            {
                blocks.Add(TableToModel(table));
                return;
            }
            if (block is List list)
            {
                // Numbering restarts at 1 for each list and advances only for Decimal markers;
                // other marker styles reuse one fixed marker string.
                var number = 1;
                foreach (ListItem listItem in list.ListItems)
                {
                    string marker = ((list.MarkerStyle != TextMarkerStyle.Decimal) ? StringTable.nvq() : $"{number++}{StringTable.pee()}");
                    var first = true;
                    foreach (var child in listItem.Blocks)
                    {
                        // Only an item's first block gets the marker; its later blocks get a
                        // continuation string so they line up beneath it, and nested lists keep
                        // appending to the prefix.
                        AppendBlock(blocks, child, first ? (prefix + marker) : (prefix + StringTable.nhm()));
                        first = false;
                    }
                }
                return;
            }
            if (block is Section section)
            {
                foreach (var child in section.Blocks)
                {
                    AppendBlock(blocks, child, prefix);
                }
            }
        }

        /// <summary>
        /// Rebuilds the full grid in model order: hidden rows anchored before the first rendered
        /// row, then each rendered row followed by the hidden rows anchored to it, then any hidden
        /// groups whose anchor row no longer exists.
        /// </summary>
        public static Block2 TableToModel(Table table)
        {
            var layout = GetTableLayout(table);
            var rows = new List<List<Cell>>();
            var hiddenRowIndexes = new List<int>();
            var headerRows = 0;
            var headerEnded = false;
            var tableRows = table.RowGroups.SelectMany(group => group.Rows).ToList();
            // Used after the main loop to find hidden groups whose anchor row has been removed
            // from the table.
            var renderedRows = tableRows.ToHashSet();
            AddAnchoredRows(null);
            foreach (var row in tableRows)
            {
                var cells = new List<Cell>();
                foreach (var tableCell in row.Cells)
                {
                    var cell = new Cell
                    {
                        Bg   = ReadColor(tableCell, TextElement.BackgroundProperty),
                        Fg   = ReadColor(tableCell, TextElement.ForegroundProperty),
                        Span = Math.Max(1, tableCell.ColumnSpan)
                    };
                    foreach (var block in tableCell.Blocks)
                    {
                        AppendBlock(cell.Paras, block, StringTable.GetString15());
                    }
                    // The cell model holds only paragraphs, so a nested table is flattened into a
                    // single text paragraph of its ASCII rendering.
                    cell.Paras = cell.Paras.Select(paragraph => paragraph.IsTable ? Block2.FromText(ToAsciiTable(paragraph), false) : paragraph).ToList();
                    // Guarantees that every model cell has at least one paragraph.
                    if (cell.Paras.Count == 0)
                    {
                        cell.Paras.Add(Block2.FromText(StringTable.GetString15(), false));
                    }
                    cells.Add(cell);
                }
                // Without hidden columns the rendered cells already match the model grid, so no
                // remapping is needed.
                if (layout != null && layout.HiddenColumns.Count > 0)
                {
                    cells = RestoreHiddenColumns(layout, row, cells);
                }
                // Only the unbroken run of tagged rows at the top counts; for tags H, H, none, H
                // the result is 2.
                if (!headerEnded && object.Equals(row.Tag, HeaderRowTag))
                {
                    headerRows++;
                }
                else
                {
                    headerEnded = true;
                }
                rows.Add(cells);
                // Runs after the row is added so that its anchored hidden rows follow it, matching
                // the previousRow anchor that ToTable recorded.
                AddAnchoredRows(row);
            }
            if (layout != null)
            {
                foreach (var group in layout.HiddenRowCells.Where(group => group.Anchor != null && !renderedRows.Contains(group.Anchor)))
                {
                    hiddenRowIndexes.Add(rows.Count);
                    rows.Add(group.Cells.ToList());
                }
            }
            // Star and absolute widths keep their numeric value; Auto columns count as 1.0.
            var columnWidths = table.Columns.Select(column => column.Width.IsStar || column.Width.IsAbsolute ? column.Width.Value : 1.0).ToList();
            List<int> hiddenColumns = null;
            if (layout != null && layout.HiddenColumns.Count > 0)
            {
                hiddenColumns = layout.HiddenColumns.ToList();
                var allWidths = new List<double>();
                var visibleIndex = 0;
                // Rebuilds widths for the full grid: hidden columns take the width saved in the
                // layout, and visible ones take the next rendered width. With ColumnCount 4,
                // hidden {1} and rendered widths [2, 1, 3], the result is [2, saved or 1.0, 1, 3].
                for (var column = 0; column < layout.ColumnCount; column++)
                {
                    if (layout.HiddenColumns.Contains(column))
                    {
                        allWidths.Add((layout.ColumnWidths != null && column < layout.ColumnWidths.Count && (layout.ColumnWidths[column] > 0.0)) ? layout.ColumnWidths[column] : 1.0);
                    }
                    else
                    {
                        allWidths.Add((visibleIndex < columnWidths.Count) ? columnWidths[visibleIndex++] : 1.0);
                    }
                }
                columnWidths = allWidths;
            }
            // ValueCol is raised to at least 1 even when no value column is set; HideEmptyRows is
            // what records whether one was set.
            var model = new Block2
            {
                Type = StringTable.nbx(),
                Rows = rows,
                HeaderRows = headerRows,
                HideEmptyRows = GetValueColumn(table) >= 0,
                ValueCol = Math.Max(1, GetValueColumn(table))
            };
            var widthPercent = GetWidthPercent(table);
            // Full width is stored as 0, which ToTable also treats as unset.
            model.WidthPercent = ((widthPercent < 100) ? widthPercent : 0);
            // Uniform widths (all 1.0 within 1e-6) are stored as null so the model only records
            // widths that were changed.
            model.ColWidths = (columnWidths.Any(width => Math.Abs(width - 1.0) > 1e-06) ? columnWidths : null);
            model.HiddenRows = ((hiddenRowIndexes.Count > 0) ? hiddenRowIndexes : null);
            model.HiddenCols = hiddenColumns;
            return model;

            // Adds every hidden group whose anchor is exactly this row instance, keeping layout
            // order; a null anchor selects the groups that come before the first rendered row.
            void AddAnchoredRows(TableRow anchor)
            {
                if (layout == null)
                {
                    return;
                }
                foreach (var group in layout.HiddenRowCells)
                {
                    if (group.Anchor == anchor)
                    {
                        hiddenRowIndexes.Add(rows.Count);
                        rows.Add(group.Cells.ToList());
                    }
                }
            }
        }

        /// <summary>
        /// Maps a rendered row's cells back onto the full column grid, including hidden columns. If
        /// the row's RowSpanMap still matches its cell count, the recorded columns and spans are
        /// used; otherwise the cells are spread across the visible columns in order.
        /// </summary>
        private static List<Cell> RestoreHiddenColumns(TableLayout layout, TableRow row, List<Cell> cells)
        {
            var placed = new List<(int Column, Cell Cell)>();
            if (row.GetValue(RowSpanMapProperty) is RowSpanMap map && map.ColumnIndexes.Count == cells.Count)
            {
                for (var index = 0; index < cells.Count; index++)
                {
                    // Restores the model span, which may include hidden columns that the rendered
                    // ColumnSpan left out.
                    cells[index].Span = map.ColumnSpans[index];
                    placed.Add((map.ColumnIndexes[index], cells[index]));
                }
                // Cells that lay entirely inside hidden columns come back at their saved
                // positions.
                placed.AddRange(map.ExtraCells);
            }
            else
            {
                // Fallback used when the map is missing or cells were added or removed since
                // ToTable ran.
                List<int> visibleColumns = Enumerable.Range(0, layout.ColumnCount)
                    .Where(column => !layout.HiddenColumns.Contains(column))
                    .ToList();
                var position = 0;
                foreach (var cell in cells)
                {
                    var span = Math.Max(1, cell.Span);
                    if (position >= visibleColumns.Count)
                    {
                        // Cells beyond the visible columns get positions past ColumnCount so the
                        // final sort puts them last.
                        placed.Add((layout.ColumnCount + position, cell));
                        position += span;
                    }
                    else
                    {
                        // A span is measured across visible columns and converted to a full-grid
                        // distance. With ColumnCount 4 and hidden {1}, visible is [0, 2, 3]; a
                        // span-2 cell at position 0 runs from 0 to 2, becomes span 3, and so
                        // covers hidden column 1.
                        var first = visibleColumns[position];
                        var last = visibleColumns[Math.Min(visibleColumns.Count - 1, position + span - 1)];
                        cell.Span = last - first + 1;
                        placed.Add((first, cell));
                        position += span;
                    }
                }
                var covered = new HashSet<int>();
                foreach (var entry in placed)
                {
                    var start = entry.Column;
                    var placedCell = entry.Cell;
                    for (var offset = 0; offset < placedCell.Span; offset++)
                    {
                        covered.Add(start + offset);
                    }
                }
                // Any hidden column that no placed cell covers gets an empty one-paragraph cell,
                // so the model row keeps its full width.
                foreach (var hiddenColumn in layout.HiddenColumns)
                {
                    if (!covered.Contains(hiddenColumn))
                    {
                        placed.Add((hiddenColumn, new Cell
                        {
                            Paras =
                            {
                                Block2.FromText(StringTable.GetString15(), false)
                            }
                        }));
                    }
                }
            }
            // OrderBy is stable, so cells that share a column keep their insertion order.
            return placed.OrderBy(entry => entry.Column).Select(entry => entry.Cell).ToList();
        }

        /// <summary>
        /// Flattens inlines into runs in document order. Span subclasses are recursed into, their
        /// formatting is picked up through the parent walks in IsBold, IsUnderlined and
        /// GetForegroundColor, and inline types other than Run, LineBreak and Span are dropped.
        /// </summary>
        private static void AppendInlines(InlineCollection inlines, List<Run2> runs)
        {
            foreach (var inline in inlines)
            {
                if (inline is Run run)
                {
                    if (run.Text.Length == 0)
                    {
                        continue;
                    }
                    // Italic uses the run's effective FontStyle, while bold, underline and color
                    // come from local values found by walking up the tree.
                    runs.Add(new Run2
                    {
                        Text      = run.Text,
                        Bold      = IsBold(run),
                        Italic    = (run.FontStyle == FontStyles.Italic),
                        Underline = IsUnderlined(run),
                        Color     = GetForegroundColor(run),
                        Bg        = ReadColor(run, TextElement.BackgroundProperty)
                    });
                }
                else if (inline is LineBreak)
                {
                    // A line break is stored as a run holding a fixed marker string rather than as
                    // a separate flag.
                    runs.Add(new Run2
                    {
                        Text = StringTable.GetString130()
                    });
                }
                else if (inline is Span span)
                {
                    AppendInlines(span.Inlines, runs);
                }
            }
        }

        /// <summary>
        /// The nearest local weight wins, so a Normal run inside a bold span is not bold, and
        /// weights from SemiBold up count. The walk ends at the paragraph, so the SemiBold that
        /// MarkHeaderRow sets on a row is never reported on runs.
        /// </summary>
        private static bool IsBold(Run run)
        {
            // Only weights set on the run or its enclosing elements up to its block count.
            for (DependencyObject current = run; current is TextElement element; current = element.Parent)
            {
                if (element.ReadLocalValue(TextElement.FontWeightProperty) is FontWeight weight)
                {
                    return weight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight();
                }
                if (element is Block)
                {
                    break;
                }
            }
            return false;
        }

        private static bool IsUnderlined(Inline inline)
        {
            // Walks up through inline ancestors only, so the search stops at the enclosing
            // paragraph; an underline found on any of them counts.
            for (DependencyObject current = inline; current is Inline element; current = element.Parent)
            {
                if (element.TextDecorations != null && element.TextDecorations.Any(decoration => decoration.Location == TextDecorationLocation.Underline))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest local foreground up to the paragraph. A null from ReadColor, whether
        /// the value is unset or filtered out by the theme, lets the walk go on to the parent.
        /// </summary>
        private static string GetForegroundColor(Run run)
        {
            DependencyObject current = run;
            while (current is TextElement element)
            {
                var color = ReadColor(element, TextElement.ForegroundProperty);
                if (color != null)
                {
                    // The value from StringTable.njy(), which is also a ForegroundColorMap key, is
                    // reported as no color and ends the search.
                    if (!string.Equals(color, StringTable.njy(), StringComparison.OrdinalIgnoreCase))
                    {
                        return color;
                    }
                    break;
                }
                if (element is Block)
                {
                    break;
                }
                current = element.Parent;
            }
            return null;
        }

        /// <summary>
        /// Only a locally set SolidColorBrush is read; inherited or other brush types give null,
        /// and alpha is dropped.
        /// </summary>
        private static string ReadColor(DependencyObject target, DependencyProperty property)
        {
            if (!(target.ReadLocalValue(property) is SolidColorBrush brush))
            {
                return null;
            }
            var color = brush.Color;
            // Built with the same StringTable format strings as in ApplyThemeColors and
            // RemapColor, so the strings match the keys of the color maps.
            var hex = $"{StringTable.lij()}{color.R.ToString(StringTable.lik())}{color.G.ToString(StringTable.lik())}{color.B.ToString(StringTable.lik())}";
            if (IsThemeApplied(target))
            {
                // This color is the one ApplyThemeColors sets on highlighted cells, so it is
                // dropped here rather than saved into the model.
                if (property == TextElement.ForegroundProperty && hex == StringTable.pef())
                {
                    return null;
                }
                // Themed colors are turned back into their originals; colors not in the reverse
                // map pass through unchanged.
                if (((property == TextElement.BackgroundProperty) ? ReverseBackgroundColorMap : ReverseForegroundColorMap).TryGetValue(hex, out var original))
                {
                    return original;
                }
            }
            return hex;
        }

        /// <summary>
        /// The flag is set before the colors are remapped. Clearing it only changes how ReadColor
        /// reads colors and does not restore the original brushes.
        /// </summary>
        public static void SetThemeApplied(FlowDocument document, bool applied)
        {
            document.SetValue(ThemeAppliedProperty, applied);
            if (applied)
            {
                ApplyThemeColors(document);
            }
        }

        private static bool IsThemeApplied(DependencyObject element)
        {
            // Uses the logical tree, so an element not placed inside a FlowDocument reports false.
            for (DependencyObject current = element; current != null; current = LogicalTreeHelper.GetParent(current))
            {
                if (current is FlowDocument flowDocument)
                {
                    return (bool)flowDocument.GetValue(ThemeAppliedProperty);
                }
            }
            return false;
        }

        /// <summary>
        /// Visits the root and every logical descendant, remapping local background and foreground
        /// colors and replacing locally set table and cell border brushes with ThemedBorderBrush.
        /// </summary>
        public static void ApplyThemeColors(DependencyObject root)
        {
            foreach (var item in EnumerateLogicalDescendants(root))
            {
                RemapColor(item, TextElement.BackgroundProperty, BackgroundColorMap);
                RemapColor(item, TextElement.ForegroundProperty, ForegroundColorMap);
                // A highlighted cell with no foreground of its own gets a fixed foreground, which
                // ReadColor later drops again.
                if (item is TableCell && item.ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue && item.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush brush)
                {
                    var color = brush.Color;
                    var hex = $"{StringTable.lij()}{color.R.ToString(StringTable.lik())}{color.G.ToString(StringTable.lik())}{color.B.ToString(StringTable.lik())}";
                    if (HighlightBackgrounds.Contains(hex))
                    {
                        item.SetValue(TextElement.ForegroundProperty, ParseBrush(StringTable.pef()));
                    }
                }
                // Tables and cells expose different border properties, so each type picks its own
                // before the check.
                var borderProperty = item switch
                {
                    Table _     => Block.BorderBrushProperty,
                    TableCell _ => TableCell.BorderBrushProperty,
                    _           => null
                };
                if (borderProperty != null && item.ReadLocalValue(borderProperty) is Brush)
                {
                    item.SetValue(borderProperty, ThemedBorderBrush);
                }
            }
        }

        /// <summary>
        /// Depth-first pre-order walk with nested iterators; logical children that are not
        /// DependencyObjects, such as plain strings, are skipped.
        /// </summary>
        private static IEnumerable<DependencyObject> EnumerateLogicalDescendants(DependencyObject root)
        {
            yield return root;
            foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            {
                foreach (var descendant in EnumerateLogicalDescendants(child))
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Returns null for blank text, unparsable text or a non-Brush result, and swallows the
        /// converter's exceptions so callers only need a null check.
        /// </summary>
        public static Brush ParseBrush(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            try
            {
                return BrushParser.ConvertFromString(text) is Brush result ? result : null;
            }
            catch
            {
                return null;
            }
        }

        public static int GetWidthPercent(Table table)
        {
            return (int)table.GetValue(WidthPercentProperty);
        }

        public static void SetWidthPercent(Table table, int percent)
        {
            // Values are clamped, so 10 is stored as 20 and 150 as 100.
            table.SetValue(WidthPercentProperty, Math.Clamp(percent, 20, 100));
        }

        /// <summary>
        /// Narrows each top-level table by giving it a right margin for the unused share of the
        /// width; for example 600 available at 75 percent gives a margin of 150. Tables nested
        /// inside lists, sections or cells are not adjusted.
        /// </summary>
        public static void ApplyTableMargins(FlowDocument document, double availableWidth)
        {
            if (availableWidth <= 0.0)
            {
                return;
            }
            foreach (var table in document.Blocks.OfType<Table>())
            {
                var percent = GetWidthPercent(table);
                var rightMargin = ((percent >= 100) ? 0.0 : Math.Max(0.0, availableWidth * (100 - percent) / 100.0));
                table.Margin = new Thickness(0.0, 4.0, rightMargin, 4.0);
            }
        }

        public static int GetValueColumn(Table table)
        {
            return (int)table.GetValue(ValueColumnProperty);
        }

        /// <summary>
        /// Replaces all content. A null model still leaves one empty paragraph, and a trailing
        /// table is always followed by a paragraph.
        /// </summary>
        public static void LoadDocumentModel(FlowDocument document, Document doc)
        {
            document.Blocks.Clear();
            if (doc != null)
            {
                foreach (var item in doc.Blocks)
                {
                    document.Blocks.Add(ToBlock(item));
                }
            }
            if (document.Blocks.Count == 0 || document.Blocks.LastBlock is Table)
            {
                document.Blocks.Add(new Paragraph());
            }
        }

        public static Block ToBlock(Block2 model)
        {
            if (!model.IsTable)
            {
                return ToParagraph(model);
            }
            return ToTable(model);
        }

        public static Paragraph ToParagraph(Block2 model)
        {
            var paragraph = new Paragraph
            {
                Margin = new Thickness(0.0)
            };
            // Each '\n' in a run's text becomes a LineBreak, and empty segments add only the
            // break; "a\n\nb" gives Run a, LineBreak, LineBreak, Run b.
            foreach (var runModel in model.Runs ?? new List<Run2>())
            {
                var lines = runModel.Text.Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        paragraph.Inlines.Add(new LineBreak());
                    }
                    if (lines[i].Length == 0)
                    {
                        continue;
                    }
                    var run = new Run(lines[i]);
                    if (runModel.Bold)
                    {
                        run.FontWeight = FontWeights.Bold;
                    }
                    if (runModel.Italic)
                    {
                        run.FontStyle = FontStyles.Italic;
                    }
                    if (runModel.Underline)
                    {
                        run.TextDecorations = TextDecorations.Underline;
                    }
                    var foreground = ParseBrush(runModel.Color);
                    if (foreground != null)
                    {
                        run.Foreground = foreground;
                    }
                    var background = ParseBrush(runModel.Bg);
                    if (background != null)
                    {
                        run.Background = background;
                    }
                    paragraph.Inlines.Add(run);
                }
            }
            return paragraph;
        }

        /// <summary>
        /// Builds a rendered table from the model. Hidden columns are left out of the grid, hidden
        /// rows go into a TableLayout anchored to the previous rendered row, and every rendered row
        /// gets a RowSpanMap whenever columns are hidden, so TableToModel can restore the full
        /// model.
        /// </summary>
        public static Table ToTable(Block2 model)
        {
            var rows = model.Rows ?? new List<List<Cell>>();
            // The column count is the widest row's total span, at least 1; rows [[span 2, span 1],
            // [1, 1]] give 3, and the second row is padded with one empty cell.
            var columnCount = Math.Max(1, (rows.Count == 0) ? 1 : rows.Max(row => row.Sum(cell => Math.Max(1, cell.Span))));
            // Header rows and out-of-range indexes cannot be hidden.
            var hiddenRows = model.HiddenRows?.Where(index => index >= model.HeaderRows && index < rows.Count).ToHashSet() ?? new HashSet<int>();
            var hiddenColumns = model.HiddenCols?.Where(index => index >= 0 && index < columnCount).ToHashSet() ?? new HashSet<int>();
            // If every column would be hidden, none are, so the table keeps at least one visible
            // column.
            if (hiddenColumns.Count >= columnCount)
            {
                hiddenColumns.Clear();
            }
            var table = CreateTable();
            if (model.HideEmptyRows)
            {
                table.SetValue(ValueColumnProperty, Math.Max(1, model.ValueCol));
            }
            var widthPercent = model.WidthPercent;
            if (widthPercent > 0 && widthPercent < 100)
            {
                SetWidthPercent(table, model.WidthPercent);
            }
            for (var i = 0; i < columnCount; i++)
            {
                if (!hiddenColumns.Contains(i))
                {
                    var width = ((model.ColWidths != null) && i < model.ColWidths.Count && (model.ColWidths[i] > 0.0)) ? model.ColWidths[i] : 1.0;
                    table.Columns.Add(new TableColumn
                    {
                        Width = new GridLength(width, GridUnitType.Star)
                    });
                }
            }
            TableLayout layout;
            // A layout exists only when something is hidden, so the HiddenRowCells add below
            // always has a layout to use.
            if (hiddenRows.Count <= 0 && hiddenColumns.Count <= 0)
            {
                layout = null;
            }
            else
            {
                layout = new TableLayout();
                layout.ColumnCount = columnCount;
                layout.HiddenColumns = hiddenColumns.OrderBy(index => index).ToList();
                layout.ColumnWidths = model.ColWidths?.ToList();
            }
            var rowGroup    = new TableRowGroup();
            table.RowGroups.Add(rowGroup);
            TableRow previousRow = null;
            for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
            {
                var cells = rows[rowIndex].ToList();
                // Short rows are padded with single-span empty cells until they fill columnCount.
                for (var filled = cells.Sum(cell => Math.Max(1, cell.Span)); filled < columnCount; filled++)
                {
                    cells.Add(new Cell
                    {
                        Paras =
                        {
                            Block2.FromText(StringTable.GetString15(), false)
                        }
                    });
                }
                if (hiddenRows.Contains(rowIndex))
                {
                    // A hidden row is not rendered; it is stored with the last rendered row as its
                    // anchor, or null if none has been rendered yet.
                    layout.HiddenRowCells.Add(new RowCellGroup(previousRow, cells));
                    continue;
                }
                var tableRow = new TableRow();
                if (rowIndex < model.HeaderRows)
                {
                    MarkHeaderRow(tableRow);
                }
                var spanMap = ((hiddenColumns.Count > 0) ? new RowSpanMap() : null);
                // Span here is the number of visible columns the cell covers, so a cell that also
                // spans hidden columns renders narrower.
                foreach (var (cell, column, hidden, span) in EnumerateCellSpans(cells, hiddenColumns))
                {
                    if (hidden)
                    {
                        // A cell that lies entirely in hidden columns is kept only in the map,
                        // with its full-grid column.
                        spanMap?.ExtraCells.Add((column, cell));
                        continue;
                    }
                    var tableCell = CreateTableCell();
                    if (span > 1)
                    {
                        tableCell.ColumnSpan = span;
                    }
                    var background = ParseBrush(cell.Bg);
                    if (background != null)
                    {
                        tableCell.Background = background;
                    }
                    var foreground = ParseBrush(cell.Fg);
                    if (foreground != null)
                    {
                        tableCell.Foreground = foreground;
                    }
                    tableCell.Blocks.Clear();
                    foreach (var para in cell.Paras)
                    {
                        tableCell.Blocks.Add(ToParagraph(para));
                    }
                    if (tableCell.Blocks.Count == 0)
                    {
                        tableCell.Blocks.Add(new Paragraph
                        {
                            Margin = new Thickness(0.0)
                        });
                    }
                    tableRow.Cells.Add(tableCell);
                    if (spanMap != null)
                    {
                        spanMap.ColumnIndexes.Add(column);
                        // The model span is recorded, not the rendered one, so
                        // RestoreHiddenColumns can put back the hidden columns it covered.
                        spanMap.ColumnSpans.Add(Math.Max(1, cell.Span));
                    }
                }
                if (spanMap != null)
                {
                    tableRow.SetValue(RowSpanMapProperty, spanMap);
                }
                rowGroup.Rows.Add(tableRow);
                previousRow = tableRow;
            }
            if (layout != null)
            {
                table.SetValue(TableLayoutProperty, layout);
            }
            return table;
        }

        /// <summary>
        /// Walks cells across the full grid, reporting each cell's start column and how many of its
        /// columns are not excluded. With excluded {1} and spans [2, 1] the results are (column 0,
        /// visible 1) and (column 2, visible 1); a count of 0 marks the cell as hidden.
        /// </summary>
        public static IEnumerable<(Cell Cell, int Column, bool Hidden, int Span)> EnumerateCellSpans(List<Cell> cells, HashSet<int> excluded)
        {
            var column = 0;
            foreach (var cell in cells)
            {
                var span = Math.Max(1, cell.Span);
                var visible = Enumerable.Range(column, span).Count(index => !excluded.Contains(index));
                yield return (cell, column, visible == 0, visible);
                column += span;
            }
        }

        public static TableLayout GetTableLayout(Table table)
        {
            return table.GetValue(TableLayoutProperty) as TableLayout;
        }

        public static bool HasHiddenColumns(Table table)
        {
            List<int> hiddenColumns = GetTableLayout(table)?.HiddenColumns;
            if (hiddenColumns != null)
            {
                return hiddenColumns.Count > 0;
            }
            return false;
        }

        /// <summary>
        /// The table draws only its left and top borders and each cell its right and bottom, so
        /// with zero cell spacing adjacent cells share single lines.
        /// </summary>
        public static Table CreateTable()
        {
            return new Table
            {
                CellSpacing = 0.0,
                BorderBrush = TableBorderBrush,
                BorderThickness = new Thickness(1.0, 1.0, 0.0, 0.0),
                Margin = new Thickness(0.0, 4.0, 0.0, 4.0)
            };
        }

        public static TableCell CreateTableCell()
        {
            Paragraph paragraph = new Paragraph();
            paragraph.Margin = new Thickness(0.0);
            return new TableCell(paragraph)
            {
                BorderBrush     = TableBorderBrush,
                BorderThickness = new Thickness(0.0, 0.0, 1.0, 1.0),
                Padding         = new Thickness(5.0, 2.0, 5.0, 2.0)
            };
        }

        /// <summary>
        /// The Tag is what TableToModel counts as a header; the background and weight are only
        /// visual.
        /// </summary>
        public static void MarkHeaderRow(TableRow row)
        {
            row.Tag        = HeaderRowTag;
            row.Background = HeaderBackgroundBrush;
            row.FontWeight = FontWeights.SemiBold;
        }

        /// <summary>
        /// Every column gets an equal star width, and only the first row is marked as a header when
        /// requested.
        /// </summary>
        public static Table CreateEmptyTable(int rowCount, int columnCount, bool withHeader)
        {
            var table = CreateTable();
            for (var i = 0; i < columnCount; i++)
            {
                table.Columns.Add(new TableColumn
                {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
            }
            var rowGroup = new TableRowGroup();
            table.RowGroups.Add(rowGroup);
            for (var rowIndex = 0; rowIndex < rowCount; rowIndex++)
            {
                var tableRow = new TableRow();
                if (withHeader && rowIndex == 0)
                {
                    MarkHeaderRow(tableRow);
                }
                for (var k = 0; k < columnCount; k++)
                {
                    tableRow.Cells.Add(CreateTableCell());
                }
                rowGroup.Rows.Add(tableRow);
            }
            return table;
        }

        /// <summary>
        /// Tables are rendered through ToAsciiTable, each block ends its own line, and trailing
        /// whitespace is trimmed from the result.
        /// </summary>
        public static string ToPlainText(Document doc)
        {
            if (doc == null)
            {
                return StringTable.GetString15();
            }
            var builder = new StringBuilder();
            foreach (var item in doc.Blocks)
            {
                if (item.IsTable)
                {
                    builder.AppendLine(ToAsciiTable(item));
                }
                else
                {
                    builder.AppendLine(item.PlainText);
                }
            }
            return builder.ToString().TrimEnd();
        }

        /// <summary>
        /// Acts only on a locally set SolidColorBrush whose color string is a key in the map; the
        /// replacement is parsed from the map value, so the original alpha is not kept.
        /// </summary>
        internal static void RemapColor(DependencyObject target, DependencyProperty property, Dictionary<string, string> map)
        {
            if (target.ReadLocalValue(property) is SolidColorBrush brush)
            {
                var color = brush.Color;
                var hex = $"{StringTable.lij()}{color.R.ToString(StringTable.lik())}{color.G.ToString(StringTable.lik())}{color.B.ToString(StringTable.lik())}";
                if (map.TryGetValue(hex, out var mapped))
                {
                    var replacement = ParseBrush(mapped);
                    if (replacement != null)
                    {
                        target.SetValue(property, replacement);
                    }
                }
            }
        }

        /// <summary>
        /// A single cell spanning more than one column is treated as a full-width heading row.
        /// </summary>
        internal static bool IsMergedRow(List<Cell> row)
        {
            return row.Count == 1 && row[0].Span > 1;
        }

        /// <summary>
        /// Renders a table as padded text columns, with a dashed separator after the last header
        /// row and merged rows printed on their own lines. When HideEmptyRows is set, rows with a
        /// blank value column are left out, along with merged rows that have no visible rows under
        /// them.
        /// </summary>
        public static string ToAsciiTable(Block2 model)
        {
            model = model.WithoutHiddenRows();
            var rows = model.Rows ?? new List<List<Cell>>();
            if (rows.Count == 0)
            {
                return StringTable.GetString15();
            }
            // Line-break markers inside cell text are replaced before trimming, so each cell fits
            // on one output line.
            var cellTexts = rows.Select(row => row.Select(cell => cell.Text.Replace(StringTable.GetString130(), StringTable.lmp()).Trim()).ToList()).ToList();
            // The column count is the most cells in any non-merged row, counting cells rather than
            // spans, and defaults to 1.
            var columnCount = rows.Where(row => !IsMergedRow(row)).Select(row => row.Count).DefaultIfEmpty(1).Max();
            var widths = new int[columnCount];
            for (var i = 0; i < cellTexts.Count; i++)
            {
                if (IsMergedRow(rows[i]) || IsHiddenEmptyRow(i))
                {
                    continue;
                }
                for (var column = 0; column < cellTexts[i].Count && column < columnCount; column++)
                {
                    // Widths are capped at 40 display columns; longer text is not cut, it just
                    // pushes later columns to the right.
                    widths[column] = Math.Min(40, Math.Max(widths[column], GetDisplayWidth(cellTexts[i][column])));
                }
            }
            var output = new StringBuilder();
            for (var rowIndex = 0; rowIndex < cellTexts.Count; rowIndex++)
            {
                if (IsMergedRow(rows[rowIndex]))
                {
                    var next = rowIndex + 1;
                    var hasVisibleRow = false;
                    // Scans the rows up to the next merged row to see whether anything under this
                    // heading will be printed.
                    while (next < cellTexts.Count && !IsMergedRow(rows[next]))
                    {
                        hasVisibleRow |= !IsHiddenEmptyRow(next);
                        next++;
                    }
                    if (hasVisibleRow || !model.HideEmptyRows)
                    {
                        output.AppendLine(StringTable.ovf() + cellTexts[rowIndex][0] + StringTable.ovg());
                    }
                }
                else if (!IsHiddenEmptyRow(rowIndex))
                {
                    var texts = cellTexts[rowIndex];
                    var padded = new List<string>();
                    for (var column = 0; column < columnCount; column++)
                    {
                        var text = ((column < texts.Count) ? texts[column] : StringTable.GetString15());
                        // The last column is never padded, and Math.Max keeps padding at zero for
                        // text wider than the capped width.
                        padded.Add((column == columnCount - 1) ? text : (text + new string(' ', Math.Max(0, widths[column] - GetDisplayWidth(text)))));
                    }
                    output.AppendLine(string.Join(StringTable.peg(), padded).TrimEnd());
                    // The separator follows the last header row, with one dash run per column and
                    // at least one dash each.
                    if (rowIndex == model.HeaderRows - 1)
                    {
                        output.AppendLine(string.Join(StringTable.peh(), widths.Select(width => new string('-', Math.Max(1, width)))));
                    }
                }
            }
            return output.ToString().TrimEnd();

            // A row is left out only when hiding is on, it is below the headers, it is not merged,
            // it has more than one cell, and its value column is missing or blank; with ValueCol 1
            // the row ["Name", " "] is left out.
            bool IsHiddenEmptyRow(int index)
            {
                return model.HideEmptyRows && index >= model.HeaderRows && !IsMergedRow(rows[index]) && cellTexts[index].Count > 1 && (model.ValueCol >= cellTexts[index].Count || string.IsNullOrWhiteSpace(cellTexts[index][model.ValueCol]));
            }
        }

        /// <summary>
        /// Characters in the Hangul Jamo, CJK, Hangul syllable, CJK compatibility ideograph and
        /// fullwidth form ranges count as two columns and all others as one; each UTF-16 char is
        /// counted separately.
        /// </summary>
        private static int GetDisplayWidth(string text)
        {
            return text.Sum(ch => ((ch >= '\u1100' && ch <= '\u115F') || (ch >= '\u2E80' && ch <= '\uA4CF') || (ch >= '\uAC00' && ch <= '\uD7A3') || (ch >= '\uF900' && ch <= '\uFAFF') || (ch >= '\uFF00' && ch <= '\uFF60')) ? 2 : 1);
        }

        /// <summary>
        /// A null Anchor places the group before the first rendered row.
        /// </summary>
        public sealed record RowCellGroup(TableRow Anchor, List<Cell> Cells);

        /// <summary>
        /// ColumnCount and the indexes in HiddenColumns refer to the full model grid, with
        /// HiddenColumns kept in ascending order; ColumnWidths holds the model widths indexed by
        /// full-grid column and may be null.
        /// </summary>
        public sealed class TableLayout
        {
            public List<int> HiddenColumns = new List<int>();

            public int ColumnCount;

            public List<RowCellGroup> HiddenRowCells = new List<RowCellGroup>();

            public List<double> ColumnWidths;
        }

        /// <summary>
        /// ColumnIndexes and ColumnSpans are parallel, one entry per rendered cell in order;
        /// ExtraCells holds the fully hidden cells with their full-grid columns.
        /// </summary>
        public sealed class RowSpanMap
        {
            public List<int> ColumnIndexes = new List<int>();

            public List<int> ColumnSpans = new List<int>();

            public List<(int, Cell)> ExtraCells = new List<(int, Cell)>();
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace App.Core {
/// <summary>Converts between WPF <see cref="FlowDocument"/> content and the report document model, and applies theme colours.</summary>
internal static class FlowDocumentConverter {
    public const string RedHighlight = "#F0625C";

    public const string YellowHighlight = "#F5D76E";

    public const string DarkRedBackground = "#3A1A1E";

    public const string DarkYellowBackground = "#3A3010";

    public const string RedAccent = "#F0625D";

    public const string YellowAccent = "#F5D76F";

    public const string DarkNavyBackground = "#1B2740";

    public const string NavyBackground = "#15243D";

    public const string BlueBackground = "#24406B";

    private const string AccentBlue = "#7FA8F5";

    private const string MutedBlue = "#8CA0BD";

    private const string NearWhite = "#FEFEFE";

    public const string SlateText = "#1F2937";

    public const string LightText = "#E8EEF7";

    /// <summary>Creates a frozen solid brush.</summary>
    private static Brush CreateFrozenBrush(Color color) {
        SolidColorBrush brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>Rich <see cref="FlowDocument"/> → <see cref="ReportDocument"/>; trailing empty paragraphs are dropped.</summary>
    public static ReportDocument ToDocumentModel(FlowDocument document) {
        var model = new ReportDocument();
        foreach (Block block in document.Blocks) {
            AppendBlock(model.Blocks, block, Resources.Strings.lkn());
        }
        // Only trailing empty paragraphs go; a table or any non-empty block stops the trim. This
        // drops the paragraph FillFromModel adds after a final table.
        while (model.Blocks.Count > 0) {
            var last = model.Blocks[^1];
            if (!last.IsTable && last.IsEmpty) {
                model.Blocks.RemoveAt(model.Blocks.Count - 1);
            } else {
                break;
            }
        }
        return model;
    }

    /// <summary>Converts a WPF block (paragraph, table, list or section) and appends the result.</summary>
    private static void AppendBlock(List<ReportBlock> blocks, Block block, string prefix) {
        if (block is Paragraph paragraph) {
            // The prefix becomes a plain leading run, so list markers are stored as text;
            // CreateParagraph never rebuilds a List.
            var model = new ReportBlock { Type = Resources.Strings.nvh(), Runs = new List<TextRun>() };
            if (prefix.Length > 0) {
                model.Runs.Add(new TextRun { Text = prefix });
            }
            AppendInlines(paragraph.Inlines, model.Runs);
            blocks.Add(model);
            return;
        }
        if (block is Table table) {
            blocks.Add(ToTableBlock(table));
            return;
        }
        if (block is List list) {
            // Numbering restarts at 1 for each list, nested ones included; non-decimal marker
            // styles all share one marker.
            int number = 1;
            foreach (ListItem item in list.ListItems) {
                string marker = list.MarkerStyle == TextMarkerStyle.Decimal
                    ? number++ + Resources.Strings.qmx()
                    : Resources.Strings.osl();
                bool first = true;
                foreach (Block child in item.Blocks) {
                    // Only an item's first block gets the marker; later blocks get the
                    // continuation prefix. Prefixes concatenate, so nesting depth shows as a
                    // longer prefix.
                    AppendBlock(blocks, child, first ? prefix + marker : prefix + Resources.Strings.nyc());
                    first = false;
                }
            }
            return;
        }
        // Sections are flattened; block types not matched here add nothing.
        if (block is Section section) {
            foreach (Block child in section.Blocks) {
                AppendBlock(blocks, child, prefix);
            }
        }
    }

    /// <summary>
    /// Converts a WPF <see cref="Table"/> back to a table <see cref="ReportBlock"/>: rows of cells, header row count,
    /// column widths, width percent and the hidden rows and columns kept in the table's layout.
    /// </summary>
    public static ReportBlock ToTableBlock(Table table) {
        var layout = GetTableLayout(table);
        var rows = new List<List<TableCell2>>();
        var hiddenRows = new List<int>();
        int headerRows = 0;
        var headerEnded = false;
        // The rows of all row groups are read as one list, in order.
        var tableRows = table.RowGroups.SelectMany((TableRowGroup group) => group.Rows).ToList();
        var rowSet = tableRows.ToHashSet<TableRow>();
        // Hidden rows anchored to null came before the first visible row, so they are emitted
        // before any table row.
        AddAnchoredRows(null);
        foreach (var row in tableRows) {
            var cells = new List<TableCell2>();
            foreach (TableCell cell in row.Cells) {
                var model = new TableCell2 {
                    Bg = GetLocalColor(cell, TextElement.BackgroundProperty),
                    Fg = GetLocalColor(cell, TextElement.ForegroundProperty),
                    Span = Math.Max(1, cell.ColumnSpan)
                };
                foreach (Block block in cell.Blocks) {
                    AppendBlock(model.Paras, block, Resources.Strings.lkn());
                }
                // A table nested in a cell becomes one paragraph holding its plain-text rendering.
                model.Paras = model.Paras.Select<ReportBlock, ReportBlock>(_ => _.IsTable ? ReportBlock.jka(ToMarkdownTable(_), false) : _).ToList<ReportBlock>();
                // Every model cell keeps at least one paragraph.
                if (model.Paras.Count == 0) {
                    model.Paras.Add(ReportBlock.jka(Resources.Strings.lkn(), false));
                }
                cells.Add(model);
            }
            // When columns are hidden, visible cells are expanded back onto the full grid, so
            // model rows keep the hidden columns' cells.
            if (layout is { HiddenColumns.Count: > 0 }) {
                cells = ExpandHiddenColumns(layout, row, cells);
            }
            // Header rows count only as a leading run; a tagged row after any untagged row is
            // treated as body.
            if (!headerEnded && Equals(row.Tag, HeaderRowTag)) {
                headerRows++;
            } else {
                headerEnded = true;
            }
            rows.Add(cells);
            // The hidden rows anchored to this row follow it at once, restoring their model
            // positions. Their new indices go into hiddenRows.
            AddAnchoredRows(row);
        }
        if (layout != null) {
            // Pending rows whose anchor row no longer belongs to the table are appended at the end
            // rather than lost.
            foreach (var pending in layout.PendingRows.Where(_ => _.Anchor != null && !rowSet.Contains(_.Anchor))) {
                hiddenRows.Add(rows.Count);
                rows.Add(pending.Cells.ToList<TableCell2>());
            }
        }
        // Star and absolute widths keep their value; any other width counts as 1.
        var widths = table.Columns.Select<TableColumn, double>(_ => _.Width.IsStar || _.Width.IsAbsolute ? _.Width.Value : 1d).ToList<double>();
        List<int>? hiddenColumns = null;
        if (layout is { HiddenColumns.Count: > 0 }) {
            hiddenColumns = [.. layout.HiddenColumns];
            var allWidths = new List<double>();
            int visibleIndex = 0;
            // Widths are rebuilt over the full grid: hidden columns take their stored width (1
            // when missing or not positive), visible ones take the table's widths in order.
            // Example: 3 columns, column 1 hidden, table widths [2, 3], stored [2, 5, 3] gives [2,
            // 5, 3].
            for (int column = 0; column < layout.ColumnCount; column++) {
                if (layout.HiddenColumns.Contains(column)) {
                    allWidths.Add(layout.ColumnWidths is { } stored && column < stored.Count && stored[column] > 0d ? stored[column] : 1d);
                } else {
                    allWidths.Add(visibleIndex < widths.Count ? widths[visibleIndex++] : 1d);
                }
            }
            widths = allWidths;
        }
        // A percent of 100 or more is stored as 0; CreateTable applies only values between 0 and
        // 100 exclusive.
        int widthPercent = GetWidthPercent(table);
        var result = new ReportBlock
        {
            Type = Resources.Strings.nwc(),
            Rows = rows,
            HeaderRows = headerRows,
            HideEmptyRows = GetValueColumn(table) >= 0,
            ValueCol = Math.Max(1, GetValueColumn(table)),
            WidthPercent = widthPercent < 100 ? widthPercent : 0,
            ColWidths = widths.Any<double>(_ => Math.Abs(_ - 1d) > 1e-06) ? widths : null,
            HiddenRows = ((hiddenRows.Count > 0) ? hiddenRows : null),
            HiddenCols = hiddenColumns
        };
        return result;

        // A null anchor matches only in the first call; later calls match pending rows by row
        // reference, in layout order.
        void AddAnchoredRows(TableRow? anchor) {
            if (layout == null) {
                return;
            }
            foreach (var pending in layout.PendingRows) {
                if ((anchor == null) ? pending.Anchor == null : pending.Anchor == anchor) {
                    hiddenRows.Add(rows.Count);
                    rows.Add(pending.Cells.ToList<TableCell2>());
                }
            }
        }
    }

    /// <summary>
    /// Places a row's visible cells back on the full grid (including hidden columns), using the row's stored
    /// placements when they match, and fills hidden columns nobody covers with empty cells; returns them in column order.
    /// </summary>
    private static List<TableCell2> ExpandHiddenColumns(TableLayout layout, TableRow row, List<TableCell2> cells) {
        var placed = new List<(int Col, TableCell2 Cell)>();
        var placements = row.GetValue(RowPlacementsProperty) as RowPlacements;
        // Stored placements are trusted only while the row still has exactly as many visible cells
        // as CreateTable recorded. Adding or removing a cell in the editor falls back to the
        // recomputed layout below.
        if (placements is not null && placements.ColumnIndices.Count == cells.Count) {
            for (int i = 0; i < cells.Count; i++) {
                // Each cell gets back its span over the full grid, which includes hidden columns,
                // rather than the visible span it was shown with.
                cells[i].Span = placements.Spans[i];
                placed.Add((placements.ColumnIndices[i], cells[i]));
            }
            // Cells that lay entirely in hidden columns were never shown; they return here at
            // their recorded grid column.
            placed.AddRange(placements.ExtraPlacements);
        } else {
            // The fallback counts a cell's span in visible columns and widens it over any hidden
            // columns in between. Example: 4 columns with column 1 hidden gives visible [0, 2, 3];
            // a first cell of span 2 starts at 0 and ends at 2, so its span becomes 3.
            var visibleColumns = Enumerable.Range(0, layout.ColumnCount).Where(_ => !layout.HiddenColumns.Contains(_)).ToList<int>();
            int index = 0;
            foreach (var cell in cells) {
                int span = Math.Max(1, cell.Span);
                if (index >= visibleColumns.Count) {
                    // Cells beyond the visible columns are placed past ColumnCount, so they sort
                    // after every real column and keep their order.
                    placed.Add((layout.ColumnCount + index, cell));
                    index += span;
                } else {
                    int firstColumn = visibleColumns[index];
                    int lastColumn = visibleColumns[Math.Min(visibleColumns.Count - 1, index + span - 1)];
                    cell.Span = lastColumn - firstColumn + 1;
                    placed.Add((firstColumn, cell));
                    index += span;
                }
            }
            // Hidden columns covered by no placed cell get an empty cell, so the model row spans
            // the whole grid. A hidden column inside a widened span counts as covered.
            var occupied = new HashSet<int>();
            foreach (var (Col, Cell) in placed) {
                for (int k = 0; k < Cell.Span; k++) {
                    occupied.Add(Col + k);
                }
            }
            foreach (var column in layout.HiddenColumns) {
                if (!occupied.Contains(column)) {
                    placed.Add((column, new TableCell2 { Paras = { ReportBlock.jka(Resources.Strings.lkn(), false) } }));
                }
            }
        }
        // OrderBy is stable, so cells at the same column keep their insertion order.
        return placed.OrderBy(_ => _.Col).Select(_ => _.Cell).ToList<TableCell2>();
    }

    /// <summary>Walks inlines, recording text with bold, italic, underline and colours.</summary>
    private static void AppendInlines(InlineCollection inlines, List<TextRun> runs) {
        foreach (var inline in inlines) {
            switch (inline) {
                case Run run: {
                    // Empty runs add nothing to the model.
                    if (run.Text.Length == 0) {
                        continue;
                    }
                    runs.Add(new TextRun {
                        Text = run.Text,
                        B = run.FontWeight.ToOpenTypeWeight() >= FontWeights.SemiBold.ToOpenTypeWeight(),
                        I = run.FontStyle == FontStyles.Italic,
                        U = IsUnderlined(run),
                        Color = GetRunColor(run),
                        Bg = GetLocalColor(run, TextElement.BackgroundProperty),
                    });
                    break;
                }
                case LineBreak: {
                    runs.Add(new TextRun { Text = Resources.Strings.loy() });
                    break;
                }
                // Span covers Bold, Italic, Underline and Hyperlink; their content is flattened
                // into runs. Inline types not matched here are dropped.
                case Span span: {
                    AppendInlines(span.Inlines, runs);
                    break;
                }
            }
        }
    }

    /// <summary>Underline if the element or any inline ancestor carries an underline decoration.</summary>
    private static bool IsUnderlined(Inline inline) {
        // Ancestor inlines are walked because a Span's underline applies to the runs inside it.
        for (DependencyObject? current = inline; current is Inline element; current = element.Parent) {
            if (element.TextDecorations is not null && element.TextDecorations.Any<TextDecoration>(decoration => decoration.Location == TextDecorationLocation.Underline)) {
                return true;
            }
        }
        return false;
    }

    /// <summary>Text colour of a run: the nearest locally set foreground up to the enclosing block; the default text colour counts as none.</summary>
    private static string? GetRunColor(Run run) {
        // The nearest local foreground wins, and a match on the default text colour ends the
        // search with null.
        for (DependencyObject? current = run; current is TextElement element; current = element.Parent) {
            if (GetLocalColor(element, TextElement.ForegroundProperty) is string color) {
                if (!string.Equals(color, Resources.Strings.ofy(), System.StringComparison.OrdinalIgnoreCase)) {
                    return color;
                }
                return null;
            }
            // The enclosing block's own colour is still read, since the check comes first; cell
            // and document colours above it are not.
            if (element is Block) {
                break;
            }
        }
        return null;
    }

    /// <summary>Hex of a locally set solid brush, mapped back through the active theme palette; <c>null</c> when none is set.</summary>
    private static string? GetLocalColor(DependencyObject element, DependencyProperty property) {
        if (element.ReadLocalValue(property) is not SolidColorBrush brush) {
            return null;
        }
        // Only red, green and blue are used; alpha is dropped.
        string hex = Resources.Strings.lzm() + brush.Color.R.ToString(Resources.Strings.lzn()) + brush.Color.G.ToString(Resources.Strings.lzn()) + brush.Color.B.ToString(Resources.Strings.lzn());
        var palette = GetPalette(element);
        if (palette is not null) {
            // Colours the palette added for display only read back as no colour, so they are not
            // saved.
            if (property == TextElement.ForegroundProperty && palette.DisplayOnlyFg.Contains(hex)) {
                return null;
            }
            // Theme colours map back to model colours; a colour not in the map is returned
            // unchanged, as it is outside a themed document.
            Dictionary<string, string> dictionary = ((property == TextElement.BackgroundProperty) ? palette.BgBack : palette.FgBack);
            if (dictionary.TryGetValue(hex, out var original)) {
                return original;
            }
        }
        return hex;
    }

    /// <summary>Marks the document for dark-mode colour conversion and applies the dark palette when enabled.</summary>
    public static void SetDarkMode(FlowDocument document, bool enabled) {
        document.SetValue(IsDarkModeProperty, enabled);
        // Disabling only clears the flag; brushes already remapped are not restored.
        if (enabled) {
            ApplyDarkPalette(document);
        }
    }

    /// <summary>Marks the document for the light theme and applies the light palette.</summary>
    public static void ApplyLightTheme(FlowDocument document) {
        // This flag is never cleared here and overrides dark mode in GetPalette.
        document.SetValue(IsLightThemeProperty, true);
        ApplyLightPalette(document);
    }

    /// <summary>
    /// Searches up the logical tree for the owning <see cref="FlowDocument"/> and returns the palette its flags select:
    /// light theme first, then dark mode. <c>null</c> outside a flow document or when neither flag is set.
    /// </summary>
    private static ThemePalette? GetPalette(DependencyObject element) {
        DependencyObject? parent = element;
        while (parent != null) {
            if (parent is FlowDocument flowDocument) {
                // Light theme is checked first, so it wins when both flags are set.
                if ((bool)flowDocument.GetValue(IsLightThemeProperty)) {
                    return LightPalette;
                }
                if (!(bool)flowDocument.GetValue(IsDarkModeProperty))
                    return null;
                return DarkPalette;
            }
            parent = LogicalTreeHelper.GetParent(parent);
        }
        return null;
    }

    public static void ApplyDarkPalette(DependencyObject root) {
        ApplyPalette(root, DarkPalette);
    }

    public static void ApplyLightPalette(DependencyObject root) {
        ApplyPalette(root, LightPalette);
    }

    /// <summary>Maps background and foreground colours, table and cell borders, and cell text and border colours by cell fill.</summary>
    private static void ApplyPalette(DependencyObject root, ThemePalette palette) {
        // Only local values are remapped, since ReadLocalValue ignores inherited and styled
        // values.
        foreach (DependencyObject element in GetLogicalDescendants(root)) {
            RemapColors(element, TextElement.BackgroundProperty, palette.BackgroundMap);
            RemapColors(element, TextElement.ForegroundProperty, palette.ForegroundMap);
            DependencyProperty? borderProperty = element switch {
                Table => Block.BorderBrushProperty,
                TableCell => TableCell.BorderBrushProperty,
                _ => null
            };
            // Only locally set border brushes are replaced; inherited ones stay.
            if (borderProperty != null && element.ReadLocalValue(borderProperty) is Brush) {
                element.SetValue(borderProperty, palette.Border);
            }
            // This runs after the remap above, so the fill is already a theme colour; keys of
            // CellFgByBg and CellBorderByBg are values of BackgroundMap.
            if (element is TableCell && element.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush { } background) {
                string hex = ToHexColor(background);
                // Text colour from the fill is set only when the cell has none of its own. Every
                // such colour is listed in DisplayOnlyFg, so GetLocalColor leaves it out of the
                // model.
                if (element.ReadLocalValue(TextElement.ForegroundProperty) == DependencyProperty.UnsetValue && palette.CellFgByBg.TryGetValue(hex, out string? foreground)) {
                    element.SetValue(TextElement.ForegroundProperty, ParseBrush(foreground));
                }
                if (palette.CellBorderByBg.TryGetValue(hex, out Brush? brush)) {
                    element.SetValue(TableCell.BorderBrushProperty, brush);
                    // A uniform border replaces the right and bottom border set by CreateCell.
                    element.SetValue(TableCell.BorderThicknessProperty, new Thickness(1));
                }
            }
        }
    }

    /// <summary>
    /// Only the three fills StyleCell sets count as highlighted.
    /// </summary>
    public static bool IsHighlightedCell(TableCell cell) {
        bool flag;
        if (!(cell.ReadLocalValue(TextElement.BackgroundProperty) is SolidColorBrush solidColorBrush))
            flag = false;
        else
            flag = (Resources.Strings.lzm() + solidColorBrush.Color.R.ToString(Resources.Strings.lzn()) + solidColorBrush.Color.G.ToString(Resources.Strings.lzn()) + solidColorBrush.Color.B.ToString(Resources.Strings.lzn())).ToUpperInvariant() switch {
                var upper_str when upper_str == Resources.Strings.qmy() || upper_str == Resources.Strings.qmz() || upper_str == Resources.Strings.qna() => true,
                _ => false,
            };
        return flag;
    }

    /// <summary>Sets a cell's fill and border for the plain, alternate or emphasized style.</summary>
    public static void StyleCell(TableCell cell, bool alternate, bool emphasized) {
        Brush brush;
        string str;
        if (emphasized) {
            brush = EmphasizedCellBorderBrush;
            str = Resources.Strings.qna();
        } else if (!alternate) {
            brush = PlainCellBorderBrush;
            str = Resources.Strings.qmy();
        } else {
            brush = AlternateCellBorderBrush;
            str = Resources.Strings.qmz();
        }
        // The fill is replaced only when it differs, avoiding needless property changes.
        if (cell.ReadLocalValue(TextElement.BackgroundProperty) is not SolidColorBrush { } solidColorBrush || (Resources.Strings.lzm() + solidColorBrush.Color.R.ToString(Resources.Strings.lzn()) + solidColorBrush.Color.G.ToString(Resources.Strings.lzn()) + solidColorBrush.Color.B.ToString(Resources.Strings.lzn()) != str)) {
            cell.SetValue(TextElement.BackgroundProperty, ParseBrush(str));
        }
        if (!ReferenceEquals(cell.BorderBrush, brush)) {
            cell.BorderBrush = brush;
        }
        // Thickness is always set; emphasized cells get 2, others 1.
        cell.BorderThickness = new Thickness(emphasized ? 2 : 1);
    }

    /// <summary>The element itself followed by all its logical descendants, depth first.</summary>
    private static IEnumerable<DependencyObject> GetLogicalDescendants(DependencyObject root) {
        // The root comes first; children that are not dependency objects, such as strings, are
        // skipped.
        yield return root;
        foreach (DependencyObject child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>()) {
            foreach (DependencyObject descendant in GetLogicalDescendants(child)) {
                yield return descendant;
            }
        }
    }

    /// <summary>Parses a colour string into a brush; <c>null</c> when empty or invalid.</summary>
    public static Brush? ParseBrush(string? text) {
        if (string.IsNullOrWhiteSpace(text)) {
            return null;
        }
        // Any conversion failure yields null rather than an exception.
        try {
            return BrushParser.ConvertFromString(text) as Brush;
        } catch {
            return null;
        }
    }

    /// <summary>Table width percent (20–100; default 100).</summary>
    public static int GetWidthPercent(Table table) => (int)table.GetValue(WidthPercentProperty);

    public static void SetWidthPercent(Table table, int percent) {
        // Values are clamped to 20–100; 150 becomes 100 and 5 becomes 20.
        table.SetValue(WidthPercentProperty, Math.Clamp(percent, 20, 100));
    }

    /// <summary>Sets each table's right margin to the share of <paramref name="availableWidth"/> its width percent leaves free.</summary>
    public static void ApplyTableIndent(FlowDocument document, double availableWidth) {
        // A width of zero or less, as before layout, leaves margins unchanged.
        if (availableWidth <= 0) {
            return;
        }
        // Only top-level tables are indented; tables inside sections, lists or cells are not.
        foreach (Table table in document.Blocks.OfType<Table>()) {
            int percent = GetWidthPercent(table);
            // Example: width 800 at 75 percent leaves a right margin of 200; top and bottom stay 4
            // as in CreateBaseTable.
            double num = percent >= 100 ? 0d : Math.Max(0d, availableWidth * (100 - percent) / 100d);
            table.Margin = new Thickness(0, 4, num, 4);
        }
    }

    public static int GetValueColumn(Table table) => (int)table.GetValue(ValueColumnProperty);

    /// <summary>
    /// Replaces the blocks of a <see cref="FlowDocument"/> with those of <paramref name="doc"/>, ending with an empty
    /// paragraph when the document is empty or ends in a table.
    /// </summary>
    public static void FillFromModel(FlowDocument document, ReportDocument? doc) {
        document.Blocks.Clear();
        if (doc != null) {
            foreach (ReportBlock block in doc.Blocks) {
                document.Blocks.Add(CreateBlock(block));
            }
        }
        if (document.Blocks.Count == 0 || document.Blocks.LastBlock is Table) {
            document.Blocks.Add(new Paragraph());
        }
    }

    /// <summary>Converts a model block to a WPF block.</summary>
    public static Block CreateBlock(ReportBlock block) {
        return block.IsTable ? CreateTable(block) : CreateParagraph(block);
    }

    /// <summary>Converts a model paragraph to a WPF <see cref="Paragraph"/>.</summary>
    public static Paragraph CreateParagraph(ReportBlock block) {
        var paragraph = new Paragraph {
            Margin = new Thickness(0d)
        };
        foreach (TextRun textRun in block.Runs ?? []) {
            // Each line break in a run's text becomes a LineBreak. Empty segments add no Run, so
            // "a\n\nb" gives Run, LineBreak, LineBreak, Run.
            string[] lines = textRun.Text.Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                if (i > 0) {
                    paragraph.Inlines.Add(new LineBreak());
                }
                if (lines[i].Length != 0) {
                    var run = new Run(lines[i]);
                    if (textRun.B) {
                        run.FontWeight = FontWeights.Bold;
                    }
                    if (textRun.I) {
                        run.FontStyle = FontStyles.Italic;
                    }
                    if (textRun.U) {
                        run.TextDecorations = TextDecorations.Underline;
                    }
                    // Colours that fail to parse leave the run uncoloured.
                    Brush? foreground = ParseBrush(textRun.Color);
                    if (foreground is not null) {
                        run.Foreground = foreground;
                    }
                    Brush? background = ParseBrush(textRun.Bg);
                    if (background is not null) {
                        run.Background = background;
                    }
                    paragraph.Inlines.Add(run);
                }
            }
        }
        return paragraph;
    }

    /// <summary>Builds a WPF <see cref="Table"/> from a table block; hidden rows and columns are kept in the table's layout.</summary>
    public static Table CreateTable(ReportBlock block) {
        var rows = block.Rows ?? [];
        // The column count is the widest row's total span, at least 1. Example: rows with spans
        // [1, 2] and [1, 1, 1, 1] give 4.
        int columnCount = Math.Max(1, ((rows.Count == 0) ? 1 : rows.Max(row => row.Sum(_ => Math.Max(1, _.Span)))));
        // Only body rows inside the row range can be hidden; header rows and out-of-range indices
        // are ignored.
        HashSet<int> hiddenRows = ((block.HiddenRows?.Where(_ => _ >= block.HeaderRows && _ < rows.Count).ToHashSet<int>()) ?? []);

        var hiddenColumns = ((block.HiddenCols?.Where(_ => _ >= 0 && _ < columnCount).ToHashSet<int>()) ?? []);

        // When every column would be hidden, none is, so the table keeps at least one column.
        if (hiddenColumns.Count >= columnCount) {
            hiddenColumns.Clear();
        }
        var table = CreateBaseTable();
        if (block.HideEmptyRows) {
            table.SetValue(ValueColumnProperty, Math.Max(1, block.ValueCol));
        }
        int widthPercent = block.WidthPercent;
        if (widthPercent > 0 && widthPercent < 100) {
            SetWidthPercent(table, block.WidthPercent);
        }
        for (int column = 0; column < columnCount; column++) {
            if (!hiddenColumns.Contains(column)) {
                double num = ((block.ColWidths != null && column < block.ColWidths.Count && block.ColWidths[column] > 0d) ? block.ColWidths[column] : 1d);
                table.Columns.Add(new TableColumn {
                    Width = new GridLength(num, GridUnitType.Star)
                });
            }
        }
        TableLayout? layout;

        // A layout exists exactly when something is hidden, so a hidden row always finds a
        // non-null layout below.
        if (hiddenRows.Count <= 0 && hiddenColumns.Count <= 0) {
            layout = null;
        } else {
            // The full-grid widths are copied so ToTableBlock can restore widths of hidden
            // columns.
            layout = new TableLayout {
                ColumnCount = columnCount,
                HiddenColumns = [.. hiddenColumns.OrderBy<int, int>(_ => _)],
                ColumnWidths = block.ColWidths?.ToList<double>()
            };
        }
        var tableRowGroup = new TableRowGroup();
        table.RowGroups.Add(tableRowGroup);
        // The last visible row is the anchor for the hidden rows that follow; hidden rows before
        // any visible row get null.
        TableRow? previousRow = null;
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++) {
            var cells = rows[rowIndex].ToList<TableCell2>();
            // Short rows are padded with empty cells up to the column count; rows that span more
            // are not trimmed.
            for (int k = cells.Sum(_ => Math.Max(1, _.Span)); k < columnCount; k++) {
                cells.Add(new TableCell2 {
                    Paras = { ReportBlock.jka(Resources.Strings.lkn(), false) }
                });
            }
            // Hidden rows are kept only on the layout and never enter the table.
            if (hiddenRows.Contains(rowIndex)) {
                layout!.PendingRows.Add(new PendingRow(previousRow, cells));
            } else {
                var tableRow = new TableRow();
                if (rowIndex < block.HeaderRows) {
                    MarkAsHeaderRow(tableRow);
                }
                // Placements are recorded only with hidden columns, for ExpandHiddenColumns to
                // read back.
                var placements = hiddenColumns.Count > 0 ? new RowPlacements() : null;
                foreach ((var cell, var column, var hide, var span) in PlaceCells(cells, hiddenColumns)) {
                    if (hide) {
                        // A cell whose columns are all hidden gets no table cell; it is kept for
                        // the round trip.
                        placements?.ExtraPlacements.Add((column, cell));
                        continue;
                    }
                    var gridTableCell = CreateCell();
                    if (span > 1) {
                        gridTableCell.ColumnSpan = span;
                    }
                    if (ParseBrush(cell.Bg) is { } brush) {
                        gridTableCell.Background = brush;
                    }
                    if (ParseBrush(cell.Fg) is { } brush2) {
                        gridTableCell.Foreground = brush2;
                    }
                    // CreateCell starts with one paragraph, which is removed so content does not
                    // gain a leading empty line.
                    gridTableCell.Blocks.Clear();
                    foreach (var para in cell.Paras) {
                        gridTableCell.Blocks.Add(CreateParagraph(para));
                    }
                    if (gridTableCell.Blocks.Count == 0) {
                        gridTableCell.Blocks.Add(new Paragraph {
                            Margin = new Thickness(0d)
                        });
                    }
                    tableRow.Cells.Add(gridTableCell);
                    placements?.ColumnIndices.Add(column);
                    // The model span is stored, not the visible span, so the grid span comes back
                    // on read.
                    placements?.Spans.Add(Math.Max(1, cell.Span));
                }
                if (placements != null) {
                    tableRow.SetValue(RowPlacementsProperty, placements);
                }
                tableRowGroup.Rows.Add(tableRow);
                previousRow = tableRow;
            }
        }
        if (layout != null) {
            table.SetValue(TableLayoutProperty, layout);
        }
        return table;
    }

    /// <summary>Yields each cell with its starting grid column, whether all its columns are hidden, and the number of visible columns it spans.</summary>
    public static IEnumerable<(TableCell2 Cell, int Col, bool Hide, int Span)> PlaceCells(List<TableCell2> cells, HashSet<int> hiddenColumns) {
        // Spans are counted over the full grid; the yielded span counts only visible columns.
        // Example: with column 1 hidden, spans [2, 1] yield (0, visible 1) and (2, visible 1); a
        // span-1 cell at column 1 is hidden.
        int column = 0;
        foreach (var cell in cells) {
            int span = Math.Max(1, cell.Span);
            int visible = Enumerable.Range(column, span).Count(_ => !hiddenColumns.Contains(_));
            yield return (cell, column, visible == 0, visible);
            column += span;
        }
    }

    /// <summary>Hidden row and column information stored on a table (<c>null</c> when it has none).</summary>
    public static TableLayout? GetTableLayout(Table table) => table.GetValue(TableLayoutProperty) as TableLayout;

    /// <summary>True if <paramref name="table"/> has hidden columns.</summary>
    public static bool HasHiddenColumns(Table table) {
        var layout = GetTableLayout(table);
        if (layout?.HiddenColumns is { } hidden) {
            return hidden.Count > 0;
        }
        return false;
    }

    /// <summary>An empty framed table without cell spacing.</summary>
    public static Table CreateBaseTable() {
        // The table draws only top and left borders and cells draw right and bottom, so lines are
        // never doubled; zero cell spacing lets them meet.
        return new Table {
            CellSpacing = 0d,
            BorderBrush = TableBorderBrush,
            BorderThickness = new Thickness(1d, 1d, 0d, 0d),
            Margin = new Thickness(0d, 4d, 0d, 4d)
        };
    }

    /// <summary>Cell with right/bottom border so neighbouring cells form a visible grid.</summary>
    public static TableCell CreateCell() {
        return new TableCell(new Paragraph {
            Margin = new Thickness(0d)
        }) {
            BorderBrush = TableBorderBrush,
            BorderThickness = new Thickness(0d, 0d, 1d, 1d),
            Padding = new Thickness(5d, 2d, 5d, 2d)
        };
    }

    /// <summary>Shaded semi-bold header row.</summary>
    public static void MarkAsHeaderRow(TableRow row) {
        // ToTableBlock counts header rows by this tag.
        row.Tag = HeaderRowTag;
        row.Background = HeaderRowBrush;
        row.FontWeight = FontWeights.SemiBold;
    }

    /// <summary>Builds an empty table of the given size.</summary>
    public static Table CreateGridTable(int rows, int cols, bool headerRow) {
        var table = CreateBaseTable();
        for (int i = 0; i < cols; i++) {
            table.Columns.Add(new TableColumn {
                Width = new GridLength(1d, GridUnitType.Star)
            });
        }
        var tableRowGroup = new TableRowGroup();
        table.RowGroups.Add(tableRowGroup);
        for (int j = 0; j < rows; j++) {
            var tableRow = new TableRow();
            if (headerRow && j == 0) {
                MarkAsHeaderRow(tableRow);
            }
            for (int k = 0; k < cols; k++) {
                tableRow.Cells.Add(CreateCell());
            }
            tableRowGroup.Rows.Add(tableRow);
        }
        return table;
    }

    /// <summary>Plain-text rendering of a document.</summary>
    public static string ToPlainText(ReportDocument? doc) {
        if (doc is null) {
            return Resources.Strings.lkn();
        }
        var stringBuilder = new StringBuilder();
        foreach (ReportBlock block in doc.Blocks) {
            if (block.IsTable) {
                stringBuilder.AppendLine(ToMarkdownTable(block));
            } else {
                stringBuilder.AppendLine(block.PlainText);
            }
        }
        // TrimEnd removes the final line break.
        return stringBuilder.ToString().TrimEnd();
    }

    /// <summary>Aligned plain-text rendering of a table block. Hidden empty rows are skipped; a merged group row is
    /// shown only when a row below it is visible or empty rows are not hidden. Columns are padded to their width (at most 40),
    /// the last column is not padded, and a dash line follows the header rows.</summary>
    public static string ToMarkdownTable(ReportBlock block) {
        var model = block.jka();
        var rows = model.Rows ?? [];
        if (rows.Count == 0) {
            return Resources.Strings.lkn();
        }
        // Line breaks inside a cell are replaced and the text trimmed, so each cell prints on one
        // line.
        var texts = rows.Select(row => row.Select(_ => _.Text.Replace(Resources.Strings.loy(), Resources.Strings.mdt()).Trim()).ToList()).ToList();
        // The column count comes from non-merged rows only; with none it is 1.
        int num = rows.Where(row => !IsMergedRow(row)).Select(row => row.Count).DefaultIfEmpty(1).Max();
        var numArray = new int[num];
        for (int i = 0; i < texts.Count; i++) {
            if (!IsMergedRow(rows[i]) && !IsHiddenRow(i)) {
                for (int j = 0; j < texts[i].Count && j < num; j++) {
                    // Widths come from printed non-merged rows and are capped at 40; longer text
                    // is not cut and pushes later columns right. Example: cells of widths 3 and 55
                    // in one column give 40.
                    numArray[j] = Math.Min(40, Math.Max(numArray[j], GetDisplayWidth(texts[i][j])));
                }
            }
        }
        var stringBuilder = new StringBuilder();
        for (int k = 0; k < texts.Count; k++) {
            // A merged row is a group heading. It prints when any row up to the next heading is
            // visible, or when empty rows are not hidden; a heading with no rows under it is
            // dropped while hiding is on.
            if (IsMergedRow(rows[k])) {
                int m = k + 1;
                bool t = false;
                while (m < texts.Count && !IsMergedRow(rows[m])) {
                    t |= !IsHiddenRow(m);
                    m++;
                }
                if (t || !model.HideEmptyRows) {
                    stringBuilder.AppendLine(Resources.Strings.qdt() + texts[k][0] + Resources.Strings.qdu());
                }
            } else if (!IsHiddenRow(k)) {
                var list = texts[k];
                var list2 = new List<string>();
                for (int n = 0; n < num; n++) {
                    string text = ((n < list.Count) ? list[n] : Resources.Strings.lkn());
                    // The last column is not padded, so lines carry no trailing spaces.
                    list2.Add((n == num - 1) ? text : (text + new string(' ', Math.Max(0, numArray[n] - GetDisplayWidth(text)))));
                }
                stringBuilder.AppendLine(string.Join(Resources.Strings.qnb(), list2).TrimEnd());
                // The dash line follows the last header row, unless that row is merged; an empty
                // column still gets one dash.
                if (k == model.HeaderRows - 1) {
                    stringBuilder.AppendLine(string.Join(Resources.Strings.qnc(), numArray.Select<int, string>(_ => new string('-', Math.Max(1, _)))));
                }
            }
        }
        return stringBuilder.ToString().TrimEnd();

        // Only body rows with more than one cell can hide, and only when the value cell is missing
        // or blank.
        bool IsHiddenRow(int index) => model.HideEmptyRows && index >= model.HeaderRows && !IsMergedRow(rows[index]) && texts[index].Count > 1 && (model.ValueCol >= texts[index].Count || string.IsNullOrWhiteSpace(texts[index][model.ValueCol]));
    }

    /// <summary>Approximate monospaced width of <paramref name="text"/> (East Asian wide characters count as 2, everything else 1).</summary>
    private static int GetDisplayWidth(string text) {
        // Counts UTF-16 code units, so a surrogate pair counts 2. Example: two Latin letters and
        // one Hangul syllable give 4.
        return text.Sum(ch => (ch < '\u1100' || ch > '\u115F') && (ch < '\u2E80' || ch > '\uA4CF') && (ch < '\uAC00' || ch > '\uD7A3') && (ch < '\uF900' || ch > '\uFAFF') && (ch < '\uFF00' || ch > '\uFF60') ? 1 : 2);
    }

    /// <summary>
    /// These brushes must stay declared above the palettes, since static fields initialise in
    /// textual order and LightPalette reads PlainCellBorderBrush. Frozen brushes can be shared by
    /// every element and compared by reference, as StyleCell does.
    /// </summary>
    public static readonly Brush TableBorderBrush = CreateFrozenBrush(Color.FromRgb(0x3a, 0x4a, 0x62));

    public static readonly Brush HeaderRowBrush = CreateFrozenBrush(Color.FromRgb(0x1f, 0x2c, 0x40));

    /// <summary>Border of a plain styled cell.</summary>
    private static readonly Brush PlainCellBorderBrush = CreateFrozenBrush(Color.FromRgb(0x4a, 0x63, 0x90));

    /// <summary>Border of an alternate styled cell.</summary>
    private static readonly Brush AlternateCellBorderBrush = CreateFrozenBrush(Color.FromRgb(0x3d, 0x7a, 0xe8));

    /// <summary>Border of an emphasized styled cell.</summary>
    private static readonly Brush EmphasizedCellBorderBrush = CreateFrozenBrush(Color.FromRgb(0x9c, 0xc0, 0xff));

    /// <summary>Colour mapping for dark mode.</summary>
    private static readonly ThemePalette DarkPalette = new ThemePalette {
        BackgroundMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.obq()] = Resources.Strings.olx(), [Resources.Strings.psc()] = Resources.Strings.qnd(), [Resources.Strings.psb()] = Resources.Strings.qne(), [Resources.Strings.psd()] = Resources.Strings.qnf(), [Resources.Strings.nvp()] = Resources.Strings.qng(), [Resources.Strings.nvq()] = Resources.Strings.qnh(), [Resources.Strings.qni()] = Resources.Strings.qnj() },
        ForegroundMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.ofy()] = Resources.Strings.qnk(), [Resources.Strings.olx()] = Resources.Strings.qnl(), [Resources.Strings.qnm()] = Resources.Strings.qnn(), [Resources.Strings.nvn()] = Resources.Strings.qno(), [Resources.Strings.lzl()] = Resources.Strings.qnp(), [Resources.Strings.nvk()] = Resources.Strings.qnq(), [Resources.Strings.nvo()] = Resources.Strings.qnr() },
        Border = CreateFrozenBrush(Color.FromRgb(0xa0, 0xaa, 0xb8)),
        DisplayOnlyFg = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { Resources.Strings.qns() },
        CellFgByBg = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.qnd()] = Resources.Strings.qns(), [Resources.Strings.qnf()] = Resources.Strings.qns() }
    };

    /// <summary>Colour mapping for the light theme.</summary>
    private static readonly ThemePalette LightPalette = new ThemePalette {
        BackgroundMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.obq()] = Resources.Strings.qmy(), [Resources.Strings.psc()] = Resources.Strings.qnt(), [Resources.Strings.psb()] = Resources.Strings.qnu(), [Resources.Strings.psd()] = Resources.Strings.qnv(), [Resources.Strings.qni()] = Resources.Strings.qnw() },
        ForegroundMap = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.obr()] = Resources.Strings.qnx() },
        Border = CreateFrozenBrush(Color.FromRgb(0x24, 0x30, 0x44)),
        DisplayOnlyFg = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase) { Resources.Strings.qns(), Resources.Strings.qny(), Resources.Strings.qnz(), Resources.Strings.qoa(), Resources.Strings.qob() },
        CellFgByBg = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.qnu()] = Resources.Strings.qny(), [Resources.Strings.qnv()] = Resources.Strings.qnz() },
        CellBorderByBg = new Dictionary<string, Brush>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.qmy()] = PlainCellBorderBrush },
        ExtraBgBack = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) { [Resources.Strings.qmz()] = Resources.Strings.obq(), [Resources.Strings.qna()] = Resources.Strings.obq() }
    };

    /// <summary>Flag: the document uses dark-mode colour conversion.</summary>
    public static readonly DependencyProperty IsDarkModeProperty = DependencyProperty.RegisterAttached(Resources.Strings.qoc(), typeof(bool), typeof(FlowDocumentConverter), new PropertyMetadata(false));

    /// <summary>Flag: the document uses the light theme mapping. Takes precedence over dark mode.</summary>
    public static readonly DependencyProperty IsLightThemeProperty = DependencyProperty.RegisterAttached(Resources.Strings.qod(), typeof(bool), typeof(FlowDocumentConverter), new PropertyMetadata(false));

    /// <summary>Shared converter for colour strings.</summary>
    private static readonly BrushConverter BrushParser = new BrushConverter();

    /// <summary>Table width percent (default 100).</summary>
    public static readonly DependencyProperty WidthPercentProperty = DependencyProperty.RegisterAttached(Resources.Strings.qoe(), typeof(int), typeof(FlowDocumentConverter), new PropertyMetadata(100));

    /// <summary>Tag marking a header row.</summary>
    public static readonly object HeaderRowTag = Resources.Strings.qof();

    /// <summary>Value column used to hide empty rows (-1 when rows are not hidden).</summary>
    public static readonly DependencyProperty ValueColumnProperty = DependencyProperty.RegisterAttached(Resources.Strings.qog(), typeof(int), typeof(FlowDocumentConverter), new PropertyMetadata(-1));

    /// <summary>Hidden row and column information of a table (see <see cref="TableLayout"/>).</summary>
    private static readonly DependencyProperty TableLayoutProperty = DependencyProperty.RegisterAttached(Resources.Strings.qoh(), typeof(TableLayout), typeof(FlowDocumentConverter), new PropertyMetadata(null));

    /// <summary>Grid placement of a row's cells (see <see cref="RowPlacements"/>).</summary>
    private static readonly DependencyProperty RowPlacementsProperty = DependencyProperty.RegisterAttached(Resources.Strings.qoi(), typeof(RowPlacements), typeof(FlowDocumentConverter), new PropertyMetadata(null));

    /// <summary>Formats a brush colour as hex.</summary>
    internal static string ToHexColor(SolidColorBrush brush) {
        return Resources.Strings.lzm() + brush.Color.R.ToString(Resources.Strings.lzn()) + brush.Color.G.ToString(Resources.Strings.lzn()) + brush.Color.B.ToString(Resources.Strings.lzn());
    }

    /// <summary>Replaces a locally set solid brush with the one <paramref name="map"/> gives for its colour.</summary>
    internal static void RemapColors(DependencyObject element, DependencyProperty property, Dictionary<string, string> map) {
        if (element.ReadLocalValue(property) is SolidColorBrush { } solidColorBrush && map.TryGetValue(ToHexColor(solidColorBrush), out string? str)) {
            Brush? brush = ParseBrush(str);
            if (brush is not null) {
                element.SetValue(property, brush);
            }
        }
    }

    internal static bool IsMergedRow(List<TableCell2> row) {
        // A merged row has exactly one cell spanning more than one column.
        return row.Count == 1 && row[0].Span > 1;
    }

    /// <summary>Per-theme colour maps; reverse maps are derived on first use.</summary>
    private sealed class ThemePalette {
        public required Dictionary<string, string> BackgroundMap { get; init; }

        public required Dictionary<string, string> ForegroundMap { get; init; }

        /// <summary>Derived from <see cref="BackgroundMap"/> (reversed) and <see cref="ExtraBgBack"/>.</summary>
        public Dictionary<string, string> BgBack => field ??= BackgroundMap.Select(_ => (_.Value, _.Key)).Concat(ExtraBgBack.Select(_ => (_.Key, _.Value))).ToDictionary(_ => _.Item1, _ => _.Item2, System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Additional background colours mapped back to a model colour.</summary>
        public Dictionary<string, string> ExtraBgBack { get; init; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Derived from <see cref="ForegroundMap"/> (reversed).</summary>
        public Dictionary<string, string> FgBack => field ??= ForegroundMap.ToDictionary(_ => _.Value, _ => _.Key, System.StringComparer.OrdinalIgnoreCase);

        public required Brush Border { get; init; }

        /// <summary>Foreground colours used only for display; not read back into the model.</summary>
        public HashSet<string> DisplayOnlyFg { get; init; } = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Cell background hex → text colour, used when the cell sets no text colour of its own.</summary>
        public Dictionary<string, string> CellFgByBg { get; init; } = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

        /// <summary>Cell background hex → border brush.</summary>
        public Dictionary<string, Brush> CellBorderByBg { get; init; } = new Dictionary<string, Brush>(System.StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A hidden row's cells, placed after <see cref="Anchor"/> (or before all rows when it is <c>null</c>).</summary>
    public sealed record PendingRow(TableRow? Anchor, List<TableCell2> Cells);

    /// <summary>Hidden row and column information of a table built from a model.</summary>
    public sealed class TableLayout {
        /// <summary>Full grid size (visible and hidden columns).</summary>
        public int ColumnCount;

        /// <summary>0-based hidden column indices.</summary>
        public List<int> HiddenColumns = new List<int>();

        /// <summary>Stored column widths over all columns.</summary>
        public List<double>? ColumnWidths;

        /// <summary>Hidden rows, in order.</summary>
        public List<PendingRow> PendingRows = new List<PendingRow>();
    }

    /// <summary>Grid placement of a row's visible cells and the cells that fall entirely into hidden columns.</summary>
    public sealed class RowPlacements {
        /// <summary>Starting grid column of each visible cell.</summary>
        public List<int> ColumnIndices = new List<int>();

        /// <summary>Model span of each visible cell.</summary>
        public List<int> Spans = new List<int>();

        /// <summary>Cells hidden by <see cref="PlaceCells"/>, with their grid column.</summary>
        public List<(int, TableCell2)> ExtraPlacements = new List<(int, TableCell2)>();
    }
}
}

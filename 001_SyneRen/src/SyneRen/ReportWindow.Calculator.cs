/*
 * Turns a ReportWindow into a calculator, either on its own or as a child window opened from the
 * main report window. InitializeCalculator hides the report-only controls and loads a calculation
 * template. OpenCalculatorWindow creates the child, restores its state from savedState when it
 * opens and saves it back when it closes. The child's BuildReport turns its calculated tables into
 * a Document and raises PasteRequested, which the owner routes to PasteDocument to insert the
 * blocks at its caret. The rest edits which rows and columns of a calculated table are hidden, and
 * copies a selection that includes tables to the clipboard as plain text, HTML and RTF.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using Preferences;
using Resources;
using SyneRen.Services;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    private bool isCalculatorMode;
    /// <summary>
    /// Backing delegate for PasteRequested; BuildReport invokes it directly and treats null as
    /// having no receiver.
    /// </summary>
    private Action<Document>? pasteHandlers;
    /// <summary>
    /// The single open calculator child window; it is set when the child opens and cleared when it
    /// closes, so repeat clicks only activate it.
    /// </summary>
    private ReportWindow? calculatorWindow;
    /// <summary>
    /// Snapshot of the child's document, calculation, template and dirty flag, taken when the child
    /// closes and reapplied when it next opens.
    /// </summary>
    private CalcRequest? savedState;
    private Table? resizingTable;
    private RichTextBox? editor;
    private bool isInitializing;
    private readonly DispatcherTimer refreshTimer;
    private Action? bannerAction;
    private string? calcText;
    private bool isDirtyFlag;
    private Action? contentEditedHandlers;
    private Action? saveHandlers;
    private Action? printHandlers;
    private Action? clearRequested;
    private Action? refreshHandlers;
    private Action? settingsChangedHandlers;
    private string? currentColor;
    private bool IsComposing;
    private const string OptionArrowKey = "option-arrow";
    /// <summary>
    /// Stays null while a built-in template is loaded, so only user templates are kept as current.
    /// </summary>
    private ReportTemplate? currentTemplate;

    internal TextBlock TitleLabel;
    internal TextBlock PatientLabel;
    internal TextBlock StudyLabel;
    internal StackPanel HeaderPanel;
    internal TextBlock FooterBlock;
    internal Border BannerBorder;
    internal TextBlock BannerText;
    internal StackPanel FooterPanel;
    internal TextBox ReportCreatorBox;
    internal Button TemplateMenuButton;
    internal Border TemplateNameBorder;
    internal Button BoldButton;
    internal Button ItalicButton;
    internal Button UnderlineButton;
    internal Button ColorButton;
    internal Border ColorIndicator;
    internal Border ContentBorder;
    internal Button InsertButton;
    internal Button ContextMenuButton;
    internal Border ButtonBorder;
    internal Button CalculatorButton;
    internal Button PreviewButton;
    internal TextBlock StatusText;
    internal Button PrintButton;
    internal Button ExportTextButton;
    internal Button ClearAllButton;
    internal Button SaveReportButton;
    internal Button SendToReportButton;
    internal Grid MainGrid;
    internal RowDefinition TopRowDefinition;
    internal TextBlock FindingsLabel;
    internal RichTextBox FindingsEditor;
    internal GridSplitter ContentSplitter;
    internal DockPanel EditorDock;
    internal RichTextBox ImpressionEditor;

    public bool IsCalculator
    {
        get => isCalculatorMode;
        private set => isCalculatorMode = value;
    }

    /// <summary>
    /// Explicit accessors keep the delegate in pasteHandlers, which lets BuildReport check for null
    /// and invoke it.
    /// </summary>
    public event Action<Document>? PasteRequested
    {
        add => pasteHandlers += value;
        remove => pasteHandlers -= value;
    }

    public string StudyDate
    {
        get => studyDateText;
        set => studyDateText = value;
    }

    /// <summary>
    /// In calculator mode only templates with a Calc qualify; otherwise only those without one.
    /// </summary>
    private bool MatchesCalculatorMode(ReportTemplate template) =>
        IsCalculator ? template.Calc != null : template.Calc == null;

    /// <summary>
    /// Switching to calculator mode only goes one way: it sets IsCalculator, hides formatting,
    /// saving and printing controls, and shows Preview and Send instead.
    /// </summary>
    private void InitializeCalculator()
    {
        IsCalculator = true;
        Title = Localizer.Choose("计算器", "Calculator");
        TitleLabel.Text = Localizer.Choose("计算器", "Calculator");
        HeaderPanel.Visibility = Visibility.Collapsed;
        PatientLabel.Text = Localizer.Choose("数量计算", "Quantity");
        StudyLabel.Text = Localizer.Choose("结果计算", "Result");
        ButtonBorder.Visibility = Visibility.Collapsed;
        CalculatorButton.Visibility = Visibility.Collapsed;
        PreviewButton.Visibility = Visibility.Visible;
        // These formatting and template controls have no role in calculator mode.
        foreach (var w in new FrameworkElement[] { TemplateNameBorder, BoldButton, ItalicButton, UnderlineButton, ColorButton, ContentBorder, InsertButton, ContextMenuButton, FooterPanel })
            w.Visibility = Visibility.Collapsed;
        FindingsEditor.Background = new SolidColorBrush(Color.FromRgb(238, 241, 245));
        FindingsEditor.Foreground = FlowDocumentConverter.ParseBrush(StringTable.CalculatorForeground());
        FindingsEditor.CaretBrush = System.Windows.Media.Brushes.Black;
        FlowDocumentConverter.SetThemeApplied(FindingsEditor.Document, true);
        ExportTextButton.Visibility = Visibility.Collapsed;
        PrintButton.Visibility = Visibility.Collapsed;
        ClearAllButton.Visibility = Visibility.Collapsed;
        SaveReportButton.Visibility = Visibility.Collapsed;
        SendToReportButton.Visibility = Visibility.Visible;
        EditorDock.Visibility = Visibility.Collapsed;
        ContentSplitter.Visibility = Visibility.Collapsed;
        // MinHeight is cleared first so that it cannot hold the zero-height top row open.
        TopRowDefinition.MinHeight = 0; TopRowDefinition.Height = new GridLength(0);
        FindingsLabel.Text = Localizer.Choose("确定", "Confirm");
        StatusText.Text = Localizer.Choose("出具医生（手写示例）", "Reporting doctor (sample)");
        Width = 780;

        // Only templates that carry a calculation can be used in calculator mode.
        var settings = AppSettings.Load();
        List<ReportTemplate> templates = TemplateRepository.LoadAllTemplates(settings, out _)
            .Where(e => e.Calc != null)
            .ToList();
        // The template is chosen in this order: the remembered name among the user's (not
        // built-in) templates, then that name in any scope, then the built-in base template by
        // name, then the first calculator template. If none exist, the editor is left as it is.
        ReportTemplate? template = templates.FirstOrDefault(e => e.Scope != TemplateScope.BuiltIn && e.Name == settings.EchoCalcTemplate)
                         ?? templates.FirstOrDefault(e => e.Name == settings.EchoCalcTemplate)
                         ?? templates.FirstOrDefault(e => e.Name == "基础模板")
                         ?? templates.FirstOrDefault();
        // remember is false so that the automatic startup choice does not overwrite the stored
        // template name.
        if (template != null) ApplyTemplate(template, false);
    }

    /// <summary>
    /// Loads the template's findings and calculation into the editor and marks the result unedited.
    /// When remember is true, the template name is saved as the calculation template to pick at the
    /// next start.
    /// </summary>
    private void ApplyTemplate(ReportTemplate entry, bool remember = true)
    {
        SetContent(entry.Findings, null, entry.Calc);
        // Built-in templates are not remembered as the current calculation template.
        currentTemplate = entry.Scope == TemplateScope.BuiltIn ? null : entry;
        // A freshly loaded template counts as unchanged, so the dirty flag is reset after
        // SetContent.
        IsDirty = false;
        if (remember)
        {
            var settings = AppSettings.Load();
            settings.EchoCalcTemplate = entry.Name; settings.Save();
        }
        StatusText.Text = Localizer.Choose("已生成「" + entry.Name + "」模板", "Inserted " + entry.Name + " template");
        FindingsEditor.Focus();
    }

    /// <summary>
    /// Only one child calculator exists at a time; it is owned by this window, so its BuildReport
    /// reads this window's StudyDate.
    /// </summary>
    private void OpenCalculatorWindow(object s, RoutedEventArgs e)
    {
        if (calculatorWindow != null) { calculatorWindow.Activate(); return; }
        var sibling = new ReportWindow(true) { Owner = this };
        // Content the previous child left behind is restored, so closing and reopening keeps its
        // work and its dirty state.
        var borrowed = savedState;
        if (borrowed != null)
        {
            sibling.SetContent(borrowed.Doc, null, borrowed.Calc);
            sibling.currentTemplate = borrowed.Template;
            sibling.IsDirty = borrowed.Dirty;
            sibling.StatusText.Text = Localizer.Choose("已引用主窗体的结构计算器", "Borrowed the structure calculator from the main window");
        }
        // Reports sent from the child arrive in this window's findings editor.
        sibling.PasteRequested += PasteDocument;
        // Closing runs while the child's content is still reachable, so the snapshot is taken
        // there; Closed then only clears the reference.
        sibling.Closing += (_, _) => savedState = new CalcRequest(sibling.FindingsDoc, sibling.Calc, sibling.currentTemplate, sibling.IsDirty);
        sibling.Closed += (_, _) => { calculatorWindow = null; StatusText.Text = Localizer.Choose("计算器已归位主窗体", "Calculator returned to the main window"); };
        calculatorWindow = sibling; sibling.Show();
    }

    /// <summary>
    /// Inserts each block of the document near the caret's block, in order. In an empty paragraph,
    /// each block goes before it, so A and B end up as A, B, then the empty paragraph. In a
    /// paragraph with text, each block goes after the anchor and becomes the new anchor, giving
    /// current, A, B. With no current block, all are appended.
    /// </summary>
    private void PasteDocument(Document document)
    {
        RichTextBox box = FindingsEditor;
        FlowDocument flow = box.Document;
        Block? current = GetCurrentBlock(box);
        bool replaceEmpty = current is Paragraph paragraph
            && new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim().Length == 0;
        Block? anchor = current;
        Block? last = null;
        foreach (Block2 item in document.Blocks)
        {
            Block block = FlowDocumentConverter.ToBlock(item);
            if (anchor == null)
            {
                flow.Blocks.Add(block);
            }
            else if (replaceEmpty)
            {
                flow.Blocks.InsertBefore(anchor, block);
            }
            else
            {
                flow.Blocks.InsertAfter(anchor, block);
                anchor = block;
            }
            last = block;
        }
        // Ensures a paragraph follows the last pasted block, so the caret has somewhere to go
        // after a trailing table.
        if (last != null && last.NextBlock == null)
            flow.Blocks.Add(new Paragraph());
        ApplyDocumentWidth(box);
        RaiseContentEdited();
        Activate();
        box.Focus();
        // The caret moves to the block right after the pasted content.
        Block? next = last?.NextBlock;
        if (next != null)
            box.CaretPosition = next.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        StatusText.Text = Localizer.Choose(StringTable.PastedStatusZh(), StringTable.PastedStatusEn());
    }

    /// <summary>
    /// Reloads the current document and calculation with the table values cleared, showing the
    /// empty form a new report would start from.
    /// </summary>
    private void PreviewCalculator(object s, RoutedEventArgs e)
    {
        // SetContent may replace currentTemplate, so it is saved first and restored after the preview
        // is applied.
        ReportTemplate? current = currentTemplate;
        var preview = new ReportTemplate { Findings = FindingsDoc, Calc = Calc };
        ClearTableValues(preview);
        SetContent(preview.Findings, null, Calc);
        currentTemplate = current;
        StatusText.Text = Localizer.Choose(StringTable.PreviewStatusZh(), StringTable.PreviewStatusEn());
    }

    /// <summary>
    /// Builds a Document from the top-level tables of the findings editor and hands it to
    /// PasteRequested. Tables nested inside Sections are not visited.
    /// </summary>
    private void BuildReport(object s, RoutedEventArgs e)
    {
        // Calculation is refreshed first so that the values read from the tables are current.
        RefreshCalculation();
        // A child window takes the owner's study date; a standalone calculator uses its own.
        string studyDate = (Owner as ReportWindow)?.StudyDate ?? StudyDate;
        var report = new Document();
        foreach (Table table in FindingsEditor.Document.Blocks.OfType<Table>())
        {
            Block2 block = FlowDocumentConverter.TableToModel(table).WithoutHiddenRows();
            // Only calculated tables get the date header and the removal of empty rows; other
            // tables keep every data row.
            bool calculated = IsCalculatedTable(table);
            if (calculated)
                block = ApplyStudyDate(block, studyDate);
            // A null result means the table kept no data row, so nothing is added for it.
            Block2? filtered = FilterEmptyRows(block, calculated);
            if (filtered != null)
                report.Blocks.Add(filtered);
        }
        if (report.Blocks.Count == 0)
        {
            StatusText.Text = Localizer.Choose(StringTable.NoTablesZh(), StringTable.NoTablesEn());
            return;
        }
        if (pasteHandlers == null)
        {
            StatusText.Text = Localizer.Choose(StringTable.NoReceiverZh(), StringTable.NoReceiverEn());
            return;
        }
        pasteHandlers(report);
        StatusText.Text = Localizer.Choose("已读取当前循环列表（表本身不写入文献）", "Loop list read (the table itself is not stored)");
    }

    /// <summary>
    /// Works on a copy of the table whose three named header columns are marked hidden. If the date
    /// header exists and the study date is not blank, the matching first-row cell is replaced with
    /// a labelled date. The headers are matched against the first row's trimmed text; names that
    /// are absent are ignored.
    /// </summary>
    private static Block2 ApplyStudyDate(Block2 block, string studyDate)
    {
        List<List<Cell>> rows = block.Rows ?? new List<List<Cell>>();
        if (rows.Count == 0) return block;
        List<string> headers = rows[0].Select(cell => cell.Text.Trim()).ToList();
        List<int> hiddenCols = new[]
            {
                Localizer.Choose(StringTable.HiddenHeader1Zh(), StringTable.HiddenHeader1En()),
                Localizer.Choose(StringTable.HiddenHeader2Zh(), StringTable.HiddenHeader2En()),
                Localizer.Choose(StringTable.HiddenHeader3Zh(), StringTable.HiddenHeader3En())
            }
            .Select(name => headers.IndexOf(name))
            .Where(i => i >= 0)
            .ToList();
        int dateCol = headers.IndexOf(Localizer.Choose(StringTable.DateHeaderZh(), StringTable.DateHeaderEn()));
        var copy = new Block2
        {
            Type = StringTable.TableBlockType(),
            Rows = rows.Select(row => row.ToList()).ToList(),
            HeaderRows = block.HeaderRows,
            HideEmptyRows = block.HideEmptyRows,
            ValueCol = block.ValueCol,
            WidthPercent = block.WidthPercent,
            ColWidths = block.ColWidths?.ToList(),
            HiddenCols = hiddenCols.Count > 0 ? hiddenCols : null
        };
        Block2 result = copy.WithoutHiddenRows();
        if (dateCol >= 0 && studyDate.Trim().Length > 0)
        {
            List<List<Cell>>? resultRows = result.Rows;
            if (resultRows != null && resultRows.Count > 0)
            {
                // The date column index is moved left by the number of hidden columns before it,
                // as the hidden columns are gone from result. Example: date at 4 with hidden 1 and
                // 6 gives 3.
                int col = dateCol - hiddenCols.Count(i => i < dateCol);
                // Guards against a first row that is shorter after spans or removals.
                if (col < resultRows[0].Count)
                {
                    string date = studyDate.Trim();
                    // The cell's span is kept so that the header layout is unchanged.
                    resultRows[0][col] = new Cell
                    {
                        Span = resultRows[0][col].Span,
                        Paras =
                        {
                            Block2.FromText(Localizer.Choose(StringTable.DatePrefixZh() + date + StringTable.GetString153(),
                                                             StringTable.DatePrefixEn() + date + StringTable.GetString153()), true)
                        }
                    };
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Header rows are always kept. A data row is kept unless hideEmpty is set and its ValueCol
    /// cell is blank. Merged rows act as group headings and are kept only if a row in their group
    /// is kept. Returns null when no data row survives.
    /// </summary>
    private static Block2? FilterEmptyRows(Block2 block, bool hideEmpty)
    {
        List<List<Cell>> rows = block.Rows ?? new List<List<Cell>>();
        if (rows.Count == 0) return null;

        bool IsValueCellFilled(List<Cell> row)
        {
            var col = block.ValueCol;
            // A ValueCol outside the row counts as an empty value.
            Cell? cell = col >= 0 && col < row.Count ? row[col] : null;
            return cell != null && cell.Text.Trim().Length > 0;
        }

        var keep = new bool[rows.Count];
        int kept = 0;
        for (int i = 0; i < rows.Count; i++)
        {
            if (i < block.HeaderRows)
            {
                keep[i] = true;
            }
            else if (!IsMergedRow(rows[i]))
            {
                // With hideEmpty false, every data row is kept, so only group headings can be
                // dropped.
                keep[i] = !hideEmpty || IsValueCellFilled(rows[i]);
                if (keep[i]) kept++;
            }
        }
        // A table with only headers and headings is dropped entirely.
        if (kept == 0) return null;

        // A heading's group runs until the next merged row. Example: H, M1, a (blank), b (5), M2,
        // c (blank) keeps H, M1 and b.
        for (int i = block.HeaderRows; i < rows.Count; i++)
        {
            if (!IsMergedRow(rows[i])) continue;
            for (int j = i + 1; j < rows.Count && !IsMergedRow(rows[j]); j++)
            {
                if (keep[j]) { keep[i] = true; break; }
            }
        }

        var result = new List<List<Cell>>();
        int headerRows = 0;
        for (int r = 0; r < rows.Count; r++)
        {
            if (!keep[r]) continue;
            result.Add(rows[r].ToList());
            // The header count is recomputed from the kept rows rather than copied.
            if (r < block.HeaderRows) headerRows++;
        }
        // The new block carries only the type, rows, header count and widths; ValueCol and the
        // hidden-column settings are not passed on.
        return new Block2
        {
            Type = StringTable.TableBlockType(),
            Rows = result,
            HeaderRows = headerRows,
            ColWidths = block.ColWidths?.ToList(),
            WidthPercent = block.WidthPercent
        };
    }

    /// <summary>
    /// Lets the user choose hidden rows and columns for the calculated table at the caret. The
    /// table is rebuilt from the model and swapped in at the same place.
    /// </summary>
    private void EditTableProperties()
    {
        CellLocation? location = GetCurrentTableLocation();
        if (location == null || !IsCalculatedTable(location.Table)) return;
        RichTextBox box = editor;
        // The table is recalculated before conversion, so the dialog shows current values.
        RefreshCalculation();
        Block2 block = FlowDocumentConverter.TableToModel(location.Table);
        var dialog = new ColumnVisibilityDialog(block) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        block.HiddenRows = dialog.HiddenRows;
        block.HiddenCols = dialog.HiddenCols;
        Table table = FlowDocumentConverter.ToTable(block);
        if (IsCalculator)
            FlowDocumentConverter.ApplyThemeColors(table);
        // Only tables placed directly in the document or in a Section can be swapped; for any
        // other parent the edit is dropped.
        switch (location.Table.Parent)
        {
            case FlowDocument flow:
                flow.Blocks.InsertBefore(location.Table, table);
                flow.Blocks.Remove(location.Table);
                break;
            case Section section:
                section.Blocks.InsertBefore(location.Table, table);
                section.Blocks.Remove(location.Table);
                break;
            default:
                return;
        }
        // The replacement table holds new elements, so calculation and calculated-cell display are
        // refreshed after the swap.
        RefreshCalculation();
        RefreshCalculatedCells();
        ApplyDocumentWidth(box);
        RaiseContentEdited();
        int hiddenRows = block.HiddenRows?.Count ?? 0;
        int hiddenCols = block.HiddenCols?.Count ?? 0;
        StatusText.Text = hiddenRows + hiddenCols != 0
            ? Localizer.Choose(
                $"{StringTable.HiddenSummaryZh1()}{hiddenRows}{StringTable.HiddenSummaryZh2()}{hiddenCols}{StringTable.HiddenSummaryZh3()}",
                $"{StringTable.HiddenSummaryEn1()}{hiddenRows}{StringTable.HiddenSummaryEn2()}{hiddenCols}{StringTable.HiddenSummaryEn3()}")
            : Localizer.Choose(StringTable.NothingHiddenZh(), StringTable.NothingHiddenEn());
        // The first row is skipped, and the caret goes to the first cell of the next row.
        TableCell? firstCell = table.RowGroups.SelectMany(g => g.Rows).Skip(1).FirstOrDefault()?.Cells.FirstOrDefault();
        if (firstCell != null)
        {
            box.Focus();
            box.CaretPosition = firstCell.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
        }
    }

    /// <summary>
    /// Returns false when the selection is empty, is blank within one cell, or touches no table,
    /// leaving the caller to copy it. A selection within a single cell copies as trimmed plain
    /// text. Otherwise each block the selection overlaps becomes a section: tables as grids, other
    /// blocks as their clipped text.
    /// </summary>
    private bool CopySelection(RichTextBox box)
    {
        TextSelection selection = box.Selection;
        if (selection.IsEmpty) return false;
        CellLocation? start = FindTableLocation(selection.Start);
        CellLocation? end = FindTableLocation(selection.End);
        if (start != null && end != null && start.Cell == end.Cell)
        {
            string text = selection.Text.Trim();
            if (text.Length == 0) return false;
            return CopyToClipboard(text, null, null);
        }
        var sections = new List<ReportSection>();
        bool hasTable = false;
        foreach (Block block in box.Document.Blocks)
        {
            // Blocks that end at or before the selection start, or start at or after its end, do
            // not overlap it.
            if (block.ElementEnd.CompareTo(selection.Start) <= 0 || block.ElementStart.CompareTo(selection.End) >= 0)
                continue;
            if (block is Table table)
            {
                hasTable = true;
                sections.Add(SnapshotTable(table, selection));
            }
            else
            {
                // Text is clipped to the part of the block that lies inside the selection.
                TextPointer from = MaxPointer(block.ContentStart, selection.Start);
                TextPointer to = MinPointer(block.ContentEnd, selection.End);
                sections.Add(new ReportSection { Text = new TextRange(from, to).Text.TrimEnd('\r', '\n') });
            }
        }
        if (!hasTable) return false;
        return CopyToClipboard(BuildPlainText(sections), BuildHtmlBody(sections), BuildRtfBody(sections));
    }

    /// <summary>
    /// Returns the later of the two positions.
    /// </summary>
    private static TextPointer MaxPointer(TextPointer a, TextPointer b) => a.CompareTo(b) < 0 ? b : a;

    /// <summary>
    /// Returns the earlier of the two positions.
    /// </summary>
    private static TextPointer MinPointer(TextPointer a, TextPointer b) => a.CompareTo(b) > 0 ? b : a;

    /// <summary>
    /// Keeps only the rows that overlap the selection, but each kept row keeps all its cells. A row
    /// with one cell spanning several columns is marked as a banner.
    /// </summary>
    private static ReportSection SnapshotTable(Table table, TextSelection selection)
    {
        var grid = new List<List<CellOptions>>();
        foreach (TableRow row in table.RowGroups.SelectMany(g => g.Rows))
        {
            if (row.ContentEnd.CompareTo(selection.Start) <= 0 || row.ContentStart.CompareTo(selection.End) >= 0)
                continue;
            bool isHeader = Equals(row.Tag, FlowDocumentConverter.HeaderRowTag);
            bool isBanner = row.Cells.Count == 1 && row.Cells[0].ColumnSpan > 1;
            grid.Add(row.Cells.Select(cell => new CellOptions
            {
                Text = new TextRange(cell.ContentStart, cell.ContentEnd).Text.Trim(),
                Span = cell.ColumnSpan,
                IsHeader = isHeader,
                IsBanner = isBanner
            }).ToList());
        }
        // Column widths are taken as raw numbers, without their unit type.
        List<double> widths = table.Columns.Select(col => col.Width.Value).ToList();
        int percent = FlowDocumentConverter.GetWidthPercent(table);
        // A width percent outside 1 to 100 falls back to 100.
        return new ReportSection
        {
            Grid = grid,
            Widths = widths,
            WidthPercent = percent > 0 && percent <= 100 ? percent : 100
        };
    }

    /// <summary>
    /// Offers the text in both Unicode and ANSI formats, and adds HTML as a UTF-8 stream and RTF
    /// when they are given. The status text tells a formatted copy from a plain one.
    /// </summary>
    private bool CopyToClipboard(string text, string? html, string? rtf)
    {
        try
        {
            var data = new DataObject();
            data.SetData(DataFormats.UnicodeText, text);
            data.SetData(DataFormats.Text, text);
            if (html != null) data.SetData(DataFormats.Html, new MemoryStream(Encoding.UTF8.GetBytes(html)));
            if (rtf != null) data.SetData(DataFormats.Rtf, rtf);
            // The second argument keeps the data on the clipboard after the application exits.
            Clipboard.SetDataObject(data, true);
            StatusText.Text = html != null
                ? Localizer.Choose("已复制到剪贴板（含表头的格式化副本），可粘贴到 Word / 邮件'",
                                   "Copied to clipboard (with the headers, formatted — for pasting into Word / UltraVision Web)'")
                : Localizer.Choose("已复制到剪贴板（纯文本）", "Copied to clipboard (plain text)");
            return true;
        }
        catch (Exception ex)
        {
            StatusText.Text = Localizer.Choose("复制失败：", "Copy failed: ") + ex.Message;
            return true;
        }
    }

    /// <summary>
    /// Writes each row as tab-separated cells and each text section as one line. A cell spanning n
    /// columns adds n−1 filler entries so the columns line up. Example: cells A (span 2) and B give
    /// A, filler, B.
    /// </summary>
    private static string BuildPlainText(List<ReportSection> sections)
    {
        var sb = new StringBuilder();
        foreach (var section in sections)
        {
            if (section.Grid == null) { sb.Append(section.Text).Append("\r\n"); continue; }
            foreach (var row in section.Grid)
            {
                var cells = new List<string>();
                foreach (var cell in row)
                {
                    // Line breaks and tabs inside a cell become spaces, so one row stays on one
                    // line.
                    cells.Add(cell.Text.Replace("\r\n", " ").Replace('\t', ' '));
                    for (int k = 1; k < cell.Span; k++) cells.Add(StringTable.GetString15());
                }
                // Trailing tabs are trimmed, so trailing empty cells add nothing.
                sb.Append(string.Join("\t", cells).TrimEnd('\t')).Append("\r\n");
            }
        }
        return sb.ToString().TrimEnd('\r', '\n');
    }
}

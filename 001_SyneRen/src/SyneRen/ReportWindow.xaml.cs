/*
 * Drives the calculator view of the report window and the path that moves its tables into a main
 * report. ShowCalculatorView hides the normal editing controls and loads a calculator template.
 * OpenPasteWindow opens a single child ReportWindow and subscribes PasteFindings to its
 * PasteRequested event. In the child, SendSummary filters and reshapes the editor's tables,
 * optionally adds risk output from ReportBuilder2, and raises the event. The parent then inserts
 * the resulting blocks at its caret.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using App.Core;
using App.Dialogs;
using Resources;

namespace SyneRen
{
    internal partial class ReportWindow : Window
    {
        /// <summary>
        /// Backing field for IsCalculator; ShowCalculatorView sets it, and IsTemplateForMode reads
        /// it to pick which templates apply.
        /// </summary>
        bool calculatorMode;
        /// <summary>
        /// Backing delegate for PasteRequested; SendSummary treats null as having no subscriber and
        /// stops with a status message.
        /// </summary>
        Action<ReportDocument> pasteHandlers;
        /// <summary>
        /// The one open child window; OpenPasteWindow reactivates it rather than opening a second,
        /// and the child's Closing and Closed handlers reset it to null.
        /// </summary>
        ReportWindow pasteWindow;
        /// <summary>
        /// When set, OpenPasteWindow restores the new child's document, calculation, template and
        /// dirty flag from it.
        /// </summary>
        ReportState lastWindowState;
        const string MutedColor = "#8FA3BF";
        const string AccentColor = "#33C57D";
        bool isInitialized;
        Table summaryTable;
        RichTextBox activeEditor;
        bool dirtyPending;
        readonly DispatcherTimer refreshTimer;
        Action bannerAction;
        string calcText;
        bool awaitingUpdate;
        Action contentChanged;
        Action onFindingsLoaded;
        Action onEditorCleared;
        Action deleteRequested;
        Action onExportRequested;
        Action OnTemplatesChanged;
        string currentTemplateName;
        bool isEchoSummary;
        const string OptionArrowKey = "option-arrow";
        /// <summary>
        /// Holds the loaded template only when its Scope is not default, otherwise null;
        /// OpenPasteWindow hands a saved value of this kind to the child.
        /// </summary>
        ReportTemplate calcState;

        public bool IsCalculator
        {
            get { return calculatorMode; }
            private set { calculatorMode = value; }
        }

        public event Action<ReportDocument> PasteRequested
        {
            add { pasteHandlers += value; }
            remove { pasteHandlers -= value; }
        }

        /// <summary>
        /// Reads and writes blankText; SendSummary takes the owner's value first when the owner is
        /// a ReportWindow.
        /// </summary>
        public string StudyDate
        {
            get { return blankText; }
            set { blankText = value; }
        }

        /// <summary>
        /// In calculator mode only templates with a Calc match; in normal mode only templates
        /// without one.
        /// </summary>
        bool IsTemplateForMode(ReportTemplate template) { if (!IsCalculator) { return template.Calc == null; } else { return template.Calc != null; } }

        /// <summary>
        /// Switches the window into calculator mode: it hides export, paging, row-editing, search
        /// and toolbar controls, collapses the content row to zero height, and moves CloseButton
        /// just before ClearButton in SidePanel.
        /// </summary>
        void ShowCalculatorView()
        {
            IsCalculator = true;
            Title = Picker.Pick(Strings.num(), Strings.nun());
            HeaderTitle.Text = Picker.Pick(Strings.num(), Strings.nun());
            HeaderPanel.Visibility = Visibility.Collapsed;
            HeaderSubtitle.Text = Picker.Pick(Strings.nuo(), Strings.nup());
            HeaderDate.Text = Picker.Pick(Strings.nuq(), Strings.nur());
            HeaderDate.Visibility = Visibility.Collapsed;
            SummaryBorder.Visibility = Visibility.Collapsed;
            BoldButton.Visibility = Visibility.Collapsed;
            ItalicButton.Visibility = Visibility.Visible;
            var stateFrames = new FrameworkElement[] { ExportBorder, PreviousPageButton, NextPageButton, ExpandButton, CollapseButton, RowBorder, AddRowButton, RemoveRowButton, SearchPanel, ToolbarPanel };
            foreach (var fr in stateFrames) { fr.Visibility = Visibility.Collapsed; }
            FlowDocumentConverter.ApplyLightTheme(ContentEditor.Document); MainGrid.Visibility = Visibility.Visible;
            FindBorder.Visibility = FindNextButton.Visibility = Visibility.Visible;
            HeaderSubtitle.Visibility = Visibility.Collapsed;
            ShowEmptyState();
            SidePanel.Children.Remove(CloseButton);
            SidePanel.Children.Insert(SidePanel.Children.IndexOf(ClearButton), CloseButton);
            CloseButton.Margin = new Thickness(0, 0, 8, 0);
            ClearButton.Margin = new Thickness(0);
            ShowGridCheck.Visibility = Visibility.Visible;
            // The checkbox starts from the stored EchoPasteSummary setting, and
            // SaveEchoPasteSetting writes it back.
            ShowGridCheck.IsChecked = AppSettings.jqt().EchoPasteSummary;
            CancelButton.Visibility = ApplyButton.Visibility = SaveButton.Visibility = LoadButton.Visibility = Visibility.Collapsed;
            ClearButton.Visibility = Visibility.Visible; ContentDock.Visibility = Visibility.Collapsed; ContentSplitter.Visibility = Visibility.Collapsed; ContentRow.MinHeight = 0; ContentRow.Height = new GridLength(0);
            ContentTitle.Text = Picker.Pick(Strings.lzd(), Strings.nus());
            statusText.Text = Picker.Pick(Strings.nut(), Strings.nuu());
            Width = 1000; Height = 920;

            var settings = AppSettings.jqt();
            {
                // Template lookup falls back in order: exact name match with the remembered
                // EchoCalcTemplate, then a trimmed case-insensitive match, then the first template
                // with default Scope, then any template with a Calc.
                List<ReportTemplate> templates = ItemCatalog.jre(settings, out _).Where(t => t.Calc != null).ToList();
                var template = templates.FirstOrDefault(t => t.Name == settings.EchoCalcTemplate)
                    ?? templates.FirstOrDefault(t => string.Equals(t.Name?.Trim(), settings.EchoCalcTemplate?.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? templates.FirstOrDefault(t => t.Scope == default)
                    ?? templates.FirstOrDefault();
                // Passing false keeps the remembered template name unchanged, because this choice
                // comes from a fallback, not from the user.
                if (template != null) { LoadTemplate(template, false); }
            }
        }

        /// <summary>
        /// Loads the template's findings and calculation and clears the dirty flag. Only when
        /// remember is true does it save the name through jqu, so a later ShowCalculatorView finds
        /// the same template.
        /// </summary>
        void LoadTemplate(ReportTemplate tpl, bool remember = true) { LoadReport(tpl.Findings, null, tpl.Calc); calcState = (tpl.Scope == default) ? null : tpl; IsDirty = false; UpdateSummary(); if (remember) { var s = AppSettings.jqt(); s.EchoCalcTemplate = tpl.Name; s.jqu(); } statusText.Text = Picker.Pick(Strings.nut(), Strings.nuu()); FocusFirstInput(); }

        /// <summary>
        /// The child is built with the calculator constructor flag, so its SendSummary output
        /// arrives in this window's PasteFindings.
        /// </summary>
        void OpenPasteWindow(object sender, RoutedEventArgs e)
        {
            if (pasteWindow != null) { pasteWindow.Activate(); return; }
            var window = new ReportWindow(true) { Owner = this };
            var state = lastWindowState;
            if (state != null) { window.LoadReport(state.Doc, null, state.Calc); window.calcState = state.Template; window.IsDirty = state.Dirty; window.statusText.Text = Picker.Pick(Strings.nuv(), Strings.nuw()); }
            window.PasteRequested += PasteFindings;
            window.Closing += ((object s, System.ComponentModel.CancelEventArgs args) => { pasteWindow = null; });
            window.Closed += ((object s, EventArgs args) => { pasteWindow = null; }); pasteWindow = window; window.Show();
        }

        #region 粘贴与复制

        /// <summary>
        /// Inserts each source block relative to the block that holds the caret. On a blank
        /// paragraph every block goes before it in order, and the blank line stays below them;
        /// otherwise each block goes after the previous insert, which keeps them in order; with no
        /// target block they go at the end.
        /// </summary>
        void PasteFindings(ReportDocument source)
        {
            var editor = ContentEditor; var document = editor.Document;
            var target = FindEnclosingBlock(editor);
            bool isBlankPara; var para = target as Paragraph; isBlankPara = para != null && new TextRange(para.ContentStart, para.ContentEnd).Text.Trim().Length == 0;
            Block cur = target; Block last = null;
            foreach (ReportBlock b in source.Blocks)
            {
                var nb = FlowDocumentConverter.CreateBlock(b);
                if (cur == null) { document.Blocks.Add(nb); }
                else if (isBlankPara) { document.Blocks.InsertBefore(cur, nb); }
                else { document.Blocks.InsertAfter(cur, nb); cur = nb; }
                last = nb;
            }
            // A trailing empty paragraph is added when the paste ends the document, so the caret
            // has a place after the last table.
            if (last != null && last.NextBlock == null) { document.Blocks.Add(new Paragraph()); }
            AutoFitTables(editor); MarkEdited();
            Activate(); editor.Focus();
            var next = last?.NextBlock;
            if (next != null) { editor.CaretPosition = next.ContentStart.GetInsertionPosition(LogicalDirection.Forward); }
            statusText.Text = Picker.Pick(Strings.nux(), Strings.nuy());
        }

        /// <summary>
        /// Recalculates on a copy of the current findings and reloads the editor. calcState is
        /// restored afterwards, so a preview leaves the recorded template unchanged.
        /// </summary>
        void PreviewCalculation(object sender, RoutedEventArgs e) { var previous = calcState; var template = new ReportTemplate { Findings = FindingsDoc, Calc = Calc }; UpdateCalculatedValues(template); LoadReport(template.Findings, null, Calc); calcState = previous; statusText.Text = Picker.Pick(Strings.nuz(), Strings.nva()); }

        void SaveEchoPasteSetting(object sender, RoutedEventArgs e) { var settings = AppSettings.jqt(); settings.EchoPasteSummary = ShowGridCheck.IsChecked == true; settings.jqu(); }

        void SendSummary(object sender, RoutedEventArgs e)
        {
            // The date comes from the owning ReportWindow when there is one, so a pasted summary
            // carries the main report's date.
            LoadCalculation();
            var date = (Owner as ReportWindow)?.StudyDate ?? StudyDate; var withSummary = ShowGridCheck.IsChecked == true;
            var findings = FindingsDoc;

            var calcTables = new List<ReportBlock>(); var otherTables = new List<ReportBlock>();
            // Formula tables are sent through BuildFilteredTable, and only their filled rows are
            // kept. Other tables keep all non-category rows. Tables that end up empty (FilterRows
            // returns null) are dropped.
            foreach (Table table in ContentEditor.Document.Blocks.OfType<Table>())
            {
                var b = FlowDocumentConverter.ToTableBlock(table).jka();
                bool isFormula = IsFormulaTable(table);
                if (isFormula) { b = BuildFilteredTable(b, Strings.lkn()); }
                var nb = FilterRows(b, isFormula);
                if (nb != null) { if (isFormula) { calcTables.Add(RemoveRiskColumn(withSummary ? AddRiskColumn(nb) : nb)); } else { otherTables.Add(nb); } }
            }
            // Nothing is raised when no table survives filtering or no window listens; each case
            // only sets a status message.
            if (calcTables.Count + otherTables.Count == 0) { statusText.Text = Picker.Pick(Strings.nvb(), Strings.nvc()); return; }
            if (pasteHandlers == null) { statusText.Text = Picker.Pick(Strings.nvd(), Strings.nve()); return; }
            var result = new ReportDocument();
            // Output order: title paragraph with the first matching findings text and the optional
            // date, then the risk card table when the summary box is checked, then the formula
            // tables, then a report-title line, then the non-formula tables.
            if (calcTables.Count > 0)
            {
                var issue = findings.Blocks.FirstOrDefault(b => b.Type == Strings.nvh())?.PlainText.Trim() ?? Picker.Pick(Strings.nvf(), Strings.nvg());
                var title = new ReportBlock { Type = Strings.nvh(), Runs = new List<TextRun>() { new TextRun { Text = issue, B = true } } };
                if (date.Trim().Length > 0) { title.Runs.Add(new TextRun { Text = Picker.Pick(Strings.lqx() + date.Trim() + Strings.nvi(), Strings.nvj() + date.Trim()), Color = Strings.nvk() }); }
                result.Blocks.Add(title);
                if (withSummary) { result.Blocks.Add(BuildRiskTable(ReportBuilder2.BuildReport(Calc, ReportBuilder2.BuildValueMap(findings)))); }
                result.Blocks.AddRange(calcTables);
                if (withSummary) { result.Blocks.Add(new ReportBlock { Type = Strings.nvh(), Runs = new List<TextRun>() { new TextRun { Text = ReportBuilder2.GetReportTitle(Calc), Color = Strings.nvk() } } }); }
            }
            result.Blocks.AddRange(otherTables);
            pasteHandlers.Invoke(result);
            statusText.Text = Picker.Pick(Strings.nvl(), Strings.nvm());
        }

        /// <summary>
        /// Returns a color string used for a level's text: High and Low share one value, Mid and
        /// Normal have their own, and any other level gives null.
        /// </summary>
        static string GetLevelText(ReportBuilder2.Level level) { switch (level) { case ReportBuilder2.Level.High: case ReportBuilder2.Level.Low: return Strings.nvn(); case ReportBuilder2.Level.Mid: return Strings.lzl(); case ReportBuilder2.Level.Normal: return Strings.nvo(); default: return null; } }
        /// <summary>
        /// Background for abnormal levels only: Mid has its own value, High and Low share one, and
        /// Normal gives null so the cell keeps its default.
        /// </summary>
        static string GetLevelBackground(ReportBuilder2.Level level) { switch (level) { case ReportBuilder2.Level.Mid: return Strings.nvq(); case ReportBuilder2.Level.High: case ReportBuilder2.Level.Low: return Strings.nvp(); default: return null; } }
        static ReportBlock CreateTextBlock(string text, bool bold = false, string color = null) => new ReportBlock { Type = Strings.nvh(), Runs = new List<TextRun>() { new TextRun { Text = text, B = bold, Color = color } } };
        /// <summary>
        /// Appends one level column to a formula table. The result column is found by header text;
        /// if it is missing or is the first column, the block comes back untouched. The reference
        /// column is optional.
        /// </summary>
        ReportBlock AddRiskColumn(ReportBlock block)
        {
            var rows = block.Rows ?? new List<List<TableCell2>>(); if (rows.Count == 0) { return block; }
            var cols = rows[0].Select(cell => cell.Text.Trim()).ToList();
            int resCol = cols.IndexOf(Picker.Pick(Strings.nvr(), Strings.nvs())), refCol = cols.IndexOf(Strings.nvt());
            if (resCol < 1) { return block; }
            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Header rows get a header cell, and category rows (one cell spanning several
                // columns) grow their span by one so they still cover the full width.
                if (i < block.HeaderRows) { row.Add(new TableCell2 { Paras = { ReportBlock.jka(Picker.Pick(Strings.nvu(), Strings.nvv()), true) } }); continue; }
                if (row.Count == 1 && row[0].Span > 1) { row[0].Span += 1; continue; }
                // Rows too short to have a result cell get a filler cell, so every row keeps the
                // same column count.
                if (row.Count <= resCol) { row.Add(TableCell2.jkq(Strings.lkn())); continue; }
                var pat = row[0].Text;
                var lv = ReportBuilder2.GetLevel(Calc, pat, row[resCol].Text, (refCol >= 0 && refCol < row.Count) ? row[refCol].Text : Strings.lkn());
                var col = GetLevelText(lv);
                var entry = new TableCell2 { Paras = { CreateTextBlock(ReportBuilder2.GetLevelText(lv, Calc, pat), bold: lv != ReportBuilder2.Level.Normal, color: col) } };
                row.Add(entry);
                // For Mid, High and Low the result cell is rebuilt with the level's color, and
                // every cell in the row gets the level background.
                if (lv == ReportBuilder2.Level.Mid || lv == ReportBuilder2.Level.High || lv == ReportBuilder2.Level.Low) { row[resCol] = new TableCell2 { Paras = { CreateTextBlock(row[resCol].Text, bold: true, color: col) } }; foreach (var cell in row) { cell.Bg = GetLevelBackground(lv); } }
            }
            // Widths are reset to equal shares across the first row's total span after the new
            // cell has been added, so a 3-column table becomes 4 columns of 1.0 each.
            int w = rows[0].Sum(cell => Math.Max(1, cell.Span)); block.ColWidths = Enumerable.Range(0, w).Select(index => 1.0).ToList(); block.WidthPercent = 100;
            return block;
        }

        /// <summary>
        /// Builds a one-row, header-less table: one card per KPI with label, value and lines,
        /// followed by a stage card. The stage card gets width 1.5 against 1.0 for each KPI, so
        /// three KPIs give widths 1, 1, 1, 1.5.
        /// </summary>
        static ReportBlock BuildRiskTable(ReportBuilder2.ReportModel model)
        {
            var cells = new List<TableCell2>();
            foreach (var kpi in model.Kpis)
            {
                var suffix = (kpi.Level) switch { ReportBuilder2.Level.High => Strings.nvw(), ReportBuilder2.Level.Low => Strings.nvx(), _ => Strings.lkn() };
                var card = new TableCell2 { Bg = GetLevelBackground(kpi.Level) };
                card.Paras.Add(CreateTextBlock(kpi.Label, bold: false, color: Strings.nvk()));
                card.Paras.Add(CreateTextBlock(kpi.Value + suffix, bold: true, color: kpi.Level == ReportBuilder2.Level.Normal ? null : GetLevelText(kpi.Level)));
                foreach (var (text, lv) in kpi.Lines ?? new List<(string, ReportBuilder2.Level)>())
                {
                    card.Paras.Add(CreateTextBlock((lv == ReportBuilder2.Level.High ? Strings.nvy() : Strings.lkn()) + text, bold: false, color: lv == ReportBuilder2.Level.High ? Strings.nvn() : Strings.nvk()));
                }
                cells.Add(card);
            }
            var stage = new TableCell2 { Bg = GetLevelBackground(model.Stage.Level) };
            stage.Paras.Add(CreateTextBlock(model.Stage.Title, bold: false, color: Strings.nvk()));
            stage.Paras.Add(CreateTextBlock(model.Stage.Headline, bold: true, color: model.Stage.Level == ReportBuilder2.Level.High ? Strings.nvn() : null));
            // Each stage line's prefix depends on its three-state flag: null, true and false each
            // pick a different string, and only lines whose flag is null are given a color.
            foreach (var (flag, text) in model.Stage.Lines) { stage.Paras.Add(CreateTextBlock((!flag.HasValue ? Strings.nwb() : flag.Value ? Strings.nvz() : Strings.nwa()) + text, bold: false, color: flag.HasValue ? null : Strings.nvk())); }
            cells.Add(stage);
            return new ReportBlock { Type = Strings.nwc(), Rows = new List<List<TableCell2>>() { cells }, HeaderRows = 0, ColWidths = model.Kpis.Select(item => 1.0).Append(1.5).ToList(), WidthPercent = 100 };
        }

        /// <summary>
        /// Removes the column whose header equals the text AddRiskColumn uses for its reference
        /// column. Category rows lose one span instead of a cell, and the matching width entry is
        /// dropped.
        /// </summary>
        static ReportBlock RemoveRiskColumn(ReportBlock block)
        {
            var rows = block.Rows ?? new List<List<TableCell2>>(); if (rows.Count == 0) { return block; }
            var cols = rows[0].Select(cell => cell.Text.Trim()).ToList();
            int resCol = cols.IndexOf(Strings.nvt());
            if (resCol < 1) { return block; }
            foreach (var r in rows) { if (r.Count == 1 && r[0].Span > 1) { r[0].Span -= 1; continue; } if (resCol < r.Count) { r.RemoveAt(resCol); } }
            if (block.ColWidths != null && resCol < block.ColWidths.Count) { block.ColWidths.RemoveAt(resCol); }
            return block;
        }

        /// <summary>
        /// Copies the table with the configured columns marked in HiddenCols, then builds the
        /// result through jka. The result column's header is then replaced in the output.
        /// </summary>
        static ReportBlock BuildFilteredTable(ReportBlock block, string text)
        {
            var rows = block.Rows ?? new List<List<TableCell2>>();
            if (rows.Count == 0) { return block; }
            var header = rows[0].Select(cell => cell.Text.Trim()).ToList();
            var hiddenCols = new[] { Picker.Pick(Strings.nwd(), Strings.nwe()), Picker.Pick(Strings.nwf(), Strings.nwg()), Picker.Pick(Strings.nwh(), Strings.nwi()) }.Select(name => header.IndexOf(name)).Where(index => index >= 0).ToList();
            var resCol = header.IndexOf(Picker.Pick(Strings.nvr(), Strings.nvs()));
            var filtered = new ReportBlock { Type = Strings.nwc() };
            // Row lists are copied with ToList so the copy's row structure is separate from the
            // source block.
            filtered.Rows = rows.Select(src => src.ToList()).ToList(); filtered.HeaderRows = block.HeaderRows; filtered.HideEmptyRows = block.HideEmptyRows; filtered.ValueCol = block.ValueCol; filtered.WidthPercent = block.WidthPercent; filtered.ColWidths = block.ColWidths?.ToList();
            filtered.HiddenCols = hiddenCols.Count > 0 ? hiddenCols : null;
            var result = filtered.jka();
            // The result column's index is shifted left by the number of hidden columns before it.
            // For example, with resCol 4 and columns 1 and 2 hidden, the header cell replaced is
            // at visible index 2, and its span is kept.
            if (resCol >= 0 && text.Trim().Length > 0) { var resultRows = result.Rows; if (resultRows != null && resultRows.Count > 0) { var visibleResCol = resCol - hiddenCols.Count(index => index < resCol); if (visibleResCol < resultRows[0].Count) { resultRows[0][visibleResCol] = new TableCell2 { Span = resultRows[0][visibleResCol].Span, Paras = { ReportBlock.jka(Picker.Pick(Strings.nwj() + text.Trim() + Strings.lpv(), Strings.nwk() + text.Trim() + Strings.lpv()), true) } }; } } }
            return result;
        }

        /// <summary>
        /// Returns null when the table has no rows or no data row is selected. Header rows are
        /// always kept, and with onlyFilled a data row needs some non-blank cell after its first.
        /// </summary>
        static ReportBlock FilterRows(ReportBlock block, bool onlyFilled)
        {
            var rows = block.Rows ?? new List<List<TableCell2>>(); if (rows.Count == 0) { return null; }
            var sel = new bool[rows.Count]; int count = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                if (i < block.HeaderRows) { sel[i] = true; continue; }
                if (IsCategoryRow(rows[i])) { continue; }
                sel[i] = !onlyFilled || HasFilledCell(rows[i]); if (sel[i]) { count++; }
            }
            if (count == 0) { return null; }
            // A category row is kept only if at least one selected row follows it before the next
            // category row. For rows H, C1, a, C2, b where only b is filled, C1 is dropped and C2
            // stays.
            for (int i = block.HeaderRows; i < rows.Count; i++) { if (!IsCategoryRow(rows[i])) { continue; } for (int next = i + 1; next < rows.Count && !IsCategoryRow(rows[next]); next++) { if (sel[next]) { sel[i] = true; break; } } }
            var kept = new List<List<TableCell2>>(); int header = 0;
            // HeaderRows is recounted from the rows kept, and each cell goes through jkm as it is
            // copied.
            for (int r = 0; r < rows.Count; r++) { if (!sel[r]) { continue; } kept.Add(rows[r].Select(cell => cell.jkm()).ToList()); if (r < block.HeaderRows) { header++; } }
            var result = new ReportBlock { Type = Strings.nwc(), Rows = kept, HeaderRows = header };
            result.ColWidths = block.ColWidths?.ToList(); result.WidthPercent = block.WidthPercent;
            return result;

            static bool IsCategoryRow(List<TableCell2> row) => row.Count == 1 && row[0].Span > 1;
            static bool HasFilledCell(List<TableCell2> row) => row.Skip(1).Any(cell => !string.IsNullOrWhiteSpace(cell.Text));
        }
        #endregion

        /// <summary>
        /// Hides the editor and its title and shows ContentBorder in their place.
        /// </summary>
        void ShowEmptyState() { ContentEditor.Visibility = Visibility.Collapsed; ContentTitle.Visibility = Visibility.Collapsed; ContentBorder.Visibility = Visibility.Visible; }
    }

}

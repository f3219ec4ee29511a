/*
 * Defines two built-in report templates in code and offers helpers that check or tidy report
 * documents against them. EnumerateTemplates calls BuildRtf and BirdRtf, which build the findings
 * documents. Each findings document has a bold title paragraph, a methodology paragraph, one or
 * two tables made by Block from Section lists of FieldSpec rows, and a trailing heading block.
 * Block fixes a six-column layout: label, three input cells, a value cell, then the reference
 * text. HasKnownName builds a static set of row labels from freshly enumerated templates on its
 * first call and reuses it afterwards. StripFindingsHeadings marks rows as hidden by index; the
 * rows stay in place.
 */
using App.Core;
using Strings = Resources.Strings;

namespace App.Dialogs;

internal static class ReportTemplates
{
    public const string EchoDogTag = "echo-dog";
    public const string EchoCatTag = "echo-cat";
    /// <summary>
    /// Each colour constant is a six-digit hex RGB string with a leading '#'.
    /// </summary>
    public const string ColorSlate = "#163A47";
    public const string ColorMist = "#F4F6F9";
    public const string ColorInk = "#111827";
    public const string ColorNight = "#0A0F15";
    public const string ColorNavy = "#24334A";
    public const string ColorWhite = "#FFFFFE";
    /// <summary>
    /// This is the zero-based index of the fifth column, which holds the value cell in rows built
    /// by Block; Block sets ValueCol to the same number.
    /// </summary>
    public const int ValueColumnIndex = 4;
    /// <summary>
    /// This is the zero-based index of the last column, which holds each row's reference text in
    /// tables built by Block.
    /// </summary>
    public const int AuxColumnIndex = 5;

    /// <summary>
    /// There are six header cells, one for each column. Block uses this array's length as the span
    /// of every section row, so adding or removing an entry changes that span but not the fixed
    /// count of data cells each row gets.
    /// </summary>
    private static readonly string[] HeaderCells =
    [
        Picker.Pick(Strings.VSView("TMPL_HDR_STUDY"), Strings.VSView("TMPL_HDR_STUDY_B")),
        Picker.Pick(Strings.VSView("TMPL_HDR_MEASUREMENT"), Strings.VSView("TMPL_HDR_MEASUREMENT_B")),
        Picker.Pick(Strings.VSView("TMPL_HDR_REF_INTERVAL"), Strings.VSView("TMPL_HDR_REF_INTERVAL_B")),
        Picker.Pick(Strings.VSView("TMPL_HDR_REF"), Strings.VSView("TMPL_HDR_REF_B")),
        Picker.Pick(Strings.VSView("TMPL_HDR_VALUE_UNIT"), Strings.VSView("TMPL_HDR_VALUE_UNIT_B")),
        Strings.VSView("TMPL_HDR_UNIT"),
    ];

    /// <summary>
    /// The six relative widths line up with the six columns above. Block copies them into a new
    /// list for each table, so tables never share one list.
    /// </summary>
    private static readonly double[] ColWidths = [1.6d, 0.7d, 0.7d, 0.7d, 1.25d, 1d];

    /// <summary>
    /// BuildRtf uses these labels through StripFindingsHeadings to hide matching rows in its table.
    /// BirdRtf does not use them.
    /// </summary>
    private static readonly string[] HiddenLabels =
    [
        Strings.VSView("TMPL_ROW_09"),
        Strings.VSView("TMPL_ROW_11"),
        Strings.VSView("TMPL_ROW_14"),
        Strings.VSView("TMPL_ROW_22"),
        Strings.VSView("TMPL_ROW_33"),
        Strings.VSView("TMPL_ROW_34"),
        Strings.VSView("TMPL_ROW_38"),
        Strings.VSView("TMPL_ROW_50"),
    ];

    /// <summary>
    /// This stays null until the first HasKnownName call and is never reset afterwards.
    /// </summary>
    private static HashSet<string>? knownNames;

    /// <summary>
    /// This is a lazy iterator, so each enumeration builds both templates again as new objects,
    /// first the BuildRtf one and then the BirdRtf one.
    /// </summary>
    public static IEnumerable<ReportTemplate> EnumerateTemplates()
    {
        yield return BuildRtf();
        yield return BirdRtf();
    }

    /// <summary>
    /// Names are compared after TextNormalizer.Normalize on both sides. The set takes the first
    /// cell of every table row with more than one cell, so it includes the header row and rows that
    /// StripFindingsHeadings hid. It excludes the single-cell section rows.
    /// </summary>
    public static bool HasKnownName(string name)
    {
        if (knownNames == null)
        {
            // This builds a throwaway copy of both templates just to read their labels. The set
            // removes duplicate labels, such as rows that appear in both templates.
            knownNames = EnumerateTemplates()
                .SelectMany(template => template.Findings.Blocks)
                .Where(block => block.IsTable && block.Rows != null)
                .SelectMany(block => block.Rows!)
                .Where(row => row.Count > 1)
                .Select(row => TextNormalizer.Normalize(row[0].Text))
                .ToHashSet();
        }
        return knownNames.Contains(TextNormalizer.Normalize(name));
    }

    /// <summary>
    /// Creates a row spec whose reference text is given directly. BwRef is false, so Block gives
    /// the reference cell no background.
    /// </summary>
    private static FieldSpec C(string text, string reference = "")
    {
        return new FieldSpec(text, reference, false);
    }

    /// <summary>
    /// Creates a row spec whose reference cell shows the TMPL_EDITABLE text. BwRef is true, so
    /// Block fills that cell with TMPL_REF_BG.
    /// </summary>
    private static FieldSpec R(string label)
    {
        return new FieldSpec(label, Strings.VSView("TMPL_EDITABLE"), true);
    }

    /// <summary>
    /// Only pairs a section title with its rows, so that Block can take several sections as params.
    /// </summary>
    private static (string Title, FieldSpec[] Items) Section(string title, params FieldSpec[] items)
    {
        return (title, items);
    }

    /// <summary>
    /// Every table starts with one header row, then for each section one full-width title row, then
    /// one row per item. The row count is 1 + sections + items. For example, BuildRtf passes 5
    /// sections holding 58 items, which gives 64 rows.
    /// </summary>
    private static ReportBlock Block(params (string Title, FieldSpec[] Items)[] sections)
    {
        var rows = new List<List<TableCell2>>();

        var header = new List<TableCell2>();
        foreach (string h in HeaderCells)
        {
            header.Add(TableCell2.FromText(h));
        }
        rows.Add(header);

        foreach ((string title, FieldSpec[] items) in sections)
        {
            // The section row is a single cell spanning all header columns. StripFindingsHeadings
            // and HasKnownName use that shape to tell it apart from data rows.
            var sectionRow = new TableCell2
            {
                Span = HeaderCells.Length,
                Bg = Strings.VSView("TMPL_SECTION_BG"),
            };
            sectionRow.Paras.Add(ReportBlock.Paragraph(title, true));
            rows.Add(new List<TableCell2> { sectionRow });

            foreach (FieldSpec item in items)
            {
                var row = new List<TableCell2> { TableCell2.FromText(item.Label) };
                // An empty heading also counts as filled. In that case columns 1 to 3 take the
                // input background, and only column 4 gets the calculated colours.
                bool empty = TextNormalizer.IsEmptyHeading(item.Label);
                bool filled = empty || TextNormalizer.IsFilledHeading(item.Label);
                // This makes columns 1 to 3. Labels that are not filled headings get the
                // calculated background and foreground; filled ones get the input background and
                // no foreground.
                for (int i = 0; i < 3; i++)
                {
                    row.Add(new TableCell2
                    {
                        Paras = { ReportBlock.Paragraph(Strings.VSView("TMPL_EDITABLE"), false) },
                        Bg = filled ? Strings.VSView("TMPL_INPUT_BG") : Strings.VSView("TMPL_CALCULATED_BG"),
                        Fg = filled ? null : Strings.VSView("TMPL_CALCULATED_FG"),
                    });
                }

                // Column 4 is the value column. It is styled as calculated only for empty
                // headings; otherwise it has no colours of its own.
                row.Add(new TableCell2
                {
                    Paras = { ReportBlock.Paragraph(Strings.VSView("TMPL_EDITABLE"), false) },
                    Bg = empty ? Strings.VSView("TMPL_CALCULATED_BG") : null,
                    Fg = empty ? Strings.VSView("TMPL_CALCULATED_FG") : null,
                });
                // Column 5 holds the reference text from the FieldSpec. It is shaded only for
                // specs made by R.
                row.Add(new TableCell2
                {
                    Paras = { ReportBlock.Paragraph(item.Ref, false) },
                    Bg = item.BwRef ? Strings.VSView("TMPL_REF_BG") : null,
                });

                rows.Add(row);
            }
        }

        // HeaderRows = 1 tells StripFindingsHeadings where data rows begin, so adding header rows
        // here shifts the hidden-row indices.
        return new ReportBlock
        {
            Type = Strings.VSView("TMPL_TABLE_TYPE"),
            Rows = rows,
            HeaderRows = 1,
            ColWidths = ColWidths.ToList(),
            HideEmptyRows = true,
            ValueCol = 4,
            WidthPercent = 50,
        };
    }

    /// <summary>
    /// The block starts with one bold run, followed by one plain run per line. Each of those runs
    /// has TMPL_RUN_LINE_PREFIX prepended.
    /// </summary>
    private static ReportBlock Heading(params string[] lines)
    {
        var runs = new List<TextRun>
        {
            new TextRun { Text = Picker.Pick(Strings.VSView("TMPL_HEADING_PREFIX"), Strings.VSView("TMPL_HEADING_TITLE")), B = true },
        };
        foreach (string line in lines)
        {
            runs.Add(new TextRun { Text = Strings.VSView("TMPL_RUN_LINE_PREFIX") + line });
        }

        return new ReportBlock { Type = Strings.VSView("TMPL_RUNS_TYPE"), Runs = runs };
    }

    /// <summary>
    /// The text goes into a single run in this order: prefix, then the legend when withLegend is
    /// true, then the suffix.
    /// </summary>
    private static ReportBlock MethodologyParagraph(bool withLegend)
    {
        string text = Picker.Pick(Strings.VSView("TMPL_METHODOLOGY_PREFIX_A"), Strings.VSView("TMPL_METHODOLOGY_PREFIX_B"));
        if (withLegend)
        {
            text += Picker.Pick(Strings.VSView("TMPL_METHODOLOGY_LEGEND_PREFIX"), Strings.VSView("TMPL_METHODOLOGY_LEGEND_SUFFIX"));
        }
        text += Picker.Pick(Strings.VSView("TMPL_METHODOLOGY_SUFFIX_A"), Strings.VSView("TMPL_METHODOLOGY_SUFFIX_B"));

        return new ReportBlock { Type = Strings.VSView("TMPL_RUNS_TYPE"), Runs = new List<TextRun> { new TextRun { Text = text } } };
    }

    /// <summary>
    /// Only non-table blocks are tested, after their leading whitespace is trimmed. A block is
    /// removed when its plain text starts with any of the four marker strings. Tables are always
    /// kept.
    /// </summary>
    public static void RemoveHeadingBlocks(ReportDocument doc)
    {
        doc.Blocks.RemoveAll(block =>
        {
            if (!block.IsTable)
            {
                string text = block.PlainText.TrimStart();
                return text.StartsWith(Strings.VSView("TMPL_HEADING_MARKER_A")) ||
                    text.StartsWith(Strings.VSView("TMPL_HEADING_MARKER_B")) ||
                    text.StartsWith(Strings.VSView("TMPL_HEADING_MARKER_C")) ||
                    text.StartsWith(Strings.VSView("TMPL_HEADING_MARKER_D"));
            }
            return false;
        });
    }

    /// <summary>
    /// This builds a throwaway methodology block just to read its plain text, so the result matches
    /// what the templates put into findings.
    /// </summary>
    public static string GetPlainText(bool withLegend)
    {
        return MethodologyParagraph(withLegend).PlainText;
    }

    /// <summary>
    /// Row labels and titles are both normalized before they are compared. Matching rows stay in
    /// the table, and only their indices are written to HiddenRows.
    /// </summary>
    private static void StripFindingsHeadings(ReportDocument doc, string[] titles)
    {
        var set = titles.Select(TextNormalizer.Normalize).ToHashSet();
        foreach (ReportBlock block in doc.Blocks.Where(ax => ax.IsTable && ax.Rows is not null))
        {
            // The indices run from HeaderRows to the last row. Math.Max keeps the count at zero
            // when a table has fewer rows than HeaderRows. Rows that are one cell spanning more
            // than one column are skipped, which excludes section rows.
            var drops = Enumerable.Range(block.HeaderRows, Math.Max(0, block.Rows!.Count - block.HeaderRows))
                .Where(i => (block.Rows![i].Count != 1 || block.Rows[i][0].Span <= 1) &&
                            set.Contains(TextNormalizer.Normalize(block.Rows[i][0].Text)))
                .ToList();
            // If no row matches, an existing HiddenRows value is left as it was rather than being
            // cleared.
            if (drops.Count > 0)
            {
                block.HiddenRows = drops;
            }
        }
    }

    /// <summary>
    /// The first template has its title paragraph, a methodology paragraph with the legend, one
    /// five-section table, and a three-line heading. Its name comes from the same Picker.Pick pair
    /// as the title paragraph.
    /// </summary>
    private static ReportTemplate BuildRtf()
    {
        var findings = new ReportDocument();
        findings.Blocks.Add(ReportBlock.Paragraph(Picker.Pick(Strings.VSView("TMPL_NAME_01_A"), Strings.VSView("TMPL_NAME_01_B")), true));
        findings.Blocks.Add(MethodologyParagraph(true));

        findings.Blocks.Add(Block(
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_01_A"), Strings.VSView("TMPL_SECTION_01_B")),
                C(Strings.VSView("TMPL_ROW_01"), Strings.VSView("TMPL_EDITABLE")),
                R(Strings.VSView("TMPL_ROW_02")),
                R(Strings.VSView("TMPL_ROW_03")),
                R(Strings.VSView("TMPL_ROW_04")),
                R(Strings.VSView("TMPL_ROW_05")),
                R(Strings.VSView("TMPL_ROW_06")),
                R(Strings.VSView("TMPL_ROW_07")),
                C(Strings.VSView("TMPL_ROW_08"), Strings.VSView("TMPL_REF_01")),
                C(Strings.VSView("TMPL_ROW_09"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_10"), Strings.VSView("TMPL_REF_02")),
                C(Strings.VSView("TMPL_ROW_11"), Strings.VSView("TMPL_REF_03")),
                R(Strings.VSView("TMPL_ROW_12")),
                R(Strings.VSView("TMPL_ROW_13")),
                C(Strings.VSView("TMPL_ROW_14"), Strings.VSView("TMPL_REF_04"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_02_A"), Strings.VSView("TMPL_SECTION_02_B")),
                C(Strings.VSView("TMPL_ROW_15"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_16"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_17"), Strings.VSView("TMPL_REF_05")),
                C(Strings.VSView("TMPL_ROW_18"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_19"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_20"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_21"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_22"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_03_A"), Strings.VSView("TMPL_SECTION_03_B")),
                C(Strings.VSView("TMPL_ROW_23"), Strings.VSView("TMPL_REF_06")),
                C(Strings.VSView("TMPL_ROW_24"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_25"), Strings.VSView("TMPL_REF_07")),
                C(Strings.VSView("TMPL_ROW_26"), Strings.VSView("TMPL_REF_08")),
                C(Strings.VSView("TMPL_ROW_27"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_28"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_29"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_30"), Strings.VSView("TMPL_REF_09")),
                C(Strings.VSView("TMPL_ROW_31"), Strings.VSView("TMPL_REF_10")),
                C(Strings.VSView("TMPL_ROW_32"), Strings.VSView("TMPL_REF_11")),
                C(Strings.VSView("TMPL_ROW_33"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_34"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_04_A"), Strings.VSView("TMPL_SECTION_04_B")),
                C(Strings.VSView("TMPL_ROW_35"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_36"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_37"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_38"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_39"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_40"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_41"), Strings.VSView("TMPL_REF_12")),
                C(Strings.VSView("TMPL_ROW_42"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_43"), Strings.VSView("TMPL_REF_13")),
                C(Strings.VSView("TMPL_ROW_44"), Strings.VSView("TMPL_REF_14")),
                C(Strings.VSView("TMPL_ROW_45"), Strings.VSView("TMPL_REF_15")),
                C(Strings.VSView("TMPL_ROW_46"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_47"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_48"), Strings.VSView("TMPL_REF_16")),
                C(Strings.VSView("TMPL_ROW_49"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_50"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_51"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_05_A"), Strings.VSView("TMPL_SECTION_05_B")),
                C(Strings.VSView("TMPL_ROW_52"), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_53_A"), Strings.VSView("TMPL_ROW_53_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_54_A"), Strings.VSView("TMPL_ROW_54_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_55_A"), Strings.VSView("TMPL_ROW_55_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_56_A"), Strings.VSView("TMPL_ROW_56_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_57_A"), Strings.VSView("TMPL_ROW_57_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_58"), Strings.VSView("TMPL_EDITABLE")))));
        // The heading goes last, after the table, in the findings block order.
        findings.Blocks.Add(Heading(Strings.VSView("TMPL_HEADING_LINE_01"), Strings.VSView("TMPL_HEADING_LINE_02"), Strings.VSView("TMPL_HEADING_LINE_03")));

        // This must run after the table is added, because it works on the blocks already in
        // findings. In the 64-row table, the eight hidden labels sit at indices 10, 12, 15, 24,
        // 36, 37, 42 and 54, as long as no other label normalizes to the same text.
        StripFindingsHeadings(findings, HiddenLabels);
        return new ReportTemplate
        {
            Name = Picker.Pick(Strings.VSView("TMPL_NAME_01_A"), Strings.VSView("TMPL_NAME_01_B")),
            Calc = Strings.VSView("TMPL_CALC_FIRST"),
            Findings = findings,
            Impression = ImpressionTable(),
            Author = Strings.VSView("TMPL_AUTHOR_PLACEHOLDER"),
            Scope = SyneRen.Services.TemplateScope.BuiltIn,
        };
    }

    /// <summary>
    /// The second template has a methodology paragraph without the legend and two tables. The first
    /// table has one section and three rows, giving 5 table rows. The second has five sections and
    /// 45 items, giving 51 table rows. This builder never calls StripFindingsHeadings, so no rows
    /// are hidden.
    /// </summary>
    private static ReportTemplate BirdRtf()
    {
        var findings = new ReportDocument();
        findings.Blocks.Add(ReportBlock.Paragraph(Picker.Pick(Strings.VSView("TMPL_NAME_02_A"), Strings.VSView("TMPL_NAME_02_B")), true));
        findings.Blocks.Add(MethodologyParagraph(false));

        // Every row spec in this builder comes from C, so no reference cell here gets the
        // TMPL_REF_BG shading.
        findings.Blocks.Add(Block(
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_06_A"), Strings.VSView("TMPL_SECTION_06_B")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_59_A"), Strings.VSView("TMPL_ROW_59_B")), Strings.VSView("TMPL_REF_17")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_60_A"), Strings.VSView("TMPL_ROW_60_B")), Strings.VSView("TMPL_REF_17")),
                C(Strings.VSView("TMPL_ROW_61"), Strings.VSView("TMPL_EDITABLE")))));

        findings.Blocks.Add(Block(
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_07_A"), Strings.VSView("TMPL_SECTION_07_B")),
                C(Strings.VSView("TMPL_ROW_02"), Strings.VSView("TMPL_REF_17")),
                C(Strings.VSView("TMPL_ROW_04"), Strings.VSView("TMPL_REF_17")),
                C(Strings.VSView("TMPL_ROW_62"), Strings.VSView("TMPL_REF_17")),
                C(Strings.VSView("TMPL_ROW_03"), Strings.VSView("TMPL_REF_18")),
                C(Strings.VSView("TMPL_ROW_05"), Strings.VSView("TMPL_REF_19")),
                C(Strings.VSView("TMPL_ROW_06"), Strings.VSView("TMPL_REF_20")),
                C(Strings.VSView("TMPL_ROW_07"), Strings.VSView("TMPL_REF_21")),
                C(Strings.VSView("TMPL_ROW_08"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_63"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_64"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_36"), Strings.VSView("TMPL_REF_22"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_08_A"), Strings.VSView("TMPL_SECTION_08_B")),
                C(Strings.VSView("TMPL_ROW_15"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_16"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_17"), Strings.VSView("TMPL_REF_05")),
                C(Strings.VSView("TMPL_ROW_65"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_66"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_67"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_68"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_69"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_70"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_21"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_03_A"), Strings.VSView("TMPL_SECTION_03_B")),
                C(Strings.VSView("TMPL_ROW_23"), Strings.VSView("TMPL_REF_23")),
                C(Strings.VSView("TMPL_ROW_24"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_25"), Strings.VSView("TMPL_REF_24")),
                C(Strings.VSView("TMPL_ROW_71"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_26"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_27"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_28"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_29"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_30"), Strings.VSView("TMPL_REF_25")),
                C(Strings.VSView("TMPL_ROW_31"), Strings.VSView("TMPL_REF_26")),
                C(Strings.VSView("TMPL_ROW_32"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_09_A"), Strings.VSView("TMPL_SECTION_09_B")),
                C(Strings.VSView("TMPL_ROW_39"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_40"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_41"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_42"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_72"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_73"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_35"), Strings.VSView("TMPL_REF_27")),
                C(Strings.VSView("TMPL_ROW_45"), Strings.VSView("TMPL_EDITABLE"))),
            Section(
                Picker.Pick(Strings.VSView("TMPL_SECTION_05_A"), Strings.VSView("TMPL_SECTION_05_B")),
                C(Strings.VSView("TMPL_ROW_74"), Strings.VSView("TMPL_EDITABLE")),
                C(Strings.VSView("TMPL_ROW_52"), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_53_A"), Strings.VSView("TMPL_ROW_53_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_55_A"), Strings.VSView("TMPL_ROW_55_B")), Strings.VSView("TMPL_EDITABLE")),
                C(Picker.Pick(Strings.VSView("TMPL_ROW_56_A"), Strings.VSView("TMPL_ROW_56_B")), Strings.VSView("TMPL_EDITABLE")))));
        // The heading here has a single line.
        findings.Blocks.Add(Heading(Strings.VSView("TMPL_HEADING_LINE_04")));

        return new ReportTemplate
        {
            Name = Picker.Pick(Strings.VSView("TMPL_NAME_02_A"), Strings.VSView("TMPL_NAME_02_B")),
            Calc = Strings.VSView("TMPL_CALC_SECOND"),
            Findings = findings,
            Impression = ImpressionTable(),
            Author = Strings.VSView("TMPL_AUTHOR_PLACEHOLDER"),
            Scope = SyneRen.Services.TemplateScope.BuiltIn,
        };
    }

    /// <summary>
    /// Each call returns a new document with three non-bold paragraphs, so the two templates never
    /// share one impression instance.
    /// </summary>
    private static ReportDocument ImpressionTable()
    {
        return new ReportDocument
        {
            Blocks =
            {
                ReportBlock.Paragraph(Strings.VSView("TMPL_IMPRESSION_1"), false),
                ReportBlock.Paragraph(Strings.VSView("TMPL_IMPRESSION_2"), false),
                ReportBlock.Paragraph(Picker.Pick(Strings.VSView("TMPL_IMPRESSION_3_A"), Strings.VSView("TMPL_IMPRESSION_3_B")), false),
            },
        };
    }

    /// <summary>
    /// Label fills the first cell, Ref fills the last cell, and BwRef decides whether the last cell
    /// is shaded.
    /// </summary>
    private sealed record FieldSpec(string Label, string Ref, bool BwRef);
}

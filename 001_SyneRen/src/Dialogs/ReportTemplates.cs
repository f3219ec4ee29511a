/*
 * Builds the two built-in report templates. Each is a findings Document with a bold title, a
 * colour legend, one or more findings tables and a note, plus a shared impression boilerplate.
 * Section and Item values feed FindingsTable, which lays each item out as a six-column row. The
 * row's shading depends on how EchoReportParser classifies the label and on the BwRef flag.
 * Templates builds both templates anew on each enumeration, while IsKnownLabel caches the
 * normalized row labels taken from them on its first call.
 */
using System.Collections.Generic;
using System.Linq;
using Imaging;
using SyneRen.Services;
using Resources;

namespace Dialogs;

internal static class ReportTemplates
{
    public const string DogTheme = "echo-dog";
    public const string CatTheme = "echo-cat";

    public const string HeaderColor = "#163A47";
    public const string LightBackgroundColor = "#F4F6F9";
    public const string TextColor = "#111827";
    public const string DarkColor = "#0A0F15";
    public const string AccentColor = "#24334A";
    public const string WhiteColor = "#FFFFFE";

    /// <summary>
    /// ValueColumn is the value column index; FindingsTable passes it as ValueCol.
    /// </summary>
    public const int ValueColumn = 4;
    public const int ColumnCountLimit = 5;

    /// <summary>
    /// Null until the first IsKnownLabel call and never rebuilt afterwards, so it holds the labels,
    /// in the Localizer language, of that first build. The ??= takes no lock, so concurrent first
    /// calls may each build an equal set.
    /// </summary>
    private static HashSet<string> knownLabels;

    /// <summary>
    /// A lazy iterator: each enumeration calls both builders again, so each caller gets new
    /// Document and ReportTemplate objects, and every Localizer.Choose call inside them runs again.
    /// </summary>
    public static IEnumerable<ReportTemplate> Templates() { yield return BuildFirstTemplate(); yield return BuildSecondTemplate(); }

    /// <summary>
    /// Rows with one cell are the spanning section headings and are left out. The column-header row
    /// has six cells, so the text of the first header counts as a known label too. Both the stored
    /// labels and the query go through EchoReportParser.NormalizeLabel, so matching is done on
    /// normalized forms.
    /// </summary>
    public static bool IsKnownLabel(string canonicalName) => (knownLabels ??= new HashSet<string>(Templates().SelectMany(t => t.Findings.Blocks).Where(b => b.IsTable && b.Rows != null).SelectMany(b => b.Rows).Where(r => r.Count > 1).Select(r => EchoReportParser.NormalizeLabel(r[0].Text)))).Contains(EchoReportParser.NormalizeLabel(canonicalName));

    // A leaf row: label, reference text (an empty one renders a blank) and the BwRef flag off.
    private static TemplateItem Item(string label, string reference = "") => new TemplateItem(label, reference, false);
    /// <summary>
    /// A BwItem has the same blank reference as an empty Item but is flagged for the special reference
    /// shading.
    /// </summary>
    private static TemplateItem BwItem(string label) => new TemplateItem(label, StringTable.GetString15(), true);
    /// <summary>
    /// Pairs a heading with its items; FindingsTable keeps both the section order and the item
    /// order as given.
    /// </summary>
    private static (string Heading, TemplateItem[] Items) Section(string heading, params TemplateItem[] items) => (heading, items);

    // Section banner: heading spanning all columns, followed by one data row per item.
    private static Block2 FindingsTable(params (string Heading, TemplateItem[] Items)[] sections)
    {
        var rows = new List<List<Cell>>();
        // The one header row, marked by HeaderRows = 1 below, has one cell per ColumnHeaders
        // entry.
        rows.Add(ColumnHeaders.Select(h => Cell.FromText(h)).ToList());
        foreach (var (heading, items) in sections)
        {
            // Spanning all six columns makes the banner a one-cell row, which is how the Count > 1
            // filter in IsKnownLabel skips headings.
            Cell headingCell = new() { Span = ColumnHeaders.Length, Bg = StringTable.GetString2348() };
            headingCell.Paras.Add(Block2.FromText(heading, true));
            rows.Add(new() { headingCell });
            foreach (var it in items)
            {
                List<Cell> row = [Cell.FromText(it.Label)]; // col 0 = the label
                // Classification is left to EchoReportParser, so a label it treats as choice or
                // calculated gets its shading here with no marker in the template. For a choice
                // label, isCalcOrChoice is true as well.
                var isChoice = EchoReportParser.IsChoiceLabel(it.Label); var isCalcOrChoice = isChoice || EchoReportParser.IsCalculatedLabel(it.Label);
                // Columns 1 to 3 are shaded with one colour pair for calculated or choice labels
                // and another pair for every other label; a choice label counts as calculated here
                // too.
                for (int i = 0; i < 3; i++) row.Add(new() { Paras = { Block2.FromText(StringTable.GetString15(), false) }, Bg = isCalcOrChoice ? StringTable.GetString2350() : StringTable.GetString1682(), Fg = isCalcOrChoice ? null : StringTable.GetString1683() });
                // Column 4 is the value column (ValueCol = 4); it is shaded only for choice
                // labels and left unstyled otherwise.
                row.Add(new() { Paras = { Block2.FromText(StringTable.GetString15(), false) }, Bg = isChoice ? StringTable.GetString1682() : null, Fg = isChoice ? StringTable.GetString1683() : null });
                // Column 5 holds the reference text. Its GetString2351 shading for BwItem rows is
                // the same background as the sample in the extended legend. Likewise, the
                // GetString2350 shading of calculated rows matches the legend's other shaded
                // sample.
                row.Add(new() { Paras = { Block2.FromText(it.Ref, false) }, Bg = it.BwRef ? StringTable.GetString2351() : null });
                rows.Add(row);
            }
        }
        // ToList gives each table its own copy of ColumnWidths, so changing one table's widths
        // leaves the shared array and the other tables alone. ValueCol points at column 4, which
        // item rows leave for the value.
        return new Block2
        {
            Type = StringTable.GetString1589(), Rows = rows, HeaderRows = 1, ColWidths = ColumnWidths.ToList(),
            HideEmptyRows = true, ValueCol = ValueColumn, WidthPercent = 50,
        };
    }

    private static Block2 NoteBlock(params string[] lines)
    {
        // A note is a bold localized heading run, then one run per line, each prefixed with the
        // GetString2354 text; an empty lines array leaves only the heading.
        List<Run2> runs = [new Run2 { Text = Localizer.Choose(StringTable.GetString2352(), StringTable.GetString2353()), Bold = true }];
        foreach (var line in lines)
        {
            runs.Add(new Run2 { Text = StringTable.GetString2354() + line });
        }
        return new Block2 { Type = StringTable.GetString1819(), Runs = runs };
    }

    /// <summary>
    /// The extended legend adds a separator, a sample styled like BwItem reference cells, and its
    /// caption. The first template, which has BwItem rows, asks for it; the second, which has none,
    /// does not.
    /// </summary>
    private static Block2 LegendBlock(bool extended)
    {
        List<Run2> runs =
        [
            new Run2 { Text = StringTable.GetString2355() },
            new Run2 { Text = Localizer.Choose(StringTable.GetString2356(), StringTable.GetString2357()), Bold = true, Color = StringTable.GetString1953() },
            new Run2 { Text = Localizer.Choose(StringTable.GetString2358(), StringTable.GetString2359()) },
            new Run2 { Text = Localizer.Choose(StringTable.GetString2360(), StringTable.GetString2361()), Bold = true, Color = StringTable.GetString2362(), Bg = StringTable.GetString2350() },
            new Run2 { Text = Localizer.Choose(StringTable.GetString2363(), StringTable.GetString2364()) },
        ];
        if (extended)
        {
            runs.Add(new Run2 { Text = StringTable.GetString2365() });
            runs.Add(new Run2 { Text = Localizer.Choose(StringTable.GetString2366(), StringTable.GetString2367()), Bold = true, Color = StringTable.GetString2362(), Bg = StringTable.GetString2351() });
            runs.Add(new Run2 { Text = Localizer.Choose(StringTable.GetString2368(), StringTable.GetString2369()) });
        }
        runs.Add(new Run2 { Text = Localizer.Choose(StringTable.GetString2370(), StringTable.GetString2371()) });
        return new Block2 { Type = StringTable.GetString1819(), Runs = runs };
    }

    /// <summary>
    /// The first template has a title, the extended legend, one findings table of five sections and
    /// a three-line note. Its Name repeats the title's Localizer.Choose pair.
    /// </summary>
    private static ReportTemplate BuildFirstTemplate()
    {
        Document doc = new();
        doc.Blocks.Add(Block2.FromText(Localizer.Choose(StringTable.GetString2372(), StringTable.GetString2373()), true));
        doc.Blocks.Add(LegendBlock(true));
        // All five sections go into one FindingsTable, so the whole findings list is a single
        // table under one header row.
        doc.Blocks.Add(FindingsTable(
            Section(Localizer.Choose(StringTable.GetString2374(), StringTable.GetString2375()),
                Item(StringTable.GetString2376(), StringTable.GetString15()),
                BwItem(StringTable.GetString2377()), BwItem(StringTable.GetString2378()), BwItem(StringTable.GetString2379()), BwItem(StringTable.GetString2380()),
                BwItem(StringTable.GetString2381()), BwItem(StringTable.GetString2382()),
                Item(StringTable.GetString2383(), StringTable.GetString2384()),
                Item(StringTable.GetString2385(), StringTable.GetString15()),
                Item(StringTable.GetString2386(), StringTable.GetString2387()),
                Item(StringTable.GetString2388(), StringTable.GetString2389()),
                BwItem(StringTable.GetString2390()), BwItem(StringTable.GetString2391()),
                Item(StringTable.GetString2392(), StringTable.GetString2393())),
            Section(Localizer.Choose(StringTable.GetString2394(), StringTable.GetString2395()),
                Item(StringTable.GetString2396(), StringTable.GetString15()), Item(StringTable.GetString2397(), StringTable.GetString15()),
                Item(StringTable.GetString2398(), StringTable.GetString2399()), Item(StringTable.GetString2400(), StringTable.GetString15()),
                Item(StringTable.GetString2401(), StringTable.GetString15()), Item(StringTable.GetString2402(), StringTable.GetString15()),
                Item(StringTable.GetString2403(), StringTable.GetString15()), Item(StringTable.GetString2404(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2405(), StringTable.GetString2406()),
                Item(StringTable.GetString2407(), StringTable.GetString2408()), Item(StringTable.GetString2409(), StringTable.GetString15()),
                Item(StringTable.GetString2410(), StringTable.GetString2411()), Item(StringTable.GetString2412(), StringTable.GetString2413()),
                Item(StringTable.GetString2414(), StringTable.GetString15()), Item(StringTable.GetString2415(), StringTable.GetString15()),
                Item(StringTable.GetString2416(), StringTable.GetString15()), Item(StringTable.GetString2417(), StringTable.GetString2418()),
                Item(StringTable.GetString2419(), StringTable.GetString2420()), Item(StringTable.GetString2421(), StringTable.GetString2422()),
                Item(StringTable.GetString2423(), StringTable.GetString15()), Item(StringTable.GetString2424(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2425(), StringTable.GetString2426()),
                Item(StringTable.GetString2427(), StringTable.GetString15()), Item(StringTable.GetString2428(), StringTable.GetString15()),
                Item(StringTable.GetString2429(), StringTable.GetString15()), Item(StringTable.GetString2430(), StringTable.GetString15()),
                Item(StringTable.GetString2431(), StringTable.GetString15()), Item(StringTable.GetString2432(), StringTable.GetString15()),
                Item(StringTable.GetString2433(), StringTable.GetString2434()), Item(StringTable.GetString2435(), StringTable.GetString15()),
                Item(StringTable.GetString2436(), StringTable.GetString2437()), Item(StringTable.GetString2438(), StringTable.GetString2439()),
                Item(StringTable.GetString2440(), StringTable.GetString2441()), Item(StringTable.GetString2442(), StringTable.GetString15()),
                Item(StringTable.GetString2443(), StringTable.GetString15()), Item(StringTable.GetString2444(), StringTable.GetString2445()),
                Item(StringTable.GetString2446(), StringTable.GetString15()), Item(StringTable.GetString2447(), StringTable.GetString15()),
                Item(StringTable.GetString2448(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2449(), StringTable.GetString2450()),
                Item(StringTable.GetString2451(), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2452(), StringTable.GetString2453()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2454(), StringTable.GetString2455()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2456(), StringTable.GetString2457()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2458(), StringTable.GetString2459()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2460(), StringTable.GetString2461()), StringTable.GetString15()),
                Item(StringTable.GetString2462(), StringTable.GetString15()))));
        // Each argument becomes its own prefixed run under the note heading.
        doc.Blocks.Add(NoteBlock(
            StringTable.GetString2463(),
            StringTable.GetString2464(),
            StringTable.GetString2465()));
        // Each template calls BuildImpression itself, so the two never share an impression
        // Document.
        return new()
        {
            Name = Localizer.Choose(StringTable.GetString2372(), StringTable.GetString2373()), Calc = StringTable.GetString2466(),
            Findings = doc, Impression = BuildImpression(), Author = StringTable.GetString12(), Scope = TemplateScope.BuiltIn,
        };
    }

    /// <summary>
    /// The second template splits its findings into two tables: a short one with a single
    /// three-item section, and a longer one with five sections. Several labels that are BwItem rows
    /// in the first template come back here as plain Items with a reference text, so their
    /// reference cells lose the BwRef shading, and this template's legend has no BwRef sample.
    /// </summary>
    private static ReportTemplate BuildSecondTemplate()
    {
        Document doc = new();
        doc.Blocks.Add(Block2.FromText(Localizer.Choose(StringTable.GetString2467(), StringTable.GetString2468()), true));
        doc.Blocks.Add(LegendBlock(false));
        doc.Blocks.Add(FindingsTable(
            Section(Localizer.Choose(StringTable.GetString2469(), StringTable.GetString2470()),
                Item(Localizer.Choose(StringTable.GetString2471(), StringTable.GetString2472()), StringTable.GetString2473()),
                Item(Localizer.Choose(StringTable.GetString2474(), StringTable.GetString2475()), StringTable.GetString2473()),
                Item(StringTable.GetString2476(), StringTable.GetString15()))));
        // Each FindingsTable call builds its own header row, so this second table repeats the
        // column headers.
        doc.Blocks.Add(FindingsTable(
            Section(Localizer.Choose(StringTable.GetString2477(), StringTable.GetString2478()),
                Item(StringTable.GetString2377(), StringTable.GetString2473()), Item(StringTable.GetString2379(), StringTable.GetString2473()),
                Item(StringTable.GetString2479(), StringTable.GetString2473()), Item(StringTable.GetString2378(), StringTable.GetString2480()),
                Item(StringTable.GetString2380(), StringTable.GetString2481()), Item(StringTable.GetString2381(), StringTable.GetString2482()),
                Item(StringTable.GetString2382(), StringTable.GetString2483()), Item(StringTable.GetString2383(), StringTable.GetString15()),
                Item(StringTable.GetString2484(), StringTable.GetString15()), Item(StringTable.GetString2485(), StringTable.GetString15()),
                Item(StringTable.GetString2428(), StringTable.GetString2486())),
            Section(Localizer.Choose(StringTable.GetString2487(), StringTable.GetString2488()),
                Item(StringTable.GetString2396(), StringTable.GetString15()), Item(StringTable.GetString2397(), StringTable.GetString15()),
                Item(StringTable.GetString2398(), StringTable.GetString2399()), Item(StringTable.GetString2489(), StringTable.GetString15()),
                Item(StringTable.GetString2490(), StringTable.GetString15()), Item(StringTable.GetString2491(), StringTable.GetString15()),
                Item(StringTable.GetString2492(), StringTable.GetString15()), Item(StringTable.GetString2493(), StringTable.GetString15()),
                Item(StringTable.GetString2494(), StringTable.GetString15()), Item(StringTable.GetString2403(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2405(), StringTable.GetString2406()),
                Item(StringTable.GetString2407(), StringTable.GetString2495()), Item(StringTable.GetString2409(), StringTable.GetString15()),
                Item(StringTable.GetString2410(), StringTable.GetString2496()), Item(StringTable.GetString2497(), StringTable.GetString15()),
                Item(StringTable.GetString2412(), StringTable.GetString15()), Item(StringTable.GetString2414(), StringTable.GetString15()),
                Item(StringTable.GetString2415(), StringTable.GetString15()), Item(StringTable.GetString2416(), StringTable.GetString15()),
                Item(StringTable.GetString2417(), StringTable.GetString2498()), Item(StringTable.GetString2419(), StringTable.GetString2499()),
                Item(StringTable.GetString2421(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2500(), StringTable.GetString2501()),
                Item(StringTable.GetString2431(), StringTable.GetString15()), Item(StringTable.GetString2432(), StringTable.GetString15()),
                Item(StringTable.GetString2433(), StringTable.GetString15()), Item(StringTable.GetString2435(), StringTable.GetString15()),
                Item(StringTable.GetString2502(), StringTable.GetString15()), Item(StringTable.GetString2503(), StringTable.GetString15()),
                Item(StringTable.GetString2427(), StringTable.GetString2504()), Item(StringTable.GetString2440(), StringTable.GetString15())),
            Section(Localizer.Choose(StringTable.GetString2449(), StringTable.GetString2450()),
                Item(StringTable.GetString2505(), StringTable.GetString15()),
                Item(StringTable.GetString2451(), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2452(), StringTable.GetString2453()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2456(), StringTable.GetString2457()), StringTable.GetString15()),
                Item(Localizer.Choose(StringTable.GetString2458(), StringTable.GetString2459()), StringTable.GetString15()))));
        doc.Blocks.Add(NoteBlock(
            StringTable.GetString2506()));
        return new()
        {
            Name = Localizer.Choose(StringTable.GetString2467(), StringTable.GetString2468()), Calc = StringTable.GetString2507(),
            Findings = doc, Impression = BuildImpression(), Author = StringTable.GetString12(), Scope = TemplateScope.BuiltIn,
        };
    }

    // Impression boilerplate shared by both stock templates.
    private static Document BuildImpression() => new()
    {
        Blocks = { Block2.FromText(StringTable.GetString2508(), false), Block2.FromText(StringTable.GetString2100(), false), Block2.FromText(Localizer.Choose(StringTable.GetString2509(), StringTable.GetString2510()), false) },
    };

    /// <summary>
    /// Static readonly, so the Localizer.Choose calls here run once at type initialization, unlike
    /// the choices made on each template build; the sixth header is not localized. Its length sets
    /// both the header row's cell count and the banner span.
    /// </summary>
    private static readonly string[] ColumnHeaders =
    {
        Localizer.Choose(StringTable.GetString2511(), StringTable.GetString2512()),
        Localizer.Choose(StringTable.GetString1581(), StringTable.GetString1582()),
        Localizer.Choose(StringTable.GetString1583(), StringTable.GetString1584()),
        Localizer.Choose(StringTable.GetString1585(), StringTable.GetString1586()),
        Localizer.Choose(StringTable.GetString1587(), StringTable.GetString1588()),
        StringTable.GetString2513(),
    };

    /// <summary>
    /// One width per header, six in all; the label column gets the largest and the value column the
    /// next largest.
    /// </summary>
    private static readonly double[] ColumnWidths = { 1.6, 0.7, 0.7, 0.7, 1.25, 1d };

    /// <summary>
    /// BwRef selects the GetString2351 reference shading; Item sets it false and BwItem sets it
    /// true.
    /// </summary>
    private sealed record TemplateItem(string Label, string Ref, bool BwRef);
}

/*
 * Recognises measurement tables in a WPF FlowDocument echo report and fills their derived cells in
 * place. FillCalculatedCells walks the document's tables, including those nested in Sections. It
 * maps each row's normalised label to its input, value and reference cells, using the header row
 * when one parses and a fixed label/value/reference layout otherwise. It first averages the input
 * cells of plain measurement rows, then reads those value cells to compute ratios, indices and
 * reference values. The CalcRows and ChoiceRows sets mark rows that must not be averaged, and
 * GetChoices supplies per-formula option lists for choice rows. Every row-label lookup goes
 * through NormalizeLabel, so spacing and letter case in labels do not affect matching.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using Imaging;
using Resources;

namespace Dialogs;

/// <summary>
/// Echo report document helpers – recognition of Echo tables and
/// automatic calculations (Teichholz, Simpson).
/// </summary>
internal static class EchoReportParser
{
    // ── Canonical parameter labels ────────────────────────────────────────
    public const string BodyWeight = "BW (kg)";
    /// <summary>
    /// Fixed label texts for the report parameters; each constant pairs a short name with its unit
    /// or suffix in parentheses.
    /// </summary>
    public const string BodySurfaceArea = "BSA (m²)";
    public const string IvsDiastole = "IVSd (mm)";
    public const string LvidDiastole = "LVIDd (mm)";
    public const string LvfwDiastole = "LVFWd (mm)";
    public const string IvsSystole = "IVSs (mm)";
    public const string LvidSystole = "LVIDs (mm)";
    public const string LvfwSystole = "LVFWs (mm)";
    public const string FractionalShortening = "FS (%)";
    public const string LvidDiastoleIncrease = "LVIDd inc%";
    public const string LvidSystoleIncrease = "LVIDs inc%";
    public const string LvidDiastoleToAorta = "LVIDd/Ao";
    public const string LvidDiastoleNormalized = "LVIDdN";
    public const string LvidSystoleNormalized = "LVIDsN";
    public const string EndDiastolicVolumeIndex = "EDVI (mL/m²)";
    public const string EndSystolicVolumeIndex = "ESVI (mL/m²)";
    public const string RelativeWallThickness = "RWT";
    public const string LvMassIndex = "LVMI (g/m²)";
    public const string LvGeometry = "LV geometry";
    public const string LvImpTeiIndex = "LVIMP (Tei index)";
    public const string LvSPrimeMax = "LV S'max (cm/s)";
    public const string AortaDiameter = "Ao (mm)";
    public const string LeftAtriumDiameter = "LA (mm)";
    public const string LaToAortaRatio = "LA/Ao";
    public const string LaFractionalAreaChange = "LA FAC (%)";
    public const string LaDiameterSystole = "LADs (mm)";
    public const string LaDiameterDiastole = "LADd (mm)";
    public const string LaFractionalShortening = "LA FS (%)";
    public const string MitralProlapse = "Mitral prolapse (mm)";
    public const string MitralProlapseToAorta = "MV prolapse/Ao";
    public const string MrVelocity = "MR vel (m/s)";
    public const string MrVti = "MR VTI (cm)";
    public const string PisaRadius = "PISA r (cm)";
    public const string AliasingVelocity = "Aliasing vel (cm/s)";
    public const string RegurgitantFlow = "Rflow (mL/s)";
    public const string EffectiveRegurgitantOrificeArea = "EROA (cm²)";
    public const string RegurgitantVolume = "Rvol (mL)";
    public const string EVelocity = "E vel (m/s)";
    public const string AVelocity = "A vel (m/s)";
    public const string EToA = "E/A";
    public const string SPrimeVelocity = "S' (cm/s)";
    public const string EPrimeVelocity = "E' (cm/s)";
    public const string APrimeVelocity = "A' (cm/s)";
    public const string EPrimeToAPrime = "E'/A'";
    public const string IsovolumicRelaxationTime = "IVRT (ms)";
    public const string EToEPrime = "E/E'";
    public const string EToIvrt = "E/IVRT";
    public const string MitralCloseToOpenTime = "MCO (ms)";
    public const string LvEjectionTime = "LV ET (ms)";
    public const string AvVelocity = "AV vel (m/s)";
    public const string LvotVelocity = "LVOT vel (m/s)";
    public const string ArVelocity = "AR vel (m/s)";
    public const string ArPressureHalfTime = "AR PHT (ms)";
    public const string AortaPulmonaryLevel = "Ao, PA level (mm)";
    public const string MainPulmonaryArteryDiameter = "MPA (mm)";
    public const string MpaToAortaRatio = "MPA/Ao";
    public const string PvVelocity = "PV vel (m/s)";
    public const string PrVelocity = "PR vel (m/s)";
    public const string MeanPulmonaryArteryPressure = "MPAP (mmHg)";
    public const string TrVelocity = "TR vel (m/s)";
    public const string SystolicPulmonaryArteryPressure = "SPAP (mmHg)";
    public const string RvotDiastole = "RVOTed (mm)";
    public const string RvotSystole = "RVOTes (mm)";
    public const string RvotFractionalShortening = "RVOT FS (%)";
    public const string RpaSystole = "RPAs (mm)";
    public const string RpaDiastole = "RPAd (mm)";
    public const string RpaDiastoleIndex = "RPAD index (%)";
    public const string RightAtrialArea = "RAA (cm²)";
    public const string RightAtrialAreaIndex = "RAA index";
    public const string RightVentricularEndDiastolicArea = "RVEDA (cm²)";
    public const string RightVentricularEndDiastolicAreaIndex = "RVEDA index";
    public const string PvVti = "PV VTI (cm)";
    public const string AvVti = "AV VTI (cm)";
    public const string QpQsPda = "Qp/Qs (PDA)";
    public const string QpQsShunt = "Qp/Qs (VSD·ASD)";
    public const string MrIntensity = "MR intensity";
    public const string PsmFinding = "PSM";
    public const string HepaticVeinDilation = "HV or CVC dilation";
    public const string PvFlowNotching = "PV flow notching";
    public const string SystolicAnteriorMotion = "SAM";
    public const string LaThrombusOrSec = "LA thrombus or SEC";
    public const string EToAFusion = "E/A fusion";
    public const string Phenotype = "Phenotype";
    public const string AcvimStage = "ACVIM stage";
    public const string DynamicLvotObstruction = "DLVOTO";
    public const string DynamicRvotObstruction = "DRVOTO";
    public const string LaDRplaDiameter = "LAD RPLA (mm)";

    // ── Categorisation ───────────────────────────────────────────────────

    private static readonly HashSet<string> CalcRows = new(
        new[]
        {
            StringTable.BsaLabel(), StringTable.FractionalShorteningLabel(),
            StringTable.LviddIncreaseLabel(), StringTable.LvidsIncreaseLabel(),
            StringTable.LviddAortaLabel(), StringTable.LviddNormalizedLabel(),
            StringTable.LvidsNormalizedLabel(), StringTable.EdviLabel(),
            StringTable.EsviLabel(), StringTable.RwtLabel(),
            StringTable.LvmiLabel(), StringTable.LvGeometryLabel(),
            StringTable.TeiIndexLabel(), StringTable.LaAortaLabel(),
            StringTable.EjectionFractionLabel(), StringTable.MpaAortaLabel(),
            StringTable.RegurgitantFlowLabel(), StringTable.EroaLabel(),
            StringTable.RegurgitantVolumeLabel(), StringTable.EToALabel(),
            StringTable.EPrimeToAPrimeLabel(), StringTable.EToEPrimeLabel(),
            StringTable.EToIvrtLabel(), StringTable.MitralProlapseAortaLabel(),
            StringTable.MpapLabel(), StringTable.SpapLabel(),
            StringTable.RvotFractionalShorteningLabel(), StringTable.LaFractionalShorteningLabel(),
            StringTable.RaaIndexLabel(), StringTable.RvedaIndexLabel(),
            StringTable.QpQsPdaLabel(), StringTable.QpQsShuntLabel(),
        }.Select(NormalizeLabel));

    /// <summary>
    /// Labels of rows whose value is picked from a list rather than typed or computed.
    /// FillCalculatedCells never averages these rows, and IsChoiceLabel tests against this set.
    /// Where Localizer.Choose is used, only the variant it returns at type initialisation is
    /// stored.
    /// </summary>
    private static readonly HashSet<string> ChoiceRows = new(
        new[]
        {
            StringTable.MrIntensityLabel(), StringTable.PresenceFindingLabel1(),
            StringTable.PresenceFindingLabel2(), StringTable.PresenceFindingLabel3(),
            StringTable.PresenceFindingLabel4(), StringTable.GradedFindingLabel(),
            StringTable.PresenceFindingLabel5(), StringTable.PresenceFindingLabel6(),
            StringTable.PresenceFindingLabel7(), StringTable.PhenotypeLabel(),
            StringTable.AcvimStageLabel(),
            Localizer.Choose(StringTable.SeverityFindingLabel1Alternate(), StringTable.SeverityFindingLabel1()),
            Localizer.Choose(StringTable.EquivocalFindingLabelAlternate(), StringTable.EquivocalFindingLabel()),
            Localizer.Choose(StringTable.SeverityFindingLabel2Alternate(), StringTable.SeverityFindingLabel2()),
            Localizer.Choose(StringTable.GradeFindingLabelAlternate(), StringTable.GradeFindingLabel()),
            Localizer.Choose(StringTable.PresenceFindingLabelAlternate(), StringTable.PresenceFindingLabel()),
            StringTable.TeichholzFindingLabel(),
        }.Select(NormalizeLabel));

    /// <summary>
    /// Option arrays shared by several dictionary entries below. GetChoices returns these array
    /// instances directly, so every label mapped to SeverityChoices receives the same array object.
    /// </summary>
    private static readonly string[] SeverityChoices = [StringTable.OptionNone(), StringTable.SeverityOption1(),
        StringTable.SeverityOption2(), StringTable.SeverityOption3()];
    private static readonly string[] PresenceChoices = [StringTable.OptionPresent(), StringTable.OptionNone()];
    private static readonly string[] GradeChoices = [StringTable.OptionNone(), StringTable.GradeOption1(),
        StringTable.GradeOption2(), StringTable.GradeOption3(), StringTable.GradeOption4()];
    /// <summary>
    /// Option lists used when the Simpson formula is active. The keys are normalised through
    /// ToDictionary, so two labels that normalise to the same text would make that call throw
    /// during type initialisation.
    /// </summary>
    private static readonly Dictionary<string, string[]> SimpsonChoices = new Dictionary<string, string[]>
    {
        [StringTable.SeverityFindingLabel1()] = SeverityChoices,
        [StringTable.SeverityFindingLabel2()] = SeverityChoices,
        [StringTable.GradeFindingLabel()] = GradeChoices,
        [StringTable.GradedFindingLabel()] = [StringTable.OptionNone(), StringTable.GradedOption1(), StringTable.GradedOption2()],
        [StringTable.PresenceFindingLabel4()] = PresenceChoices,
        [StringTable.PresenceFindingLabel5()] = PresenceChoices,
        [StringTable.PresenceFindingLabel6()] = PresenceChoices,
        [StringTable.PresenceFindingLabel7()] = PresenceChoices,
        [StringTable.PhenotypeLabel()] = [StringTable.PhenotypeOption1(), StringTable.PhenotypeOption2(),
        StringTable.PhenotypeOption3(), StringTable.PhenotypeOption4(), StringTable.PhenotypeOption5(),
        StringTable.PhenotypeOption6(), StringTable.PhenotypeOption7(), StringTable.PhenotypeOption8(),
        StringTable.PhenotypeOption9(), StringTable.PhenotypeOption10(), StringTable.PhenotypeOption11()],
        [StringTable.AcvimStageLabel()] = [StringTable.StageOption1(), StringTable.StageOption2(), StringTable.StageOption3(), StringTable.StageOption4(), StringTable.StageOption5()]
    }.ToDictionary(static kv => NormalizeLabel(kv.Key), static kv => kv.Value);
    /// <summary>
    /// Option lists for the Teichholz formula. The set of labels differs from the Simpson map: for
    /// example, MR intensity and the equivocal finding appear only here, and the phenotype appears
    /// only there.
    /// </summary>
    private static readonly Dictionary<string, string[]> TeichholzChoices = new Dictionary<string, string[]>
    {
        [StringTable.MrIntensityLabel()] = SeverityChoices,
        [StringTable.SeverityFindingLabel1()] = SeverityChoices,
        [StringTable.SeverityFindingLabel2()] = SeverityChoices,
        [StringTable.EquivocalFindingLabel()] = [StringTable.OptionPresent(), StringTable.OptionNone(), StringTable.OptionEquivocal()],
        [StringTable.GradeFindingLabel()] = GradeChoices,
        [StringTable.PresenceFindingLabel()] = PresenceChoices,
        [StringTable.PresenceFindingLabel1()] = PresenceChoices,
        [StringTable.PresenceFindingLabel2()] = PresenceChoices,
        [StringTable.PresenceFindingLabel3()] = PresenceChoices,
        [StringTable.TeichholzFindingLabel()] = [StringTable.TeichholzOption1(), StringTable.TeichholzOption2(), StringTable.TeichholzOption3()],
        [StringTable.AcvimStageLabel()] = [StringTable.StageOption1(), StringTable.StageOption2(), StringTable.StageOption3(), StringTable.StageOption4(), StringTable.StageOption5()]
    }.ToDictionary(static kv => NormalizeLabel(kv.Key), static kv => kv.Value);

    // ── Table detection ──────────────────────────────────────────────────

    /// <summary>Returns whether the label belongs to a calculated row.</summary>
    public static bool IsCalculatedLabel(string displayText)
        => CalcRows.Contains(NormalizeLabel(displayText));

    /// <summary>Returns the selectable entries for a label under the given formula.</summary>
    public static string[]? GetChoices(string displayText, string calc)
    {
        // Picks the option map by comparing calc with the two formula names. Any other formula
        // string leaves recommendations null, and the method then returns null for every label.
        var recommendations = calc == StringTable.FormulaSimpson()
            ? SimpsonChoices
            : calc == StringTable.FormulaTeichholz()
                ? TeichholzChoices
                : null;
        // The label is normalised and any leading '★' characters are stripped, so "★ LVIDd (mm)"
        // and "lvidd(mm)" resolve to the same key. A label missing from the chosen map also yields
        // null.
        return recommendations != null
            && recommendations.TryGetValue(NormalizeLabel(displayText).TrimStart('★'), out var recommended)
            ? recommended
            : null;
    }

    /// <summary>
    /// Uses the same star-stripping as GetChoices, so a starred label still counts as a choice row.
    /// </summary>
    public static bool IsChoiceLabel(string displayText)
        => ChoiceRows.Contains(NormalizeLabel(displayText).TrimStart('★'));

    /// <summary>Maps header texts to the input, average and reference column indices.</summary>
    public static ColumnMap? ParseColumnMap(IReadOnlyList<string> headers)
    {
        // Header texts are only trimmed, not normalised, so a header must match the expected
        // column name exactly apart from surrounding whitespace.
        var names = headers.Select(static h => h.Trim()).ToList();
        // Index 0 is the label column, so an average column found there, or not found at all
        // (IndexOf returns -1), gives no map. FindColumnMap's caller then falls back to the
        // label/value/reference layout.
        var average = names.IndexOf(Localizer.Choose(StringTable.AverageColumnPrimary(), StringTable.AverageColumnSecondary()));
        if (average < 1) return null;

        // Collects the columns of the three measurement headers. Headers that are absent (-1) or
        // sit in column 0 are dropped, so Inputs may hold zero to three indices, in measurement
        // order.
        var inputs = new[]
            {
                Localizer.Choose(StringTable.Measurement1ColumnPrimary(), StringTable.Measurement1ColumnSecondary()),
                Localizer.Choose(StringTable.Measurement2ColumnPrimary(), StringTable.Measurement2ColumnSecondary()),
                Localizer.Choose(StringTable.Measurement3ColumnPrimary(), StringTable.Measurement3ColumnSecondary())
            }
            .Select(header => names.IndexOf(header))
            .Where(index => index > 0)
            .ToArray();
        // The reference column index is -1 when that header is absent; FillCalculatedCells checks
        // Ref >= 0 before using it.
        return new ColumnMap(inputs, average, names.IndexOf(StringTable.ReferenceColumn()));
    }

    /// <summary>Reads the column layout from the table's header row, or from its first row.</summary>
    public static ColumnMap? FindColumnMap(Table table)
    {
        // The first row counts as a header when no row carries the header tag, so any table with
        // at least one row produces a header row here.
        var headerRow = FindHeaderRow(table);
        if (headerRow == null) return null;
        // Returns null whenever the header texts lack the average column, even though a header row
        // was found.
        return ParseColumnMap(headerRow.Cells.Select(GetCellText).ToList());
    }

    /// <summary>
    /// Returns the first row tagged with FlowDocumentConverter.HeaderRowTag, otherwise the table's
    /// first row across all row groups. It returns null only for a table with no rows.
    /// </summary>
    private static TableRow? FindHeaderRow(Table table)
    {
        var rows = table.RowGroups.SelectMany(static g => g.Rows).ToList();
        // Equals is used because Tag is an object, so a boxed or reference tag compares by value
        // rather than by identity.
        return rows.FirstOrDefault(static r => Equals(r.Tag, FlowDocumentConverter.HeaderRowTag)) ?? rows.FirstOrDefault();
    }

    /// <summary>Scans a FlowDocument for Echo tables and fills the calculated cells. Returns whether any cell changed.</summary>
    public static bool FillCalculatedCells(FlowDocument document, string calc)
    {
        // Any formula other than Teichholz or Simpson changes nothing and reports false.
        if (calc != StringTable.FormulaTeichholz() && calc != StringTable.FormulaSimpson())
            return false;
        // A single state gathers rows from every table, so a parameter found in one table can feed
        // a calculation whose result lives in another.
        var state = new ReportState { Entries = new Dictionary<string, MeasureCells>() };
        foreach (var table in EnumerateTables(document.Blocks))
        {
            // The column map is worked out per table, so different tables may use different
            // layouts.
            var columnMap = FindColumnMap(table);
            // The header row is looked up again so it can be skipped below, in case it is untagged
            // and was only chosen because it is the first row.
            var headerRow = FindHeaderRow(table);
            foreach (var rg in table.RowGroups)
                foreach (var row in rg.Rows)
                {
                    // Column-spanning row = section title.
                    if (row.Cells.Count < 2 || row.Cells[0].ColumnSpan > 1) continue;
                    // Tagged header rows are skipped in every layout.
                    if (Equals(row.Tag, FlowDocumentConverter.HeaderRowTag)) continue;
                    // An untagged first row is skipped only when it parsed as a header. When there
                    // is no map, that row is read as data under the fallback layout.
                    if (columnMap != null && ReferenceEquals(row, headerRow)) continue;
                    // Keys are whitespace-free and lower-case, for example "LVIDd (mm)" becomes
                    // "lvidd(mm)".
                    var key = NormalizeLabel(GetCellText(row.Cells[0]));
                    // Empty labels are ignored, and the first row with a given label wins. A later
                    // duplicate in the same or another table is never read or written.
                    if (key.Length == 0 || state.Entries.ContainsKey(key)) continue;
                    if (columnMap is { } map)
                    {
                        // Rows too short to reach the average column are left out entirely, so
                        // they can neither be averaged nor receive computed values.
                        if (row.Cells.Count <= map.AverageColumn) continue;
                        // Input columns beyond the row's cell count are dropped, so a short row
                        // may carry fewer inputs than the header lists.
                        state.Entries[key] = new MeasureCells
                        {
                            InputCells = map.Inputs.Where(i => i < row.Cells.Count).Select(i => row.Cells[i]).ToArray(),
                            ValueCell = row.Cells[map.AverageColumn],
                            RefCell = map.Ref >= 0 && map.Ref < row.Cells.Count ? row.Cells[map.Ref] : null
                        };
                    }
                    else
                    {
                        // Fallback: label, value and reference columns.
                        state.Entries[key] = new MeasureCells { ValueCell = row.Cells[1], RefCell = row.Cells.Count > 2 ? row.Cells[2] : null };
                    }
                }
        }
        // A document with no usable rows returns false before any calculation runs.
        if (state.Entries.Count == 0) return false;

        // Changed is set to true by any later cell write whose text differs from the cell's
        // current text.
        state.Changed = false;
        foreach (var (key, set) in state.Entries)
        {
            // Only rows with input cells are averaged, so fallback-layout rows, whose InputCells
            // stay empty, are never touched here. Calculated and choice rows are also skipped, so
            // their value cells are left for the calculations below.
            if (set.InputCells.Length == 0 || CalcRows.Contains(key) || ChoiceRows.Contains(key.TrimStart('★'))) continue;
            // Empty inputs are dropped before parsing, so blank measurement cells do not count
            // towards the average.
            var inputs = set.InputCells.Select(GetCellText).Where(static s => s.Length > 0).ToList();
            // OfType<double> discards the nulls that ParseNumber returns for unreadable text, for
            // example inputs "40", "42" and "n/a" average to 41.
            var values = inputs.Select(ParseNumber).OfType<double>().ToList();
            // With no numeric input, the first non-empty input text is copied over as is, and the
            // GetString15 text is used when every input is blank.
            var avg = values.Count == 0
                ? inputs.FirstOrDefault() ?? StringTable.GetString15()
                : values.Average().ToString(StringTable.RatioFormat(), CultureInfo.InvariantCulture);
            state.Changed |= SetCellText(set.ValueCell, avg);
        }

        // BSA & indexing.
        state.Weight = GetNumber(StringTable.BodyWeightLabel(), ref state);
        var bw = state.Weight;
        // BSA is 10.1 × BW^0.67 / 100, for example BW 10 kg gives 10.1 × 4.677 / 100 ≈ 0.472 m². A
        // missing, zero or negative weight gives null, which Set writes as the GetString15 text.
        state.BodySurface = bw is > 0
            ? 10.1 * Math.Pow(bw.Value, 0.67) / 100
            : null;
        var bsa = state.BodySurface;
        Set(StringTable.BsaLabel(), bsa, StringTable.AreaFormat(), ref state);

        // LV diameters & indexing.
        var ivsd = GetNumber(StringTable.IvsdLabel(), ref state);
        var lviDd = GetNumber(StringTable.LviddLabel(), ref state);
        var lvFwd = GetNumber(StringTable.LvfwdLabel(), ref state);
        var lviDs = GetNumber(StringTable.LvidsLabel(), ref state);
        var ao = GetNumber(StringTable.AortaLabel(), ref state);

        // FS is (LVIDd − LVIDs) / LVIDd × 100, for example 40 and 25 mm give 37.5 %. A zero or
        // missing LVIDd yields null instead of dividing by zero.
        double? fs = lviDd is { } fsDd && fsDd != 0 && lviDs is { } fsDs
            ? (fsDd - fsDs) / fsDd * 100
            : null;
        Set(StringTable.FractionalShorteningLabel(), fs, StringTable.MeasurementFormat(), ref state);
        // Divide returns null when either value is missing or the divisor is zero, and Set then
        // writes the GetString15 text, so a ratio row is cleared whenever its inputs are
        // incomplete.
        Set(StringTable.LaAortaLabel(), Divide(GetNumber(StringTable.LaLabel(), ref state), ao), StringTable.RatioFormat(), ref state);
        Set(StringTable.MitralProlapseAortaLabel(), Divide(GetNumber(StringTable.MitralProlapseLabel(), ref state), GetNumber(StringTable.ProlapseAortaLabel(), ref state)), StringTable.RatioFormat(), ref state);
        Set(StringTable.EToALabel(), Divide(GetNumber(StringTable.EVelocityLabel(), ref state), GetNumber(StringTable.AVelocityLabel(), ref state)), StringTable.RatioFormat(), ref state);
        // The ratio is multiplied by 100, for example E 1.0 and E' 10 give 0.1 × 100 = 10. A null
        // quotient stays null through the lifted multiplication.
        Set(StringTable.EToEPrimeLabel(), Divide(GetNumber(StringTable.EVelocityLabel(), ref state), GetNumber(StringTable.EPrimeLabel(), ref state)) * 100, StringTable.MeasurementFormat(), ref state);
        Set(StringTable.EToIvrtLabel(), Divide(GetNumber(StringTable.EVelocityLabel(), ref state), GetNumber(StringTable.IvrtLabel(), ref state)) * 100, StringTable.RatioFormat(), ref state);
        Set(StringTable.EPrimeToAPrimeLabel(), Divide(GetNumber(StringTable.EPrimeLabel(), ref state), GetNumber(StringTable.APrimeLabel(), ref state)), StringTable.RatioFormat(), ref state);

        var tr = GetNumber(StringTable.TrVelocityLabel(), ref state);
        // SPAP is 4 × TR² + 5, for example TR 3 m/s gives 4 × 9 + 5 = 41.
        double? spap = tr is { } trVel ? 4 * trVel * trVel + 5 : null;
        Set(StringTable.SpapLabel(), spap, StringTable.MeasurementFormat(), ref state);

        // Simpson only adds ejection fraction and returns here, so the Teichholz-only rows below
        // (reference ranges, volume indices, RWT, LVMI, geometry, PISA and the rest) are left as
        // they are.
        if (calc == StringTable.FormulaSimpson())
        {
            var edv = GetNumber(StringTable.EdvLabel(), ref state);
            var esv = GetNumber(StringTable.EsvLabel(), ref state);
            // EF is (EDV − ESV) / EDV × 100, for example 50 and 20 give 60; a zero or missing EDV
            // gives null.
            Set(StringTable.EjectionFractionLabel(), edv is { } edvValue && edvValue != 0 && esv is { } esvValue
                ? (edvValue - esvValue) / edvValue * 100 : null, StringTable.MeasurementFormat(), ref state);
            return state.Changed;
        }

        // Teichholz reference ranges.
        double? expectedLvidd = bw is > 0 ? 18.5 * Math.Pow(bw.Value, 0.294) : null;
        // Each reference is coefficient × BW^exponent and is written only into rows that have a
        // reference cell; without a positive weight, the reference cells are set to the
        // GetString15 text.
        SetRef(StringTable.IvsdLabel(), bw is > 0 ? 5.8999999999999995 * Math.Pow(bw.Value, 0.241) : null, ref state);
        SetRef(StringTable.LviddLabel(), expectedLvidd, ref state);
        SetRef(StringTable.LvfwdLabel(), bw is > 0 ? 6.0 * Math.Pow(bw.Value, 0.232) : null, ref state);
        SetRef(StringTable.IvssLabel(), bw is > 0 ? 7.9 * Math.Pow(bw.Value, 0.24) : null, ref state);
        SetRef(StringTable.LvidsLabel(), bw is > 0 ? 12.6 * Math.Pow(bw.Value, 0.315) : null, ref state);
        SetRef(StringTable.LvfwsLabel(), bw is > 0 ? 8.7 * Math.Pow(bw.Value, 0.222) : null, ref state);

        // These hold BW^0.294 and BW^0.315, or null when the weight is missing or not positive,
        // and they are shared by the increase and normalised rows below.
        var f4S = Power(bw, 0.294);
        var f95S = Power(bw, 0.315);
        // The diameter is converted from mm to cm and compared with 1.53 × BW^0.294, for example
        // LVIDd 40 mm and BW 10 give (4 − 3.011) / 3.011 × 100 ≈ 32.8 %.
        Set(StringTable.LviddIncreaseLabel(), lviDd is { } incDd && f4S is { } f4
            ? (incDd / 10 - 1.53 * f4) / (1.53 * f4) * 100 : null, StringTable.MeasurementFormat(), ref state);
        Set(StringTable.LvidsIncreaseLabel(), lviDs is { } incDs && f95S is { } f95
            ? (incDs / 10 - 0.95 * f95) / (0.95 * f95) * 100 : null, StringTable.MeasurementFormat(), ref state);
        Set(StringTable.LviddAortaLabel(), Divide(lviDd, ao), StringTable.RatioFormat(), ref state);
        // The cm diameter is divided by BW^0.294, for example 4 / 1.968 ≈ 2.03. The lifted
        // division keeps null when LVIDd is missing.
        Set(StringTable.LviddNormalizedLabel(), Divide(lviDd / 10, f4S), StringTable.RatioFormat(), ref state);
        Set(StringTable.LvidsNormalizedLabel(), Divide(lviDs / 10, f95S), StringTable.RatioFormat(), ref state);

        // 3.7 is used for the diastolic volume index and 5.9 for the systolic one. Both need a
        // positive weight and BSA, which VolumeIndex reads from state.
        Set(StringTable.EdviLabel(), VolumeIndex(lviDd, 3.7, ref state), StringTable.MeasurementFormat(), ref state);
        Set(StringTable.EsviLabel(), VolumeIndex(lviDs, 5.9, ref state), StringTable.MeasurementFormat(), ref state);
        SetRef(StringTable.EdviLabel(), VolumeIndex(expectedLvidd, 3.7, ref state), ref state);
        // The systolic reference feeds VolumeIndex the same 12.6 × BW^0.315 expression used for
        // the LVIDs reference above.
        SetRef(StringTable.EsviLabel(), VolumeIndex(bw is > 0 ? 12.6 * Math.Pow(bw.Value, 0.315) : null, 5.9, ref state), ref state);

        // RWT is 2 × LVFWd / LVIDd, for example 2 × 8 / 40 = 0.4.
        double? rwt = lviDd is { } rwtDd && rwtDd != 0 && lvFwd is { } rwtFw
            ? 2 * rwtFw / rwtDd : null;
        Set(StringTable.RwtLabel(), rwt, StringTable.RatioFormat(), ref state);

        // Works in cm: 0.8 × 1.04 × ((LVIDd + LVFWd + IVSd)³ − LVIDd³) + 0.6, divided by BSA. For
        // example 40, 8 and 8 mm with BSA 0.472 give (0.8 × 1.04 × 111.616 + 0.6) / 0.472 ≈ 198.
        double? lvmi = lviDd is { } mDd && lvFwd is { } mFw && ivsd is { } mIvs && bsa is > 0
            ? (0.8 * (1.04 * (Math.Pow((mDd + mFw + mIvs) / 10, 3) - Math.Pow(mDd / 10, 3))) + 0.6) / bsa.Value
            : null;
        Set(StringTable.LvmiLabel(), lvmi, StringTable.MeasurementFormat(), ref state);

        string geometry;
        // Geometry needs both RWT and LVMI; if either is missing, the row gets the GetString15
        // text.
        if (rwt is { } relativeThickness && lvmi is { } massIndex)
        {
            // The cut-offs are RWT > 0.57 and LVMI > 114, for example RWT 0.4 with LVMI 198 is not
            // thick but is heavy, giving eccentric hypertrophy.
            var thick = relativeThickness > 0.57;
            var heavy = massIndex > 114;
            geometry = thick
                ? heavy ? StringTable.GeometryConcentricHypertrophy() : StringTable.GeometryConcentricRemodeling()
                : heavy ? StringTable.GeometryEccentricHypertrophy() : StringTable.GeometryNormal();
        }
        else
        {
            geometry = StringTable.GetString15();
        }
        // The text overload is used because geometry is a label, not a number to format.
        Set(StringTable.LvGeometryLabel(), geometry, ref state);

        var mco = GetNumber(StringTable.MitralCloseOpenLabel(), ref state);
        var et = GetNumber(StringTable.LvEjectionTimeLabel(), ref state);
        // The index is (MCO − ET) / ET, for example 300 and 200 ms give 0.5; a zero or missing ET
        // gives null.
        Set(StringTable.TeiIndexLabel(), mco is { } mcoValue && et is { } etValue && etValue != 0
            ? (mcoValue - etValue) / etValue : null, StringTable.RatioFormat(), ref state);
        Set(StringTable.MpaAortaLabel(), Divide(GetNumber(StringTable.MpaLabel(), ref state), ao), StringTable.RatioFormat(), ref state);

        // Mitral regurgitation (PISA).
        var pisa = GetNumber(StringTable.PisaRadiusLabel(), ref state);
        var aliasing = GetNumber(StringTable.AliasingVelocityLabel(), ref state);
        var mr = GetNumber(StringTable.MrVelocityLabel(), ref state);
        // Flow is 2π × r² × aliasing velocity, for example r 0.5 and 40 give 2π × 0.25 × 40 ≈
        // 62.83.
        double? rflow = pisa is { } radius && aliasing is { } aliasVel
            ? 2 * Math.PI * radius * radius * aliasVel : null;
        Set(StringTable.RegurgitantFlowLabel(), rflow, StringTable.MeasurementFormat(), ref state);
        // EROA is flow / MR velocity / 100, for example 62.83 / 5 / 100 ≈ 0.126; a zero or missing
        // MR velocity gives null.
        double? eroa = rflow is { } flow && mr is { } mrVel && mrVel != 0
            ? flow / mrVel / 100 : null;
        Set(StringTable.EroaLabel(), eroa, StringTable.AreaFormat(), ref state);
        // The lifted multiplication gives null when either EROA or the VTI is missing, for example
        // 0.126 × 150 ≈ 18.85.
        Set(StringTable.RegurgitantVolumeLabel(), eroa * GetNumber(StringTable.MrVtiLabel(), ref state), StringTable.MeasurementFormat(), ref state);

        var pr = GetNumber(StringTable.PrVelocityLabel(), ref state);
        // MPAP is 4 × PR², for example PR 2 m/s gives 16.
        double? mpap = pr is { } prVel ? 4 * prVel * prVel : null;
        Set(StringTable.MpapLabel(), mpap, StringTable.MeasurementFormat(), ref state);

        var rvotD = GetNumber(StringTable.RvotDiastoleLabel(), ref state);
        var rvotS = GetNumber(StringTable.RvotSystoleLabel(), ref state);
        // RVOT FS uses the diastolic diameter as the base: (D − S) / D × 100.
        Set(StringTable.RvotFractionalShorteningLabel(), rvotD is { } rd && rd != 0 && rvotS is { } rs
            ? (rd - rs) / rd * 100 : null, StringTable.MeasurementFormat(), ref state);

        var laS = GetNumber(StringTable.LaDiameterSystoleLabel(), ref state);
        var laD = GetNumber(StringTable.LaDiameterDiastoleLabel(), ref state);
        // LA FS uses the systolic diameter as the base, for example 20 and 15 give (20 − 15) / 20
        // × 100 = 25 %.
        Set(StringTable.LaFractionalShorteningLabel(), laS is { } ls && ls != 0 && laD is { } ld
            ? (ls - ld) / ls * 100 : null, StringTable.MeasurementFormat(), ref state);

        // The area indices divide by BSA, so they are cleared when the weight is missing or not
        // positive.
        Set(StringTable.RaaIndexLabel(), Divide(GetNumber(StringTable.RaaLabel(), ref state), bsa), StringTable.RatioFormat(), ref state);
        Set(StringTable.RvedaIndexLabel(), Divide(GetNumber(StringTable.RvedaLabel(), ref state), bsa), StringTable.RatioFormat(), ref state);
        // The two Qp/Qs rows use the same VTI pair in opposite orders, for example AV 20 and PV 25
        // give 0.80 on the PDA row and 1.25 on the shunt row.
        Set(StringTable.QpQsPdaLabel(), Divide(GetNumber(StringTable.AvVtiLabel(), ref state), GetNumber(StringTable.PvVtiLabel(), ref state)), StringTable.RatioFormat(), ref state);
        Set(StringTable.QpQsShuntLabel(), Divide(GetNumber(StringTable.PvVtiLabel(), ref state), GetNumber(StringTable.AvVtiLabel(), ref state)), StringTable.RatioFormat(), ref state);

        return state.Changed;
    }

    // ── TableCell helpers ─────────────────────────────────────────────

    public static string GetCellText(TableCell cell)
        => new TextRange(cell.ContentStart, cell.ContentEnd).Text.Trim();

    /// <summary>
    /// Reads the leading number of a cell text and ignores any trailing unit, for example "12,5 mm"
    /// becomes 12.5. Text that does not start with a digit, point, comma or minus sign gives null.
    /// </summary>
    public static double? ParseNumber(string text)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        int i = 0;
        // A minus sign is accepted only as the first character, so "-1.5 m/s" is read as -1.5,
        // while "1-2" stops at "1".
        while (i < text.Length && (char.IsDigit(text[i]) || text[i] == '.' || text[i] == ',' || (i == 0 && text[i] == '-')))
            i++;
        var numberStr = text.Substring(0, i);
        // Without a point, a comma is treated as the decimal mark ("12,5" → 12.5); when a point is
        // present, the ThousandsSeparator text is replaced instead before parsing with the
        // invariant culture.
        if (!numberStr.Contains('.'))
            numberStr = numberStr.Replace(',', '.');
        else
            numberStr = numberStr.Replace(StringTable.ThousandsSeparator(), StringTable.GetString15());
        return double.TryParse(numberStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    /// <summary>
    /// Returns whether the cell was rewritten, which is what lets FillCalculatedCells report
    /// changes. An identical trimmed text leaves the cell and its formatting as they are.
    /// </summary>
    private static bool SetCellText(TableCell cell, string text)
    {
        if (GetCellText(cell) == text) return false;
        // All existing blocks are replaced by one paragraph with zero margin, so any earlier
        // formatting or extra content in the cell is dropped.
        cell.Blocks.Clear();
        cell.Blocks.Add(new Paragraph(new Run(text)) { Margin = new Thickness(0) });
        return true;
    }

    /// <summary>
    /// Removes every whitespace character and lower-cases with the invariant culture, so lookups do
    /// not depend on the current culture.
    /// </summary>
    internal static string NormalizeLabel(string s) => new string(s.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToLowerInvariant();

    /// <summary>Returns the numeric value of the value cell for the given parameter key.</summary>
    private static double? GetNumber(string key, ref ReportState state)
    {
        // The value is read from the row's value cell, which for averaged rows already holds the
        // new average. An unknown key or unreadable text yields null.
        if (!state.Entries.TryGetValue(NormalizeLabel(key), out var set)) return null;
        return ParseNumber(GetCellText(set.ValueCell));
    }

    /// <summary>Sets the calculated value cell to <paramref name="value"/>; null/NaN → empty.</summary>
    private static void Set(
        string key, double? value, string format, ref ReportState state)
    {
        // Rows that do not exist in the document are silently skipped, so a calculation for a
        // missing row costs nothing.
        if (!state.Entries.TryGetValue(NormalizeLabel(key), out var set)) return;
        // Non-finite results, such as an infinity from a very small divisor, are written as the
        // GetString15 text, the same as null.
        var text = value is { } v && double.IsFinite(v) ? v.ToString(format, CultureInfo.InvariantCulture) : StringTable.GetString15();
        state.Changed |= SetCellText(set.ValueCell, text);
    }

    /// <summary>Writes the text into a calculated row's value cell.</summary>
    private static void Set(string key, string text, ref ReportState state)
    {
        // Writes the text as given, with no formatting, and only records a change when the text
        // differs.
        if (state.Entries.TryGetValue(NormalizeLabel(key), out var set))
            state.Changed |= SetCellText(set.ValueCell, text);
    }

    /// <summary>Sets the reference cell of a row (no-op if absent).</summary>
    private static void SetRef(
        string key, double? value, ref ReportState state)
    {
        // Rows without a reference cell, which happens in the fallback layout when a row has only
        // two cells, are skipped.
        if (!state.Entries.TryGetValue(NormalizeLabel(key), out var set) || set.RefCell == null) return;
        // The reference is always formatted with MeasurementFormat and prefixed by
        // ReferencePrefix, regardless of the format of the row's own value.
        var text = value is { } v && double.IsFinite(v)
            ? StringTable.ReferencePrefix() + v.ToString(StringTable.MeasurementFormat(), CultureInfo.InvariantCulture)
            : StringTable.GetString15();
        state.Changed |= SetCellText(set.RefCell, text);
    }

    /// <summary>Division helper that returns null when either operand is null or divisor is zero.</summary>
    internal static double? Divide(double? num, double? den)
        => num is { } n && den is { } dv && dv != 0 ? n / dv : null;

    /// <summary>Power helper that returns null when operand is null or ≤ 0.</summary>
    internal static double? Power(double? value, double exponent)
        => value is > 0 ? Math.Pow(value.Value, exponent) : null;

    /// <summary>Weight-normalised Teichholz volume of a diameter (mm), indexed to BSA.</summary>
    private static double? VolumeIndex(double? diameter, double factor, ref ReportState state)
    {
        // Returns null unless the diameter is present and both weight and BSA in state are
        // positive, which is why BSA must be stored in state before this is called.
        if (diameter is not { } v || state.Weight is not > 0 || state.BodySurface is not > 0) return null;
        var cm = v / 10;
        // The diameter in cm is cubed and scaled by 7 / (2.4 + factor × cm / (0.795 × BW^(1/3))),
        // for example 40 mm, factor 3.7 and BW 10 give 448 / 11.04 ≈ 40.6, then ÷ 0.472 ≈ 86.
        var volume = cm * cm * cm * 7 / (2.4 + factor * cm / (0.795 * Math.Pow(state.Weight.Value, 1.0 / 3)));
        return volume / state.BodySurface.Value;
    }

    /// <summary>
    /// Yields tables lazily in document order and recurses only into Sections, so tables inside
    /// other block types are not visited.
    /// </summary>
    private static IEnumerable<Table> EnumerateTables(System.Windows.Documents.BlockCollection blocks)
    {
        foreach (var block in blocks)
        {
            if (block is Table t) yield return t;
            else if (block is Section sec) foreach (var inner in EnumerateTables(sec.Blocks)) yield return inner;
        }
    }

    /// <summary>
    /// Column indices of one table: the input columns, the average column (at least 1) and the
    /// reference column (-1 when absent).
    /// </summary>
    public sealed record ColumnMap(int[] Inputs, int AverageColumn, int Ref);

    /// <summary>
    /// Cells of one parameter row. InputCells stays empty in the fallback layout, and RefCell is
    /// null when there is no reference column.
    /// </summary>
    private sealed class MeasureCells
    {
        public TableCell ValueCell = null!;
        public TableCell? RefCell;
        public TableCell[] InputCells = Array.Empty<TableCell>();
    }

    /// <summary>
    /// A mutable struct passed by ref, so the Changed, Weight and BodySurface updates made by the
    /// helpers reach FillCalculatedCells.
    /// </summary>
    private struct ReportState
    {
        public Dictionary<string, MeasureCells> Entries;
        public bool Changed;
        public double? Weight;
        public double? BodySurface;
    }
}

/*
 * Reads the tables of a ReportDocument into a map from normalized item label to value and
 * reference cell text, grades those values into Level buckets, and builds KPI cards plus a stage
 * summary. BuildValueMap runs first, and its dictionary is the only input that BuildReport and the
 * private builders read. BuildReport sends calc equal to Strings.nxm() to BuildNeuroReport and
 * every other calc to BuildBoneReport. Some labels are graded against fixed numeric cut-offs, and
 * the rest against their reference text, which is parsed with three static regexes. The only state
 * the methods share is the read-only NeuroKeys set and those regex fields.
 */
namespace App.Dialogs
{
    // ══════════════════════════════════════════════════════════════════════
    //  ReportBuilder2 — 보고서 KPI 평가 + 진행단계 판정.
    //  값과 판정 기준을 하드코딩 대신 보고서 표의 값/참조치 셀에서 읽는다.
    // ══════════════════════════════════════════════════════════════════════
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.RegularExpressions;
    using App.Core;
    using Strings = global::Resources.Strings;

    /// <summary>
    /// 보고서 KPI 평가 + 진행단계 판정.
    /// 값과 판정 기준을 보고서 표의 값/참조치 셀에서 읽는다.
    /// </summary>
    internal static class ReportBuilder2
    {
        /// <summary>보고서 표에서 항목 label별 값/참조치 셀 text (label은 정규화한 첫 칸).</summary>
        public static Dictionary<string, (string Value, string Ref)> BuildValueMap(ReportDocument doc)
        {
            // Holds the result; because of the ContainsKey check below, when a label appears in
            // several tables or rows, the earliest one in document order wins.
            Dictionary<string, (string Value, string Ref)> h = [];
            // Only tables with a header row plus at least one more row are scanned.
            foreach (ReportBlock t in doc.Blocks.Where(b => b.IsTable && b.Rows != null && b.Rows.Count > 1))
            {
                List<List<TableCell2>> rs = t.Rows;
                // Passes the header row's cell texts to ExtractText to get the column layout;
                // d.Avg is the value column and d.Ref is the reference column, and a table whose
                // header yields no layout is skipped.
                CalculationRenderer.CalculatorLayout? d = CalculationRenderer.ExtractText([.. rs[0].Select(c => c.Text)]);
                if (d == null)
                    continue;

                // Math.Max(1, HeaderRows) always skips the first row, even when HeaderRows is 0,
                // so the header is never read as data; HeaderRows 2 skips two rows. A row is also
                // dropped if it has no cell at index Avg or if its first cell spans more than one
                // column.
                foreach (List<TableCell2> r in rs.Skip(Math.Max(1, t.HeaderRows)))
                    if (r.Count > d.Avg && r[0].Span <= 1)
                    {
                        // Keys pass through the same NormalizeKey that RowVR and GetLevel apply to
                        // lookups, so labels match only after normalization.
                        string k = CalculationRenderer.NormalizeKey(r[0].Text);
                        // Rows with an empty normalized label are dropped. The reference column is
                        // optional: if d.Ref is negative or past the row's end, Strings.lkn() is
                        // stored instead.
                        if (k.Length != 0 && !h.ContainsKey(k))
                            h[k] = (r[d.Avg].Text.Trim(),
                                d.Ref >= 0 && d.Ref < r.Count ? r[d.Ref].Text.Trim() : Strings.lkn());
                    }
            }
            return h;
        }

        /// <summary>항목 하나의 값을 판정한다 (뇌수술 항목·고정 항목은 고정 기준, 그 밖엔 참조치 문장).</summary>
        public static Level GetLevel(string calc, string label, string value, string refText)
        {
            // A value that does not parse returns None before any label rule is checked.
            if (CalculationRenderer.TryParseNumber(value) is not double d)
                return Level.None;

            string key = CalculationRenderer.NormalizeKey(label);

            // Uses the same cut-offs as BuildNeuroReport's maximum: 6 gives High, 5.5 gives Mid,
            // and 4.9 gives Normal.
            if (calc == Strings.nxm() && NeuroKeys.Contains(key))
                return d >= 6 ? Level.High : d >= 5 ? Level.Mid : Level.Normal;

            // This rule applies for any calc and uses strict comparisons: 3.41 gives High, 3.4
            // gives Mid, and 3 gives Normal, matching BuildBoneReport.
            if (key == CalculationRenderer.NormalizeKey(Strings.pkg()))
                return d > 3.4 ? Level.High : d > 3 ? Level.Mid : Level.Normal;

            return GetLevelByCondition(d, refText);
        }

        /// <summary>참조치 문장(범위 줄 + 임계 조건 줄)으로 값을 판정한다.</summary>
        public static Level GetLevelByCondition(double value, string refText)
        {
            // A null refText is replaced before splitting, and each line is trimmed so the regexes
            // see no surrounding blanks.
            List<string> lines = (refText ?? Strings.lkn()).Split('\n').Select(s => s.Trim()).ToList();
            // The first line that matches ThresholdRegex supplies the threshold. Group 1 is its
            // operator and group 2 its number.
            Match? m = lines.Select(s => ThresholdRegex.Match(s)).FirstOrDefault(x => x.Success);
            // The range is read from the first line that does not match ThresholdRegex, so the
            // order of lines in the cell does not matter.
            Level range = LevelFromRange(value, lines.FirstOrDefault(s => !ThresholdRegex.IsMatch(s)) ?? Strings.lkn());

            if (m == null)
                return range;

            // double.Parse throws if the captured number is not in invariant format.
            double limit = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            // If the operator equals Strings.olj(), crossing means value > limit; any other
            // operator means value < limit. Either way, crossing the threshold gives High, never
            // Low.
            if (m.Groups[1].Value == Strings.olj() ? value > limit : value < limit)
                return Level.High;

            // When the threshold is not crossed, a range result of High or Low is softened to Mid,
            // and anything else, None included, becomes Normal. For example, with range "1 ~ 2"
            // and value 2.5, the range gives High, the threshold is not crossed, and the result is
            // Mid.
            return range is Level.High or Level.Low ? Level.Mid : Level.Normal;
        }

        /// <summary>범위("a ~ b") 또는 비교식 한 줄로 값을 판정한다 (해석 불가면 None).</summary>
        private static Level LevelFromRange(double value, string text)
        {
            string s = text.Trim();
            // A blank line returns None, which GetLevelByCondition later turns into Normal when a
            // threshold line exists.
            if (s.Length == 0)
                return Level.None;

            Match m = RangeRegex.Match(s);
            // Both bounds are inclusive: with lo 1 and hi 2, the values 1 and 2 both give Normal,
            // 0.9 gives Low, and 2.1 gives High.
            if (m.Success)
            {
                // ParseNumber throws on text that the regex captured but double.Parse rejects.
                double lo = ParseNumber(m.Groups[1].Value);
                double hi = ParseNumber(m.Groups[2].Value);
                return value < lo ? Level.Low : value > hi ? Level.High : Level.Normal;
            }

            m = CompareRegex.Match(s);
            // A line that matches neither the range nor the comparison pattern gives None.
            if (!m.Success)
                return Level.None;

            double limit = ParseNumber(m.Groups[2].Value);
            string op = m.Groups[1].Value;

            // These two operators use a strict upper limit, so a value equal to the limit is
            // Normal.
            if (op == Strings.png() || op == Strings.pnh())
                return value > limit ? Level.High : Level.Normal;
            // This operator includes the limit itself in High.
            if (op == Strings.oli())
                return value >= limit ? Level.High : Level.Normal;
            // These two operators give Low only strictly below the limit.
            if (op == Strings.pni() || op == Strings.pnj())
                return value < limit ? Level.Low : Level.Normal;
            // Any other captured operator falls through to this case, where the limit itself
            // counts as Low.
            return value <= limit ? Level.Low : Level.Normal;
        }

        /// <summary>판정 결과의 표시 문구.</summary>
        public static string GetLevelText(Level level, string calc, string label) =>
            level switch
            {
                Level.Normal => Picker.Pick(Strings.pnk(), Strings.oqg()),
                Level.High => calc == Strings.nxm() && NeuroKeys.Contains(CalculationRenderer.NormalizeKey(label))
                    ? Picker.Pick(Strings.pnn(), Strings.pno())
                    : Picker.Pick(Strings.pnl(), Strings.pnm()),
                Level.Low => Picker.Pick(Strings.pnp(), Strings.pnq()),
                Level.Mid => calc == Strings.nxm()
                    ? Picker.Pick(Strings.pnt(), Strings.pnu())
                    : Picker.Pick(Strings.pnr(), Strings.pns()),
                _ => Strings.lkn()
            };

        /// <summary>calc에 맞는 KPI 목록 + 진행단계를 만든다.</summary>
        public static ReportModel BuildReport(string calc, Dictionary<string, (string Value, string Ref)> v) =>
            calc == Strings.nxm() ? BuildNeuroReport(v) : BuildBoneReport(v);

        /// <summary>항목 값/참조치 셀 조회 (값 셀이 비면 null).</summary>
        private static (string Value, string Ref)? RowVR(Dictionary<string, (string Value, string Ref)> v, string label) =>
            v.TryGetValue(CalculationRenderer.NormalizeKey(label), out (string Value, string Ref) vr) && vr.Value.Length > 0 ? vr : null;

        /// <summary>판정별 태그 문구 (High는 highText, Normal은 normalText가 있으면 그것).</summary>
        private static string TagFor(Level level, string highText, string normalText = "") =>
            level switch
            {
                Level.High => highText,
                Level.Normal => normalText.Length > 0 ? normalText : Picker.Pick(Strings.pnk(), Strings.oqg()),
                Level.Low => Picker.Pick(Strings.pnp(), Strings.pnq()),
                Level.Mid => Picker.Pick(Strings.pnr(), Strings.pns()),
                _ => Strings.lkn()
            };

        /// <summary>세 항목의 임계 초과 개수로 종합 KPI를 만든다 (2개 이상 High, 1개 Mid).</summary>
        private static Kpi BuildAlignmentKpi(Dictionary<string, (string Value, string Ref)> v)
        {
            (string Label, string Name, string Unit, double Limit)[] items =
            [
                (Strings.phm(), Strings.pnv(), Strings.pnw(), 1.2),
                (Strings.piq(), Strings.piq(), Strings.lkn(), 2.5),
                (Strings.pin(), Strings.pnx(), Strings.lkn(), 12),
            ];

            // One line per item, in items order, each paired with its own Level for display.
            List<(string, Level)> lines = [];
            int measured = 0;
            int over = 0;

            foreach ((string label, string name, string unit, double limit) in items)
            {
                // Invariant formatting keeps the decimal point, so 2.5 prints as "2.5" and 12 as
                // "12".
                string lim = limit.ToString(CultureInfo.InvariantCulture);
                // An item counts as measured only if RowVR finds a non-empty value and that value
                // parses as a number.
                if (RowVR(v, label) is { } r && CalculationRenderer.TryParseNumber(r.Value) is double x)
                {
                    measured++;
                    // The limit is strict: a value of exactly 1.2 against the 1.2 limit is not
                    // exceeded.
                    bool exceeded = x > limit;
                    if (exceeded)
                        over++;
                    lines.Add(($"{name}{Strings.lwj()}{r.Value}{unit}{Strings.pny()}{lim}{Strings.lpv()}",
                        exceeded ? Level.High : Level.Normal));
                    continue;
                }
                // An unmeasured item still gets a line showing its limit, with Level.None.
                lines.Add((name + Strings.pnz() + lim + Strings.lpv(), Level.None));
            }

            // With three items measured and two over, the result is High; with one over, Mid; with
            // none over, Normal. If nothing was measured, the result is None, even though lines
            // still holds three entries.
            Level level = measured == 0 ? Level.None : over >= 2 ? Level.High : over == 1 ? Level.Mid : Level.Normal;

            string title = Picker.Pick(Strings.poa(), Strings.pob());
            // The over/measured count is shown only when at least one item was measured.
            string value = measured != 0
                ? Picker.Pick($"{over}{Strings.mdt()}{measured}{Strings.poc()}", $"{over}{Strings.mdt()}{measured}{Strings.pod()}")
                : Strings.nyd();
            string tag = level switch
            {
                Level.High => Picker.Pick(Strings.pnl(), Strings.pnm()),
                Level.Mid => Picker.Pick(Strings.poe(), Strings.pof()),
                Level.Normal => Picker.Pick(Strings.pnk(), Strings.oqg()),
                _ => Strings.lkn()
            };

            // This is the only Kpi built here with its Lines list filled.
            return new Kpi(title, value, Strings.lkn(), level, tag, Picker.Pick(Strings.pog(), Strings.poh()), lines);
        }

        /// <summary>뼈 계산식: 좌우 항목 + 종합 KPI + 고정 항목, 진행단계는 좌우 둘 다 임계 이상일 때 High.</summary>
        private static ReportModel BuildBoneReport(Dictionary<string, (string Value, string Ref)> v)
        {
            List<Kpi> kpis = [];

            (string Value, string Ref)? left = RowVR(v, Strings.pfk());
            // lv stays null when the row is missing, its value is empty, or the value does not
            // parse.
            double? lv = left is { } lr ? CalculationRenderer.TryParseNumber(lr.Value) : null;
            // The left item has no Mid grade: 1.6 or more gives High and anything below gives
            // Normal.
            Level leftLevel = lv is double a ? (a >= 1.6 ? Level.High : Level.Normal) : Level.None;
            kpis.Add(new Kpi(Strings.pfk(), left?.Value ?? Strings.nyd(), Picker.Pick(Strings.poi(), Strings.poj()),
                leftLevel, TagFor(leftLevel, Picker.Pick(Strings.pok(), Strings.pol()), Strings.lkn()),
                Picker.Pick(Strings.pom(), Strings.pon())));

            (string Value, string Ref)? right = RowVR(v, Strings.ped());
            double? rv = right is { } rr ? CalculationRenderer.TryParseNumber(rr.Value) : null;
            // The right item uses a higher cut-off than the left: 1.7 gives High and 1.69 gives
            // Normal.
            Level rightLevel = rv is double b ? (b >= 1.7 ? Level.High : Level.Normal) : Level.None;
            kpis.Add(new Kpi(Strings.ped(), right?.Value ?? Strings.nyd(), Picker.Pick(Strings.poo(), Strings.pop()),
                rightLevel, TagFor(rightLevel, Picker.Pick(Strings.pok(), Strings.pol()), Strings.lkn()),
                Picker.Pick(Strings.poq(), Strings.por())));

            // The combined KPI sits third, between the two side items and the fixed item.
            kpis.Add(BuildAlignmentKpi(v));

            (string Value, string Ref)? fixedRow = RowVR(v, Strings.pkg());
            double? fv = fixedRow is { } fr ? CalculationRenderer.TryParseNumber(fr.Value) : null;
            // Uses the same cut-offs as the fixed-item rule in GetLevel, so both paths grade it
            // the same way.
            Level fixedLevel = fv is double x ? (x > 3.4 ? Level.High : x > 3 ? Level.Mid : Level.Normal) : Level.None;
            string fixedTag = fixedLevel switch
            {
                Level.High => Picker.Pick(Strings.pow(), Strings.oqh()),
                Level.Mid => Picker.Pick(Strings.pnr(), Strings.pns()),
                Level.Normal => Picker.Pick(Strings.pox(), Strings.poy()),
                _ => Strings.lkn()
            };
            // The displayed value gets the Strings.pnw() suffix appended, and is shown even when
            // it does not parse; only the level needs a number.
            kpis.Add(new Kpi(Picker.Pick(Strings.pos(), Strings.pot()),
                fixedRow is { } fs ? fs.Value + Strings.pnw() : Strings.nyd(),
                Picker.Pick(Strings.pou(), Strings.pov()), fixedLevel, fixedTag,
                Picker.Pick(Strings.poz(), Strings.ppa())));

            // Each check is null when its side is unmeasured. The third line is a note with no
            // pass state.
            List<(bool?, string)> lines =
            [
                (lv.HasValue ? lv.Value >= 1.6 : default(bool?), Strings.ppb()),
                (rv.HasValue ? rv.Value >= 1.7 : default(bool?), Strings.ppc()),
                (null, Picker.Pick(Strings.ppd(), Strings.ppe())),
            ];

            string headline;
            Level stage;
            // The stage needs both sides measured; if either is missing, it is None no matter what
            // the other side reads.
            if (!lv.HasValue || !rv.HasValue)
            {
                headline = Picker.Pick(Strings.ppf(), Strings.ppg());
                stage = Level.None;
            }
            else if (lv.Value >= 1.6 && rv.Value >= 1.7)
            {
                headline = Picker.Pick(Strings.pph(), Strings.ppi());
                stage = Level.High;
            }
            else
            {
                headline = Picker.Pick(Strings.ppj(), Strings.ppk());
                stage = Level.Normal;
            }

            // The note row is inserted at index 0, so it comes before the three check lines.
            if (RowVR(v, Strings.pnd()) is { } note)
                lines.Insert(0, (null, Picker.Pick(Strings.ppl() + note.Value, Strings.ppm() + note.Value)));

            return new ReportModel(kpis, new StageSummary(Strings.ppn(), headline, stage, lines));
        }

        /// <summary>뇌수술 계산식: 후보 항목 중 최댓값 KPI + 뼈/부가 항목, 진행단계는 최댓값 또는 소견 셀로 판정.</summary>
        private static ReportModel BuildNeuroReport(Dictionary<string, (string Value, string Ref)> v)
        {
            List<Kpi> kpis = [];
            // worst records which candidate label held the maximum; both stay null if no candidate
            // parses.
            string? worst = null;
            double? max = null;

            // The candidate labels are the same five that make up NeuroKeys, checked in this
            // order.
            foreach (string label in new[] { Picker.Pick(Strings.pdd(), Strings.pde()), Picker.Pick(Strings.pdh(), Strings.pdi()), Strings.pcl(), Strings.pcx(), Strings.pdl() })
            {
                // The strict comparison keeps the earlier label on ties: with values 4, 7, 7,
                // worst is the second label.
                if (RowVR(v, label) is { } r && CalculationRenderer.TryParseNumber(r.Value) is double x
                    && (!max.HasValue || x > max.Value))
                {
                    max = x;
                    worst = label;
                }
            }

            // The same cut-offs as the neuro branch of GetLevel: a maximum of 5 gives Mid.
            Level maxLevel = max is double m ? (m >= 6 ? Level.High : m >= 5 ? Level.Mid : Level.Normal) : Level.None;
            string maxTag = maxLevel switch
            {
                Level.High => Picker.Pick(Strings.pps(), Strings.ppt()),
                Level.Mid => Picker.Pick(Strings.pnt(), Strings.pnu()),
                Level.Normal => Picker.Pick(Strings.pnk(), Strings.oqg()),
                _ => Strings.lkn()
            };
            // The maximum is formatted with the Strings.nzc() format string in invariant culture.
            // The note names the label that supplied the maximum.
            kpis.Add(new Kpi(Picker.Pick(Strings.ppo(), Strings.ppp()),
                max is double f ? f.ToString(Strings.nzc(), CultureInfo.InvariantCulture) + Strings.miz() : Strings.nyd(),
                Picker.Pick(Strings.ppq(), Strings.ppr()), maxLevel, maxTag,
                worst != null ? Picker.Pick(worst + Strings.ppw(), Strings.ppx() + worst) : Picker.Pick(Strings.ppu(), Strings.ppv())));

            (string Value, string Ref)? bone = RowVR(v, Strings.pfk());
            (string Value, string Ref)? alt = RowVR(v, Strings.pfz());
            // These defaults stand when neither the bone row nor the alternate row is usable.
            Level boneLevel = Level.None;
            string boneValue = Strings.nyd();
            string boneRef = Picker.Pick(Strings.ppy(), Strings.ppz());
            // Unlike the fixed 1.6 rule in BuildBoneReport, this item is graded against its own
            // reference text.
            if (bone is { } b && CalculationRenderer.TryParseNumber(b.Value) is double s)
            {
                boneValue = b.Value + Strings.pqa();
                boneLevel = GetLevelByCondition(s, b.Ref);
                // Only the first line of the reference text is shown; any threshold line below it
                // is used for grading but not displayed.
                if (b.Ref.Length > 0)
                {
                    string first = b.Ref.Split('\n')[0];
                    boneRef = Picker.Pick(Strings.pqb() + first, Strings.pqc() + first);
                }
            }
            else if (alt is { } a)
            {
                // The alternate row is only displayed. Its level stays None, and its value does
                // not have to be numeric.
                boneValue = a.Value + Strings.pqd();
            }
            kpis.Add(new Kpi(Picker.Pick(Strings.pqe(), Strings.pqf()), boneValue, boneRef, boneLevel,
                TagFor(boneLevel, Picker.Pick(Strings.pok(), Strings.pol()), Strings.lkn()),
                Picker.Pick(Strings.pqg(), Strings.pqh())));

            (string Value, string Ref)? extra = RowVR(v, Strings.pfw());
            // This KPI is never graded; its Level is always None.
            kpis.Add(new Kpi(Strings.pqi(), extra is { } w ? w.Value + Strings.ndn() : Strings.nyd(),
                Picker.Pick(Strings.pqj(), Strings.pqk()), Level.None, Strings.lkn(),
                Picker.Pick(Strings.pql(), Strings.pqm())));

            (string Value, string Ref)? flagRow = RowVR(v, Strings.pgf());
            (string Value, string Ref)? specRow = RowVR(v, Strings.pgc());
            // High only when the trimmed value equals Strings.pqn() ignoring case; any other
            // non-empty value gives Normal.
            Level flag = flagRow is { } fl
                ? (fl.Value.Trim().Equals(Strings.pqn(), StringComparison.OrdinalIgnoreCase) ? Level.High : Level.Normal)
                : Level.None;
            string flagValue = flagRow.HasValue
                ? (flag == Level.High ? Picker.Pick(Strings.pqr(), Strings.pqs()) : Picker.Pick(Strings.okl(), Strings.pqq()))
                : Strings.nyd();
            // When a spec row exists, its value is embedded in the reference text.
            string flagRef = specRow is { } sp
                ? Picker.Pick(Strings.pqv() + sp.Value + Strings.pqw(), Strings.pqx() + sp.Value + Strings.pqw())
                : Picker.Pick(Strings.pqt(), Strings.pqu());
            kpis.Add(new Kpi(Picker.Pick(Strings.pqo(), Strings.pqp()), flagValue, flagRef, flag,
                flag == Level.High ? Picker.Pick(Strings.pqy(), Strings.pqz())
                    : flag == Level.Normal ? Picker.Pick(Strings.okl(), Strings.pqq())
                    : Strings.lkn(),
                Picker.Pick(Strings.pra(), Strings.prb())));

            // The lines for this summary are filled below: a finding note first if present, then
            // three checks.
            List<(bool?, string)> lines = [];
            (string Value, string Ref)? finding1 = RowVR(v, Strings.pna());
            (string Value, string Ref)? finding2 = RowVR(v, Strings.pnd());
            string headline;
            Level stage;
            // Either finding row forces the stage to Mid, overriding maxLevel even when that is
            // High or Normal.
            if (finding1.HasValue || finding2.HasValue)
            {
                // Blank entries are filtered out, so when only one finding is present, the
                // headline is that value alone with no separator.
                headline = string.Join(Strings.lqx(),
                    new[] { finding1?.Value, finding2?.Value }.Where(t => !string.IsNullOrWhiteSpace(t)));
                stage = Level.Mid;
                // Added before the fixed checks, so the finding note comes first in the list.
                lines.Add((null, Picker.Pick(Strings.prc(), Strings.prd())));
            }
            else
            {
                (headline, stage) = maxLevel switch
                {
                    Level.High => (Picker.Pick(Strings.pre(), Strings.prf()), Level.High),
                    Level.Mid => (Picker.Pick(Strings.prg(), Strings.prh()), Level.Mid),
                    Level.Normal => (Picker.Pick(Strings.pri(), Strings.prj()), Level.Normal),
                    _ => (Picker.Pick(Strings.prk(), Strings.prl()), Level.None)
                };
            }

            // Uses the same 6 cut-off as maxLevel; null when no candidate parsed.
            lines.Add((max.HasValue ? max.Value >= 6 : default(bool?), Picker.Pick(Strings.prm(), Strings.prn())));
            // Only High counts as true, so a Mid bone level reports false rather than null.
            lines.Add((boneLevel != Level.None ? boneLevel == Level.High : default(bool?), Picker.Pick(Strings.pro(), Strings.prp())));
            lines.Add((null, Picker.Pick(Strings.prq(), Strings.prr())));

            // The neuro summary takes its title from Picker.Pick, unlike the bone summary's single
            // string.
            return new ReportModel(kpis, new StageSummary(Picker.Pick(Strings.prs(), Strings.prt()), headline, stage, lines));
        }

        /// <summary>calc에 맞는 보고서 제목.</summary>
        public static string GetReportTitle(string calc) =>
            calc == Strings.nxm()
                ? Picker.Pick(Strings.prw(), Strings.prx())
                : Picker.Pick(Strings.pru(), Strings.prv());

        /// <summary>
        /// Normalized with NormalizeKey so that comparisons against NormalizeKey(label) in GetLevel
        /// and GetLevelText match. The Picker.Pick calls here run only once, when the class is
        /// initialized.
        /// </summary>
        private static readonly HashSet<string> NeuroKeys =
            new[] { Picker.Pick(Strings.pdd(), Strings.pde()), Picker.Pick(Strings.pdh(), Strings.pdi()), Strings.pcl(), Strings.pcx(), Strings.pdl() }
                .Select(CalculationRenderer.NormalizeKey)
                .ToHashSet();

        /// <summary>
        /// Group 1 is the lower bound and group 2 the upper bound, as read by LevelFromRange.
        /// </summary>
        private static readonly Regex RangeRegex = new(Strings.pry());
        /// <summary>
        /// Group 1 is the operator text and group 2 the limit.
        /// </summary>
        private static readonly Regex CompareRegex = new(Strings.prz());
        /// <summary>
        /// Group 1 is compared with Strings.olj() and group 2 parsed as the limit.
        /// </summary>
        private static readonly Regex ThresholdRegex = new(Strings.psa());

        /// <summary>
        /// Uses invariant culture so "2.5" parses regardless of locale; a malformed number throws
        /// FormatException.
        /// </summary>
        internal static double ParseNumber(string s) =>
            double.Parse(s, CultureInfo.InvariantCulture);

        // ── KPI 행 / 진행단계 / 결과 ─────────────────────────────────────

        public sealed record Kpi(
            string Label,
            string Value,
            string RefText,
            Level Level,
            string Tag,
            string Note,
            List<(string, Level)>? Lines = null);

        /// <summary>
        /// Lines pairs each check text with true for met, false for not met, or null when it is not
        /// applicable or unmeasured.
        /// </summary>
        public sealed record StageSummary(
            string Title,
            string Headline,
            Level Level,
            List<(bool?, string)> Lines);

        public sealed record ReportModel(
            List<Kpi> Kpis,
            StageSummary Stage);

        /// <summary>
        /// Low has the highest number, so the values do not order severity; the code compares
        /// levels only by equality.
        /// </summary>
        public enum Level
        {
            /// <summary>
            /// Used for absent or unparsable values and for ungraded KPIs.
            /// </summary>
            None = 0,
            Normal = 1,
            Mid = 2,
            High = 3,
            Low = 4,
        }
    }
}

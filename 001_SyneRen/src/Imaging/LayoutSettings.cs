/*
 * Stores per-user toolbar layouts for three toolbars (Main, Mpr, Regist) as JSON and reconciles
 * them with the children of WPF panels. Load reads the file and resets any list set whose
 * SchemaVersion is below 6 to the CreateDefault lists. Otherwise it migrates ids, refills empty
 * lists, merges in default buttons with SyncLayout and collapses adjacent dividers. SyncPanel then
 * applies the stored order to a Panel through ApplyLayout, or, when the stored list looks
 * unusable, captures the panel's current order with ReadLayout and saves that instead.
 * GetElementId ties the two sides together by deriving ids from a child's Name, Tag or ToolTip.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Dialogs;
using Resources;

namespace Imaging;

/// <summary>사용자별 툴바 레이아웃 설정 저장소.</summary>
internal sealed class LayoutSettings
{
    /// <summary>
    /// Defaults to the current Windows user name; Load refills it whenever the stored value is
    /// blank.
    /// </summary>
    [JsonPropertyName("Account")]
    public string Account { get; set; } = Environment.UserName;

    /// <summary>Main 툴바 항목 순서.</summary>
    [JsonPropertyName("Main")]
    public List<ViewerMenuItem> Main { get; set; } = [];

    /// <summary>MPR 툴바 항목 순서.</summary>
    [JsonPropertyName("Mpr")]
    public List<ViewerMenuItem> Mpr { get; set; } = [];

    /// <summary>Regist 툴바 항목 순서.</summary>
    [JsonPropertyName("Regist")]
    public List<ViewerMenuItem> Regist { get; set; } = [];

    /// <summary>설정 스키마 버전.</summary>
    [JsonPropertyName("SchemaVersion")]
    public int SchemaVersion { get; set; }
    /// <summary>
    /// Load resets all three lists whenever the stored SchemaVersion is below this value, and both
    /// CreateDefault and those resets write this value back.
    /// </summary>
    private const int CurrentSchemaVersion = 6;

    /// <summary>
    /// Looked up by element Name in GetElementLabel, with case-insensitive matching. Several names
    /// share one label, so the map is not reversible.
    /// </summary>
    private static readonly Dictionary<string, string> NameLabelMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        [StringTable.pkl()] = StringTable.mvz(),
        [StringTable.pkm()] = StringTable.mdn(),
        [StringTable.pkn()] = StringTable.mdw(),
        [StringTable.pko()] = StringTable.mdo(),
        [StringTable.pkw()] = StringTable.pky(),
        [StringTable.pkz()] = StringTable.plb(),
        [StringTable.pkq()] = StringTable.mcz(),
        [StringTable.pjh()] = StringTable.pjj(),
        [StringTable.pks()] = StringTable.lpr(),
        [StringTable.pjo()] = StringTable.pjq(),
        [StringTable.plp()] = StringTable.plr(),
        [StringTable.plu()] = StringTable.plw(),
        [StringTable.pls()] = StringTable.mek(),
        [StringTable.plt()] = StringTable.men(),
        [StringTable.pli()] = StringTable.plk(),
        [StringTable.plm()] = StringTable.pln(),
        [StringTable.pma()] = StringTable.mbe(),
        [StringTable.pms()] = StringTable.mbe(),
        [StringTable.plx()] = StringTable.nni(),
        [StringTable.pki()] = StringTable.png(),
        [StringTable.piw()] = StringTable.piy(),
        [StringTable.maq()] = StringTable.pke(),
        [StringTable.mba()] = StringTable.pkh(),
        [StringTable.pmj()] = StringTable.pml(),
        [StringTable.pmg()] = StringTable.lzz(),
        [StringTable.maa()] = StringTable.pjv(),
        [StringTable.mad()] = StringTable.pju(),
        [StringTable.mag()] = StringTable.mai(),
        [StringTable.maj()] = StringTable.mal(),
        [StringTable.pld()] = StringTable.ple(),
        [StringTable.plf()] = StringTable.plg(),
        [StringTable.pmm()] = StringTable.pmn(),
        [StringTable.pmo()] = StringTable.nqj(),
        [StringTable.pnh()] = StringTable.mek(),
        [StringTable.pni()] = StringTable.men(),
    };

    /// <summary>
    /// Both labels are recomputed on every access, so Localizer.Choose runs at the time of each
    /// call.
    /// </summary>
    private static string FixedBadgeSuffix => Localizer.Choose(StringTable.pnb(), StringTable.pnc());
    private static string FixedDividerLabel => Localizer.Choose(StringTable.pjd(), StringTable.pje());

    /* === 파일 I/O === */

    /// <summary>사용자 프로필 기준 설정 파일 경로.</summary>
    private static string GetProfileSettingsPath() => Session.GetProfilePath(GetSettingsFilePath());

    /// <summary>기본 설정 파일 경로 (LocalApplicationData 아래).</summary>
    internal static string GetSettingsFilePath() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.GetString126(), StringTable.pdc());

    /// <summary>설정 파일 로드.</summary>
    /// <returns>설정 객체</returns>
    public static LayoutSettings Load()
    {
        try
        {
            // A missing file skips the whole block and falls through to CreateDefault without
            // saving.
            var path = Session.ResolveProfileFile(GetSettingsFilePath());
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // If the file holds the JSON literal null, Deserialize returns null and the
                // defaults are used.
                var settings = JsonSerializer.Deserialize<LayoutSettings>(json);
                if (settings is not null)
                {
                    if (string.IsNullOrWhiteSpace(settings.Account))
                        settings.Account = Environment.UserName;

                    // Built once per Load; its lists are handed over directly and also serve as
                    // the reference for SyncLayout below.
                    var defaults = CreateDefault();
                    // A file with no SchemaVersion property deserializes to 0 and lands here.
                    // Versions 0–2 and 3–5 are both reset the same way, for example 4 becomes 6
                    // with default lists.
                    if (settings.SchemaVersion < 3)
                    {
                        /* 이전 스키마: 기본값으로 대체 */
                        settings.Main = defaults.Main;
                        settings.Mpr = defaults.Mpr;
                        settings.Regist = defaults.Regist;
                        settings.SchemaVersion = CurrentSchemaVersion;
                        // The reset is persisted, so the next Load skips this branch. Any Save
                        // failure is swallowed and the reset lists are still returned.
                        settings.Save();
                        return settings;
                    }
                    if (settings.SchemaVersion < 6)
                    {
                        /* 이전 스키마: 기본값으로 대체 */
                        settings.Main = defaults.Main;
                        settings.Mpr = defaults.Mpr;
                        settings.Regist = defaults.Regist;
                        settings.SchemaVersion = CurrentSchemaVersion;
                        settings.Save();
                        return settings;
                    }

                    // Ids must be renamed before SyncLayout, or an old id would be removed as
                    // unknown instead of being matched to its default entry.
                    MigrateLegacyIds(settings.Main);
                    MigrateLegacyIds(settings.Mpr);
                    MigrateLegacyIds(settings.Regist);

                    // Ids with the StringTable.pmz() prefix come from GetElementId's last-resort
                    // fallback, so Main is fully reset when any appear. Mpr and Regist are reset
                    // only when empty.
                    if (settings.Main.Count == 0 ||
                        settings.Main.Any(e => e.Id.StartsWith(StringTable.pmz(), StringComparison.Ordinal)))
                        settings.Main = defaults.Main;
                    if (settings.Mpr.Count == 0)
                        settings.Mpr = defaults.Mpr;
                    if (settings.Regist.Count == 0)
                        settings.Regist = defaults.Regist;

                    // Drops saved buttons no longer in the defaults and inserts default buttons
                    // the saved list lacks. Saved order and visibility are kept for matched
                    // entries.
                    SyncLayout(settings.Main, defaults.Main);
                    SyncLayout(settings.Mpr, defaults.Mpr);
                    SyncLayout(settings.Regist, defaults.Regist);

                    // Runs after the merge because removals in SyncLayout can leave two dividers
                    // next to each other.
                    CleanDividers(settings.Main);
                    CleanDividers(settings.Mpr);
                    CleanDividers(settings.Regist);

                    return settings;
                }
            }
        }
        catch
        {
            /* 파일 손상·역직렬화 실패 시 기본값 사용 */
        }

        // Reached when the file is missing, when deserialization yields null or when any step
        // throws. These defaults are not written to disk here.
        return CreateDefault();
    }

    /// <summary>이전 버전 식별자를 현재 식별자로 보정.</summary>
    /// <param name="list">항목 목록</param>
    internal static void MigrateLegacyIds(List<ViewerMenuItem> list)
    {
        // Entries are changed in place. The label is replaced only when it still equals the old
        // default text, so a custom label survives the id rename.
        foreach (var entry in list)
        {
            if (entry.Id == StringTable.pnj())
            {
                entry.Id = StringTable.pmj();
                if (string.Equals(entry.Label, StringTable.pnk(), StringComparison.OrdinalIgnoreCase))
                    entry.Label = Localizer.Choose(StringTable.pmk(), StringTable.pml());
            }
        }
    }

    /// <summary>요소가 위치 고정 관리 대상 버튼인지 여부.</summary>
    /// <param name="el">툴바 요소</param>
    /// <returns>고정 버튼이면 true</returns>
    public static bool IsManagedElement(FrameworkElement el)
    {
        // These names, plus any Tag with the StringTable.pmt() prefix, are handled outside the
        // normal slot ordering in ApplyLayout. StringTable.piz() counts here but not in IsFixedId,
        // so in ApplyLayout its layout entry goes through the slot path, finds no slot and the
        // element is put back at the front.
        var name = el.Name;
        if (name == StringTable.piw() || name == StringTable.plx() || name == StringTable.pma() || name == StringTable.pms() ||
            name == StringTable.piz() || name == StringTable.pki() || name == StringTable.mbd())
            return true;
        var t = el.Tag as string;
        return t != null && t.StartsWith(StringTable.pmt(), StringComparison.Ordinal);
    }

    /// <summary>요소가 뒤쪽에 붙는 고정 버튼인지 여부.</summary>
    /// <param name="el">툴바 요소</param>
    /// <returns>뒤쪽 고정 버튼이면 true</returns>
    public static bool IsFixedElement(FrameworkElement el)
    {
        // Only consulted for elements IsManagedElement already accepted. A true result sends the
        // element to the end of the panel in ApplyLayout, and false sends it to the front.
        var name = el.Name;
        if (name == StringTable.plx() || name == StringTable.pma() || name == StringTable.pms() || name == StringTable.mbd())
            return true;
        var t = el.Tag as string;
        return t != null && (t.StartsWith(StringTable.pmu(), StringComparison.Ordinal) || t.StartsWith(StringTable.pmv(), StringComparison.Ordinal));
    }

    /// <summary>1px 구분자 Border 여부.</summary>
    /// <param name="el">툴바 요소</param>
    /// <returns>구분자면 true</returns>
    public static bool IsSeparatorBorder(FrameworkElement el)
    {
        // A childless Border qualifies either by a StringTable.pmw()-prefixed Tag or by width. An
        // unset Width is NaN, which fails the <= 1.5 test, so auto-width Borders count only when
        // tagged. CreateSeparator's Width 1 with default zero thickness passes the width test.
        if (el is not Border b) return false;
        if (b.Child is not null) return false;
        var tag = el.Tag as string;
        if (tag != null && tag.StartsWith(StringTable.pmw(), StringComparison.Ordinal)) return true;
        return el.Width <= 1.5 && b.BorderThickness == new Thickness(0);
    }

    /// <summary>Panel 자식 요소에 부여할 영구 식별자.</summary>
    /// <remarks>구분자는 Tag 우선; 버튼은 Name 사용.</remarks>
    /// <param name="el">툴바 요소</param>
    /// <returns>식별자 문자열</returns>
    public static string GetElementId(FrameworkElement el)
    {
        // Only a tagged separator returns its Tag here. An untagged one falls through to the Name,
        // ToolTip and type-name rules below.
        if (IsSeparatorBorder(el))
        {
            var tag = el.Tag as string;
            if (tag != null && tag.StartsWith(StringTable.pmw(), StringComparison.Ordinal))
                return tag;
        }
        // Priority is Name, then a non-separator Tag, then ToolTip, then type name, each with its
        // own prefix. Two unnamed children of the same type with no Tag or ToolTip get the same
        // id, and ApplyLayout then sends the second one to fixedTail.
        if (!string.IsNullOrEmpty(el.Name)) return el.Name;
        var legacyTag = el.Tag as string;
        if (legacyTag != null && !string.IsNullOrEmpty(legacyTag) && !legacyTag.StartsWith(StringTable.pmw()))
            return StringTable.pmx() + legacyTag;
        var tip = el.ToolTip as string;
        if (tip != null && !string.IsNullOrEmpty(tip))
            return StringTable.pmy() + tip;
        return StringTable.pmz() + el.GetType().Name;
    }

    /// <summary>식별자가 고정인지 검사.</summary>
    /// <param name="id">식별자</param>
    /// <returns>고정이면 true</returns>
    public static bool IsFixedId(string? id) =>
        id == StringTable.piw() || id == StringTable.pki() || id == StringTable.plx() || id == StringTable.pma() || id == StringTable.pms() || id == StringTable.mbd() ||
        (id != null && id.StartsWith(StringTable.pmt(), StringComparison.Ordinal));

    /// <summary>표시 라벨 추출 (ToolTip의 구분자 앞 텍스트).</summary>
    /// <param name="el">툴바 요소</param>
    /// <returns>라벨 문자열</returns>
    public static string GetElementLabel(FrameworkElement el)
    {
        // Lookup order is separator label, then NameLabelMap, then the ToolTip prefix, then Name,
        // then type name.
        if (IsSeparatorBorder(el)) return FixedDividerLabel;
        if (!string.IsNullOrEmpty(el.Name) && NameLabelMap.TryGetValue(el.Name, out var mapped))
            return mapped;
        var tip = el.ToolTip as string;
        if (tip != null && !string.IsNullOrEmpty(tip))
            return tip.Split('·', '|', '(')[0].Trim();
        if (!string.IsNullOrEmpty(el.Name))
            return el.Name;
        return el.GetType().Name;
    }

    /// <summary>Panel 자식에서 현재 항목 목록 생성.</summary>
    /// <param name="panel">툴바 Panel</param>
    /// <returns>항목 목록</returns>
    public static List<ViewerMenuItem> ReadLayout(Panel panel)
    {
        var list = new List<ViewerMenuItem>();
        // Counts every separator in panel order, tagged or not, so an untagged separator that is
        // third in the panel gets StringTable.pna() + "2".
        var dividerSeq = 0;
        foreach (var child in panel.Children.OfType<FrameworkElement>())
        {
            var fixedItem = IsManagedElement(child);
            var divider = IsSeparatorBorder(child);
            string id;
            if (divider)
            {
                var t = child.Tag as string;
                if (t != null && t.StartsWith(StringTable.pmw(), StringComparison.Ordinal))
                {
                    id = t;
                }
                else
                {
                    id = StringTable.pna() + dividerSeq;
                    // The generated id is written back to the child's Tag, so ReadLayout also
                    // changes the panel it reads.
                    child.Tag = id;
                }
                dividerSeq++;
            }
            else
            {
                id = GetElementId(child);
            }

            // Managed items get FixedBadgeSuffix on their label. Only Collapsed counts as hidden,
            // so a Hidden child is stored as visible.
            list.Add(new ViewerMenuItem
            {
                Id = id,
                Label = fixedItem ? GetElementLabel(child) + FixedBadgeSuffix :
                        divider ? FixedDividerLabel :
                        GetElementLabel(child),
                Visible = child.Visibility != Visibility.Collapsed,
                Divider = divider
            });
        }
        return list;
    }

    /// <summary>저장된 레이아웃을 툴바 Panel에 적용하거나, 쓸 수 없으면 Panel에서 다시 읽어 저장.</summary>
    /// <param name="panel">툴바 Panel</param>
    /// <param name="tab">탭 키</param>
    public static void SyncPanel(Panel? panel, string tab)
    {
        if (panel is null) return;
        var settings = Load();
        // Tab keys map as follows: StringTable.mcq() to Regist, StringTable.pnd() to Main and any
        // other key to Mpr.
        var all = tab == StringTable.mcq() ? settings.Regist :
                  tab == StringTable.pnd() ? settings.Main : settings.Mpr;
        // The panel is rebuilt when the list is empty, when it holds a fallback id, or when it has
        // no fixed id at all.
        var rebuild = all.Count == 0 ||
                      all.Any(entry => entry.Id.StartsWith(StringTable.pmz(), StringComparison.Ordinal)) ||
                      all.All(entry => !IsFixedId(entry.Id));

        if (rebuild)
        {
            // The panel is left in its current order; only the settings file is updated from it.
            all = ReadLayout(panel);
            if (tab == StringTable.mcq()) settings.Regist = all;
            else if (tab == StringTable.pnd()) settings.Main = all;
            else settings.Mpr = all;
            settings.Save();
            return;
        }
        // Each call re-reads the file through Load, including its migration and merge steps.
        ApplyLayout(panel, all);
    }

    /// <summary>툴바 Panel에 레이아웃 적용.</summary>
    /// <param name="panel">툴바 Panel</param>
    /// <param name="layout">레이아웃 목록</param>
    public static void ApplyLayout(Panel? panel, List<ViewerMenuItem>? layout)
    {
        // A null or empty layout leaves the panel untouched.
        if (panel is null || layout is null || layout.Count == 0) return;

        // This snapshot of the original order is used later to place children missing from the
        // layout next to their old neighbours.
        var originalChildren = panel.Children.OfType<FrameworkElement>().ToList();
        var slotFor = new Dictionary<string, UIElement>();
        var fixedTail = new List<UIElement>();
        var fixedOpening = new List<UIElement>();
        var registFixedTail = new List<UIElement>();

        // Partitions the children. Managed ones go to the opening or tail lists, separators are
        // dropped to be recreated from the layout, other FrameworkElements are keyed by id (first
        // wins, duplicates go to fixedTail), and non-FrameworkElements go to fixedTail.
        foreach (UIElement child in panel.Children)
        {
            if (child is FrameworkElement fe && IsManagedElement(fe))
            {
                if (IsFixedElement(fe))
                    registFixedTail.Add(child);
                else
                    fixedOpening.Add(child);
                continue;
            }
            if (child is FrameworkElement el && IsSeparatorBorder(el))
                continue;
            if (child is FrameworkElement slot)
            {
                var key = GetElementId(slot);
                if (!slotFor.ContainsKey(key)) slotFor[key] = child;
                else fixedTail.Add(child);
            }
            else
                fixedTail.Add(child);
        }

        // Builds the new order from the layout; each matched element is removed from its pool so
        // it is added only once.
        var result = new List<UIElement>();
        ViewerMenuItem? prev = null;
        foreach (var entry in layout)
        {
            if (IsFixedId(entry.Id))
            {
                // Looks in both fixed pools and removes the match from both, so it is not added
                // again when leftovers are re-inserted at the end.
                var el = fixedOpening.FirstOrDefault(x => x is FrameworkElement f && GetElementId(f) == entry.Id)
                         ?? registFixedTail.FirstOrDefault(x => x is FrameworkElement f && GetElementId(f) == entry.Id);
                if (el != null)
                {
                    fixedOpening.Remove(el);
                    registFixedTail.Remove(el);
                    result.Add(el);
                }
                // Set even when no element matched, so a following divider still counts this entry
                // as a non-divider neighbour.
                prev = entry;
            }
            else if (entry.Divider)
            {
                // A run of divider entries produces one new separator. A leading divider is still
                // added because prev is null.
                if (prev == null || !prev.Divider)
                    result.Add(CreateSeparator(entry.Id));
                prev = entry;
            }
            else
            {
                // Layout entries with no matching child are skipped. Matched children take their
                // Visibility from the entry.
                prev = entry;
                if (slotFor.TryGetValue(entry.Id, out var el))
                {
                    slotFor.Remove(entry.Id);
                    if (el is FrameworkElement fe)
                        fe.Visibility = entry.Visible ? Visibility.Visible : Visibility.Collapsed;
                    result.Add(el);
                }
            }
        }

        // Places children that are absent from the layout after the nearest earlier original
        // sibling already in the result. For example, original [A,B,X,C] with layout [C,A,B] gives
        // [C,A,B,X].
        foreach (var kv in slotFor)
        {
            if (kv.Value is FrameworkElement el2 && IsSeparatorBorder(el2)) continue;
            var fe = kv.Value as FrameworkElement;
            var origIdx = fe != null ? originalChildren.IndexOf(fe) : -1;
            UIElement? insertAfter = null;
            // An element first in the original order, or not found there, has no earlier sibling
            // and is appended.
            if (origIdx > 0)
            {
                for (var i = origIdx - 1; i >= 0; i--)
                {
                    if (result.Contains(originalChildren[i]))
                    {
                        insertAfter = originalChildren[i];
                        break;
                    }
                }
            }
            if (insertAfter != null)
                result.Insert(result.IndexOf(insertAfter) + 1, kv.Value);
            else
                result.Add(kv.Value);
        }

        // Duplicate-id children and non-FrameworkElements go last, in their original relative
        // order.
        foreach (var el in fixedTail)
        {
            if (el is FrameworkElement fe && IsSeparatorBorder(fe)) continue;
            result.Add(el);
        }

        // Clear detaches every child first, which lets the same instances be added again without
        // already having a parent.
        panel.Children.Clear();
        foreach (var child in result) panel.Children.Add(child);

        // Managed elements left unmatched by any fixed layout entry are put back at the front in
        // original order, and unmatched tail elements are appended. Matched ones keep the position
        // the layout gave them.
        var fixedIdx = 0;
        foreach (var el in fixedOpening)
            panel.Children.Insert(fixedIdx++, el);
        foreach (var el in registFixedTail)
            panel.Children.Add(el);

        // Runs last so the settings button ends at index 0 whatever the layout said.
        MoveSettingsToTop(panel);
    }

    /// <summary>대상 Panel에서 설정 버튼을 언제나 위치 0에 유지.</summary>
    /// <param name="panel">Panel</param>
    public static void MoveSettingsToTop(Panel panel)
    {
        // Only the first child named StringTable.pne() or StringTable.piw() is moved; the panel is
        // unchanged when neither exists.
        if (panel is null) return;
        UIElement? view = null;
        foreach (UIElement ch in panel.Children)
        {
            if (ch is FrameworkElement fe && (fe.Name == StringTable.pne() || fe.Name == StringTable.piw()))
            {
                view = ch;
                break;
            }
        }
        if (view is null) return;
        panel.Children.Remove(view);
        panel.Children.Insert(0, view);
    }

    /// <summary>ListBox에 항목 표시.</summary>
    /// <param name="list">ListBox</param>
    /// <param name="items">항목 목록</param>
    public static void BindListBox(System.Windows.Controls.ListBox? list, List<ViewerMenuItem> items)
    {
        if (list is null) return;
        // Clearing ItemsSource first forces a full rebind. The old selection index is re-applied
        // only while it is still within the new list.
        var sel = list.SelectedIndex;
        list.ItemsSource = null;
        // The list holds display copies, so the label decoration never touches the caller's items.
        list.ItemsSource = items.Select(ToDisplayEntry).ToList();
        if (sel >= 0 && sel < items.Count)
            list.SelectedIndex = sel;
    }

    private static ViewerMenuItem ToDisplayEntry(ViewerMenuItem e)
    {
        // Divider labels are always FixedDividerLabel, and a null label falls back to the Id. The
        // hidden-item suffix is skipped when the label already contains the marker text.
        var label = !e.Divider ? e.Label ?? e.Id : FixedDividerLabel;
        if (!e.Visible && !label.Contains(Localizer.Choose(StringTable.lhx(), StringTable.pnf())))
            label = label + Localizer.Choose(StringTable.mdi(), StringTable.mdj());
        return new ViewerMenuItem
        {
            Id = e.Id,
            Label = label,
            Visible = e.Visible,
            Divider = e.Divider
        };
    }

    /// <summary>인접 항목 swap (고정 항목 이동 금지).</summary>
    /// <param name="source">원본 목록</param>
    /// <param name="index">원본 인덱스</param>
    /// <param name="delta">이동 방향</param>
    public static void SwapItems(List<ViewerMenuItem> source, int index, int delta)
    {
        // Swaps the item with its neighbour at index + delta. The call returns when index is
        // negative or the target falls outside the list.
        var target = index + delta;
        if (index < 0 || target < 0 || target >= source.Count) return;
        // Only the item at index is checked, so a movable item can still swap into a fixed item's
        // slot.
        if (IsFixedId(source[index].Id)) return;
        (source[index], source[target]) = (source[target], source[index]);
    }

    /// <summary>새 구분선 항목 생성.</summary>
    /// <returns>구분선 항목</returns>
    public static ViewerMenuItem CreateDivider()
    {
        // The id is StringTable.pna() followed by the first eight characters of a new GUID in the
        // StringTable.mzy() format.
        return new ViewerMenuItem
        {
            Id = StringTable.pna() + Guid.NewGuid().ToString(StringTable.mzy()).Substring(0, 8),
            Label = FixedDividerLabel,
            Visible = true,
            Divider = true
        };
    }

    /// <summary>구분선 요소 생성 (Tag에 식별자 저장).</summary>
    /// <param name="id">식별자 (null이면 신규 생성)</param>
    /// <returns>구분선 요소</returns>
    public static Border CreateSeparator(string? id = null)
    {
        // The result has Width 1, no child and zero border thickness, so IsSeparatorBorder
        // recognises it. Tag keeps the given id only if it starts with StringTable.pmw();
        // otherwise a new GUID-based id is generated.
        return new Border
        {
            Width = 1,
            Margin = new Thickness(6, 4, 6, 4),
            Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(74, 85, 102)),
            VerticalAlignment = VerticalAlignment.Stretch,
            MinHeight = 18,
            Tag = string.IsNullOrWhiteSpace(id) || !id.StartsWith(StringTable.pmw())
                ? StringTable.pna() + Guid.NewGuid().ToString(StringTable.mzy()).Substring(0, 8)
                : id
        };
    }

    /// <summary>
    /// Shorthand for CreateDefault entries, which are visible non-dividers unless a flag says
    /// otherwise.
    /// </summary>
    private static ViewerMenuItem E(string id, string label, bool visible = true, bool divider = false) =>
        new()
        {
            Id = id,
            Label = label,
            Visible = visible,
            Divider = divider
        };

    /// <summary>초기 레이아웃 반환.</summary>
    /// <returns>기본 설정</returns>
    public static LayoutSettings CreateDefault()
    {
        // Divider entries each carry their own id so SyncLayout and CleanDividers can keep them
        // apart. Entries passed false start hidden.
        var main = new List<ViewerMenuItem>
        {
            E(StringTable.piw(), Localizer.Choose(StringTable.pix(), StringTable.piy())),
            E(StringTable.piz(), Localizer.Choose(StringTable.pja(), StringTable.pjb())),
            E(StringTable.pjc(), FixedDividerLabel, true, true),
            E(StringTable.lxj(), Localizer.Choose(StringTable.mwi(), StringTable.mvz())),
            E(StringTable.lxm(), StringTable.mdn()),
            E(StringTable.lxp(), StringTable.mdw()),
            E(StringTable.lxs(), StringTable.mdo()),
            E(StringTable.pjf(), FixedDividerLabel, true, true),
            E(StringTable.lxv(), Localizer.Choose(StringTable.pjg(), StringTable.mcz())),
            E(StringTable.pjh(), Localizer.Choose(StringTable.pji(), StringTable.pjj())),
            E(StringTable.lxy(), Localizer.Choose(StringTable.pjk(), StringTable.mdb())),
            E(StringTable.lyb(), StringTable.lpr()),
            E(StringTable.lyk(), StringTable.pjl()),
            E(StringTable.lzx(), StringTable.lzz()),
            E(StringTable.lye(), Localizer.Choose(StringTable.mde(), StringTable.lpq())),
            E(StringTable.lyh(), Localizer.Choose(StringTable.mdg(), StringTable.mdf())),
            E(StringTable.lyn(), Localizer.Choose(StringTable.pjm(), StringTable.pjn())),
            E(StringTable.lyq(), StringTable.GetString342()),
            E(StringTable.pjo(), Localizer.Choose(StringTable.pjp(), StringTable.pjq()), false),
            E(StringTable.pjr(), StringTable.pjs(), false),
            E(StringTable.pjt(), FixedDividerLabel, true, true),
            E(StringTable.mad(), Localizer.Choose(StringTable.mdz(), StringTable.pju())),
            E(StringTable.maa(), Localizer.Choose(StringTable.mdx(), StringTable.pjv())),
            E(StringTable.mag(), Localizer.Choose(StringTable.meb(), StringTable.mai())),
            E(StringTable.maj(), Localizer.Choose(StringTable.mec(), StringTable.mal())),
            E(StringTable.mam(), Localizer.Choose(StringTable.pjw(), StringTable.man())),
            E(StringTable.mao(), StringTable.pjx()),
            E(StringTable.pjy(), Localizer.Choose(StringTable.pjz(), StringTable.pka())),
            E(StringTable.pkb(), Localizer.Choose(StringTable.lig(), StringTable.lgq())),
            E(StringTable.pkc(), FixedDividerLabel, true, true),
            E(StringTable.maq(), Localizer.Choose(StringTable.pkd(), StringTable.pke())),
            E(StringTable.mat(), StringTable.pkf()),
            E(StringTable.maw(), StringTable.pkg()),
            E(StringTable.mba(), StringTable.pkh())
        };

        // Mpr defaults, ending with the ids IsFixedId treats as fixed.
        var mpr = new List<ViewerMenuItem>
        {
            E(StringTable.pki(), Localizer.Choose(StringTable.pkj(), StringTable.pkk())),
            E(StringTable.pkl(), Localizer.Choose(StringTable.mwi(), StringTable.mvz())),
            E(StringTable.pkm(), StringTable.mdn()),
            E(StringTable.pkn(), StringTable.mdw()),
            E(StringTable.pko(), StringTable.mdo()),
            E(StringTable.pkp(), FixedDividerLabel, true, true),
            E(StringTable.pkq(), Localizer.Choose(StringTable.pjg(), StringTable.mcz())),
            E(StringTable.pkr(), Localizer.Choose(StringTable.pjk(), StringTable.mdb())),
            E(StringTable.pks(), StringTable.lpr()),
            E(StringTable.pkt(), Localizer.Choose(StringTable.mde(), StringTable.lpq())),
            E(StringTable.pku(), Localizer.Choose(StringTable.mdg(), StringTable.mdf())),
            E(StringTable.pjo(), Localizer.Choose(StringTable.pjp(), StringTable.pjq()), false),
            E(StringTable.pkv(), FixedDividerLabel, true, true),
            E(StringTable.pkw(), Localizer.Choose(StringTable.pkx(), StringTable.pky())),
            E(StringTable.pkz(), Localizer.Choose(StringTable.pla(), StringTable.plb())),
            E(StringTable.maa(), Localizer.Choose(StringTable.mdx(), StringTable.pjv())),
            E(StringTable.mad(), Localizer.Choose(StringTable.mdz(), StringTable.pju())),
            E(StringTable.mag(), Localizer.Choose(StringTable.meb(), StringTable.mai())),
            E(StringTable.maj(), Localizer.Choose(StringTable.mec(), StringTable.mal())),
            E(StringTable.plc(), FixedDividerLabel, true, true),
            E(StringTable.pld(), StringTable.ple()),
            E(StringTable.plf(), StringTable.plg()),
            E(StringTable.plh(), FixedDividerLabel, true, true),
            E(StringTable.pli(), Localizer.Choose(StringTable.plj(), StringTable.plk())),
            E(StringTable.pll(), FixedDividerLabel, true, true),
            E(StringTable.plm(), StringTable.pln()),
            E(StringTable.plo(), FixedDividerLabel, true, true),
            E(StringTable.plp(), Localizer.Choose(StringTable.plq(), StringTable.plr())),
            E(StringTable.pls(), StringTable.mek()),
            E(StringTable.plt(), Localizer.Choose(StringTable.mem(), StringTable.men())),
            E(StringTable.mba(), StringTable.pkh()),
            E(StringTable.plu(), Localizer.Choose(StringTable.plv(), StringTable.plw())),
            E(StringTable.plx(), Localizer.Choose(StringTable.ply(), StringTable.plz())),
            E(StringTable.pma(), Localizer.Choose(StringTable.pmb(), StringTable.pmc()))
        };

        // Regist defaults; the list ends with StringTable.pms() rather than StringTable.pma().
        var regist = new List<ViewerMenuItem>
        {
            E(StringTable.pki(), Localizer.Choose(StringTable.pkj(), StringTable.pkk())),
            E(StringTable.pkl(), Localizer.Choose(StringTable.mwi(), StringTable.mvz())),
            E(StringTable.pkm(), StringTable.mdn()),
            E(StringTable.pkn(), StringTable.mdw()),
            E(StringTable.pko(), StringTable.mdo()),
            E(StringTable.pmd(), FixedDividerLabel, true, true),
            E(StringTable.pkq(), Localizer.Choose(StringTable.pjg(), StringTable.mcz())),
            E(StringTable.pjo(), Localizer.Choose(StringTable.pjp(), StringTable.pjq()), false),
            E(StringTable.pme(), FixedDividerLabel, true, true),
            E(StringTable.pkz(), Localizer.Choose(StringTable.pla(), StringTable.plb())),
            E(StringTable.maa(), Localizer.Choose(StringTable.mdx(), StringTable.pjv())),
            E(StringTable.mad(), Localizer.Choose(StringTable.mdz(), StringTable.pju())),
            E(StringTable.mag(), Localizer.Choose(StringTable.meb(), StringTable.mai())),
            E(StringTable.maj(), Localizer.Choose(StringTable.mec(), StringTable.mal())),
            E(StringTable.pmf(), FixedDividerLabel, true, true),
            E(StringTable.pmg(), StringTable.lzz()),
            E(StringTable.pmh(), Localizer.Choose(StringTable.plq(), StringTable.plr())),
            E(StringTable.pmi(), FixedDividerLabel, true, true),
            E(StringTable.pmj(), Localizer.Choose(StringTable.pmk(), StringTable.pml())),
            E(StringTable.pmm(), Localizer.Choose(StringTable.mfy(), StringTable.pmn())),
            E(StringTable.pmo(), StringTable.nqj()),
            E(StringTable.plu(), Localizer.Choose(StringTable.plv(), StringTable.plw())),
            E(StringTable.pmp(), FixedDividerLabel, true, true),
            E(StringTable.pld(), StringTable.ple()),
            E(StringTable.plf(), StringTable.plg()),
            E(StringTable.pmq(), FixedDividerLabel, true, true),
            E(StringTable.pli(), Localizer.Choose(StringTable.plj(), StringTable.plk())),
            E(StringTable.pmr(), FixedDividerLabel, true, true),
            E(StringTable.plt(), Localizer.Choose(StringTable.mem(), StringTable.men())),
            E(StringTable.plx(), Localizer.Choose(StringTable.ply(), StringTable.plz())),
            E(StringTable.pms(), Localizer.Choose(StringTable.pmb(), StringTable.pmc()))
        };

        // Produces a complete object at the current schema version, used both as the fallback and
        // as the merge reference in Load.
        return new LayoutSettings
        {
            Account = Environment.UserName,
            Main = main,
            Mpr = mpr,
            Regist = regist,
            SchemaVersion = CurrentSchemaVersion
        };
    }

    /// <summary>설정 파일을 저장.</summary>
    public void Save()
    {
        // Id migration runs before writing, so the file never keeps the old id. Any I/O or
        // serialization failure is swallowed and the caller cannot detect it.
        try
        {
            MigrateLegacyIds(Main);
            MigrateLegacyIds(Mpr);
            MigrateLegacyIds(Regist);
            // The directory is created first because File.WriteAllText does not create missing
            // folders.
            var dir = Path.GetDirectoryName(GetProfileSettingsPath())!;
            Directory.CreateDirectory(dir);
            // Only public properties are written, under their JsonPropertyName names; the static
            // members and constant are not written.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(GetProfileSettingsPath(), json);
        }
        catch
        {
            /* 저장 실패 시 무시 */
        }
    }

    /// <summary>목록에서 빈 항목·식별자 없는 구분선·연속 구분선 제거.</summary>
    /// <param name="list">레이아웃 목록</param>
    public static void CleanDividers(List<ViewerMenuItem>? list)
    {
        // Walks backward so RemoveAt never shifts an index still to be visited. It removes null
        // entries and dividers without an id.
        if (list is null) return;
        for (var i = list.Count - 1; i >= 0; i--)
        {
            var cur = list[i];
            var remove =
                (cur is null) ||
                (cur.Divider && string.IsNullOrWhiteSpace(cur.Id));
            if (remove)
            {
                list.RemoveAt(i);
                continue;
            }
            // A kept divider deletes its right neighbour when that is also a divider. For example,
            // [A,D1,D2,D3,B] becomes [A,D1,D2,B] and then [A,D1,B].
            if (cur.Divider && i + 1 < list.Count && list[i + 1].Divider)
                list.RemoveAt(i + 1);
        }
    }

    /// <summary>저장된 레이아웃과 현재 버튼 목록 동기화 (보관된 구분선 유지).</summary>
    /// <param name="saved">저장된 목록</param>
    /// <param name="current">현재 목록</param>
    private static void SyncLayout(List<ViewerMenuItem>? saved, List<ViewerMenuItem>? current)
    {
        if (saved == null || current == null) return;
        // Removes saved buttons whose id is not in the current list; dividers are kept whatever
        // their id.
        saved.RemoveAll(e => !e.Divider && current.All(c => c.Id != e.Id));
        var savedIds = new HashSet<string>(saved.Where(e => !e.Divider).Select(e => e.Id));
        // Tracks the saved index of the last current button seen, so each missing button is
        // inserted right after its preceding neighbour in the defaults.
        var insertAfter = -1;
        foreach (var cur in current)
        {
            if (cur.Divider) continue;
            if (savedIds.Contains(cur.Id))
            {
                insertAfter = saved.FindIndex(e => !e.Divider && e.Id == cur.Id);
                continue;
            }
            // The new entry copies the default label and visibility. For example, saved [A,C] with
            // current [A,B,C] inserts B at index 1, giving [A,B,C].
            var entry = new ViewerMenuItem { Id = cur.Id, Label = cur.Label, Visible = cur.Visible, Divider = false };
            var at = insertAfter + 1;
            // Clamp keeps the position within 0..Count; a missing first button lands at index 0.
            saved.Insert(Math.Clamp(at, 0, saved.Count), entry);
            savedIds.Add(cur.Id);
            insertAfter = at;
        }
    }
}

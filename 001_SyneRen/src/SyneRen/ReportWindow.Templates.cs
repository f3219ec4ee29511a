/*
 * Lets the report window list, apply, save, copy, overwrite and delete report templates held by
 * TemplateRepository, pick a default template stored in Settings, and build its own control tree
 * in code. Each opening of the template menu reloads settings and every template, and each menu
 * action works on the ReportTemplate object captured at that moment. The template methods share
 * window state: currentTemplate holds the non-built-in template behind the report, IsDirty marks
 * unsaved edits, Calc carries the calculation, and StatusText reports each outcome. New and
 * overwritten templates have their calculated table cells blanked before they are written. The
 * last handlers send typing and clicks in the two RichTextBox editors to a formula menu when the
 * caret is in a calculated cell.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Dialogs;
using Imaging;
using SyneRen.Services;
using Preferences;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    /// <summary>
    /// Eight fixed pairs. The first item of each pair is a label picked by Localizer.Choose, and
    /// the second item is a further StringTable string.
    /// </summary>
    private static readonly (string, string)[] colorChoices =
    {
        (Localizer.Choose(StringTable.GetString1798(), StringTable.GetString1799()), StringTable.GetString1800()),
        (Localizer.Choose(StringTable.GetString1801(), StringTable.GetString1802()), StringTable.GetString1803()),
        (Localizer.Choose(StringTable.GetString1804(), StringTable.GetString1805()), StringTable.GetString1806()),
        (Localizer.Choose(StringTable.GetString1807(), StringTable.GetString1808()), StringTable.GetString1809()),
        (Localizer.Choose(StringTable.GetString1810(), StringTable.GetString1811()), StringTable.GetString1812()),
        (Localizer.Choose(StringTable.GetString1813(), StringTable.GetString1814()), StringTable.GetString1815()),
        (Localizer.Choose(StringTable.GetString1816(), StringTable.GetString1817()), StringTable.GetString1818()),
        (Localizer.Choose(StringTable.GetString1819(), StringTable.GetString1820()), StringTable.GetString1821()),
    };

    private static readonly Brush darkCaretBrush = Brushes.Black;

    /// <summary>
    /// Builds a new ContextMenu on every click rather than reusing one, so templates added or
    /// removed on disk since the last click appear. sharedError receives any problem the repository
    /// reports while reading the shared folder.
    /// </summary>
    private void OnTemplateMenuOpening(object sender, RoutedEventArgs e)
    {
        AppSettings settings = AppSettings.Load();
        List<ReportTemplate> templates = TemplateRepository.LoadAllTemplates(settings, out string sharedError);
        // TryFindResource returns null when the style is missing, and the as-cast then leaves
        // Style null rather than throwing.
        ContextMenu menu = new() { PlacementTarget = TemplateMenuButton, Placement = PlacementMode.Bottom, Style = TryFindResource(StringTable.GetString195()) as Style };

        // A disabled heading, then the templates of that scope that suit this window's mode, or
        // the disabled empty text when there are none.
        void AddTemplateMenu(string header, TemplateScope scope, string emptyText)
        {
            menu.Items.Add(CreateMenuItem(header, null, false));
            // Only templates that pass MatchesCalculatorMode are listed, so calculator and report
            // windows each see their own set.
            List<ReportTemplate> inScope = templates.Where(t => t.Scope == scope && MatchesCalculatorMode(t)).ToList();
            if (inScope.Count == 0)
                menu.Items.Add(CreateMenuItem(Strings.nyc() + emptyText, null, false));
            foreach (ReportTemplate template in inScope)
            {
                MenuItem item = CreateMenuItem(Strings.nyc() + template.Name, () => ApplyTemplate(template), true);
                // Trim strips any spaces and '·' characters left at either end, so a tooltip with
                // only an author or only a date has no loose separator.
                if (!string.IsNullOrEmpty(template.UpdatedAt) || !string.IsNullOrEmpty(template.Author))
                    item.ToolTip = string.Concat(template.Author, Strings.lqx(), template.UpdatedAt).Trim(' ', '·');
                menu.Items.Add(item);
            }
        }

        AddTemplateMenu(Localizer.Choose(StringTable.GetString1701(), StringTable.GetString1702()), TemplateScope.BuiltIn, StringTable.GetString15());
        // The empty text for the shared section is chosen in this order: the error from loading,
        // if there is one; otherwise one text when no shared folder is configured; otherwise the
        // same text that the personal section uses.
        AddTemplateMenu(Localizer.Choose(StringTable.GetString1703(), StringTable.GetString1704()), TemplateScope.Shared, sharedError ?? (string.IsNullOrWhiteSpace(settings.SharedTemplateFolder) ? Localizer.Choose(StringTable.GetString1707(), StringTable.GetString1708()) : Localizer.Choose(StringTable.GetString1705(), StringTable.GetString1706())));
        AddTemplateMenu(Localizer.Choose(StringTable.GetString1709(), StringTable.GetString1710()), TemplateScope.Personal, Localizer.Choose(StringTable.GetString1705(), StringTable.GetString1706()));

        menu.Items.Add(CreateMenuSeparator());
        // The save-as item stays enabled even when no templates are loaded.
        menu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.GetString1711(), StringTable.GetString1712()), () => SaveAsNewTemplate(templates), true));

        // Captured into a local so the delete action acts on the template that was current when
        // the menu opened, even if currentTemplate changes later.
        ReportTemplate current = currentTemplate;

        // Built-in templates cannot be deleted. ApplyTemplate and TryLoadDefaultTemplate leave
        // currentTemplate null for them, and this check also covers any other way it might be set.
        if (current != null && current.Scope != TemplateScope.BuiltIn)
            menu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.GetString1713() + current.Name + StringTable.GetString1714(), StringTable.GetString1715() + current.Name + StringTable.GetString1716()), () => RemoveTemplate(current), true));

        // The method group IsGlobalTemplate picks built-in templates for the current mode, which
        // the load submenu lists again under their plain names.
        List<ReportTemplate> loadable = templates.Where(IsGlobalTemplate).ToList();

        // The load submenu is left out when nothing matches. The remove submenu below is always
        // added but is disabled when empty.
        if (loadable.Count > 0)
        {
            MenuItem loadMenu = new() { Header = Localizer.Choose(StringTable.GetString1717(), StringTable.GetString1718()), Style = MenuStyle };

            foreach (ReportTemplate template in loadable)
                loadMenu.Items.Add(CreateMenuItem(template.Name, () => ApplyTemplate(template), true));

            menu.Items.Add(loadMenu);
        }

        List<ReportTemplate> removable = templates.Where(IsScopedTemplate).ToList();
        MenuItem removeMenu = new() { Header = Localizer.Choose(StringTable.GetString1719(), StringTable.GetString1720()), Style = MenuStyle, IsEnabled = removable.Count > 0 };

        // Each entry starts with a label for its scope, because the same name can exist in both
        // the shared and personal folders.
        foreach (ReportTemplate template in removable)
            removeMenu.Items.Add(CreateMenuItem((template.Scope == TemplateScope.Shared ? Localizer.Choose(StringTable.GetString1723(), StringTable.GetString1724()) : Localizer.Choose(StringTable.GetString1721(), StringTable.GetString1722())) + template.Name, () => RemoveTemplate(template), true));

        menu.Items.Add(removeMenu);
        menu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.GetString1725(), StringTable.GetString1726()), OpenPersonalFolder, true));

        // The default template is offered only in report mode, which matches
        // TryLoadDefaultTemplate returning false for calculator windows.
        if (!IsCalculator)
        {
            Settings defaults = Settings.Load();
            List<ReportTemplate> candidates = templates.Where(MatchesCalculatorMode).ToList();

            MenuItem defaultMenu = new() { Header = Localizer.Choose(StringTable.GetString1727(), StringTable.GetString1728()), Style = MenuStyle, ToolTip = Localizer.Choose(StringTable.GetString1729(), StringTable.GetString1730()) };

            if (candidates.Count == 0)
                defaultMenu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.GetString1731(), StringTable.GetString1732()), null, false));

            foreach (ReportTemplate template in candidates)
            {
                string scope = template.Scope == TemplateScope.BuiltIn ? Localizer.Choose(StringTable.GetString1734(), StringTable.GetString1735()) : template.Scope == TemplateScope.Shared ? Localizer.Choose(StringTable.GetString1723(), StringTable.GetString1733()) : Localizer.Choose(StringTable.GetString1721(), StringTable.GetString1722());
                // Both scope and name must match. A personal template named like the shared
                // default is therefore not marked.
                bool isDefault = template.Scope == defaults.DefaultTemplateScope && template.Name == defaults.DefaultTemplateName;

                defaultMenu.Items.Add(CreateMenuItem((isDefault ? StringTable.GetString1676() : StringTable.GetString1736()) + scope + template.Name, () => SelectAsDefault(template), true));
            }

            menu.Items.Add(defaultMenu);

            // Clearing the default is offered only when a default name is stored.
            if (!string.IsNullOrEmpty(defaults.DefaultTemplateName))
                menu.Items.Add(CreateMenuItem(Localizer.Choose(StringTable.GetString1737(), StringTable.GetString1738()), ClearDefaultTemplate, true));
        }

        // Setting IsOpen shows the menu below TemplateMenuButton, as set by PlacementTarget and
        // Placement.
        menu.IsOpen = true;
    }

    /// <summary>
    /// Used as a Where predicate. It keeps built-in templates that suit the window's mode.
    /// </summary>
    private bool IsGlobalTemplate(ReportTemplate template) => template.Scope == TemplateScope.BuiltIn && MatchesCalculatorMode(template);

    /// <summary>
    /// The opposite scope test: shared and personal templates that suit the mode. These are the
    /// ones the remove submenu offers.
    /// </summary>
    private bool IsScopedTemplate(ReportTemplate template) => template.Scope != TemplateScope.BuiltIn && MatchesCalculatorMode(template);

    private static void OpenPersonalFolder()
    {
        // Created first, so there is always a folder to open.
        Directory.CreateDirectory(TemplateRepository.PersonalDir);
        // Starts a process with the personal template folder as its argument.
        System.Diagnostics.Process.Start(Strings.rkc(), TemplateRepository.PersonalDir);
    }

    /// <summary>Name and scope are stored together, since one name may stand in several scopes.</summary>
    private void SelectAsDefault(ReportTemplate template)
    {
        Settings settings = Settings.Load();
        settings.DefaultTemplateName = template.Name;
        settings.DefaultTemplateScope = template.Scope;
        // Settings is saved at once, so the choice lasts even if the window is closed without
        // saving the report.
        settings.Save();
        StatusText.Text = string.Format(Localizer.Choose(Strings.shw(), Strings.shx()), template.Name);
    }

    /// <summary>Clears the stored default, so new reports start empty again.</summary>
    private void ClearDefaultTemplate()
    {
        Settings settings = Settings.Load();
        // Only the name is replaced. The stored scope is left as it was, and the callers look only
        // at the name.
        settings.DefaultTemplateName = StringTable.GetString15();
        settings.Save();
        StatusText.Text = Localizer.Choose(Strings.shu(), Strings.shv());
    }

    /// <summary>
    /// Calculator windows ask only when there are unsaved edits, then pass the template to the
    /// two-argument overload. Report windows with content ask Yes/No/Cancel: Cancel does nothing,
    /// No appends, and Yes falls through to a full replace.
    /// </summary>
    private void ApplyTemplate(ReportTemplate template)
    {
        if (IsCalculator)
        {
            if (IsDirty && MessageBox.Show(this, Localizer.Choose(StringTable.GetString1739() + template.Name + StringTable.GetString1740(), StringTable.GetString1741() + template.Name + StringTable.GetString1742()), Localizer.Choose(StringTable.GetString1743(), StringTable.GetString1744()), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;

            ApplyTemplate(template, true);
            return;
        }

        if (!IsContentEmpty)
        {
            MessageBoxResult answer = MessageBox.Show(this, Localizer.Choose(StringTable.GetString1739() + template.Name + StringTable.GetString1745(), StringTable.GetString1746() + template.Name + StringTable.GetString1747()), Localizer.Choose(StringTable.GetString1748(), StringTable.GetString1749()), MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

            if (answer == MessageBoxResult.Cancel)
                return;

            if (answer == MessageBoxResult.No)
            {
                // Appending adds the template's blocks after the existing findings and impression
                // rather than replacing them.
                AppendBlocks(FindingsEditor.Document, template.Findings);
                AppendBlocks(ImpressionEditor.Document, template.Impression);

                // An existing calculation is kept; the template's Calc is used only when the
                // report has none yet.
                if (Calc == null)
                    Calc = template.Calc;

                // Both refreshes run after appending, so calculated cells in the newly added
                // tables pick up the current values.
                RefreshCalculation();
                RefreshCalculatedCells();
                IsDirty = true;
                StatusText.Text = Localizer.Choose(StringTable.GetString1750() + template.Name, StringTable.GetString1751() + template.Name);
                return;
            }
        }

        SetContent(template.Findings, template.Impression, template.Calc);
        // A built-in template leaves currentTemplate null, so the menu offers no delete for it.
        currentTemplate = template.Scope == TemplateScope.BuiltIn ? null : template;
        IsDirty = true;
        // The status text gains an extra part only when the template carries a calculation.
        StatusText.Text = Localizer.Choose(StringTable.GetString1752() + template.Name, StringTable.GetString1753() + template.Name) + (template.Calc != null ? Localizer.Choose(StringTable.GetString1754(), StringTable.GetString1755()) : StringTable.GetString15());
        FindingsEditor.Focus();
    }

    /// <summary>
    /// Returns true only when a stored default is found and loaded. Calculator mode, a blank
    /// default name, no match on scope and name, and any exception all return false. Unlike
    /// ApplyTemplate, it leaves IsDirty unchanged and asks nothing.
    /// </summary>
    public bool TryLoadDefaultTemplate()
    {
        if (IsCalculator)
            return false;

        Settings settings = Settings.Load();

        if (string.IsNullOrWhiteSpace(settings.DefaultTemplateName))
            return false;

        try
        {
            // Any load error text is discarded here. A default stored in a shared folder that
            // cannot be read simply gives no match.
            ReportTemplate template = TemplateRepository.LoadAllTemplates(AppSettings.Load(), out _).FirstOrDefault(t => t.Scope == settings.DefaultTemplateScope && t.Name == settings.DefaultTemplateName);

            if (template is null)
                return false;

            SetContent(template.Findings, template.Impression, template.Calc);
            currentTemplate = template.Scope == TemplateScope.BuiltIn ? null : template;
            StatusText.Text = string.Format(Localizer.Choose(StringTable.GetString1756(), StringTable.GetString1757()), template.Name);

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds template blocks after the existing content of a FlowDocument.
    /// </summary>
    private static void AppendBlocks(FlowDocument document, Document content)
    {
        // A trailing paragraph whose text is only whitespace is dropped first, so the appended
        // blocks do not follow a blank line.
        if (document.Blocks.LastBlock is Paragraph last && new TextRange(last.ContentStart, last.ContentEnd).Text.Trim().Length == 0)
            document.Blocks.Remove(last);

        foreach (Block2 block in content.Blocks)
            document.Blocks.Add(FlowDocumentConverter.ToBlock(block));

        // A paragraph is added when the document is empty or ends in a Table. This leaves a
        // paragraph after any table for the caret and for typing.
        if (document.Blocks.Count == 0 || document.Blocks.LastBlock is Table)
            document.Blocks.Add(new Paragraph());
    }

    private void SaveAsNewTemplate(List<ReportTemplate> templates)
    {
        AppSettings settings = AppSettings.Load();
        TemplateDialog dialog = new(settings, Calc, StringTable.GetString15()) { Owner = this };

        if (dialog.ShowDialog() != true)
            return;

        // The template takes the current findings and impression. Calc is kept only if the
        // dialog's KeepCalc is set, and the author comes from AppSettings.
        ReportTemplate template = new() { Name = dialog.TemplateName, Findings = FindingsDoc, Impression = ImpressionDoc, Calc = dialog.KeepCalc ? Calc : null, Author = settings.AuthorName };

        ClearTableValues(template);

        // True is passed so that SaveTemplate asks before replacing a file with the same name.
        if (SaveTemplate(template, dialog.Scope, settings, true))
        {
            // currentTemplate is updated only after a successful save; a cancel or failure leaves
            // the old value in place.
            currentTemplate = template;

            string status = StringTable.GetString1758() + template.Name + StringTable.GetString638() + (dialog.Scope == TemplateScope.Shared ? StringTable.GetString1703() : StringTable.GetString1709()) + StringTable.GetString153();
            string localizedStatus = StringTable.GetString1759() + template.Name + StringTable.GetString638() + (dialog.Scope == TemplateScope.Shared ? StringTable.GetString1704() : StringTable.GetString1710()) + StringTable.GetString153();

            StatusText.Text = Localizer.Choose(status, localizedStatus);
        }
    }

    /// <summary>
    /// Copies a template under a new name chosen in the dialog, which is pre-filled with the old
    /// name plus a suffix. The copy is saved and then applied.
    /// </summary>
    private void DuplicateTemplate(ReportTemplate template)
    {
        AppSettings settings = AppSettings.Load();
        TemplateDialog dialog = new(settings, template.Calc, template.Name + Localizer.Choose(StringTable.GetString1760(), StringTable.GetString1761())) { Owner = this, Title = Localizer.Choose(StringTable.GetString1762(), StringTable.GetString1763()) };

        if (dialog.ShowDialog() != true)
            return;

        // The JSON round trip builds new objects, so changes to the copy do not reach the original
        // template's content.
        ReportTemplate copy = JsonSerializer.Deserialize<ReportTemplate>(JsonSerializer.Serialize(template));
        copy.Name   = dialog.TemplateName;
        // Calc is set from the original template, not from the serialized copy, or cleared when
        // KeepCalc is off.
        copy.Calc   = dialog.KeepCalc ? template.Calc : null;
        copy.Author = settings.AuthorName;

        if (!SaveTemplate(copy, dialog.Scope, settings, true))
            return;

        // ApplyTemplate may still ask about replacing the current content. The status line set
        // below replaces the one ApplyTemplate wrote, whatever the answer.
        ApplyTemplate(copy);

        string status = StringTable.GetString1739() + copy.Name + StringTable.GetString1764() + copy.Name + StringTable.GetString1714();
        string localizedStatus = StringTable.GetString1739() + copy.Name + StringTable.GetString1765() + copy.Name + StringTable.GetString1739();

        StatusText.Text = Localizer.Choose(status, localizedStatus);
    }

    /// <summary>
    /// Replaces a stored template with the window's current content under the same name and scope.
    /// Calc is always taken from the window, and Author from AppSettings.
    /// </summary>
    private void OverwriteTemplate(ReportTemplate template)
    {
        if (MessageBox.Show(this, Localizer.Choose(StringTable.GetString1739() + template.Name + StringTable.GetString1766(), StringTable.GetString1767() + template.Name + StringTable.GetString1768()), Localizer.Choose(StringTable.GetString1769(), StringTable.GetString1770()), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        AppSettings settings = AppSettings.Load();
        ReportTemplate updated = new()
        {
            Name = template.Name, Findings = FindingsDoc, Impression = ImpressionDoc,
            Calc = Calc, Author = settings.AuthorName
        };

        ClearTableValues(updated);

        // False is passed because the user has already confirmed the overwrite above.
        if (SaveTemplate(updated, template.Scope, settings, false))
        {
            currentTemplate = updated;
            StatusText.Text = Localizer.Choose(StringTable.GetString1771() + updated.Name, StringTable.GetString1772() + updated.Name);
        }
    }

    /// <summary>
    /// Returns true only when TemplateRepository.SaveTemplate finishes without throwing. It returns
    /// false if a shared save has no folder configured, if the user declines to replace an existing
    /// file, or if the write throws; each case shows its own message.
    /// </summary>
    private bool SaveTemplate(ReportTemplate template, TemplateScope scope, AppSettings settings, bool confirmOverwrite)
    {
        if (scope == TemplateScope.Shared && string.IsNullOrWhiteSpace(settings.SharedTemplateFolder))
        {
            MessageBox.Show(this, Localizer.Choose(StringTable.GetString1773(), StringTable.GetString1774()), Localizer.Choose(StringTable.GetString1775(), StringTable.GetString1776()), MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        // The path is worked out before the write, only to check whether a file with that name
        // already exists in the target scope.
        string path = TemplateRepository.GetTemplatePath(template.Name, scope, settings);

        if (confirmOverwrite && File.Exists(path) && MessageBox.Show(this, Localizer.Choose(StringTable.GetString1777() + template.Name + StringTable.GetString1778(), StringTable.GetString1779() + template.Name + StringTable.GetString1780()), Localizer.Choose(StringTable.GetString1775(), StringTable.GetString1776()), MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return false;

        try
        {
            TemplateRepository.SaveTemplate(template, scope, settings);
            return true;
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, Localizer.Choose(StringTable.GetString1781(), StringTable.GetString1782()) + exception.Message, Localizer.Choose(StringTable.GetString1775(), StringTable.GetString1776()), MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Blanks the input and average cells of each table whose header row EchoReportParser
    /// recognises, so saved templates carry no measured values. Templates without Calc are left as
    /// they are.
    /// </summary>
    private static void ClearTableValues(ReportTemplate template)
    {
        if (template.Calc == null)
            return;

        foreach (Block2 block in template.Findings.Blocks.Where(HasTableRows))
        {
            // The column map is read from the texts of the first row. Tables whose header does not
            // parse are skipped.
            EchoReportParser.ColumnMap map = EchoReportParser.ParseColumnMap(block.Rows[0].Select(CellText).ToList());

            if (map == null)
                continue;

            // Example: inputs 1, 2 and 3 with average column 4 give columns 1 to 4. A row with
            // only 3 cells then has only columns 1 and 2 cleared, because of the bounds check
            // below.
            List<int> calculated = map.Inputs.Append(map.AverageColumn).ToList();

            // Header rows are skipped, and at least one always is. A HeaderRows value of 0 skips 1
            // row, and a value of 2 skips 2.
            foreach (List<Cell> row in block.Rows.Skip(Math.Max(1, block.HeaderRows)))
            {
                // A merged row is a single cell spanning several columns. It is left untouched,
                // since column indexes do not apply to it.
                if (row.Count == 1 && row[0].Span > 1)
                    continue;

                foreach (int column in calculated)
                {
                    if (column < row.Count)
                        row[column] = new Cell { Paras = { Block2.FromText(StringTable.GetString15(), false) }, Bg = row[column].Bg, Fg = row[column].Fg };
                }
            }
        }
    }

    /// <summary>
    /// Asks before deleting. The confirm text names the scope, which is shared or personal
    /// depending on Scope. A failed delete shows the exception message instead of the success
    /// status.
    /// </summary>
    private void RemoveTemplate(ReportTemplate template)
    {
        string scope = template.Scope == TemplateScope.Shared ? Localizer.Choose(StringTable.GetString1783(), StringTable.GetString1784()) : Localizer.Choose(StringTable.GetString1709(), StringTable.GetString1710());
        string message = scope + StringTable.GetString1785() + template.Name + StringTable.GetString1786();
        string localizedMessage = StringTable.GetString1787() + scope + StringTable.GetString1785() + template.Name + StringTable.GetString1788();

        if (MessageBox.Show(this, Localizer.Choose(message, localizedMessage), Localizer.Choose(StringTable.GetString1789(), StringTable.GetString1790()), MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;

        try
        {
            TemplateRepository.DeleteTemplate(template);
            StatusText.Text = Localizer.Choose(StringTable.GetString1791() + template.Name, StringTable.GetString1792() + template.Name);
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, Localizer.Choose(StringTable.GetString1793(), StringTable.GetString1794()) + exception.Message, Localizer.Choose(StringTable.GetString1789(), StringTable.GetString1790()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Rows must be non-null and non-empty, so that ClearTableValues can read Rows[0] as the
    /// header.
    /// </summary>
    private static bool HasTableRows(Block2 block) => block.IsTable && block.Rows is { Count: > 0 };

    private static string CellText(Cell cell) => cell.Text;

    private void OnSettingsClick(object sender, RoutedEventArgs e)
    {
        GeneralSettingsDialog dialog = new(AppSettings.Load()) { Owner = this };

        if (dialog.ShowDialog() != true)
            return;

        // The new settings are saved before listeners run, so handlers that reload AppSettings see
        // the change.
        dialog.Result.Save();
        // The null-conditional call does nothing when no handlers are registered.
        settingsChangedHandlers?.Invoke();
        StatusText.Text = Localizer.Choose(StringTable.GetString1795(), StringTable.GetString1796());
    }

    private bool contentLoaded;

    /// <summary>
    /// Builds the whole window in code: header, collapsed banner, toolbar, bottom bar and footer
    /// are docked in that child order, and MainGrid is added last so it fills the space left over.
    /// The contentLoaded guard makes any second call return at once. Within MainGrid, findings and
    /// impression each take one star row around an auto-height splitter, so the splitter resizes
    /// the two editors against each other. FooterPanel is docked to the bottom after bottomBar, so
    /// it sits just above it.
    /// </summary>
    public void InitializeComponent()
    {
        if (contentLoaded)
            return;

        contentLoaded = true;

        PreviewKeyDown += OnSaveShortcut;

        TitleLabel  = new TextBlock();
        PatientLabel = new TextBlock();
        StudyLabel = new TextBlock();
        HeaderPanel = new StackPanel { Orientation = Orientation.Horizontal };

        Button refreshButton = new();
        refreshButton.Click += OnRefreshClick;
        HeaderPanel.Children.Add(refreshButton);

        Button headerSettingsButton = new();
        headerSettingsButton.Click += OnSettingsClick;
        HeaderPanel.Children.Add(headerSettingsButton);

        FooterBlock = new TextBlock();

        StackPanel titlePanel = new();
        titlePanel.Children.Add(TitleLabel);
        titlePanel.Children.Add(PatientLabel);
        titlePanel.Children.Add(StudyLabel);
        titlePanel.Children.Add(FooterBlock);

        DockPanel header = new();
        DockPanel.SetDock(HeaderPanel, Dock.Right);
        header.Children.Add(HeaderPanel);
        header.Children.Add(titlePanel);

        BannerBorder = new Border { Visibility = Visibility.Collapsed };

        Button bannerDismissButton = new();
        bannerDismissButton.Click += OnBannerDismissClick;

        Button bannerActionButton = new();
        bannerActionButton.Click += OnBannerActionClick;

        BannerText = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };

        DockPanel bannerContent = new();
        DockPanel.SetDock(bannerDismissButton, Dock.Right);
        DockPanel.SetDock(bannerActionButton, Dock.Right);
        bannerContent.Children.Add(bannerDismissButton);
        bannerContent.Children.Add(bannerActionButton);
        bannerContent.Children.Add(BannerText);
        BannerBorder.Child = bannerContent;

        FooterPanel = new StackPanel { Orientation = Orientation.Horizontal };

        ReportCreatorBox = new TextBox();
        ReportCreatorBox.TextChanged += OnReportCreatorTextChanged;
        FooterPanel.Children.Add(ReportCreatorBox);

        WrapPanel toolbar = new();

        TemplateMenuButton = new Button();
        TemplateMenuButton.Click += OnTemplateMenuOpening;
        toolbar.Children.Add(TemplateMenuButton);

        TemplateNameBorder = new Border();
        toolbar.Children.Add(TemplateNameBorder);

        BoldButton = new Button();
        BoldButton.Click += OnBoldClicked;
        toolbar.Children.Add(BoldButton);

        ItalicButton = new Button();
        ItalicButton.Click += OnItalicClicked;
        toolbar.Children.Add(ItalicButton);

        UnderlineButton = new Button();
        UnderlineButton.Click += OnUnderlineClicked;
        toolbar.Children.Add(UnderlineButton);

        ColorButton = new Button();
        ColorButton.Click += OnColorButtonClicked;
        ColorIndicator = new Border();
        ColorButton.Content = ColorIndicator;
        toolbar.Children.Add(ColorButton);

        ContentBorder = new Border();
        toolbar.Children.Add(ContentBorder);

        InsertButton = new Button();
        InsertButton.Click += OnTableGridClicked;
        toolbar.Children.Add(InsertButton);

        ContextMenuButton = new Button();
        ContextMenuButton.Click += OnMoreButtonClicked;
        toolbar.Children.Add(ContextMenuButton);

        ButtonBorder = new Border();
        toolbar.Children.Add(ButtonBorder);

        CalculatorButton = new Button();
        CalculatorButton.Click += OpenCalculatorWindow;
        toolbar.Children.Add(CalculatorButton);

        PreviewButton = new Button();
        PreviewButton.Click += PreviewCalculator;
        toolbar.Children.Add(PreviewButton);

        DockPanel bottomBar = new();
        StackPanel bottomButtons = new() { Orientation = Orientation.Horizontal };

        StatusText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };

        PrintButton = new Button();
        PrintButton.Click += OnPrintClick;
        bottomButtons.Children.Add(PrintButton);

        ExportTextButton = new Button();
        ExportTextButton.Click += OnExportTextClicked;
        bottomButtons.Children.Add(ExportTextButton);

        ClearAllButton = new Button();
        ClearAllButton.Click += OnClearClicked;
        bottomButtons.Children.Add(ClearAllButton);

        SaveReportButton = new Button();
        SaveReportButton.Click += OnSaveClick;
        bottomButtons.Children.Add(SaveReportButton);

        SendToReportButton = new Button();
        SendToReportButton.Click += BuildReport;
        bottomButtons.Children.Add(SendToReportButton);

        Button closeButton = new();
        closeButton.Click += OnCloseClicked;
        bottomButtons.Children.Add(closeButton);

        DockPanel.SetDock(bottomButtons, Dock.Right);
        bottomBar.Children.Add(bottomButtons);
        bottomBar.Children.Add(StatusText);

        MainGrid = new Grid();
        TopRowDefinition = new RowDefinition { Height = new GridLength(1, GridUnitType.Star) };
        MainGrid.RowDefinitions.Add(TopRowDefinition);
        MainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        MainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        DockPanel findingsPanel = new();
        FindingsLabel = new TextBlock();
        DockPanel.SetDock(FindingsLabel, Dock.Top);
        findingsPanel.Children.Add(FindingsLabel);

        FindingsEditor = new RichTextBox();
        findingsPanel.Children.Add(FindingsEditor);
        MainGrid.Children.Add(findingsPanel);

        ContentSplitter = new GridSplitter { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, ResizeDirection = GridResizeDirection.Rows };
        Grid.SetRow(ContentSplitter, 1);
        MainGrid.Children.Add(ContentSplitter);

        EditorDock = new DockPanel();
        Grid.SetRow(EditorDock, 2);

        ImpressionEditor = new RichTextBox();
        EditorDock.Children.Add(ImpressionEditor);
        MainGrid.Children.Add(EditorDock);

        DockPanel root = new();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(BannerBorder, Dock.Top);
        DockPanel.SetDock(toolbar, Dock.Top);
        DockPanel.SetDock(bottomBar, Dock.Bottom);
        DockPanel.SetDock(FooterPanel, Dock.Bottom);
        root.Children.Add(header);
        root.Children.Add(BannerBorder);
        root.Children.Add(toolbar);
        root.Children.Add(bottomBar);
        root.Children.Add(FooterPanel);
        root.Children.Add(MainGrid);

        Content = root;
    }

    /// <summary>
    /// This is the same single-cell, multi-span test that ClearTableValues writes inline.
    /// </summary>
    internal static bool IsMergedRow(List<Cell> row)
        => row.Count == 1 && row[0].Span > 1;

    /// <summary>
    /// Example: an average column of 4 in a row of only 4 cells is out of range and gives false.
    /// Text made only of whitespace also gives false.
    /// </summary>
    private static bool IsValueCellFilled(List<Cell> row, EchoReportParser.ColumnMap map)
        => map.AverageColumn < row.Count && row[map.AverageColumn].Text.Trim().Length > 0;

    /// <summary>
    /// Builds a new block with a fixed Type from StringTable and a copy of the source runs. A null
    /// Runs gives an empty list.
    /// </summary>
    internal static Block2 CloneTable(Block2 block)
        => new()
        {
            Type = StringTable.GetString1822(),
            Runs = (block.Runs ?? new List<Run2>()).Select(CopyRun).ToList()
        };

    /// <summary>
    /// Only Text and the bold, italic and underline flags are copied. Any other Run2 data is not
    /// carried over.
    /// </summary>
    private static Run2 CopyRun(Run2 run) => new() { Text = run.Text, Bold = run.Bold, Italic = run.Italic, Underline = run.Underline };

    private void OnSourceInitialized(object sender, EventArgs e)
    {
        WindowHelper.ApplyDarkMode(this);
    }

    /// <summary>
    /// The timer is stopped before refreshing, so each start of refreshTimer leads to a single
    /// RefreshCalculation.
    /// </summary>
    private void OnRefreshTimerTick(object sender, EventArgs e)
    {
        refreshTimer.Stop();
        RefreshCalculation();
    }

    private void OnEditorFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Records whichever editor raised the event in the editor field.
        editor = (RichTextBox)sender;
    }

    /// <summary>
    /// Typing while the selection starts in a formula cell opens that cell's menu and swallows the
    /// input. Otherwise input is dropped only when IsSelectionBlocked says so.
    /// </summary>
    private void OnEditorTextInput(object sender, TextCompositionEventArgs e)
    {
        RichTextBox box = (RichTextBox)sender;
        (TableCell Cell, string[] Choices)? calcCell = FindCalcCellAt(box.Selection.Start);

        if (calcCell.HasValue)
        {
            ShowFormulaMenu(box, calcCell.Value.Cell, calcCell.Value.Choices);
            e.Handled = true;
            return;
        }

        if (IsSelectionBlocked(box))
            e.Handled = true;
    }

    private void OnEditorSelectionChanged(object sender, RoutedEventArgs e)
    {
        UpdateCaretBrush((RichTextBox)sender);
    }

    private void OnEditorMouseUp(object sender, MouseButtonEventArgs e)
    {
        RichTextBox box = (RichTextBox)sender;

        // Clicks that land on a calc marker element are left alone by this handler.
        if (e.OriginalSource is FrameworkElement element && IsWithinCalcMarker(element))
            return;

        // Deferred to Input priority so OpenFormulaMenuAtCaret sees the selection after the click has
        // moved it.
        Dispatcher.BeginInvoke(new Action(() => OpenFormulaMenuAtCaret(box)), DispatcherPriority.Input);
    }

    /// <summary>A bare caret in a formula cell opens the formula menu; a range selection does not.</summary>
    private void OpenFormulaMenuAtCaret(RichTextBox box)
    {
        if (!box.Selection.IsEmpty) return;
        (TableCell Cell, string[] Choices)? calcCell = FindCalcCellAt(box.CaretPosition);
        if (calcCell.HasValue)
            ShowFormulaMenu(box, calcCell.Value.Cell, calcCell.Value.Choices);
    }
}

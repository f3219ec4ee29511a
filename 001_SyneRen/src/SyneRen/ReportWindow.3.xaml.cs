/*
 * Handles the report window's editing commands around formula tables and its template menu.
 * OnEditorCommandExecuted filters editing commands. When a calculation is loaded (Calc is not
 * null), deletes, line breaks, paste and cut are routed to the formula-cell menu or to a status
 * message, or blocked by IsSelectionLocked. Undo and redo queue LoadCalculation instead.
 * OnTemplatesButtonClick builds a context menu through ContextMenuBuilder, whose handlers lead to
 * ApplyTemplate, BuildPlainText, DuplicateTemplate, OverwriteTemplate and DeleteTemplate. The
 * three saving paths share SaveTemplate, and two of them first blank computed columns with
 * ClearCalculatedValues. The window state Calc, calcState, IsDirty and statusText is read and
 * written across both halves.
 */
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
using System.Windows.Threading;
using App.Core;
using App.Dialogs;
using n;
using SyneRen.Services;
using WpfControls = System.Windows.Controls;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfKey = System.Windows.Input.Key;
using Strings = Resources.Strings;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    /// <summary>
    /// Returns a cell with its option list only when the position is in an editable cell of a
    /// formula table, in the column whose index equals the table's Avg value, and the row's
    /// first-cell text yields a non-null option array. Otherwise it returns null. For example, with
    /// Avg 3 a caret in the fourth cell (index 3) qualifies, while one in the third cell does not.
    /// </summary>
    private (TableCell Cell, string[] Options)? FindFormulaCell(TextPointer position)
    {
        CellPosition location = FindTableLocation(position);
        if (location is null || !IsFormulaTable(location.Table) || !IsEditableCell(location))
            return null;
        if (location.Row.Cells.IndexOf(location.Cell) != CalculationRenderer.ExtractText(location.Table).Avg)
            return null;
        // The options depend on the text of the row's first cell together with the current Calc,
        // so each row can offer its own choices.
        string[] options = CalculationRenderer.ExtractText(CalculationRenderer.ExtractText(location.Row.Cells[0]), Calc);
        if (options != null)
            return (location.Cell, options);
        return null;
    }

    /// <summary>
    /// Opens a dropdown with one item per option, then a separator, then an item that clears the
    /// cell. Each option gets its own CellMenuItemContext so its handler carries that option's
    /// text.
    /// </summary>
    private void ShowFormulaMenu(RichTextBox editor, TableCell cell, string[] options)
    {
        var context = new CellMenuContext { Owner = this, Editor = editor, Cell3 = cell };
        // The placement rectangle is one unit wide, 4 units left of the cell's first insertion
        // point and 2 units taller than it, so the menu opens just below the start of the cell
        // text.
        Rect caret = context.Cell3.ContentStart.GetInsertionPosition(LogicalDirection.Forward).GetCharacterRect(LogicalDirection.Forward);
        var menu = new ContextMenu
        {
            PlacementTarget = context.Editor,
            Placement = PlacementMode.Bottom,
            PlacementRectangle = new Rect(caret.Left - 4, caret.Top, 1, caret.Height + 2),
            Style = TryFindResource(Strings.lrl()) as Style
        };
        // The option equal to this text (exact, case-sensitive match) gets the Strings.nvz()
        // prefix, and every other option gets Strings.mgs().
        string current = CalculationRenderer.ExtractText(context.Cell3);
        foreach (string option in options)
        {
            var item = new CellMenuItemContext { Parent = context, Text = option };
            menu.Items.Add(CreateMenuItem((item.Text == current ? Strings.nvz() : Strings.mgs()) + item.Text, item.SetText, true));
        }
        menu.Items.Add(CreateSeparator());
        menu.Items.Add(CreateMenuItem(Picker.Pick(Strings.obx(), Strings.oby()), context.ClearCell, true));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Writes the text through InsertResultAnchor, then focuses the editor before moving the caret
    /// to the end of the cell, so the caret lands inside the focused editor. MarkEdited then
    /// records the change.
    /// </summary>
    private void SetFormulaCellText(RichTextBox editor, TableCell cell, string text)
    {
        InsertResultAnchor(editor, cell, text);
        editor.Focus();
        editor.CaretPosition = cell.ContentEnd.GetInsertionPosition(LogicalDirection.Backward);
        MarkEdited();
    }

    /// <summary>
    /// Never locks when no calculation is loaded. It locks when either selection end is not
    /// editable. It also locks when both ends are editable, at least one lies in a table, and the
    /// ends are in different cells. Example: start in a cell and end outside any table gives a cell
    /// versus null, so it locks. Both ends outside tables, or both in the same cell, does not lock.
    /// </summary>
    private bool IsSelectionLocked(RichTextBox editor)
    {
        if (Calc == null)
            return false;
        TextSelection selection = editor.Selection;
        CellPosition start = FindTableLocation(selection.Start);
        CellPosition end = FindTableLocation(selection.End);
        bool locked;
        if (IsEditablePosition(selection.Start) && IsEditablePosition(selection.End))
            locked = (start != null || end != null) && start?.Cell != end?.Cell;
        else
            locked = true;
        // The status line explains the refusal only when the selection is locked. The caller marks
        // the command handled.
        if (locked)
            statusText.Text = Picker.Pick(Strings.obz(), Strings.oca());
        return locked;
    }

    private void OnEditorCommandExecuted(object sender, ExecutedRoutedEventArgs e)
    {
        var editor = (RichTextBox)sender;
        // In calculator mode the bold, italic and underline toggles are swallowed even when no
        // calculation is loaded.
        if (IsCalculator &&
            (e.Command == EditingCommands.ToggleBold || e.Command == EditingCommands.ToggleItalic || e.Command == EditingCommands.ToggleUnderline))
        {
            e.Handled = true;
            return;
        }
        // Copy is checked before the Calc test so it applies in every mode. It is marked handled
        // only when CopySelection returns true; otherwise the editor's default copy runs.
        if (e.Command == ApplicationCommands.Copy)
        {
            if (CopySelection(editor))
                e.Handled = true;
            return;
        }
        if (Calc == null)
            return;

        bool isUndoRedo = e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo;
        bool isLineBreak = e.Command == EditingCommands.EnterParagraphBreak || e.Command == EditingCommands.EnterLineBreak;
        bool isDelete = e.Command == EditingCommands.Backspace || e.Command == EditingCommands.Delete ||
                        e.Command == ApplicationCommands.Delete || e.Command == EditingCommands.DeletePreviousWord ||
                        e.Command == EditingCommands.DeleteNextWord;
        // Only deletions, line breaks, undo/redo, paste and cut need guarding. Any other command
        // reaching this point is left to the editor.
        if (!(isDelete || isLineBreak || isUndoRedo || e.Command == ApplicationCommands.Paste || e.Command == ApplicationCommands.Cut))
            return;

        if (isUndoRedo)
        {
            // Undo/redo is not marked handled, so the editor performs it. LoadCalculation is
            // queued at Background priority so it runs after the document has changed.
            Dispatcher.BeginInvoke(new Action(LoadCalculation), DispatcherPriority.Background);
            return;
        }

        // Applies only when the whole selection sits in one formula cell. A selection ending in
        // another cell falls through to the lock check.
        if (FindFormulaCell(editor.Selection.Start) is { } target &&
            FindTableLocation(editor.Selection.End)?.Cell == target.Cell)
        {
            // In a formula cell a delete resets the text to Strings.lkn(), a line break opens the
            // option menu, and paste or cut only shows a status message. All three stop the
            // editor's own action.
            if (isDelete)
                SetFormulaCellText(editor, target.Cell, Strings.lkn());
            else if (isLineBreak)
                ShowFormulaMenu(editor, target.Cell, target.Options);
            else
                statusText.Text = Picker.Pick(Strings.ocb(), Strings.occ());
            e.Handled = true;
            return;
        }

        if (IsSelectionLocked(editor))
        {
            e.Handled = true;
            return;
        }
        // Line breaks are suppressed anywhere inside a formula table, even in cells that are not
        // formula cells. Breaks outside such tables go through.
        if (isLineBreak)
        {
            CellPosition location = FindTableLocation(editor.Selection.Start);
            if (location != null && IsFormulaTable(location.Table))
                e.Handled = true;
        }
    }

    private void OnTemplatesButtonClick(object sender, RoutedEventArgs e)
    {
        var builder = new ContextMenuBuilder { Owner = this };
        AppSettings settings = AppSettings.jqt();
        // Templates are reloaded from the catalog on every click. sharedError comes back non-null
        // when the shared templates could not be read.
        builder.Templates = ItemCatalog.jre(settings, out string sharedError);
        builder.ContextMenu = new ContextMenu
        {
            PlacementTarget = ExportButton,
            Placement = PlacementMode.Bottom,
            Style = TryFindResource(Strings.lrl()) as Style
        };
        builder.AddTemplateItems(Picker.Pick(Strings.ocd(), Strings.oce()), TemplateScope.BuiltIn, Strings.lkn());
        // For the shared section, sharedError takes priority. Otherwise the text depends on
        // whether a shared template folder is configured.
        builder.AddTemplateItems(Picker.Pick(Strings.ocf(), Strings.ocg()), TemplateScope.Shared,
            sharedError ?? (string.IsNullOrWhiteSpace(settings.SharedTemplateFolder)
                ? Picker.Pick(Strings.ocj(), Strings.ock())
                : Picker.Pick(Strings.och(), Strings.oci())));
        builder.AddTemplateItems(Picker.Pick(Strings.ocl(), Strings.ocm()), TemplateScope.Personal, Picker.Pick(Strings.och(), Strings.oci()));
        builder.ContextMenu.Items.Add(CreateSeparator());
        builder.ContextMenu.Items.Add(CreateMenuItem(Picker.Pick(Strings.ocn(), Strings.oco()), builder.AddTemplates, true));

        // calcState holds the last applied or saved non-built-in template. The extra item naming
        // it is offered only for shared or personal templates.
        builder.Selected = calcState;
        if (builder.Selected != null && builder.Selected.Scope != TemplateScope.BuiltIn)
        {
            builder.ContextMenu.Items.Add(CreateMenuItem(
                Picker.Pick(Strings.ocp() + builder.Selected.Name + Strings.ocq(), Strings.ocr() + builder.Selected.Name + Strings.ocs()),
                builder.ApplySelected, true));
        }

        // The submenu of built-in templates is added only when at least one is visible. Each entry
        // gets its own RenameTemplateAction so its handler knows its template.
        List<ReportTemplate> builtIn = builder.Templates.Where(builder.IsBuiltInVisible).ToList();
        if (builtIn.Count > 0)
        {
            var copyMenu = new MenuItem { Header = Picker.Pick(Strings.oct(), Strings.ocu()), Style = MenuStyle };
            foreach (ReportTemplate template in builtIn)
            {
                var action = new RenameTemplateAction { Owner = builder, Template4 = template };
                copyMenu.Items.Add(CreateMenuItem(template.Name, action.Rename, true));
            }
            builder.ContextMenu.Items.Add(copyMenu);
        }

        List<ReportTemplate> editable = builder.Templates.Where(builder.IsUserVisible).ToList();
        // This submenu is always added but disabled when there are no user-visible templates.
        // Shared entries get their own prefix.
        var deleteMenu = new MenuItem
        {
            Header = Picker.Pick(Strings.ocv(), Strings.ocw()),
            Style = MenuStyle,
            IsEnabled = editable.Count > 0
        };
        foreach (ReportTemplate template in editable)
        {
            var action = new DeleteTemplateAction { Owner = builder, Template5 = template };
            string prefix = template.Scope == TemplateScope.Shared
                ? Picker.Pick(Strings.ocz(), Strings.oda())
                : Picker.Pick(Strings.ocx(), Strings.ocy());
            deleteMenu.Items.Add(CreateMenuItem(prefix + template.Name, action.Delete, true));
        }
        builder.ContextMenu.Items.Add(deleteMenu);
        builder.ContextMenu.Items.Add(CreateMenuItem(Picker.Pick(Strings.odb(), Strings.odc()), DelegateCache.Shared.OpenPersonalFolder, true));

        // The default-template section exists only outside calculator mode. It lists the templates
        // that pass IsTemplateForMode, with a disabled placeholder item when there are none.
        if (!IsCalculator)
        {
            DefaultTemplateSettings defaults = DefaultTemplateSettings.kow();
            List<ReportTemplate> candidates = builder.Templates.Where(IsTemplateForMode).ToList();
            var defaultMenu = new MenuItem
            {
                Header = Picker.Pick(Strings.odd(), Strings.ode()),
                Style = MenuStyle,
                ToolTip = Picker.Pick(Strings.odf(), Strings.odg())
            };
            if (candidates.Count == 0)
                defaultMenu.Items.Add(CreateMenuItem(Picker.Pick(Strings.odh(), Strings.odi()), null, false));
            foreach (ReportTemplate template in candidates)
            {
                var action = new AddItemContext { Owner = builder, Template6 = template };
                string prefix = template.Scope == TemplateScope.BuiltIn
                    ? Picker.Pick(Strings.odk(), Strings.odl())
                    : template.Scope == TemplateScope.Shared
                        ? Picker.Pick(Strings.ocz(), Strings.odj())
                        : Picker.Pick(Strings.ocx(), Strings.ocy());
                // An entry counts as the default only when both its scope and its name match the
                // stored settings, so same-named templates in different scopes are told apart.
                bool isDefault = template.Scope == defaults.DefaultTemplateScope && template.Name == defaults.DefaultTemplateName;
                defaultMenu.Items.Add(CreateMenuItem((isDefault ? Strings.nvz() : Strings.nyc()) + prefix + template.Name, action.SetAsDefault, true));
            }
            builder.ContextMenu.Items.Add(defaultMenu);
            // The reset item appears only when a default template name is stored.
            if (!string.IsNullOrEmpty(defaults.DefaultTemplateName))
                builder.ContextMenu.Items.Add(CreateMenuItem(Picker.Pick(Strings.odm(), Strings.odn()), builder.ResetToDefault, true));
        }

        builder.ContextMenu.IsOpen = true;
    }

    private void ApplyTemplate(ReportTemplate template)
    {
        // In calculator mode a confirmation is needed only when there are unsaved changes. The
        // template is then loaded through LoadTemplate instead of replacing the report.
        if (IsCalculator)
        {
            if (IsDirty && MessageBox.Show(this,
                    Picker.Pick(Strings.odo() + template.Name + Strings.odp(), Strings.odq() + template.Name + Strings.odr()),
                    Picker.Pick(Strings.ods(), Strings.odt()),
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            LoadTemplate(template, true);
            return;
        }

        // With an empty report the template replaces it without asking. Otherwise Yes replaces, No
        // appends and Cancel aborts.
        if (!IsContentEmpty)
        {
            MessageBoxResult answer = MessageBox.Show(this,
                Picker.Pick(Strings.odo() + template.Name + Strings.odu(), Strings.odv() + template.Name + Strings.odw()),
                Picker.Pick(Strings.odx(), Strings.ody()),
                MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            if (answer == MessageBoxResult.Cancel)
                return;
            if (answer == MessageBoxResult.No)
            {
                // Appending keeps the current calculation and adopts the template's only when none
                // is loaded. Tables are then reloaded and recalculated so the appended rows get
                // values.
                MergeTail(ContentEditor.Document, template.Findings);
                MergeTail(ImpressionEditor.Document, template.Impression);
                if (Calc == null)
                    Calc = template.Calc;
                LoadCalculation();
                RecalculateTables();
                IsDirty = true;
                statusText.Text = Picker.Pick(Strings.odz() + template.Name, Strings.oea() + template.Name);
                return;
            }
        }

        LoadReport(template.Findings, template.Impression, template.Calc);
        // Built-in templates are not remembered, which keeps the overwrite item for them out of
        // the template menu.
        calcState = template.Scope == TemplateScope.BuiltIn ? null : template;
        IsDirty = true;
        statusText.Text = Picker.Pick(Strings.oeb() + template.Name, Strings.oec() + template.Name) +
                          (template.Calc != null ? Picker.Pick(Strings.oed(), Strings.oee()) : Strings.lkn());
        ContentEditor.Focus();
    }

    public bool TryApplyDefaultTemplate()
    {
        // The context is created before the mode check, but its Settings must be assigned before
        // MatchesTemplate is used in the lookup.
        var context = new DefaultTemplateContext { Owner = this };
        if (IsCalculator)
            return false;
        context.Settings = DefaultTemplateSettings.kow();
        if (string.IsNullOrWhiteSpace(context.Settings.DefaultTemplateName))
            return false;
        // Returns false when no template matches and when any exception occurs during lookup or
        // loading. Unlike ApplyTemplate, it does not set IsDirty.
        try
        {
            ReportTemplate template = ItemCatalog.jre(AppSettings.jqt(), out _).FirstOrDefault(context.MatchesTemplate);
            if (template == null)
                return false;
            LoadReport(template.Findings, template.Impression, template.Calc);
            calcState = template.Scope == TemplateScope.BuiltIn ? null : template;
            statusText.Text = string.Format(Picker.Pick(Strings.oef(), Strings.oeg()), template.Name);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Appends the source blocks after the existing content. A trailing whitespace-only paragraph
    /// is removed first so no blank line is left between them. Example: [P("text"), P(" ")] plus
    /// [Table] becomes [P("text"), Table, P()].
    /// </summary>
    private static void MergeTail(FlowDocument dst, ReportDocument src)
    {
        if (dst.Blocks.LastBlock is Paragraph last &&
            new TextRange(last.ContentStart, last.ContentEnd).Text.Trim().Length == 0)
            dst.Blocks.Remove(last);
        foreach (var block in src.Blocks)
            dst.Blocks.Add(FlowDocumentConverter.CreateBlock(block));
        // A new paragraph is added when the document ends empty or ends with a table, so a
        // paragraph always follows a final table.
        if (dst.Blocks.Count == 0 || dst.Blocks.LastBlock is Table)
            dst.Blocks.Add(new Paragraph());
    }

    private void BuildPlainText(List<ReportTemplate> templates)
    {
        AppSettings settings = AppSettings.jqt();
        var dialog = new TemplateEditorDialog(settings, Calc, Strings.lkn()) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        // The new template takes the current findings and impression. Its calculation is kept only
        // when the dialog's KeepCalc is set.
        var template = new ReportTemplate
        {
            Name = dialog.TemplateName,
            Findings = FindingsDoc,
            Impression = ImpressionDoc,
            Calc = dialog.KeepCalc ? Calc : null,
            Author = settings.AuthorName
        };
        // Computed and input values are blanked before saving, so the template keeps only the
        // table structure.
        ClearCalculatedValues(template);
        if (SaveTemplate(template, dialog.Scope, settings, true))
        {
            calcState = template;
            statusText.Text = Picker.Pick(
                $"{Strings.oeh()}{template.Name}{Strings.mix()}{(dialog.Scope == TemplateScope.Shared ? Strings.ocf() : Strings.ocl())}{Strings.lpv()}",
                $"{Strings.oei()}{template.Name}{Strings.mix()}{(dialog.Scope == TemplateScope.Shared ? Strings.ocg() : Strings.ocm())}{Strings.lpv()}");
        }
    }

    private void DuplicateTemplate(ReportTemplate source)
    {
        AppSettings settings = AppSettings.jqt();
        var dialog = new TemplateEditorDialog(settings, source.Calc, source.Name + Picker.Pick(Strings.oej(), Strings.oek()))
        {
            Owner = this,
            Title = Picker.Pick(Strings.oel(), Strings.oem())
        };
        if (dialog.ShowDialog() != true)
            return;
        // A JSON round trip makes an independent copy, so renaming it or changing its Calc does
        // not touch the source template.
        ReportTemplate copy = JsonSerializer.Deserialize<ReportTemplate>(JsonSerializer.Serialize(source));
        copy.Name = dialog.TemplateName;
        copy.Calc = dialog.KeepCalc ? source.Calc : null;
        copy.Author = settings.AuthorName;
        if (!SaveTemplate(copy, dialog.Scope, settings, true))
            return;
        // The copy is applied only after a successful save, and it goes through ApplyTemplate's
        // usual prompts.
        ApplyTemplate(copy);
        statusText.Text = Picker.Pick(
            $"{Strings.odo()}{copy.Name}{Strings.oen()}{copy.Name}{Strings.ocq()}",
            $"{Strings.odo()}{copy.Name}{Strings.oeo()}{copy.Name}{Strings.odo()}");
    }

    private void OverwriteTemplate(ReportTemplate template)
    {
        if (MessageBox.Show(this,
                Picker.Pick(Strings.odo() + template.Name + Strings.oep(), Strings.oeq() + template.Name + Strings.oer()),
                Picker.Pick(Strings.oes(), Strings.oet()),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        AppSettings settings = AppSettings.jqt();
        var updated = new ReportTemplate
        {
            Name = template.Name,
            Findings = FindingsDoc,
            Impression = ImpressionDoc,
            Calc = Calc,
            Author = settings.AuthorName
        };
        ClearCalculatedValues(updated);
        // No overwrite prompt is passed to SaveTemplate here, since the user confirmed above. The
        // template keeps its original scope.
        if (SaveTemplate(updated, template.Scope, settings, false))
        {
            calcState = updated;
            statusText.Text = Picker.Pick(Strings.oeu() + updated.Name, Strings.oev() + updated.Name);
        }
    }

    private bool SaveTemplate(ReportTemplate template, TemplateScope scope, AppSettings settings, bool confirmOverwrite)
    {
        // Saving to the shared scope needs a configured shared folder. Without one the user is
        // informed and nothing is written.
        if (scope == TemplateScope.Shared && string.IsNullOrWhiteSpace(settings.SharedTemplateFolder))
        {
            MessageBox.Show(this, Picker.Pick(Strings.oew(), Strings.oex()), Picker.Pick(Strings.oey(), Strings.oez()),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }
        string path = ItemCatalog.jre(template.Name, scope, settings);
        // When asked to, an existing file at the target path is replaced only after the user
        // confirms.
        if (confirmOverwrite && File.Exists(path) && MessageBox.Show(this,
                Picker.Pick(Strings.ofa() + template.Name + Strings.ofb(), Strings.ofc() + template.Name + Strings.ofd()),
                Picker.Pick(Strings.oey(), Strings.oez()),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return false;
        try
        {
            // Write failures are reported with the exception message, and the method then returns
            // false so callers leave calcState unchanged.
            ItemCatalog.jre(template, scope, settings);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Picker.Pick(Strings.ofe(), Strings.ofg()) + ex.Message, Picker.Pick(Strings.oey(), Strings.oez()),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static void ClearCalculatedValues(ReportTemplate template)
    {
        if (template.Calc == null)
            return;
        // Only blocks with rows whose header row yields a calculator layout are changed. A null
        // layout means the table is skipped.
        foreach (ReportBlock block in template.Findings.Blocks.Where(DelegateCache.Shared.HasRows))
        {
            CalculationRenderer.CalculatorLayout layout =
                CalculationRenderer.ExtractText(block.Rows[0].Select(DelegateCache.Shared.CellTextValue).ToList());
            if (layout == null)
                continue;
            // The input columns plus the Avg column are blanked. Example: Inputs [1, 2] and Avg 3
            // give columns [1, 2, 3].
            List<int> columns = layout.Inputs.Append(layout.Avg).ToList();
            // Data rows start after max(1, HeaderRows) rows, so the first row, which supplies the
            // layout, is never cleared even when HeaderRows is 0.
            foreach (List<TableCell2> row in block.Rows.Skip(Math.Max(1, block.HeaderRows)))
            {
                // A row made of one cell spanning several columns is skipped.
                if (row.Count == 1 && row[0].Span > 1)
                    continue;
                foreach (int column in columns)
                {
                    // Short rows are tolerated. With columns [1, 2, 3], a three-cell row gets
                    // cells 1 and 2 replaced, and index 3 is skipped.
                    if (column < row.Count)
                    {
                        // Each cell is replaced with a new one holding a single paragraph, keeping
                        // its background and foreground colours.
                        row[column] = new TableCell2
                        {
                            Paras = { ReportBlock.jka(Strings.lkn(), false) },
                            Bg = row[column].Bg,
                            Fg = row[column].Fg
                        };
                    }
                }
            }
        }
    }

    private void DeleteTemplate(ReportTemplate template)
    {
        // Shared templates get their own scope wording. Every other scope uses the personal
        // wording in the confirmation.
        string scopeName = template.Scope == TemplateScope.Shared
            ? Picker.Pick(Strings.ofh(), Strings.ofi())
            : Picker.Pick(Strings.ocl(), Strings.ocm());
        if (MessageBox.Show(this,
                Picker.Pick(scopeName + Strings.ofj() + template.Name + Strings.ofk(),
                    $"{Strings.ofl()}{scopeName}{Strings.ofj()}{template.Name}{Strings.ofm()}"),
                Picker.Pick(Strings.ofn(), Strings.ofo()),
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            return;
        try
        {
            // Deletion errors are reported with the exception message instead of being thrown.
            ItemCatalog.jre(template);
            statusText.Text = Picker.Pick(Strings.ofp() + template.Name, Strings.ofq() + template.Name);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, Picker.Pick(Strings.ofr(), Strings.ofs()) + ex.Message, Picker.Pick(Strings.ofn(), Strings.ofo()),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnManageTemplatesClick(object sender, RoutedEventArgs e)
    {
        var dialog = new TemplateManagerDialog(AppSettings.jqt()) { Owner = this };
        if (dialog.ShowDialog() != true)
            return;
        // The dialog's result is processed only when it closes with OK. Listeners on
        // OnTemplatesChanged are then notified, if any are attached.
        dialog.Result.jqu();
        OnTemplatesChanged?.Invoke();
        statusText.Text = Picker.Pick(Strings.oft(), Strings.ofu());
    }
}

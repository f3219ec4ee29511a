/*
 * Connects the report window's editors and toolbar to the rest of the program. It reads the
 * findings and impression editors back as ReportDocument models and plain text, tracks unsaved
 * edits, and turns clicks and Ctrl+S into the public Save, Print, Delete and Refresh events. Edits
 * set IsDirty and invoke contentChanged, while the shared dirtyPending flag lets programmatic
 * updates pass without counting as user edits. A color chosen from a popup is stored in
 * currentTemplateName and applied to the selection and to later typing, either by inserting a
 * colored Run at once or, for composed input, through a deferred pass. Table support finds the
 * caret's cell or top-level block by walking parent elements, inserts grid tables chosen from a
 * popup, and builds menus whose table actions appear only inside a table.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using App.Core;
using App.Dialogs;
using Resources;

namespace SyneRen;

internal partial class ReportWindow : Window
{
    /// <summary>
    /// Gets the report’s findings as a document model.
    /// </summary>
    public ReportDocument FindingsDoc => ApplyHiddenRows(FlowDocumentConverter.ToDocumentModel(ContentEditor.Document));

    /// <summary>
    /// Gets the report’s conclusion as a document model.
    /// </summary>
    public ReportDocument ImpressionDoc => FlowDocumentConverter.ToDocumentModel(ImpressionEditor.Document);

    /// <summary>
    /// Gets the report’s findings.
    /// </summary>
    public string Findings => FlowDocumentConverter.ToPlainText(FindingsDoc);

    /// <summary>
    /// Gets the report’s impression.
    /// </summary>
    public string Impression => FlowDocumentConverter.ToPlainText(ImpressionDoc);

    /// <summary>
    /// Gets whether the report content (both findings and impression) is empty.
    /// </summary>
    public bool IsContentEmpty => FindingsDoc.IsEmpty && ImpressionDoc.IsEmpty;

    /// <summary>
    /// Resets IsDirty without invoking contentChanged, unlike the text-changed handlers that set
    /// it.
    /// </summary>
    public void ClearDirty()
    {
        IsDirty = false;
    }

    /// <summary>
    /// Gets or sets the report creator without marking the report as edited.
    /// </summary>
    public string ReportCreator
    {
        get => ReplaceBox.Text;
        set
        {
            // Raising dirtyPending first makes the text-changed handlers in this class return
            // early for the change this assignment raises, so setting the creator does not mark
            // the report edited.
            dirtyPending = true;
            try
            {
                // A null value falls back to Strings.lkn().
                ReplaceBox.Text = value ?? Strings.lkn();
            }
            finally
            {
                // The finally block lowers the flag even if the assignment throws, so later user
                // typing is still tracked as an edit.
                dirtyPending = false;
            }
        }
    }

    /// <summary>
    /// Gets or sets the referring vet without marking the report as edited.
    /// </summary>
    public string ReferringVet
    {
        get => SearchBox.Text;
        set
        {
            // Same suppression as ReportCreator: the flag is raised around the assignment and
            // lowered in the finally block whatever happens.
            dirtyPending = true;
            try
            {
                SearchBox.Text = value ?? Strings.lkn();
            }
            finally
            {
                dirtyPending = false;
            }
        }
    }

    /// <summary>
    /// Header and body field changes mark the report dirty and invoke contentChanged, but unlike
    /// OnFindingsTextChanged they never restart the refresh timer.
    /// </summary>
    private void OnHeaderFieldTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (dirtyPending)
            return;
        IsDirty = true;
        contentChanged?.Invoke();
    }

    /// <summary>
    /// Identical in effect to OnHeaderFieldTextChanged.
    /// </summary>
    private void OnBodyFieldTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (dirtyPending)
            return;
        IsDirty = true;
        contentChanged?.Invoke();
    }

    /// <summary>
    /// Applies the default report text layout to a result or impression document.
    /// </summary>
    private static void ApplyDocumentStyle(System.Windows.Documents.FlowDocument document)
    {
        document.PagePadding = new System.Windows.Thickness(4);
        document.FontFamily = new System.Windows.Media.FontFamily(Strings.lnz());
        document.FontSize = 14;
        // NaN restores automatic line height derived from the font instead of a fixed spacing.
        document.LineHeight = double.NaN;
    }

    /// <summary>
    /// Only changes raised by ContentEditor restart the refresh timer, and only while Calc is set;
    /// other senders just mark the report dirty.
    /// </summary>
    private void OnFindingsTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (dirtyPending)
            return;

        IsDirty = true;
        contentChanged?.Invoke();

        // Restart the refresh timer whenever the findings editor changes.
        if (Calc is not null && sender == ContentEditor)
        {
            // Stop followed by Start restarts the timer's interval, so a run of keystrokes leaves
            // a single pending tick that fires only after edits pause.
            refreshTimer.Stop();
            refreshTimer.Start();
        }
    }

    /// <summary>
    /// Applies the current calculation to the findings document.
    /// </summary>
    private void LoadCalculation()
    {
        // Without a calculation there is nothing to apply and the findings document is left
        // untouched.
        if (Calc is null)
            return;
        // Any TextChanged raised while ExtractText and RefreshCalculatorView run is skipped by the
        // handlers, so these updates neither mark the report dirty nor restart the refresh timer.
        dirtyPending = true;
        try
        {
            CalculationRenderer.ExtractText(ContentEditor.Document, Calc);
            RefreshCalculatorView();
        }
        finally
        {
            // Lowered in finally so a failure in the calculation code does not leave edit tracking
            // switched off.
            dirtyPending = false;
        }
    }

    /// <summary>
    /// Updates the header text.
    /// </summary>
    public void SetHeader(string subtitle, string date)
    {
        // These two text blocks also become the first two lines of the file written by
        // OnExportClick.
        HeaderSubtitle.Text = subtitle;
        HeaderDate.Text = date;
    }

    /// <summary>
    /// Updates the summary label.
    /// </summary>
    public void SetSummary(string text)
    {
        // Writes StatusText, a different element from the statusText field that SetStatus and the
        // handlers in this class use.
        StatusText.Text = text;
    }

    /// <summary>
    /// Updates the footer status text.
    /// </summary>
    public void SetStatus(string text)
    {
        statusText.Text = text;
    }

    /// <summary>
    /// Shows a message bar with an optional action.
    /// </summary>
    public void ShowMessage(string text, System.Action action)
    {
        ToolbarLabel.Text = text;
        // The action stays stored until HideMessage clears it or a later ShowMessage replaces it.
        bannerAction = action;
        StatusBorder.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Hides the message bar.
    /// </summary>
    public void HideMessage()
    {
        // Clearing bannerAction together with hiding means a hidden bar never keeps an action that
        // could run later.
        StatusBorder.Visibility = Visibility.Collapsed;
        bannerAction = null;
    }

    private void OnMessageActionClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // The action is copied before HideMessage clears bannerAction; the bar is hidden before
        // the call so an action that calls ShowMessage leaves its new message visible.
        var action = bannerAction;
        HideMessage();
        action?.Invoke();
    }

    /// <summary>
    /// Dismissing drops the stored action without running it.
    /// </summary>
    private void OnMessageDismissClick(object sender, System.Windows.RoutedEventArgs e) => HideMessage();

    /// <summary>
    /// Raised when the user asks to save the report (from either the Save button
    /// or Ctrl+S).
    /// </summary>
    public event System.Action? SaveRequested
    {
        // Subscribers are kept in onFindingsLoaded, which OnSaveClick and the Ctrl+S branch of
        // OnKeyDown invoke.
        add => onFindingsLoaded += value;
        remove => onFindingsLoaded -= value;
    }

    /// <summary>
    /// Raised when the user asks to print the report.
    /// </summary>
    public event System.Action? PrintRequested
    {
        // Subscribers are kept in onEditorCleared, which only OnPrintClick invokes.
        add => onEditorCleared += value;
        remove => onEditorCleared -= value;
    }

    private void OnPrintClick(object sender, System.Windows.RoutedEventArgs e)
    {
        onEditorCleared?.Invoke();
    }

    /// <summary>
    /// Raised when the user asks to delete the selected report.
    /// </summary>
    public event System.Action? DeleteRequested
    {
        // Invoked by OnDeleteClick, only after the user confirms.
        add => deleteRequested += value;
        remove => deleteRequested -= value;
    }

    /// <summary>
    /// Raised when the user presses the Refresh button.
    /// </summary>
    public event System.Action? RefreshRequested
    {
        // Backed by onExportRequested, which OnRefreshClick invokes; OnExportClick does not use
        // it.
        add => onExportRequested += value;
        remove => onExportRequested -= value;
    }

    /// <summary>
    /// Raised whenever a user-facing setting on the window changes.
    /// </summary>
    public event System.Action? SettingsChanged
    {
        // Subscribers are kept in the OnTemplatesChanged delegate.
        add => OnTemplatesChanged += value;
        remove => OnTemplatesChanged -= value;
    }

    private void OnSaveClick(object sender, System.Windows.RoutedEventArgs e)
    {
        onFindingsLoaded?.Invoke();
    }

    private void OnRefreshClick(object sender, System.Windows.RoutedEventArgs e)
    {
        onExportRequested?.Invoke();
    }

    private void OnDeleteClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // IsContentEmpty converts both editors to document models; with nothing to delete only a
        // status message is shown, with no confirmation and no event.
        if (IsContentEmpty)
        {
            statusText.Text = Picker.Pick(Strings.oah(), Strings.oai());
            return;
        }

        // Any result other than OK, including closing the box, cancels the deletion.
        if (System.Windows.MessageBox.Show(this, Picker.Pick(Strings.oaj(), Strings.oak()),
                Picker.Pick(Strings.oal(), Strings.oam()),
                System.Windows.MessageBoxButton.OKCancel, System.Windows.MessageBoxImage.Warning)
            != System.Windows.MessageBoxResult.OK)
            return;
        // LoadReport runs with three nulls before DeleteRequested is raised, so subscribers run
        // after that call has finished.
        LoadReport(null, null, null);
        deleteRequested?.Invoke();
        statusText.Text = Picker.Pick(Strings.lwd(), Strings.lwe());
        Title = Picker.Pick(Strings.lux(), Strings.luy());
    }

    /// <summary>
    /// Closes the window.
    /// </summary>
    private void OnCloseClick(object sender, System.Windows.RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Keyboard shortcut: ctrl+S saves the report (raises SaveRequested).
    /// </summary>
    private void OnKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Modifiers must equal Control exactly, so Ctrl+Shift+S or Ctrl+Alt+S do not save.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control &&
            e.Key == System.Windows.Input.Key.S)
        {
            onFindingsLoaded?.Invoke();
            // Marking the key handled stops it from being processed further along the route.
            e.Handled = true;
        }
    }

    private void OnExportClick(object sender, System.Windows.RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = Picker.Pick(Strings.oan(), Strings.oao()),
            Filter = Picker.Pick(Strings.oap(), Strings.oaq()),
            FileName = Picker.Pick(Strings.oar(), Strings.oas())
        };
        // ShowDialog returns null or false when cancelled; only true continues, so nothing is
        // written otherwise.
        if (dialog.ShowDialog(this) != true)
            return;

        // File layout: subtitle, date, blank line, findings heading, findings text, blank line,
        // impression heading, impression text, each ended by AppendLine.
        var builder = new System.Text.StringBuilder();
        builder.AppendLine(HeaderSubtitle.Text);
        builder.AppendLine(HeaderDate.Text);
        builder.AppendLine();
        builder.AppendLine(Picker.Pick(Strings.oat(), Strings.oau()));
        // Findings goes through FindingsDoc, so the exported findings have ApplyHiddenRows
        // applied, which the impression does not.
        builder.AppendLine(Findings);
        builder.AppendLine();
        builder.AppendLine(Picker.Pick(Strings.oav(), Strings.oaw()));
        builder.AppendLine(Impression);
        try
        {
            // UTF8Encoding(true) writes a byte-order mark at the start; an existing file at that
            // path is overwritten.
            System.IO.File.WriteAllText(dialog.FileName, builder.ToString(), new System.Text.UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // Only I/O, access and security failures are caught; their message replaces the status
            // and the success message is skipped, while other exceptions propagate.
            statusText.Text = ex.Message;
            return;
        }
        statusText.Text = Picker.Pick(Strings.oax(), Strings.oay()) + System.IO.Path.GetFileName(dialog.FileName);
    }

    private void OnToggleBoldClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Formatting commands target activeEditor, the editor last recorded (for example by
        // OnContextMenuOpening), not necessarily the focused one.
        System.Windows.Documents.EditingCommands.ToggleBold.Execute(null, activeEditor);
    }

    private void OnToggleItalicClick(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.Documents.EditingCommands.ToggleItalic.Execute(null, activeEditor);
    }

    private void OnToggleUnderlineClick(object sender, System.Windows.RoutedEventArgs e)
    {
        System.Windows.Documents.EditingCommands.ToggleUnderline.Execute(null, activeEditor);
    }

    /// <summary>
    /// Pops up the preset color chooser under the color button.
    /// </summary>
    private void OnHighlightButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each click builds a new popup; the context carries the window and target editor so a
        // swatch click can apply its color there.
        var context = new HighlightPopupContext { Owner = this, Editor = activeEditor };
        // StaysOpen false closes the popup when the user clicks outside it.
        context.Popup = new Popup { PlacementTarget = CollapseButton, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        var panel = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // One 22-pixel swatch per FieldLabels entry, each pairing a tooltip label with a color
        // string parsed by ParseBrush.
        foreach (var (label, hex) in FieldLabels)
        {
            var swatch = new HighlightSwatch { PopupState = context, Text = hex };
            swatch.Border = new System.Windows.Controls.Border
            {
                Width = 22,
                Height = 22,
                Margin = new System.Windows.Thickness(3),
                CornerRadius = new System.Windows.CornerRadius(4),
                Background = FlowDocumentConverter.ParseBrush(hex),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = label,
                BorderBrush = System.Windows.Media.Brushes.Transparent,
                BorderThickness = new System.Windows.Thickness(2)
            };
            // The hover and click handlers live on the swatch object, which holds its border, its
            // color text and the shared popup context.
            swatch.Border.MouseEnter += swatch.OnMouseEnter;
            swatch.Border.MouseLeave += swatch.OnMouseLeave;
            swatch.Border.MouseLeftButtonUp += swatch.OnClick;
            panel.Children.Add(swatch.Border);
        }

        context.Popup.Child = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 42, 61)),
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(4),
            Child = panel
        };
        context.Popup.IsOpen = true;
    }

    private void ApplyHighlight(System.Windows.Controls.RichTextBox editor, string hex)
    {
        // currentTemplateName holds the color string read by OnTextComposed and
        // InsertHighlightedText, so it stays in effect for later typing.
        currentTemplateName = hex;
        ColumnBorder.Background = FlowDocumentConverter.ParseBrush(hex);
        // Returns keyboard focus to the editor after the click in the popup.
        editor.Focus();
        // Recolor the selection when there is one.
        if (!editor.Selection.IsEmpty)
        {
            // Only the foreground of the selection changes, and MarkEdited runs only in this
            // branch; with an empty selection just the stored color changes.
            editor.Selection.ApplyPropertyValue(System.Windows.Documents.TextElement.ForegroundProperty, FlowDocumentConverter.ParseBrush(hex));
            MarkEdited();
        }
    }

    private void HookInputEvents(System.Windows.Controls.RichTextBox editor)
    {
        // Each editor gets its own EditorInputContext holding this window and that editor.
        var context = new EditorInputContext { Owner = this, Editor = editor };
        editor.PreviewTextInput += context.OnTextInput;
        // The final true registers for handled events too, so OnTextCompositionStart still runs
        // when another handler has marked the start event handled.
        editor.AddHandler(System.Windows.Input.TextCompositionManager.PreviewTextInputStartEvent,
            new System.Windows.Input.TextCompositionEventHandler(context.OnTextCompositionStart), true);
        editor.PreviewKeyDown += context.OnKeyDown;
    }

    /// <summary>
    /// Colors typed text with the selected highlight.
    /// </summary>
    private void OnTextComposed(System.Windows.Controls.RichTextBox editor, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Already-handled input, no chosen color or empty text leaves typing to the editor's
        // default behavior.
        if (e.Handled || currentTemplateName is null || string.IsNullOrEmpty(e.Text))
            return;

        // Only a solid color can be compared and applied here; any other parsed brush falls back
        // to default typing.
        if (FlowDocumentConverter.ParseBrush(currentTemplateName) is not SolidColorBrush brush)
            return;

        // Composed input is inserted by the editor itself, so its range is recorded and colored
        // later instead of being inserted here.
        if (e.TextComposition is FrameworkRichTextComposition composition)
        {
            isEchoSummary = false;
            var start = composition.ResultStart;
            // The copy with Backward direction stays in front of text inserted at that spot,
            // marking the start of the composed text; without ResultStart nothing is queued, but a
            // pass is still scheduled.
            if (start is not null)
                pendingHighlights.Add((start.GetPositionAtOffset(0, LogicalDirection.Backward), e.Text, brush));
            ApplyPendingHighlights();
            return;
        }

        // Plain text is inserted here in color; the event is marked handled only when insertion
        // happened, otherwise the editor inserts the text normally.
        if (InsertHighlightedText(editor, e.Text))
            e.Handled = true;
    }

    /// <summary>
    /// Inserts text at the caret in the selected highlight color.
    /// </summary>
    private bool InsertHighlightedText(System.Windows.Controls.RichTextBox editor, string text)
    {
        // Returns false without touching the document when no solid color is chosen or either end
        // of the selection is not editable; the caller then lets the editor insert the text.
        if (currentTemplateName is null || FlowDocumentConverter.ParseBrush(currentTemplateName) is not SolidColorBrush brush)
            return false;

        if (!IsEditablePosition(editor.Selection.Start) || !IsEditablePosition(editor.Selection.End))
            return false;

        // BeginChange and EndChange group the deletion and insertion into one change block, closed
        // in finally even if an insertion step throws.
        editor.BeginChange();
        try
        {
            // A non-empty selection is replaced by Strings.lkn() before the typed text goes in.
            if (!editor.Selection.IsEmpty)
                editor.Selection.Text = Strings.lkn();

            var caret = editor.CaretPosition;
            TextPointer end;
            // If the caret sits in a Run of the same color, the text joins that Run instead of
            // starting a new one.
            if (caret.Parent is Run run && run.Foreground is SolidColorBrush current && current.Color == brush.Color)
            {
                // The offset is taken before inserting, and the end is that offset plus the text
                // length: offset 10 and typing "ab" gives 12. If that position cannot be found,
                // the caret is used.
                var offset = editor.Document.ContentStart.GetOffsetToPosition(caret);
                caret.InsertTextInRun(text);
                end = editor.Document.ContentStart.GetPositionAtOffset(offset + text.Length) ?? editor.CaretPosition;
            }
            else
            {
                // Otherwise a new Run in the chosen color is created at the nearest insertion
                // position, and its ContentEnd marks the end of the new text.
                var inserted = new Run(text, caret.GetInsertionPosition(LogicalDirection.Forward)) { Foreground = brush };
                end = inserted.ContentEnd;
            }

            // The selection collapses to a caret just after the inserted text, with Backward
            // direction so it is tied to the text before it.
            var position = end.GetPositionAtOffset(0, LogicalDirection.Backward);
            editor.Selection.Select(position, position);
        }
        finally
        {
            editor.EndChange();
        }

        return true;
    }

    private void ApplyPendingHighlights()
    {
        // Queued at Background priority rather than called directly, so ApplyPendingHighlights2
        // runs after the current input event has finished and the editor has inserted the composed
        // text that pendingHighlights points at.
        Dispatcher.BeginInvoke(new System.Action(ApplyPendingHighlights2), DispatcherPriority.Background);
    }

    /// <summary>
    /// Returns the table cell, row, row group and table containing the pointer.
    /// </summary>
    private static CellPosition? FindTableLocation(System.Windows.Documents.TextPointer pointer)
    {
        // Walks up from the pointer's parent; the first TableCell with an intact row, row group
        // and table chain wins, so in nested tables the innermost is found. Reaching a
        // non-TextElement such as the FlowDocument ends the walk with null.
        DependencyObject current = pointer.Parent;
        while (current is System.Windows.Documents.TextElement element)
        {
            if (element is System.Windows.Documents.TableCell cell && cell.Parent is System.Windows.Documents.TableRow row &&
                row.Parent is System.Windows.Documents.TableRowGroup group && group.Parent is System.Windows.Documents.Table table)
                return new CellPosition(cell, row, group, table);
            current = element.Parent;
        }

        return null;
    }

    /// <summary>
    /// Uses activeEditor, so the result depends on which editor was last recorded.
    /// </summary>
    private CellPosition? GetCurrentTableLocation() => FindTableLocation(activeEditor.CaretPosition);

    /// <summary>
    /// Returns the paragraph or list containing the current caret at body top-level.
    /// </summary>
    private static System.Windows.Documents.Block? FindEnclosingBlock(System.Windows.Controls.RichTextBox editor)
    {
        // Keeps walking until a block's parent is the FlowDocument, so the top-level block is
        // returned: with the caret in a table cell this is the Table itself, in a list the List.
        DependencyObject current = editor.CaretPosition.Parent;
        while (current is System.Windows.Documents.TextElement element)
        {
            if (element is System.Windows.Documents.Block block && block.Parent is System.Windows.Documents.FlowDocument)
                return block;
            current = element.Parent;
        }

        return null;
    }

    private void OnTableButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // A fresh chooser is built on each click, anchored below AddRowButton; the state object is
        // shared by every cell selector.
        var state = new GridPopupState { Owner = this, Editor = activeEditor };
        state.Popup = new Popup { PlacementTarget = AddRowButton, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        state.LabelText = new TextBlock { Text = Picker.Pick(Strings.oaz(), Strings.oba()), Foreground = System.Windows.Media.Brushes.White, Margin = new System.Windows.Thickness(2, 0, 0, 6), FontSize = 12 };
        // The check box starts checked each time the chooser opens.
        state.ApplyCheckBox = new CheckBox { Content = Picker.Pick(Strings.obb(), Strings.obc()), IsChecked = true, Foreground = System.Windows.Media.Brushes.White, Margin = new System.Windows.Thickness(0, 6, 0, 0), FontSize = 12 };
        var grid = new UniformGrid { Rows = 10, Columns = 8 };
        // CellBorders is indexed [row, column] with the same 10 by 8 bounds as the loops and the
        // UniformGrid, so a border can be found by position.
        state.CellBorders = new System.Windows.Controls.Border[10, 8];
        for (var row = 0; row < 10; row++)
        {
            for (var column = 0; column < 8; column++)
            {
                // Row2 and Column hold this cell's zero-based position in the grid.
                var selector = new GridCellSelector { GridState = state, Row2 = row, Column = column };
                var cell = new System.Windows.Controls.Border { Width = 18, Height = 18, Margin = new System.Windows.Thickness(1), BorderBrush = FlowDocumentConverter.TableBorderBrush, BorderThickness = new System.Windows.Thickness(1), Background = System.Windows.Media.Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand };
                cell.MouseEnter += selector.OnMouseOver;
                cell.MouseLeftButtonUp += selector.OnClick;
                state.CellBorders[row, column] = cell;
                grid.Children.Add(cell);
            }
        }

        var content = new System.Windows.Controls.StackPanel();
        content.Children.Add(state.LabelText);
        content.Children.Add(grid);
        content.Children.Add(state.ApplyCheckBox);
        state.Popup.Child = new System.Windows.Controls.Border
        {
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 42, 61)),
            BorderBrush = System.Windows.Media.Brushes.Gray,
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(8),
            Child = content
        };
        state.Popup.IsOpen = true;
    }

    /// <summary>
    /// Inserts a table at the caret. If the caret paragraph already has content
    /// the table is placed after that paragraph instead of splitting it; the
    /// cursor lands in the first cell either way.
    /// </summary>
    private void InsertTable(System.Windows.Controls.RichTextBox editor, int rows, int columns, bool withHeader)
    {
        var table = FlowDocumentConverter.CreateGridTable(rows, columns, withHeader);
        var document = editor.Document;
        var block = FindEnclosingBlock(editor);
        // With no enclosing top-level block the table is appended at the end of the document.
        if (block is null)
            document.Blocks.Add(table);
        else
        {
            // A paragraph holding only whitespace counts as empty; any other block, such as an
            // existing Table or List, never does, so the new table goes after it.
            var isEmptyParagraph = block is System.Windows.Documents.Paragraph paragraph &&
                      new System.Windows.Documents.TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text.Trim().Length == 0;
            // Placed before an empty paragraph, the paragraph stays below the table; after a
            // filled one, its text is not split.
            if (isEmptyParagraph)
                document.Blocks.InsertBefore(block, table);
            else
                document.Blocks.InsertAfter(block, table);
        }

        // A table left as the last block gets an empty Paragraph after it, so the caret has
        // somewhere to go below the table.
        if (table.NextBlock is null)
            document.Blocks.Add(new System.Windows.Documents.Paragraph());

        // The caret lands in the first cell of the first row of the first row group.
        FocusCell(editor, table.RowGroups[0].Rows[0].Cells[0]);
    }

    /// <summary>
    /// Puts the caret inside a table cell's (empty) paragraph.
    /// </summary>
    private static void FocusCell(System.Windows.Controls.RichTextBox editor, System.Windows.Documents.TableCell cell)
    {
        editor.Focus();
        // GetInsertionPosition moves forward from the cell's start into its paragraph, where text
        // can be typed.
        editor.CaretPosition = cell.ContentStart.GetInsertionPosition(System.Windows.Documents.LogicalDirection.Forward);
    }

    /// <summary>
    /// Handles the Table button: pops a menu - table actions are only
    /// enabled while the caret is inside an existing table.
    /// </summary>
    private void OnContextButtonClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // When the resource is missing or not a Style, the cast yields null and the default menu
        // style applies.
        var menu = new System.Windows.Controls.ContextMenu
        {
            PlacementTarget = RemoveRowButton,
            Placement = PlacementMode.Bottom,
            Style = TryFindResource(Strings.lrl()) as System.Windows.Style
        };
        // Outside a table the menu holds a single item with no action and false as its last
        // argument.
        if (GetCurrentTableLocation() is null)
            menu.Items.Add(CreateMenuItem(Picker.Pick(Strings.obd(), Strings.obe()), null, false));
        else
            foreach (var item in GetTableMenuItems())
                menu.Items.Add(item);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Builds the single-level "Table Width" submenu from the table containing caret.
    /// </summary>
    private System.Windows.Controls.MenuItem CreateZoomMenu()
    {
        var menu = new System.Windows.Controls.MenuItem
        {
            Header = Picker.Pick(Strings.obf(), Strings.obg()),
            Style = MenuStyle
        };
        var location = GetCurrentTableLocation();
        // Without a table under the caret, 100 is taken as the current width.
        var current = location is not null ? FlowDocumentConverter.GetWidthPercent(location.Table) : 100;
        // Eight fixed presets from 100 down to 30 in steps of 10.
        foreach (var percent in new[] { 100, 90, 80, 70, 60, 50, 40, 30 })
        {
            // Each item carries its percent in RowSelectAction.Index and runs through action.Run.
            var action = new RowSelectAction { Owner = this, Index = percent };
            // The preset equal to the current width gets the Strings.nvz() prefix and the rest
            // Strings.mgs(); a width off the presets, such as 75, matches none.
            var prefix = percent == current ? Strings.nvz() : Strings.mgs();
            menu.Items.Add(CreateMenuItem(prefix + $"{percent}{Strings.ndn()}", action.Run, true));
        }

        return menu;
    }

    /// <summary>
    /// Changes the width of the table containing the caret by the given step.
    /// </summary>
    private void SetZoom(int step)
    {
        var location = GetCurrentTableLocation();
        if (location is null)
            return;

        // Integer division rounds the stepped width toward zero to a multiple of ten before
        // clamping to 20..100: 75 + 10 = 85 gives 80, 95 + 10 = 105 gives 100, and 25 - 10 = 15
        // gives 10, clamped to 20.
        var width = Math.Clamp((FlowDocumentConverter.GetWidthPercent(location.Table) + step) / 10 * 10, 20, 100);
        ApplyTableStyle(width);
        // The status reports the width actually applied, after rounding and clamping.
        statusText.Text = Picker.Pick($"{Strings.obh()}{width}{Strings.ndn()}", $"{Strings.obi()}{width}{Strings.ndn()}");
    }

    /// <summary>
    /// Rebuilds the editor's context menu with clipboard commands and, inside a table, the table actions.
    /// </summary>
    private void OnContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        // The cast requires this handler only on RichTextBox editors, and editor.ContextMenu must
        // already be set; its items are rebuilt on every opening so the table section matches the
        // caret's current place.
        var editor = (System.Windows.Controls.RichTextBox)sender;
        // Recording activeEditor here routes later toolbar formatting and table actions to the
        // editor that was right-clicked.
        activeEditor = editor;
        var menu = editor.ContextMenu;
        menu.Items.Clear();
        // CommandTarget ties each clipboard command to this editor regardless of which element has
        // focus.
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = Picker.Pick(Strings.obk(), Strings.obl()),
            Command = ApplicationCommands.Cut,
            CommandTarget = editor,
            Style = MenuStyle
        });
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = Picker.Pick(Strings.obm(), Strings.obn()),
            Command = ApplicationCommands.Copy,
            CommandTarget = editor,
            Style = MenuStyle
        });
        menu.Items.Add(new System.Windows.Controls.MenuItem
        {
            Header = Picker.Pick(Strings.obo(), Strings.obp()),
            Command = ApplicationCommands.Paste,
            CommandTarget = editor,
            Style = MenuStyle
        });
        // Table actions follow a separator only when the caret is inside a table.
        if (FindTableLocation(editor.CaretPosition) is not null)
        {
            menu.Items.Add(CreateSeparator());
            foreach (var item in GetTableMenuItems())
                menu.Items.Add(item);
        }
    }
}

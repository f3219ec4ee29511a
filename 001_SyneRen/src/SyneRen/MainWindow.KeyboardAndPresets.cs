/*
 * Turns key presses in the main window into viewer commands. OnPreviewKeyDown takes the Reset and
 * SaveWork shortcuts itself and passes any other key on to HandleKeyDown. HandleKeyDownAsync first
 * lets an open dialog or an unfinished measurement consume the key. It then walks the configurable
 * bindings in the shortcuts field in a fixed order. A matched key switches the active tool, or
 * calls an existing click or toolbar handler with a fresh RoutedEventArgs, or pushes an undo state
 * before changing the image, or awaits an async action such as undo, a window preset, a layout
 * change or a reset.
 */
using System.Windows;
using System.Windows.Input;
using Imaging;
using StringTable = Resources.StringTable;

namespace SyneRen;

internal partial class MainWindow
{
    #region Keyboard Shortcuts
    /// <summary>
    /// Each matching branch marks the event handled and either returns or ends the else-if chain,
    /// so one key triggers at most one action. The dialog and Escape checks come first so they win
    /// over any binding on the same key. Rotate, flip, invert and reset call PushUndoState before
    /// the change, so undo goes back to the earlier image; ToggleCursor3D and the sync toggles push
    /// nothing. The window presets pass fixed value pairs from code, for example 40 and 400 for
    /// WindowSoft. The capture shortcuts pass 0, 1 and 2, and the all-layouts binding passes -1.
    /// Because the method is async void, the awaited branches hand control back to WPF before their
    /// work finishes.
    /// </summary>
    private async void HandleKeyDownAsync(object sender, KeyEventArgs e)
    {
        // An open dialog takes the keyboard: Escape closes it, any other key brings it forward.
        if (IsDialogOpen)
        {
            // If no measurement is held by the drag state, the null-conditional call makes a
            // non-Escape key do nothing except be swallowed.
            if (e.Key == Key.Escape)
                CloseActiveDialog();
            else
                DragStateField?.measurement?.Activate();
            // Every key is marked handled while a dialog is open, and the return keeps it from
            // reaching the shortcut chain below, so no shortcut fires until the dialog closes.
            e.Handled = true;
            return;
        }

        // Escape cancels an unfinished measurement only when points have been collected. With
        // pendingPoints empty it falls through and is matched against the bindings like any other
        // key. Because this test comes after the dialog test, Escape with a dialog open closes the
        // dialog and leaves the pending points in place.
        if (pendingPoints.Count > 0 && e.Key == Key.Escape)
        {
            ClearMeasurement(GetCurrentCell(), true);
            // Marking Escape handled and returning stops it from also reaching the binding chain,
            // where it could match a user shortcut.
            e.Handled = true;
            return;
        }
        // The field is read once into a local, so every comparison below uses the same bindings
        // object. The ladder is if/else-if, so when two bindings share a key the earlier branch
        // wins. Delete and Backspace are hard-coded at the top and beat any binding on those keys.
        // Optional tool bindings are skipped when blank by IsNullOrWhiteSpace before
        // MatchesShortcut sees them. Tool branches clear transient shapes and leave select mode
        // before assigning activeTool, then refresh the toolbar. Freehand, pencil, spine label and
        // stack go through OnToolButtonClick with their button as the sender instead.
        var bindings = shortcuts;

        /* -- Image tools -- */
        if (e.Key == Key.Delete || e.Key == Key.Back) { DeleteItem(GetCurrentCell()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.KeyImage))    { ToggleKeyImageAsync(GetCurrentCell()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToggleAnnotation))
        {   showOverlays = !showOverlays; UpdateOverlayVisibility(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.CaptureLayout1))   { SaveScreenshot(0);  e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.CaptureLayout2))   { SaveScreenshot(1);  e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.CaptureLayout3))   { SaveScreenshot(2);  e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.CaptureLayoutAll)) { SaveScreenshot(-1); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Undo))        { await ApplyUndoAsync(); e.Handled = true; }

        /* -- Global -- */
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Settings))    { OnSettingsClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenFolder))  { OnCommandInvokedAsync(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenMpr))     { OnNextSeriesClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenReg))     { OnExportClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenVolume))  { OnSaveClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenPacs))    { OnViewerLoadedAsync(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolStack))    { OnToolButtonClick(stackButton, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.OpenReport)) { OnRefreshClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ResetSaved)) { OnClearClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToggleMeasurements)){ OnToggleClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.AnnotColor))         { OnColorPaletteToggle(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.CinePlay))           { OnPlayPauseClick(cinePlayButton, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ExportCd))           { OnRefreshAsync(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ExportDicom))        { OnToolbarActionAsync(this, new RoutedEventArgs()); e.Handled = true; }

        /* -- Drawing tools -- */
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolPan))     { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Pan; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolZoom) && ViewerPreferences.MatchesShortcut(e, bindings.ToolZoom))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Zoom; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolWwwc))    { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Wwwc; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolAngle))   { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Angle; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolLength))  { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Length; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolEllipse)) { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Ellipse; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolHuProbe) && ViewerPreferences.MatchesShortcut(e, bindings.ToolHuProbe))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.HuProbe; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolArrow))   { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Arrow; RefreshToolbar(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToolText))    { ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Text; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolFreehand) && ViewerPreferences.MatchesShortcut(e, bindings.ToolFreehand))
        {   OnToolButtonClick(freehandButton, new RoutedEventArgs()); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolPencil) && ViewerPreferences.MatchesShortcut(e, bindings.ToolPencil))
        {   OnToolButtonClick(pencilButton, new RoutedEventArgs()); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolSpineLabel) && ViewerPreferences.MatchesShortcut(e, bindings.ToolSpineLabel))
        {   OnToolButtonClick(spineLabelButton, new RoutedEventArgs()); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolVhs) && ViewerPreferences.MatchesShortcut(e, bindings.ToolVhs))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Vhs; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolVlas) && ViewerPreferences.MatchesShortcut(e, bindings.ToolVlas))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Vlas; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolTpa) && ViewerPreferences.MatchesShortcut(e, bindings.ToolTpa))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Tpa; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolNa) && ViewerPreferences.MatchesShortcut(e, bindings.ToolNa))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Na; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolTtir) && ViewerPreferences.MatchesShortcut(e, bindings.ToolTtir))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Ttir; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolKidneyL2L) && ViewerPreferences.MatchesShortcut(e, bindings.ToolKidneyL2L))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.KidneyL2L; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolKidneyL2R) && ViewerPreferences.MatchesShortcut(e, bindings.ToolKidneyL2R))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.KidneyL2R; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolEtTube) && ViewerPreferences.MatchesShortcut(e, bindings.ToolEtTube))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.EtTube; RefreshToolbar(); e.Handled = true; }
        else if (!string.IsNullOrWhiteSpace(bindings.ToolSelect) && ViewerPreferences.MatchesShortcut(e, bindings.ToolSelect))
        {   ClearTransientShapes(); ExitSelectTool(); activeTool = Tool.Select; RefreshToolbar(); e.Handled = true; }

        /* -- Image Manipulation -- */
        else if (ViewerPreferences.MatchesShortcut(e, bindings.RotateCw))  { PushUndoState(); OnRotateRight(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.RotateCcw)) { PushUndoState(); OnRotateLeft(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.FlipH))     { PushUndoState(); OnFlipHorizontalClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.FlipV))     { PushUndoState(); OnFlipVerticalClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Invert))    { PushUndoState(); OnLoadSeriesClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.ToggleCursor3D)) { OnSelectToolClick(this, new RoutedEventArgs()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.WindowSoft)) { await ShowMessageAsync(40, 400, StringTable.qmx()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.WindowBone)) { await ShowMessageAsync(500, 2000, StringTable.mym()); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.WindowLung)) { await ShowMessageAsync(-750, 1500, StringTable.myn()); e.Handled = true; }

        /* -- Viewer Layout -- */
        else if (ViewerPreferences.MatchesShortcut(e, bindings.SyncWwwl))   { ToggleCheckBoxWithStatus(primaryCheckBox); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.SyncZoom))   { ToggleCheckBoxWithStatus(LinesCheckBox); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.SyncScroll)) { ToggleCheckBoxWithStatus(tertiaryCheckBox); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Layout1x1))  { await MoveToIndexAsync(1, 1); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Layout1x2))  { await MoveToIndexAsync(1, 2); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Layout1x3))  { await MoveToIndexAsync(1, 3); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Layout1x4))  { await MoveToIndexAsync(1, 4); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, bindings.Reset))      { PushUndoState(); await ResetViewerAsync(); e.Handled = true; }
    }

    /// <summary>
    /// Reset and SaveWork are resolved here, ahead of the main chain, and any other key is handed
    /// to HandleKeyDown. PushUndoState runs before ResetViewerAsync, so the reset itself can be
    /// undone.
    /// </summary>
    private async void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Reset is matched against the binding returned by a ViewerPreferences.Load() call made on
        // each key press, while SaveWork and the main chain use the shortcuts field.
        if (ViewerPreferences.MatchesShortcut(e, ViewerPreferences.Load().Reset)) { PushUndoState(); await ResetViewerAsync(); e.Handled = true; }
        else if (ViewerPreferences.MatchesShortcut(e, shortcuts.SaveWork))   { SaveStudyWork(); e.Handled = true; }
        else { HandleKeyDown(e); }
    }
    #endregion
}

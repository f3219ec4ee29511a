/*
 * Toolbar and tool-state part of the main window: it builds the per-view context menu and the
 * series menu, switches the active tool, and keeps tool-dependent UI in step with it. Every tool
 * change ends in RefreshToolbar, which applies the tool color, updates button highlights, resets
 * the state of tools that are no longer active, and updates panel visibility, cursors and
 * hit-testing. ClearTransientShapes runs before a switch to drop in-progress drawing. It uses
 * window-level fields (measureLine, previewLabel, PointMarker, pendingPoints, click-step counters)
 * and per-viewer fields (dragStart, dragEnd). accentColor and lineThickness are set here from the
 * palette, per-tool colors and the thickness combo box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Dialogs;
using Imaging;
using Resources;

namespace SyneRen
{
    internal partial class MainWindow : Window
    {
        #region ── 뷰 컨텍스트 메뉴 ──────────────────────────────
        /// <summary>
        /// Builds a new ContextMenu on every right-click, so headers that depend on current state
        /// are always up to date. The ButtonClickHandlers instance carries Owner and Item so that
        /// each item's click acts on the view that was clicked.
        /// </summary>
        private void ShowContextMenu(ViewState view, MouseButtonEventArgs e)
        {
            ButtonClickHandlers handlers = new ButtonClickHandlers();
            handlers.Owner = this;
            handlers.Item = view;
            // Runs with the clicked view's slotIndex before any menu item is created.
            ApplyCellState(handlers.Item.slotIndex);
            Style itemStyle = TryFindResource(StringTable.GetString194()) as Style;
            MenuItem toolRoot = new MenuItem { Header = Localizer.Choose(StringTable.GetString567(), StringTable.GetString568()), Style = itemStyle };
            MenuItem? subGroup = null;
            // Each entry is a (tag, label, tooltip) tuple. The tag is stored on the MenuItem and
            // later parsed as a Tool name by OnToolMenuClick.
            foreach (var entry in contextMenuItems)
            {
                string tag = entry.Item1;
                string label = entry.Item2;
                string tooltip = entry.Item3;
                MenuItem toolItem = new MenuItem { Header = label, Tag = tag, ToolTip = tooltip, Style = itemStyle };
                toolItem.Click += OnToolMenuClick;
                // Entries with either of two specific tags go into one nested submenu. The submenu
                // is created on the first match, so it appears only if such an entry exists, and
                // it sits where that first grouped entry would have been.
                bool grouped = tag == StringTable.GetString569() || tag == StringTable.GetString570();
                if (grouped)
                {
                    if (subGroup == null)
                    {
                        subGroup = new MenuItem { Header = StringTable.GetString571(), ToolTip = Localizer.Choose(StringTable.GetString572(), StringTable.GetString573()), Style = itemStyle };
                        toolRoot.Items.Add(subGroup);
                    }
                    subGroup.Items.Add(toolItem);
                }
                else
                {
                    toolRoot.Items.Add(toolItem);
                }
            }
            Style menuStyle = TryFindResource(StringTable.GetString195()) as Style;
            ContextMenu menu = new ContextMenu { PlacementTarget = handlers.Item.frameBorder, Style = menuStyle };
            menu.Items.Add(toolRoot);
            menu.Items.Add(new Separator { Style = TryFindResource(StringTable.GetString574()) as Style });
            // The header reflects annotationsVisible at the moment the menu opens.
            MenuItem toggleAnnotationsItem = new MenuItem
            {
                Header = annotationsVisible ? Localizer.Choose(StringTable.GetString363(), StringTable.GetString364()) : Localizer.Choose(StringTable.GetString361(), StringTable.GetString362()),
                Style = itemStyle
            };
            toggleAnnotationsItem.Click += handlers.OnToggleAnnotationsItemClick;
            MenuItem saveWorkItem = new MenuItem { Header = Localizer.Choose(StringTable.GetString365(), StringTable.GetString366()), Style = itemStyle };
            saveWorkItem.Click += handlers.OnSaveWorkItemClick;
            MenuItem clearWorkItem = new MenuItem { Header = Localizer.Choose(StringTable.GetString359(), StringTable.GetString360()), Style = itemStyle };
            clearWorkItem.Click += handlers.OnClearWorkItemClick;
            MenuItem reportItem = new MenuItem { Header = Localizer.Choose(StringTable.GetString285(), StringTable.GetString286()), Style = itemStyle };
            reportItem.Click += handlers.OnReportItemClick;
            // The header depends on whether the view already has key images.
            MenuItem keyImageItem = new MenuItem
            {
                Header = HasKeyImages(handlers.Item) ? Localizer.Choose(StringTable.GetString577(), StringTable.GetString578()) : Localizer.Choose(StringTable.GetString575(), StringTable.GetString576()),
                Style = itemStyle
            };
            keyImageItem.Click += handlers.OnKeyImageItemClick;
            // Final order is: tool submenu, separator, key image, annotation toggle, save, clear,
            // report.
            menu.Items.Add(keyImageItem);
            menu.Items.Add(toggleAnnotationsItem);
            menu.Items.Add(saveWorkItem);
            menu.Items.Add(clearWorkItem);
            menu.Items.Add(reportItem);
            menu.IsOpen = true;
            // Marks the mouse event handled so it stops routing after the menu opens.
            e.Handled = true;
        }

        /// <summary>도구 메뉴 클릭 — Tag 문자열을 Tool로 변환해 활성 도구로 지정.</summary>
        private void OnToolMenuClick(object sender, RoutedEventArgs e)
        {
            // Silently ignores clicks whose Tag is not a string that Enum.TryParse accepts as a
            // Tool. Cleanup and ExitSelectTool run before activeTool is reassigned, so they still
            // see the previous tool.
            if (!(sender is MenuItem item) || !(item.Tag is string tag) || !Enum.TryParse<Tool>(tag, out var tool)) { return; }
            ClearTransientShapes();
            ExitSelectTool();
            activeTool = tool;
            RefreshToolbar();
            statusText.Text = Localizer.Choose(StringTable.GetString579(), StringTable.GetString580()) + activeTool.ToString();
        }
        #endregion

        #region ── 좌측 도구 패널 ────────────────────
        private void OnViewportSizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (contentScale == null) return;
            double w = e.NewSize.Width;
            // Full scale at widths of 200 or more, otherwise proportional with a floor of 0.62.
            // For example, width 150 gives 0.75, and width 100 gives 0.5, which is raised to 0.62.
            double s = w >= 200d ? 1d : Math.Max(0.62, w / 200d);
            contentScale.ScaleX = s;
            contentScale.ScaleY = s;
        }

        private void OnSeriesLabelClick(object sender, MouseButtonEventArgs e)
        {
            // Opens the series menu and marks the click handled.
            ShowSeriesMenu(); e.Handled = true;
        }

        // 시리즈 헤더 클릭 시 열린 검사의 시리즈 목록을 컨텍스트 메뉴로 표시.
        private void ShowSeriesMenu()
        {
            Style itemStyle = TryFindResource(StringTable.GetString194()) as Style;
            // Uses the first style resource when it exists, otherwise the context-menu style used
            // elsewhere.
            Style panelStyle = (TryFindResource(StringTable.GetString581()) as Style) ?? (TryFindResource(StringTable.GetString195()) as Style);
            ContextMenu cm = new ContextMenu
            {
                PlacementTarget = seriesHeaderText,
                Style = panelStyle,
                MaxHeight = Math.Max(300d, SystemParameters.WorkArea.Height * 0.8)
            };
            bool hasDynamicItem = false;
            // The current cell's series, compared by reference below to bold the series already
            // shown.
            var selectedSeries = GetCurrentCell()?.series;
            if (loadedStudies != null)
            {
                foreach (var study in loadedStudies)
                {
                    var seriesList = new List<DicomSeries>();
                    // Cine series are listed before image series within each study.
                    if (study.CineSeriesList != null) seriesList.AddRange(study.CineSeriesList);
                    if (study.ImageSeriesList != null) seriesList.AddRange(study.ImageSeriesList);
                    // Studies with no series get neither a header nor a separator.
                    if (seriesList.Count == 0) continue;
                    // Separators go only between study groups, never before the first one.
                    if (cm.Items.Count > 0) cm.Items.Add(new Separator { Style = TryFindResource(StringTable.GetString574()) as Style });
                    string dateSep = StringTable.GetString287();
                    // An eight-character date is split into 4, 2 and 2 characters joined by the
                    // separator. Any other length is shown unchanged.
                    string dateStr = study.StudyDate.Length == 8 ? $"{study.StudyDate.Substring(0, 4)}{dateSep}{study.StudyDate.Substring(4, 2)}{dateSep}{study.StudyDate.Substring(6, 2)}" : study.StudyDate;
                    // Joins modality, formatted date and sanitized description, leaving out blank
                    // parts.
                    string studyHeader = string.Join(StringTable.GetString181(), new[] { study.Modality, dateStr, TextSanitizer.SanitizeText(study.StudyDescription, true) }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    string countText = Localizer.Choose($"{StringTable.GetString582()}{seriesList.Count}{StringTable.GetString583()}", $"{StringTable.GetString582()}{seriesList.Count}{StringTable.GetString584()}");
                    // The study header row is neither hit-testable nor focusable, so it acts as a
                    // label that cannot be clicked.
                    cm.Items.Add(new MenuItem { Header = new TextBlock { Text = studyHeader + countText, FontWeight = FontWeights.Bold, Foreground = (Brush)FindResource(StringTable.GetString542()) }, IsHitTestVisible = false, Focusable = false, Style = itemStyle });
                    foreach (var s in seriesList)
                    {
                        string seriesLabel;
                        // Non-cine labels use the image Count. Cine labels add a prefix and use
                        // NumberOfFrames instead.
                        if (!s.IsCine)
                        {
                            seriesLabel = s.Description + StringTable.GetString585() + Localizer.Choose($"{s.Count}{StringTable.GetString586()}", $"{s.Count}{StringTable.GetString587()}");
                        }
                        else
                        {
                            seriesLabel = StringTable.GetString588() + s.Description + StringTable.GetString585() + Localizer.Choose($"{s.NumberOfFrames}{StringTable.GetString589()}", $"{s.NumberOfFrames}{StringTable.GetString590()}");
                        }
                        string displayText = seriesLabel;
                        // Tag holds the DicomSeries object itself for the click handler. Bold
                        // weight comes from reference equality with the current cell's series.
                        var mi = new MenuItem { Header = (StringTable.GetString591() + displayText.Trim()), Tag = s, Style = itemStyle, ToolTip = Localizer.Choose(StringTable.GetString592(), StringTable.GetString593()), FontWeight = (object)s == (object)selectedSeries ? FontWeights.Bold : FontWeights.Normal };
                        mi.Click += OnSeriesMenuItemClick;
                        cm.Items.Add(mi);
                        hasDynamicItem = true;
                    }
                }
            }
            // A disabled placeholder item appears only when no series item was added, including
            // when loadedStudies is null.
            if (!hasDynamicItem) cm.Items.Add(new MenuItem { Header = Localizer.Choose(StringTable.GetString594(), StringTable.GetString595()), IsEnabled = false, Style = itemStyle });
            cm.IsOpen = true;
        }
        #endregion

        #region ── 도구별 색상 ──────────────────────────────────
        /// <summary>도구별 저장 색상을 적용합니다. PerTool 모드에서만 동작합니다.</summary>
        void ApplyToolColor() { if (!ColorStore.PerTool) return; var c = ColorStore.GetToolColor(activeTool == Tool.HuProbe || activeTool == Tool.Freehand ? StringTable.GetString597() : (activeTool == Tool.Pencil ? StringTable.GetString596() : activeTool.ToString())); if (c.HasValue) { accentColor = c.Value; if (colorSwatch != null) colorSwatch.Fill = new SolidColorBrush(accentColor); } }
        #endregion

        #region ── 도구 적용 ─────────────────────────────────
        /// <summary>
        /// ApplyToolColor runs first so accentColor matches the new tool before anything else is
        /// redrawn.
        /// </summary>
        private void RefreshToolbar()
        {
            ApplyToolColor();
            ApplyToolButtonState(selectButton, Tool.Select);
            ApplyToolButtonState(panButton, Tool.Pan);
            ApplyToolButtonState(zoomButton, Tool.Zoom);
            ApplyToolButtonState(windowLevelButton, Tool.Wwwc);
            ApplyToolButtonState(stackButton, Tool.Stack);
            ApplyToolButtonState(lengthButton, Tool.Length);
            // Overlays are cleared on every refresh unless the active tool is Ellipse or Arrow.
            if (!(activeTool == Tool.Ellipse || activeTool == Tool.Arrow)) ClearOverlays(null);
            ApplyToolButtonState(angleButton, Tool.Angle);
            ApplyToolButtonState(ellipseButton, Tool.Ellipse);
            ApplyToolButtonState(freehandButton, Tool.Freehand);
            ApplyToolButtonState(pencilButton, Tool.Pencil);
            ApplyToolButtonState(arrowButton, Tool.Arrow);
            ApplyToolButtonState(textButton, Tool.Text);
            ApplyToolButtonState(vhsButton, Tool.Vhs);
            ApplyToolButtonState(vlasButton, Tool.Vlas);
            ApplyToolButtonState(tpaButton, Tool.Tpa);
            ApplyToolButtonState(naButton, Tool.Na);
            ApplyToolButtonState(ttirButton, Tool.Ttir);
            // The lesion button is shared by Lesion and LesionTrace, so either tool highlights it.
            SetButtonHighlight(lesionButton, activeTool == Tool.Lesion || activeTool == Tool.LesionTrace);
            ApplyToolButtonState(kidneyL2LButton, Tool.KidneyL2L);
            ApplyToolButtonState(kidneyL2RButton, Tool.KidneyL2R);
            ApplyToolButtonState(etTubeButton, Tool.EtTube);
            ApplyToolButtonState(spineLabelButton, Tool.SpineLabel);
            OnReportReceived();
            // Each multi-step tool keeps its partial progress only while it stays active.
            // Switching to any other tool resets its crosshair, pending overlay, click steps or
            // region preview.
            if (!(activeTool == Tool.Vlas || activeTool == Tool.Tpa)) ClearCrosshair();
            if (activeTool != Tool.Tpa) ClearPendingOverlay();
            if (activeTool != Tool.Na) ResetNaToolState();
            if (!(activeTool == Tool.KidneyL2L || activeTool == Tool.Lesion || activeTool == Tool.LesionTrace)) ClearRegionPreview();
            if (activeTool != Tool.EtTube) ResetEtTubeClickStep();
            // Panel visibility, cursors and annotation hit-testing are recomputed last, after
            // activeTool and per-tool state are final.
            UpdateToolPanelVisibility();
            ResetCursors();
            UpdateHitTestVisibility();
            statusText.Text = Localizer.Choose(StringTable.GetString579(), StringTable.GetString580()) + activeTool.ToString();
        }

        /// <summary>
        /// Cancels any in-progress drawing, returns to Select, then overwrites the status text that
        /// RefreshToolbar just wrote.
        /// </summary>
        private void ResetToolSelection()
        {
            ClearTransientShapes();
            activeTool = Tool.Select;
            RefreshToolbar();
            statusText.Text = Localizer.Choose(StringTable.GetString598(), StringTable.GetString599());
        }

        /// <summary>
        /// Unlike ResetToolSelection, this does not call ClearTransientShapes. The status text
        /// becomes the given name followed by a fixed suffix.
        /// </summary>
        private void SelectToolWithStatus(string name) { activeTool = Tool.Select; RefreshToolbar(); statusText.Text = name + Localizer.Choose(StringTable.GetString600(), StringTable.GetString601()); }
        /// <summary>
        /// This set includes Lesion and LesionTrace, which the draw-tools panel check in
        /// UpdateToolPanelVisibility leaves out.
        /// </summary>
        private static bool IsDrawingTool(Tool a) => a == Tool.Length || a == Tool.Angle || a == Tool.Ellipse || a == Tool.Arrow || a == Tool.Text || a == Tool.Vhs || a == Tool.Vlas || a == Tool.Tpa || a == Tool.Na || a == Tool.Ttir || a == Tool.KidneyL2L || a == Tool.Lesion || a == Tool.LesionTrace || a == Tool.KidneyL2R || a == Tool.EtTube || a == Tool.Freehand || a == Tool.Pencil;

        private void UpdateHitTestVisibility()
        {
            // While a drawing tool is active, every existing annotation visual in every viewer is
            // made hit-test invisible, so WPF does not route mouse input to those shapes. They
            // become hit-testable again for other tools.
            bool drawing = IsDrawingTool(activeTool);
            foreach (var tab in viewers)
            {
                if (tab == null) continue;
                foreach (var group in tab.overlays.Values)
                    foreach (var ann in group)
                        foreach (var elem in ann.visuals)
                            elem.IsHitTestVisible = !drawing;
            }
        }

        /// <summary>
        /// Removes shared preview elements from every viewer's canvas because they may be on any of
        /// them. Each Remove is wrapped in try/catch. The shared fields are nulled only after the
        /// loop, so every viewer gets a removal attempt first.
        /// </summary>
        private void ClearTransientShapes()
        {
            foreach (var tab in viewers)
            {
                if (tab == null) continue;

                // Runs for each viewer while points are still pending.
                if (pendingPoints.Count > 0) ClearMeasurement(tab, true);

                if (tab.dragStart.HasValue || measureLine != null || previewLabel != null)
                {
                    if (measureLine != null) try { tab.canvas.Children.Remove(measureLine); } catch { }
                    if (previewLabel != null) try { tab.canvas.Children.Remove(previewLabel); } catch { }
                    tab.dragStart = null;
                }

                // dragEnd is reset for every viewer, whether or not a marker exists.
                if (PointMarker != null) { try { tab.canvas.Children.Remove(PointMarker); } catch { } }
                tab.dragEnd = null;
            }

            measureLine = null;
            previewLabel = null;
            PointMarker = null;
            ClearFreehand();
            dragMode = DragMode.None;
            DragPane = null;
            ClearCrosshair();
            ClearPendingOverlay();
            ResetNaToolState();
            ClearRegionPreview();
            ResetEtTubeClickStep();
        }
        #endregion

        #region ── 커서 초기화 ───────────────────────────────
        /// <summary>
        /// Clears any global cursor override, then sets the Arrow cursor on four elements of each
        /// viewer. Each step has its own try block, so a failure on one element does not skip the
        /// rest.
        /// </summary>
        private void ResetCursors()
        { try { Mouse.OverrideCursor = null; } catch { } foreach (var t in viewers) { if (t == null) continue; try { if (t.frameBorder != null) t.frameBorder.Cursor = Cursors.Arrow; } catch { } try { if (t.overlayGrid != null) t.overlayGrid.Cursor = Cursors.Arrow; } catch { } try { if (t.canvas != null) t.canvas.Cursor = Cursors.Arrow; } catch { } try { if (t.previewImage != null) t.previewImage.Cursor = Cursors.Arrow; } catch { } } }
        #endregion

        #region ── 색상 팔레트 팝업 ─────────────────────────────
        private void UpdateToolPanelVisibility()
        {
            if (drawToolsPanel == null) return;
            // Shown for drawing tools except Lesion and LesionTrace. Hiding the panel also closes
            // the color popup.
            bool show = (activeTool == Tool.Length || activeTool == Tool.Angle || activeTool == Tool.Ellipse
                      || activeTool == Tool.Arrow || activeTool == Tool.Text || activeTool == Tool.Vhs
                      || activeTool == Tool.Vlas || activeTool == Tool.Tpa || activeTool == Tool.Na || activeTool == Tool.Ttir
                      || activeTool == Tool.KidneyL2L || activeTool == Tool.KidneyL2R || activeTool == Tool.EtTube
                      || activeTool == Tool.Freehand || activeTool == Tool.Pencil);
            drawToolsPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (!show && colorPopup != null) colorPopup.IsOpen = false;
        }

        // 시네/다중 프레임 시리즈일 때만 재생 패널을 표시.
        private void UpdateCineVisibility()
        {
            if (cinePanel == null) return;
            var ss = viewers.ElementAtOrDefault(selectedIndex)?.series;
            // Shown for external video, cine or multi-frame series, or for a series with at most
            // one instance whose viewer reports more than one frame. A missing viewer or
            // frameCount counts as one frame.
            bool show = ss != null && (ss.IsExternalVideo || ss.IsCine || ss.NumberOfFrames > 1 || (ss.Count <= 1 && (viewers.ElementAtOrDefault(selectedIndex)?.frameCount ?? 1) > 1));
            cinePanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>현재 색상으로 SolidColorBrush 생성</summary>
        private SolidColorBrush CreateColorBrush() => new SolidColorBrush(accentColor);

        private void OnColorPaletteToggle(object sender, RoutedEventArgs e)
        {
            // Does nothing if the popup has not been created.
            if (colorPopup != null) colorPopup.IsOpen = !colorPopup.IsOpen;
        }
        #endregion

        #region ── 색상 팔레트 ────────────────────
        private void InitializeColorPalette()
        {
            // Creates the preset swatches with OnColorPresetClick as their click handler, then
            // syncs the swatch preview with the current accentColor.
            ColorSwatches.BuildSwatches(colorPalettePanel, OnColorPresetClick, true);
            if (colorSwatch != null) colorSwatch.Fill = new SolidColorBrush(accentColor);
        }

        /// <summary>스와치 클릭 — Tag 색상 적용 + colorSwatch / 상태 표시 갱신 후 팝업 닫기.</summary>
        private void OnColorPresetClick(object sender, RoutedEventArgs e)
        {
            // Each swatch's Tag holds its color as a hex string. The popup closes even when
            // parsing fails, and accentColor is then left unchanged.
            if (!(sender is Button btn) || !(btn.Tag is string hex)) return;
            if (TryParseColor(hex, out var c))
            {
                accentColor = c;
                if (colorSwatch != null) colorSwatch.Fill = new SolidColorBrush(accentColor);
                if (statusText != null) statusText.Text = Localizer.Choose(StringTable.GetString602() + hex, StringTable.GetString603() + hex);
            }
            if (colorPopup != null) colorPopup.IsOpen = false;
        }

        private static bool TryParseColor(string? s, out Color c)
        {
            // The out value defaults to a fixed yellow (245,215,110) and is returned with false
            // when parsing fails.
            c = Color.FromRgb(245, 215, 110);
            if (string.IsNullOrWhiteSpace(s)) return false;
            try
            {
                // Adds the string-table prefix when it is missing, then tries WPF's
                // ColorConverter.
                if (!s.StartsWith(StringTable.GetString407(), StringComparison.Ordinal)) s = StringTable.GetString407() + s;
                c = (Color)ColorConverter.ConvertFromString(s);
                return true;
            }
            catch
            {
                try
                {
                    // Fallback parser: after trimming '#', exactly six hex digits are read as RGB.
                    // For example, "A0B0C0" gives 160,176,192. Any other length returns false.
                    string h = s.TrimStart('#');
                    if (h.Length == 6)
                    {
                        c = Color.FromRgb(Convert.ToByte(h.Substring(0, 2), 16), Convert.ToByte(h.Substring(2, 2), 16), Convert.ToByte(h.Substring(4, 2), 16));
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }
        #endregion

        #region ── 선 굵기 콤보박스 핸들러 ─────────────────────
        /// <summary>
        /// The thickness menu is attached to zoomComboBox, with UpdateZoomLabel as its callback.
        /// Any exception during setup is swallowed.
        /// </summary>
        private void InitializeLineThicknessComboBox()
        {
            try
            {
                LineThicknessMenu.SelectCurrentThickness(zoomComboBox);
                LineThicknessMenu.AttachThicknessMenu(zoomComboBox, UpdateZoomLabel);
            }
            catch { }
        }
        /// <summary>선 굵기 변경 핸들러</summary>
        private void OnZoomSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only content that parses as an invariant-culture number greater than zero updates
            // lineThickness. Anything else leaves the previous value.
            if (zoomComboBox?.SelectedItem is ComboBoxItem item
                && item.Content != null
                && double.TryParse(item.Content.ToString(), System.Globalization.NumberStyles.Float,
                      System.Globalization.CultureInfo.InvariantCulture, out double w)
                && w > 0)
            {
                lineThickness = w;
                // The IsLoaded check skips the status message for selections made during window
                // initialization.
                if (IsLoaded && statusText != null)
                    statusText.Text = Localizer.Choose(StringTable.GetString604() + lineThickness, StringTable.GetString605() + lineThickness);
            }
        }

        /// <summary>
        /// Reports in-progress work only: a pending drag in any viewer (checked through
        /// DelegateCache), any shared preview element, pending points, a freehand stroke, or any
        /// multi-click step counter above zero.
        /// </summary>
        private bool HasAnyAnnotations()
        {
            return viewers.Any(DelegateCache.Instance.HasPendingDrag) || measureLine != null || previewLabel != null || PointMarker != null
                || pendingPoints.Count > 0 || FreehandStroke != null || VhsVlasClickStep > 0 || TpaClickStep > 0 || NaClickStep > 0 || RatioClickStep > 0 || EtTubeClickStep > 0;
        }
        #endregion
    }
}

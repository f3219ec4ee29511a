/*
 * Builds a WPF panel for choosing stroke colors and writes the choices back to ColorStore.
 * BuildPanel reloads ColorStore and copies each tool's color and the three Tpa hex values into
 * local fields. It then adds a global/per-tool radio pair, one color row per tool and, when
 * showTpa is set, three Tpa rows. Each row reads and writes its field through closures, so
 * ColorStore is untouched until ApplyChanges copies the mode and values back and saves once.
 * BuildPanel must run first: until then perToolRadio is null and ApplyChanges returns without
 * doing anything.
 */
using System.Text.Json;

namespace Imaging
{
    // Diálogo de elección de la paleta de colores de los trazos de acotación.
    // Presenta las opciones y las aplica contra ColorStore.
    internal sealed class ColorOptionsView
    {
        /// <summary>
        /// Pairs where Item1 is the ColorStore key and Item2 the row label; two pairs with the same
        /// Item1 share one toolColors entry and both rows edit it.
        /// </summary>
        private readonly System.ValueTuple<string, string>[] tools;
        private readonly bool showTpa;
        /// <summary>
        /// Working copy of per-tool colors keyed by tool key; a null value means no color and makes
        /// ApplyChanges remove that key from ColorStore.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> toolColors = new System.Collections.Generic.Dictionary<string, string>();
        /// <summary>
        /// Working copy of the three Tpa values, indexed 0 to 2 to match ColorStore.GetToolHex and
        /// SetToolHex; null means unset.
        /// </summary>
        private readonly string[] tpaColors = new string[3];
        private System.Windows.Controls.RadioButton globalRadio;
        private System.Windows.Controls.RadioButton perToolRadio;
        private System.Windows.Controls.StackPanel toolPanel;

        public ColorOptionsView(System.ValueTuple<string, string>[] tools, bool showTpa)
        {
            this.tools = tools;
            this.showTpa = showTpa;
        }

        /// <summary>
        /// Returns null when there is no current Application or the key is not found, so every
        /// caller supplies its own fallback.
        /// </summary>
        private static object TryFindAppResource(string key) { return System.Windows.Application.Current?.TryFindResource((object)key); }

        /// <summary>
        /// Looked up again on every access; if the resource is missing or is not a Brush, text
        /// falls back to white.
        /// </summary>
        private static System.Windows.Media.Brush TextBrush { get { return TryFindAppResource(Resources.StringTable.GetString104()) as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.White; } }

        /// <summary>
        /// A null panel returns before any field is set, which leaves the radios null and turns
        /// ApplyChanges into a no-op.
        /// </summary>
        public void BuildPanel(System.Windows.Controls.Panel panel)
        {
            if (panel == null)
            {
                return;
            }

            // Dropping the cache makes the dialog start from the settings file, so in-memory
            // ColorStore changes that were never saved are discarded.
            ColorStore.ResetCache();
            panel.Children.Clear();
            foreach (var tool in tools)
            {
                // GetColor returns null for a missing or blank entry, so unset tools start with a
                // null value and show the placeholder swatch.
                toolColors[tool.Item1] = ColorStore.GetColor(tool.Item1);
            }

            for (var index = 0; index < 3; index++)
            {
                tpaColors[index] = ColorStore.GetToolHex(index);
            }

            var defaultHex = Dialogs.ColorSettings.DefaultHex;
            // Both radios use the same GroupName, which is what makes them mutually exclusive;
            // each starts checked from the current ColorStore.PerTool.
            globalRadio = new System.Windows.Controls.RadioButton
            {
                GroupName = Resources.StringTable.pnl()
                ,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
                ,
                Content = Dialogs.Localizer.Choose(Resources.StringTable.pnm() + defaultHex + Resources.StringTable.GetString153(), Resources.StringTable.pnn() + defaultHex + Resources.StringTable.GetString153())
                ,
                IsChecked = !ColorStore.PerTool
                ,
                Foreground = TextBrush
            };
            perToolRadio = new System.Windows.Controls.RadioButton
            {
                GroupName = Resources.StringTable.pnl()
                ,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
                ,
                Content = Dialogs.Localizer.Choose(Resources.StringTable.pno(), Resources.StringTable.pnp())
                ,
                IsChecked = ColorStore.PerTool
                ,
                Foreground = TextBrush
            };
            var hint = new System.Windows.Controls.TextBlock
            {
                Text = Dialogs.Localizer.Choose(Resources.StringTable.pnq(), Resources.StringTable.pnr())
                ,
                TextWrapping = System.Windows.TextWrapping.Wrap
                ,
                Margin = new System.Windows.Thickness(0, 0, 0, 10)
            };
            // Without the style resource the hint is drawn in plain gray instead.
            var hintStyle = TryFindAppResource(Resources.StringTable.pns()) as System.Windows.Style;
            if (hintStyle != null)
            {
                hint.Style = hintStyle;
            }
            else
            {
                hint.Foreground = System.Windows.Media.Brushes.Gray;
            }

            panel.Children.Add(hint);
            panel.Children.Add(globalRadio);
            panel.Children.Add(perToolRadio);
            toolPanel = new System.Windows.Controls.StackPanel
            {
                Margin = new System.Windows.Thickness(22, 6, 0, 0)
            };
            foreach (var tool in tools)
            {
                var key = tool.Item1;
                var label = tool.Item2;
                // Key is copied into a per-iteration local so each row's getter and setter stay
                // bound to their own tool's entry.
                toolPanel.Children.Add(CreateColorRow(label, () => toolColors[key], v => toolColors[key] = v));
            }

            if (showTpa)
            {
                toolPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Dialogs.Localizer.Choose(Resources.StringTable.pnt(), Resources.StringTable.pnu())
                    ,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new System.Windows.Thickness(0, 12, 0, 6),
                    Foreground = TextBrush
                });
                var tpaLabels = new[]
                {
                    Dialogs.Localizer.Choose(Resources.StringTable.pnv(), Resources.StringTable.pnw())
                    ,
                    Dialogs.Localizer.Choose(Resources.StringTable.pnx(), Resources.StringTable.pny())
                    ,
                    Dialogs.Localizer.Choose(Resources.StringTable.pnz(), Resources.StringTable.poa())
                };
                for (var row = 0; row < 3; row++)
                {
                    // The copy is required because a for loop's variable is shared by all
                    // iterations: without it every closure would see row after the loop ends, 3,
                    // and tpaColors[3] would throw.
                    var tpaIndex = row;
                    toolPanel.Children.Add(CreateColorRow(tpaLabels[row], () => tpaColors[tpaIndex], v => tpaColors[tpaIndex] = v));
                }
            }

            panel.Children.Add(toolPanel);
            // Handlers are attached after IsChecked has been set, and the explicit call below sets
            // the panel's first enabled state.
            globalRadio.Checked += OnGlobalChecked;
            perToolRadio.Checked += OnPerToolChecked;
            UpdateToolPanelEnabled();
        }

        /// <summary>
        /// The row knows nothing about where its value lives: getValue and setValue hide that, and
        /// RefreshSwatch rereads getValue after every change.
        /// </summary>
        private static System.Windows.FrameworkElement CreateColorRow(string label, System.Func<string> getValue, System.Action<string> setValue)
        {
            // LastChildFill is false, so the clear button keeps its natural width and is not
            // stretched over the rest of the row.
            var rowPanel = new System.Windows.Controls.DockPanel
            {
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
                ,
                LastChildFill = false
            };
            var labelBlock = new System.Windows.Controls.TextBlock
            {
                Text = label,
                Width = 200,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Foreground = TextBrush
            };
            var swatchBorder = new System.Windows.Controls.Border
            {
                Width = 46,
                Height = 14,
                CornerRadius = new System.Windows.CornerRadius(3),
                BorderThickness = new System.Windows.Thickness(1),
                BorderBrush = System.Windows.Media.Brushes.Gray
            };
            // A blank value shows a transparent swatch with small gray text; otherwise the string
            // is parsed by ColorConverter, and any parse exception leaves the swatch transparent
            // and empty.
            void RefreshSwatch()
            {
                var hex = getValue();
                if (string.IsNullOrWhiteSpace(hex))
                {
                    swatchBorder.Background = System.Windows.Media.Brushes.Transparent;
                    swatchBorder.Child = new System.Windows.Controls.TextBlock
                    {
                        Text = Dialogs.Localizer.Choose(Resources.StringTable.rpn(), Resources.StringTable.pcd())
                        ,
                        FontSize = 9,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                        Foreground = System.Windows.Media.Brushes.Gray
                    };
                }
                else
                {
                    swatchBorder.Child = null;
                    try
                    {
                        swatchBorder.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
                    }
                    catch
                    {
                        swatchBorder.Background = System.Windows.Media.Brushes.Transparent;
                    }
                }
            }

            var pickButton = new System.Windows.Controls.Button
            {
                Content = swatchBorder
                ,
                Padding = new System.Windows.Thickness(6, 4, 6, 4)
                ,
                Margin = new System.Windows.Thickness(0, 0, 8, 0)
                ,
                ToolTip = Dialogs.Localizer.Choose(Resources.StringTable.pob(), Resources.StringTable.poc())
            };
            // A new palette menu is built on each click; the vertical WrapPanel with a height of
            // 100 flows the swatches into columns.
            void OnPickClicked(object sender, System.Windows.RoutedEventArgs e)
            {
                var palette = new System.Windows.Controls.WrapPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Vertical
                    ,
                    Height = 100,
                    Margin = new System.Windows.Thickness(6)
                };
                var paletteMenu = new System.Windows.Controls.ContextMenu
                {
                    PlacementTarget = pickButton,
                    Style = TryFindAppResource(Resources.StringTable.GetString195()) as System.Windows.Style
                };
                Dialogs.ColorSwatches.BuildSwatches(palette, (object item, System.Windows.RoutedEventArgs args) =>
                {
                    // Only a Button whose Tag is a string counts as a pick; that string is stored
                    // as is, and the menu closes after the swatch is redrawn.
                    if (item is System.Windows.Controls.Button swatch && swatch.Tag is string picked)
                    {
                        setValue(picked);
                        RefreshSwatch();
                        paletteMenu.IsOpen = false;
                    }
                }, false);
                paletteMenu.Items.Add(palette);
                paletteMenu.IsOpen = true;
            }

            var clearButton = new System.Windows.Controls.Button
            {
                Content = Dialogs.Localizer.Choose(Resources.StringTable.pod(), Resources.StringTable.poe())
                ,
                Padding = new System.Windows.Thickness(8, 3, 8, 3)
            };
            void OnClearClicked(object sender, System.Windows.RoutedEventArgs e)
            {
                // Null marks the value as unset; for tools ApplyChanges then removes the key, and
                // for Tpa SetToolHex substitutes its own fallback string.
                setValue(null);
                RefreshSwatch();
            }

            pickButton.Click += OnPickClicked;
            clearButton.Click += OnClearClicked;
            System.Windows.Controls.DockPanel.SetDock(labelBlock, System.Windows.Controls.Dock.Left);
            rowPanel.Children.Add(labelBlock);
            rowPanel.Children.Add(pickButton);
            rowPanel.Children.Add(clearButton);
            // Draws the starting swatch from the value copied in BuildPanel.
            RefreshSwatch();
            return rowPanel;
        }

        /// <summary>
        /// Writes the mode first, then every tool entry, then the Tpa values only when their rows
        /// were shown, so hidden rows never overwrite stored values; everything is saved in one
        /// write at the end.
        /// </summary>
        public void ApplyChanges()
        {
            if (perToolRadio == null)
            {
                return;
            }

            // IsChecked is nullable, and comparing with true treats null as false, which means
            // global mode.
            ColorStore.PerTool = perToolRadio.IsChecked == true;
            foreach (var entry in toolColors)
            {
                ColorStore.SetColor(entry.Key, entry.Value);
            }

            if (showTpa)
            {
                for (var index = 0; index < 3; index++)
                {
                    ColorStore.SetToolHex(index, tpaColors[index]);
                }
            }

            ColorStore.SaveSettings();
        }

        /// <summary>
        /// In global mode the per-tool rows are only disabled; their values stay in the fields and
        /// are still saved by ApplyChanges.
        /// </summary>
        private void UpdateToolPanelEnabled()
        {
            if (toolPanel != null)
            {
                toolPanel.IsEnabled = perToolRadio?.IsChecked == true;
            }
        }

        private void OnGlobalChecked(object sender, System.Windows.RoutedEventArgs e) { UpdateToolPanelEnabled(); }

        private void OnPerToolChecked(object sender, System.Windows.RoutedEventArgs e) { UpdateToolPanelEnabled(); }
    }
}

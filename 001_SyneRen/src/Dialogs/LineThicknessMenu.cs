/*
 * Adds "save as default" context menus to a combo box of thickness entries and to each entry, and
 * the chosen value is written to ColorStore. The combo's own menu acts on the selected item, while
 * each item's menu acts on that item's content. A menu's text and enabled state are recomputed
 * each time it opens.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Imaging;
using Resources;

namespace Dialogs;

/// <summary>
/// Adds a context menu to a line-thickness combo box that stores the chosen
/// thickness as the default.
/// </summary>
internal static class LineThicknessMenu
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" works in any locale; zero, negative and
    /// non-numeric content fail.
    /// </summary>
    public static bool TryParseThickness(object? value, out double thickness)
    {
        return double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out thickness)
               && thickness > 0;
    }

    public static void SelectCurrentThickness(ComboBox combo)
    {
        var current = ColorStore.LineThickness;
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            // The 0.001 tolerance absorbs floating-point rounding. If no item matches, the current
            // selection stays as it is.
            if (TryParseThickness(item.Content, out var thickness) && Math.Abs(thickness - current) < 0.001)
            {
                combo.SelectedItem = item;
                return;
            }
        }
    }

    public static void AttachThicknessMenu(ComboBox combo, Action<double>? onSaved = null)
    {
        // The style is looked up once, when the menus are attached; if it is not found, the menus
        // keep the default style.
        var menuStyle = Application.Current?.TryFindResource(StringTable.GetString195()) as Style;
        combo.ContextMenu = BuildMenu(ReadSelectedThickness);
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            // Each lambda captures its own item, so every item's menu offers that item's value.
            item.ContextMenu = BuildMenu(() => TryParseThickness(item.Content, out var thickness) ? thickness : (double?)null);
        }

        ContextMenu BuildMenu(Func<double?> getThickness)
        {
            var menuItem = new MenuItem();
            var menu = new ContextMenu();
            menu.Items.Add(menuItem);
            if (menuStyle is not null)
                menu.Style = menuStyle;

            // The header is rebuilt on each open so it reflects the current selection and stored
            // default. A marker is added when the value already equals the stored one within
            // 0.001.
            menu.Opened += (_, _) =>
            {
                var thickness = getThickness();
                var current = ColorStore.LineThickness;
                menuItem.IsEnabled = thickness.HasValue;
                string header;
                if (!thickness.HasValue)
                {
                    header = Localizer.Choose(StringTable.NoThicknessA(), StringTable.NoThicknessB());
                }
                else
                {
                    var valueText = thickness.Value.ToString(StringTable.ThicknessFormat());
                    header = Localizer.Choose(
                                 StringTable.SaveThicknessA() + valueText + StringTable.GetString153(),
                                 StringTable.SaveThicknessB() + valueText + StringTable.GetString153())
                             + (Math.Abs(thickness.Value - current) < 0.001
                                 ? Localizer.Choose(StringTable.CurrentThicknessA(), StringTable.CurrentThicknessB())
                                 : StringTable.GetString15());
                }
                menuItem.Header = header;
            };

            // The value is read again at click time; settings are saved before the caller is
            // notified with the saved value.
            menuItem.Click += (_, _) =>
            {
                var thickness = getThickness();
                if (!thickness.HasValue) return;
                ColorStore.LineThickness = thickness.Value;
                ColorStore.SaveSettings();
                onSaved?.Invoke(thickness.Value);
            };

            return menu;
        }

        // Returns null when nothing is selected or the content does not parse, which disables the
        // combo's menu item.
        double? ReadSelectedThickness()
        {
            if (combo.SelectedItem is not ComboBoxItem selected || !TryParseThickness(selected.Content, out var thickness))
                return null;
            return thickness;
        }
    }
}

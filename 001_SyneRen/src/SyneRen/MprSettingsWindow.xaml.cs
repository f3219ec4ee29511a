/*
 * Edits a KeyBindingSettings object in a dialog whose mode comes from the kind string. The
 * constructor filters the static Rows table into label and read-only text box pairs. It then
 * prepares either the rotate-mode radios (MPR mode) or a ColorOptionsView with a side menu list
 * (other modes). Each key press in a box is turned into shortcut text by OnCaptureKey. The _boxes
 * map links property names to boxes, so the Defaults and OK handlers can find each field through
 * reflection. Nothing is saved until OK, which copies the boxes into the settings and saves them,
 * applies the color editor, and, outside MPR mode, stores and saves the edited side menu list.
 */
using Dialogs;
using Imaging;
using Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SyneRen;

/// <summary>
/// Key binding editor: one row per bindable action with a read-only key field on the right
/// (click the field and press a key to bind it; Backspace or Delete clears it).
/// Which rows are listed depends on the mode passed to the constructor ("Mpr" by default).
/// MPR mode also offers the rotate mode; the other modes edit the side menu and the color options.
/// Everything is written back and saved on OK; "Defaults" resets the fields to the built-in values.
/// </summary>
internal partial class MprSettingsWindow : Window
{
    /// <summary>Every bindable key setting, in display order. (name, label)</summary>
    private static readonly (string name, string label)[] Rows =
    {
        (StringTable.Row01Key(), Localizer.Choose(StringTable.Row01Label(), StringTable.Row01LabelAlt())),
        (StringTable.Row02Key(), StringTable.Row02Label()),
        (StringTable.Row03Key(), StringTable.Row03Label()),
        (StringTable.Row04Key(), Localizer.Choose(StringTable.OptionLabel1(), StringTable.OptionName1())),
        (StringTable.Row05Key(), Localizer.Choose(StringTable.Row05Label(), StringTable.Row05LabelAlt())),
        (StringTable.Row06Key(), Localizer.Choose(StringTable.OptionLabel2(), StringTable.OptionName2())),
        (StringTable.Row07Key(), Localizer.Choose(StringTable.OptionLabel4(), StringTable.OptionName4())),
        (StringTable.Row08Key(), Localizer.Choose(StringTable.OptionLabel5(), StringTable.OptionName5())),
        (StringTable.Row09Key(), StringTable.Row09Label()),
        (StringTable.Row10Key(), Localizer.Choose(StringTable.Row10Label(), StringTable.Row10LabelAlt())),
        (StringTable.Row11Key(), StringTable.Row11Label()),
        (StringTable.Row12Key(), Localizer.Choose(StringTable.Row12Label(), StringTable.Row12LabelAlt())),
        (StringTable.Row13Key(), Localizer.Choose(StringTable.Row13Label(), StringTable.Row13LabelAlt())),
        (StringTable.Row14Key(), Localizer.Choose(StringTable.Row14Label(), StringTable.Row14LabelAlt())),
        (StringTable.Row15Key(), Localizer.Choose(StringTable.Row15Label(), StringTable.Row15LabelAlt())),
        (StringTable.Row16Key(), Localizer.Choose(StringTable.Row16Label(), StringTable.Row16LabelAlt())),
        (StringTable.Row17Key(), Localizer.Choose(StringTable.Row17Label(), StringTable.Row17LabelAlt())),
        (StringTable.Row18Key(), StringTable.Row18Label()),
        (StringTable.Row19Key(), Localizer.Choose(StringTable.Row19Label(), StringTable.Row19LabelAlt())),
        (StringTable.Row20Key(), Localizer.Choose(StringTable.Row20Label(), StringTable.Row20LabelAlt())),
        (StringTable.Row21Key(), Localizer.Choose(StringTable.Row21Label(), StringTable.Row21LabelAlt())),
        (StringTable.Row22Key(), StringTable.Row22Label()),
        (StringTable.Row23Key(), StringTable.Row23Label()),
        (StringTable.Row24Key(), StringTable.Row24Label()),
        (StringTable.Row25Key(), Localizer.Choose(StringTable.Row25Label(), StringTable.Row25LabelAlt())),
        (StringTable.Row26Key(), Localizer.Choose(StringTable.Row26Label(), StringTable.Row26LabelAlt())),
        (StringTable.Row27Key(), Localizer.Choose(StringTable.Row27Label(), StringTable.Row27LabelAlt())),
        (StringTable.Row28Key(), Localizer.Choose(StringTable.Row28Label(), StringTable.Row28LabelAlt())),
        (StringTable.Row29Key(), Localizer.Choose(StringTable.Row29Label(), StringTable.Row29LabelAlt())),
        (StringTable.Row30Key(), Localizer.Choose(StringTable.Row30Label(), StringTable.Row30LabelAlt())),
        (StringTable.Row31Key(), Localizer.Choose(StringTable.Row31Label(), StringTable.Row31LabelAlt())),
        (StringTable.Row32Key(), Localizer.Choose(StringTable.Row32Label(), StringTable.Row32LabelAlt())),
        (StringTable.Row33Key(), Localizer.Choose(StringTable.Row33Label(), StringTable.Row33LabelAlt())),
        (StringTable.Row34Key(), StringTable.Row34Label()),
        (StringTable.Row35Key(), Localizer.Choose(StringTable.Row35Label(), StringTable.Row35LabelAlt())),
        (StringTable.Row36Key(), Localizer.Choose(StringTable.Row36Label(), StringTable.Row36LabelAlt())),
        (StringTable.Row37Key(), StringTable.Row37Label()),
        (StringTable.Row38Key(), StringTable.Row38Label()),
        (StringTable.Row39Key(), StringTable.Row39Label()),
        (StringTable.Row40Key(), StringTable.Row40Label()),
        (StringTable.Row41Key(), StringTable.Row41Label()),
        (StringTable.Row42Key(), StringTable.Row42Label()),
        (StringTable.Row43Key(), Localizer.Choose(StringTable.Row43Label(), StringTable.Row43LabelAlt())),
        (StringTable.Row44Key(), Localizer.Choose(StringTable.Row44Label(), StringTable.Row44LabelAlt())),
        (StringTable.Row14Key(), Localizer.Choose(StringTable.Row45Label(), StringTable.Row45LabelAlt())),
        (StringTable.Row15Key(), Localizer.Choose(StringTable.Row46Label(), StringTable.Row46LabelAlt())),
        (StringTable.Row47Key(), Localizer.Choose(StringTable.Row47Label(), StringTable.Row47LabelAlt())),
        (StringTable.Row48Key(), Localizer.Choose(StringTable.Row48Label(), StringTable.Row48LabelAlt())),
        (StringTable.Row49Key(), Localizer.Choose(StringTable.Row49Label(), StringTable.Row49LabelAlt())),
        (StringTable.Row50Key(), Localizer.Choose(StringTable.Row50Label(), StringTable.Row50LabelAlt())),
        (StringTable.Row51Key(), Localizer.Choose(StringTable.Row51Label(), StringTable.Row51LabelAlt())),
        (StringTable.Row52Key(), Localizer.Choose(StringTable.Row52Label(), StringTable.Row52LabelAlt())),
        (StringTable.Row53Key(), Localizer.Choose(StringTable.Row53Label(), StringTable.Row53LabelAlt())),
        (StringTable.Row54Key(), Localizer.Choose(StringTable.Row54Label(), StringTable.Row54LabelAlt())),
        (StringTable.Row55Key(), Localizer.Choose(StringTable.Row55Label(), StringTable.Row55LabelAlt())),
        (StringTable.Row56Key(), Localizer.Choose(StringTable.Row56Label(), StringTable.Row56LabelAlt())),
    };

    /// <summary>True when a label carries one of the MPR-only prefixes (used for the settings listed twice).</summary>
    private static bool IsMprLabel(string label) =>
        label.StartsWith(Localizer.Choose(StringTable.MprLabelPrefix(), StringTable.MprLabelPrefixAlt())) || label.StartsWith(Localizer.Choose(StringTable.MprLabelPrefix2(), StringTable.MprLabelPrefix2Alt()));

    /// <summary>The row subset shown in register mode.</summary>
    private static readonly HashSet<string> RegistNames = new()
    {
        StringTable.Row01Key(), StringTable.Row02Key(), StringTable.Row03Key(), StringTable.Row04Key(), StringTable.Row05Key(),
        StringTable.Row10Key(), StringTable.Row11Key(), StringTable.Row12Key(), StringTable.Row13Key(), StringTable.Row14Key(), StringTable.Row15Key(),
        StringTable.Row16Key(), StringTable.Row17Key(), StringTable.Row18Key(), StringTable.Row19Key(), StringTable.Row20Key(),
        StringTable.Row22Key(), StringTable.Row23Key(), StringTable.Row24Key(), StringTable.Row25Key(), StringTable.Row26Key(), StringTable.Row27Key(), StringTable.Row28Key(), StringTable.Row29Key(), StringTable.Row30Key(), StringTable.Row31Key(), StringTable.Row32Key(), StringTable.Row33Key(), StringTable.Row34Key(),
        StringTable.Row21Key(),
    };
    /// <summary>The row subset shown in MPR mode.</summary>
    private static readonly HashSet<string> MprNames = new()
    {
        StringTable.Row09Key(), StringTable.Row02Key(), StringTable.Row11Key(), StringTable.Row37Key(), StringTable.Row21Key(),
        StringTable.Row22Key(), StringTable.Row23Key(), StringTable.Row24Key(), StringTable.Row38Key(), StringTable.Row44Key(),
        StringTable.Row14Key(), StringTable.Row15Key(),
        StringTable.Row47Key(), StringTable.Row48Key(), StringTable.Row49Key(), StringTable.Row50Key(), StringTable.Row51Key(), StringTable.Row52Key(), StringTable.Row53Key(), StringTable.Row54Key(), StringTable.Row55Key(), StringTable.Row56Key(),
        StringTable.Row16Key(), StringTable.Row26Key(), StringTable.Row30Key(), StringTable.Row25Key(), StringTable.Row31Key(),
    };

    /// <summary>Binding table entry: property name and its text box.</summary>
    private readonly Dictionary<string, TextBox> _boxes = new();
    /// <summary>
    /// The caller's settings object, changed in place only by OnOk and then saved through its own
    /// Save method.
    /// </summary>
    private readonly KeyBindingSettings _settings;
    /// <summary>
    /// The key field that currently has keyboard focus; the focus handlers in BuildRows set and
    /// clear it.
    /// </summary>
    private TextBox _active;
    /// <summary>
    /// Mode string compared with RegistKind and MprKind; any other value is a third mode that skips
    /// the row-name filters in BuildRows.
    /// </summary>
    private readonly string _kind;
    /// <summary>
    /// Holds both side menu lists; loaded once when the window is created and saved only from OnOk.
    /// </summary>
    private LayoutSettings _menus = LayoutSettings.Load();
    /// <summary>
    /// Working list for the side menu editor; the constructor replaces it with a copy of the list
    /// for the current mode.
    /// </summary>
    private List<ViewerMenuItem> _tabs = new();
    public MprSettingsWindow(KeyBindingSettings setup, string kind = "Mpr")
    {
        InitializeComponent();
        _settings = setup; _kind = kind;
        // Register and MPR kinds each get their own title pair; every other kind falls through to
        // the default title.
        Title = kind == StringTable.RegistKind() ? Localizer.Choose(StringTable.RegistTitle(), StringTable.RegistTitleAlt()) : kind == StringTable.MprKind() ? Localizer.Choose(StringTable.MprTitle(), StringTable.MprTitleAlt()) : Localizer.Choose(StringTable.DefaultTitle(), StringTable.DefaultTitleAlt());

        // Must run after InitializeComponent, which creates fieldsPanel, and after _kind is set,
        // because the row filters read it.
        BuildRows();

        // The count check stops an out-of-range index when the tab control holds fewer than two
        // tabs.
        if (_kind == StringTable.MprKind() && settingsTabs.Items.Count > 1)
            ((TabItem)settingsTabs.Items[1]).Visibility = Visibility.Collapsed;

        // ToList makes a separate list, so reordering, inserting and removing change only this
        // copy until OnOk assigns it back. Register kind edits the Regist list; every other kind,
        // MPR included, starts from the Mpr list.
        _tabs = (_kind == StringTable.RegistKind() ? _menus.Regist : _menus.Mpr).ToList();
        LayoutSettings.BindListBox(itemList, _tabs);

        if (_kind == StringTable.MprKind())
        {
            registTab.Visibility = Visibility.Collapsed;
            mprTab.Visibility = Visibility.Visible;
            // The comparison ignores case. Any other stored value, including null, gives false and
            // selects the off radio.
            bool on = string.Equals(_settings.VolumeRotateMode, StringTable.RotateModeOn(), StringComparison.OrdinalIgnoreCase);
            rotateOnRadio.IsChecked = on; rotateOffRadio.IsChecked = !on;
        }
        else
        {
            (string name, string label)[] cols = _kind == StringTable.RegistKind()
                ? new[]
                {
                    (StringTable.OptionName1(), Localizer.Choose(StringTable.OptionLabel1(), StringTable.OptionName1())),
                    (StringTable.OptionName3(), StringTable.OptionLabel3()),
                }
                : new[]
                {
                    (StringTable.OptionName1(), Localizer.Choose(StringTable.OptionLabel1(), StringTable.OptionName1())),
                    (StringTable.OptionName2(), Localizer.Choose(StringTable.OptionLabel2(), StringTable.OptionName2())),
                    (StringTable.OptionName3(), StringTable.OptionLabel3()),
                    (StringTable.OptionName4(), Localizer.Choose(StringTable.OptionLabel4(), StringTable.OptionName4())),
                    (StringTable.OptionName5(), Localizer.Choose(StringTable.OptionLabel5(), StringTable.OptionName5())),
                };
            // Created only outside MPR mode, so _modeEditor stays null in MPR mode and the
            // null-conditional call in OnOk skips it. Register mode edits two options; the other
            // modes edit five.
            _modeEditor = new ColorOptionsView(cols, false);
            _modeEditor.BuildPanel(settingsHost);
        }
    }

    /// <summary>
    /// Rebuilds every key row from Rows for the current mode. Clearing the panel and the map first
    /// lets it run again without duplicating rows.
    /// </summary>
    private void BuildRows()
    {
        fieldsPanel.Children.Clear();
        _boxes.Clear();
        // Each row name must match a property of KeyBindingSettings; rows without a matching
        // property are skipped further down.
        var t = typeof(KeyBindingSettings);

        // Rows order is display order, so rows appear in table order after filtering.
        foreach ((string name, string label) in Rows)
        {
            if (_kind == StringTable.MprKind() && !MprNames.Contains(name)) continue;
            if (_kind == StringTable.RegistKind() && !RegistNames.Contains(name)) continue;
            // Row14Key and Row15Key appear twice in Rows with different labels. This check keeps
            // the entry whose label has an MPR prefix in MPR mode, and the entry without one in
            // the other modes. For example, in MPR mode an entry without the prefix gives
            // IsMprLabel false, which differs from true, so it is skipped.
            bool twin = name == StringTable.Row14Key() || name == StringTable.Row15Key();
            if (twin && IsMprLabel(label) != (_kind == StringTable.MprKind())) continue;
            var prop = t.GetProperty(name);
            if (prop == null) continue;

            // The label is docked left and the box is added last, so the box takes the remaining
            // space of the row.
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var left = new TextBlock
            {
                Text = label, Foreground = new SolidColorBrush(Color.FromRgb(0xcc, 0xcc, 0xcc)),
                Width = 160, VerticalAlignment = VerticalAlignment.Center,
            };
            // A null property value shows as GetString15. Tag keeps the property name. IsReadOnly
            // stops typed characters from reaching the text, so it changes only through
            // OnCaptureKey or OnDefaults.
            var box = new TextBox
            {
                Text = prop.GetValue(_settings) as string ?? StringTable.GetString15(),
                Width = 140, IsReadOnly = true, Background = new SolidColorBrush(Color.FromRgb(0x1a,0x22,0x2c)),
                Foreground = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0x3a,0x45,0x55)),
                Padding = new Thickness(6, 4, 6, 4), Tag = name,
            };
            // Highlights the focused field and records it as the capture target.
            box.GotKeyboardFocus += (_, _) =>
            {
                _active = box;
                box.Background = new SolidColorBrush(Color.FromRgb(0x2a,0x4d,0x86));
            };
            box.LostKeyboardFocus += (_, _) =>
            {
                // The check leaves _active alone when another box has already claimed it.
                if (_active == box) _active = null;
                box.Background = new SolidColorBrush(Color.FromRgb(0x1a,0x22,0x2c));
            };
            // PreviewKeyDown runs before the TextBox handles the key itself, so marking the event
            // handled there keeps the box from acting on it.
            box.PreviewKeyDown += OnCaptureKey;
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
            row.Children.Add(box);
            fieldsPanel.Children.Add(row);
            // The key is the property name; OnDefaults and OnOk look boxes up by it.
            _boxes[name] = box;
        }
    }

    /// <summary>Captures the pressed key as the field's shortcut text; Backspace or Delete clears it.</summary>
    private void OnCaptureKey(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        // Set before any other check, so every key, Tab included, is consumed while a key field
        // has focus, even when no shortcut text comes out of it.
        e.Handled = true;
        // Backspace or Delete sets the field to GetString15 instead of binding the key.
        if (e.Key is Key.Back or Key.Delete) { box.Text = StringTable.GetString15(); return; }

        string captured = ViewerPreferences.DescribeShortcut(e);
        // A null description leaves the existing binding text unchanged.
        if (captured == null) return;
        box.Text = captured;
    }

    // Color option editor shown in the Regist tab outside MPR mode.
    private ColorOptionsView _modeEditor;

    /// <summary>Resets every text box back to the built-in defaults.</summary>
    private void OnDefaults(object sender, RoutedEventArgs e)
    {
        // A fresh instance supplies the built-in values. Only boxes shown in the current mode are
        // reset, and the settings stay unchanged until OK.
        var defaults = new KeyBindingSettings();
        // For the twin names, both Rows entries find the same box and write the same default into
        // it.
        foreach (var pair in Rows)
            if (typeof(KeyBindingSettings).GetProperty(pair.name) is { } prop && _boxes.TryGetValue(pair.name, out var box))
                box.Text = prop.GetValue(defaults) as string ?? StringTable.GetString15();
    }

    /// <summary>Writes the boxes back to the settings, saves them, and closes.</summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        // Every box shown in this mode is written back by property name. Text is trimmed, and a
        // null text falls back to GetString15.
        var t = typeof(KeyBindingSettings);
        foreach (KeyValuePair<string, TextBox> pair in _boxes)
        { pair.Deconstruct(out var name, out var box); t.GetProperty(name)?.SetValue(_settings, box.Text?.Trim() ?? StringTable.GetString15()); }
        // The rotate mode is written only in MPR mode, where the radios are visible.
        if (_kind == StringTable.MprKind())
            _settings.VolumeRotateMode = rotateOnRadio.IsChecked.GetValueOrDefault() ? StringTable.RotateModeOn() : StringTable.RotateModeOff();
        // Key bindings are saved before the color options are applied and before the menu layout
        // is saved.
        _settings.Save();
        _modeEditor?.ApplyChanges();

        // Side menu edits are stored only outside MPR mode. Register kind writes the Regist list;
        // any other non-MPR kind writes the Mpr list.
        if (_kind != StringTable.MprKind())
        {
            if (_kind == StringTable.RegistKind()) _menus.Regist = _tabs;
            else                                   _menus.Mpr = _tabs;
            _menus.Save();
        }

        // DialogResult true lets a ShowDialog caller know the dialog ended through OK.
        DialogResult = true; Close();
    }

    // ---- side menu editor ----
    private void OnItemUp(object sender, RoutedEventArgs e)
    {
        // SelectedIndex is -1 when nothing is selected; that value goes to SwapItems unchanged.
        int i = itemList.SelectedIndex;
        LayoutSettings.SwapItems(_tabs, i, -1);
        // The list is rebound after every change so the list box matches _tabs.
        LayoutSettings.BindListBox(itemList, _tabs);
        // The selection follows the moved item one place up only when it was not already first.
        if (i > 0) itemList.SelectedIndex = i - 1;
    }
    private void OnItemDown(object sender, RoutedEventArgs e)
    {
        int i = itemList.SelectedIndex;
        LayoutSettings.SwapItems(_tabs, i, +1);
        LayoutSettings.BindListBox(itemList, _tabs);
        // The selection follows the moved item one place down only when a row was selected and it
        // was not already last.
        if (i >= 0 && i < _tabs.Count - 1) itemList.SelectedIndex = i + 1;
    }
    private void OnItemToggle(object sender, RoutedEventArgs e)
    {
        int i = itemList.SelectedIndex;
        // Needs a valid selection; items whose Id LayoutSettings.IsFixedId reports as fixed cannot
        // be hidden or shown.
        if (i < 0 || i >= _tabs.Count || LayoutSettings.IsFixedId(_tabs[i].Id)) return;
        _tabs[i].Visible = !_tabs[i].Visible;
        // Hiding appends the hidden tag to the label. Showing replaces every occurrence of that
        // tag with GetString15. For example, a label "X" becomes "X" plus the tag when hidden and
        // "X" again when shown.
        _tabs[i].Label = _tabs[i].Visible ? _tabs[i].Label.Replace(Localizer.Choose(StringTable.HiddenTag(), StringTable.HiddenTagAlt()), StringTable.GetString15()) : _tabs[i].Label + Localizer.Choose(StringTable.HiddenTag(), StringTable.HiddenTagAlt());
        LayoutSettings.BindListBox(itemList, _tabs);
        // Rebinding may reset the selection, so the toggled item is selected again.
        itemList.SelectedIndex = i;
    }
    private void OnItemAddDivider(object sender, RoutedEventArgs e)
    {
        int i = itemList.SelectedIndex;
        var divider = LayoutSettings.CreateDivider();
        // With no valid selection the divider is added at the end; otherwise it goes directly
        // after the selected item.
        if (i < 0 || i >= _tabs.Count) _tabs.Add(divider);
        else _tabs.Insert(i + 1, divider);
        LayoutSettings.BindListBox(itemList, _tabs);
    }
    private void OnItemRemoveDivider(object sender, RoutedEventArgs e)
    {
        int i = itemList.SelectedIndex;
        // Only items flagged as Divider can be removed here, and only with a valid selection.
        if (i < 0 || i >= _tabs.Count || !_tabs[i].Divider) return;
        _tabs.RemoveAt(i);
        LayoutSettings.BindListBox(itemList, _tabs);
    }
    /// <summary>
    /// Closing this way skips OnOk, so no box text, rotate mode, color option or menu layout is
    /// saved.
    /// </summary>
    private void OnClose(object sender, RoutedEventArgs e) => Close();
}

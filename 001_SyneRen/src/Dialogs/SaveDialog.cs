/*
 * Builds a panel for saving and loading session slots kept in a shared folder. BuildLayout adds
 * the controls, resolves the folder once into the folder field and starts the first slot scan. The
 * save and load handlers both read that field and the combo box, and they push slow file work onto
 * background threads with Task.Run. The UI updates happen after each await, back on the calling
 * thread. Saving refreshes the slot list so the new slot gets selected, and loading ends by either
 * restarting the application or closing the owner window.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Imaging;
using Resources;

namespace Dialogs;

/// <summary>
/// 保存/读取会话的 UI 小面板。
/// 保存：命名自己给，存到共享目录。
/// 读取：从列表选择会话并导入。
/// </summary>
internal sealed class SaveDialog
{
    private readonly Window owner;
    /// <summary>
    /// Runs on the UI thread just before a save is written; any exception it throws is swallowed,
    /// so a failure here never blocks the save.
    /// </summary>
    private readonly Action beforeSave;
    private readonly TextBox nameBox;
    private readonly ComboBox slotCombo;
    private readonly TextBlock statusText;
    /// <summary>
    /// Assigned only in BuildLayout, and only when a folder exists; RefreshSlotsAsync depends on it
    /// being set first.
    /// </summary>
    private Button loadButton;
    /// <summary>
    /// Stays null until BuildLayout runs, and remains null when SlotStore finds no folder; in that
    /// case no save or load controls are ever created.
    /// </summary>
    private string? folder;

    public SaveDialog(Window ownerWindow, Action beforeSaveAction)
    {
        nameBox = ControlFactory.CreateTextBox();
        slotCombo = new ComboBox { MinWidth = 260, Margin = new Thickness(0, 0, 8, 0), VerticalContentAlignment = VerticalAlignment.Center };
        statusText = ControlFactory.CreateNoteText(StringTable.GetString15());
        owner = ownerWindow;
        beforeSave = beforeSaveAction;
    }

    /// <summary>
    /// The note text picks one of two suffixes depending on Session.SignedIn, so it reflects the
    /// sign-in state at the moment the layout is built.
    /// </summary>
    public void BuildLayout(Panel p)
    {
        p.Children.Add(ControlFactory.CreateSectionTitle(Localizer.Choose(
            StringTable.GetString1357(), StringTable.GetString1358())));
        p.Children.Add(ControlFactory.CreateNoteText(Localizer.Choose(
            StringTable.GetString1359() + (Session.SignedIn ? StringTable.GetString1361() : StringTable.GetString1360()), StringTable.GetString1362() + (Session.SignedIn ? StringTable.GetString1364() : StringTable.GetString1363()))));

        folder = SlotStore.GetFolder();
        // With no folder, the panel shows only the titles and a note, and the method returns
        // before any handler is wired or any scan is started.
        if (folder == null)
        {
            p.Children.Add(ControlFactory.CreateNoteText(Localizer.Choose(
                StringTable.GetString1365(), StringTable.GetString1366())));
            return;
        }

        p.Children.Add(ControlFactory.CreateHeader(Localizer.Choose(
            StringTable.GetString1367(), StringTable.GetString1368())));

        // 保存区：命名 + 保存按钮
        var savePanel = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var saveBtn = ControlFactory.CreateButton(Localizer.Choose(
            StringTable.GetString1369(), StringTable.GetString1370()), true);
        saveBtn.Margin = new Thickness(8, 0, 0, 0);
        saveBtn.Click += OnSaveClick;
        DockPanel.SetDock(saveBtn, Dock.Right);
        savePanel.Children.Add(saveBtn);
        // Pre-filling the default name also shapes the first refresh, because RefreshSlotsAsync
        // falls back to a slot whose name matches this box.
        nameBox.Text = SlotStore.DefaultName;
        savePanel.Children.Add(nameBox);
        p.Children.Add(savePanel);

        p.Children.Add(ControlFactory.CreateHeader(Localizer.Choose(
            StringTable.GetString1371(), StringTable.GetString1372())));

        // 会话列表 + 读取按钮
        var panel = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        loadButton = ControlFactory.CreateButton(Localizer.Choose(
            StringTable.GetString1373(), StringTable.GetString1372()), false);
        loadButton.Margin = new Thickness(8, 0, 0, 0);
        loadButton.Click += OnLoadClick;
        DockPanel.SetDock(loadButton, Dock.Right);
        panel.Children.Add(loadButton);
        slotCombo.Margin = new Thickness(0);
        if (Application.Current.TryFindResource(StringTable.GetString1374()) is Style st)
            slotCombo.Style = st;
        panel.Children.Add(slotCombo);
        p.Children.Add(panel);

        p.Children.Add(statusText);

        // Fire-and-forget: RefreshSlotsAsync catches its own exceptions and shows them in
        // statusText, so nothing is awaited here.
        _ = RefreshSlotsAsync();
    }

    // 读取选中的会话：确认后导入，再决定重启或关闭。
    private async void OnLoadClick(object sender, RoutedEventArgs e)
    {
        // The slot object travels in the item's Tag, where RefreshSlotsAsync stores it; an empty
        // selection does nothing.
        var item = slotCombo.SelectedItem as ComboBoxItem;
        var slot = item?.Tag as SaveSlot;
        if (slot == null)
            return;

        var accountText = Session.SignedIn
            ? Localizer.Choose(
                StringTable.GetString3992() + Session.CurrentId + StringTable.GetString153(),
                StringTable.GetString3993() + Session.CurrentId + StringTable.GetString153())
            : Localizer.Choose(
                StringTable.GetString3990(), StringTable.GetString3991());

        if (MessageBox.Show(owner,
                Localizer.Choose(
                StringTable.GetString1739() + slot.Name + StringTable.GetString3994() + slot.Computer + StringTable.GetString639() + slot.SavedAt.ToString(StringTable.GetString1920()) + StringTable.GetString3995() + accountText + StringTable.GetString3996(),
                StringTable.GetString3997() + slot.Name + StringTable.GetString3998() + slot.Computer + StringTable.GetString639() + slot.SavedAt.ToString(StringTable.GetString1920()) + StringTable.GetString3999() + accountText + StringTable.GetString4000()),
                owner.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        statusText.Text = Localizer.Choose(
            StringTable.GetString4001(), StringTable.GetString4002());

        // 导入放到后台线程；失败时只提示，不继续。
        (int offered, int skipped) summary;
        try
        {
            // Copying the path on the UI thread means the background import reads a fixed value
            // and never touches the control.
            var path = slot.Path;
            summary = await Task.Run(() => SlotStore.Import(path));
        }
        catch (Exception ex)
        {
            statusText.Text = Localizer.Choose(
                StringTable.GetString4003(), StringTable.GetString4004()) + ex.Message;
            return;
        }

        var importMsg = Localizer.Choose(
            StringTable.GetString4005() + summary.offered + StringTable.GetString4006() + summary.skipped + StringTable.GetString4007(),
            StringTable.GetString4008() + summary.offered + StringTable.GetString4009() + summary.skipped + StringTable.GetString4010());
        // The summary is shown first, then OK restarts the application and Cancel closes the owner
        // window; the panel is left open in neither case.
        if (MessageBox.Show(owner, importMsg, owner.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
        {
            ControlFactory.RestartApplication();
        }
        else
        {
            owner.Close();
        }
    }

    private async Task RefreshSlotsAsync(string? select = null)
    {
        statusText.Text = Localizer.Choose(
            StringTable.GetString4011(), StringTable.GetString4012());
        // The button stays disabled while scanning; if the scan throws, the catch leaves it
        // disabled.
        loadButton.IsEnabled = false;

        // 扫描会话目录可能很慢；放到后台线程，不卡 UI。
        try
        {
            var folderPath = folder;
            var list = await Task.Run(() => SlotStore.ListSlots(folderPath));

            // The list is cleared only after ListSlots succeeds, so a failed scan keeps the
            // previous items visible.
            slotCombo.Items.Clear();
            foreach (var slot in list)
            {
                var item = new ComboBoxItem();
                item.Content = slot.Name + StringTable.GetString181() + slot.Computer + StringTable.GetString181() + slot.SavedAt.ToString(StringTable.GetString1920());
                item.Tag = slot;
                _ = slotCombo.Items.Add(item);
            }

            if (slotCombo.Items.Count > 0)
            {
                // The selection is chosen in order: the slot whose Path equals select, then one
                // whose Name matches the trimmed name box ignoring case, then the first item. For
                // example, after saving "Test" the saved path wins even if an older "test" slot
                // exists.
                slotCombo.SelectedItem = slotCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => ((SaveSlot?)x.Tag)?.Path == select)
                    ?? slotCombo.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(((SaveSlot?)x.Tag)?.Name, nameBox.Text.Trim(), StringComparison.OrdinalIgnoreCase))
                    ?? slotCombo.Items[0];
            }
            loadButton.IsEnabled = slotCombo.Items.Count > 0;
            statusText.Text = slotCombo.Items.Count > 0 ? StringTable.GetString15() : Localizer.Choose(
                StringTable.GetString4013(), StringTable.GetString4014());
        }
        catch (Exception ex)
        {
            statusText.Text = Localizer.Choose(
                StringTable.GetString4015(), StringTable.GetString4016()) + ex.Message;
        }
    }

    // 按给定名称保存会话文件；同名文件存在时先确认覆盖，保存后刷新列表。
    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        var name = nameBox.Text.Trim();
        // Validity is judged on the sanitized form, so a name made only of characters that
        // sanitizing removes is rejected.
        if (SlotStore.SanitizeName(name).Length == 0)
        {
            MessageBox.Show(owner, Localizer.Choose(
                StringTable.GetString4017(), StringTable.GetString4018()),
                owner.Title, MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var folderPath = folder;
        // The overwrite prompt appears only when the target file already exists; cancelling it
        // stops the save before beforeSave runs.
        if (File.Exists(SlotStore.GetFilePath(folderPath, name)) && MessageBox.Show(owner,
                Localizer.Choose(
                StringTable.GetString4019() + name + StringTable.GetString4020(),
                StringTable.GetString1739() + name + StringTable.GetString4021()),
                owner.Title, MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        try
        {
            beforeSave();
        }
        catch
        {
        }

        // This status text covers the wait; the success message is set only after the refresh,
        // because RefreshSlotsAsync overwrites statusText itself.
        statusText.Text = Localizer.Choose(
            StringTable.GetString4022(), StringTable.GetString4023());

        // 写会话文件可能较慢：后台线程做，避免 WPF 卡成灰色窗口。
        try
        {
            var savedPath = await Task.Run(() => SlotStore.Save(folderPath, name));
            // Passing savedPath makes the refreshed list select the slot that was just written.
            await RefreshSlotsAsync(savedPath);
            statusText.Text = Localizer.Choose(
                StringTable.GetString1739() + name + StringTable.GetString4024(), StringTable.GetString4025() + name + StringTable.GetString4026());
        }
        catch (Exception ex)
        {
            // Errors from saving land here, and so does any exception escaping the refresh,
            // because both awaits share this try.
            statusText.Text = Localizer.Choose(
                StringTable.GetString4027(), StringTable.GetString2673()) + ex.Message;
        }
    }
}

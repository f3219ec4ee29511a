/*
 * Edits an AppSettings object in place. The constructor fills the text boxes and a PACS sync box
 * from it, and ValidateInput writes the edited values back into that same object, which Result
 * returns. Validation runs in steps: the poll interval must parse and fall within range, and each
 * non-empty shared folder that does not exist needs the user's OK before it is kept. Each folder
 * row pairs a text box with a browse button that opens a folder picker.
 * PacsSaveStore.ForcePacsSave locks the sync choice both in the view and when saving.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dialogs;
using Imaging;
using SyneRen;
using Resources;

namespace Preferences
{
    /// <summary>設定視窗。<see cref="Result"/> 是確定後更新的同一個物件。</summary>
    internal sealed partial class GeneralSettingsDialog : DialogBase
    {
        private readonly AppSettings settings;
        private readonly TextBox authorBox, hospitalNameBox, hospitalPhoneBox, templateFolderBox, dataFolderBox, pollSecondsBox;
        private readonly CheckBox syncWithPacsBox;
        public AppSettings Result => settings;
        public GeneralSettingsDialog(AppSettings appSettings)
        {
            settings=appSettings;
            Title=nameof(GeneralSettingsDialog);
            TextBox Box(string text)=>new TextBox{Text=text,MinWidth=320,Padding=new(4,3,4,3)};
            authorBox=Box(appSettings.AuthorName);hospitalNameBox=Box(appSettings.HospitalName);hospitalPhoneBox=Box(appSettings.HospitalPhone);templateFolderBox=Box(appSettings.SharedTemplateFolder);dataFolderBox=Box(appSettings.SharedDataFolder);pollSecondsBox=Box(appSettings.PollSeconds.ToString());
            // A forced PACS save overrides the user's choice, so the box only shows it.
            syncWithPacsBox=new CheckBox{Content=nameof(AppSettings.SyncWithPacs),IsChecked=appSettings.SyncWithPacs||PacsSaveStore.ForcePacsSave,IsEnabled=!PacsSaveStore.ForcePacsSave,Margin=new(0,8,0,0)};
            var panel=new StackPanel();
            void Add(string label,UIElement field){panel.Children.Add(new TextBlock{Text=label,Margin=new(0,8,0,2)});panel.Children.Add(field);}
            Add(nameof(AppSettings.AuthorName),authorBox);Add(nameof(AppSettings.HospitalName),hospitalNameBox);Add(nameof(AppSettings.HospitalPhone),hospitalPhoneBox);
            Add(nameof(AppSettings.SharedTemplateFolder),CreateFolderRow(templateFolderBox,nameof(AppSettings.SharedTemplateFolder)));
            Add(nameof(AppSettings.SharedDataFolder),CreateFolderRow(dataFolderBox,nameof(AppSettings.SharedDataFolder)));
            Add(nameof(AppSettings.PollSeconds),pollSecondsBox);
            panel.Children.Add(syncWithPacsBox);
            SetBody(panel);
        }
        private DockPanel CreateFolderRow(TextBox pathBox, string dialogTitle)
        {
            var browseButton=new Button{Content=Localizer.Choose(StringTable.qvc(),StringTable.qvd()),Margin=new(6,0,0,0),Padding=new(10,4,10,4)};
            ApplyStyle(browseButton,StringTable.GetString111());
            // The picker opens at the typed path only when that text is not blank, and the text is
            // replaced only when the picker returns true.
            browseButton.Click+=(c,e)=>{OpenFolderDialog picker=new(){Title=dialogTitle};if(!string.IsNullOrWhiteSpace(pathBox.Text))picker.InitialDirectory=pathBox.Text;if(picker.ShowDialog(this)==true)pathBox.Text=picker.FolderName;};
            DockPanel.SetDock(browseButton,Dock.Right);
            // browseButton is docked right, and pathBox, as the last child, fills the rest of the
            // row.
            return new(){Children={browseButton,pathBox}};
        }
        protected override bool ValidateInput()
        {
            // The accepted range is 5 to 600 inclusive after trimming: " 30 " passes, while "4",
            // "601" and non-numbers are refused.
            if(!int.TryParse(pollSecondsBox.Text.Trim(),out int pollSeconds)|| pollSeconds < 5||pollSeconds>600){MessageBox.Show(this,Localizer.Choose(StringTable.qve(),StringTable.qvf()),Title,MessageBoxButton.OK,MessageBoxImage.Information);return false;}
            // A missing folder is not an error in itself: choosing OK keeps the path as typed, and
            // only Cancel stops the save.
            string templateFolder=templateFolderBox.Text.Trim();if(templateFolder.Length>0&&!System.IO.Directory.Exists(templateFolder)&&MessageBox.Show(this,Localizer.Choose(StringTable.qvg(),StringTable.qvh()) + templateFolder,Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return false;
            // An empty author name falls back to the current user's name from
            // Environment.UserName.
            settings.AuthorName=authorBox.Text.Trim().Length>0?authorBox.Text.Trim():Environment.UserName;settings.HospitalName=hospitalNameBox.Text.Trim();settings.HospitalPhone=hospitalPhoneBox.Text.Trim();settings.SharedTemplateFolder=templateFolder;
            string dataFolder=dataFolderBox.Text.Trim();if(dataFolder.Length>0&&!System.IO.Directory.Exists(dataFolder)&&MessageBox.Show(this,Localizer.Choose(StringTable.qvi(),StringTable.qvj()) + dataFolder,Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return false;
            settings.SharedDataFolder=dataFolder;
            // When PACS saving is forced, the stored SyncWithPacs keeps its old value, even though
            // the box shows it checked.
            if(!PacsSaveStore.ForcePacsSave)settings.SyncWithPacs=syncWithPacsBox.IsChecked==true;
            settings.PollSeconds=pollSeconds;
            return true;
        }
    }
}

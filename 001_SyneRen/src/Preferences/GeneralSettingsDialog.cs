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
        private readonly AppSettings eqp;
        private readonly TextBox eqq, eqr, eqs, eqt, equ, eqw;
        private readonly CheckBox eqv;
        public AppSettings Result => eqp;
        public GeneralSettingsDialog(AppSettings a)
        {
            eqp=a;
            Title=nameof(GeneralSettingsDialog);
            TextBox Box(string text)=>new TextBox{Text=text,MinWidth=320,Padding=new(4,3,4,3)};
            eqq=Box(a.AuthorName);eqr=Box(a.HospitalName);eqs=Box(a.HospitalPhone);eqt=Box(a.SharedTemplateFolder);equ=Box(a.SharedDataFolder);eqw=Box(a.PollSeconds.ToString());
            // A forced PACS save overrides the user's choice, so the box only shows it.
            eqv=new CheckBox{Content=nameof(AppSettings.SyncWithPacs),IsChecked=a.SyncWithPacs||PacsSaveStore.ForcePacsSave,IsEnabled=!PacsSaveStore.ForcePacsSave,Margin=new(0,8,0,0)};
            var p=new StackPanel();
            void Add(string label,UIElement field){p.Children.Add(new TextBlock{Text=label,Margin=new(0,8,0,2)});p.Children.Add(field);}
            Add(nameof(AppSettings.AuthorName),eqq);Add(nameof(AppSettings.HospitalName),eqr);Add(nameof(AppSettings.HospitalPhone),eqs);
            Add(nameof(AppSettings.SharedTemplateFolder),CreateFolderRow(eqt,nameof(AppSettings.SharedTemplateFolder)));
            Add(nameof(AppSettings.SharedDataFolder),CreateFolderRow(equ,nameof(AppSettings.SharedDataFolder)));
            Add(nameof(AppSettings.PollSeconds),eqw);
            p.Children.Add(eqv);
            SetBody(p);
        }
        private DockPanel CreateFolderRow(TextBox a, string b)
        {
            var d=new Button{Content=Localizer.Choose(StringTable.qvc(),StringTable.qvd()),Margin=new(6,0,0,0),Padding=new(10,4,10,4)};
            ApplyStyle(d,StringTable.GetString111());
            d.Click+=(c,e)=>{OpenFolderDialog x=new(){Title=b};if(!string.IsNullOrWhiteSpace(a.Text))x.InitialDirectory=a.Text;if(x.ShowDialog(this)==true)a.Text=x.FolderName;};
            DockPanel.SetDock(d,Dock.Right);
            return new(){Children={d,a}};
        }
        protected override bool ValidateInput()
        {
            // The poll interval must parse as a whole number from 5 to 600; anything else shows a
            // notice and keeps the dialog open, before any setting is written.
            if(!int.TryParse(eqw.Text.Trim(),out int b)|| b < 5||b>600){MessageBox.Show(this,Localizer.Choose(StringTable.qve(),StringTable.qvf()),Title,MessageBoxButton.OK,MessageBoxImage.Information);return false;}
            // An empty folder is accepted; a non-empty path that does not exist must be confirmed
            // with OK, otherwise nothing more is saved.
            string a=eqt.Text.Trim();if(a.Length>0&&!System.IO.Directory.Exists(a)&&MessageBox.Show(this,Localizer.Choose(StringTable.qvg(),StringTable.qvh()) + a,Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return false;
            // A blank author falls back to the Windows user name. These fields are written to the
            // shared settings object before the second folder check, so a cancel there still
            // leaves them changed.
            eqp.AuthorName=eqq.Text.Trim().Length>0?eqq.Text.Trim():Environment.UserName;eqp.HospitalName=eqr.Text.Trim();eqp.HospitalPhone=eqs.Text.Trim();eqp.SharedTemplateFolder=a;
            string c=equ.Text.Trim();if(c.Length>0&&!System.IO.Directory.Exists(c)&&MessageBox.Show(this,Localizer.Choose(StringTable.qvi(),StringTable.qvj()) + c,Title,MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return false;
            eqp.SharedDataFolder=c;
            // While PACS saving is forced, the sync flag is left as it was and the checkbox is
            // ignored.
            if(!PacsSaveStore.ForcePacsSave)eqp.SyncWithPacs=eqv.IsChecked==true;
            eqp.PollSeconds=b;
            return true;
        }
    }
}

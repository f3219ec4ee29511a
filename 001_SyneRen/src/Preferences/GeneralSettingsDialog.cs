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
        public AppSettings Result => eqp;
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

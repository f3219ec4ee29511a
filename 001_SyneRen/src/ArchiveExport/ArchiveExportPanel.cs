using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Dialogs;
using SyneRen.Services;
using Resources;

namespace ArchiveExport
{
    /// <summary>封存匯出選項對話框。</summary>
    internal sealed partial class ArchiveExportPanel : DialogBase
    {
        /// <summary>What is exported: the current series, the current study or every loaded study.</summary>
        public enum Scope { Series, Study, All }
        private readonly RadioButton fql=new(){Content=nameof(Scope.Series)};
        private readonly RadioButton fqm=new(){Content=nameof(Scope.Study),IsChecked=true};
        private readonly RadioButton fqn=new();
        private readonly CheckBox fqq=new(){Content=nameof(Password)};
        private readonly PasswordBox fqr=new(){IsEnabled=false};
        private readonly PasswordBox fqs=new(){IsEnabled=false};
        private readonly CheckBox fqt=new(){Content=nameof(HidePatient)};
        private readonly CheckBox fqp=new(){Content=nameof(Compact)};
        private readonly TextBlock fqu=CreateWrappedText(StringTable.GetString15());
        /// <summary>The series scope needs a selected series, and all studies more than one study.</summary>
        public ArchiveExportPanel(int studyCount,bool hasSeries)
        {
            Title=nameof(ArchiveExportPanel);
            fql.IsEnabled=hasSeries;
            fqn.Content=$"{nameof(Scope.All)} ({studyCount})";
            fqn.IsEnabled=studyCount>1;
            fqq.Checked+=OnPasswordChecked;fqq.Checked+=FocusPassword;fqq.Unchecked+=OnPasswordUnchecked;
            SetBody(new StackPanel{Width=320,Children={fql,fqm,fqn,new Separator(),fqq,fqr,fqs,fqu,new Separator(),fqt,fqp}});
        }
        /// <summary>使用者選定的匯出範圍（目前序列／整個檢查／全部檢查）。</summary>
        public Scope Range =>
            fql.IsChecked==true?Scope.Series:
            fqn.IsChecked==true?Scope.All:Scope.Study;
        /// <summary>加密保護時的密碼；未勾選加密則為 null。</summary>
        public string Password=>fqq.IsChecked==true?fqr.Password:null;
        /// <summary>是否隱藏病患個資欄位後再匯出。</summary>
        public bool HidePatient=>fqt.IsChecked==true;
        /// <summary>是否使用精簡格式。</summary>
        public bool Compact=>fqp.IsChecked==true;
        private static TextBlock CreateWrappedText(string a)=>new TextBlock{Text=a,TextWrapping=TextWrapping.Wrap};
        protected override bool ValidateInput(){
            if(fqq.IsChecked!=true)return true;
            // Only checked when encryption is on; the password needs at least 4 characters and
            // must match the confirmation, and the error is shown inline rather than in a message
            // box.
            if(fqr.Password.Length<4){fqu.Text=Localizer.Choose(StringTable.qzj(),StringTable.qzk());return false;}
            if(fqr.Password!=fqs.Password){fqu.Text=Localizer.Choose(StringTable.qzl(),StringTable.qzm());return false;}
            return true;
        }
        /// <summary>
        /// Both password boxes follow the encryption checkbox so a password cannot be typed while
        /// encryption is off.
        /// </summary>
        private void OnPasswordChecked(object a,RoutedEventArgs b)=>fqr.IsEnabled=fqs.IsEnabled=true;
        private void OnPasswordUnchecked(object a,RoutedEventArgs b)=>fqr.IsEnabled=fqs.IsEnabled=false;
        private void FocusPassword(object a,RoutedEventArgs b)=>fqr.Focus();
    }
}

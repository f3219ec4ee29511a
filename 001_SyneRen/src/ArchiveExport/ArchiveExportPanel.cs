/*
 * Collects archive export choices: a scope picked from three radio buttons, an optional password
 * typed twice, and two flags for hiding patient fields and using a compact format. The constructor
 * disables the scopes the caller reports as unavailable. It wires the password check box so the
 * two password boxes are enabled only while it is checked. Range, Password, HidePatient and
 * Compact are computed from the controls each time they are read. ValidateInput checks the
 * password only when protection is on, and when it refuses it writes the reason into errorText.
 */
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
        /// <summary>
        /// The three scope buttons have no GroupName but share one StackPanel parent, so WPF makes
        /// them mutually exclusive; Study starts checked and is also what Range returns when
        /// neither other button is checked.
        /// </summary>
        private readonly RadioButton seriesButton=new(){Content=nameof(Scope.Series)};
        private readonly RadioButton studyButton=new(){Content=nameof(Scope.Study),IsChecked=true};
        private readonly RadioButton allStudiesButton=new();
        private readonly CheckBox passwordCheckBox=new(){Content=nameof(Password)};
        private readonly PasswordBox passwordBox=new(){IsEnabled=false};
        private readonly PasswordBox confirmPasswordBox=new(){IsEnabled=false};
        private readonly CheckBox hidePatientBox=new(){Content=nameof(HidePatient)};
        private readonly CheckBox compactBox=new(){Content=nameof(Compact)};
        private readonly TextBlock errorText=CreateWrappedText(StringTable.GetString15());
        /// <summary>The series scope needs a selected series, and all studies more than one study.</summary>
        public ArchiveExportPanel(int studyCount,bool hasSeries)
        {
            Title=nameof(ArchiveExportPanel);
            seriesButton.IsEnabled=hasSeries;
            allStudiesButton.Content=$"{nameof(Scope.All)} ({studyCount})";
            // With one study, e.g. studyCount 1, the button reads "All (1)" and stays disabled.
            allStudiesButton.IsEnabled=studyCount>1;
            // Checked handlers run in subscription order, so both boxes are enabled before
            // FocusPassword runs; WPF does not give focus to a disabled control.
            passwordCheckBox.Checked+=OnPasswordChecked;passwordCheckBox.Checked+=FocusPassword;passwordCheckBox.Unchecked+=OnPasswordUnchecked;
            SetBody(new StackPanel{Width=320,Children={seriesButton,studyButton,allStudiesButton,new Separator(),passwordCheckBox,passwordBox,confirmPasswordBox,errorText,new Separator(),hidePatientBox,compactBox}});
        }
        /// <summary>使用者選定的匯出範圍（目前序列／整個檢查／全部檢查）。</summary>
        public Scope Range =>
            seriesButton.IsChecked==true?Scope.Series:
            allStudiesButton.IsChecked==true?Scope.All:Scope.Study;
        /// <summary>加密保護時的密碼；未勾選加密則為 null。</summary>
        public string Password=>passwordCheckBox.IsChecked==true?passwordBox.Password:null;
        /// <summary>是否隱藏病患個資欄位後再匯出。</summary>
        public bool HidePatient=>hidePatientBox.IsChecked==true;
        /// <summary>是否使用精簡格式。</summary>
        public bool Compact=>compactBox.IsChecked==true;
        private static TextBlock CreateWrappedText(string text)=>new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap};
        protected override bool ValidateInput(){
            if(passwordCheckBox.IsChecked!=true)return true;
            // Minimum length is four characters: "abc" is refused here, while "abcd" goes on to
            // the comparison with the confirmation box.
            if(passwordBox.Password.Length<4){errorText.Text=Localizer.Choose(StringTable.qzj(),StringTable.qzk());return false;}
            if(passwordBox.Password!=confirmPasswordBox.Password){errorText.Text=Localizer.Choose(StringTable.qzl(),StringTable.qzm());return false;}
            return true;
        }
        private void OnPasswordChecked(object sender,RoutedEventArgs e)=>passwordBox.IsEnabled=confirmPasswordBox.IsEnabled=true;
        private void OnPasswordUnchecked(object sender,RoutedEventArgs e)=>passwordBox.IsEnabled=confirmPasswordBox.IsEnabled=false;
        private void FocusPassword(object sender,RoutedEventArgs e)=>passwordBox.Focus();
    }
}

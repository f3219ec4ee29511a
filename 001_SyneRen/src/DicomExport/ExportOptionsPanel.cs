/*
 * Shows folder-export options and exposes them as properties that are read from the controls each
 * time. The options are whether to include all studies, write a DICOMDIR index, de-identify, skip
 * suspected burned-in images, and which transfer syntax to use. The skip box can be changed only
 * while de-identify is checked, through the two Deidentify handlers. No combination is invalid, so
 * ValidateInput accepts every time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Dialogs;
using SyneRen;
using SyneRen.Services;

namespace DicomExport
{
    /// <summary>多檔匯出為資料夾的選項視窗。</summary>
    internal sealed partial class ExportOptionsPanel : DialogBase
    {
        private readonly CheckBox allStudiesBox = new();
        private readonly CheckBox dicomDirBox = new() { Content = nameof(MakeDicomDir), IsChecked = true };
        private readonly CheckBox deidentifyBox = new() { Content = nameof(Deidentify) };
        /// <summary>
        /// Starts checked but disabled; SkipBurnedIn reads the box whether or not it is enabled, so
        /// it reports true while Deidentify is false unless the user cleared it earlier.
        /// </summary>
        private readonly CheckBox skipBurnedInBox = new() { Content = nameof(SkipBurnedIn), IsChecked = true, IsEnabled = false, Margin = new Thickness(16, 0, 0, 0) };
        /// <summary>
        /// The shared GroupName makes the three syntax buttons exclusive, with Original checked by
        /// default.
        /// </summary>
        private readonly RadioButton originalSyntaxButton = new() { Content = nameof(DicomExportSyntax.Original), GroupName = nameof(Syntax), IsChecked = true };
        private readonly RadioButton uncompressedButton = new() { Content = nameof(DicomExportSyntax.Uncompressed), GroupName = nameof(Syntax) };
        private readonly RadioButton losslessJpegButton = new() { Content = nameof(DicomExportSyntax.LosslessJpeg), GroupName = nameof(Syntax) };
        /// <summary>All studies can be chosen only when more than one is loaded.</summary>
        public ExportOptionsPanel(int studyCount)
        {
            Title = nameof(ExportOptionsPanel);
            allStudiesBox.Content = $"{nameof(AllStudies)} ({studyCount})";
            // With studyCount 1 the box reads "AllStudies (1)" and stays unchecked and disabled,
            // so AllStudies is false.
            allStudiesBox.IsEnabled = studyCount > 1;
            deidentifyBox.Checked += OnDeidentifyChecked;
            deidentifyBox.Unchecked += OnDeidentifyUnchecked;
            SetBody(new StackPanel { Width = 320, Children = { allStudiesBox, new Separator(), dicomDirBox, deidentifyBox, skipBurnedInBox, new Separator(), originalSyntaxButton, uncompressedButton, losslessJpegButton } });
        }
        /// <summary>true = 全檢查；false = 僅目前序列。</summary>
        public bool AllStudies => allStudiesBox.IsChecked == true;
        /// <summary>匯出時是否去識別化。</summary>
        public bool Deidentify => deidentifyBox.IsChecked == true;
        /// <summary>去識別化時是否跳過疑似燒入標記的影像。</summary>
        public bool SkipBurnedIn => skipBurnedInBox.IsChecked == true;
        /// <summary>是否附加產生 DICOMDIR 索引。</summary>
        public bool MakeDicomDir => dicomDirBox.IsChecked == true;
        /// <summary>依目前選取回傳對應的匯出編碼設定。</summary>
        public DicomExportSyntax Syntax
        {
            get
            {
                // Buttons are tested in a fixed order, and Original is the fallback when neither
                // of the other two is checked.
                if (uncompressedButton.IsChecked == true) return DicomExportSyntax.Uncompressed;
                if (losslessJpegButton.IsChecked == true) return DicomExportSyntax.LosslessJpeg;
                return DicomExportSyntax.Original;
            }
        }
        private static TextBlock CreateWrappedText(string text) => new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap
        };
        protected override bool ValidateInput() => true;
        /// <summary>
        /// Unchecking de-identify only disables the skip box and leaves its check state as the user
        /// left it.
        /// </summary>
        private void OnDeidentifyChecked(object sender, RoutedEventArgs e) => skipBurnedInBox.IsEnabled = true;
        private void OnDeidentifyUnchecked(object sender, RoutedEventArgs e) => skipBurnedInBox.IsEnabled = false;
    }
}

using System.Windows;
using System.Windows.Controls;
using Dialogs;
using Imaging;
using SyneRen.Services;
using Resources;

namespace Preferences
{
    /// <summary>Asks the name and folder (shared or personal) of a report template to save, and whether it keeps its calculation.</summary>
    internal sealed class TemplateDialog : DialogBase
    {
        private readonly TextBox nameBox;
        private readonly RadioButton sharedChoice;
        private readonly CheckBox keepCalcBox;

        public string TemplateName => nameBox.Text.Trim();
        public TemplateScope Scope => sharedChoice.IsChecked == true ? TemplateScope.Shared : TemplateScope.Personal;
        /// <summary>False when the report has no calculation to keep.</summary>
        public bool KeepCalc => keepCalcBox.IsChecked == true;

        /// <remarks>
        /// The shared folder is preselected when the settings name one. The calculation box shows
        /// the calculation's name and is left out when there is none.
        /// </remarks>
        public TemplateDialog(AppSettings settings, string? calc, string name)
        {
            Title = Localizer.Choose(StringTable.GetString1711(), StringTable.GetString1712());
            nameBox = new TextBox { Text = name, MinWidth = 300, Padding = new Thickness(4, 3, 4, 3) };
            bool hasShared = !string.IsNullOrWhiteSpace(settings.SharedTemplateFolder);
            sharedChoice = new RadioButton { Content = Localizer.Choose(StringTable.GetString1703(), StringTable.GetString1704()), IsChecked = hasShared, Margin = new Thickness(0, 10, 0, 0) };
            var personalChoice = new RadioButton { Content = Localizer.Choose(StringTable.GetString1709(), StringTable.GetString1710()), IsChecked = !hasShared, Margin = new Thickness(0, 4, 0, 0) };
            keepCalcBox = new CheckBox { Content = calc, IsChecked = calc != null, Visibility = calc != null ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 10, 0, 0) };
            SetBody(new StackPanel { Children = { nameBox, sharedChoice, personalChoice, keepCalcBox } });
            Loaded += (_, _) => { nameBox.Focus(); nameBox.SelectAll(); };
        }

        /// <summary>A blank name keeps the dialog open.</summary>
        protected override bool ValidateInput()
        {
            if (TemplateName.Length > 0) return true;
            nameBox.Focus();
            return false;
        }
    }
}

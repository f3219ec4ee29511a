using System.Windows;
using Dialogs;
using Resources;

namespace SyneRen;

/// <summary>About box (main window): product, version, copyright and the stored licence, as the licence window shows them.</summary>
internal partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        ControlFactory.ApplyTheme(this);
        ProductNameText.Text = ProductInfo.GetProductName();
        VersionText.Text = Localizer.Choose(StringTable.GetString137(), StringTable.GetString138()) + LicenseService.GetAssemblyVersion();
        CopyrightText.Text = StringTable.GetString139();
        LicenseText.Text = LicenseManager2.DescribeLicense(LicenseManager2.LoadLicense());
    }
}

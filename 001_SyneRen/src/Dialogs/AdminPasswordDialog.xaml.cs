using System.Windows;
using Imaging;

namespace Dialogs;

/// <summary>
/// Confirms an admin action while login is off (turning forced archive saving off): true only
/// when the built-in admin account's password is entered.
/// </summary>
internal partial class AdminPasswordDialog : Window
{
    public AdminPasswordDialog()
    {
        InitializeComponent();
        ControlFactory.ApplyTheme(this);
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        User admin = UserManager.FindUser(UserManager.LoadUsers(), UserManager.AdminId);
        if (admin == null || !UserManager.VerifyPassword(admin, PasswordBox.Password))
        {
            StatusText.Text = "Wrong password.";
            PasswordBox.Clear();
            return;
        }
        DialogResult = true;
    }
}

using System.Windows;
using Imaging;

namespace Dialogs;

/// <summary>
/// Asks for a new account's id and password (SecuritySettingsPanel). The id must be a valid
/// user name not yet in the store; the password passes ControlFactory.ValidateNewPassword.
/// </summary>
internal partial class NewUserDialog : Window
{
    private readonly UserStore users;

    public string? NewId { get; private set; }
    public string? NewPassword { get; private set; }

    public NewUserDialog(UserStore users)
    {
        InitializeComponent();
        ControlFactory.ApplyTheme(this);
        this.users = users;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        string id = IdBox.Text.Trim();
        if (!UserManager.IsValidUserName(id))
        {
            StatusText.Text = "Invalid ID.";
            return;
        }
        if (UserManager.FindUser(users, id) != null)
        {
            StatusText.Text = "This ID already exists.";
            return;
        }
        string error = ControlFactory.ValidateNewPassword(PasswordBox.Password, ConfirmBox.Password);
        if (error != null)
        {
            StatusText.Text = error;
            return;
        }
        NewId = id;
        NewPassword = PasswordBox.Password;
        DialogResult = true;
    }
}

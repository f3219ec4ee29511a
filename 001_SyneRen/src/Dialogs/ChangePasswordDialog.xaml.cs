using System.Windows;
using Imaging;

namespace Dialogs;

/// <summary>
/// Asks for a new password for <c>id</c>. With the user's own account (<c>current</c> given) the
/// current password must be entered too; an admin resetting another account passes null.
/// </summary>
internal partial class ChangePasswordDialog : Window
{
    private readonly User? current;

    public string? NewPassword { get; private set; }

    public ChangePasswordDialog(string id, User? current)
    {
        InitializeComponent();
        ControlFactory.ApplyTheme(this);
        this.current = current;
        IdText.Text = id;
        if (current == null)
        {
            CurrentPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (current != null && !UserManager.VerifyPassword(current, CurrentBox.Password))
        {
            StatusText.Text = "Wrong current password.";
            return;
        }
        string error = ControlFactory.ValidateNewPassword(PasswordBox.Password, ConfirmBox.Password);
        if (error != null)
        {
            StatusText.Text = error;
            return;
        }
        NewPassword = PasswordBox.Password;
        DialogResult = true;
    }
}

using System.Windows;
using Dialogs;
using Imaging;

namespace SyneRen;

/// <summary>
/// Sign-in at start-up when UserManager.LoginEnabled: checks the id and password against the
/// login database and signs the user in; DialogResult is true only after a successful sign-in.
/// </summary>
internal partial class LoginWindow : Window
{
    public LoginWindow()
    {
        InitializeComponent();
        ControlFactory.ApplyTheme(this);
        Loaded += (_, _) => IdBox.Focus();
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        User user = UserManager.FindUser(UserManager.LoadUsers(), IdBox.Text);
        if (user == null || !UserManager.VerifyPassword(user, PasswordBox.Password))
        {
            StatusText.Text = "Wrong ID or password.";
            PasswordBox.Clear();
            PasswordBox.Focus();
            return;
        }
        Session.SignIn(user.Id, user.IsAdmin);
        DialogResult = true;
    }
}

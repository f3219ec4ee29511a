/*
 * Draws the security settings into a panel that the caller supplies, and rebuilds the whole panel
 * after every change. Each handler reloads the user store from UserManager, changes it, saves it
 * through Persist, and calls Build again only when the save worked, so the UI always shows what
 * was actually stored. What is shown and what is enabled depend on the static Session state
 * (signed in, admin) and on whether login is enabled. The login toggle and the PACS section are
 * always drawn; the account row needs login enabled; user management also needs a signed-in admin.
 * Render must be called before any handler can run.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using Imaging;
using Resources;

namespace Dialogs;

sealed class SecuritySettingsPanel
{
    /// <summary>
    /// Used as the Owner of every dialog and message box. Its Foreground is also copied onto the
    /// checkboxes.
    /// </summary>
    private readonly Window owner;
    /// <summary>
    /// Set by Render. Build and BuildPacsSection dereference it without a check.
    /// </summary>
    private Panel? content;

    public SecuritySettingsPanel(Window owner)
    {
        this.owner = owner;
    }

    public void Render(Panel content)
    {
        this.content = content;
        Build();
    }

    /// <summary>
    /// Clears the panel and reloads users on every call, so calling it is also how a failed or
    /// rejected change is undone on screen. It returns early at the sections that the current login
    /// and session state do not allow.
    /// </summary>
    private void Build()
    {
        var c = this.content!;
        c.Children.Clear();
        var users = UserManager.LoadUsers();
        // Admin rights count only for a signed-in session, so an admin flag on its own is not
        // enough.
        var admin = Session.SignedIn && Session.IsAdmin;

        c.Children.Add(ControlFactory.CreateSectionTitle(Localizer.Choose(StringTable.GetString32(), StringTable.GetString33())));

        // Anyone can turn login on while it is off. Once it is on, only an admin can use the
        // checkbox. For example, login on with a signed-in non-admin gives a disabled box.
        var loginCheck = new CheckBox
        {
            Content = Localizer.Choose(StringTable.GetString44(), StringTable.GetString45()),
            IsChecked = users.LoginEnabled,
            Margin = new Thickness(0, 4, 0, 4),
            Foreground = owner.Foreground,
            IsEnabled = !users.LoginEnabled || admin
        };
        // By the time Click runs, IsChecked already holds the new state, so it is the requested
        // value.
        loginCheck.Click += (_, _) => ToggleLogin(loginCheck.IsChecked == true);
        c.Children.Add(loginCheck);
        c.Children.Add(ControlFactory.CreateNoteText(
            Localizer.Choose(StringTable.GetString46(), StringTable.GetString47())
            + Localizer.Choose(StringTable.GetString48(), StringTable.GetString49())
            + Localizer.Choose(StringTable.GetString50(), StringTable.GetString51())));

        // The PACS section is added here, before the early return, so it shows even when login is
        // disabled.
        BuildPacsSection(users.LoginEnabled, admin);

        if (!users.LoginEnabled)
        {
            return;
        }

        c.Children.Add(ControlFactory.CreateSectionTitle(Localizer.Choose(StringTable.GetString52(), StringTable.GetString53())));
        var accountRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
        accountRow.Children.Add(new TextBlock
        {
            Text = Session.SignedIn
                ? Session.CurrentId + (Session.IsAdmin ? Localizer.Choose(StringTable.GetString56(), StringTable.GetString57()) : StringTable.GetString15())
                : Localizer.Choose(StringTable.GetString54(), StringTable.GetString55()),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 12, 0)
        });
        if (Session.SignedIn)
        {
            var changeMine = ControlFactory.CreateButton(Localizer.Choose(StringTable.GetString62(), StringTable.GetString63()), false);
            // Loads the store fresh at click time rather than using the users captured when the
            // panel was built, so edits saved since then are not overwritten.
            changeMine.Click += (_, _) => ChangePassword(UserManager.LoadUsers(), Session.CurrentId!);
            accountRow.Children.Add(changeMine);
        }
        // Both labels lead to ToggleSession. Signing in or out is done by restarting.
        var signBtn = ControlFactory.CreateButton(Session.SignedIn
            ? Localizer.Choose(StringTable.GetString60(), StringTable.GetString61())
            : Localizer.Choose(StringTable.GetString58(), StringTable.GetString59()), false);
        signBtn.Click += (_, _) => ToggleSession();
        accountRow.Children.Add(signBtn);
        c.Children.Add(accountRow);

        // Non-admins see only their own account row. The user list and its actions are built for
        // admins alone.
        if (!admin)
        {
            if (Session.SignedIn)
            {
                c.Children.Add(ControlFactory.CreateNoteText(Localizer.Choose(StringTable.GetString64(), StringTable.GetString65())));
            }
            return;
        }

        c.Children.Add(ControlFactory.CreateSectionTitle(Localizer.Choose(StringTable.GetString66(), StringTable.GetString67())));
        var list = new ListBox { Height = 160, Margin = new Thickness(0, 4, 0, 6) };
        foreach (var user in users.Users)
        {
            list.Items.Add(new ListBoxItem
            {
                Content = user.Id + (user.IsAdmin ? Localizer.Choose(StringTable.GetString68(), StringTable.GetString69()) : StringTable.GetString15()),
                Tag = user.Id
            });
        }
        // Preselects the first user so that Reset and Delete have a target without an explicit
        // click.
        list.SelectedIndex = 0;
        c.Children.Add(list);

        var addBtn = ControlFactory.CreateButton(Localizer.Choose(StringTable.GetString70(), StringTable.GetString71()), false);
        addBtn.Click += (_, _) =>
        {
            var stored = UserManager.LoadUsers();
            var dialog = new NewUserDialog(stored) { Owner = owner };
            // Nothing is added unless the dialog returns true.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            stored.Users.Add(UserManager.CreateUser(dialog.NewId!, dialog.NewPassword!, false));
            if (Persist(stored))
            {
                // Rebuilding only after a successful save means the list never shows a user that
                // was not stored.
                Build();
            }
        };

        var resetBtn = ControlFactory.CreateButton(Localizer.Choose(StringTable.GetString72(), StringTable.GetString73()), false);
        resetBtn.Click += (_, _) =>
        {
            var stored = UserManager.LoadUsers();
            var selected = GetSelectedUserId(list);
            // Looks the user up in the freshly loaded store so that the change applies to current
            // data. It stops if no stored user matches the selection.
            if (UserManager.FindUser(stored, selected!) is not { } target)
            {
                return;
            }
            // Passes null where ChangePassword passes the user object.
            var dialog = new ChangePasswordDialog(target.Id, null) { Owner = owner };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            UserManager.SetPassword(target, dialog.NewPassword!);
            if (Persist(stored))
            {
                try
                {
                    // Logs a short hash of the id, not the id itself. A logging failure is ignored
                    // so that it does not hide the success message.
                    DiagnosticLog.WriteLog(StringTable.GetPasswordResetLogKey(), DiagnosticLog.ComputeShortHash(target.Id));
                }
                catch
                {
                }
                MessageBox.Show(owner,
                    Localizer.Choose(
                        StringTable.GetMessagePrefix() + target.Id + StringTable.GetPasswordResetSuffix(),
                        StringTable.GetPasswordResetAltPrefix() + target.Id + StringTable.GetPasswordResetAltSuffix()),
                    Localizer.Choose(StringTable.GetString97(), StringTable.GetString98()),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
        };

        var deleteBtn = ControlFactory.CreateButton(Localizer.Choose(StringTable.GetString74(), StringTable.GetString75()), false);
        deleteBtn.Click += (_, _) =>
        {
            var stored = UserManager.LoadUsers();
            var selected = GetSelectedUserId(list);
            if (UserManager.FindUser(stored, selected!) is not { } target)
            {
                return;
            }
            // Admin accounts cannot be deleted from this panel; the user only sees a notice.
            if (target.IsAdmin)
            {
                MessageBox.Show(owner, Localizer.Choose(StringTable.GetCannotDeleteAdmin(), StringTable.GetCannotDeleteAdminAlt()),
                    Localizer.Choose(StringTable.GetString97(), StringTable.GetString98()),
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            if (MessageBox.Show(owner,
                    Localizer.Choose(
                        StringTable.GetMessagePrefix() + target.Id + StringTable.GetDeleteUserSuffix(),
                        StringTable.GetDeleteUserAltPrefix() + target.Id + StringTable.GetDeleteUserAltSuffix()),
                    Localizer.Choose(StringTable.GetString74(), StringTable.GetString75()),
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK)
            {
                return;
            }
            stored.Users.Remove(target);
            if (!Persist(stored))
            {
                return;
            }
            // The profile is removed only after the store without this user has been saved. A
            // failed save leaves both the profile and the list as they were.
            Session.DeleteProfile(target.Id);
            Build();
        };

        var rowPanel = new WrapPanel();
        foreach (var btn in new[] { addBtn, resetBtn, deleteBtn })
        {
            rowPanel.Children.Add(btn);
        }
        c.Children.Add(rowPanel);
    }

    private void BuildPacsSection(bool loginEnabled, bool admin)
    {
        var c = this.content!;
        // Read once while building. The click handler compares against the live value instead.
        var forced = PacsSaveStore.ForcePacsSave;

        c.Children.Add(ControlFactory.CreateSectionTitle(Localizer.Choose(StringTable.GetString76(), StringTable.GetString77())));

        var pacsCheck = new CheckBox
        {
            Content = Localizer.Choose(StringTable.GetString78(), StringTable.GetString79()),
            IsChecked = forced,
            Margin = new Thickness(0, 4, 0, 4),
            Foreground = owner.Foreground,
            IsEnabled = !loginEnabled || admin
        };
        pacsCheck.Click += (_, _) =>
        {
            var turnOn = pacsCheck.IsChecked == true;
            // Guards against a click that leaves the stored value unchanged.
            if (turnOn == PacsSaveStore.ForcePacsSave)
            {
                return;
            }
            // With login disabled the checkbox is open to everyone, so turning forced saving off
            // asks for the admin password. Cancelling puts the checkbox back on. With login
            // enabled, only admins can reach this point.
            if (!turnOn && !loginEnabled)
            {
                if (new AdminPasswordDialog { Owner = owner }.ShowDialog() != true)
                {
                    pacsCheck.IsChecked = true;
                    return;
                }
            }
            // Turning the setting on without a configured remote only warns. The setting is still
            // saved.
            if (turnOn && !ReportDicom.IsRemoteConfigured(ClientSettings.Load()))
            {
                MessageBox.Show(owner, Localizer.Choose(StringTable.GetPacsNotConfigured(), StringTable.GetPacsNotConfiguredAlt()),
                    Localizer.Choose(StringTable.GetString76(), StringTable.GetString77()),
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            try
            {
                PacsSaveStore.SavePacsSaveSetting(turnOn);
            }
            catch (Exception ex)
            {
                MessageBox.Show(owner, Localizer.Choose(StringTable.GetPacsSaveFailed(), StringTable.GetPacsSaveFailedAlt()) + ex.Message,
                    Localizer.Choose(StringTable.GetString76(), StringTable.GetString77()),
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // Puts the checkbox back to the stored state after a failed save.
                pacsCheck.IsChecked = !turnOn;
            }
        };
        c.Children.Add(pacsCheck);
        c.Children.Add(ControlFactory.CreateNoteText(
            Localizer.Choose(StringTable.GetString80(), StringTable.GetString81())
            + Localizer.Choose(StringTable.GetString82(), StringTable.GetString83())
            + (loginEnabled
                ? Localizer.Choose(StringTable.GetString86(), StringTable.GetString87())
                : Localizer.Choose(StringTable.GetString84(), StringTable.GetString85()))));
    }

    /// <summary>
    /// Reloads the store and ignores a request that matches the stored state. A rejected or failed
    /// change calls Build so the checkbox shows the stored value again. After a successful change
    /// it writes a log entry, shows a notice, and rebuilds so the account and user sections appear
    /// or disappear.
    /// </summary>
    private void ToggleLogin(bool turnOn)
    {
        var stored = UserManager.LoadUsers();
        if (stored.LoginEnabled == turnOn)
        {
            return;
        }
        if (!turnOn && (!Session.SignedIn || !Session.IsAdmin))
        {
            // Only an admin may turn the code off.
            Build();
            return;
        }

        stored.LoginEnabled = turnOn;
        if (!Persist(stored))
        {
            Build();
            return;
        }
        try
        {
            DiagnosticLog.WriteLog(StringTable.GetString88(), turnOn ? StringTable.GetString90() : StringTable.GetString89());
        }
        catch
        {
        }
        MessageBox.Show(owner,
            turnOn
                ? Localizer.Choose(StringTable.GetString93(), StringTable.GetString94())
                : Localizer.Choose(StringTable.GetString91(), StringTable.GetString92()),
            Localizer.Choose(StringTable.GetString32(), StringTable.GetString33()),
            MessageBoxButton.OK, MessageBoxImage.Information);
        Build();
    }

    /// <summary>
    /// Shows a warning that includes the exception message and returns false on failure. Callers
    /// use the result to skip rebuilds, logging and follow-up steps.
    /// </summary>
    private bool Persist(UserStore users)
    {
        try
        {
            UserManager.SaveUsers(users);
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(owner, Localizer.Choose(StringTable.GetString95(), StringTable.GetString96()) + ex.Message,
                Localizer.Choose(StringTable.GetString97(), StringTable.GetString98()),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// There is no sign-in or sign-out in the process. After the user confirms, the app restarts,
    /// and the session starts over in the new process.
    /// </summary>
    private void ToggleSession()
    {
        if (MessageBox.Show(owner, Localizer.Choose(StringTable.GetString99(), StringTable.GetString100()),
                Localizer.Choose(StringTable.GetString101(), StringTable.GetString102()),
                MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
        {
            return;
        }
        ControlFactory.RestartApplication();
    }

    /// <summary>
    /// Unlike the admin reset, this passes the user object itself to the dialog. The password is
    /// set on the object found in the given store, and that whole store is then saved.
    /// </summary>
    private void ChangePassword(UserStore users, string id)
    {
        if (UserManager.FindUser(users, id) is not { } target)
        {
            return;
        }
        var dialog = new ChangePasswordDialog(target.Id, target) { Owner = owner };
        if (dialog.ShowDialog() != true)
        {
            return;
        }
        UserManager.SetPassword(target, dialog.NewPassword!);
        if (Persist(users))
        {
            try
            {
                DiagnosticLog.WriteLog(StringTable.GetPasswordChangedLogKey(), DiagnosticLog.ComputeShortHash(target.Id));
            }
            catch
            {
            }
            MessageBox.Show(owner, Localizer.Choose(StringTable.GetPasswordChanged(), StringTable.GetPasswordChangedAlt()),
                Localizer.Choose(StringTable.GetString97(), StringTable.GetString98()),
                MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private static string? GetSelectedUserId(ListBox list)
    {
        // Returns null when nothing is selected or when the Tag is not a string.
        return (list.SelectedItem as ListBoxItem)?.Tag as string;
    }
}

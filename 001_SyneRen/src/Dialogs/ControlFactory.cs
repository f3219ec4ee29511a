/*
 * Builds the themed WPF controls that the dialogs share, and holds two helpers: one restarts the
 * application and one checks a new password. Most builders look up a named style or brush with
 * TryFindResource and apply it only if it exists, so a missing resource leaves WPF defaults.
 * ApplyTheme uses FindResource instead, which throws when a resource is missing. It must run
 * before the window's handle is created, or the SourceInitialized hook never fires.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using Resources;

namespace Dialogs;

static class ControlFactory
{
    public static Button CreateButton(string text, bool primary)
    {
        var button = new Button
        {
            Content = text,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(10, 4, 10, 4)
        };

        // The primary flag only picks which style key is looked up. Size, margin and padding are
        // the same either way, though a found style may still override them.
        var style = Application.Current.TryFindResource(primary ? "RadPrimaryButton" : "RadButton") as Style;

        if (style is not null)
        {
            button.Style = style;
        }

        return button;
    }

    public static TextBlock CreateHeader(string text)
    {
        return new TextBlock { Text = text, Margin = new Thickness(0, 8, 0, 4), FontWeight = FontWeights.SemiBold };
    }

    public static TextBlock CreateSectionTitle(string text)
    {
        var title = new TextBlock { Text = text, Margin = new Thickness(0, 14, 0, 4) };
        // With no section style found, a semibold weight still sets the title apart.
        var style = Application.Current.TryFindResource("RadSectionTitle") as Style;

        if (style is not null)
        {
            title.Style = style;
        }
        else
        {
            title.FontWeight = FontWeights.SemiBold;
        }

        return title;
    }

    public static TextBlock CreateNoteText(string text)
    {
        var hint = new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 4),
            FontSize = 11.5
        };

        // SetResourceReference binds dynamically, so the muted colour follows later changes to
        // that resource. The other builders copy a style or brush once, when the control is built.
        hint.SetResourceReference(TextBlock.ForegroundProperty, "RadTextMuted");

        return hint;
    }

    public static TextBox CreateTextBox()
    {
        var box = new TextBox { Padding = new Thickness(6, 4, 6, 4) };
        var style = Application.Current.TryFindResource("RadInput") as Style;

        if (style is not null)
        {
            box.Style = style;
        }

        return box;
    }

    /// <summary>
    /// Each brush is applied on its own and only when the resource is a Brush. A partial theme
    /// therefore styles some parts and leaves the rest at default.
    /// </summary>
    public static PasswordBox CreatePasswordBox()
    {
        var box = new PasswordBox { Padding = new Thickness(6, 4, 6, 4) };

        if (Application.Current.TryFindResource("RadInputBg") is Brush background)
        {
            box.Background = background;
        }

        if (Application.Current.TryFindResource("RadText") is Brush foreground)
        {
            box.Foreground = foreground;
            // The caret uses the text brush so it stays visible on the themed background.
            box.CaretBrush = foreground;
        }

        if (Application.Current.TryFindResource("RadBorder") is Brush border)
        {
            box.BorderBrush = border;
        }

        return box;
    }

    public static void ApplyTheme(Window window)
    {
        window.Background = (Brush)Application.Current.FindResource("RadPanel");
        window.Foreground = (Brush)Application.Current.FindResource("RadText");
        window.FontFamily = new FontFamily("Segoe UI");
        // The handler runs when the window's native handle exists, so ApplyTheme must be called
        // before the window is shown.
        window.SourceInitialized += (_, _) => WindowHelper.ApplyDarkMode(window);
    }

    /// <summary>
    /// If the new process cannot be started, or ProcessPath is empty, the error is ignored and the
    /// application still shuts down.
    /// </summary>
    public static void RestartApplication()
    {
        try
        {
            var exe = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe) { UseShellExecute = true });
            }
        }
        catch
        {
        }
        Application.Current.Shutdown();
    }

    /// <summary>
    /// Returns null when the password is valid, otherwise a message. Length is checked before the
    /// match, so "abc" paired with "abc" gets the length message, and "abcd" paired with "abce"
    /// gets the mismatch message.
    /// </summary>
    public static string? ValidateNewPassword(string password, string confirmation)
    {
        if (password.Length >= 4)
        {
            if (password == confirmation)
            {
                return null;
            }
            return Localizer.Choose(StringTable.GetString113(), StringTable.GetString114());
        }
        return Localizer.Choose(StringTable.GetString115(), StringTable.GetString116());
    }
}

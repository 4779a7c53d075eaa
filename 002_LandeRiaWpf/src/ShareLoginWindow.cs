/*
 * Builds a modal dialog that asks for a username and password for the network share named by
 * server, and returns what was typed. Build creates the controls, wires the buttons and keys, and
 * hands back the window with its two input fields. Ask shows that window modally and reads the
 * password as a SecureString. It clears the PasswordBox whether the user confirms or backs out. An
 * optional problem text appears in bold red above the fields.
 */
using System.Security;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace LandeRia.Wpf;

/// <summary>会社の共有フォルダー（NAS）に入れなかった時に、NAS のユーザー名とパスワードを管理者に聞く小窓。</summary>
public static class ShareLoginWindow
{
    public const string Title = "共有フォルダーのユーザー名とパスワード";

    /// <summary>
    /// The server string is inserted into the message as given, with no formatting or checking.
    /// </summary>
    public static string MessageFor(string server) =>
        $"この画面は管理者が入れます。分からない時は管理者に声をかけてください。\n\nこのパソコンからは、会社の共有フォルダー（{server}）に入れませんでした。NAS のユーザー名とパスワードが必要です。管理者がここに入れてください。\n入れた物は、このパソコンの資格情報マネージャーにだけ覚えさせます。今の接続は変えません。";

    /// <summary>小窓を組み立てる。<paramref name="problem"/> があれば太字で添える。</summary>
    /// <returns>小窓・ユーザー名の欄・パスワードの欄。</returns>
    public static (Window Window, TextBox Id, PasswordBox Password) Build(Window? owner, string server, string? problem)
    {
        var panel = new StackPanel { Margin = new Thickness(24, 20, 24, 18) };
        panel.Children.Add(new TextBlock
        {
            Text = MessageFor(server),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 14,
            LineHeight = 22,
        });

        // A null or empty problem adds no extra line, so the fields follow the main message
        // directly.
        if (!string.IsNullOrEmpty(problem))
        {
            var problemText = new TextBlock
            {
                Text = problem,
                TextWrapping = TextWrapping.Wrap,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 8, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xB7, 0x1C, 0x1C)),
            };
            // These automation IDs are the stable handles UI automation uses to find each control,
            // independently of the Japanese labels.
            AutomationProperties.SetAutomationId(problemText, "SHARELOGIN-PROBLEM");
            panel.Children.Add(problemText);
        }

        panel.Children.Add(new TextBlock { Text = "共有フォルダーのユーザー名", Margin = new Thickness(0, 12, 0, 2) });
        var user = new TextBox();
        AutomationProperties.SetAutomationId(user, "SHARELOGIN-USER");
        panel.Children.Add(user);

        panel.Children.Add(new TextBlock { Text = "パスワード", Margin = new Thickness(0, 8, 0, 2) });
        var password = new PasswordBox();
        AutomationProperties.SetAutomationId(password, "SHARELOGIN-PASSWORD");
        panel.Children.Add(password);

        // IsDefault lets Enter trigger OK, and IsCancel lets the cancel button close the dialog
        // with a false result.
        var okButton = new Button { Content = "つなぐ", MinWidth = 96, Padding = new Thickness(12, 6, 12, 6), IsDefault = true, Margin = new Thickness(8, 0, 0, 0) };
        var cancelButton = new Button { Content = "やめる", MinWidth = 96, Padding = new Thickness(12, 6, 12, 6), IsCancel = true };
        AutomationProperties.SetAutomationId(okButton, "SHARELOGIN-OK");
        AutomationProperties.SetAutomationId(cancelButton, "SHARELOGIN-CANCEL");
        var buttons = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
        // Cancel is added before OK, so OK ends up at the right end of the row.
        buttons.Children.Add(cancelButton);
        buttons.Children.Add(okButton);
        panel.Children.Add(buttons);

        var window = new Window
        {
            Title = Title,
            Content = panel,
            Width = 480,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Tag = "CTRL-QUESTION-OPEN",
            WindowStartupLocation = owner is { IsVisible: true }
                ? WindowStartupLocation.CenterOwner
                : WindowStartupLocation.CenterScreen,
        };
        // A null or hidden owner leaves the dialog unowned and centred on the screen, matching the
        // startup location chosen above.
        if (owner is { IsVisible: true }) window.Owner = owner;

        okButton.Click += (_, _) =>
        {
            // A username that is only spaces, or an empty password, makes the click do nothing and
            // the dialog stays open. Setting DialogResult on a modal window closes it.
            if (user.Text.Trim().Length > 0 && password.SecurePassword.Length > 0)
                window.DialogResult = true;
        };
        window.PreviewKeyDown += (_, e) =>
        {
            // Escape is caught in the preview phase before any control sees it, and closing
            // without a DialogResult makes ShowDialog return false.
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                window.Close();
            }
        };
        Theme.Apply(window);
        Theme.Primary(okButton);
        // Focus waits until the first render so that typing goes straight into the username field.
        window.ContentRendered += (_, _) => user.Focus();
        return (window, user, password);
    }

    /// <summary>小窓を出して、入れられたユーザー名とパスワードを返す。やめた時は null。</summary>
    public static (string Id, SecureString Password)? Ask(Window? owner, string server, string? problem)
    {
        var (window, user, password) = Build(owner, server, problem);
        // Cancel, Escape or closing the window all return something other than true, and all of
        // them lead to null.
        if (window.ShowDialog() != true)
        {
            password.Clear();
            return null;
        }
        // The password is read before the box is cleared. The caller owns the returned
        // SecureString.
        var secure = password.SecurePassword;
        password.Clear();
        // The username is trimmed by the same rule the OK check used.
        return (user.Text.Trim(), secure);
    }
}

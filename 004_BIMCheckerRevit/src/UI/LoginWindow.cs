using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using BIMChecker.Core.Licensing;
using BIMChecker.Revit.Licensing;

namespace BIMChecker.Revit.UI;

/// <summary>
/// Email/password sign-in window with visible fields, a status message and a sign-in button.
/// </summary>
internal sealed class LoginWindow : Window
{
    private readonly TextBox _email;
    private readonly PasswordBox _password;
    private readonly TextBlock _status;
    private readonly Button _login;

    /// <summary>
    /// The login round trip. Defaults to LicenseManager so the UI behaviour (busy state, status
    /// text, dialog close) can be driven by a test without the network.
    /// </summary>
    internal Func<string, string, Task<LicenseResult>> LoginAction = LicenseManager.LoginAsync;

    public bool Succeeded { get; private set; }
    internal string StatusForTest => _status.Text;

    /// <param name="notice">Shown once above the form.</param>
    public LoginWindow(string? notice = null)
    {
        _email = new TextBox { MinWidth = 300, Padding = new Thickness(6, 4, 6, 4) };
        _password = new PasswordBox { MinWidth = 300, Padding = new Thickness(6, 4, 6, 4) };
        _status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0), MinHeight = 36 };
        _login = new Button { Content = "로그인", MinWidth = 121, Padding = new Thickness(12, 6, 12, 6), IsDefault = true };

        Title = "Brireren 로그인";
        Width = 460;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        ResizeMode = ResizeMode.NoResize;
        EditorWindowTheme.Apply(this);

        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.SetResourceReference(StackPanel.BackgroundProperty, "BackgroundColor");
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "법규 검토를 실행하려면 Brireren 계정으로 로그인해야 합니다. Garnevia Exporter 와 같은 라이선스를 사용합니다.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 14),
        });
        panel.Children.Add(Label("이메일"));
        panel.Children.Add(_email);
        panel.Children.Add(Label("비밀번호"));
        panel.Children.Add(_password);
        // Name the fields for screen readers.
        AutomationProperties.SetName(_email, "이메일");
        AutomationProperties.SetName(_password, "비밀번호");
        _email.Text = LicenseManager.LastEmail ?? string.Empty;

        // The notice uses the status line, so the first status update from a sign-in replaces it.
        _status.Text = notice ?? string.Empty;
        panel.Children.Add(_status);

        // Account management lives on the web; the link opens the system browser.
        var links = new TextBlock { Margin = new Thickness(0, 4, 0, 0) };
        var site = new System.Windows.Documents.Hyperlink(
            new System.Windows.Documents.Run("회원가입 · 비밀번호 찾기 · 라이선스 확인 (brireren.example)"))
        {
            NavigateUri = new Uri("https://brireren.example"),
        };
        site.RequestNavigate += (_, e) =>
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri)
                    { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Error("OpenAccountPage", ex); }
            // Marked handled even when starting the browser fails, so the hyperlink takes no
            // default navigation.
            e.Handled = true;
        };
        links.Inlines.Add(site);
        panel.Children.Add(links);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };

        _login.Click += async (_, _) => await SubmitAsync();
        buttons.Children.Add(_login);
        buttons.Children.Add(new Button { Content = "취소", MinWidth = 121, Margin = new Thickness(8, 0, 0, 0), IsCancel = true });
        panel.Children.Add(buttons);

        Loaded += (_, _) =>
        {
            // A remembered email moves focus straight to the password field.
            if (_email.Text.Length == 0) _email.Focus();
            else _password.Focus();
        };
    }

    private static TextBlock Label(string text) => new()
    {
        Text = text,
        Margin = new Thickness(0, 8, 0, 4),
        FontWeight = FontWeights.SemiBold,
    };

    /// <summary>
    /// Any exception from the login call is turned into a failed LicenseResult so the UI thread
    /// never receives an unhandled task failure.
    /// </summary>
    internal async Task SubmitAsync()
    {
        // A second Enter or click while a request is in flight returns here, so only one login
        // call runs at a time.
        if (!_login.IsEnabled) return;

        _login.IsEnabled = false;
        _email.IsEnabled = false;
        _password.IsEnabled = false;
        _status.Text = "인증 서버에 확인하는 중입니다…";

        LicenseResult result;
        try
        {
            // Fields are read after they are disabled, so the values sent cannot change during the
            // call.
            result = await LoginAction(_email.Text, _password.Password);
        }
        catch (Exception ex)
        {
            Log.Error("Login", ex);
            // An exception is reported as an Offline failure whatever its cause, with its message
            // shown to the user.
            result = LicenseResult.Fail(LicenseFailure.Offline, $"로그인 중 문제가 발생했습니다: {ex.Message}");
        }

        // The password is cleared on both success and failure, so it never stays in the box after
        // an attempt.
        _password.Clear();
        if (result.Ok)
        {
            // Succeeded is set before closing so callers can read it even when the window was
            // shown without ShowDialog.
            Succeeded = true;
            try
            {
                DialogResult = true;
            }
            catch (InvalidOperationException)
            {
                // A window that was not shown modally cannot set DialogResult; close it instead.
                Close();
            }
            return;
        }

        // On failure every control is re-enabled and focus moves to the password, which is now
        // empty, for a retry.
        _status.Text = result.Message;
        _login.IsEnabled = true;
        _email.IsEnabled = true;
        _password.IsEnabled = true;
        _password.Focus();
    }

    /// <summary>Test seam - sets credentials without requiring interactive WPF text entry.</summary>
    internal void FillForTest(string email, string password)
    {
        _email.Text = email;
        _password.Password = password;
    }
}

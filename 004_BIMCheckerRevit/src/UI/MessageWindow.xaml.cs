/*
 * A modal, themed dialog for plain messages and for two-button confirmations. The static Show and
 * Confirm methods both create the window through Build, which fills the title, logo letter,
 * message and an optional detail area. Confirm also relabels and reveals the secondary button,
 * then reads Confirmed once ShowDialog returns. The click handlers set Confirmed and close the
 * window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;

namespace BIMChecker.Revit.UI;

public partial class MessageWindow : Window
{
    public MessageWindow()
    {
        InitializeComponent();
        Theme.Apply(Resources.MergedDictionaries[0]);
        // Owning the dialog to the host process's main window keeps it above that window. Any
        // failure is ignored, so the dialog still opens without an owner.
        try { new WindowInteropHelper(this).Owner = Process.GetCurrentProcess().MainWindowHandle; }
        catch { }
    }

    /// <summary>
    /// Stays false unless the primary button closed the dialog.
    /// </summary>
    public bool Confirmed { get; private set; }

    public static void Show(string title, string message, string detail = null, string logo = "C")
    {
        // Blocks until the dialog closes and reports no choice back to the caller.
        Build(title, message, detail, logo).ShowDialog();
    }

    /// <summary>
    /// Only the primary button sets Confirmed to true; the secondary button, close command and
    /// Escape leave it false.
    /// </summary>
    public static bool Confirm(string title, string message,
        string okText = "확인", string cancelText = "취소", string detail = null, string logo = "C")
    {
        var dialog = Build(title, message, detail, logo);
        dialog.PrimaryButton.Content = okText;
        dialog.SecondaryButton.Content = cancelText;
        dialog.SecondaryButton.Visibility = System.Windows.Visibility.Visible;
        dialog.ShowDialog();
        return dialog.Confirmed;
    }

    private static MessageWindow Build(string title, string message, string detail, string logo)
    {
        var dialog = new MessageWindow { Title = title };
        dialog.TitleText.Text = title;
        dialog.LogoText.Text = logo;
        dialog.MessageText.Text = message;
        // The detail scroll area stays hidden unless the detail text has non-whitespace content.
        if (!string.IsNullOrWhiteSpace(detail))
        {
            dialog.DetailText.Text = detail;
            dialog.DetailScroll.Visibility = System.Windows.Visibility.Visible;
        }
        return dialog;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Escape and the close commands also route here; only the primary button counts as
        // confirmation.
        Confirmed = ReferenceEquals(sender, PrimaryButton);
        Close();
    }

    private void Secondary_Click(object sender, RoutedEventArgs e)
    {
        // Set explicitly so the secondary button reports a refusal regardless of any earlier
        // value.
        Confirmed = false;
        Close();
    }

    private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The window is dragged by a left press on the border, which handles only that button's
        // press.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left
            && e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }
}

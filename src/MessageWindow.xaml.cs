/*
 * Shows a modal dialog with a heading, a message and up to three buttons, then reports which
 * button closed it. The private constructor fills in the texts, and Confirm, Info and Ask each
 * build a window and run it through Show. Ask tells Alternative apart from Cancel because
 * OnAlternative sets _alternative before it closes the window with a false result.
 */
using System.Windows;

namespace Softphone;

/// <summary>
/// Simple message window.
/// </summary>
public partial class MessageWindow : Window
{
    /// <summary>
    /// Read by Ask after the dialog closes, because a false result on its own cannot tell the
    /// alternative button from cancel.
    /// </summary>
    private bool _alternative;

    private MessageWindow(string heading, string message, string confirm, string? cancel)
    {
        InitializeComponent();
        Theme.Apply(this);
        Title = heading;
        HeadingText.Text = heading;
        MessageText.Text = message;

        ConfirmButton.Content = confirm;
        // Info passes null, so its dialog has only the confirm button.
        if (cancel is null)
        {
            CancelButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            CancelButton.Content = cancel;
        }
    }

    /// <summary>
    /// Confirmation with destructive consequence; gets Cancel by default.
    /// </summary>
    public static bool Confirm(Window? owner, string heading, string message,
        string confirm, string? cancel = null)
    {
        // A null cancel text is replaced by the localized default, so Confirm always shows a
        // cancel button.
        return Show(owner, new MessageWindow(heading, message, confirm, cancel ?? Loc.T("İptal")));
    }

    /// <summary>
    /// Message which needs only acknowledgement.
    /// </summary>
    public static void Info(Window? owner, string heading, string message)
    {
        Show(owner, new MessageWindow(heading, message, Loc.T("Tamam"), null));
    }

    /// <summary>
    /// Three-way confirmation, e.g. "only here / entire queue / cancel".
    /// </summary>
    public static Choice Ask(Window? owner, string heading, string message,
        string confirm, string alternative)
    {
        var window = new MessageWindow(heading, message, confirm, Loc.T("İptal"));
        window.AlternativeButton.Content = alternative;
        window.AlternativeButton.Visibility = Visibility.Visible;

        if (Show(owner, window))
        {
            return Choice.Confirm;
        }

        // Closing the window without any button also gives false with the flag unset, which counts
        // as Cancel.
        return window._alternative ? Choice.Alternative : Choice.Cancel;
    }

    private void OnAlternative(object sender, RoutedEventArgs e)
    {
        _alternative = true;
        // Setting DialogResult ends ShowDialog and closes the window.
        DialogResult = false;
    }

    /// <summary>
    /// A hidden owner must not throw; the dialog is centred on screen instead.
    /// </summary>
    private static bool Show(Window? owner, MessageWindow window)
    {
        if (owner is not null && owner.IsVisible)
        {
            window.Owner = owner;
        }
        else
        {
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        // ShowDialog returns a nullable bool, and only true counts as confirmed.
        return window.ShowDialog() == true;
    }

    private void OnConfirm(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}

/*
 * Dialog that edits a contact's name and number. The caller reads the trimmed ContactName and
 * Number after DialogResult is true. When showName is false, the name row is hidden and is not
 * validated.
 */
using System.Windows;
using System.Windows.Controls;

namespace Softphone;

public partial class ContactWindow : Window
{
    public string ContactName => NameBox.Text.Trim();
    public string Number => NumberBox.Text.Trim();

    public ContactWindow(string title, Contact contact, bool showName)
    {
        InitializeComponent();
        Theme.Apply(this);
        Title = Loc.T(title);
        NamePanel.Visibility = showName ? Visibility.Visible : Visibility.Collapsed;
        NameBox.Text = contact?.Name ?? "";
        NumberBox.Text = contact?.Number ?? "";
        // Focus is set on Loaded because the controls cannot take keyboard focus before the window
        // is shown.
        Loaded += (_, _) => (showName ? (Control)NameBox : NumberBox).Focus();
    }

    private void OnNumberChanged(object sender, TextChangedEventArgs e) => ErrorText.Text = "";

    private void OnOk(object sender, RoutedEventArgs e)
    {
        if (Number.Length == 0)
        {
            ErrorText.Text = Loc.T("Numarayı girin.");
            return;
        }

        if (NamePanel.Visibility == Visibility.Visible && ContactName.Length == 0)
        {
            ErrorText.Text = Loc.T("Adı girin.");
            return;
        }

        DialogResult = true;
    }
}

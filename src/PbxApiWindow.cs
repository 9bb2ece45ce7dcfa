/*
 * Shows a dialog that edits a clone of the exchange API settings, so the caller's object stays
 * unchanged and the edited values are read back from Result. Current builds a fresh copy from the
 * boxes each time it is called. A newly typed password is protected with Storage.Protect;
 * otherwise the stored protected password is kept. Both the test button and OK use Current, so a
 * test runs with exactly the values that OK would return.
 */
using System.Linq;
using System.Windows;

namespace Softphone;

/// <summary>
/// Santral API bilgilerini sorar. Parolayı hemen korumalı hâle getirip onunla çalışır;
/// böylece sınama da kutuda yazılan parolayı kullanır.
/// </summary>
public partial class PbxApiWindow : Window
{
    private readonly PbxApiSettings _settings;
    public PbxApiSettings Result { get; private set; }

    public PbxApiWindow(PbxApiSettings current)
    {
        InitializeComponent();
        Theme.Apply(this);
        _settings = current.Clone();
        // Result starts as the unedited clone, so if the dialog closes without OK, Result holds
        // the values it was opened with.
        Result = _settings;
        UrlBox.Text = _settings.Url;
        UserBox.Text = _settings.User;
        if (_settings.ProtectedPassword.Length > 0)
            PasswordInput.ToolTip = Loc.T("Kayıtlı parolayı korumak için boş bırakın");
    }

    /// <summary>Kutulardaki değerler; parola kutusu boşsa kayıtlı parola.</summary>
    private PbxApiSettings Current()
    {
        var s = _settings.Clone();
        s.Url = UrlBox.Text.Trim();
        s.User = UserBox.Text.Trim();
        if (PasswordInput.Password.Length > 0)
            s.ProtectedPassword = Storage.Protect(PasswordInput.Password);
        return s;
    }

    private async void OnTest(object sender, RoutedEventArgs e)
    {
        TestText.Text = Loc.T("Deneniyor…");
        var (response, extensions) = await PbxApi.Users(Current());
        // The extensions are counted only when the call succeeds; on failure the exchange's own
        // message text is shown instead.
        TestText.Text = response.Ok
            ? Loc.F("Bağlantı başarılı. Santralde {0} dahili var, {1} tanesi çevrimiçi.",
                extensions.Count, extensions.Count(x => x.Online))
            : response.Message;
        TestText.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty,
            response.Ok ? "Ok" : "Err");
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Result = Current();
        DialogResult = true;
    }
}

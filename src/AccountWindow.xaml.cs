/*
 * Dialog that adds or edits a SIP account. The caller reads Result after DialogResult is true; it
 * is a new Account built from the boxes, so the account it was opened with stays unchanged. An
 * empty password box keeps the stored protected password. With a pair callback the dialog offers
 * SSO pairing and hands the paired account back in PairedAccount. With a CRM link it shows the
 * link details, locks the fields the CRM owns, and offers an unlink that the caller carries out
 * after the dialog closes.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;

namespace Softphone;

public partial class AccountWindow : Window
{
    private static readonly string[] Transports = ["", "UDP", "TCP", "TLS"];

    private readonly Account _account;
    private readonly Func<Window?, Account?>? _pair;

    public Account Result { get; private set; }
    public Account? PairedAccount { get; private set; }
    public bool UnlinkRequested { get; private set; }

    public AccountWindow(Account account, Func<Window?, Account?>? pair, CrmLink? link = null)
    {
        InitializeComponent();
        Theme.Apply(this);
        _account = account;
        _pair = pair;
        Result = account;
        Title = Loc.T(account.IsComplete ? "Hesabı düzenle" : "Hesap ekle");
        SsoPanel.Visibility = pair != null ? Visibility.Visible : Visibility.Collapsed;
        CrmPanel.Visibility = link != null ? Visibility.Visible : Visibility.Collapsed;
        if (link != null)
        {
            CrmText.Text = link.TenantName.Length > 0 ? Loc.F("CRM'e bağlı · {0}", link.TenantName) : Loc.T("CRM'e bağlı");
            if (link.LastSyncUtc is { } synced) CrmSyncText.Text = Loc.F("Son eşitleme: {0}", synced.ToLocalTime().ToString("g"));
        }

        ServerBox.Text = account.Server;
        UserBox.Text = account.User;
        NameBox.Text = account.DisplayName;
        DomainBox.Text = account.Domain;
        AuthUserBox.Text = account.AuthUser;
        ProxyBox.Text = account.Proxy;
        TransportBox.SelectedIndex = Math.Max(0, Array.IndexOf(Transports, account.Transport.ToUpperInvariant()));
        EncryptBox.SelectedIndex = account.EncryptMedia ? 1 : 0;
        PublicAddressBox.Text = account.PublicAddress;
        LocalPortBox.Text = account.LocalPort > 0 ? account.LocalPort.ToString() : "";
        StunBox.Text = account.StunServer;
        if (account.ProtectedPassword.Length > 0)
            PasswordInput.ToolTip = Loc.T("Kayıtlı parolayı korumak için boş bırakın");
        // The CRM owns the server, the credentials and the name of a managed account.
        if (account.CrmManaged)
            foreach (Control box in new Control[] { ServerBox, UserBox, PasswordInput, NameBox, DomainBox, AuthUserBox })
            {
                box.IsEnabled = false;
                box.ToolTip = Loc.T("Bu bilgi CRM'den yönetiliyor");
            }
        AdvancedButton.Content = Loc.T("Gelişmiş ayarları göster");
    }

    private void OnAdvanced(object sender, RoutedEventArgs e)
    {
        var show = AdvancedPanel.Visibility != Visibility.Visible;
        AdvancedPanel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        AdvancedButton.Content = Loc.T(show ? "Gelişmiş ayarları gizle" : "Gelişmiş ayarları göster");
    }

    private void OnSso(object sender, RoutedEventArgs e)
    {
        if (_pair?.Invoke(this) is not { } paired) return;
        PairedAccount = paired;
        DialogResult = true;
    }

    private void OnUnlink(object sender, RoutedEventArgs e)
    {
        UnlinkRequested = true;
        DialogResult = false;
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var account = new Account
        {
            Server = ServerBox.Text.Trim(),
            User = UserBox.Text.Trim(),
            DisplayName = NameBox.Text.Trim(),
            Domain = DomainBox.Text.Trim(),
            AuthUser = AuthUserBox.Text.Trim(),
            Proxy = ProxyBox.Text.Trim(),
            Transport = Transports[Math.Max(0, TransportBox.SelectedIndex)],
            EncryptMedia = EncryptBox.SelectedIndex == 1,
            PublicAddress = PublicAddressBox.Text.Trim(),
            StunServer = StunBox.Text.Trim(),
            CrmManaged = _account.CrmManaged,
            ProtectedPassword = PasswordInput.Password.Length > 0
                ? Storage.Protect(PasswordInput.Password) : _account.ProtectedPassword,
        };
        if (!account.IsComplete)
        {
            ErrorText.Text = Loc.T("SIP sunucu, kullanıcı ve parolayı girin.");
            return;
        }

        if (account.PublicAddress.Length > 0 && !IPAddress.TryParse(account.PublicAddress, out _))
        {
            ErrorText.Text = Loc.T("Genel adres bir IP adresi olmalı, örneğin 203.0.113.20.");
            return;
        }

        var port = LocalPortBox.Text.Trim();
        if (port.Length > 0)
        {
            if (!int.TryParse(port, out var number) || number is < 1 or > 65535)
            {
                ErrorText.Text = Loc.T("Yerel port 1 ile 65535 arasında olmalı.");
                return;
            }
            account.LocalPort = number;
        }

        Result = account;
        DialogResult = true;
    }
}

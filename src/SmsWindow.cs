/*
 * Collects either one number typed into the window or a merged list of recipients, then lets the
 * user pick a template and insert placeholder buttons. Every edit refills the message for the
 * first recipient to refresh the counter and preview. Sending goes one of two ways: without a CRM
 * it loops over the recipients one request at a time through SmsService, using a decrypted
 * password; with a CRM it hands the whole list to the CRM in a single request. While a send runs,
 * _sending blocks a second send and cancels closing. Finish writes Summary and closes the window
 * with DialogResult true only when nothing failed.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Softphone;

/// <summary>
/// SMS servisinin API'si ya da CRM üzerinden tek numaraya veya birden çok numaraya
/// SMS gönderme penceresi.
/// </summary>
public partial class SmsWindow : Window
{
    private readonly SmsSettings _settings;
    private readonly CrmMode? _crm;
    /// <summary>
    /// Taken from the CRM mode when one is given, otherwise from the settings; it is used only to
    /// count message parts.
    /// </summary>
    private readonly int _encoding;
    private readonly List<Recipient> _recipients;
    private readonly Func<string, string> _nameOf;
    private readonly string _extension;
    /// <summary>
    /// True from SetEditing(false) until the send loop or CRM request ends; OnSend and the Closing
    /// handler both check it.
    /// </summary>
    private bool _sending;
    /// <summary>
    /// Set only by the Closing handler in direct mode and reset when a direct send starts; the loop
    /// checks it before each recipient.
    /// </summary>
    private bool _stopRequested;

    /// <summary>Yapılan gönderimin özeti — çağıran geçmişe kaydedebilsin diye.
    /// Tüm alıcılara gönderilince pencere DialogResult true ile kapanır.</summary>
    public string Summary { get; private set; } = "";

    public SmsWindow(SmsSettings settings,
        IEnumerable<(string Name, string Number)> recipients,
        Func<string, string> nameOf, string extension, CrmMode? crm = null)
    {
        InitializeComponent();
        Theme.Apply(this);

        // A close request during a send is always cancelled. In direct mode the loop marks the
        // remaining recipients unsent and stops. The single CRM request cannot be interrupted, so
        // the user is only told to wait.
        Closing += (_, e) =>
        {
            if (!_sending) return;
            e.Cancel = true;
            if (_crm is null)
            {
                _stopRequested = true;
                ShowStatus(Loc.T("Gönderim durduruluyor; kalan alıcılara gönderilmeyecek."), false);
                return;
            }
            ShowStatus(Loc.T("Gönderim sürüyor, lütfen bekleyin."), true);
        };

        _settings = settings;
        _crm = crm;
        _encoding = crm?.Encoding ?? settings.Encoding;
        _nameOf = nameOf;
        _extension = extension;

        // API biçimi aynı olan numaralar tek alıcı sayılır; ilkinin adı kalır.
        _recipients = recipients
            .GroupBy(r => SmsService.ToApiNumber(r.Number) ?? r.Number)
            .Select(g => new Recipient
            {
                Name = g.First().Name, Number = g.First().Number
            })
            .ToList();

        // Bulk means more than one recipient after merging; with zero recipients the single panel
        // shows an empty NumberBox.
        bool bulk = _recipients.Count > 1;
        SinglePanel.Visibility = bulk ? Visibility.Collapsed : Visibility.Visible;
        BulkPanel.Visibility = bulk ? Visibility.Visible : Visibility.Collapsed;
        if (bulk)
        {
            BulkTitle.Text = Loc.F("{0} alıcı — her birine kendi adıyla gönderilir", _recipients.Count);
            RecipientList.ItemsSource = _recipients;
        }
        else
        {
            NumberBox.Text = _recipients.FirstOrDefault()?.Number ?? "";
        }

        // A CRM template uses its English text only when the UI is English and that text is
        // non-empty; otherwise it uses the Turkish text.
        IEnumerable<SmsTemplate> templates = crm is not null
            ? crm.Templates.Select(t => new SmsTemplate
            {
                Name = t.Name,
                Text = Loc.IsEnglish && t.TextEn is { Length: > 0 } ? t.TextEn : t.TextTr
            })
            : settings.Templates;

        // The leading placeholder is a string, not an SmsTemplate, so OnTemplateSelected ignores
        // it and leaves the message untouched.
        TemplateBox.ItemsSource = new object[] { Loc.T("(Şablon yok)") }
            .Concat(templates).ToList();
        TemplateBox.SelectedIndex = 0;

        foreach (var variable in SmsService.Variables)
        {
            var button = new Button
            {
                Content = variable,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 12,
            };
            // Each foreach iteration captures its own variable, so each button inserts its own
            // placeholder.
            button.Click += (_, _) => SmsSettingsWindow.Insert(MessageInput, variable);
            VariablePanel.Children.Add(button);
        }

        UpdatePreview();
        // Focuses the message when a target is already known; otherwise it focuses the number box.
        Loaded += (_, _) => (bulk || NumberBox.Text.Length > 0 ? (Control)MessageInput : NumberBox).Focus();
    }

    /// <summary>Tek numarada elle yazılan hedef de alıcı listesinin başına geçer.</summary>
    private Recipient? First => _recipients.Count <= 1
        ? new Recipient { Name = _nameOf(NumberBox.Text.Trim()), Number = NumberBox.Text.Trim() }
        : _recipients[0];

    private void OnNumberChanged(object sender, TextChangedEventArgs e)
    {
        var name = _nameOf(NumberBox.Text.Trim());
        NameText.Text = name.Length > 0 ? Loc.F("Rehberde: {0}", name) : Loc.T("Rehberde kayıtlı değil");
        UpdatePreview();
    }

    private void OnTemplateSelected(object sender, SelectionChangedEventArgs e)
    {
        if (TemplateBox.SelectedItem is not SmsTemplate template) return;
        MessageInput.Text = template.Text;
        MessageInput.CaretIndex = MessageInput.Text.Length;
    }

    private void OnMessageChanged(object sender, TextChangedEventArgs e) => UpdatePreview();

    private void UpdatePreview()
    {
        // TextChanged handlers can run while InitializeComponent is still building the tree,
        // before PreviewText is assigned.
        if (PreviewText is null) return;
        var first = First;
        // The counter measures the filled text, so a long recipient name can raise the part count
        // above that of the raw template.
        var text = first is null ? MessageInput.Text : SmsService.Fill(MessageInput.Text, first.Name, first.Number, _extension);
        int parts = SmsService.Parts(text, _encoding);
        CounterText.Text = Loc.F("{0} karakter · {1} SMS", text.Length, parts);

        // The preview box appears only when the raw message contains a placeholder, matched
        // case-insensitively.
        bool hasVariables = SmsService.Variables.Any(v =>
            MessageInput.Text.Contains(v, StringComparison.OrdinalIgnoreCase));
        PreviewBorder.Visibility = hasVariables ? Visibility.Visible : Visibility.Collapsed;
        PreviewTitle.Text = _recipients.Count > 1 && first is not null
            ? Loc.F("Önizleme ({0})", first.Name.Length > 0 ? first.Name : first.Number)
            : Loc.T("Önizleme");
        PreviewText.Text = text;
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        if (_sending) return;

        if (MessageInput.Text.Trim().Length == 0)
        {
            ShowStatus(Loc.T("Mesaj yazın."), false);
            return;
        }
        // In single mode the list is rebuilt from NumberBox, so whatever the user typed replaces
        // the number passed to the constructor.
        if (_recipients.Count <= 1)
        {
            var number = NumberBox.Text.Trim();
            _recipients.Clear();
            _recipients.Add(new Recipient { Name = _nameOf(number), Number = number });
        }

        var unreachable = _recipients.Where(r => SmsService.ToApiNumber(r.Number) is null).ToList();
        // Only a lone invalid number stops the send here; in bulk, invalid numbers are marked per
        // row instead.
        if (_recipients.Count == 1 && unreachable.Count == 1)
        {
            ShowStatus(Loc.T("Geçerli bir cep telefonu numarası girin (dahili numaralara SMS gönderilemez)."), false);
            return;
        }

        if (_crm is not null)
        {
            await SendThroughCrm(_crm);
            return;
        }

        string password;
        // The password is read before _sending is set, so a failure leaves the window editable.
        try { password = Storage.Unprotect(_settings.ProtectedPassword); }
        catch (Exception)
        {
            ShowStatus(Loc.T("SMS parolası okunamadı. Ayarlar → SMS ayarları'ndan parolayı yeniden girin."), false);
            return;
        }

        _sending = true;
        _stopRequested = false;
        SetEditing(false);

        int sent = 0, failed = 0;
        string lastError = "";
        // Each send is awaited in turn, so the UI thread stays free between requests and a close
        // request can set _stopRequested mid-loop.
        foreach (var (recipient, index) in _recipients.Select((r, i) => (r, i)))
        {
            if (_stopRequested)
            {
                recipient.Status = Loc.T("Gönderilmedi");
                failed++;
                continue;
            }

            // The counter is one-based; the third of ten recipients shows 3/10.
            ShowStatus(Loc.F("Gönderiliyor… {0}/{1}", index + 1, _recipients.Count), true);

            var apiNumber = SmsService.ToApiNumber(recipient.Number);
            if (apiNumber is null)
            {
                recipient.Status = Loc.T("Geçersiz numara");
                failed++;
                continue;
            }

            // Placeholders are filled separately for each recipient with that recipient's name and
            // number.
            var message = SmsService.Fill(MessageInput.Text, recipient.Name, recipient.Number, _extension);
            var result = await SmsService.Send(_settings, password, apiNumber, message);
            recipient.Status = result.Ok ? Loc.T("Gönderildi") : Loc.T("Hata");
            Log.Write($"SMS {(result.Ok ? "gönderildi" : "gönderilemedi")}: {apiNumber} {result.Message}");
            if (result.Ok) sent++;
            else { failed++; lastError = result.Message; }
        }

        // Cleared before Finish because setting DialogResult raises Closing, which would cancel
        // the close while _sending is still true.
        _sending = false;
        Finish(sent, failed, lastError);
    }

    /// <summary>Mesajı tüm alıcılar için tek istekte CRM'e iletir; değişkenleri CRM doldurur.</summary>
    private async Task SendThroughCrm(CrmMode crm)
    {
        // A null API shows the revoked-session message and returns before anything is disabled.
        using var api = crm.Session.CreateDeviceApi(null);
        if (api is null)
        {
            ShowStatus(CrmMessages.For(CrmError.Revoked, null, null), false);
            return;
        }

        _sending = true;
        SetEditing(false);
        // The single request covers everyone, so the counter shows the full count at once, for
        // example 4/4.
        ShowStatus(Loc.F("Gönderiliyor… {0}/{1}", _recipients.Count, _recipients.Count), true);

        // Uses no cancellation token, which is why the Closing handler only asks the user to wait
        // in CRM mode.
        var call = await api.SendSmsAsync(
            _recipients.Select(r => (r.Number, r.Name)).ToList(),
            MessageInput.Text, Loc.Current, CancellationToken.None);
        _sending = false;

        // On a failed request, editing is re-enabled even in bulk mode and the error is passed to
        // OnFailed.
        if (!call.Ok || call.Value is null)
        {
            Log.Write($"CRM SMS gönderilemedi: {call.Error} {call.Code}");
            ShowStatus(CrmSmsMessages.ForProblem(call.Error, call.Code, call.RetryAfter, call.MinVersion), false);
            SetEditing(true);
            crm.OnFailed?.Invoke(call.Error);
            return;
        }

        var result = call.Value;
        string lastError = "";
        foreach (var item in result.Items)
        {
            // Item indices refer to positions in _recipients in the order sent; out-of-range
            // indices are skipped.
            if (item.Index < 0 || item.Index >= _recipients.Count) continue;
            bool queued = item.Status == "queued";
            _recipients[item.Index].Status = queued ? Loc.T("Gönderildi") : CrmSmsMessages.ForItem(item.ErrorCode);
            // Only the last rejected item's message is kept for the status line.
            if (!queued) lastError = CrmSmsMessages.ForItem(item.ErrorCode);
        }

        Log.Write($"CRM SMS: {result.Queued} kuyrukta, {result.Rejected} reddedildi");
        // The totals come from the CRM result, not from counting the items above.
        Finish(result.Queued, result.Rejected, lastError);
    }

    private void Finish(int sent, int failed, string lastError)
    {
        // Skips all work once the window is no longer loaded, for example after it has been
        // closed.
        if (!IsLoaded) return;
        // Examples: 1 sent, 0 failed gives "SMS gönderildi"; 5 sent gives "5 SMS gönderildi"; 3
        // sent, 2 failed gives the combined form.
        Summary = failed == 0
            ? (sent == 1 ? Loc.T("SMS gönderildi") : Loc.F("{0} SMS gönderildi", sent))
            : Loc.F("{0} SMS gönderildi, {1} gönderilemedi", sent, failed);

        if (failed == 0)
        {
            // Setting DialogResult closes the window, and the caller can then read Summary.
            DialogResult = true;
            return;
        }

        ShowStatus(Summary + (lastError.Length > 0 ? ". " + lastError : ""), false);
        // Failures leave the window open, so the cancel button is relabelled as a plain close.
        CloseButton.Content = Loc.T("Kapat");
        // Only single mode re-enables editing so the number can be corrected; in bulk mode Send
        // stays disabled, which prevents resending to the whole list.
        if (_recipients.Count == 1)
            SetEditing(true);
    }

    private void SetEditing(bool enabled)
    {
        NumberBox.IsEnabled = TemplateBox.IsEnabled = MessageInput.IsEnabled = SendButton.IsEnabled = enabled;
    }

    private void ShowStatus(string text, bool ok)
    {
        StatusText.Text = text;
        // A resource reference follows theme changes; ok picks the muted colour, otherwise the
        // error colour.
        StatusText.SetResourceReference(Control.ForegroundProperty, ok ? "InkMuted" : "Err");
    }

    /// <summary>Alıcı listesindeki tek bir satır — gönderim sırasında durumu
    /// (Gönderildi / Hata / Gönderilmedi) kendi içinde günceller.</summary>
    public sealed class Recipient : INotifyPropertyChanged
    {
        public string Name { get; init; } = "";
        /// <summary>
        /// Only Status raises PropertyChanged, so a later change to Name or Number would not
        /// refresh the list row.
        /// </summary>
        public string Number { get; set; } = "";

        private string _status = "";
        public string Status
        {
            get => _status;
            set { _status = value; PropertyChanged?.Invoke(this, new(nameof(Status))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>Gönderimin CRM üzerinden yapılması için gereken oturum, şablonlar ve kodlama.</summary>
    public sealed record CrmMode(
        CrmSession Session,
        IReadOnlyList<CrmSmsTemplate> Templates,
        int Encoding,
        Action<CrmError>? OnFailed);
}

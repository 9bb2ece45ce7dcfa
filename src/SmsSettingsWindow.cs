/*
 * Edits a copy of the SMS settings in a dialog and returns a new settings object only when OK
 * passes validation. The constructor fills the controls from the copy. Current() builds a fresh
 * copy from the controls for each credit check, sender lookup and the final save, and Password()
 * supplies either the typed password or the stored one. Templates are edited in place in an
 * observable list shown by TemplateBox. The _loading flag stops OnTemplateEdited from writing back
 * while code is filling the editor boxes itself.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Softphone;

public partial class SmsSettingsWindow : Window
{
    /// <summary>
    /// The position in this array is the stored Encoding value, so the order must not change.
    /// </summary>
    private static readonly string[] Encodings = { "GSM (Türkçe karakter yok)", "Türkçe", "Unicode" };

    private readonly SmsSettings _settings;
    private readonly ObservableCollection<SmsTemplate> _templates;
    private bool _loading;

    public SmsSettings Result { get; private set; }

    public SmsSettingsWindow(SmsSettings current)
    {
        InitializeComponent();
        Theme.Apply(this);

        // Edits go to a clone, and Result starts as a second, unedited clone, so closing without
        // OK yields the original values.
        _settings = current.Clone();
        Result = current.Clone();

        ApiUrlBox.Text = _settings.ApiUrl;
        UserBox.Text = _settings.User;
        PasswordHint.Visibility = _settings.ProtectedPassword.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        SenderBox.Text = _settings.Sender;
        EncodingBox.ItemsSource = Encodings.Select(Loc.T).ToList();
        // An out-of-range stored value is pulled into range: 5 becomes 2 and -1 becomes 0.
        EncodingBox.SelectedIndex = Math.Clamp(_settings.Encoding, 0, Encodings.Length - 1);

        _templates = new ObservableCollection<SmsTemplate>(_settings.Templates);
        TemplateBox.ItemsSource = _templates;
        TemplateBox.SelectedIndex = _templates.Count > 0 ? 0 : -1;
        UpdateEditor();

        // Adds one button per variable, and each button inserts its token at the caret in the
        // template text.
        foreach (var variable in SmsService.Variables)
        {
            var button = new Button
            {
                Content = variable,
                Margin = new Thickness(0, 0, 4, 4),
                Padding = new Thickness(8, 2, 8, 2),
                FontSize = 12
            };
            button.Click += (_, _) => Insert(TemplateTextBox, variable);
            VariablePanel.Children.Add(button);
        }
        VariableHint.Text = Loc.T("Değişkenler gönderimde alıcıya göre doldurulur. {ad} rehberdeki kayıtlı addır; kayıtlı değilse boş kalır.");

        // The credit check runs on its own only for configured settings, and it waits until the
        // window has loaded.
        if (_settings.IsConfigured)
            Loaded += async (_, _) => await RefreshCredit(manual: false);
    }

    internal static void Insert(TextBox box, string text)
    {
        // Inserts the text at the caret and puts the caret after it: for "Hi " with the caret at
        // 3, inserting "{ad}" leaves the caret at 7.
        var at = box.CaretIndex;
        box.Text = box.Text.Insert(at, text);
        box.CaretIndex = at + text.Length;
        box.Focus();
    }

    /// <summary>Kutudaki şifre öncelikli; boşsa kayıtlı (koruyucudan açılan) hali kullanılır.</summary>
    private string Password()
    {
        if (PasswordInput.Password.Length > 0) return PasswordInput.Password;
        try
        {
            // If the stored password can't be unprotected, an empty password is used and no error
            // is raised.
            return _settings.ProtectedPassword.Length > 0 ? Storage.Unprotect(_settings.ProtectedPassword) : "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private SmsSettings Current()
    {
        var s = _settings.Clone();
        s.ApiUrl = ApiUrlBox.Text.Trim();
        s.User = UserBox.Text.Trim();
        s.Sender = SenderBox.Text.Trim();
        // With no encoding selected the index is -1, which is saved as 0.
        s.Encoding = Math.Max(0, EncodingBox.SelectedIndex);
        return s;
    }

    private async void OnLoadSenders(object sender, RoutedEventArgs e)
    {
        TestText.Text = Loc.T("Başlıklar getiriliyor…");
        var (res, senders) = await SmsService.Senders(Current(), Password());
        if (!res.Ok)
        {
            TestText.Text = res.Message;
            return;
        }
        var keep = SenderBox.Text;
        SenderBox.ItemsSource = senders;
        // The typed sender is kept if it is in the list or the list is empty; otherwise the first
        // approved sender replaces it.
        SenderBox.Text = senders.Contains(keep) || senders.Count == 0 ? keep : senders[0];
        TestText.Text = senders.Count == 0 ? Loc.T("Hesapta onaylı başlık bulunamadı.") : Loc.F("{0} onaylı başlık bulundu.", senders.Count);
        if (senders.Count > 0)
            SenderBox.IsDropDownOpen = true;
    }

    private async void OnTest(object sender, RoutedEventArgs e) => await RefreshCredit(manual: true);

    private async Task RefreshCredit(bool manual)
    {
        CreditText.Text = "…";
        if (manual)
            TestText.Text = Loc.T("Deneniyor…");
        var (res, credit) = await SmsService.Credit(Current(), Password());
        // A missing credit value shows "?", and a failed request shows a dash.
        CreditText.Text = res.Ok ? credit ?? "?" : "—";
        // Automatic checks stay silent on success and show only failures.
        if (manual || !res.Ok)
        {
            TestText.Text = res.Message;
            TestText.SetResourceReference(Control.ForegroundProperty, res.Ok ? "Ok" : "Err");
        }
    }

    private void OnTemplateSelected(object sender, SelectionChangedEventArgs e) => UpdateEditor();

    private void UpdateEditor()
    {
        // Filling the boxes fires TextChanged, and the flag keeps that from being saved back into
        // the template.
        _loading = true;
        var current = TemplateBox.SelectedItem as SmsTemplate;
        TemplateEditor.IsEnabled = current != null;
        TemplateNameBox.Text = current?.Name ?? "";
        TemplateTextBox.Text = current?.Text ?? "";
        _loading = false;
    }

    private void OnTemplateEdited(object sender, TextChangedEventArgs e)
    {
        if (_loading || TemplateBox.SelectedItem is not SmsTemplate current)
            return;
        current.Text = TemplateTextBox.Text;
        if (current.Name != TemplateNameBox.Text)
        {
            current.Name = TemplateNameBox.Text;
            // Liste adı göstermeli; ad değişince girişi yansıt.
            var index = TemplateBox.SelectedIndex;
            _loading = true;
            // Replacing the slot raises a Replace notification, so the list shows the new name.
            // The index and caret are restored in case that refresh moved the selection or
            // refilled the name box.
            _templates[index] = current;
            TemplateBox.SelectedIndex = index;
            _loading = false;
            TemplateNameBox.CaretIndex = TemplateNameBox.Text.Length;
        }
    }

    private void OnTemplateAdd(object sender, RoutedEventArgs e)
    {
        var t = new SmsTemplate { Name = Loc.F("Şablon {0}", _templates.Count + 1) };
        _templates.Add(t);
        TemplateBox.SelectedItem = t;
        TemplateNameBox.Focus();
        TemplateNameBox.SelectAll();
    }

    private void OnTemplateDelete(object sender, RoutedEventArgs e)
    {
        if (TemplateBox.SelectedItem is SmsTemplate current)
        {
            var index = TemplateBox.SelectedIndex;
            _templates.Remove(current);
            // The selection stays at the same position or moves to the new last item. Deleting the
            // only template gives -1, which disables the editor.
            TemplateBox.SelectedIndex = Math.Min(index, _templates.Count - 1);
        }
    }

    private void OnOk(object sender, RoutedEventArgs e)
    {
        var result = Current();
        // An empty address is allowed; only a non-empty address is checked.
        if (result.ApiUrl.Length > 0 && !SmsService.IsAllowedApiUrl(result.ApiUrl))
        {
            ErrorText.Text = Loc.T("SMS API adresi yalnızca https://….telsam.com.tr olabilir.");
            return;
        }
        if (_templates.Any(t => t.Name.Trim().Length == 0 || t.Text.Trim().Length == 0))
        {
            ErrorText.Text = Loc.T("Her şablonun adı ve metni dolu olmalı.");
            return;
        }
        // Without a typed password, the protected password already in the copy is kept.
        if (PasswordInput.Password.Length > 0)
            result.ProtectedPassword = Storage.Protect(PasswordInput.Password);
        // Saves trimmed copies of the templates, not the objects that were edited in the dialog.
        result.Templates = _templates.Select(t => new SmsTemplate { Name = t.Name.Trim(), Text = t.Text.Trim() }).ToList();
        Result = result;
        DialogResult = true;
    }
}

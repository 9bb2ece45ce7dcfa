/*
 * Loads a Settings object into the controls, lets the user edit it, and on a successful save
 * builds a new Settings into Result and closes with DialogResult true. The codec lists are two
 * observable collections bound to the list boxes; the add, remove and move handlers change only
 * these collections, and OnSave copies the enabled one in its current order. The SMS and
 * phone-system account values are held in fields that the nested dialogs replace, and when the
 * window is CRM-managed those dialogs cannot be opened. OnSave runs its checks in order and stops
 * at the first failure, showing the message in ErrorText and leaving Result unchanged.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Softphone;

/// <summary>
/// Ayarlar penceresi. Kaydedildiğinde yapılan değişiklikler Result'ta döner.
/// Kurulu olmayan (portable) kullanmada başlangıçta başlat seçeneği gösterilmez.
/// </summary>
public partial class SettingsWindow : Window
{
    /// <summary>
    /// Kept only to carry AlwaysOnTop, Theme and Language, which this window does not edit, into
    /// Result.
    /// </summary>
    private readonly Settings _current;
    /// <summary>
    /// Codecs offered but not enabled; add and remove move an item between this list and the
    /// enabled one.
    /// </summary>
    private readonly ObservableCollection<string> _available;
    /// <summary>
    /// Enabled codecs in priority order; OnSave saves them in this order.
    /// </summary>
    private readonly ObservableCollection<string> _enabled;
    private readonly bool _installed;
    private readonly bool _crmManaged;
    private SmsSettings _sms;
    private PbxApiSettings _pbx;

    /// <summary>
    /// Display entry meaning no specific device; DeviceOf turns it back into an empty string.
    /// </summary>
    private static string DefaultDevice => Loc.T("Windows varsayılanı");
    /// <summary>
    /// The two FillYesNo labels; the saved flag is true only when AllCalls is selected.
    /// </summary>
    private static string No => Loc.T("Hayır");
    private static string AllCalls => Loc.T("Tüm aramalar");

    /// <summary>
    /// Stays a default Settings until OnSave gets past every check.
    /// </summary>
    public Settings Result { get; private set; } = new();

    public SettingsWindow(Settings current, bool installed = false, bool crmManaged = false)
    {
        _crmManaged = crmManaged;
        InitializeComponent();
        Theme.Apply(this);
        _current = current;

        // Zil sesi
        RingtoneBox.Text = current.RingtonePath;

        // Ses cihazları; artık bulunmayan kayıtlı cihaz yine de listede kalır.
        var playback = SipPhone.OutputDevices();
        FillDevices(RingDeviceBox, playback, current.RingDevice);
        FillDevices(SpeakerBox, playback, current.SpeakerDevice);
        FillDevices(MicrophoneBox, SipPhone.InputDevices(), current.MicrophoneDevice);

        // Kodek listeleri: etkinler sırayla, geri kalanı ayrı listede.
        var supported = SipPhone.SupportedCodecs();
        // Saved codecs that are not supported are dropped and the saved order is kept. For
        // example, saved [PCMU, OPUS, PCMA] with supported [PCMA, PCMU, G729] gives enabled [PCMU,
        // PCMA] and available [G729].
        _enabled = new ObservableCollection<string>(current.Codecs.Where(supported.Contains));
        _available = new ObservableCollection<string>(supported.Except(_enabled));
        AvailableList.ItemsSource = _available;
        EnabledList.ItemsSource = _enabled;

        // Otomatik cevap ve gelen aramaları reddetme.
        FillYesNo(AutoAnswerBox, current.AutoAnswer);
        FillYesNo(DenyBox, current.DenyIncoming);
        VoicemailBox.Text = current.VoicemailNumber;

        // Ses ve hata ayıklama
        SoundEventsBox.IsChecked = current.SoundEvents;
        KeyTonesBox.IsChecked = current.KeyTones;
        LogBox.IsChecked = current.EnableLog;

        // SMS ve santral hesapları kopya üzerinde düzenlenir; kaydedilmezse mevcut ayarlar değişmez.
        _sms = current.Sms.Clone();
        UpdateSmsStatus();
        _pbx = current.Pbx.Clone();
        UpdatePbxStatus();
        RecordFolderBox.Text = current.EffectiveRecordingFolder;
        RecordBox.IsChecked = current.SaveRecordings;
        // Called directly because setting IsChecked to false when it is already false raises no
        // Unchecked event, so the folder row would otherwise keep its enabled look.
        OnRecordToggled(this, new RoutedEventArgs());

        _installed = installed;
        AutostartBox.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
        // Reads the real autostart state even when the box is hidden; it is written back only on
        // save and only when installed.
        AutostartBox.IsChecked = Integration.IsAutostartEnabled();

        // CRM'den açıldıysa bu ayarlar CRM sistem ayarlarından yapılır.
        if (crmManaged)
            foreach (var button in new[] { PbxSettingsButton, SmsSettingsButton })
            {
                button.IsEnabled = false;
                button.ToolTip = Loc.T("Bu ayarlar CRM'den yönetiliyor");
                // WPF does not show tooltips on disabled elements unless this is set.
                ToolTipService.SetShowOnDisabled(button, true);
            }
    }

    /// <summary>Listenin başına Windows varsayılanını koyar; artık bulunmayan kayıtlı cihazı da listede tutar.</summary>
    private static void FillDevices(ComboBox box, IEnumerable<string> devices, string selected)
    {
        // The selected value must not be null; an empty value means the default entry. For
        // example, devices [A, B] with selected "C" gives [default, A, B, C] with C selected.
        var items = new[] { DefaultDevice }.Concat(devices).ToList();
        if (selected.Length > 0 && !items.Contains(selected)) items.Add(selected);
        box.ItemsSource = items;
        box.SelectedItem = selected.Length > 0 ? selected : DefaultDevice;
    }

    private static void FillYesNo(ComboBox box, bool value)
    {
        box.ItemsSource = new[] { No, AllCalls };
        box.SelectedItem = value ? AllCalls : No;
    }

    /// <summary>
    /// Returns an empty string when the default entry is selected or nothing is selected.
    /// </summary>
    private static string DeviceOf(ComboBox box) =>
        box.SelectedItem as string is { } s && s != DefaultDevice ? s : "";

    private void OnRingtoneBrowse(object sender, RoutedEventArgs e)
    {
        var current = RingtoneBox.Text;
        var dlg = new OpenFileDialog
        {
            Title = Loc.T("Zil sesi seçin"),
            Filter = Loc.T("WAV dosyası") + " (*.wav)|*.wav",
            InitialDirectory = current.Length > 0 && File.Exists(current)
                ? Path.GetDirectoryName(current)
                : AppInfo.SoundPath("Ziller"),
        };
        if (dlg.ShowDialog(this) == true)
            RingtoneBox.Text = dlg.FileName;
    }

    private void OnRingtoneClear(object sender, RoutedEventArgs e) =>
        RingtoneBox.Text = "";

    private void UpdatePbxStatus() => PbxStatusText.Text = _crmManaged
        ? Loc.T("Bu ayarlar CRM'den yönetiliyor")
        : Loc.T(_pbx.IsConfigured ? "Santral API ayarlı" : "Santral API ayarlanmadı");

    private void OnPbxSettings(object sender, RoutedEventArgs e)
    {
        // The CRM check repeats the disabled-button guard; the dialog opens only when
        // AdminPasswordWindow.Ask returns true.
        if (_crmManaged || !AdminPasswordWindow.Ask(this)) return;
        var window = new PbxApiWindow(_pbx) { Owner = this };
        // On cancel the previous _pbx stays, so the edits made in the dialog are lost.
        if (window.ShowDialog() == true) { _pbx = window.Result; UpdatePbxStatus(); }
    }

    /// <summary>Önce hemen "SMS hesabı ayarlı" yazar; kalan kredi sunucudan
    /// gelince "· Kalan kredi: X" ekler. Sorgu için saklanan şifre çözülür;
    /// çözülemezse yalnızca özet kalır.</summary>
    private async void UpdateSmsStatus()
    {
        if (_crmManaged)
        {
            SmsStatusText.Text = Loc.T("Bu ayarlar CRM'den yönetiliyor");
            return;
        }

        if (!_sms.IsConfigured)
        {
            SmsStatusText.Text = Loc.T("SMS hesabı ayarlanmadı");
            return;
        }

        var summary = Loc.T("SMS hesabı ayarlı");
        SmsStatusText.Text = summary;
        // The credit query and the later ReferenceEquals check both use this snapshot, so
        // reassigning _sms during the await makes the check fail.
        var sms = _sms;
        string password;
        try { password = Storage.Unprotect(sms.ProtectedPassword); }
        catch (Exception) { return; }

        // A successful result with no credit value shows "?".
        var (result, credit) = await SmsService.Credit(sms, password);
        if (!ReferenceEquals(sms, _sms)) return;           // hesap bu arada değiştiyse eski sonuç yazılmaz
        SmsStatusText.Text = result.Ok
            ? $"{summary} · {Loc.F("Kalan kredi: {0}", credit ?? "?")}"
            : summary;
    }

    private void OnSmsSettings(object sender, RoutedEventArgs e)
    {
        if (_crmManaged || !AdminPasswordWindow.Ask(this)) return;
        var window = new SmsSettingsWindow(_sms) { Owner = this };
        if (window.ShowDialog() == true) { _sms = window.Result; UpdateSmsStatus(); }
    }

    /// <summary>
    /// Kayıt kapatılınca kayıt klasörü satırı pasifleşir ve açıklamasıyla
    /// birlikte silikleştirilir.
    /// </summary>
    private void OnRecordToggled(object sender, RoutedEventArgs e)
    {
        // Pencere yüklenirken onay kutusunun olayı alanlar bağlanmadan gelebilir.
        if (RecordFolderRow == null || RecordHint == null) return;
        var on = RecordBox.IsChecked == true;
        RecordFolderRow.IsEnabled = on;
        RecordFolderRow.Opacity = RecordHint.Opacity = on ? 1 : 0.5;
    }

    private void OnRecordFolderBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFolderDialog
        {
            Title = Loc.T("Kayıtların saklanacağı klasörü seçin"),
            InitialDirectory = Directory.Exists(RecordFolderBox.Text) ? RecordFolderBox.Text : "",
        };
        if (dlg.ShowDialog(this) == true) RecordFolderBox.Text = dlg.FolderName;
    }

    /// <summary>Klasör yoksa önce oluşturur.</summary>
    private void OnRecordFolderOpen(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating a folder that already exists does nothing. An empty or invalid path throws,
            // and the message is shown in ErrorText.
            Directory.CreateDirectory(RecordFolderBox.Text);
            // UseShellExecute lets the shell open the folder path in the file browser.
            Process.Start(new ProcessStartInfo(RecordFolderBox.Text) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorText.Text = Loc.T("Klasör açılamadı:") + " " + ex.Message;
        }
    }

    private void OnCodecAdd(object sender, RoutedEventArgs e)
    {
        if (AvailableList.SelectedItem is string codec)
        {
            _available.Remove(codec);
            // A newly added codec goes to the end, so it has the lowest priority.
            _enabled.Add(codec);
        }
    }

    private void OnCodecRemove(object sender, RoutedEventArgs e)
    {
        if (EnabledList.SelectedItem is string codec)
        {
            _enabled.Remove(codec);
            _available.Add(codec);
        }
    }

    private void OnCodecUp(object sender, RoutedEventArgs e) => MoveCodec(-1);
    private void OnCodecDown(object sender, RoutedEventArgs e) => MoveCodec(1);

    private void MoveCodec(int offset)
    {
        // SelectedIndex is -1 when nothing is selected. With three enabled codecs, moving index 0
        // up gives target -1 and moving index 2 down gives target 3; both are ignored.
        var index = EnabledList.SelectedIndex;
        var target = index + offset;
        if (index >= 0 && target >= 0 && target < _enabled.Count)
            _enabled.Move(index, target);
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // An earlier error message stays visible until a later check overwrites it or the window
        // closes.
        if (_enabled.Count == 0)
        {
            ErrorText.Text = Loc.T("En az bir ses çözücüyü etkinleştirin.");
            return;
        }

        // Santral yalnızca G729, PCMA ve PCMU'yu destekliyor; hiçbiri etkin
        // değilse aramalar kurulamaz, bu yüzden kaydetmeden reddedilir.
        if (!_enabled.Any(c => c is "G729" or "PCMA" or "PCMU"))
        {
            ErrorText.Text = Loc.T("Santral G729, PCMA ve PCMU'yu destekliyor. Aramaların kurulabilmesi için bunlardan en az birini etkin bırakın.");
            return;
        }

        // The trimmed path is used both by the write check and by the saved value.
        var folder = RecordFolderBox.Text.Trim();
        // When CRM-managed, the phone-system settings are not checked here.
        if (RecordBox.IsChecked == true && !_crmManaged && !_pbx.IsConfigured)
        {
            ErrorText.Text = Loc.T("Kayıtlar santralden alınır; önce Santral API bilgilerini girin.");
            return;
        }

        // Kayıt açıksa klasör oluşturulur ve yazılabildiği denenir.
        if (RecordBox.IsChecked == true)
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Gerçek yazma denemesi: klasöre yazılamıyorsa özellik açık
                // görünüp hiçbir yere kaydetmezdi.
                var probe = Path.Combine(folder, $".yazma-denemesi-{Guid.NewGuid():N}");
                File.WriteAllBytes(probe, []);
                File.Delete(probe);
            }
            catch (Exception ex)
            {
                ErrorText.Text = Loc.T("Kayıt klasörüne yazılamıyor:") + " " + ex.Message;
                return;
            }
        }

        Result = new Settings
        {
            Sms = _sms,
            Pbx = _pbx,
            SaveRecordings = RecordBox.IsChecked == true,
            // Varsayılan klasör seçildiyse alan boş saklanır; böylece varsayılan
            // klasör değişirse ayar onu izler.
            RecordingFolder = string.Equals(folder, Settings.DefaultRecordingFolder, StringComparison.OrdinalIgnoreCase)
                ? "" : folder,
            RingtonePath = RingtoneBox.Text,
            RingDevice = DeviceOf(RingDeviceBox),
            SpeakerDevice = DeviceOf(SpeakerBox),
            MicrophoneDevice = DeviceOf(MicrophoneBox),
            Codecs = [.. _enabled],
            AutoAnswer = (string)AutoAnswerBox.SelectedItem == AllCalls,
            DenyIncoming = (string)DenyBox.SelectedItem == AllCalls,
            SoundEvents = SoundEventsBox.IsChecked == true,
            KeyTones = KeyTonesBox.IsChecked == true,
            EnableLog = LogBox.IsChecked == true,
            // Pencereden değişmeyen ayarlar mevcut değerleriyle korunur.
            AlwaysOnTop = _current.AlwaysOnTop,
            Theme = _current.Theme,
            VoicemailNumber = VoicemailBox.Text.Trim(),
            Language = _current.Language,
        };

        // Autostart is written to the system right away, not through Result.
        if (_installed)
            Integration.SetAutostart(AutostartBox.IsChecked == true);

        // Setting DialogResult closes the modal window, and ShowDialog returns true to the caller.
        DialogResult = true;
    }
}

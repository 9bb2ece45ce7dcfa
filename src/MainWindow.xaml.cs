/*
 * Runs the main phone window: one SipPhone per complete account is kept in _lines, and user
 * actions go to _phone. That is the line holding the current call, else the default account's
 * line, else the idle _noLine. Line events come in from other threads and are marshalled into
 * ShowRegistration, OnLineState, ShowIncoming and AddCall. ShowState restyles the keypad, call
 * button, timers and ringback for each phone state. Accounts, settings, calls and contacts are
 * loaded from Storage and saved after each change. Linked CRM updates, pairing and update installs
 * wait until no call is active.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using MediaBrush = System.Windows.Media.Brush;

namespace Softphone;

public partial class MainWindow : Window
{
    private const string AppTitle = AppInfo.Name;
    private const string MicOnGlyph = "\uE720";
    private const string MicOffGlyph = "\uF781";
    private const string SpeakerOnGlyph = "\uE767";
    private const string SpeakerOffGlyph = "\uE74F";
    private const string CallGlyphText = "\uE717";
    private const string EndGlyphText = "\uE778";
    /// <summary>
    /// Records per page in the calls list. RefreshCalls rounds up, so 12 filtered records give (12
    /// + 4) / 5 = 3 pages, and 0 records still give one empty page.
    /// </summary>
    private const int CallPageSize = 5;

    /// <summary>
    /// Never yields null. With no call and no default account it falls back to _noLine, which this
    /// window never connects, so calls made on it act on an idle phone instead of throwing.
    /// </summary>
    private SipPhone _phone => _callLine ?? (_book.Current is { } a && _lines.TryGetValue(a, out var line) ? line : _noLine);
    /// <summary>
    /// Keyed by Account. EditAccount and ReplaceManagedAccount put a new Account object into the
    /// book, so the old line is removed under the old key and a new line is added under the new
    /// one.
    /// </summary>
    private readonly Dictionary<Account, SipPhone> _lines = new();
    /// <summary>
    /// Copy of _lines.Values for the callbacks handed to each SipPhone. It is replaced as a whole
    /// through Volatile.Write after every change to _lines, so a reader on another thread sees
    /// either the old array or the new one, never a dictionary being modified.
    /// </summary>
    private SipPhone[] _lineSnapshot = Array.Empty<SipPhone>();
    /// <summary>
    /// The line whose call the UI shows. OnLineState sets it on any non-idle state and clears it
    /// only when that same line goes idle.
    /// </summary>
    private SipPhone? _callLine;
    /// <summary>
    /// Last registration text and online flag per line. ShowRegistrationSummary treats a line with
    /// no entry as still connecting, and RemoveLine drops the entry together with the line.
    /// </summary>
    private readonly Dictionary<SipPhone, (string Text, bool Online)> _lineStatus = new();
    private readonly SipPhone _noLine = new();
    private IncomingWindow? _incoming;
    /// <summary>
    /// At most one local ringback plays: StartRingback only creates a player while this is null,
    /// and every stop path disposes it and sets it back to null.
    /// </summary>
    private RingPlayer? _ringback;
    private Account _account => _book.Current ?? new Account();
    private DateTime _callStart;
    private readonly List<CallRecord> _calls = Storage.LoadCalls();
    private readonly List<Contact> _contacts = Storage.LoadContacts();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly System.Windows.Forms.NotifyIcon _tray = new();
    private readonly UpdateService _updates = new();
    /// <summary>
    /// Retries once a minute while a downloaded update waits for the phone to be idle with no
    /// dialog or incoming window open. TryAutoInstall starts and stops it.
    /// </summary>
    private readonly DispatcherTimer _autoInstallTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// Keeps a call outcome such as a busy or refused result in the status line for 4 seconds. Its
    /// tick then restores the idle summary.
    /// </summary>
    private readonly DispatcherTimer _outcomeTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// The first tick comes 1.5 s after ringing starts with early media. Later ticks run every 500
    /// ms while the call is still ringing out, and each one switches local ringback on or off
    /// depending on whether any packets have arrived.
    /// </summary>
    private readonly DispatcherTimer _earlyMediaTimer = new() { Interval = TimeSpan.FromMilliseconds(1500) };
    /// <summary>
    /// Missed calls the user has not yet seen. Drives the tab header, the taskbar overlay and the
    /// tray badge.
    /// </summary>
    private int _missedCalls;
    /// <summary>
    /// Zero-based page index into the filtered calls. RefreshCalls clamps it whenever the filter or
    /// the list shrinks.
    /// </summary>
    private int _callPage;
    /// <summary>
    /// True while a consult call for an attended transfer is running. The hold button then cancels
    /// the consult, and the transfer button completes it.
    /// </summary>
    private bool _consulting;
    private string? _consultNumber;
    private bool _consultManual;      // manually typed → offer to save after transfer
    /// <summary>
    /// True when at least one line is registered. ShowRegistrationSummary computes it, and it
    /// enables the Call menu items and the do-not-disturb status.
    /// </summary>
    private bool _online;
    private bool _speakerMuted;
    /// <summary>
    /// Set first thing in Exit and InstallUpdate. While set, OnClosing lets the window really close
    /// and CRM sync results are ignored.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// Set during the 700 ms refresh spin, so F5 or button presses inside that time are ignored.
    /// </summary>
    private bool _refreshing;
    // Disconnects are chained so a late one can't overwrite a fresh registration.
    private Task _disconnecting = Task.CompletedTask;
    private readonly AccountBook _book = Storage.LoadAccounts();
    private Settings _settings = Storage.LoadSettings();
    /// <summary>
    /// Last summary text built by ShowRegistrationSummary, starting as the no-account text.
    /// </summary>
    private string _registrationText = "Hesap yok";
    /// <summary>
    /// One of the filter button tags: "all", "in", "out" or "missed". FilteredCalls treats any
    /// other value as "all".
    /// </summary>
    private string _callFilter = "all";
    private readonly CrmSession _crm = new(new FileCrmLinkStore());
    private readonly DispatcherTimer _crmTimer = new() { Interval = CrmSyncInterval };
    /// <summary>
    /// Prevents overlapping syncs. A timer tick or a manual sync that arrives while one is in
    /// flight simply returns.
    /// </summary>
    private bool _crmSyncing;
    /// <summary>
    /// Last CRM error shown in a dialog. Automatic syncs don't show the same notice twice in a row,
    /// but manual syncs always show it again.
    /// </summary>
    private CrmError _crmNoticeShown = CrmError.None;
    /// <summary>
    /// The CRM timer tick applies a pending pairing first, then a held result. It retries every
    /// CrmRetryInterval until no call is active.
    /// </summary>
    private CrmSyncResult? _crmPending;   // update held back until the call ends
    private Account? _pairedPending;      // a device code arrived mid-call
    /// <summary>
    /// Outbound caller number per SIP user, filled only by successful PBX lookups. A lookup that
    /// fails or times out is retried the next time SMS is opened.
    /// </summary>
    private readonly Dictionary<string, string> _outboundNumbers = new();

    private static readonly TimeSpan CrmSyncInterval = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan CrmRetryInterval = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Multiplies the interval by a random factor in [0.8, 1.2), so the 15-minute sync interval
    /// lands somewhere between 12 and 18 minutes.
    /// </summary>
    private static TimeSpan Jittered(TimeSpan interval) =>
        TimeSpan.FromMilliseconds(interval.TotalMilliseconds * (0.8 + Random.Shared.NextDouble() * 0.4));

    public MainWindow()
    {
        InitializeComponent();
        // The theme is applied before any handler runs. ApplySettings then pushes the saved
        // settings into the controls and lines that already exist.
        Theme.Apply(this);
        Theme.Changed += OnThemeChanged;
        Loc.Changed += OnLanguageChanged;
        ApplySettings();
        KeyDown += OnShortcut;

        Title = AppTitle;
        BrandText.Text = AppTitle;
        StatusText.Text = _registrationText;
        ContactsList.ItemsSource = _contacts;
        // ContactsList shows this default view, so the filter hides contacts that don't match the
        // search box. OnContactSearch and RefreshContacts re-run it.
        CollectionViewSource.GetDefaultView(_contacts).Filter =
            item => item is Contact c && MatchesSearch(c);
        // Also fills the calls list and pager for the first time and resets the page to 0.
        SelectCallFilter("all");

        // SelectionChanged bubbles up from nested selectors such as CallsList and ContactsList.
        // Only a change whose source is the TabControl itself counts as switching tabs.
        Tabs.SelectionChanged += (_, e) => { if (ReferenceEquals(e.Source, Tabs)) ClearMissedIfSeen(); };
        Activated += (_, _) => ClearMissedIfSeen();
        TaskbarItemInfo = new System.Windows.Shell.TaskbarItemInfo();
        RefreshEmptyStates();

        // Starts the slider at the system microphone level when it can be read. OnMicLevel skips
        // writing it back because the window isn't loaded yet.
        if (SipPhone.GetMicrophoneVolume() is { } level)
            MicSlider.Value = level;

        _tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        _tray.Text = AppTitle;
        _tray.Visible = true;
        _tray.DoubleClick += (_, _) => Reveal();
        _tray.ContextMenuStrip = new();
        _tray.ContextMenuStrip.Items.Add("Aç", null, (_, _) => { Reveal(); });
        _tray.ContextMenuStrip.Items.Add("Ayarlar", null, (_, _) => { Reveal(); OpenSettings(); });
        _tray.ContextMenuStrip.Items.Add("Hesap", null, (_, _) => { Reveal(); OpenAccount(); });
        _tray.ContextMenuStrip.Items.Add("Rahatsız etme", null, (_, _) => ToggleDnd());
        _tray.ContextMenuStrip.Items.Add("Web sitesini ziyaret et", null,
            (_, _) => OpenExternal(AppInfo.Website));
        // Item 3 is the do-not-disturb entry, the fourth one added above; adding items before it
        // would shift this index. Each item's Tag keeps its first Text, so Loc.T always translates
        // from the source text rather than from a previous translation.
        _tray.ContextMenuStrip.Opening += (_, _) =>
        {
            ((System.Windows.Forms.ToolStripMenuItem)_tray.ContextMenuStrip.Items[3])
                .Checked = _settings.DenyIncoming;
            foreach (System.Windows.Forms.ToolStripItem item in _tray.ContextMenuStrip.Items)
            {
                item.Tag ??= item.Text;
                item.Text = Loc.T(item.Tag as string ?? "");
            }
        };
        // Clicking the missed-call balloon opens the calls tab. ClearMissedIfSeen then resets the
        // count once the window is active on that tab.
        _tray.BalloonTipClicked += (_, _) =>
        {
            Reveal();
            Tabs.SelectedItem = CallsTab;
        };
        _tray.ContextMenuStrip.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        _tray.ContextMenuStrip.Items.Add("Çıkış", null, (_, _) => Exit());

        _timer.Tick += (_, _) => TimerText.Text = CallTimerText();
        _outcomeTimer.Tick += (_, _) => OnOutcomeShown();
        // Only acts while the current phone is still ringing out. Any other state stops the timer,
        // so it can't restart ringback after answer or hang-up.
        _earlyMediaTimer.Tick += (_, _) =>
        {
            // Ring back only when the PBX hasn't provided one.
            if (_phone.State != PhoneState.Calling) { _earlyMediaTimer.Stop(); return; }
            // The first tick used the 1.5 s grace period; from now on the timer polls every 500
            // ms.
            _earlyMediaTimer.Interval = TimeSpan.FromMilliseconds(500);
            // No packets means the PBX sends no ringing tone, so a local one is played. Once
            // packets arrive, the local tone is stopped so the two don't overlap.
            if (_phone.ReceivedPackets == 0) StartRingback();
            else { _ringback?.Dispose(); _ringback = null; }
        };

        // The update service may raise UpdateReady on another thread, so the install attempt is
        // posted to the dispatcher.
        _updates.UpdateReady += _ => Dispatcher.BeginInvoke(TryAutoInstall);
        _autoInstallTimer.Tick += (_, _) => TryAutoInstall();
        _updates.Start();

        // The speaker slider starts at 1, so output volume begins at full level.
        SipPhone.SetSpeakerVolume(SpeakerSlider.Value);
        // The handlers are called once so that the logo, glyphs, tooltips and status reflect the
        // current theme and language from the start.
        OnThemeChanged();
        OnLanguageChanged();

        // A pairing held back during a call wins over a held sync result. Only when neither is
        // waiting does a tick start a new sync.
        _crmTimer.Tick += (_, _) =>
        {
            if (_pairedPending is { } paired) OnPaired(paired);
            else if (_crmPending is { } update) ApplyCrmResult(update);
            else _ = SyncCrm();
        };

        // Lines are created only after the window has loaded. Registration results, and a possible
        // account dialog, then have a visible owner and live controls.
        Loaded += (_, _) =>
        {
            // Without a link, managed accounts cannot register; drop them.
            if (!_crm.IsLinked && _book.Accounts.Any(a => a.CrmManaged)) DropManagedAccounts();
            // Incomplete accounts stay in the book but get no line, so they never register.
            foreach (var account in _book.Accounts.Where(a => a.IsComplete))
                AddLine(account);
            // A linked device fetches its managed account through the sync. An unlinked device
            // with no usable account goes straight to the account dialog.
            if (_crm.IsLinked) _ = SyncCrm();
            else if (_lines.Count == 0)
            {
                ShowRegistrationSummary();
                OpenAccount();
            }
        };
    }

    private void AddLine(Account account)
    {
        // Each line shares the one _settings object, and LineLabel is the account's user.
        // ShowRegistration logs under this label and ShowIncoming uses it to build extension text.
        var line = new SipPhone { Settings = _settings, LineLabel = account.User };
        // Both callbacks read _lineSnapshot rather than _lines, so they can run on any thread.
        // They report whether another line has a call, or is ringing with the same number
        // according to PhoneNumber.Same.
        line.IsOtherLineBusy = () => Volatile.Read(ref _lineSnapshot).Any(other => !ReferenceEquals(other, line) && other.HasCall);
        line.IsRingingElsewhere = number => Volatile.Read(ref _lineSnapshot)
            .Any(other => !ReferenceEquals(other, line) && other.State == PhoneState.Incoming && PhoneNumber.Same(other.CurrentNumber, number));
        // Refreshes the codec shown next to the timer, but only for the line whose call is on
        // screen and only while the timer runs.
        line.CodecNegotiated += _ => Dispatcher.BeginInvoke(() =>
        {
            if (ReferenceEquals(line, _callLine) && _timer.IsEnabled)
                TimerText.Text = CallTimerText();
        });
        line.RegistrationChanged += (text, online) => OnUi(() => ShowRegistration(line, text, online));
        line.StateChanged += (state, text) => OnUi(() => OnLineState(line, state, text));
        line.IncomingCall += (number, callerName) => OnUi(() => ShowIncoming(line, number, callerName));
        line.CallFinished += record => OnUi(() => AddCall(record));
        // A CRM-managed account gets fresh credentials through a sync. A manual account opens its
        // editor so the password can be entered again.
        line.CredentialsUnreadable += () => Dispatcher.BeginInvoke(() =>
        {
            if (account.CrmManaged) _ = SyncCrm();
            else EditAccount(account);
        });
        // The badge shows the total of new voicemails across all lines, not just the line that
        // raised the event.
        line.VoicemailChanged += _ => Dispatcher.BeginInvoke(() => ShowVoicemail(_lines.Values.Sum(l => l.NewVoicemails)));
        // Consult changes from a line not on screen are ignored.
        line.ConsultChanged += text => OnUi(() =>
        {
            if (ReferenceEquals(line, _callLine))
                ShowConsult(text);
        });
        _lines[account] = line;
        // Republished after every change to _lines so the line callbacks see the new set.
        Volatile.Write(ref _lineSnapshot, _lines.Values.ToArray());
        // Fire-and-forget: registration waits for earlier disconnects and reports through
        // RegistrationChanged rather than through this call.
        _ = ConnectWhenUnregistered(line, account);
    }

    // Events arrive on worker threads; UI updates belong on the dispatcher.
    private void OnUi(Action action)
    {
        // Runs inline on the UI thread, keeping order with the caller. Once dispatcher shutdown
        // has started, the action is dropped rather than queued.
        if (Dispatcher.CheckAccess()) action();
        else if (!Dispatcher.HasShutdownStarted) Dispatcher.BeginInvoke(action);
    }

    /// <summary>
    /// Waits for every queued disconnect before connecting, so an old registration for the same
    /// extension is removed first. A line removed while waiting is never connected.
    /// </summary>
    private async Task ConnectWhenUnregistered(SipPhone line, Account account)
    {
        try { await _disconnecting; }
        catch (Exception ex) { Log.Write($"Eski kayıt silinemedi: {ex.Message}"); }
        // In this mode no line registers, and each line shows the disabled status instead.
        if (Program.RegistrationDisabled)
            ShowRegistration(line, "Santral kaydı kapalı (geliştirme)", false);
        else if (_lines.ContainsValue(line)) await line.Connect(account);
    }

    private void RemoveLine(Account account)
    {
        // Returns at once when the account has no line, for example an incomplete account.
        if (!_lines.Remove(account, out var line)) return;
        Volatile.Write(ref _lineSnapshot, _lines.Values.ToArray());
        _lineStatus.Remove(line);
        // Disconnecting runs on the thread pool and logs its errors instead of throwing, so the
        // task in _disconnecting never faults.
        var disconnect = Task.Run(async () =>
        {
            try { await line.Disconnect(); }
            catch (Exception ex) { Log.Write($"Eski kayıt silinemedi: {ex.Message}"); }
        });
        // Chains this disconnect after all earlier ones. A line added later waits for every
        // pending unregister, not just this one.
        _disconnecting = Task.WhenAll(_disconnecting, disconnect);
        // The line is disposed only after its disconnect finishes, whether that succeeded or not.
        _ = disconnect.ContinueWith(_ => line.Dispose());
        ShowRegistrationSummary();
    }

    /// <summary>
    /// While one line holds a call, state changes from other lines are ignored, so the screen keeps
    /// showing the call in progress. Example: line A is in a call and line B reports Incoming; B is
    /// not taken, because A.HasCall is true. An Idle state matters only from the line that owns the
    /// call.
    /// </summary>
    private void OnLineState(SipPhone line, PhoneState state, string text)
    {
        if (state != PhoneState.Idle)
        {
            if (_callLine != null && !ReferenceEquals(_callLine, line) && _callLine.HasCall) return;
            _callLine = line;
            ShowState(state, text);
            return;
        }
        if (ReferenceEquals(_callLine, line)) { _callLine = null; ShowState(state, text); }
    }

    /// <summary>
    /// Also used by the tray, the incoming-call window and DialFromLink to bring the window back
    /// from the tray or from being minimized.
    /// </summary>
    public void Reveal()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Closing the window only hides it to the tray. Exit and InstallUpdate set _exiting first so
    /// the window really closes.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    private void Exit()
    {
        if (_exiting) return;
        // Ending with a call on any line needs confirmation, because disposing the lines below
        // ends the call.
        if (_lines.Values.Any(l => l.State != PhoneState.Idle)
            && !MessageWindow.Confirm(DialogOwner, Loc.T("Çıkış"), Loc.T("Görüşme sürüyor. Çıkarsanız görüşme sonlanır."),
                Loc.T("Görüşmeyi bitir ve çık")))
            return;
        // Set before teardown, so closing and CRM sync results no longer act while lines are being
        // disposed.
        _exiting = true;
        _crmTimer.Stop();
        _ringback?.Dispose();
        _incoming?.Close();
        DisposeLines();
        _noLine.Dispose();
        // A staged update is applied on the way out. A failure there is only logged, so the app
        // still shuts down.
        try { _updates.ApplyOnExit(); }
        catch (Exception ex) { Log.Write($"Güncelleme çıkışta uygulanamadı: {ex.Message}"); }
        PbxRecordings.PurgeCache();
        _tray.Visible = false;
        _tray.Dispose();
        System.Windows.Application.Current.Shutdown();
    }

    public void OpenAccount()
    {
        if (_book.Current is { } current) { EditAccount(current); return; }
        AddAccount();
    }

    /// <summary>
    /// Account changes are refused while the current phone is not idle. The reason appears in the
    /// status line, and ShowState or the registration summary overwrite it later.
    /// </summary>
    private bool CanChangeAccount()
    {
        if (_phone.State == PhoneState.Idle) return true;
        StatusText.Text = Loc.T("Görüşme sırasında hesap değiştirilemez");
        return false;
    }

    /// <summary>
    /// Dialogs get no owner while the window is hidden in the tray.
    /// </summary>
    private Window? DialogOwner => IsVisible ? this : null;

    private void AddAccount()
    {
        if (!CanChangeAccount()) return;
        // SSO pairing is offered only while the device isn't already linked to the CRM.
        var dialog = new AccountWindow(new Account(), _crm.IsLinked ? null : PairWithSso) { Owner = DialogOwner };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        // If the dialog paired with the CRM, the paired account replaces or joins the book through
        // OnPaired instead of being added here.
        if (dialog.PairedAccount is { } paired) { OnPaired(paired); return; }
        _book.Accounts.Add(dialog.Result);
        // The first account added becomes the default; later ones leave the default unchanged.
        if (_book.Current == null) _book.Active = _book.Accounts.Count - 1;
        Storage.SaveAccounts(_book);
        AddLine(dialog.Result);
    }

    private void EditAccount(Account account)
    {
        if (!CanChangeAccount() || !_book.Accounts.Contains(account)) return;
        // A CRM-managed account opens with the link details and without the pairing option.
        var dialog = account.CrmManaged
            ? new AccountWindow(account, null, _crm.Link) { Owner = DialogOwner }
            : new AccountWindow(account, _crm.IsLinked ? null : PairWithSso) { Owner = DialogOwner };
        var saved = dialog.ShowDialog().GetValueOrDefault();
        if (dialog.UnlinkRequested) { UnlinkCrm(); return; }
        if (saved && dialog.PairedAccount is { } paired) { OnPaired(paired); return; }
        // Checked again after the modal dialog, because a call may have started or the account may
        // have been removed while it was open.
        if (!saved || !CanChangeAccount() || !_book.Accounts.Contains(account)) return;
        // The new Account takes the old one's position in the book, so the Active index and the
        // account order stay the same.
        _book.Accounts[_book.Accounts.IndexOf(account)] = dialog.Result;
        Storage.SaveAccounts(_book);
        RemoveLine(account);
        AddLine(dialog.Result);
    }

    /// <summary>
    /// Changes only the default account. All lines stay registered, so this affects which line
    /// _phone picks and where the summary places its marker.
    /// </summary>
    private void ActivateAccount(Account account)
    {
        if (!CanChangeAccount()) return;
        _book.Active = _book.Accounts.IndexOf(account);
        Storage.SaveAccounts(_book);
        ShowRegistrationSummary();
    }

    /// <summary>
    /// Disposes every line synchronously without the queued disconnect that RemoveLine uses. Used
    /// when the whole app is exiting or restarting for an update.
    /// </summary>
    private void DisposeLines()
    {
        foreach (var line in _lines.Values) line.Dispose();
        _lines.Clear();
        Volatile.Write(ref _lineSnapshot, Array.Empty<SipPhone>());
    }

    private void RemoveAccount(Account account)
    {
        // A CRM-managed account can only be removed by unlinking the device.
        if (account.CrmManaged) { UnlinkCrm(); return; }
        if (!CanChangeAccount()
            || !MessageWindow.Confirm(this, Loc.T("Hesabı kaldır"),
                Loc.F("{0} hesabı kaldırılsın mı? Kayıtlı parolası da silinir.", account.Label),
                Loc.T("Hesabı kaldır"))) return;
        // Checked again because a call may have started while the confirmation was open.
        if (!CanChangeAccount()) return;
        DropAccount(account);
        Storage.SaveAccounts(_book);
    }

    /// <summary>
    /// Doesn't save; callers write the book afterwards. Example: accounts [A, B, C] with C as
    /// default; dropping A makes Active the new index of C, which is 1. Dropping the default itself
    /// makes the first remaining account the default, or sets -1 when none is left.
    /// </summary>
    private void DropAccount(Account account)
    {
        var current = _book.Current;
        _book.Accounts.Remove(account);
        _book.Active = current is null || ReferenceEquals(current, account)
            ? (_book.Accounts.Count == 0 ? -1 : 0)
            : _book.Accounts.IndexOf(current);
        RemoveLine(account);
    }

    private Account? ManagedAccount => _book.Accounts.FirstOrDefault(a => a.CrmManaged);
    /// <summary>
    /// Also true while an incoming-call window is open, even before any line leaves Idle.
    /// </summary>
    private bool AnyCall => _lines.Values.Any(l => l.State != PhoneState.Idle) || _incoming != null;

    /// <summary>
    /// Returns the paired account, or null if the dialog was cancelled or gave none. If the session
    /// is linked but the book still has no managed account, a sync is started to fetch it.
    /// </summary>
    private Account? PairWithSso(Window? owner)
    {
        var dialog = new SsoWindow(_crm, ManagedAccount, CheckUpdatesForPolicy);
        if (owner is { } o && o.IsVisible) dialog.Owner = o;
        else dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (dialog.ShowDialog().GetValueOrDefault() && dialog.PairedAccount is { } account) return account;
        if (_crm.IsLinked && ManagedAccount == null) _ = SyncCrm();
        return null;
    }

    private void ConnectSso()
    {
        if (!CanChangeAccount()) return;
        if (PairWithSso(DialogOwner) is { } account) OnPaired(account);
    }

    /// <summary>
    /// During any call the account is parked in _pairedPending, and the CRM timer retries every
    /// minute. Once no call is active, it replaces the managed account and the timer goes back to
    /// the normal sync interval.
    /// </summary>
    private void OnPaired(Account account)
    {
        if (AnyCall)
        {
            _pairedPending = account;
            _crmTimer.Interval = CrmRetryInterval;
            _crmTimer.Start();
            ShowStatus("CRM hesabı görüşme bitince etkinleşecek", "Ok");
            return;
        }
        _pairedPending = null;
        Log.Write("CRM hesabı kuruldu");
        _crmNoticeShown = CrmError.None;
        _crmPending = null;
        ReplaceManagedAccount(account);
        // The CRM link can flag an available update, which starts an update check right away.
        if (_crm.Link is { UpdateAvailable: true }) _updates.CheckAsync();
        _crmTimer.Interval = CrmSyncInterval;
        _crmTimer.Start();
    }

    private void ReplaceManagedAccount(Account fresh)
    {
        // An existing managed account is replaced in place, keeping its position and default
        // status.
        if (ManagedAccount is { } old)
        {
            _book.Accounts[_book.Accounts.IndexOf(old)] = fresh;
            RemoveLine(old);
        }
        else
        {
            // The softphone may be configured with the same number and server
            // already; switch to the CRM account instead of using the line twice.
            foreach (var account in _book.Accounts.Where(a => !a.CrmManaged && SameLine(a, fresh)).ToList())
                DropAccount(account);
            // A newly added CRM account becomes the default.
            _book.Accounts.Add(fresh);
            _book.Active = _book.Accounts.Count - 1;
        }
        Storage.SaveAccounts(_book);
        AddLine(fresh);
        ShowRegistrationSummary();
    }

    /// <summary>
    /// Same user and same host, ignoring case and any port after ':'. For example "Host:5060" and
    /// "host" are the same line.
    /// </summary>
    private static bool SameLine(Account a, Account b) =>
        a.User == b.User && string.Equals(a.Server.Split(':')[0], b.Server.Split(':')[0], StringComparison.OrdinalIgnoreCase);

    private void DropManagedAccounts()
    {
        // Without a link these cannot register at all.
        foreach (var managed in _book.Accounts.Where(a => a.CrmManaged).ToList())
            DropAccount(managed);
        Storage.SaveAccounts(_book);
        ShowRegistrationSummary();
    }

    private async Task SyncCrm(bool manual = false)
    {
        // Returns without syncing while another sync runs or the app is exiting. An unlinked
        // session also stops the timer.
        if (_crmSyncing || _exiting) return;
        if (!_crm.IsLinked) { _crmTimer.Stop(); return; }
        _crmSyncing = true;
        CrmSyncResult result;
        // Any exception is turned into a Failed result with a network error, so the timer is still
        // rescheduled by ApplyCrmResult.
        try { result = await _crm.RefreshAsync(ManagedAccount); }
        catch (Exception ex)
        {
            Log.Write($"CRM eşitlemesi başarısız: {ex.GetType().Name}");
            result = new CrmSyncResult(CrmSyncStatus.Failed, null, CrmError.Network);
        }
        finally { _crmSyncing = false; }
        Log.Write($"CRM eşitlemesi: {result.Status}" + (result.Error == CrmError.None ? "" : " " + result.Error));
        ApplyCrmResult(result, manual);
    }

    private void ApplyCrmResult(CrmSyncResult result, bool manual = false)
    {
        if (_exiting) return;
        // Results that would add, replace or drop the managed account are held while any call or
        // incoming window is active. They are retried every minute through the CRM timer.
        // Unchanged and Failed results apply at once.
        if (result.Status is CrmSyncStatus.Updated or CrmSyncStatus.Revoked or CrmSyncStatus.NoExtension or CrmSyncStatus.PolicyBlocked
            && AnyCall)
        {
            _crmPending = result;
            _crmTimer.Interval = CrmRetryInterval;
            _crmTimer.Start();
            return;
        }
        _crmPending = null;
        if (result.Status is CrmSyncStatus.Updated or CrmSyncStatus.Unchanged
            && _crm.Link is { UpdateAvailable: true }) _updates.CheckAsync();
        switch (result.Status)
        {
            // An Updated result without an account matches no case and only reschedules the timer.
            case CrmSyncStatus.Updated when result.Account is { } fresh:
                _crmNoticeShown = CrmError.None;
                ReplaceManagedAccount(fresh);
                break;
            case CrmSyncStatus.Unchanged:
                if (manual) ShowStatus(Loc.T("CRM bilgileri güncel"), "Ok");
                break;
            case CrmSyncStatus.Revoked:
                DropManagedAccounts();
                // An unreadable token keeps its own message; any other revocation reason is shown
                // as a plain revocation.
                MessageWindow.Info(DialogOwner, Loc.T("CRM bağlantısı"),
                    CrmMessages.For(result.Error == CrmError.TokenUnreadable
                        ? CrmError.TokenUnreadable : CrmError.Revoked) + "\n\n" +
                    Loc.T("Santral adresi, dahili ve parolanızla giriş yapabilir ya da crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alıp yeniden bağlanabilirsiniz."));
                // With no line left, the account dialog opens so the user can sign in manually.
                if (_lines.Count == 0) OpenAccount();
                break;
            case CrmSyncStatus.NoExtension:
                DropManagedAccounts();
                ShowCrmNotice(CrmError.NoExtension, manual);
                break;
            case CrmSyncStatus.PolicyBlocked:
                DropManagedAccounts();
                // An outdated build starts an update check before the notice is shown.
                if (result.Error == CrmError.Outdated) CheckUpdatesForPolicy();
                ShowCrmNotice(result.Error, manual, result.MinVersion);
                break;
            case CrmSyncStatus.Failed:
                // Automatic syncs fail silently and just retry on the next tick.
                if (manual) ShowStatus(CrmMessages.For(result.Error, result.RetryAfter), "Warn");
                break;
        }
        if (_crm.IsLinked)
        {
            // A failure with a server wait longer than 15 minutes uses that wait, capped at one
            // hour; anything else uses a jittered 15 minutes. Example: a wait of 40 minutes gives
            // 40, 3 hours gives 1 hour, and 5 minutes gives 12 to 18 minutes.
            _crmTimer.Interval = result.Status == CrmSyncStatus.Failed && result.RetryAfter is { } wait && wait > CrmSyncInterval
                ? (wait > TimeSpan.FromHours(1) ? TimeSpan.FromHours(1) : wait)
                : Jittered(CrmSyncInterval);
            _crmTimer.Start();
        }
        else _crmTimer.Stop();
    }

    private void ShowCrmNotice(CrmError error, bool manual, string? minVersion = null)
    {
        // Automatic syncs show a given error only once in a row; OnPaired and Updated results
        // reset the record.
        if (!manual && _crmNoticeShown == error) return;
        _crmNoticeShown = error;
        MessageWindow.Info(DialogOwner, Loc.T("CRM bağlantısı"), CrmMessages.For(error, minVersion: minVersion));
    }

    private void CheckUpdatesForPolicy()
    {
        // The CRM requires a newer version: check for an update right away.
        Log.Write("CRM: sürüm politikası nedeniyle güncelleme denetleniyor");
        _updates.CheckAsync();
    }

    /// <summary>
    /// async void because it runs from menu clicks. The state is checked again after the
    /// confirmation, since a call may have begun while it was open.
    /// </summary>
    private async void UnlinkCrm()
    {
        if (!CanChangeAccount()
            || !MessageWindow.Confirm(DialogOwner, Loc.T("CRM bağlantısını kaldır"),
                Loc.T("Bu bilgisayarın CRM bağlantısı kaldırılsın mı? Cihaz CRM'deki listeden de kaldırılır, CRM'den gelen hesap silinir; santral adresi, dahili ve parolanızla giriş yapabilirsiniz."),
                Loc.T("Bağlantıyı kaldır"))) return;
        if (!CanChangeAccount()) return;
        // The timer and any held result are cleared first, so no sync or deferred update can run
        // while the unlink is in flight.
        _crmTimer.Stop();
        _crmPending = null;
        ShowStatus(Loc.T("CRM bağlantısı kaldırılıyor…"), "Warn");
        var error = await _crm.UnlinkAsync();
        Log.Write("CRM bağlantısı kaldırıldı (kullanıcı)" + (error == CrmError.None ? "" : ", CRM'e bildirilemedi: " + error));
        // Managed accounts are dropped locally even when the CRM could not be told.
        DropManagedAccounts();
        // Tell the user when the CRM could not be notified.
        if (error != CrmError.None)
            MessageWindow.Info(DialogOwner, Loc.T("CRM bağlantısı"),
                Loc.T("Bağlantı bu bilgisayardan kaldırıldı, ancak CRM'e ulaşılamadığı için cihaz CRM'deki listede görünmeye devam ediyor. crm.selleza.com → Profilim → Masaüstü softphone'dan kaldırabilirsiniz."));
        // With no line left, the account dialog opens for a manual sign-in.
        if (_lines.Count == 0) OpenAccount();
    }

    public void OpenSettings()
    {
        // A linked device's policy may manage the settings; the dialog then
        // shows them read-only.
        var dialog = new SettingsWindow(_settings, _updates.IsInstalled,
            _crm.Link is { SettingsManaged: true })
        { Owner = DialogOwner };
        if (!dialog.ShowDialog().GetValueOrDefault()) return;
        // The dialog's result replaces _settings as a whole; ApplySettings then hands the new
        // object to every line.
        _settings = dialog.Result;
        Storage.SaveSettings(_settings);
        ApplySettings();
    }

    private void ApplySettings()
    {
        // Every line and _noLine share the same Settings object, so a new object has to be
        // reassigned to each of them.
        foreach (var phone in _lines.Values.Append(_noLine)) phone.Settings = _settings;
        Log.Enabled = _settings.EnableLog;
        if (DndButton != null)
        {
            DndButton.Content = _settings.DenyIncoming ? "\uE7ED" : "\uEA8F";
            DndButton.SetResourceReference(Control.ForegroundProperty, _settings.DenyIncoming ? "CrimsonText" : "InkMuted");
            DndButton.ToolTip = Loc.T(_settings.DenyIncoming
                ? "Rahatsız etme açık: gelen aramalar meşgul döner. Kapatmak için tıklayın."
                : "Rahatsız etme");
        }
        // Repaints the status only when idle, so a call's status text is kept.
        if (_phone.State == PhoneState.Idle && StatusDot != null) ShowState(PhoneState.Idle, "");
    }

    private void ToggleDnd()
    {
        // Lines read DenyIncoming through their shared Settings, so the change applies to incoming
        // calls without reconnecting.
        _settings.DenyIncoming = !_settings.DenyIncoming;
        Storage.SaveSettings(_settings);
        ApplySettings();
    }

    private void OnDndToggle(object sender, RoutedEventArgs e) => ToggleDnd();

    private void ShowVoicemail(int count)
    {
        // The count text is set even when zero; the whole element is just collapsed then.
        VoicemailText.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
        VoicemailCount.Text = $" {count}";
        VoicemailText.ToolTip = count > 0 ? Loc.F("{0} yeni sesli mesaj. Dinlemek için tıklayın.", count) : null;
    }

    private async void OnVoicemail(object sender, MouseButtonEventArgs e)
    {
        // Without a configured voicemail number, the settings dialog opens instead of dialing.
        if (_settings.VoicemailNumber.Length == 0)
        {
            MessageWindow.Info(this, Loc.T("Sesli mesaj"),
                Loc.T("Sesli mesajları dinlemek için Ayarlar'da santralin sesli mesaj numarasını girin."));
            OpenSettings();
            return;
        }
        // Dialing voicemail is skipped while a call is active.
        if (_phone.State != PhoneState.Idle) return;
        Tabs.SelectedIndex = 0;       // the keypad tab shows the dial pad
        NumberBox.Text = _settings.VoicemailNumber;
        await DialNumber(_settings.VoicemailNumber);
    }

    private void OnRefresh(object sender, RoutedEventArgs e) => Refresh();

    private bool _transferBusy;

    /// <summary>
    /// Reloads contacts and calls every time. Settings and accounts are reloaded, and the lines
    /// rebuilt, only when the phone is idle.
    /// </summary>
    private void Refresh()
    {
        if (_refreshing) return;
        _refreshing = true;
        Log.Write("Yenileme");
        var spin = new DoubleAnimation(0, 360, TimeSpan.FromMilliseconds(700))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut } };
        spin.Completed += (_, _) => _refreshing = false;
        RefreshSpin.BeginAnimation(RotateTransform.AngleProperty, spin);
        // Re-read contacts, calls, settings and accounts from disk so a running
        // instance picks up changes made outside it. Selection is kept.
        var selectedCall = CallsList.SelectedItem as CallRecord;
        var selectedContact = ContactsList.SelectedItem as Contact;
        _contacts.Clear();
        _contacts.AddRange(Storage.LoadContacts());
        _calls.Clear();
        _calls.AddRange(Storage.LoadCalls());
        RefreshContacts();
        RefreshCalls();
        // Reloaded records are new objects, so the selection is found again by start time and
        // number, or by name and number for contacts.
        Reselect(CallsList, selectedCall == null ? null
            : _calls.FirstOrDefault(r => r.Started == selectedCall.Started && r.Number == selectedCall.Number));
        Reselect(ContactsList, selectedContact == null ? null
            : _contacts.FirstOrDefault(c => c.Name == selectedContact.Name && c.Number == selectedContact.Number));
        var active = Tabs.SelectedItem == CallsTab ? CallsList
            : Tabs.SelectedItem == ContactsTab ? ContactsList : null;
        active?.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(450)));
        // Returns here during a call, so lines aren't torn down under an active call.
        if (_phone.State != PhoneState.Idle) return;
        _settings = Storage.LoadSettings();
        var book = Storage.LoadAccounts();
        // Every line is removed and re-added, so each account re-registers after its queued
        // disconnect.
        foreach (var account in _lines.Keys.ToList()) RemoveLine(account);
        _book.Accounts.Clear();
        _book.Accounts.AddRange(book.Accounts);
        _book.Active = book.Active;
        ApplySettings();
        foreach (var account in _book.Accounts.Where(a => a.IsComplete)) AddLine(account);
        ShowRegistrationSummary();
        _updates.CheckAsync();
        // A manual Refresh after a helper install/link change takes effect at once.
        _ = SyncCrm();
    }

    private static void Reselect(ListBox list, object? item)
    {
        list.SelectedItem = item;
        if (item != null) list.ScrollIntoView(item);
    }

    private void OnShortcut(object sender, KeyEventArgs e)
    {
        // F5 with no modifier refreshes. Ctrl+P opens settings and Ctrl+X exits, except when
        // typing in a text or password box.
        if (e.Key == Key.F5 && Keyboard.Modifiers == ModifierKeys.None)
        {
            Refresh();
            e.Handled = true;
            return;
        }
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        // Text boxes keep their own Ctrl shortcuts.
        if (e.OriginalSource is TextBoxBase or System.Windows.Controls.PasswordBox) return;
        if (e.Key == Key.P) OpenSettings();
        else if (e.Key == Key.X) Exit();
    }

    private static MediaBrush Brush(string key) => Theme.Brush(key);

    /// <summary>
    /// Events from a line already removed are logged but not stored, so a late status can't bring
    /// back an entry RemoveLine dropped.
    /// </summary>
    private void ShowRegistration(SipPhone line, string text, bool online)
    {
        Log.Write($"Hesap {line.LineLabel}: {text}");
        if (_lines.ContainsValue(line)) _lineStatus[line] = (text, online);
        ShowRegistrationSummary();
    }

    private void ShowRegistrationSummary()
    {
        string text, dot;
        if (_lines.Count == 0)
        {
            text = "Hesap yok";
            dot = "Graphite";
            _online = false;
        }
        else
        {
            // Statuses follow the order of accounts in the book; a line without a reported status
            // counts as connecting and offline.
            var statuses = _book.Accounts.Where(a => _lines.ContainsKey(a))
                .Select(a => (Account: a, Status: _lineStatus.TryGetValue(_lines[a], out var status) ? status : (Text: "Bağlanıyor...", Online: false))).ToList();
            var online = statuses.Where(s => s.Status.Online).ToList();
            var bad = statuses.FirstOrDefault(s => !s.Status.Online);
            _online = online.Count > 0;
            // One line shows its own text. Several lines all online show "online:" followed by
            // their extensions, with ▸ marking the default. Otherwise the first offline account in
            // book order shows its extension and text.
            text = _lines.Count == 1
                ? statuses[0].Status.Text
                : bad.Account == null
                    ? $"{Loc.T("Çevrim içi")}: " + string.Join(", ",
                        online.Select(s => (ReferenceEquals(s.Account, _book.Current) ? "▸" : "") + PhoneNumber.Extension(s.Account.User)))
                    : $"{PhoneNumber.Extension(bad.Account.User)}: {Loc.T(bad.Status.Text)}";
            // The dot is Ok when every line is online. It is Warn when some are online or the text
            // ends in "...", and Err otherwise. Example: two lines online and one still connecting
            // gives Warn and that connecting line's text.
            dot = online.Count == statuses.Count ? "Ok" : online.Count > 0 || text.EndsWith("...") ? "Warn" : "Err";
        }
        _registrationText = text;
        var tip = Loc.T(text);
        // The tray tooltip is cut to its first 60 characters.
        _tray.Text = tip.Length > 60 ? tip[..60] : tip;
            // During a call, or while an outcome is being shown, the status line is left alone;
            // do-not-disturb turns an online dot into Warn.
            if (_phone.State == PhoneState.Idle && !_outcomeTimer.IsEnabled)
                ShowStatus(text, _settings.DenyIncoming && _online ? "Warn" : dot);
    }

    private void OnStatusClick(object sender, MouseButtonEventArgs e)
    {
        // The quick account switcher appears only with two or more accounts and an idle phone.
        if (_book.Accounts.Count < 2 || _phone.State != PhoneState.Idle) return;
        var menu = new ContextMenu { PlacementTarget = StatusText, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var account in _book.Accounts.ToList())
        {
            var item = new MenuItem
            {
                Header = account.Label,
                IsChecked = ReferenceEquals(account, _book.Current)
            };
            item.Click += (_, _) => ActivateAccount(account);
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private void ShowStatus(string text, string dotColor)
    {
        StatusText.Text = Loc.T(text);
        // The dot colour is a resource key set by reference, so it follows theme changes without
        // being set again.
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, dotColor);
    }

    private void ShowState(PhoneState state, string text)
    {
        // Early media is played by the SIP stack; ring back ourselves only when
        // the PBX hasn't sent any within a grace period, so callers don't hear
        // two tones.
        if (state == PhoneState.Calling && text == "Çalıyor")
        {
            // Without early media the local ringback starts at once. With early media, any local
            // tone is stopped and the grace timer starts; an already running timer isn't restarted
            // by repeated ringing events.
            if (!_phone.HasEarlyMedia) StartRingback();
            else
            {
                _ringback?.Dispose();
                _ringback = null;
                if (!_earlyMediaTimer.IsEnabled)
                {
                    _earlyMediaTimer.Interval = TimeSpan.FromMilliseconds(1500);
                    _earlyMediaTimer.Start();
                }
            }
        }
        else if (state != PhoneState.Calling)
        {
            _earlyMediaTimer.Stop();
            _ringback?.Dispose();
            _ringback = null;
        }
        var active = state != PhoneState.Idle;
        var inCall = state == PhoneState.InCall;
        if (active) ShowStatus(text, inCall ? "CrimsonText" : "Warn");
        else if (IsCallOutcome(text))
        {
            ShowStatus(text, "Err");
            // Restarted so each new outcome gets a full 4 seconds.
            _outcomeTimer.Stop();
            _outcomeTimer.Start();
        }
        else if (_settings.DenyIncoming && _online) ShowStatus("Rahatsız etme açık", "Warn");
        else ShowRegistrationSummary();
        // Any state other than InCall ends the consult mode shown by the hold button.
        if (!inCall) _consulting = false;
        CallLabel.Text = Loc.T(active ? "Bitir" : "Ara");
        CallGlyph.Text = active ? EndGlyphText : CallGlyphText;
        var ringing = state == PhoneState.Calling;
        if (ringing)
        {
            CallButton.Background = CallButton.BorderBrush = Brush("Ringing");
            CallButton.Foreground = Brush("RingingInk");
        }
        else
        {
            CallButton.ClearValue(Control.BackgroundProperty);
            CallButton.ClearValue(Control.BorderBrushProperty);
            CallButton.ClearValue(Control.ForegroundProperty);
        }
        // While ringing out, an overlay blocks the keypad and its tooltip explains why; the
        // tooltip is closed again in every other state.
        KeypadLock.Visibility = ringing ? Visibility.Visible : Visibility.Collapsed;
        Keypad.Opacity = ringing ? 0.4 : 1;
        if (!ringing) KeypadLockTip.IsOpen = false;
        // Hold and transfer share the width with the SMS button during a call and take no space
        // otherwise.
        HoldColumn.Width = TransferColumn.Width = inCall ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        TransferButton.Visibility = SmsButton.Visibility = HoldButton.Visibility = inCall ? Visibility.Visible : Visibility.Collapsed;
        HoldButton.Content = Loc.T(_consulting ? "Vazgeç" : _phone.IsOnHold ? "Devam et" : "Beklet");
        TransferButton.Content = Loc.T("Aktar");
        MicMuteButton.IsEnabled = inCall;
        MicMuteButton.Content = _phone.IsMuted ? MicOffGlyph : MicOnGlyph;
        MicMuteButton.SetResourceReference(Control.ForegroundProperty, _phone.IsMuted ? "CrimsonText" : "InkMuted");
        var bracketBrush = Brush(inCall ? "Crimson" : "Graphite");
        foreach (var bracket in new[] { BracketTL, BracketTR, BracketBL, BracketBR }) bracket.Stroke = bracketBrush;
        // The timer starts only on entering InCall, so repeated InCall events, such as after hold,
        // keep the original start time.
        if (inCall && !_timer.IsEnabled) { _callStart = DateTime.Now; TimerText.Text = CallTimerText(); _timer.Start(); }
        if (!inCall) { _timer.Stop(); TimerText.Text = ""; }
        // Any state other than Incoming closes the incoming window, so an answer or hang-up on the
        // far side dismisses it.
        if (state != PhoneState.Incoming) { _incoming?.Close(); _incoming = null; }
        // Going idle with an update ready cancels the minute polling and tries an install 5
        // seconds later.
        if (state == PhoneState.Idle && _updates.ReadyVersion != null)
        {
            _autoInstallTimer.Stop();
            Dispatcher.InvokeAsync(async () => { await Task.Delay(TimeSpan.FromSeconds(5)); TryAutoInstall(); });
        }
    }

    private void StartRingback()
    {
        // No ringback plays when sound events are off, and no second player starts while one
        // exists.
        if (_settings.SoundEvents && _ringback == null)
            _ringback = new RingPlayer(AppInfo.SoundPath("ringout.wav"), _settings.SpeakerDevice);
    }

    /// <summary>
    /// Idle status texts treated as call outcomes. The default string comparer needs an exact,
    /// case-sensitive match.
    /// </summary>
    private static readonly HashSet<string> CallOutcomes = new()
    {
        "Yanlış parola", "İzin verilmedi", "Bulunamadı", "İstek Zaman Aşımı", "Ulaşılamıyor",
        "Eksik numara", "Meşgul", "Ses çözücü uyumsuz", "Hizmet Mevcut Değil",
        "Reddedildi", "Bağlanamadı", "Yanıtlanamadı"
    };

    private static bool IsCallOutcome(string text) => CallOutcomes.Contains(text);

    private void OnOutcomeShown()
    {
        _outcomeTimer.Stop();
        // Restores the idle summary only if no new call started while the outcome was showing.
        if (_phone.State == PhoneState.Idle) ShowState(PhoneState.Idle, "");
    }

    private string CallTimerText()
    {
        var timer = (DateTime.Now - _callStart).ToString("mm\\:ss");
        // Only the codec name before '/' is shown; for example "PCMA/8000" after 65 seconds gives
        // "PCMA  01:05". Before negotiation, only the time is shown.
        var codec = _phone.NegotiatedCodec.Split('/')[0];
        return codec.Length > 0 ? $"{codec}  {timer}" : timer;
    }

    private void ShowIncoming(SipPhone line, string number, string callerName = "")
    {
        // Only the line that owns the on-screen call gets a window. An incoming call on a second
        // line while the first is busy shows nothing here.
        if (!ReferenceEquals(line, _callLine)) return;
        if (_settings.AutoAnswer)
        {
            line.Answer();
            return;
        }
        // The title is a saved contact's name, else the caller ID name, else the bare number; the
        // number then moves to the subline only when a name was found.
        var name = _contacts.FirstOrDefault(c => PhoneNumber.Same(c.Number, number))?.Name
            ?? (callerName.Length > 0 ? callerName : null);
        var sub = name == null ? "" : number;
        // With several lines the subline names the receiving extension. For example, a number
        // calling extension 201 shows "<number> → 201", or just "→ 201" when the title is already
        // the number.
        if (_lines.Count > 1) sub = (sub.Length > 0 ? sub + " → " : "→ ") + PhoneNumber.Extension(line.LineLabel);
        _incoming?.Close();
        var window = _incoming = new IncomingWindow(name ?? number, sub, _settings);
        // Cleared only when this window is still the current one, so closing an older window can't
        // null a newer one.
        window.Closed += (_, _) => { if (ReferenceEquals(_incoming, window)) _incoming = null; };
        _incoming.Answered += async () =>
        {
            Reveal();
            Tabs.SelectedIndex = 0;   // the keypad tab shows the active call
            NumberBox.Text = number;
            await line.Answer();
        };
        _incoming.Rejected += () => line.Reject();
        _incoming.Show();
    }

    private void AddCall(CallRecord record)
    {
        // A missed call while another line is calling or in a call plays no hang-up tone, so the
        // live call isn't interrupted.
        var otherCall = record.IsMissed && _lines.Values.Any(l => l.State is PhoneState.Calling or PhoneState.InCall);
        if (_settings.SoundEvents && !otherCall) Tones.PlayFile(AppInfo.SoundPath("hangup.wav"), _settings);
        // Newest first. DeleteCall and the partial clear in OnClearCalls depend on this order.
        _calls.Insert(0, record);
        SaveCalls();
        RefreshCalls();
        // The PBX attaches its recording when the call is bridged; fetch it once
        // it should exist (the API lags the hang-up by a few seconds).
        if (_settings.SaveRecordings && (_crm.IsLinked || _settings.Pbx.IsConfigured) && record.Seconds > 0) _ = SaveRecordingLater(record);
        if (!record.IsMissed) return;
        // A missed call the user is looking at right now adds no badge or balloon.
        if (IsActive && Tabs.SelectedItem == CallsTab) return;
        _missedCalls++;
        var who = _contacts.FirstOrDefault(c => PhoneNumber.Same(c.Number, record.Number))?.Name ?? record.Number;
        _tray.ShowBalloonTip(5000, Loc.T("Cevapsız arama"), $"{who} · {record.Started:HH:mm}", System.Windows.Forms.ToolTipIcon.Info);
        ShowMissedBadge();
    }

    private void RefreshCalls()
    {
        var names = ContactNames();
        // Contact names are worked out again on every refresh, so renaming or adding a contact is
        // reflected in the history.
        foreach (var call in _calls) call.ContactName = names.TryGetValue(PhoneNumber.Key(call.Number), out var name) ? name : "";
        var filtered = FilteredCalls().ToList();
        // Rounds up and never goes below one page; the page index is then clamped, so deleting the
        // last record of the last page moves back one page.
        var pageCount = Math.Max(1, (filtered.Count + CallPageSize - 1) / CallPageSize);
        _callPage = Math.Clamp(_callPage, 0, pageCount - 1);
        var selected = CallsList.SelectedItem;
        CallsList.ItemsSource = filtered.Skip(_callPage * CallPageSize).Take(CallPageSize).ToList();
        // Selection is kept only if the same record object is still on the shown page.
        if (selected != null && CallsList.Items.Contains(selected)) CallsList.SelectedItem = selected;
        BuildCallPager(pageCount);
        RefreshEmptyStates();
    }
    /// <summary>
    /// Directions are compared with the stored Turkish values, not with translated text.
    /// </summary>
    private IEnumerable<CallRecord> FilteredCalls() =>
        _calls.Where(r => _callFilter switch
        {
            "in" => r.Direction == "Gelen",
            "out" => r.Direction == "Giden",
            "missed" => r.IsMissed,
            _ => true
        });

    // First, window around the page, last: classic pager.
    private void BuildCallPager(int pageCount)
    {
        CallPager.Children.Clear();
        CallPager.Visibility = pageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
        if (pageCount <= 1) return;
        var (start, end) = PagerWindow(_callPage, pageCount);
        // "First" and "Last" buttons, each followed or preceded by an ellipsis, appear only when
        // the window doesn't already include page 0 or the last page.
        if (start > 0) { AddPagerButton(Loc.T("İlk"), 0, Loc.F("Sayfa {0}", 1)); AddPagerGap(); }
        for (var p = start; p <= end; p++) AddPagerButton((p + 1).ToString(), p, null);
        if (end < pageCount - 1) { AddPagerGap(); AddPagerButton(Loc.T("Son"), pageCount - 1, Loc.F("Sayfa {0}", pageCount)); }
    }

    /// <summary>
    /// Three consecutive pages centred on the current one, shifted to stay in range. Example with
    /// 10 pages: page 0 gives (0, 2), page 5 gives (4, 6) and page 9 gives (7, 9). Two pages give
    /// (0, 1).
    /// </summary>
    internal static (int Start, int End) PagerWindow(int page, int pageCount)
    {
        var start = Math.Clamp(page - 1, 0, Math.Max(0, pageCount - 3));
        return (start, Math.Min(pageCount - 1, start + 2));
    }

    private void AddPagerButton(string text, int page, string? tooltip)
    {
        var current = page == _callPage;
        var button = new Button
        {
            Content = text,
            Style = (Style)FindResource("FilterChip"),
            Margin = new Thickness(5, 0, 5, 0),
            FontWeight = current ? FontWeights.SemiBold : FontWeights.Normal,
            ToolTip = tooltip
        };
        button.SetResourceReference(Control.ForegroundProperty, current ? "Ink" : "InkMuted");
        if (current) button.SetResourceReference(Control.BorderBrushProperty, "Crimson");
        // Each button captures its own page number and redraws the list and pager when clicked.
        button.Click += (_, _) => { _callPage = page; RefreshCalls(); };
        CallPager.Children.Add(button);
    }

    private void AddPagerGap()
    {
        var gap = new TextBlock { Text = "…", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 0, 2, 0) };
        gap.SetResourceReference(TextBlock.ForegroundProperty, "InkMuted");
        CallPager.Children.Add(gap);
    }

    /// <summary>
    /// Contacts with no name or no usable number key are skipped. When several contacts share a
    /// key, the first one's name wins.
    /// </summary>
    private Dictionary<string, string> ContactNames() => _contacts
        .Where(c => c.Name.Length > 0 && PhoneNumber.Key(c.Number).Length > 0)
        .GroupBy(c => PhoneNumber.Key(c.Number))
        .ToDictionary(g => g.Key, g => g.First().Name);

    private bool IsSavedNumber(string number) => _contacts.Any(c => PhoneNumber.Same(c.Number, number));

    private void SaveCalls() => Storage.SaveCalls(_calls, IsSavedNumber);

    // Keys of the numbers that have no saved contact.
    private List<string> UnsavedNumbers(IEnumerable<CallRecord> records) => records
        .Where(r => !IsSavedNumber(r.Number))
        .Select(r => PhoneNumber.Key(r.Number))
        .Where(k => k.Length > 0)
        .Distinct()
        .ToList();

    private void RefreshEmptyStates()
    {
        // An empty list means either no history at all or nothing under the current filter, and
        // the text tells the two apart.
        CallsEmpty.Text = Loc.T(_calls.Count == 0
            ? "Yaptığınız ve aldığınız aramalar burada listelenir."
            : "Bu filtrede arama yok.");
        CallsEmpty.Visibility = CallsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ContactsEmpty.Text = Loc.T(_contacts.Count == 0
            ? "Kişi eklemek için Ekle'ye basın. Aramak için kişiye çift tıklayın."
            : "Aramanızla eşleşen kişi yok.");
        ContactsEmpty.Visibility = ContactsList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowMissedBadge()
    {
        CallsTab.Header = _missedCalls > 0 ? Loc.F("Aramalar ({0})", _missedCalls) : Loc.T("Aramalar");
        // The taskbar overlay and the tray icon show the count. At zero the tray returns to the
        // program's own icon.
        TaskbarItemInfo.Overlay = _missedCalls > 0 ? Badge.Create(_missedCalls) : null;
        _tray.Icon?.Dispose();
        var previous = _tray.Icon;
        _tray.Icon = _missedCalls > 0 ? Badge.TrayIcon(_missedCalls)
            : System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        previous?.Dispose();
    }

    private void ClearMissedIfSeen()
    {
        // Missed calls count as seen only when the window is active with the calls tab selected.
        if (_missedCalls == 0 || !IsActive || !ReferenceEquals(Tabs.SelectedItem, CallsTab)) return;
        _missedCalls = 0;
        ShowMissedBadge();
    }

    private void OnCallFilter(object sender, RoutedEventArgs e) =>
        SelectCallFilter((string)((Button)sender).Tag);

    private void SelectCallFilter(string filter)
    {
        _callFilter = filter;
        // A new filter always starts at the first page.
        _callPage = 0;
        foreach (Button button in CallFilters.Children)
        {
            var selected = (string)button.Tag == filter;
            button.SetResourceReference(Control.ForegroundProperty, selected ? "Ink" : "InkMuted");
            if (selected) button.SetResourceReference(Control.BorderBrushProperty, "Crimson");
            else button.BorderBrush = Brushes.Transparent;
        }
        RefreshCalls();
    }

    private void OnExportCalls(object sender, RoutedEventArgs e)
    {
        // Exports only the records under the current filter, across all pages.
        var rows = FilteredCalls().ToList();
        if (rows.Count == 0)
        {
            MessageWindow.Info(this, Loc.T("Aramaları dışa aktar (CSV)"), Loc.T("Bu filtrede arama yok."));
            return;
        }
        var dialog = new SaveFileDialog
        {
            Filter = Loc.T("CSV dosyası") + " (*.csv)|*.csv",
            FileName = $"{Loc.T("aramalar")}-{DateTime.Now:yyyy-MM-dd}.csv"
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            // Unlike ContactNames, every contact is grouped here, so numbers with an empty key
            // share one lookup entry.
            var names = _contacts.GroupBy(c => PhoneNumber.Key(c.Number))
                .ToDictionary(g => g.Key, g => g.First().Name);
            CallCsv.Export(dialog.FileName, rows, number => names.TryGetValue(PhoneNumber.Key(number), out var n) ? n : "");
            MessageWindow.Info(this, Loc.T("Aramaları dışa aktar (CSV)"), Loc.F("{0} arama kaydedildi.", rows.Count));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageWindow.Info(this, Loc.T("Dışa aktar"), Loc.F("Dosya yazılamadı: {0}", ex.Message));
        }
    }

    private void OnClearCalls(object sender, RoutedEventArgs e)
    {
        if (_calls.Count == 0) return;
        // When every number is in the contacts, only a plain confirmation is needed. Otherwise the
        // user can also keep the unsaved numbers.
        var unsaved = UnsavedNumbers(_calls);
        if (unsaved.Count == 0)
        {
            if (!MessageWindow.Confirm(this, Loc.T("Geçmişi temizle"),
                    Loc.F("{0} arama kaydının tamamı silinsin mi? Bu işlem geri alınamaz.", _calls.Count),
                    Loc.T("Geçmişi temizle"))) return;
            _calls.Clear();
        }
        else
        {
            var choice = MessageWindow.Ask(this, Loc.T("Geçmişi temizle"),
                Loc.F("{0} arama kaydının tamamı silinsin mi? Rehberde kayıtlı olmayan {1} numara da kaybolacak. Bu işlem geri alınamaz.",
                    _calls.Count, unsaved.Count),
                Loc.T("Tümünü sil"), Loc.T("Kayıtsızları koru"));
            if (choice == Choice.Cancel) return;
            if (choice == Choice.Alternative)
            {
                var kept = new HashSet<string>();
                // Keeps one record per unsaved number. Saved numbers are removed, and so is every
                // record after the first one seen for a key. Since _calls is newest first, the
                // newest record for each unsaved number survives.
                _calls.RemoveAll(r => IsSavedNumber(r.Number) || !kept.Add(PhoneNumber.Key(r.Number)));
            }
            else _calls.Clear();
        }
        SaveCalls();
        // Clearing the history also resets the missed-call badge.
        _missedCalls = 0;
        ShowMissedBadge();
        RefreshCalls();
    }

    private void OnCallsMenu(object sender, ContextMenuEventArgs e)
    {
        // Rebuilt on each opening from the selected record; with no selection the menu is
        // cancelled.
        var menu = CallsList.ContextMenu!;
        menu.Items.Clear();
        var record = CallsList.SelectedItem as CallRecord;
        if (record == null) { e.Handled = true; return; }
        menu.Items.Add(CallMenuItem(record.Number));
        menu.Items.Add(SmsMenuItem(record.Number));
        if (record.Seconds > 0)
            menu.Items.Add(CreateMenuItem("Santral kaydını dinle", () => ListenRecording(record)));
        // A number can have several records; offer adding only when none is saved.
        if (!_contacts.Any(c => PhoneNumber.Same(c.Number, record.Number)))
            menu.Items.Add(CreateMenuItem("Kişilere ekle", () => AddContactFor(record.Number)));
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Kaydı sil", () => DeleteCall(record)));
    }

    private async Task SaveRecordingLater(CallRecord record)
    {
        // The target is in the recording folder; an existing file ends the loop without fetching.
        var path = Path.Combine(_settings.EffectiveRecordingFolder, PbxRecordings.FileName(record));
        // Waits 5, 15 and 40 seconds before each attempt, about 5, 20 and 60 seconds after
        // hang-up. After three empty results it gives up, leaving only log entries.
        foreach (var wait in new[] { 5, 15, 40 })
        {
            await Task.Delay(TimeSpan.FromSeconds(wait));
            if (File.Exists(path)) return;
            byte[]? wav;
            string message;
            if (_crm.IsLinked) (wav, message) = await FetchCrmRecording(record);
            else
            {
                var found = await PbxRecordings.Fetch(_settings.Pbx, record);
                wav = found.Ok ? found.Wav : null;
                message = found.Message;
            }
            if (wav == null)
            {
                Log.Write($"Santral kaydı henüz yok ({record.Number}): {message}");
                continue;   // the API lags the hang-up; try again
            }
            try
            {
                Directory.CreateDirectory(_settings.EffectiveRecordingFolder);
                await File.WriteAllBytesAsync(path, wav);
                Log.Write($"Santral kaydı kaydedildi: {path}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Write($"Santral kaydı yazılamadı: {ex.Message}");
                ShowStatus("Ses kaydı kayıt klasörüne yazılamadı", "Err");
            }
            // A write failure isn't retried; any attempt that got audio ends the loop.
            return;
        }
    }

    private async void ListenRecording(CallRecord record)
    {
        // CRM-linked devices fetch recordings through the CRM; only the direct
        // PBX API needs configuring.
        if (!_crm.IsLinked && !_settings.Pbx.IsConfigured)
        {
            var dialog = new PbxApiWindow(_settings.Pbx) { Owner = this };
            if (dialog.ShowDialog() != true || !dialog.Result.IsConfigured) return;
            _settings.Pbx = dialog.Result;
            Storage.SaveSettings(_settings);
        }
        // A file saved in the recording folder is preferred over the cache; only when neither
        // exists is the recording fetched.
        var path = new[]
        {
            Path.Combine(_settings.EffectiveRecordingFolder, PbxRecordings.FileName(record)),
            PbxRecordings.CachePath(record)
        }.FirstOrDefault(File.Exists);
        if (path == null)
        {
            ShowStatus("Kayıt santralden alınıyor…", "InkMuted");
            byte[] wav;
            if (_crm.IsLinked)
            {
                var (found, message) = await FetchCrmRecording(record);
                if (found == null)
                {
                    ShowStatus(message, "Err");
                    return;
                }
                wav = found;
            }
            else
            {
                var result = await PbxRecordings.Fetch(_settings.Pbx, record);
                if (!result.Ok)
                {
                    ShowStatus(result.Message, "Err");
                    return;
                }
                wav = result.Wav;
            }
            // Fetched audio goes to the cache path, not the recording folder.
            path = PbxRecordings.CachePath(record);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                await File.WriteAllBytesAsync(path, wav);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ShowStatus(Loc.F("Dosya yazılamadı: {0}", ex.Message), "Err");
                return;
            }
            // Restores the idle status that the fetching message replaced.
            if (_phone.State == PhoneState.Idle) ShowState(PhoneState.Idle, "");
        }
        var contact = ContactNameOf(record.Number);
        var name = contact.Length > 0 ? contact : record.Number;
        var info = $"{record.Started:dd.MM.yyyy HH:mm} · {Loc.T(record.Direction)} · {record.Duration}";
        new PlayerWindow(path, name, info, PbxRecordings.FileName(record)) { Owner = this }.Show();
    }

    private void DeleteCall(CallRecord record)
    {
        // Warns only when this is the last history record of a number not in the contacts.
        var duplicate = _calls.Any(r => !ReferenceEquals(r, record) && PhoneNumber.Same(r.Number, record.Number));
        if (!duplicate && !IsSavedNumber(record.Number))
        {
            var choice = MessageWindow.Ask(this, Loc.T("Kaydı sil"),
                Loc.F("{0} rehberde kayıtlı değil ve bu, numaranın geçmişteki son kaydı. Silerseniz numara kaybolur.", record.Number),
                Loc.T("Yine de sil"), Loc.T("Rehbere ekle"));
            // Choosing to add a contact and then cancelling that dialog also cancels the delete.
            if (choice == Choice.Cancel || (choice == Choice.Alternative && AddContactFor(record.Number) == null)) return;
        }
        _calls.Remove(record);
        SaveCalls();
        RefreshCalls();
    }

    private void OnCallAddContact(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is CallRecord record) AddContactFor(record.Number);
    }

    private Contact? AddContactFor(string number)
    {
        var dialog = new ContactWindow("Kişi ekle", new Contact { Number = number }, true)
        {
            // Owned by whichever window is active, such as the transfer dialog, so it opens above
            // that one.
            Owner = System.Windows.Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? this
        };
        // Returns null when cancelled or when the number already belongs to a contact.
        if (!dialog.ShowDialog().GetValueOrDefault() || IsDuplicate(dialog.Number)) return null;
        var contact = new Contact { Name = dialog.ContactName, Number = dialog.Number };
        _contacts.Add(contact);
        SaveContacts();
        return contact;
    }

    private bool MatchesSearch(Contact contact)
    {
        // An empty search matches every contact.
        var term = ContactSearch?.Text.Trim() ?? "";
        if (term.Length == 0) return true;
        // The number matches by its digits alone.
        var digits = new string(term.Where(char.IsDigit).ToArray());
        return contact.Name.Contains(term, StringComparison.CurrentCultureIgnoreCase)
            || (digits.Length > 0 && new string(contact.Number.Where(char.IsDigit).ToArray()).Contains(digits));
    }

    private void OnContactSearch(object sender, TextChangedEventArgs e)
    {
        CollectionViewSource.GetDefaultView(_contacts).Refresh();
        RefreshEmptyStates();
    }

    private void OnContactsMore(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = ContactsMoreButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        menu.Items.Add(CreateMenuItem("CSV'den içe aktar", ImportContacts));
        var export = CreateMenuItem("CSV olarak dışa aktar", ExportContacts);
        // Export is disabled while there are no contacts.
        export.IsEnabled = _contacts.Count > 0;
        menu.Items.Add(export);
        menu.Items.Add(new Separator());
        menu.Items.Add(CreateMenuItem("Santral rehberinden al", ImportPbxDirectory));
        menu.IsOpen = true;
    }

    private async void ImportPbxDirectory()
    {
        // Numbers already saved are skipped.
        void Merge(List<Contact> entries)
        {
            var added = 0;
            var skipped = 0;
            foreach (var contact in entries)
            {
                // Entries whose number is already saved are skipped, including ones added earlier
                // in the same batch, so duplicates inside the directory are added only once.
                if (_contacts.Any(c => PhoneNumber.Same(c.Number, contact.Number))) { skipped++; continue; }
                _contacts.Add(contact);
                added++;
            }
            if (added > 0) SaveContacts();
            MessageWindow.Info(this, Loc.T("Santral rehberi"),
                Loc.F("{0} kişi eklendi, {1} numara zaten rehberde kayıtlıydı.", added, skipped));
        }

        // The PBX API settings are asked for before the first directory fetch and saved when
        // valid.
        if (!_settings.Pbx.IsConfigured)
        {
            var dialog = new PbxApiWindow(_settings.Pbx) { Owner = this };
            if (dialog.ShowDialog() != true || !dialog.Result.IsConfigured) return;
            _settings.Pbx = dialog.Result;
            Storage.SaveSettings(_settings);
        }

        var (response, entries) = await PbxApi.Directory(_settings.Pbx);
        if (!response.Ok)
        {
            MessageWindow.Info(this, Loc.T("Santral rehberi"),
                response.ErrorId == "010" ? Loc.T("Santral rehberi boş.") : response.Message);
            return;
        }
        Merge(entries);
    }

    private void ImportContacts()
    {
        var dialog = new OpenFileDialog { Filter = Loc.T("CSV dosyası") + " (*.csv;*.txt)|*.csv;*.txt" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var (added, skipped) = ContactCsv.Import(dialog.FileName, _contacts);
            // Saved even when nothing was added, which also refreshes the lists.
            SaveContacts();
            MessageWindow.Info(this, Loc.T("İçe aktar"), Loc.F("{0} kişi eklendi. {1} satır atlandı (boş, başlık veya zaten kayıtlı numara).", added, skipped));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageWindow.Info(this, Loc.T("İçe aktar"), Loc.F("Dosya okunamadı: {0}", ex.Message));
        }
    }

    private void ExportContacts()
    {
        var dialog = new SaveFileDialog { Filter = Loc.T("CSV dosyası") + " (*.csv)|*.csv", FileName = Loc.T("kisiler") + ".csv" };
        if (dialog.ShowDialog(this) != true) return;
        try { ContactCsv.Export(dialog.FileName, _contacts); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageWindow.Info(this, Loc.T("Dışa aktar"), Loc.F("Dosya yazılamadı: {0}", ex.Message));
        }
    }

    private void ShowConsult(string text)
    {
        // Consult mode is read from the phone. When it ends, the remembered consult target is
        // cleared and the state is redrawn, with an empty text shown as in-call.
        _consulting = _phone.IsConsulting;
        if (!_consulting) _consultNumber = null;
        ShowState(_phone.State, text.Length > 0 ? text : "Görüşmede");
    }

    private void OnLanguageToggle(object sender, RoutedEventArgs e)
    {
        _settings.Language = Loc.IsEnglish ? Loc.Turkish : Loc.English;
        Storage.SaveSettings(_settings);
        // Loc.Set raises Loc.Changed, and OnLanguageChanged then relabels the window.
        Loc.Set(_settings.Language);
    }

    /// <summary>
    /// Redraws every piece of localized text that is built in code, since only those set through
    /// Loc.T follow a language change.
    /// </summary>
    private void OnLanguageChanged()
    {
        LanguageButton.Content = Loc.IsEnglish ? "TR" : "EN";
        LanguageButton.ToolTip = Loc.IsEnglish ? "Switch to Turkish" : "İngilizceye geç";
        ShowMissedBadge();
        RefreshCalls();
        UpdateContactSelection();
        OnThemeChanged();
        ApplySettings();
        App.UpdateJumpList();
    }

    private void OnThemeToggle(object sender, RoutedEventArgs e)
    {
        _settings.Theme = Theme.IsLight ? Theme.Dark : Theme.Light;
        Storage.SaveSettings(_settings);
        // Theme.Set raises Theme.Changed, which calls OnThemeChanged.
        Theme.Set(_settings.Theme);
    }

    private void OnThemeChanged()
    {
        if (File.Exists(Theme.LogoPath))
        {
            LogoImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(Theme.LogoPath));
            BrandText.Visibility = Visibility.Collapsed;
        }
        else
        {
            // A theme without its logo shows an inline text brand so the name
            // is never lost.
            LogoImage.Source = null;
            BrandText.Visibility = Visibility.Visible;
        }
        ThemeButton.Content = Theme.IsLight ? "\uE708" : "\uE706";
        ThemeButton.ToolTip = Loc.T(Theme.IsLight ? "Koyu temaya geç" : "Açık temaya geç");
        // Re-applies the current state so brushes set directly in code take the new theme; the
        // idle summary is then rebuilt.
        ShowState(_phone.State, StatusText.Text);
        if (_phone.State == PhoneState.Idle) ShowRegistrationSummary();
    }

    private void OnMenu(object sender, RoutedEventArgs e)
    {
        // Built fresh on every click, so account, CRM and update entries reflect the current
        // state.
        var menu = new ContextMenu { PlacementTarget = MenuButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var account in _book.Accounts.ToList())
        {
            var current = ReferenceEquals(account, _book.Current);
            var label = account.CrmManaged ? account.Label + " · CRM" : account.Label;
            var parent = new MenuItem { Header = current ? label + " " + Loc.T("(varsayılan)") : label, IsChecked = current };
            var defaultItem = CreateMenuItem("Varsayılan yap", () => ActivateAccount(account));
            // The current default account can't be made default again.
            defaultItem.IsEnabled = !parent.IsChecked;
            parent.Items.Add(defaultItem);
            parent.Items.Add(CreateMenuItem(account.CrmManaged ? "Hesabı görüntüle" : "Hesabı düzenle", () => EditAccount(account)));
            parent.Items.Add(account.CrmManaged
                ? CreateMenuItem("CRM bağlantısını kaldır", UnlinkCrm)
                : CreateMenuItem("Hesabı kaldır", () => RemoveAccount(account)));
            menu.Items.Add(parent);
        }
        menu.Items.Add(CreateMenuItem("Hesap ekle", AddAccount));
        if (_crm.Link is { } link)
        {
            var crmGroup = new MenuItem { Header = Loc.F("CRM'e bağlı · {0}", link.Email.Length > 0 ? link.Email : link.TenantName) };
            crmGroup.Items.Add(CreateMenuItem("Şimdi eşitle", () => _ = SyncCrm(manual: true)));
            crmGroup.Items.Add(CreateMenuItem("CRM bağlantısını kaldır", UnlinkCrm));
            menu.Items.Add(crmGroup);
        }
        else menu.Items.Add(CreateMenuItem("SSO kodu ile bağlan", ConnectSso));
        var settings = CreateMenuItem("Ayarlar", OpenSettings);
        settings.InputGestureText = "Ctrl+P";
        menu.Items.Add(settings);
        // Prefills the SMS with whatever is in the number box; an empty box passes an empty
        // recipient.
        menu.Items.Add(CreateMenuItem("SMS gönder", () => OpenSms([("", NumberBox.Text.Trim())])));
        menu.Items.Add(new Separator());
        var dnd = CreateMenuItem("Rahatsız etme", ToggleDnd);
        dnd.IsChecked = _settings.DenyIncoming;
        menu.Items.Add(dnd);
        var log = CreateMenuItem("Kayıt dosyasını aç", () => OpenExternal(Storage.LogPath));
        log.IsEnabled = _settings.EnableLog && File.Exists(Storage.LogPath);
        menu.Items.Add(log);
        if (AppInfo.Website.Length > 0)
            menu.Items.Add(CreateMenuItem("Web sitesini ziyaret et", () => OpenExternal(AppInfo.Website)));
        menu.Items.Add(CreateMenuItem("Varsayılan arama uygulaması yap", MakeDefaultDialer));
        menu.Items.Add(new Separator());
        if (_updates.ReadyVersion is { } version)
        {
            var install = CreateMenuItem(Loc.F("Güncellemeyi kur ({0})", version), InstallUpdate);
            // Installing restarts the app, so it is offered only while the phone is idle.
            install.IsEnabled = _phone.State == PhoneState.Idle;
            menu.Items.Add(install);
        }
        else if (_updates.IsInstalled)
            menu.Items.Add(CreateMenuItem("Güncellemeleri denetle", async () =>
            {
                await _updates.CheckAsync();
                if (_updates.ReadyVersion == null) ShowStatus("Güncel sürüm: " + _updates.CurrentVersion, "Ok");
            }));
        menu.Items.Add(new MenuItem { Header = Loc.F("Sürüm {0}", _updates.CurrentVersion), IsEnabled = false });
        menu.Items.Add(new Separator());
        var exit = CreateMenuItem("Çıkış", Exit);
        exit.InputGestureText = "Ctrl+X";
        menu.Items.Add(exit);
        menu.IsOpen = true;
    }

    /// <summary>
    /// Fills in the number and focuses the call button without dialing; during a call nothing is
    /// filled in.
    /// </summary>
    public void DialFromLink(string number)
    {
        Reveal();
        Tabs.SelectedIndex = 0;
        if (_phone.State != PhoneState.Idle)
        {
            ShowStatus("Önce mevcut görüşmeyi bitirin", "Warn");
            return;
        }

        NumberBox.Text = number;
        CallButton.Focus();
    }

    private static void OpenExternal(string target)
    {
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }

    private void MakeDefaultDialer()
    {
        // Registers the app before opening the system default-apps page, so it can be chosen
        // there.
        Integration.Register(true);
        try { Integration.OpenDefaultAppsSettings(); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            Log.Write($"Varsayılan uygulamalar açılamadı: {ex.Message}");
        }
    }

    private void TryAutoInstall()
    {
        // Stops polling once no update is ready or the app is exiting.
        if (_updates.ReadyVersion == null || _exiting) { _autoInstallTimer.Stop(); return; }
        // Wait until the phone is idle and no dialog or incoming call is open.
        if (_phone.State != PhoneState.Idle || OwnedWindows.Count > 0 || _incoming != null)
        {
            _autoInstallTimer.Start();
            return;
        }
        _autoInstallTimer.Stop();
        Log.Write("Güncelleme otomatik kuruluyor: " + _updates.ReadyVersion);
        InstallUpdate();
    }

    private void InstallUpdate()
    {
        if (_phone.State != PhoneState.Idle) return;
        // A hidden window is remembered so the restarted app can start hidden too.
        var restoreHidden = !IsVisible;
        _exiting = true;
        DisposeLines();
        _tray.Visible = false;
        // A true result means the restart is under way. Otherwise the lines and tray are restored
        // and every complete account registers again.
        if (_updates.ApplyAndRestart(restoreHidden)) return;
        _exiting = false;
        _tray.Visible = true;
        foreach (var account in _book.Accounts.Where(a => a.IsComplete)) AddLine(account);
        ShowRegistrationSummary();
    }

    private static MenuItem CreateMenuItem(string header, Action action)
    {
        var item = new MenuItem { Header = Loc.T(header) };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Disabled items get a tooltip with the reason, which ToolTipService only shows on disabled
    /// items when told to.
    /// </summary>
    private static MenuItem Disable(MenuItem item, bool enabled, string reason)
    {
        item.IsEnabled = enabled;
        if (!enabled)
        {
            item.ToolTip = Loc.T(reason);
            ToolTipService.SetShowOnDisabled(item, true);
        }
        return item;
    }

    /// <summary>
    /// Enabled only while at least one line is registered.
    /// </summary>
    private MenuItem CallMenuItem(string number) =>
        Disable(CreateMenuItem("Ara", () => StartCall(number)), _online, "Santrale bağlı değil");

    /// <summary>
    /// Enabled when SMS can go through the CRM link or the SMS settings are configured.
    /// </summary>
    private MenuItem SmsMenuItem(string number) =>
        Disable(CreateMenuItem("SMS gönder", () => OpenSms([(ContactNameOf(number), number)])),
            _crm.IsLinked || _settings.Sms.IsConfigured, "SMS hesabı ayarlanmadı");

    private void ShowNumberActions(FrameworkElement target, string number, Contact? contact)
    {
        contact ??= _contacts.FirstOrDefault(c => PhoneNumber.Same(c.Number, number));
        var menu = new ContextMenu { PlacementTarget = target, Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint };
        menu.Items.Add(CallMenuItem(number));
        menu.Items.Add(SmsMenuItem(number));
        if (contact != null)
        {
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem("Sil", () => DeleteContacts([contact])));
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// With Ctrl or Shift held, a click goes to the list's multi-selection instead of opening the
    /// number menu.
    /// </summary>
    private static bool SelectingMany =>
        (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;

    private void OnCallNumberClick(object sender, MouseButtonEventArgs e)
    {
        if (!SelectingMany && sender is FrameworkElement { DataContext: CallRecord r })
        {
            ShowNumberActions((FrameworkElement)sender, r.Number, null);
            e.Handled = true;
        }
    }

    private void OnContactNumberClick(object sender, MouseButtonEventArgs e)
    {
        if (!SelectingMany && sender is FrameworkElement { DataContext: Contact c })
        {
            ShowNumberActions((FrameworkElement)sender, c.Number, c);
            e.Handled = true;
        }
    }

    private async void OnDigit(object sender, RoutedEventArgs e)
    {
        // Tags are single characters, so only the first character is sent as the key.
        var text = ((FrameworkElement)sender).Tag as string ?? "";
        AppendToNumber(text);
        await PressKey(text[0]);
    }

    private void OnKeypadLocked(object sender, MouseButtonEventArgs e)
    {
        KeypadLockTip.PlacementTarget = KeypadLock;
        KeypadLockTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse;
        KeypadLockTip.IsOpen = true;
        e.Handled = true;
    }

    private async void OnNumberTyped(object sender, TextCompositionEventArgs e)
    {
        // While ringing out, typed characters are swallowed and the lock tooltip appears above the
        // keypad.
        if (_phone.State == PhoneState.Calling)
        {
            e.Handled = true;
            KeypadLockTip.PlacementTarget = Keypad;
            KeypadLockTip.Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
            KeypadLockTip.IsOpen = true;
            return;
        }
        // Typed keys that are dial keys also play a tone and are sent; the text still goes into
        // the box.
        if (e.Text.Length == 1 && Tones.IsKey(e.Text[0]))
            await PressKey(e.Text[0]);
    }

    private async Task PressKey(char key)
    {
        Tones.PlayKey(key, _settings);
        // The local tone plays first, then the digit goes to the current phone.
        await _phone.SendDigit(key);
    }

    private void AppendToNumber(string text)
    {
        NumberBox.Text += text;
        NumberBox.CaretIndex = NumberBox.Text.Length;
    }

    private void OnNumberChanged(object sender, TextChangedEventArgs e)
    {
        var length = NumberBox.Text.Length;
        BackspaceButton.Visibility = length > 0 ? Visibility.Visible : Visibility.Hidden;
        // Shrinks as the number grows: up to 9 characters use 28, 10 or 11 use 24, 12 to 14 use
        // 20, and longer use 16. Example: 12 digits give 20.
        NumberBox.FontSize = length <= 9 ? 28 : length <= 11 ? 24 : length <= 14 ? 20 : 16;
    }
    /// <summary>
    /// Right-clicking the 0 key types '+', which the keypad has no button for.
    /// </summary>
    private void OnPlus(object sender, MouseButtonEventArgs e)
    {
        AppendToNumber("+");
    }

    private void OnClear(object sender, MouseButtonEventArgs e) => NumberBox.Text = "";

    private void OnBackspace(object sender, RoutedEventArgs e)
    {
        if (NumberBox.Text.Length > 0)
        {
            NumberBox.Text = NumberBox.Text[..^1];
            NumberBox.CaretIndex = NumberBox.Text.Length;
        }
    }

    private async Task DialNumber(string number)
    {
        // With no lines, it offers adding an account instead of dialing.
        if (_lines.Count == 0)
        {
            if (MessageWindow.Confirm(this, Loc.T("Tanımlı hesap yok"),
                Loc.T("Arama yapabilmek için önce dahili numaranızı ve parolanızı içeren bir hesap ekleyin."),
                Loc.T("Hesap ekle")))
                AddAccount();
            return;
        }
        // A phone that can't dial shows an error held for the outcome time, after which the idle
        // summary returns.
        if (!_phone.CanDial)
        {
            ShowStatus("Santrale bağlı değil, arama yapılamıyor", "Err");
            _outcomeTimer.Stop();
            _outcomeTimer.Start();
            return;
        }
        await _phone.Dial(number);
    }

    private DateTime _dialStartedAt;

    private async void OnCall(object sender, RoutedEventArgs e)
    {
        switch (_phone.State)
        {
            case PhoneState.Idle:
                _dialStartedAt = DateTime.Now;
                await DialNumber(NumberBox.Text);
                break;
            case PhoneState.Incoming:
                _phone.Reject();
                break;
            case PhoneState.Calling:
                // A second press right after dialing is ignored.
                if ((DateTime.Now - _dialStartedAt) < TimeSpan.FromMilliseconds(700)) break;
                _phone.Hangup();
                break;
            // Any other active state, such as InCall, hangs up.
            default:
                _phone.Hangup();
                break;
        }
    }

    private async void OnNumberKey(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && _phone.State == PhoneState.Idle) await DialNumber(NumberBox.Text);
    }

    private async void OnHold(object sender, RoutedEventArgs e)
    {
        // Cancel an in-progress consultation instead of toggling hold.
        if (_consulting) { await _phone.CancelConsult(); return; }
        _phone.ToggleHold();
    }

    private void OnMicLevel(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Skipped before the window has loaded, so setting the slider from the system level in the
        // constructor isn't written back.
        if (IsLoaded) SipPhone.SetMicrophoneVolume(e.NewValue);
    }

    private void OnSpeakerLevel(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // While muted, the slider moves without changing volume; unmuting applies its current
        // value.
        if (!_speakerMuted) SipPhone.SetSpeakerVolume(e.NewValue);
    }

    private void OnSpeakerMute(object sender, RoutedEventArgs e)
    {
        _speakerMuted = !_speakerMuted;
        SipPhone.SetSpeakerVolume(_speakerMuted ? 0 : SpeakerSlider.Value);
        SpeakerMuteButton.Content = _speakerMuted ? SpeakerOffGlyph : SpeakerOnGlyph;
        SpeakerMuteButton.SetResourceReference(Control.ForegroundProperty, _speakerMuted ? "CrimsonText" : "InkMuted");
    }

    private async void OnMicMute(object sender, RoutedEventArgs e)
    {
        // The button is redrawn from the phone's reported mute state after the toggle, not from
        // the click.
        await _phone.ToggleMute();
        MicMuteButton.Content = _phone.IsMuted ? MicOffGlyph : MicOnGlyph;
        MicMuteButton.SetResourceReference(Control.ForegroundProperty, _phone.IsMuted ? "CrimsonText" : "InkMuted");
    }

    // PBX extensions, sorted by number, for the transfer dialog.
    private async Task<List<TransferTarget>> TransferDirectory()
    {
        var targets = new List<TransferTarget>();
        if (_settings.Pbx.IsConfigured)
        {
            var api = PbxApi.Users(_settings.Pbx);
            // The PBX lookup gets 2.5 s. On timeout or error the dialog opens with no extensions,
            // and the user can still pick contacts or type a number.
            if (await Task.WhenAny(api, Task.Delay(2500)) == api)
            {
                var (response, users) = api.Result;
                if (response.Ok)
                    targets.AddRange(users
                        .Where(u => u.Number != _phone.LineLabel && u.Number != PhoneNumber.Extension(_phone.LineLabel))
                        .OrderBy(u => u.Number, StringComparer.Ordinal)
                        .Select(u => new TransferTarget(
                            u.Name.Length > 0 && u.Name != u.Number ? u.Name : Loc.F("Dahili {0}", u.Number),
                            u.Number, TransferKind.Extension, u.Online)));
            }
        }
        return targets;
    }

    private async void OnTransfer(object sender, RoutedEventArgs e)
    {
        // Ignore presses while the previous transfer is still in flight: the
        // button stays clickable during a consult and Transfer awaits a REFER.
        if (_transferBusy) return;
        _transferBusy = true;
        try { await TransferOnce(); }
        finally { _transferBusy = false; }
    }

    private async Task TransferOnce()
    {
        // Second press while consulting: complete the transfer (attended).
        if (_consulting)
        {
            // Copied before awaiting, because a ConsultChanged event during the await can run
            // ShowConsult, which clears _consultNumber.
            var consulted = _consultNumber;
            var manual = _consultManual;
            if (!await _phone.CompleteConsult()) ShowStatus("Aktarma kabul edilmedi", "Err");
            else
            {
                _consultNumber = null;
                if (manual && consulted != null) OfferToSaveTransferred(consulted);
            }
            return;
        }
        var dialog = new TransferWindow(await TransferDirectory(), () => _contacts.ToList(), AddContactFor) { Owner = this };
        if (!dialog.ShowDialog().GetValueOrDefault() || dialog.Number.Length == 0) return;
        var number = dialog.Number;
        var isManual = dialog.IsManual;

        if (dialog.Mode == TransferMode.Direct)
        {
            if (!await _phone.Transfer(number)) ShowStatus("Aktarma başarısız", "Err");
            else if (isManual) OfferToSaveTransferred(number);
        }
        else
        {
            // Cleared first so a consult that fails to start leaves no target behind.
            _consultNumber = null;
            if (!await _phone.StartConsult(number)) ShowStatus("Aktarılacak kişiye ulaşılamadı", "Err");
            else { _consultNumber = number; _consultManual = isManual; }
        }
    }

    // Asked for after a completed transfer, once the UI is idle again.
    private void OfferToSaveTransferred(string number)
    {
        // Queued at Background priority so it runs after pending state updates. The number is
        // checked again in case it was saved meanwhile.
        Dispatcher.InvokeAsync(() =>
        {
            if (IsSavedNumber(number)) return;
            if (MessageWindow.Confirm(this, Loc.T("Rehbere kaydet"),
                    Loc.F("Aktardığınız {0} numarası rehberde kayıtlı değil. Kaydetmek ister misiniz?", number),
                    Loc.T("Evet"), Loc.T("Hayır")))
                AddContactFor(number);
        }, DispatcherPriority.Background);
    }

    private void OnCallsDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the list. A double click on a row's button doesn't
        // dial; logical parents cover non-visual elements such as text runs.
        for (var source = e.OriginalSource as DependencyObject; source != null && !ReferenceEquals(source, CallsList);
            source = source is Visual
                ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            if (source is Button) return;
        if (CallsList.SelectedItem is CallRecord record)
            StartCall(record.Number);
    }

    private void OnContactDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Same walk as in the calls list, stopping at any button base in the contact row.
        for (var source = e.OriginalSource as DependencyObject; source != null && !ReferenceEquals(source, ContactsList);
            source = source is Visual
                ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source))
            if (source is ButtonBase) return;
        if (ContactsList.SelectedItem is Contact contact)
            StartCall(contact.Number);
    }

    private async void StartCall(string number)
    {
        NumberBox.Text = number;
        Tabs.SelectedIndex = 0;      // the number lives on the keypad tab
        await DialNumber(number);
    }

    // One entry per number.
    private bool IsDuplicate(string number, Contact? except = null)
    {
        // The except contact is skipped so an edited contact can keep its own number; a conflict
        // is reported to the user.
        var existing = _contacts.FirstOrDefault(c => !ReferenceEquals(c, except) && PhoneNumber.Same(c.Number, number));
        if (existing == null) return false;
        MessageWindow.Info(this, Loc.T("Numara zaten kayıtlı"),
            Loc.F("{0} numarası rehberde {1} adıyla kayıtlı.", number, existing.Name));
        return true;
    }

    private void OnContactAdd(object sender, RoutedEventArgs e)
    {
        var dialog = new ContactWindow("Kişi ekle", null, true) { Owner = this };
        if (!dialog.ShowDialog().GetValueOrDefault() || IsDuplicate(dialog.Number)) return;
        _contacts.Add(new Contact { Name = dialog.ContactName, Number = dialog.Number });
        SaveContacts();
    }

    private void OnContactRowEdit(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not Contact contact) return;
        var dialog = new ContactWindow("Kişiyi düzenle", contact, true) { Owner = this };
        // The number may stay the same as the contact's own; Name and Number are changed on the
        // existing object.
        if (!dialog.ShowDialog().GetValueOrDefault() || IsDuplicate(dialog.Number, contact)) return;
        contact.Name = dialog.ContactName;
        contact.Number = dialog.Number;
        SaveContacts();
    }

    private void OnContactRowDelete(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is Contact contact) DeleteContacts([contact]);
    }

    private void OnContactsDeleteSelected(object sender, RoutedEventArgs e) =>
        DeleteContacts(ContactsList.SelectedItems.OfType<Contact>().ToList());

    private void DeleteContacts(List<Contact> doomed)
    {
        if (doomed.Count == 0) return;
        var confirmed = doomed.Count == 1
            ? MessageWindow.Confirm(this, Loc.T("Kişiyi sil"), Loc.F("{0} kişisini silmek istiyor musunuz?", doomed[0].Name), Loc.T("Sil"))
            : MessageWindow.Confirm(this, Loc.T("Kişileri sil"), Loc.F("Seçili {0} kişiyi silmek istiyor musunuz?", doomed.Count), Loc.T("Sil"));
        if (confirmed)
        {
            // Every listed contact is removed by reference after one confirmation.
            _contacts.RemoveAll(doomed.Contains);
            SaveContacts();
        }
    }

    private void OnContactsSelectAll(object sender, RoutedEventArgs e)
    {
        // The checkbox mirrors UpdateContactSelection, which ticks it only when every visible item
        // is selected.
        if (ContactsSelectAll.IsChecked == true) ContactsList.SelectAll();
        else ContactsList.UnselectAll();
    }

    private void OnContactsSelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateContactSelection();

    private void OnContactsSms(object sender, RoutedEventArgs e) =>
        OpenSms(ContactsList.SelectedItems.OfType<Contact>().Select(c => (c.Name, c.Number)).ToList());

    private void OnCallSms(object sender, RoutedEventArgs e)
    {
        // Sends to the number of the current call, with its contact name if saved.
        var number = _phone.CurrentNumber;
        OpenSms([(ContactNameOf(number), number)]);
    }

    private string ContactNameOf(string number) =>
        _contacts.FirstOrDefault(c => PhoneNumber.Same(c.Number, number))?.Name ?? "";

    private async Task<string> OutboundNumberFor(string sipUser)
    {
        // Cached numbers are returned even after PBX settings change.
        if (_outboundNumbers.TryGetValue(sipUser, out var cached)) return cached;
        if (!_settings.Pbx.IsConfigured || sipUser.Length == 0) return "";
        var lookup = PbxApi.OutboundNumber(_settings.Pbx, sipUser);
        // The lookup gets 3 s. A timeout or null result gives an empty source and isn't cached.
        var result = await Task.WhenAny(lookup, Task.Delay(3000)) == lookup ? lookup.Result : null;
        if (result == null) return "";
        _outboundNumbers[sipUser] = result;
        return result;
    }

    private async void OpenSms(IReadOnlyList<(string Name, string Number)> recipients)
    {
        // A linked device always sends SMS through the CRM, whatever the local SMS settings say.
        if (_crm.IsLinked)
        {
            await OpenCrmSms(recipients);
            return;
        }
        if (!_settings.Sms.IsConfigured)
        {
            ShowStatus("SMS hesabı ayarlanmadı (Ayarlar → SMS ayarları)", "Err");
            return;
        }
        var line = _phone.LineLabel;
        var source = PhoneNumber.ExtensionForSms(await OutboundNumberFor(line), line);
        var dialog = new SmsWindow(_settings.Sms, recipients, ContactNameOf, source, null) { Owner = this };
        if (dialog.ShowDialog().GetValueOrDefault()) ShowStatus(dialog.Summary, "Ok");
    }

    private async Task OpenCrmSms(IReadOnlyList<(string Name, string Number)> recipients)
    {
        // Disposed when the method returns, after the dialog has closed; the dialog itself gets
        // the session, not this client.
        using var api = _crm.CreateDeviceApi();
        if (api == null)
        {
            ShowStatus(CrmMessages.For(CrmError.Revoked), "Err");
            return;
        }
        ShowStatus("SMS hesabı CRM'den alınıyor…", "InkMuted");
        var status = await api.SmsStatusAsync();
        // A failed status check may start a sync or update check and shows the mapped error.
        if (!status.Ok || status.Value == null)
        {
            OnDeviceCallFailed(status.Error);
            ShowStatus(CrmMessages.For(status.Error, status.RetryAfter, status.MinVersion), "Err");
            return;
        }
        if (!status.Value.Configured)
        {
            ShowStatus(CrmMessages.For(CrmError.SmsNotConfigured), "Err");
            return;
        }
        var templates = await api.SmsTemplatesAsync();
        // Restores the idle status that the loading message replaced.
        if (_phone.State == PhoneState.Idle) ShowState(PhoneState.Idle, "");
        // Templates that fail to load give an empty list rather than stopping the dialog.
        var crm = new SmsWindow.CrmMode(_crm, templates.Value ?? [], status.Value.LocalEncoding, OnDeviceCallFailed);
        var dialog = new SmsWindow(_settings.Sms, recipients, ContactNameOf,
            PhoneNumber.Extension(_phone.LineLabel), crm) { Owner = this };
        if (dialog.ShowDialog().GetValueOrDefault()) ShowStatus(dialog.Summary, "Ok");
    }

    // A revoked token triggers a sync; an outdated build triggers an update check.
    private void OnDeviceCallFailed(CrmError error)
    {
        // Other errors are left for the caller to show.
        if (error == CrmError.Revoked) _ = SyncCrm();
        else if (error == CrmError.Outdated) CheckUpdatesForPolicy();
    }

    private async Task<(byte[]? Wav, string Message)> FetchCrmRecording(CallRecord record)
    {
        using var api = _crm.CreateDeviceApi();
        if (api == null) return (null, CrmMessages.For(CrmError.Revoked));
        // Looks through the CRM's last 100 calls for one matching the record's number and start
        // time.
        var calls = await api.RecentCallsAsync(100);
        if (!calls.Ok || calls.Value == null)
        {
            OnDeviceCallFailed(calls.Error);
            return (null, CrmMessages.For(calls.Error, calls.RetryAfter, calls.MinVersion));
        }
        var match = CrmDeviceApi.Match(calls.Value, record.Number, record.Started);
        // No matching call, or a call without a recording, gives the not-found message.
        if (match == null || !match.HasRecording)
            return (null, CrmMessages.For(CrmError.RecordingNotFound));
        var audio = await api.RecordingAsync(match.Id);
        if (!audio.Ok)
        {
            OnDeviceCallFailed(audio.Error);
            return (null, CrmMessages.For(audio.Error, audio.RetryAfter, audio.MinVersion));
        }
        return (audio.Value, "");
    }

    private void UpdateContactSelection()
    {
        var count = ContactsList.SelectedItems.Count;
        ContactsSmsButton.IsEnabled = count > 0;
        // Counts appear on the buttons only when more than one contact is selected.
        ContactsSmsButton.Content = count > 1 ? Loc.F("SMS ({0})", count) : "SMS";
        ContactsDeleteButton.IsEnabled = count > 0;
        ContactsDeleteButton.Content = count > 1 ? Loc.F("Sil ({0})", count) : Loc.T("Sil");
        ContactsSelectAll.IsChecked = count > 0 && count == ContactsList.Items.Count;
    }

    /// <summary>
    /// Calls are refreshed too, because their shown names come from the contacts.
    /// </summary>
    private void SaveContacts() { Storage.SaveContacts(_contacts); RefreshContacts(); RefreshCalls(); }

    private void RefreshContacts()
    {
        CollectionViewSource.GetDefaultView(_contacts).Refresh();
        RefreshEmptyStates();
        UpdateContactSelection();
    }
}

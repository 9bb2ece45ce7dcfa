/*
 * Runs one SIP line. It resolves the server, opens a single transport channel, registers, and
 * keeps the UDP path alive with periodic empty packets; it then places, answers, holds, transfers
 * and ends calls through a SIPUserAgent. A call's life is tracked by one ActiveCall reference.
 * That reference is claimed only by compare-exchange from null and released only by Finish, which
 * closes the media, raises CallFinished and returns the state to Idle. Network events and failed
 * connects schedule Connect through one replaceable timer, and a generation counter makes an older
 * Connect give up once a newer one starts. Incoming INVITEs are checked against the server's
 * addresses and deduplicated by Call-ID before they ring. Dial does nothing until Connect has
 * created a registration.
 */
using System.Net;
using System.Net.NetworkInformation;
using SIPSorcery.Net;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using SIPSorcery.Media;

namespace Softphone;

/// <summary>
/// Several instances can coexist: CallClaimLock is static, so call claims on all of them are
/// serialized, and IsOtherLineBusy lets the host refuse a claim while another instance is busy.
/// </summary>
public sealed class SipPhone : IDisposable
{
    /// <summary>
    /// One transport is shared by the registration, the main agent, the consult agent and the raw
    /// keep-alive sends; ResetChannel swaps its channels on each Connect.
    /// </summary>
    private readonly SIPTransport _transport = new();
    /// <summary>
    /// Replaced on every Connect that finds no call by an agent bound to the resolved proxy; the
    /// constructor's proxy-less agent only exists so that properties such as IsOnHold work before
    /// the first connect.
    /// </summary>
    private SIPUserAgent _agent;
    private SIPRegistrationUserAgent? _registration;
    /// <summary>
    /// The ringing incoming call; every consumer (Answer, Reject, Hangup, CallCancelled, both
    /// timeouts) takes it with an exchange, so only one of them acts on a given call.
    /// </summary>
    private SIPServerUserAgent? _ringing;
    private CallAudio? _audio;
    private VoIPMediaSession? _session;
    /// <summary>
    /// Serializes SendDigit so tones from quick key presses are sent one after another rather than
    /// overlapping.
    /// </summary>
    private readonly SemaphoreSlim _dtmf = new(1, 1);
    /// <summary>
    /// Null means the line is free; it is only set from null by compare-exchange in Dial or
    /// OnIncoming, and only cleared by Finish's compare-exchange.
    /// </summary>
    private ActiveCall? _active;
    private IPAddress? _publicAddress;
    /// <summary>
    /// Failure text set by ClientCallFailed for outgoing calls, read by Dial and OnCallHungup, and
    /// cleared when a call is claimed or finished.
    /// </summary>
    private string? _failure;
    /// <summary>
    /// Bumped by each Connect and by Disconnect; an in-flight Connect compares it to its own copy
    /// to detect that it has been superseded.
    /// </summary>
    private int _connectGeneration;
    private bool _disposed;
    private SIPUserAgent? _consult;
    private VoIPMediaSession? _consultSession;
    private CallAudio? _consultAudio;
    private string _consultTarget = "";
    /// <summary>
    /// Addresses FromServer accepts as the server; ResolveProxy appends the proxy's addresses to
    /// the same list.
    /// </summary>
    private IPAddress[] _serverAddresses = [];
    private SIPEndPoint? _proxy;
    private Account _account = new();
    private SIPProtocolsEnum _protocol = SIPProtocolsEnum.udp;
    private string _server = "", _user = "", _password = "";
    private Settings _settings = new();
    public Settings Settings
    {
        get => _settings;
        // Setting the whole settings object also pushes its microphone choice to AudioDevices, so
        // a replaced Settings takes effect for the next call's audio.
        set { _settings = value; AudioDevices.PreferredMicrophone = value.MicrophoneDevice; }
    }
    /// <summary>
    /// Host callback checked under CallClaimLock; when it returns true, Dial gives up and incoming
    /// calls are rejected as busy.
    /// </summary>
    public Func<bool>? IsOtherLineBusy { get; set; }
    /// <summary>
    /// Used only for busy rejections: when it returns true for the caller's number, no missed-call
    /// record is raised here.
    /// </summary>
    public Func<string, bool>? IsRingingElsewhere { get; set; }
    /// <summary>
    /// Per-call counters reset in CreateMedia: audio RTP packets received, microphone frames
    /// encoded, and the packet count from our latest RTCP sender report.
    /// </summary>
    private int _receivedPackets;
    private int _sentFrames;
    private long _sentPackets;

    public int ReceivedPackets => Volatile.Read(ref _receivedPackets);
    public bool IsMuted { get; private set; }

    public bool HasCall => Volatile.Read(ref _active) is not null;
    public bool IsOnHold => _agent.IsOnLocalHold;
    public PhoneState State { get; private set; }
    /// <summary>
    /// True as soon as Connect has created a registration, before the server has confirmed it.
    /// </summary>
    public bool CanDial => _registration is not null;
    public bool HasEarlyMedia { get; private set; }
    public event Action<string, bool>? RegistrationChanged;
    public event Action? CredentialsUnreadable;
    public event Action<string, string>? IncomingCall;
    public event Action<PhoneState, string>? StateChanged;
    public event Action<CallRecord>? CallFinished;
    public event Action<string>? CodecNegotiated;
    public event Action<int>? VoicemailChanged;
    public event Action<string>? ConsultChanged;
    public string CurrentNumber => Volatile.Read(ref _active)?.Number ?? "";
    public int NewVoicemails { get; private set; }
    public bool IsConsulting => _consult is not null;

    public string LineLabel { get; set; } = "";
    public string NegotiatedCodec { get; private set; } = "";

    /// <summary>
    /// Sets the User-Agent text SIPSorcery puts in outgoing SIP messages for every instance, built
    /// from a fixed name and the application version.
    /// </summary>
    static SipPhone()
    {
        SIPConstants.SipUserAgentVersionString = AppInfo.Name + " " + AppInfo.Version;
    }

    /// <summary>
    /// Creates a proxy-less agent, subscribes to transport requests and both network-change events,
    /// and wires the SIP trace logging.
    /// </summary>
    public SipPhone()
    {
        _agent = CreateAgent(null);
        // Any exception from handling one request is logged with its method here, so it does not
        // propagate out of the transport's receive callback.
        _transport.SIPTransportRequestReceived += async (_, remote, request) =>
        {
            try { await OnTransportRequest(remote, request); }
            catch (Exception ex) { Log.Write($"SIP isteği işlenemedi ({request.Method}): {ex.Message}"); }
        };
        NetworkChange.NetworkAddressChanged += OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;

        _transport.SIPRequestOutTraceEvent += (_, to, request) =>
            Log.Write($">> {request.Method} {request.URI} -> {to}");
        // Incoming requests are traced only when FromServer accepts the sender, while responses
        // and outgoing requests are always traced.
        _transport.SIPRequestInTraceEvent += (_, from, request) =>
        {
            if (FromServer(from)) Log.Write($"<< {request.Method} {request.URI} <- {from}");
        };
        _transport.SIPResponseInTraceEvent += (_, from, response) =>
            Log.Write($"<< {response.StatusCode} {response.ReasonPhrase} ({response.Header.CSeqMethod}) <- {from}");
        _transport.SIPResponseOutTraceEvent += (_, to, response) =>
            Log.Write($">> {response.StatusCode} {response.ReasonPhrase} ({response.Header.CSeqMethod}) -> {to}");
    }


    /// <summary>
    /// Handles requests outside any dialog: OPTIONS and NOTIFY without a To tag get a 200 OK, but
    /// only when they come from the server, and a message-summary NOTIFY then updates the voicemail
    /// count; a new INVITE during an established call is refused as busy.
    /// </summary>
    private async Task OnTransportRequest(SIPEndPoint remote, SIPRequest request)
    {
        bool standalone = string.IsNullOrEmpty(request.Header.To.ToTag) && request.Method is SIPMethodsEnum.OPTIONS or SIPMethodsEnum.NOTIFY;
        if (standalone)
        {
            // Standalone requests from any other sender get no response at all.
            if (!FromServer(request.RemoteSIPEndPoint)) return;
            var ok = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.Ok, null);
            await _transport.SendResponseAsync(ok);
            // The 200 OK is sent before the body is parsed; a missing body is treated as empty,
            // which yields a count of zero.
            if (request.Method == SIPMethodsEnum.NOTIFY && request.Header.Event == "message-summary")
                OnMessageSummary(request.Body ?? "");
            return;
        }
        // Görüşme sürerken gelen yeni davet; bu telefon
        // hiçbir zaman ikinci gelen aramayı kabul etmez.
        if (request.Header.To.ToTag is not { Length: > 0 } && request.Method == SIPMethodsEnum.INVITE
            && _agent.IsCallActive)
            await RejectWhileInCall(request);
    }

    private bool FromServer(SIPEndPoint? from)
    {
        var addr = from?.Address;
        if (addr is null || !_serverAddresses.Contains(addr)) return false;
        return from!.Protocol != SIPProtocolsEnum.udp || _serverPort == 0 || from.Port == _serverPort;
    }

    /// <summary>
    /// Logs the current IPv4 addresses and re-registers after the default three-second delay.
    /// </summary>
    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        Log.Write("Ağ değişti: " + string.Join(", ", LocalAddresses()));
        ScheduleReconnect();
    }

    // Kablo çıkınca NetworkAddressChanged ateşlenmeyebiliyor; bağlantı
    // geri geldiğinde kaydı yeniden kuruyoruz.
    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Log.Write(e.IsAvailable ? "Ağ bağlantısı geldi" : "Ağ bağlantısı koptu");
        if (e.IsAvailable) ScheduleReconnect();
    }

    private Timer? _networkTimer; // art arda gelen olayları tek bağlantıda toplar
    private bool _reconnectAfterCall; // görüşme sırasında gelen ağ değişikliği görüşme bitince yenilenir

    /// <summary>
    /// Each call replaces and disposes the previous timer, so a burst of network events leads to
    /// one Connect, delayMs after the last event. The timer fires once; it does nothing after
    /// Disconnect or Dispose, and during a call it only sets _reconnectAfterCall so that Finish
    /// reschedules. The Task from Connect is discarded because Connect logs and retries its own
    /// failures.
    /// </summary>
    private void ScheduleReconnect(int delayMs = 3000)
    {
        if (_disposed || !_wanted) return;
        var timer = new Timer(_ =>
        {
            if (_disposed || !_wanted) return;
            if (HasCall)
            {
                _reconnectAfterCall = true;
                return;
            }
            _ = Connect(_account);
        }, null, delayMs, Timeout.Infinite);
        Interlocked.Exchange(ref _networkTimer, timer)?.Dispose();
    }

    /// <summary>
    /// IPv4 unicast addresses of up, non-loopback interfaces, used only for the log line; a query
    /// failure yields an empty list.
    /// </summary>
    private static IEnumerable<string> LocalAddresses()
    {
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                .Select(a => a.Address.ToString())
                .ToList();
        }
        catch (NetworkInformationException) { return []; }
    }

    /// <summary>
    /// Stops any previous registration, decrypts the password, and resolves the server, the
    /// optional proxy and the public address. It then rebuilds the channel and the agent and starts
    /// a fresh registration plus the UDP keep-alive. Errors are reported through
    /// RegistrationChanged and retried with backoff unless a newer Connect or Disconnect has taken
    /// over.
    /// </summary>
    public async Task Connect(Account account)
    {
        int generation = Interlocked.Increment(ref _connectGeneration);
        // Checked after every await, so a superseded attempt returns before it touches shared
        // fields such as _agent or _registration.
        bool Stale() => generation != Volatile.Read(ref _connectGeneration) || _disposed;
        // Set first so that RetryConnectLater's timer is allowed to run if this attempt fails.
        _wanted = true;
        try
        {
            RegistrationChanged?.Invoke("Bağlanıyor...", false);
            await StopRegistration();
            if (Stale()) return;
            string password;
            // An unreadable stored password ends the attempt without a retry; the host is told
            // through CredentialsUnreadable so the user can enter it again.
            try { password = Storage.Unprotect(account.ProtectedPassword); }
            catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or FormatException)
            {
                Log.Write("Parola çözülemedi: " + ex.Message);
                RegistrationChanged?.Invoke("Parolayı yeniden girin", false);
                CredentialsUnreadable?.Invoke();
                return;
            }
            _password = password;
            _account = account;
            _server = account.Server;
            _user = account.User;
            // Any value other than "TCP" or "TLS" means UDP.
            _protocol = account.Transport switch { "TCP" => SIPProtocolsEnum.tcp, "TLS" => SIPProtocolsEnum.tls, _ => SIPProtocolsEnum.udp };

            // The default port is 5061 for TLS and 5060 otherwise, so "pbx.example:5080" gives
            // port 5080 and a bare host gives the default.
            var (host, serverPort) = SplitHostPort(_server, _protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
            var addresses = await Dns.GetHostAddressesAsync(host);
            var trusted = Ipv4First(addresses);
            // Calls go through the explicit proxy if one is set, else through the server itself
            // when a separate domain is configured, else directly with no proxy.
            var proxyHost = account.Proxy.Length > 0 ? account.Proxy : account.Domain.Length > 0 ? _server : "";
            var proxy = await ResolveProxy(proxyHost, trusted);
            var publicAddr = await FindPublicAddress(account);
            if (Stale()) return;
            // An empty DNS answer is reported as server not found and retried with backoff; the
            // resolve calls above can also throw, which the catch below handles.
            if (trusted.Count == 0)
            {
                RegistrationChanged?.Invoke("Sunucu bulunamadı", false);
                RetryConnectLater();
                return;
            }
            _serverAddresses = trusted.ToArray();
            _publicAddress = publicAddr;
            // FromServer compares UDP source ports with this: the proxy's port when there is one,
            // otherwise the server's.
            _serverPort = proxy?.Port ?? serverPort;

            ResetChannel(account.LocalPort);
            // Contact headers then carry the public address; with none found, ContactHost is null.
            _transport.ContactHost = _publicAddress?.ToString();

            // The old agent is disposed and replaced so that new calls use the proxy resolved in
            // this attempt; while it holds a call it is kept, and the line reconnects after the call.
            lock (CallClaimLock)
            {
                if (HasCall) _reconnectAfterCall = true;
                else
                {
                    _agent.Dispose();
                    _proxy = proxy;
                    _agent = CreateAgent(proxy);
                }
            }

            // The registration is for user@EffectiveDomain and is sent to the server name plus the
            // transport suffix, with a requested expiry of 120 seconds; the contact URI gives only
            // user and protocol, with an unspecified address and port 0.
            var regUri = new SIPURI(_user, account.EffectiveDomain, null, SIPSchemesEnum.sip, _protocol);
            var contactUri = new SIPURI(SIPSchemesEnum.sip, IPAddress.Any, 0) { User = _user, Protocol = _protocol };
            var registration = new SIPRegistrationUserAgent(_transport, proxy, regUri, account.EffectiveAuthUser, _password, null, _server + TransportSuffix, contactUri, 120);
            // Each handler compares against _registration, so events from a registration that has
            // since been replaced are ignored; success also resets the backoff counter.
            registration.RegistrationSuccessful += (_, _) =>
            {
                if (ReferenceEquals(registration, _registration))
                {
                    Interlocked.Exchange(ref _connectFailures, 0);
                    RegistrationChanged?.Invoke("Çevrim içi: " + PhoneNumber.Extension(_user), true);
                }
            };
            registration.RegistrationFailed += (_, response, error) =>
            {
                Log.Write($"Kayıt başarısız: {response?.StatusCode} {error}");
                if (ReferenceEquals(registration, _registration))
                    RegistrationChanged?.Invoke(response?.StatusCode is 401 or 403 ? "Yanlış parola" : "Bağlanamadı", false);
            };
            registration.RegistrationTemporaryFailure += (_, _, _) =>
            {
                if (ReferenceEquals(registration, _registration)) RegistrationChanged?.Invoke("Yeniden bağlanıyor...", false);
            };
            _registration = registration;
            registration.Start();
            StartKeepAlive(proxy);
        }
        catch (Exception ex)
        {
            Log.Write($"Bağlantı hatası: {ex}");
            if (!Stale())
            {
                RegistrationChanged?.Invoke(ex is System.Net.Sockets.SocketException ? "Sunucu bulunamadı" : "Bağlanamadı", false);
                RetryConnectLater();
            }
        }
    }

    // Başarısız bağlantı 15 sn'den 300 sn'ye kadar artan aralıklarla yeniden denenir.
    private int _connectFailures;
    /// <summary>
    /// Delay in seconds is min(300, 15 × 2^min(n−1, 5)), with n the number of failures since the
    /// last success: 15, 30, 60, 120, 240, then 480 capped to 300 for the sixth and later failures.
    /// </summary>
    private void RetryConnectLater()
    {
        int n = Interlocked.Increment(ref _connectFailures);
        int delay = Math.Min(300, 15 * (1 << Math.Min(n - 1, 5)));
        Log.Write($"Bağlantı {delay} sn sonra yeniden denenecek");
        ScheduleReconnect(delay * 1000);
    }

    /// <summary>
    /// Clears _wanted first so any pending timer callback does nothing, disposes that timer, and
    /// bumps the generation so an in-flight Connect goes stale; it then unregisters and forgets the
    /// password. A call in progress is not ended here.
    /// </summary>
    public async Task Disconnect()
    {
        _wanted = false;
        Interlocked.Exchange(ref _networkTimer, null)?.Dispose();
        Interlocked.Increment(ref _connectGeneration);
        await StopRegistration();
        _password = "";
        RegistrationChanged?.Invoke("Hesap yok", false);
    }

    /// <summary>
    /// Places an outgoing call. It claims the line, builds the From header and target URI, and
    /// awaits the agent's Call; the call is then marked connected or finished with the failure
    /// text.
    /// </summary>
    public async Task Dial(string number)
    {
        string target = Clean(number);
        // Returns silently on an empty number or when Connect has not created a registration yet.
        if (target.Length == 0 || _registration is null) return;

        // Waits up to 30 × 100 ms = 3 s while the agent is still calling or ringing without an
        // established call, so that a previous attempt can settle before the agent is reused.
        for (int i = 0; i < 30 && (_agent.IsCalling || _agent.IsRinging) && !_agent.IsCallActive; i++)
            await Task.Delay(100);

        var active = new ActiveCall(target, "Giden");
        // The claim happens under the shared lock; if another line is busy or this line already
        // has a call, the dial is silently dropped.
        lock (CallClaimLock)
        {
            if (IsOtherLineBusy?.Invoke() == true ||
                Interlocked.CompareExchange(ref _active, active, null) is not null)
                return;
        }
        _failure = null;
        HasEarlyMedia = false;
        SetState(PhoneState.Calling, "Aranıyor: " + target);
        try
        {
            string domain = _account.EffectiveDomain;
            string targetUri = TargetUri(target);
            // Double quotes are removed from the display name so the quoted form stays
            // well-formed: "Name" <sip:user@domain>, or the bare address when there is no name.
            string displayName = _account.DisplayName.Replace("\"", "");
            string fromAddress = $"<sip:{_user}@{domain}>";
            string fromHeader = displayName.Length > 0 ? $"\"{displayName}\" {fromAddress}" : fromAddress;
            var call = new SIPCallDescriptor(_user, _password, targetUri, fromHeader, targetUri, null, null, _account.EffectiveAuthUser,
                SIPCallDirection.Out, "application/sdp", null, _publicAddress);
            // The Call-ID lets the ringing and hangup handlers ignore events that belong to
            // another call.
            active.CallId = call.CallId;
            // If Hangup has already finished this call, no INVITE is sent.
            if (!ReferenceEquals(_active, active)) return;
            // CreateMedia also stores _audio and _session for this call; Call completes only once
            // the call is answered or has failed.
            bool answered = await _agent.Call(call, CreateMedia());
            // The call was ended while it was being set up, for example by Hangup, so an answer
            // that arrives late is hung up rather than connected.
            if (!ReferenceEquals(_active, active))
            {
                if (answered && _agent.IsCallActive) _agent.Hangup();
                return;
            }
            if (answered) Connected(active);
            else Finish(active, _failure ?? "Bağlanamadı");
        }
        catch (Exception ex)
        {
            Log.Write($"Arama hatası: {ex}");
            Finish(active, "Bağlanamadı");
        }
    }

    /// <summary>
    /// Answers the ringing incoming call with new media and the public address, then connects or
    /// finishes it like Dial.
    /// </summary>
    public async Task Answer()
    {
        // Yarışı önlemek için çalan aramayı önce sahiplen.
        var call = Interlocked.Exchange(ref _ringing, null);
        // The ActiveCall was claimed in OnIncoming; answering needs both it and the taken ringing
        // request.
        var active = _active;
        if (call is null || active is null) return;
        try
        {
            bool answered = await _agent.Answer(call, CreateMedia(), _publicAddress);
            if (!ReferenceEquals(_active, active))
            {
                if (answered && _agent.IsCallActive) _agent.Hangup();
                return;
            }
            if (answered) Connected(active);
            else Finish(active, "Yanıtlanamadı");
        }
        catch (Exception ex)
        {
            Log.Write($"Yanıtlama hatası: {ex}");
            Finish(active, "Yanıtlanamadı");
        }
    }

    /// <summary>
    /// Refuses the ringing call with 486 Busy Here and finishes the current call; with nothing
    /// claimed, Finish does nothing.
    /// </summary>
    public void Reject()
    {
        Interlocked.Exchange(ref _ringing, null)?.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
        Finish("Reddedildi");
    }

    /// <summary>
    /// Chooses by call phase: a ringing incoming call is refused with 486, an established call gets
    /// a BYE, and anything else is treated as an outgoing call still being set up.
    /// </summary>
    public void Hangup()
    {
        // Önce referansı temizle: geç gelen CallCancelled aynı aramayı tekrar bitirmesin.
        var ringing = Interlocked.Exchange(ref _ringing, null);
        if (ringing is not null)
        {
            ringing.Reject(SIPResponseStatusCodesEnum.BusyHere, null);
            Finish("Reddedildi");
            return;
        }
        if (_agent.IsCallActive)
        {
            _agent.Hangup();
            Finish("");
            return;
        }
        // Finish runs before Cancel so _active is already null when Dial's pending Call returns,
        // and Dial then treats the result as stale.
        Finish("İptal edildi");
        try { _agent.Cancel(); }
        catch (Exception ex) { Log.Write("İptal gönderilemedi: " + ex.Message); }
    }

    /// <summary>
    /// Only acts on an established call; audio capture and playback are paused while on hold and
    /// resumed with the in-call status on release.
    /// </summary>
    public void ToggleHold()
    {
        if (!_agent.IsCallActive) return;
        if (_agent.IsOnLocalHold)
        {
            _agent.TakeOffHold();
            _audio?.ResumeAudio();
            SetState(PhoneState.InCall, InCallText);
        }
        else
        {
            _agent.PutOnHold();
            _audio?.PauseAudio();
            SetState(PhoneState.InCall, "Beklemede");
        }
    }

    /// <summary>
    /// Blind transfer with a ten-second limit. EndInfo is set first so that a hangup from the far
    /// side during the transfer is recorded as transferred; on failure or timeout it is cleared
    /// again and false is returned. On success, our leg is hung up if it is still up, and the call
    /// is finished.
    /// </summary>
    public async Task<bool> Transfer(string number)
    {
        string target = Clean(number);
        var active = _active;
        if (target.Length == 0 || active is null || !_agent.IsCallActive) return false;
        string info = "Aktarıldı: " + target;
        active.EndInfo = info;
        bool done = false;
        try
        {
            var uri = SIPURI.ParseSIPURIRelaxed(TargetUri(target));
            done = await _agent.BlindTransfer(uri, TimeSpan.FromSeconds(10), CancellationToken.None);
        }
        catch (Exception ex) { Log.Write("Aktarma hatası: " + ex.Message); }
        if (!done)
        {
            active.EndInfo = null;
            return false;
        }
        if (_agent.IsCallActive) _agent.Hangup();
        Finish(info);
        return true;
    }

    /// <summary>
    /// Holds the current call and pauses its audio, then places a second call on its own agent,
    /// sharing the transport and proxy. If the consulted party hangs up, EndConsult returns to the
    /// held call. Setup failures also end in EndConsult, which takes the first call off hold.
    /// </summary>
    public async Task<bool> StartConsult(string number)
    {
        string target = Clean(number);
        if (target.Length == 0 || _active is null || !_agent.IsCallActive || _consult is not null)
            return false;

        if (!_agent.IsOnLocalHold) _agent.PutOnHold();
        _audio?.PauseAudio();

        var consult = new SIPUserAgent(_transport, _proxy);
        consult.OnCallHungup += hungup => _ = EndConsult("Danışılan kişi kapattı");
        _consult = consult;
        _consultTarget = target;
        ConsultChanged?.Invoke("Danışılıyor: " + target);
        SetState(PhoneState.InCall, "Danışılıyor: " + target);
        try
        {
            string targetUri = TargetUri(target);
            var call = new SIPCallDescriptor(_user, _password, targetUri,
                $"<sip:{_user}@{_account.EffectiveDomain}>", targetUri, null, null, _account.EffectiveAuthUser,
                SIPCallDirection.Out, "application/sdp", null, _publicAddress);
            // The consult audio starts with the current mute state; unlike the main call, this
            // session is built without the media-encryption option.
            var audio = new CallAudio(Settings.MicrophoneDevice, Settings.SpeakerDevice, Settings.Codecs, "danışma") { Muted = IsMuted };
            _consultAudio = audio;
            _consultSession = new VoIPMediaSession(new SIPSorceryMedia.Abstractions.MediaEndPoints
            {
                AudioSource = audio, AudioSink = audio
            });
            // Success only counts if this consult was not ended while the call was being set up.
            if (await consult.Call(call, _consultSession) && ReferenceEquals(_consult, consult))
            {
                ConsultChanged?.Invoke("Danışmada: " + target);
                SetState(PhoneState.InCall, "Danışmada: " + target);
                return true;
            }
        }
        catch (Exception ex)
        {
            Log.Write("Danışma araması hatası: " + ex.Message);
        }
        await EndConsult("Danışma kurulamadı");
        return false;
    }

    /// <summary>
    /// Transfers the held call to the consulted party using the consult dialogue, with a ten-second
    /// limit. If the transfer is refused, the consult stays up and EndInfo is cleared. On success,
    /// the consult is torn down without resuming, our leg is hung up and the call is finished.
    /// </summary>
    public async Task<bool> CompleteConsult()
    {
        var consult = _consult;
        if (consult?.Dialogue is null || !_agent.IsCallActive) return false;
        string target = _consultTarget;
        bool done = false;
        if (_active is { } active) active.EndInfo = "Aktarıldı: " + target;
        try
        {
            done = await _agent.AttendedTransfer(consult.Dialogue, TimeSpan.FromSeconds(10), CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Write("Danışmalı aktarma hatası: " + ex.Message);
        }
        if (!done)
        {
            if (_active is { } cancelled) cancelled.EndInfo = null;
            ConsultChanged?.Invoke("Aktarma kabul edilmedi, danışmada: " + target);
            return false;
        }
        await EndConsult(null);
        if (_agent.IsCallActive) _agent.Hangup();
        Finish("Aktarıldı: " + target);
        return true;
    }

    /// <summary>
    /// Ends the consult call and returns to the held call.
    /// </summary>
    public Task CancelConsult() => EndConsult("Görüşmeye dönüldü");

    /// <summary>
    /// Tears down the consult call once: the exchange makes concurrent callers, such as
    /// OnCallHungup and the user, do nothing after the first. A null message means the main call is
    /// ending or being transferred, so the held call is not resumed. Otherwise it is taken off
    /// hold, its audio resumes, and the mute flag is reapplied, since ToggleMute may have muted
    /// only the consult audio.
    /// </summary>
    private async Task EndConsult(string? message)
    {
        var consult = Interlocked.Exchange(ref _consult, null);
        if (consult is null) return;
        try
        {
            if (consult.IsCallActive) consult.Hangup();
            else consult.Cancel();
            if (_consultAudio is { } a) Log.Write("Danışma sesi: " + a.Stats);
            _consultAudio = null;
            Interlocked.Exchange(ref _consultSession, null)?.Close("danışma bitti");
            consult.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Danışma kapatılamadı: " + ex.Message);
        }
        if (message is null || _active is null) return;
        if (_agent.IsOnLocalHold) _agent.TakeOffHold();
        if (_audio is not null)
        {
            await _audio.ResumeAudio();
            _audio.Muted = IsMuted;
        }
        ConsultChanged?.Invoke("");
        if (_active is not null) SetState(PhoneState.InCall, message);
    }

    /// <summary>
    /// Takes the first number after "Voice-Message:" and before the slash, so "Voice-Message: 2/5
    /// (0/0)" gives 2 new messages; a body without that line counts as 0. The one-to-six-digit
    /// limit keeps int.TryParse from overflowing. The event is raised only when the count changes.
    /// </summary>
    private void OnMessageSummary(string body)
    {
        int waiting = 0;
        var match = System.Text.RegularExpressions.Regex.Match(body, @"Voice-Message:\s*([0-9]{1,6})\s*/",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (match.Success && int.TryParse(match.Groups[1].Value, out int n)) waiting = n;
        if (waiting == NewVoicemails) return;
        NewVoicemails = waiting;
        Log.Write($"Sesli mesaj: {waiting} yeni");
        VoicemailChanged?.Invoke(waiting);
    }

    /// <summary>
    /// Sends the digit on the consult call when it is established, otherwise on the main call; '*'
    /// maps to 10, '#' to 11 and '0' to '9' to 0–9.
    /// </summary>
    public async Task SendDigit(char digit)
    {
        var dtmfAgent = _consult is { IsCallActive: true } consult ? consult : _agent;
        if (!dtmfAgent.IsCallActive) return;
        byte tone = digit switch
        {
            '#' => 11,
            '*' => 10,
            _ => (byte)(digit - '0'),
        };
        await _dtmf.WaitAsync();
        try
        {
            // Checked again after waiting for the semaphore, because the call can end while an
            // earlier digit is being sent.
            if (dtmfAgent.IsCallActive)
                await dtmfAgent.SendDtmf(tone);
        }
        catch (Exception ex) { Log.Write("DTMF hatası: " + ex.Message); }
        finally { _dtmf.Release(); }
    }

    /// <summary>
    /// Does nothing without call audio; the flag is applied to the consult audio while consulting,
    /// otherwise to the main call, and EndConsult copies it back to the main call.
    /// </summary>
    public async Task ToggleMute()
    {
        if (_audio is null) return;
        IsMuted = !IsMuted;
        (_consult is not null && _consultAudio is not null ? _consultAudio : _audio).Muted = IsMuted;
        await Task.CompletedTask;
    }

    /// <summary>
    /// Keeps the order of Settings.AllowedCodecs, dropping names that SIPSorcery's AudioEncoder
    /// cannot produce.
    /// </summary>
    public static IReadOnlyList<string> SupportedCodecs() =>
        Settings.AllowedCodecs.Where(c => new AudioEncoder(false, false).SupportedFormats
            .Any(f => f.FormatName == c)).ToList();

    public static IReadOnlyList<string> InputDevices() => AudioDevices.Inputs();
    public static IReadOnlyList<string> OutputDevices() => AudioDevices.Outputs();

    /// <summary>
    /// SpeakerGain is static and so affects every CallAudio; the slider's 0..1 value is clamped, so 1.5
    /// gives 1.0 and 0.4 gives 0.4.
    /// </summary>
    public static void SetSpeakerVolume(double volume) =>
        CallAudio.SpeakerGain = (float)Math.Clamp(volume, 0, 1);

    public static double? GetMicrophoneVolume() => AudioDevices.GetMicrophoneVolume();
    public static void SetMicrophoneVolume(double volume) => AudioDevices.SetMicrophoneVolume(volume);

    /// <summary>
    /// Ends any call first while the host's handlers can still hear about it, then unhooks the
    /// network events, cancels pending timers, clears the host's event handlers, unregisters and
    /// shuts down the transport; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Kapanmadan önce açık görüşmeyi bitir.
        try { if (_active is not null) Hangup(); }
        catch (Exception ex) { Log.Write("Kapanışta görüşme bitirilemedi: " + ex.Message); }
        NetworkChange.NetworkAddressChanged -= OnNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
        Interlocked.Exchange(ref _networkTimer, null)?.Dispose();
        // Handlers are cleared only after the Hangup above, so that call's CallFinished and
        // StateChanged still reach the host.
        RegistrationChanged = null;
        CredentialsUnreadable = null;
        CodecNegotiated = null;
        VoicemailChanged = null;
        ConsultChanged = null;
        IncomingCall = null;
        StateChanged = null;
        CallFinished = null;
        try
        {
            StopKeepAlive();
            // The unregister is not awaited here; the short sleep gives it time to be sent before
            // the agent and transport are closed.
            _registration?.Stop(unregister: true);
            Thread.Sleep(400); // kayıt kapanış isteği ağa çıksın, channel yarıda kesilmesin
            _agent.Dispose();
        }
        catch (Exception ex) { Log.Write("Kapanış hatası: " + ex.Message); }
        _transport.Shutdown();
    }

    /// <summary>
    /// Empty for UDP; otherwise a parameter such as ";transport=tcp".
    /// </summary>
    private string TransportSuffix => _protocol == SIPProtocolsEnum.udp ? "" : $";transport={_protocol}";
    /// <summary>
    /// '#' is percent-encoded because it is reserved in URIs: "123#" becomes sip:123%23@domain.
    /// </summary>
    private string TargetUri(string number) => $"sip:{number.Replace("#", "%23")}@{_account.EffectiveDomain}{TransportSuffix}";

    /// <summary>
    /// "[::1]:5070" gives ("::1", 5070) and "[::1]" gives the default port; "host:5080" splits at
    /// its only colon; a bare IPv6 address with several colons is kept whole with the default port.
    /// Port text that does not parse as an integer falls back to the default.
    /// </summary>
    public static (string Host, int Port) SplitHostPort(string address, int defaultPort)
    {
        address = address.Trim();
        if (address.StartsWith('['))
        {
            int end = address.IndexOf(']');
            if (end > 0)
            {
                string port = address[(end + 1)..];
                return (address[1..end],
                    port.StartsWith(':') && int.TryParse(port[1..], out var p) ? p : defaultPort);
            }
        }
        int colon = address.LastIndexOf(':');
        if (colon > 0 && address.IndexOf(':') == colon)
            return (address[..colon], int.TryParse(address[(colon + 1)..], out var explicitPort) ? explicitPort : defaultPort);
        return (address, defaultPort);
    }

    /// <summary>
    /// OrderBy is stable, so DNS order is kept within each address family.
    /// </summary>
    private static List<IPAddress> Ipv4First(IPAddress[] addresses) =>
        addresses.OrderBy(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ? 0 : 1).ToList();

    internal static TimeSpan KeepAliveInterval { get; set; } = TimeSpan.FromSeconds(25);
    private static readonly byte[] KeepAlivePacket = "\r\n\r\n"u8.ToArray(); // RFC 5626 iki CRLF

    /// <summary>
    /// Takes the registration by exchange so concurrent callers stop it only once, then waits for
    /// the unregister to be confirmed or to fail, but at most three seconds. Continuations run
    /// asynchronously so the registration's callback thread does not run the awaiting code.
    /// </summary>
    private async Task StopRegistration()
    {
        StopKeepAlive();
        if (Interlocked.Exchange(ref _registration, null) is { } old)
        {
            var removed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            old.RegistrationRemoved += (_, _) => removed.TrySetResult();
            old.RegistrationFailed += (_, _, _) => removed.TrySetResult();
            old.Stop(unregister: true);
            await Task.WhenAny(removed.Task, Task.Delay(3000));
        }
    }

    // Boşta NAT oturumunun düşmesine karşı sunucuya periyodik boş paket. UDP dışında gereksiz.
    private void StartKeepAlive(SIPEndPoint? proxy)
    {
        // Only UDP gets keep-alives, and only after server addresses are known.
        StopKeepAlive();
        if (_protocol != SIPProtocolsEnum.udp || _serverAddresses.Length == 0) return;
        int port = SplitHostPort(_server, 5060).Port;
        // The target is the proxy if there is one, else the first server address (IPv4 preferred)
        // at the port given in the server setting, defaulting to 5060.
        var target = proxy ?? new SIPEndPoint(SIPProtocolsEnum.udp, new IPEndPoint(_serverAddresses[0], port));
        // The first packet goes out one interval after the start, then once per interval.
        _keepAlive = new Timer(_ => SendKeepAlive(target), null, KeepAliveInterval, KeepAliveInterval);
    }

    /// <summary>
    /// Sends the packet from the first transport channel; SendRawAsync is not awaited, so only
    /// exceptions thrown before it returns reach this catch.
    /// </summary>
    private void SendKeepAlive(SIPEndPoint target)
    {
        try
        {
            var channel = _transport.GetSIPChannels().FirstOrDefault();
            if (channel is not null) _transport.SendRawAsync(channel.ListeningSIPEndPoint, target, KeepAlivePacket);
        }
        catch (Exception ex) { Log.Write("Canlı tutma paketi gönderilemedi: " + ex.Message); }
    }

    private void StopKeepAlive() => Interlocked.Exchange(ref _keepAlive, null)?.Dispose();

    private Timer? _keepAlive;
    private int _serverPort; // UDP'de kaynak port karşılaştırması; 0 = bilinmiyor

    /// <summary>
    /// Builds an agent on the shared transport whose event handlers all look up _active at event
    /// time, so one agent serves every call in turn.
    /// </summary>
    private SIPUserAgent CreateAgent(SIPEndPoint? proxy)
    {
        var agent = new SIPUserAgent(_transport, proxy);
        agent.ClientCallRinging += (_, response) =>
        {
            var claimed = Volatile.Read(ref _active);
            // Yalnızca yanıtlanmamış giden aramaya ait çalma yanıtları işlenir.
            if (claimed?.Direction != "Giden" || claimed.Answered is not null
                || claimed.CallId is { } id && response?.Header.CallId is { } rid && id != rid) return;
            // A provisional response with a body marks early media; the flag stays set until the
            // next Dial clears it.
            HasEarlyMedia |= response?.Body is { Length: > 0 };
            SetState(PhoneState.Calling, "Çalıyor");
        };
        agent.ClientCallFailed += (_, error, response) =>
        {
            var claimed = Volatile.Read(ref _active);
            if (claimed?.Direction != "Giden") return;
            // Only outgoing calls keep a failure text; Dial or OnCallHungup shows it when the call
            // ends.
            _failure = DescribeFailure(response?.StatusCode);
            Log.Write($"Arama başarısız: {response?.StatusCode} {error}");
        };
        agent.OnCallHungup += dialogue =>
        {
            var active = Volatile.Read(ref _active);
            if (active is null) return;
            // Eski aramanın geç gelen kapanışı yeni aramayı bitirmesin.
            bool ours = dialogue is not null ? active.CallId is null || dialogue.CallId == active.CallId : active.Direction == "Giden";
            if (!ours)
            {
                Log.Write("Eski aramanın geç gelen kapanışı yok sayıldı");
                return;
            }
            // A transfer note takes priority, then a captured failure; an empty text makes Finish
            // show the generic ended status.
            Finish(active, active.EndInfo ?? _failure ?? "");
        };
        agent.OnIncomingCall += (_, request) => OnIncoming(request);
        return agent;
    }

    /// <summary>
    /// Maps SIP final status codes to the texts shown to the user; unlisted codes and null fall
    /// back to the generic failure.
    /// </summary>
    private static string DescribeFailure(int? statusCode) => statusCode switch
    {
        401 or 407 => "Yanlış parola",
        403 => "İzin verilmedi",
        404 => "Bulunamadı",
        408 => "İstek Zaman Aşımı",
        480 => "Ulaşılamıyor",
        484 => "Eksik numara",
        486 or 600 => "Meşgul",
        487 => "İsteğe Son Verildi",
        488 => "Ses çözücü uyumsuz",
        503 => "Hizmet Mevcut Değil",
        603 => "Reddedildi",
        _ => "Bağlanamadı",
    };

    /// <summary>
    /// No proxy host means no proxy. An empty DNS answer throws a HostNotFound SocketException,
    /// which Connect reports as server not found and retries; otherwise the proxy's addresses
    /// become trusted and the first one is used.
    /// </summary>
    private async Task<SIPEndPoint?> ResolveProxy(string proxyHost, List<IPAddress> trusted)
    {
        if (proxyHost.Length == 0) return null;
        var (host, port) = SplitHostPort(proxyHost, _protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
        var addresses = Ipv4First(await Dns.GetHostAddressesAsync(host));
        if (addresses.Count == 0) throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.HostNotFound);
        trusted.AddRange(addresses);
        return new SIPEndPoint(_protocol, new IPEndPoint(addresses[0], port));
    }

    /// <summary>
    /// A parsable manual address wins; with no STUN server, the result is null. STUN defaults to
    /// port 3478 and runs on the thread pool because the client call is synchronous.
    /// </summary>
    private static async Task<IPAddress?> FindPublicAddress(Account account)
    {
        if (IPAddress.TryParse(account.PublicAddress, out var manual)) return manual;
        // STUN ile NAT arkasındaki kurulumlarda genel adres bulunur.
        if (account.StunServer.Length == 0) return null;
        var (host, port) = SplitHostPort(account.StunServer, 3478);
        return await Task.Run(() => STUNClient.GetPublicIPAddress(host, port));
    }

    /// <summary>
    /// True between Connect and Disconnect; timer callbacks read it from other threads, hence
    /// volatile.
    /// </summary>
    private volatile bool _wanted;

    /// <summary>
    /// Closes every existing channel and opens one of the configured protocol on all interfaces at
    /// localPort; port 0 lets the operating system pick one.
    /// </summary>
    private void ResetChannel(int localPort)
    {
        foreach (var old in _transport.GetSIPChannels().ToList())
        {
            _transport.RemoveSIPChannel(old);
            old.Close();
        }
        var ep = new IPEndPoint(IPAddress.Any, localPort);
        var channel = _protocol switch
        {
            SIPProtocolsEnum.tcp => (SIPChannel)new SIPTCPChannel(ep),
            SIPProtocolsEnum.tls => new SIPTLSChannel(ep),
            _ => new SIPUDPChannel(ep),
        };
        _transport.AddSIPChannel(channel);
    }

    /// <summary>
    /// Processes a new INVITE in a fixed order: deduplicate, check the sender, claim the line,
    /// apply do-not-disturb, accept, wire the cancel and timeout handlers, then publish the ringing
    /// state.
    /// </summary>
    private void OnIncoming(SIPRequest request)
    {
        if (!FirstTime(request)) return;
        // Sunucudan gelmeyen davetler reddedilir.
        if (!FromServer(request.RemoteSIPEndPoint))
        {
            // An INVITE from a sender FromServer rejects is answered with 403 and never claims the
            // line.
            _ = RejectStateless(request, SIPResponseStatusCodesEnum.Forbidden);
            return;
        }
        // Falls back to a fixed text when the caller has no user part; surrounding quotes are
        // stripped from the display name.
        string number = request.Header.From.FromURI.User ?? "Bilinmeyen";
        string display = (request.Header.From.FromName ?? "").Trim().Trim('"');
        // The INVITE's Call-ID is stored so OnCallHungup can tell this call's BYE from a late one
        // of an earlier call.
        var claimed = new ActiveCall(number, "Gelen") { CallId = request.Header.CallId };
        bool claimedByThisCall;
        lock (CallClaimLock)
        {
            claimedByThisCall = IsOtherLineBusy?.Invoke() != true
                && Interlocked.CompareExchange(ref _active, claimed, null) is null;
        }
        // Busy: the caller gets 486 and a missed call is logged, unless the host reports the
        // number ringing on another line.
        if (!claimedByThisCall)
        {
            _ = RejectStateless(request, SIPResponseStatusCodesEnum.BusyHere);
            if (IsRingingElsewhere?.Invoke(number) != true) ReportMissedWhileBusy(number);
            return;
        }
        // The call is claimed first and then finished, so do-not-disturb rejections still appear
        // in the call log with their own text.
        if (Settings.DenyIncoming)
        {
            _ = RejectStateless(request, SIPResponseStatusCodesEnum.BusyHere);
            Finish(claimed, "Rahatsız etme");
            return;
        }
        var call = _agent.AcceptCall(request);
        call.CallCancelled += (_, cancel) =>
        {
            // Clears _ringing only if it still holds this call; a Reason header containing
            // cause=200 is logged as answered elsewhere, anything else as missed.
            Interlocked.CompareExchange(ref _ringing, null, call);
            bool other = cancel?.Header?.Reason is { } reason &&
                reason.Contains("cause=200", StringComparison.OrdinalIgnoreCase);
            Finish(claimed, other ? "Başka yerde yanıtlandı" : "Cevapsız");
        };
        // Çalma zaman aşımında ya da 3 dakika içinde yanıtlanmayan arama cevapsız sayılır.
        call.NoRingTimeout += _ =>
        {
            // The same compare-exchange guard means a call already answered, refused or cancelled
            // is not counted as missed again.
            if (ReferenceEquals(Interlocked.CompareExchange(ref _ringing, null, call), call)) Finish(claimed, "Cevapsız");
        };
        // After three minutes a call still ringing is refused with 480 Temporarily Unavailable and
        // logged as missed.
        _ = Task.Delay(TimeSpan.FromMinutes(3)).ContinueWith(_ =>
        {
            if (ReferenceEquals(Interlocked.CompareExchange(ref _ringing, null, call), call))
            {
                Log.Write("Gelen arama 3 dakikada yanıtlanmadı; cevapsız sayıldı");
                try { call.Reject(SIPResponseStatusCodesEnum.TemporarilyUnavailable, null); }
                catch (Exception e) { Log.Write("Çalan arama kapatılamadı: " + e.Message); }
                Finish(claimed, "Cevapsız");
            }
        }, TaskScheduler.Default);
        // Set only after all handlers are wired, so Answer cannot take the call before they exist.
        _ringing = call;
        SetState(PhoneState.Incoming, "Gelen arama: " + number);
        // The display name is passed as empty when it only repeats the number.
        IncomingCall?.Invoke(number, display == number ? "" : display);
    }

    // Aynı INVITE ağda tekrarlayabiliyor; Call-ID bazında yalnızca bir kez işle.
    private readonly HashSet<string> _handledInvites = [];
    /// <summary>
    /// Returns true the first time a Call-ID is seen; the set is cleared once it holds more than
    /// 200 entries to bound memory.
    /// </summary>
    private bool FirstTime(SIPRequest request)
    {
        lock (_handledInvites)
        {
            if (_handledInvites.Count > 200) _handledInvites.Clear();
            return _handledInvites.Add(request.Header.CallId);
        }
    }

    /// <summary>
    /// Replies with a fresh To tag outside any transaction; send failures are only logged.
    /// </summary>
    private async Task RejectStateless(SIPRequest request, SIPResponseStatusCodesEnum status)
    {
        try
        {
            var response = SIPResponse.GetResponse(request, status, null);
            // Transaction'sız yapılan red için yanıtın To etiketi rfc3261
            // §8.2.6.2 gereği olmalı.
            response.Header.To.ToTag = CallProperties.CreateNewTag();
            await _transport.SendResponseAsync(response);
        }
        catch (Exception ex) { Log.Write($"Gelen arama reddedilemedi ({(int)status}): {ex.Message}"); }
    }

    // Görüşmedeyken gelen ikinci davete 486 Busy ile yanıt verilir; aktif çağrı bozulmaz.
    private async Task RejectWhileInCall(SIPRequest request)
    {
        // Requests not from the server get no reply. Every retransmission gets a 486, but a missed
        // call is recorded only the first time a Call-ID is seen.
        if (!FromServer(request.RemoteSIPEndPoint)) return;
        bool first = FirstTime(request);
        try
        {
            var response = SIPResponse.GetResponse(request, SIPResponseStatusCodesEnum.BusyHere, null);
            response.Header.To.ToTag = CallProperties.CreateNewTag();
            await _transport.SendResponseAsync(response);
        }
        catch (Exception ex) { Log.Write("Görüşmedeyken gelen arama reddedilemedi: " + ex.Message); }
        if (first) ReportMissedWhileBusy(request.Header.From.FromURI.User ?? "Bilinmeyen");
    }

    /// <summary>
    /// State for WatchMedia: the received-packet count at the previous tick and the number of
    /// consecutive silent ticks.
    /// </summary>
    private int _lastPackets;
    private int _silentSeconds;

    /// <summary>
    /// Limits busy-missed records to 30 within a sliding minute: timestamps older than a minute are
    /// dropped, and the 31st record inside one minute is discarded. The record has no duration and
    /// is stamped with the current local time.
    /// </summary>
    private void ReportMissedWhileBusy(string number)
    {
        lock (_missedWhileBusy)
        {
            var now = DateTime.UtcNow;
            while (_missedWhileBusy.Count > 0 && now - _missedWhileBusy.Peek() > TimeSpan.FromMinutes(1))
                _missedWhileBusy.Dequeue();
            if (_missedWhileBusy.Count >= 30) return; // dakikada en fazla 30 kayıt
            _missedWhileBusy.Enqueue(now);
        }
        CallFinished?.Invoke(new CallRecord
        {
            Number = number,
            Direction = "Gelen",
            Started = DateTime.Now,
            Info = "Cevapsız",
            Line = LineLabel,
        });
    }

    public static bool HasMicrophone => AudioDevices.HasInput();
    private readonly Queue<DateTime> _missedWhileBusy = new();
    /// <summary>
    /// Current audio warning; non-empty text is appended to the in-call status.
    /// </summary>
    private string _audioWarning = "";

    private string InCallText => _audioWarning.Length > 0
        ? "Görüşmede · " + _audioWarning
        : (HasMicrophone ? "Görüşmede" : "Görüşmede · mikrofon yok");

    /// <summary>
    /// Builds a new CallAudio and media session for each call, resets mute, and turns on SDP crypto
    /// negotiation when the account asks for encrypted media. The offered codecs are reordered by
    /// the user's preference, with unknown ones last in their original order: with preference
    /// [PCMA, G722] and capabilities [PCMU, PCMA, G722] the offer becomes [PCMA, G722, PCMU].
    /// Statistics hooks and counters are also set up here.
    /// </summary>
    private VoIPMediaSession CreateMedia()
    {
        var codecs = Settings.Codecs;
        var audio = new CallAudio(Settings.MicrophoneDevice, Settings.SpeakerDevice, codecs, "görüşme");
        _audio = audio;
        IsMuted = false;
        var session = new VoIPMediaSession(new VoIPMediaSessionConfig
        {
            MediaEndPoint = new SIPSorceryMedia.Abstractions.MediaEndPoints
            {
                AudioSource = audio,
                AudioSink = audio,
            },
            RtpSecureMediaOption = _account.EncryptMedia ? RtpSecureMediaOptionEnum.SdpCryptoNegotiation : RtpSecureMediaOptionEnum.None,
        });
        var caps = session.AudioLocalTrack!.Capabilities;
        var sorted = caps.OrderBy(c =>
        {
            int idx = codecs.IndexOf(c.Name());
            return idx < 0 ? int.MaxValue : idx;
        }).ToList();
        // Cleared and refilled in place, so the track keeps the same list object.
        caps.Clear();
        caps.AddRange(sorted);
        session.OnAudioFormatsNegotiated += formats =>
        {
            var chosen = formats.FirstOrDefault();
            // Shown as name and clock rate, e.g. "PCMA/8000"; an empty format list gives an empty
            // name.
            NegotiatedCodec = chosen.FormatName is { } n ? $"{n}/{chosen.ClockRate}" : "";
            Log.Write($"Codec: {NegotiatedCodec} (teklif: {string.Join(", ", codecs)})");
            CodecNegotiated?.Invoke(NegotiatedCodec);
        };
        _sentFrames = 0;
        _sentPackets = 0;
        audio.OnAudioSourceEncodedSample += (_, _) => Interlocked.Increment(ref _sentFrames);
        // RTP başlayınca yerel ve uzak uçlar günlüğe yazılır.
        session.OnStarted += () => Log.Write("RTP başladı: yerel " + DescribeRtp(session, true) + " → uzak " + DescribeRtp(session, false));
        // Records how many packets our last RTCP sender report claimed for audio, for the
        // reception log below.
        session.OnSendReport += (media, report) => { if (media == SDPMediaTypesEnum.audio && report.SenderReport is { } sender) Volatile.Write(ref _sentPackets, sender.PacketCount); };
        // Bizim gönderiminin karşı tarafa ulaşıp ulaşmadığı buradan görülüyor; biz ses alıyoruz fakat
        // santral boş dönüyorsa NAT yolunda veya santralle codec uyuşmazlığı var demektir.
        session.OnReceiveReport += (from, media, report) =>
        {
            if (media != SDPMediaTypesEnum.audio) return;
            // The remote's reception report may come in either a sender or a receiver report; only
            // the first is logged, next to our own sent and encoded counts.
            var peer = report.SenderReport?.ReceptionReports?.FirstOrDefault()
                ?? report.ReceiverReport?.ReceptionReports?.FirstOrDefault();
            Log.Write(peer is null
                ? $"RTCP {from}: santral bizden alım raporu göndermedi"
                : $"RTCP {from}: santralin bizden aldığı en yüksek sıra={peer.ExtendedHighestSequenceNumber}, kayıp={peer.PacketsLost}, gönderdiğimiz={Volatile.Read(ref _sentPackets)}, mikrofon çerçevesi={Volatile.Read(ref _sentFrames)}");
        };
        session.OnTimeout += media => Log.Write($"RTP zaman aşımı: {media}");
        // Counts only audio RTP; WatchMedia uses it to detect that no audio is arriving.
        _receivedPackets = 0;
        session.OnRtpPacketReceived += (_, media, _) =>
        {
            if (media == SDPMediaTypesEnum.audio) Interlocked.Increment(ref _receivedPackets);
        };
        _session = session;
        return session;
    }

    /// <summary>
    /// Stamps the answer time used for the call's duration, clears any old warning, and starts the
    /// one-second watch timer, disposing any previous one.
    /// </summary>
    private void Connected(ActiveCall active)
    {
        active.Answered = DateTime.Now;
        _audioWarning = "";
        SetState(PhoneState.InCall, InCallText);
        // Ses akışı 1 sn'de bir denetlenir; 3 ardışık sn'de paket gelmezse uyarı verilir.
        _lastPackets = ReceivedPackets;
        _silentSeconds = 0;
        Interlocked.Exchange(ref _mediaWatch, new Timer(_ => WatchMedia(active), null, 1000, 1000))?.Dispose();
    }

    // Tetikleyici, alınan paket sayısının artıp artmadığıdır.
    private void WatchMedia(ActiveCall active)
    {
        // The tick does nothing once this call is no longer current or its audio is gone; Finish
        // disposes the timer itself.
        if (!ReferenceEquals(_active, active) || _audio is not { } audio) return;
        int packets = ReceivedPackets;
        // Yerel ya da uzak beklemede paket gelmemesi normaldir.
        _silentSeconds = packets == _lastPackets && !_agent.IsOnLocalHold && !RemoteNotSending() ? _silentSeconds + 1 : 0;
        _lastPackets = packets;
        string warning = _silentSeconds >= 3 ? "ses gelmiyor"
            : !audio.MicrophoneWorking && HasMicrophone ? "mikrofon çalışmıyor"
            : audio.MicrophoneSilent && !IsMuted ? "mikrofon sessiz" : "";
        // Only changes are logged and shown; the status is refreshed only in a plain in-call
        // state, so consult or hold text is not overwritten.
        if (warning == _audioWarning) return;
        Log.Write(warning.Length > 0 ? $"Ses uyarısı: {warning} ({audio.Stats}, alınan paket={packets})" : "Ses uyarısı kalktı");
        _audioWarning = warning;
        if (_consult is null && !_agent.IsOnLocalHold && State == PhoneState.InCall)
            SetState(PhoneState.InCall, InCallText);
    }

    // Uzak taraf medya göndermiyorken sesin durması hata değildir.
    private bool RemoteNotSending()
    {
        // Remote hold, or a remote track marked receive-only or inactive, means silence is
        // expected; an exception counts as sending.
        if (_agent.IsOnRemoteHold) return true;
        try
        {
            var track = _session?.AudioStream?.RemoteTrack;
            return track?.StreamStatus is MediaStreamStatusEnum.RecvOnly or MediaStreamStatusEnum.Inactive;
        }
        catch (Exception) { return false; }
    }


    /// <summary>
    /// Returns the local RTP endpoint or the remote destination as text, or "?" when it is not
    /// available.
    /// </summary>
    private static string DescribeRtp(VoIPMediaSession session, bool local)
    {
        try
        {
            var stream = session.AudioStream;
            return (local ? stream?.GetRTPChannel()?.RTPLocalEndPoint?.ToString() : stream?.DestinationEndPoint?.ToString()) ?? "?";
        }
        catch (Exception) { return "?"; }
    }

    /// <summary>
    /// Finishes whatever call is current; with no call, nothing happens.
    /// </summary>
    private void Finish(string info)
    {
        var active = Volatile.Read(ref _active);
        if (active is not null) Finish(active, info);
    }

    /// <summary>
    /// The compare-exchange makes each ActiveCall finish only once, so a second trigger such as
    /// CallCancelled after the three-minute timer, or a hangup after Transfer, does nothing. The
    /// rest releases the media watch, the consult, the session and the audio, then raises
    /// CallFinished and sets Idle.
    /// </summary>
    private void Finish(ActiveCall active, string info)
    {
        if (Interlocked.CompareExchange(ref _active, null, active) != active) return;
        _failure = null;
        // Media statistics are logged only for calls that were answered.
        if (active.Answered is not null)
            Log.Write($"Görüşme bitti: codec={NegotiatedCodec}, alınan ses paketi={ReceivedPackets}, " +
                $"gönderilen çerçeve={Volatile.Read(ref _sentFrames)}, gönderilen RTP={Volatile.Read(ref _sentPackets)}; {_audio?.Stats}");
        Interlocked.Exchange(ref _mediaWatch, null)?.Dispose();
        _audioWarning = "";
        // A null message tears down any consult without resuming the call being finished.
        EndConsult(null);
        NegotiatedCodec = "";
        var session = Interlocked.Exchange(ref _session, null);
        try { session?.Close("arama bitti"); }
        catch (Exception ex) { Log.Write("Ses oturumu kapatılamadı: " + ex.Message); }
        _audio = null;
        IsMuted = false;
        CallFinished?.Invoke(new CallRecord
        {
            Number = active.Number,
            Direction = active.Direction,
            Started = active.Started,
            Seconds = active.Answered is { } answered ? (int)(DateTime.Now - answered).TotalSeconds : 0,
            Info = info,
            Line = LineLabel,
        });
        // An empty info text shows the generic ended status.
        SetState(PhoneState.Idle, info.Length > 0 ? info : "Arama sonlandı");
        // Görüşme sırasında ertelenen kayıt yenileme şimdi yapılır.
        if (_reconnectAfterCall && !_disposed)
        {
            _reconnectAfterCall = false;
            Log.Write("Görüşme sırasında ağ değişmişti; kayıt yenileniyor");
            ScheduleReconnect();
        }
    }

    private static string Clean(string number) => PhoneNumber.Normalize(number);
    /// <summary>
    /// Logs and raises every change, even when the state and text repeat.
    /// </summary>
    private void SetState(PhoneState state, string text)
    {
        Log.Write($"{state}: {text}");
        State = state;
        StateChanged?.Invoke(state, text);
    }

    private Timer? _mediaWatch;

    // Hatlar arasında arama sahiplenmesini eşler.
    private static readonly object CallClaimLock = new();

    /// <summary>
    /// One claimed call. Direction holds the outgoing or incoming marker that handlers compare by
    /// exact string, Started is the claim time, and EndInfo, when set, overrides the end text.
    /// </summary>
    private sealed class ActiveCall(string number, string direction)
    {
        public string Number { get; } = number;
        public string Direction { get; } = direction;
        public DateTime Started { get; } = DateTime.Now;
        public DateTime? Answered { get; set; }
        public string? EndInfo { get; set; }
        public string? CallId { get; set; }
    }
}

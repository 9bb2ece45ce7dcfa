/*
 * STAND-IN, not the SIP library. SIPSorcery and SIPSorceryMedia.Abstractions are not served here,
 * and a real SIP stack with RTP would outgrow the softphone itself, so this file holds only the
 * types and members that SipPhone.cs and CallAudio.cs call. Nothing goes on the wire: every
 * SIPTransport in the process talks to one in-memory exchange (StandInExchange) that answers as
 * a PBX would. REGISTER with a password succeeds for the user and server the account names; an
 * INVITE to a registered user rings that line, any other number rings and is answered by the
 * exchange after a short delay; hold, DTMF, REFER and BYE change the legs the exchange keeps, and
 * audio frames from one leg's source are handed to the other leg's sink. Tests and tries use
 * StandInExchange to ring a line, send a NOTIFY and read what crossed the exchange.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using SIPSorcery.Media;
using SIPSorcery.Net;
using SIPSorcery.SIP.App;
using SIPSorceryMedia.Abstractions;

namespace SIPSorceryMedia.Abstractions
{
	/// <summary>
	/// This AudioFormat holds only a name and a clock rate, so two formats are equal when both
	/// match; SIPSorcery's AudioFormat also carries a format ID, channel count and parameters.
	/// </summary>
	public readonly record struct AudioFormat(string FormatName, int ClockRate);

	public delegate void EncodedSampleDelegate(uint durationRtpUnits, byte[] sample);

	public interface IAudioSource
	{
		event EncodedSampleDelegate? OnAudioSourceEncodedSample;
		void SetAudioSourceFormat(AudioFormat format);
		Task StartAudio();
		Task CloseAudio();
	}

	public interface IAudioSink
	{
		void SetAudioSinkFormat(AudioFormat format);
		void GotAudioRtp(uint timestamp, byte[] payload);
	}

	public sealed class MediaEndPoints
	{
		public IAudioSource? AudioSource { get; set; }
		public IAudioSink? AudioSink { get; set; }
	}
}

namespace SIPSorcery.Net
{
	public enum SDPMediaTypesEnum { audio, video }

	public enum RtpSecureMediaOptionEnum { None, SdpCryptoNegotiation }

	public enum MediaStreamStatusEnum { SendRecv, SendOnly, RecvOnly, Inactive }

	public sealed record ReceptionReportSample(uint ExtendedHighestSequenceNumber, int PacketsLost);

	public sealed record RTCPSenderReport(uint PacketCount, List<ReceptionReportSample> ReceptionReports);

	public sealed record RTCPReceiverReport(List<ReceptionReportSample> ReceptionReports);

	public sealed record RTCPCompoundPacket(RTCPSenderReport? SenderReport, RTCPReceiverReport? ReceiverReport);

	public sealed record RTPPacket(uint Timestamp, byte[] Payload);

	public sealed class MediaStreamTrack
	{
		public List<SDPAudioVideoMediaFormat> Capabilities { get; } = [];
		public MediaStreamStatusEnum StreamStatus { get; set; } = MediaStreamStatusEnum.SendRecv;
	}

	public readonly record struct SDPAudioVideoMediaFormat(AudioFormat Format)
	{
		public string Name() => Format.FormatName;
	}

	public sealed class RTPChannel(IPEndPoint local)
	{
		public IPEndPoint RTPLocalEndPoint { get; } = local;
	}

	public sealed class AudioStream(RTPChannel channel)
	{
		public MediaStreamTrack? RemoteTrack { get; internal set; }
		public IPEndPoint? DestinationEndPoint { get; internal set; }
		public RTPChannel GetRTPChannel() => channel;
	}

	/// <summary>A plain RFC 5389 binding request; the answer's (XOR-)MAPPED-ADDRESS is the public address.</summary>
	public static class STUNClient
	{
		public static IPAddress? GetPublicIPAddress(string host, int port)
		{
			using var udp = new UdpClient(AddressFamily.InterNetwork);
			udp.Client.ReceiveTimeout = 3000;
			var request = new byte[20];
			request[1] = 0x01;
			BitConverter.GetBytes(IPAddress.HostToNetworkOrder(0x2112A442)).CopyTo(request, 4);
			Random.Shared.NextBytes(request.AsSpan(8, 12));
			try
			{
				udp.Send(request, request.Length, host, port);
				IPEndPoint? from = null;
				var answer = udp.Receive(ref from);
				for (int i = 20; i + 12 <= answer.Length; i += 4 + ((answer[i + 2] << 8 | answer[i + 3]) + 3) / 4 * 4)
				{
					int type = answer[i] << 8 | answer[i + 1];
					if ((type != 0x0001 && type != 0x0020) || answer[i + 5] != 0x01) continue;
					var address = answer.AsSpan(i + 8, 4).ToArray();
					if (type == 0x0020) for (int k = 0; k < 4; k++) address[k] ^= request[4 + k];
					return new IPAddress(address);
				}
			}
			catch (SocketException) { }
			return null;
		}
	}
}

namespace SIPSorcery.Media
{
	/// <summary>
	/// Both arguments are ignored here and the list is always PCMU and PCMA at 8000 Hz. In
	/// SIPSorcery they add linear PCM and Opus formats, and the default list is not limited to the
	/// two G.711 laws.
	/// </summary>
	public sealed class AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
	{
		public List<AudioFormat> SupportedFormats { get; } = [new("PCMU", 8000), new("PCMA", 8000)];
	}

	public sealed class VoIPMediaSessionConfig
	{
		public MediaEndPoints MediaEndPoint { get; set; } = new();
		public RtpSecureMediaOptionEnum RtpSecureMediaOption { get; set; }
	}

	/// <summary>One leg's media: the formats it offers, and frames between its source and the far leg's sink.</summary>
	public sealed class VoIPMediaSession
	{
		private static int _nextPort = 20000;
		private readonly MediaEndPoints _endPoints;
		private uint _sent;
		private bool _closed;

		public VoIPMediaSession(MediaEndPoints endPoints) : this(new VoIPMediaSessionConfig { MediaEndPoint = endPoints }) { }

		/// <summary>
		/// The config's RtpSecureMediaOption is never read, so no SDP crypto negotiation takes
		/// place whatever the caller asks for.
		/// </summary>
		public VoIPMediaSession(VoIPMediaSessionConfig config)
		{
			_endPoints = config.MediaEndPoint;
			foreach (var format in new AudioEncoder().SupportedFormats) AudioLocalTrack.Capabilities.Add(new(format));
			// No RTP socket is opened. Each session gets a loopback end point whose port rises by
			// 2 from 20000 (20002, 20004, …), so nothing can listen or send on it, unlike
			// SIPSorcery, which binds a real RTP socket.
			AudioStream = new AudioStream(new RTPChannel(new IPEndPoint(IPAddress.Loopback, Interlocked.Add(ref _nextPort, 2))));
		}

		public MediaStreamTrack? AudioLocalTrack { get; } = new();
		public AudioStream? AudioStream { get; }
		internal VoIPMediaSession? Peer { get; set; }
		internal bool Sending { get; set; } = true;
		internal AudioFormat Format { get; private set; }

		public event Action<List<AudioFormat>>? OnAudioFormatsNegotiated;
		public event Action? OnStarted;
		public event Action<SDPMediaTypesEnum, RTCPCompoundPacket>? OnSendReport;
		public event Action<IPEndPoint, SDPMediaTypesEnum, RTCPCompoundPacket>? OnReceiveReport;
		public event Action<SDPMediaTypesEnum>? OnTimeout;
		public event Action<IPEndPoint, SDPMediaTypesEnum, RTPPacket>? OnRtpPacketReceived;

		/// <summary>Both legs take the first format of the offer that the answer also has.</summary>
		internal static void Join(VoIPMediaSession offer, VoIPMediaSession answer)
		{
			var format = offer.AudioLocalTrack!.Capabilities.Select(c => c.Format)
				.FirstOrDefault(f => answer.AudioLocalTrack!.Capabilities.Any(c => c.Format == f));
			offer.Start(answer, format);
			answer.Start(offer, format);
		}

		private void Start(VoIPMediaSession peer, AudioFormat format)
		{
			Peer = peer;
			Format = format;
			AudioStream!.RemoteTrack = new MediaStreamTrack();
			AudioStream.DestinationEndPoint = peer.AudioStream!.GetRTPChannel().RTPLocalEndPoint;
			if (_endPoints.AudioSource is { } source)
			{
				source.OnAudioSourceEncodedSample -= Send;
				source.OnAudioSourceEncodedSample += Send;
				source.SetAudioSourceFormat(format);
				_ = source.StartAudio();
			}
			_endPoints.AudioSink?.SetAudioSinkFormat(format);
			OnAudioFormatsNegotiated?.Invoke(format.FormatName is null ? [] : [format]);
			OnStarted?.Invoke();
		}

		/// <summary>Hands one frame to the far leg, and every 250 frames exchanges a report with it.</summary>
		internal void Send(uint duration, byte[] sample)
		{
			if (_closed || !Sending || Peer is not { } peer) return;
			uint count = ++_sent;
			peer.Receive(AudioStream!.GetRTPChannel().RTPLocalEndPoint, count * duration, sample);
			if (count % 250 != 0) return;
			var report = new RTCPCompoundPacket(new RTCPSenderReport(count, [new ReceptionReportSample(peer._sent, 0)]), null);
			OnSendReport?.Invoke(SDPMediaTypesEnum.audio, report);
			peer.OnReceiveReport?.Invoke(AudioStream.GetRTPChannel().RTPLocalEndPoint, SDPMediaTypesEnum.audio, report);
		}

		private void Receive(IPEndPoint from, uint timestamp, byte[] payload)
		{
			if (_closed) return;
			OnRtpPacketReceived?.Invoke(from, SDPMediaTypesEnum.audio, new RTPPacket(timestamp, payload));
			_endPoints.AudioSink?.GotAudioRtp(timestamp, payload);
		}

		public void Close(string reason)
		{
			if (_closed) return;
			_closed = true;
			// Closing one leg raises OnTimeout on its peer only while that peer still points back
			// at this leg. In SIPSorcery OnTimeout comes from RTP inactivity, not from the far
			// side closing.
			if (Peer is { Peer: var back } peer && ReferenceEquals(back, this)) peer.OnTimeout?.Invoke(SDPMediaTypesEnum.audio);
			_ = _endPoints.AudioSource?.CloseAudio();
		}
	}
}

namespace SIPSorcery.SIP
{
	public enum SIPProtocolsEnum { udp, tcp, tls }

	public enum SIPSchemesEnum { sip, sips }

	public enum SIPCallDirection { In, Out }

	public enum SIPMethodsEnum { NONE, REGISTER, INVITE, ACK, BYE, CANCEL, OPTIONS, NOTIFY, REFER, INFO }

	/// <summary>
	/// Only these status codes exist here. SIPSorcery's enum lists every SIP response code, so a
	/// cast of another number gives an unnamed value in this stub.
	/// </summary>
	public enum SIPResponseStatusCodesEnum
	{
		Trying = 100, Ringing = 180, Ok = 200, Accepted = 202, Unauthorised = 401, Forbidden = 403, NotFound = 404,
		TemporarilyUnavailable = 480, BusyHere = 486, RequestTerminated = 487, Decline = 603,
	}

	public static class SIPConstants
	{
		public static string SipUserAgentVersionString { get; set; } = "";
	}

	public static class CallProperties
	{
		public static string CreateNewTag() => Guid.NewGuid().ToString("N")[..10];
		public static string CreateNewCallId() => Guid.NewGuid().ToString("N");
	}

	public sealed class SIPEndPoint(SIPProtocolsEnum protocol, IPEndPoint endPoint)
	{
		public SIPProtocolsEnum Protocol { get; } = protocol;
		public IPAddress Address { get; } = endPoint.Address;
		public int Port { get; } = endPoint.Port;
		public override string ToString() => $"{Protocol}:{Address}:{Port}";
	}

	public sealed class SIPURI
	{
		/// <summary>
		/// The scheme and paramsAndHeaders arguments are dropped, unlike SIPSorcery's SIPURI, which
		/// keeps both. ToString here therefore always prints sip: with no parameters, even for a
		/// sips or TLS URI.
		/// </summary>
		public SIPURI(string user, string host, string? paramsAndHeaders, SIPSchemesEnum scheme, SIPProtocolsEnum protocol)
		{
			User = user;
			Host = host;
			Protocol = protocol;
		}

		public SIPURI(SIPSchemesEnum scheme, IPAddress address, int port) => Host = $"{address}:{port}";

		public string User { get; set; } = "";
		public string Host { get; }
		public SIPProtocolsEnum Protocol { get; set; }

		/// <summary>"sip:105%23@pbx;transport=tcp" gives user "105#" and host "pbx"; a bare number is a user.</summary>
		public static SIPURI ParseSIPURIRelaxed(string text)
		{
			var rest = text.Trim().Trim('<', '>');
			if (rest.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)) rest = rest[4..];
			// Everything after the first semicolon is thrown away, so transport and other URI
			// parameters are lost. SIPSorcery's parser keeps them on the SIPURI.
			rest = rest.Split(';')[0];
			int at = rest.IndexOf('@');
			return new SIPURI(Uri.UnescapeDataString(at < 0 ? rest : rest[..at]), at < 0 ? "" : rest[(at + 1)..], null, SIPSchemesEnum.sip, SIPProtocolsEnum.udp);
		}

		public override string ToString() => $"sip:{Uri.EscapeDataString(User)}@{Host}";
	}

	public sealed class SIPToHeader
	{
		public string? ToTag { get; set; }
	}

	public sealed class SIPFromHeader(string? name, SIPURI uri)
	{
		public string? FromName { get; } = name;
		public SIPURI FromURI { get; } = uri;
	}

	public sealed class SIPHeader
	{
		public SIPToHeader To { get; init; } = new();
		public SIPFromHeader From { get; init; } = new(null, new SIPURI("", "", null, SIPSchemesEnum.sip, SIPProtocolsEnum.udp));
		public string CallId { get; init; } = CallProperties.CreateNewCallId();
		public string? Event { get; init; }
		public string? Reason { get; init; }
		public SIPMethodsEnum CSeqMethod { get; init; }
	}

	public sealed class SIPRequest(SIPMethodsEnum method, SIPURI uri)
	{
		public SIPMethodsEnum Method { get; } = method;
		public SIPURI URI { get; } = uri;
		public SIPHeader Header { get; init; } = new();
		public string? Body { get; init; }
		public SIPEndPoint? RemoteSIPEndPoint { get; init; }
	}

	public sealed class SIPResponse
	{
		public int StatusCode { get; init; }
		public string ReasonPhrase { get; init; } = "";
		public SIPHeader Header { get; init; } = new();
		public string? Body { get; init; }

		public static SIPResponse GetResponse(SIPRequest request, SIPResponseStatusCodesEnum status, string? reason) => new()
		{
			StatusCode = (int)status,
			ReasonPhrase = reason ?? status.ToString(),
			Header = new SIPHeader { CallId = request.Header.CallId, CSeqMethod = request.Method, From = request.Header.From, To = new SIPToHeader { ToTag = request.Header.To.ToTag } },
		};
	}

	public abstract class SIPChannel(SIPProtocolsEnum protocol, IPEndPoint endPoint)
	{
		public SIPEndPoint ListeningSIPEndPoint { get; } = new(protocol, endPoint);
		public bool Closed { get; private set; }
		public void Close() => Closed = true;
	}

	/// <summary>
	/// None of these channels binds a socket, and Close only sets a flag. SIPSorcery's UDP, TCP and
	/// TLS channels open a real socket on the given end point.
	/// </summary>
	public sealed class SIPUDPChannel(IPEndPoint endPoint) : SIPChannel(SIPProtocolsEnum.udp, endPoint);

	public sealed class SIPTCPChannel(IPEndPoint endPoint) : SIPChannel(SIPProtocolsEnum.tcp, endPoint);

	public sealed class SIPTLSChannel(IPEndPoint endPoint) : SIPChannel(SIPProtocolsEnum.tls, endPoint);

	public sealed class SIPDialogue(string callId)
	{
		public string CallId { get; } = callId;
	}

	/// <summary>One phone's connection to the exchange: its channels and the server it registered with.</summary>
	public sealed class SIPTransport
	{
		private readonly List<SIPChannel> _channels = [];

		public string? ContactHost { get; set; }
		internal SIPEndPoint? Server { get; set; }
		internal bool IsShutdown { get; private set; }

		public event Func<SIPEndPoint, SIPEndPoint, SIPRequest, Task>? SIPTransportRequestReceived;
		public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestOutTraceEvent;
		public event Action<SIPEndPoint, SIPEndPoint, SIPRequest>? SIPRequestInTraceEvent;
		public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseInTraceEvent;
		public event Action<SIPEndPoint, SIPEndPoint, SIPResponse>? SIPResponseOutTraceEvent;
		internal event Action<SIPRequest>? RequestArrived;

		public List<SIPChannel> GetSIPChannels() { lock (_channels) return [.. _channels]; }
		public void AddSIPChannel(SIPChannel channel) { lock (_channels) _channels.Add(channel); }
		public void RemoveSIPChannel(SIPChannel channel) { lock (_channels) _channels.Remove(channel); }

		private SIPEndPoint Local => GetSIPChannels().FirstOrDefault()?.ListeningSIPEndPoint ?? new(SIPProtocolsEnum.udp, new IPEndPoint(IPAddress.Any, 0));

		/// <summary>A response the phone sends outside a dialogue, such as a stateless 486 to an INVITE.</summary>
		public Task SendResponseAsync(SIPResponse response)
		{
			if (Server is { } server) SIPResponseOutTraceEvent?.Invoke(Local, server, response);
			StandInExchange.Responded(this, response);
			return Task.CompletedTask;
		}

		/// <summary>Raw bytes such as a keep-alive reach the exchange and are only counted there.</summary>
		public Task SendRawAsync(SIPEndPoint from, SIPEndPoint to, byte[] data)
		{
			// The bytes never leave the process and are only logged by length. SIPSorcery's
			// SendRawAsync writes them to the network.
			StandInExchange.Record($"raw {data.Length} bytes {from} -> {to}");
			return Task.CompletedTask;
		}

		public void Shutdown()
		{
			IsShutdown = true;
			StandInExchange.Unregister(this);
		}

		internal void TraceOut(SIPRequest request) { if (Server is { } server) SIPRequestOutTraceEvent?.Invoke(Local, server, request); }
		internal void TraceIn(SIPResponse response) { if (Server is { } server) SIPResponseInTraceEvent?.Invoke(Local, server, response); }

		/// <summary>A request from the exchange, delivered as if it came from the registered server.</summary>
		internal async Task Deliver(SIPRequest request)
		{
			SIPRequestInTraceEvent?.Invoke(Local, request.RemoteSIPEndPoint!, request);
			RequestArrived?.Invoke(request);
			if (SIPTransportRequestReceived is { } handler) await handler(Local, request.RemoteSIPEndPoint!, request);
		}
	}
}

namespace SIPSorcery.SIP.App
{
	using SIPSorcery.SIP;

	/// <summary>
	/// Only the username, password, URI and From are kept, and a fresh call ID is made. The route
	/// set, custom headers, auth username, content type, body and mangle address have no effect
	/// here, unlike in SIPSorcery.
	/// </summary>
	public sealed class SIPCallDescriptor(string username, string password, string uri, string from, string to,
		string? routeSet, List<string>? customHeaders, string? authUsername, SIPCallDirection direction,
		string contentType, string? content, IPAddress? mangleIPAddress)
	{
		public string Username { get; } = username;
		public string Password { get; } = password;
		public string Uri { get; } = uri;
		public string From { get; } = from;
		public string CallId { get; } = CallProperties.CreateNewCallId();
	}

	/// <summary>
	/// A single REGISTER is answered at once with 200 or 401, with no digest challenge and no
	/// refresh. The realm, contact URI and expiry are ignored, while SIPSorcery's agent
	/// authenticates and re-registers before the expiry runs out.
	/// </summary>
	public sealed class SIPRegistrationUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy, SIPURI aor,
		string authUsername, string password, string? realm, string registrarHost, SIPURI contactUri, int expiry)
	{
		public event Action<SIPURI, SIPResponse>? RegistrationSuccessful;
		public event Action<SIPURI, SIPResponse?, string>? RegistrationFailed;
		public event Action<SIPURI, SIPResponse?, string>? RegistrationTemporaryFailure;
		public event Action<SIPURI, SIPResponse?>? RegistrationRemoved;

		/// <summary>Sends REGISTER to the proxy, else to the registrar host; the exchange answers 200 or 401.</summary>
		public void Start() => _ = Task.Run(() =>
		{
			var (host, port) = Split(registrarHost.Split(';')[0], aor.Protocol == SIPProtocolsEnum.tls ? 5061 : 5060);
			IPAddress? address = IPAddress.TryParse(host, out var parsed) ? parsed
				: Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).FirstOrDefault();
			if (address is null)
			{
				RegistrationTemporaryFailure?.Invoke(aor, null, "registrar not found");
				return;
			}
			transport.Server = outboundProxy ?? new SIPEndPoint(aor.Protocol, new IPEndPoint(address, port));
			var request = new SIPRequest(SIPMethodsEnum.REGISTER, aor);
			transport.TraceOut(request);
			var response = SIPResponse.GetResponse(request, StandInExchange.Register(transport, aor.User, authUsername, password)
				? SIPResponseStatusCodesEnum.Ok : SIPResponseStatusCodesEnum.Unauthorised, null);
			transport.TraceIn(response);
			if (response.StatusCode == 200) RegistrationSuccessful?.Invoke(aor, response);
			else RegistrationFailed?.Invoke(aor, response, "authentication failed");
		});

		public void Stop(bool unregister = true) => _ = Task.Run(() =>
		{
			if (unregister && StandInExchange.Unregister(transport))
				RegistrationRemoved?.Invoke(aor, null);
			else RegistrationFailed?.Invoke(aor, null, "not registered");
		});

		private static (string Host, int Port) Split(string address, int defaultPort)
		{
			if (address.StartsWith('[') && address.IndexOf(']') is > 0 and var end)
				return (address[1..end], int.TryParse(address[(end + 1)..].TrimStart(':'), out var p) ? p : defaultPort);
			int colon = address.LastIndexOf(':');
			return colon > 0 && address.IndexOf(':') == colon && int.TryParse(address[(colon + 1)..], out var port)
				? (address[..colon], port) : (address, defaultPort);
		}
	}

	/// <summary>A ringing INVITE that this phone has accepted but not yet answered.</summary>
	public sealed class SIPServerUserAgent
	{
		internal SIPServerUserAgent(SIPUserAgent agent, SIPRequest request) { Agent = agent; Request = request; }

		internal SIPUserAgent Agent { get; }
		internal SIPRequest Request { get; }

		public event Action<SIPServerUserAgent, SIPRequest?>? CallCancelled;
		public event Action<SIPServerUserAgent>? NoRingTimeout;

		public void Reject(SIPResponseStatusCodesEnum status, string? reason) =>
			StandInExchange.Responded(Agent.Transport, SIPResponse.GetResponse(Request, status, reason));

		internal void Cancelled(SIPRequest cancel) => CallCancelled?.Invoke(this, cancel);
		internal void RingTimedOut() => NoRingTimeout?.Invoke(this);
	}

	/// <summary>One dialogue at a time on a shared transport.</summary>
	public sealed class SIPUserAgent : IDisposable
	{
		private readonly SIPEndPoint? _proxy;
		private TaskCompletionSource<bool>? _calling;

		public SIPUserAgent(SIPTransport transport, SIPEndPoint? outboundProxy)
		{
			Transport = transport;
			_proxy = outboundProxy;
			transport.RequestArrived += OnRequest;
		}

		internal SIPTransport Transport { get; }
		internal Leg? Leg { get; set; }

		public bool IsCalling => _calling is not null && Leg is { Answered: false, Ringing: false };
		public bool IsRinging => _calling is not null && Leg is { Answered: false, Ringing: true };
		public bool IsCallActive => Leg is { Answered: true, Ended: false };
		public bool IsOnLocalHold { get; internal set; }
		public bool IsOnRemoteHold { get; internal set; }
		/// <summary>
		/// Each read builds a new SIPDialogue that holds only the call ID, so two reads never give
		/// the same object.
		/// </summary>
		public SIPDialogue? Dialogue => IsCallActive ? new SIPDialogue(Leg!.CallId) : null;

		public event Action<ISIPClientUserAgent, SIPResponse>? ClientCallRinging;
		public event Action<ISIPClientUserAgent, string, SIPResponse?>? ClientCallFailed;
		public event Action<SIPDialogue?>? OnCallHungup;
		public event Action<SIPUserAgent, SIPRequest>? OnIncomingCall;

		private void OnRequest(SIPRequest request)
		{
			if (request.Method == SIPMethodsEnum.INVITE && string.IsNullOrEmpty(request.Header.To.ToTag) && Leg is null)
				OnIncomingCall?.Invoke(this, request);
		}

		/// <summary>Completes when the far end answers (true) or the call fails or is cancelled (false).</summary>
		public Task<bool> Call(SIPCallDescriptor descriptor, VoIPMediaSession session)
		{
			var calling = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
			_calling = calling;
			var leg = new Leg(this, descriptor.CallId, session);
			Leg = leg;
			Transport.TraceOut(new SIPRequest(SIPMethodsEnum.INVITE, SIPURI.ParseSIPURIRelaxed(descriptor.Uri)));
			StandInExchange.Invite(leg, descriptor);
			return calling.Task;
		}

		internal void Ringing(Leg leg, SIPResponse response)
		{
			if (!ReferenceEquals(Leg, leg)) return;
			Transport.TraceIn(response);
			ClientCallRinging?.Invoke(new ISIPClientUserAgent(), response);
		}

		internal void Answered(Leg leg)
		{
			if (ReferenceEquals(Leg, leg)) Interlocked.Exchange(ref _calling, null)?.TrySetResult(true);
		}

		internal void Failed(Leg leg, SIPResponse response)
		{
			if (!ReferenceEquals(Leg, leg)) return;
			Leg = null;
			Transport.TraceIn(response);
			ClientCallFailed?.Invoke(new ISIPClientUserAgent(), response.ReasonPhrase, response);
			Interlocked.Exchange(ref _calling, null)?.TrySetResult(false);
		}

		/// <summary>The far end sent BYE.</summary>
		internal void HungUp(Leg leg)
		{
			if (!ReferenceEquals(Leg, leg)) return;
			Leg = null;
			IsOnLocalHold = IsOnRemoteHold = false;
			OnCallHungup?.Invoke(new SIPDialogue(leg.CallId));
		}

		public SIPServerUserAgent AcceptCall(SIPRequest request)
		{
			var uas = new SIPServerUserAgent(this, request);
			StandInExchange.Accepted(uas);
			return uas;
		}

		/// <summary>
		/// The public address is ignored and no SDP is written, unlike SIPSorcery, which uses such
		/// an address when it builds the answer.
		/// </summary>
		public Task<bool> Answer(SIPServerUserAgent uas, VoIPMediaSession session, IPAddress? publicAddress)
		{
			var leg = new Leg(this, uas.Request.Header.CallId, session);
			Leg = leg;
			bool answered = StandInExchange.Answer(uas, leg);
			if (!answered) Leg = null;
			return Task.FromResult(answered);
		}

		public void Hangup()
		{
			if (Leg is { } leg) StandInExchange.Bye(leg);
			Leg = null;
			IsOnLocalHold = IsOnRemoteHold = false;
		}

		public void Cancel()
		{
			if (Leg is { Answered: false } leg) StandInExchange.Cancel(leg);
			Leg = null;
			Interlocked.Exchange(ref _calling, null)?.TrySetResult(false);
		}

		public void PutOnHold() => Hold(true);
		public void TakeOffHold() => Hold(false);

		/// <summary>
		/// Hold here only stops this leg's frames and sets the flags on both agents. SIPSorcery
		/// sends a re-INVITE that marks the stream sendonly.
		/// </summary>
		private void Hold(bool hold)
		{
			if (!IsCallActive) return;
			IsOnLocalHold = hold;
			Leg!.Session.Sending = !hold;
			StandInExchange.Hold(Leg, hold);
		}

		/// <summary>
		/// The tone is only written to the exchange log. No RTP telephone-event packets are sent,
		/// as SIPSorcery would send.
		/// </summary>
		public Task SendDtmf(byte tone)
		{
			if (Leg is { } leg) StandInExchange.Dtmf(leg, tone);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Both transfers return at once, and the timeout and cancellation token are ignored.
		/// SIPSorcery sends REFER and waits up to the timeout for the far end's answer.
		/// </summary>
		public Task<bool> BlindTransfer(SIPURI target, TimeSpan timeout, CancellationToken cancellationToken) =>
			Task.FromResult(Leg is { } leg && StandInExchange.Refer(leg, target.User));

		public Task<bool> AttendedTransfer(SIPDialogue consult, TimeSpan timeout, CancellationToken cancellationToken) =>
			Task.FromResult(Leg is { } leg && StandInExchange.Replace(leg, consult.CallId));

		public void Dispose() => Transport.RequestArrived -= OnRequest;
	}

	public sealed class ISIPClientUserAgent;

	/// <summary>One side of a call as the exchange sees it.</summary>
	internal sealed class Leg(SIPUserAgent? agent, string callId, VoIPMediaSession session)
	{
		public SIPUserAgent? Agent { get; } = agent;
		public string CallId { get; } = callId;
		public VoIPMediaSession Session { get; } = session;
		public string Number { get; set; } = "";
		public Leg? Peer { get; set; }
		public bool Ringing { get; set; }
		public bool Answered { get; set; }
		public bool Ended { get; set; }
		public SIPServerUserAgent? Uas { get; set; }
		public Timer? Tone { get; set; }
	}

	/// <summary>
	/// The in-memory PBX behind every stand-in transport. Registered users are lines of this process;
	/// any other number is an outside party played by the exchange: it rings, answers after
	/// <see cref="AnswerDelay"/> and sends 20 ms frames of G.711 silence, as a line with a quiet
	/// caller would.
	/// </summary>
	public static class StandInExchange
	{
		private static readonly object Gate = new();
		private static readonly Dictionary<string, SIPTransport> Lines = new(StringComparer.Ordinal);
		private static readonly Dictionary<SIPTransport, string> Users = [];
		private static readonly Dictionary<string, Leg> Pending = [];
		private static readonly ConcurrentQueue<string> Events = new();

		public static TimeSpan AnswerDelay { get; set; } = TimeSpan.FromMilliseconds(300);

		/// <summary>What crossed the exchange, oldest first: registrations, calls, DTMF, transfers, hang-ups.</summary>
		public static IReadOnlyList<string> Log => [.. Events];

		public static bool IsRegistered(string user) { lock (Gate) return Lines.ContainsKey(user); }

		internal static void Record(string text) => Events.Enqueue(text);

		internal static bool Register(SIPTransport transport, string user, string authUser, string password)
		{
			if (password.Length == 0 || user.Length == 0)
			{
				Record($"REGISTER {user} refused");
				return false;
			}
			lock (Gate)
			{
				if (Users.Remove(transport, out var old)) Lines.Remove(old);
				Lines[user] = transport;
				Users[transport] = user;
			}
			Record($"REGISTER {user}");
			return true;
		}

		internal static bool Unregister(SIPTransport transport)
		{
			lock (Gate)
			{
				if (!Users.Remove(transport, out var user)) return false;
				if (Lines.TryGetValue(user, out var line) && ReferenceEquals(line, transport)) Lines.Remove(user);
				Record($"UNREGISTER {user}");
				return true;
			}
		}

		private static string UserOf(SIPTransport transport) { lock (Gate) return Users.GetValueOrDefault(transport, ""); }

		/// <summary>Rings a registered line from an outside number, as a call from the public network.</summary>
		public static bool Ring(string user, string fromNumber, string fromName = "")
		{
			var caller = new Leg(null, CallProperties.CreateNewCallId(), new VoIPMediaSession(new MediaEndPoints())) { Number = fromNumber };
			lock (Gate) Pending[caller.CallId] = caller;
			Record($"INVITE {fromNumber} -> {user}");
			return Offer(caller, user, fromName);
		}

		/// <summary>Ends every outside party's leg that is talking to or ringing the user.</summary>
		public static void HangUpOutside(string user)
		{
			List<Leg> legs;
			lock (Gate) legs = [.. Pending.Values.Where(l => l.Agent is null)];
			foreach (var leg in legs.Where(l => l.Peer?.Agent is { } a && UserOf(a.Transport) == user)) Bye(leg);
		}

		/// <summary>Sends an unsolicited NOTIFY, such as a message-summary, to a registered line.</summary>
		public static bool Notify(string user, string eventName, string body)
		{
			SIPTransport? line;
			lock (Gate) Lines.TryGetValue(user, out line);
			if (line?.Server is not { } server) return false;
			Record($"NOTIFY {user} {eventName}");
			_ = line.Deliver(new SIPRequest(SIPMethodsEnum.NOTIFY, new SIPURI(user, server.Address.ToString(), null, SIPSchemesEnum.sip, server.Protocol))
			{
				Header = new SIPHeader { Event = eventName, CSeqMethod = SIPMethodsEnum.NOTIFY },
				Body = body,
				RemoteSIPEndPoint = server,
			});
			return true;
		}

		internal static void Invite(Leg caller, SIPCallDescriptor descriptor)
		{
			var target = SIPURI.ParseSIPURIRelaxed(descriptor.Uri).User;
			caller.Number = UserOf(caller.Agent!.Transport);
			lock (Gate) Pending[caller.CallId] = caller;
			Record($"INVITE {caller.Number} -> {target}");
			string name = descriptor.From.Contains('"') ? descriptor.From.Split('"')[1] : "";
			if (!Offer(caller, target, name)) Outside(caller, target);
		}

		/// <summary>Offers the call to a registered line; false when the number is not a line here.</summary>
		private static bool Offer(Leg caller, string user, string fromName)
		{
			SIPTransport? line;
			lock (Gate) Lines.TryGetValue(user, out line);
			if (line?.Server is not { } server) return false;
			var callee = new Leg(null, CallProperties.CreateNewCallId(), caller.Session) { Number = user, Peer = caller };
			caller.Peer = callee;
			lock (Gate) Pending[callee.CallId] = callee;
			var from = new SIPURI(caller.Number, server.Address.ToString(), null, SIPSchemesEnum.sip, server.Protocol);
			_ = line.Deliver(new SIPRequest(SIPMethodsEnum.INVITE, new SIPURI(user, server.Address.ToString(), null, SIPSchemesEnum.sip, server.Protocol))
			{
				Header = new SIPHeader { CallId = callee.CallId, From = new SIPFromHeader(fromName.Length > 0 ? $"\"{fromName}\"" : null, from), CSeqMethod = SIPMethodsEnum.INVITE },
				Body = "v=0",
				RemoteSIPEndPoint = server,
			});
			return true;
		}

		/// <summary>The outside party: 180 at once, 200 after the answer delay unless cancelled first.</summary>
		private static void Outside(Leg caller, string number)
		{
			var far = new Leg(null, CallProperties.CreateNewCallId(), new VoIPMediaSession(new MediaEndPoints())) { Number = number, Peer = caller, Ringing = true };
			caller.Peer = far;
			lock (Gate) Pending[far.CallId] = far;
			caller.Ringing = true;
			caller.Agent?.Ringing(caller, new SIPResponse { StatusCode = 180, ReasonPhrase = "Ringing", Header = new SIPHeader { CallId = caller.CallId, CSeqMethod = SIPMethodsEnum.INVITE } });
			_ = Task.Delay(AnswerDelay).ContinueWith(_ =>
			{
				if (caller.Ended || !ReferenceEquals(caller.Peer, far)) return;
				Connect(caller, far);
			}, TaskScheduler.Default);
		}

		private static void Connect(Leg caller, Leg callee)
		{
			caller.Ringing = callee.Ringing = false;
			caller.Answered = callee.Answered = true;
			caller.Peer = callee;
			callee.Peer = caller;
			VoIPMediaSession.Join(caller.Session, callee.Session);
			foreach (var leg in new[] { caller, callee }.Where(l => l.Agent is null))
				leg.Tone = new Timer(_ => leg.Session.Send(160, Silence(leg)), null, 20, 20);
			Record($"CONNECT {caller.Number} <-> {callee.Number}");
			caller.Agent?.Answered(caller);
		}

		private static byte[] Silence(Leg leg)
		{
			return Enumerable.Repeat(leg.Session.Format.FormatName == "PCMA" ? (byte)0xD5 : (byte)0xFF, 160).ToArray();
		}

		internal static void Accepted(SIPServerUserAgent uas)
		{
			Leg? callee;
			lock (Gate) Pending.TryGetValue(uas.Request.Header.CallId, out callee);
			if (callee is null) return;
			callee.Uas = uas;
			callee.Ringing = true;
			if (callee.Peer is { Agent: { } agent } caller)
			{
				caller.Ringing = true;
				agent.Ringing(caller, new SIPResponse { StatusCode = 180, ReasonPhrase = "Ringing", Header = new SIPHeader { CallId = caller.CallId, CSeqMethod = SIPMethodsEnum.INVITE } });
			}
		}

		internal static bool Answer(SIPServerUserAgent uas, Leg answering)
		{
			Leg? callee;
			lock (Gate) callee = Pending.GetValueOrDefault(uas.Request.Header.CallId);
			if (callee?.Peer is not { Ended: false } caller) return false;
			lock (Gate) Pending[answering.CallId] = answering;
			answering.Number = callee.Number;
			Connect(caller, answering);
			return true;
		}

		/// <summary>A final response the phone sent to an INVITE it was offered: busy, forbidden, unavailable.</summary>
		internal static void Responded(SIPTransport transport, SIPResponse response)
		{
			if (response.Header.CSeqMethod != SIPMethodsEnum.INVITE || response.StatusCode < 300) return;
			Leg? callee;
			lock (Gate) Pending.Remove(response.Header.CallId, out callee);
			if (callee?.Peer is not { } caller || caller.Answered) return;
			Record($"{response.StatusCode} {callee.Number} -> {caller.Number}");
			End(caller);
			caller.Agent?.Failed(caller, new SIPResponse { StatusCode = response.StatusCode, ReasonPhrase = response.ReasonPhrase, Header = new SIPHeader { CallId = caller.CallId, CSeqMethod = SIPMethodsEnum.INVITE } });
		}

		internal static void Cancel(Leg caller)
		{
			End(caller);
			Record($"CANCEL {caller.Number}");
			if (caller.Peer is { } callee)
			{
				End(callee);
				callee.Uas?.Cancelled(new SIPRequest(SIPMethodsEnum.CANCEL, new SIPURI(callee.Number, "", null, SIPSchemesEnum.sip, SIPProtocolsEnum.udp)));
			}
		}

		/// <summary>BYE from one leg: the far leg is hung up, or told its caller gave up while it rang.</summary>
		internal static void Bye(Leg leg)
		{
			if (leg.Ended) return;
			End(leg);
			Record($"BYE {leg.Number}");
			if (leg.Peer is not { } peer) return;
			if (!leg.Answered)
			{
				Cancel(leg);
				peer.Agent?.Failed(peer, new SIPResponse { StatusCode = 487, ReasonPhrase = "Request Terminated", Header = new SIPHeader { CallId = peer.CallId, CSeqMethod = SIPMethodsEnum.INVITE } });
				return;
			}
			End(peer);
			peer.Agent?.HungUp(peer);
		}

		private static void End(Leg leg)
		{
			leg.Ended = true;
			leg.Tone?.Dispose();
			lock (Gate) Pending.Remove(leg.CallId);
		}

		internal static void Hold(Leg leg, bool hold)
		{
			Record($"{(hold ? "HOLD" : "RESUME")} {leg.Number}");
			if (leg.Peer?.Agent is { } agent) agent.IsOnRemoteHold = hold;
		}

		internal static void Dtmf(Leg leg, byte tone) =>
			Record($"DTMF {leg.Number} -> {leg.Peer?.Number}: {(tone == 10 ? "*" : tone == 11 ? "#" : tone.ToString())}");

		/// <summary>REFER: the far party is put through to the target, and this leg is left to hang up.</summary>
		internal static bool Refer(Leg leg, string target)
		{
			if (leg.Peer is not { Ended: false } transferee || target.Length == 0) return false;
			Record($"REFER {transferee.Number} -> {target} by {leg.Number}");
			leg.Peer = null;
			End(transferee);
			var onward = new Leg(transferee.Agent, transferee.CallId, transferee.Session) { Number = transferee.Number };
			if (transferee.Agent is { } agent) agent.Leg = onward;
			lock (Gate) Pending[onward.CallId] = onward;
			if (!Offer(onward, target, "")) Outside(onward, target);
			return true;
		}

		/// <summary>REFER with Replaces: the held party and the consulted party are joined.</summary>
		internal static bool Replace(Leg held, string consultCallId)
		{
			Leg? consult;
			lock (Gate) consult = Pending.GetValueOrDefault(consultCallId);
			if (held.Peer is not { Ended: false } transferee || consult?.Peer is not { Ended: false } target) return false;
			Record($"REPLACES {transferee.Number} <-> {target.Number} by {held.Number}");
			held.Peer = consult.Peer = null;
			transferee.Peer = target;
			target.Peer = transferee;
			VoIPMediaSession.Join(transferee.Session, target.Session);
			return true;
		}
	}
}

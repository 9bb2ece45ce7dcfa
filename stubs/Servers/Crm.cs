/*
 * STAND-IN for the CRM's device API (api/softphone/device/...). It issues one-time pairing codes,
 * pairs devices and hands each a token, refuses revoked tokens with softphone.invalid_device, and
 * serves the account's SIP settings, SMS status, templates and sending, recent calls and their
 * recordings. Errors are {code, minVersion} with the statuses the app maps.
 */
using System.Security.Cryptography;

namespace StandIns;

/// <summary>
/// Serves a fake device API in which IssueCode or the "code" command puts an eight-digit one-time
/// code into a set, and Pair removes it and hands back a random token bound to a new device,
/// refusing further codes with 429 and Retry-After 60 once five failures fall within the last
/// minute. Later routes go through WithDevice, which looks up the token from an "Device
/// &lt;token&gt;" Authorization header, and the SMS routes also need SmsConfigured. Only pair and
/// refresh check the X-Softphone-Version header against MinVersion. Command lets a console change
/// the account, version floor and SMS switch, add calls and list sent messages, with _gate guarding
/// the code set, the devices, Calls and Sent.
/// </summary>
public sealed class Crm : IStandIn
{
	public sealed class SipAccount
	{
		public string PbxHost { get; set; } = "127.0.0.1";
		public int SipPort { get; set; } = 5060;
		public string SipUser { get; set; } = "101";
		public string SipPassword { get; set; } = "secret";
		public string DisplayName { get; set; } = "Ayşe Yılmaz";
		public string Email { get; set; } = "ayse@example.com";
		public string TenantName { get; set; } = "Örnek Ltd";
	}

	public sealed record Call(Guid Id, string Number, DateTimeOffset StartedAt, short[]? Recording);

	public sealed record SentSms(string Number, string Text, string Status);

	private sealed record Device(Guid Id, string Name);

	private readonly object _gate = new();
	private readonly HashSet<string> _codes = [];
	private readonly Dictionary<string, Device> _devices = [];
	private readonly List<DateTime> _failedCodes = [];

	public SipAccount Account { get; } = new();
	public Version MinVersion { get; set; } = new(0, 0);
	public bool SmsConfigured { get; set; } = true;
	public List<(string Name, string TextTr, string TextEn)> Templates { get; } =
		[("Randevu", "Sayın {ad}, randevunuz yarın.", "Dear {ad}, your appointment is tomorrow.")];
	public List<Call> Calls { get; } = [];
	public List<SentSms> Sent { get; } = [];

	public string Commands => "code | name <display name> | minversion <x.y.z> | sms on|off | call <number> | sent";

	public string IssueCode()
	{
		var code = RandomNumberGenerator.GetInt32(10_000_000, 100_000_000).ToString();
		lock (_gate) _codes.Add(code);
		return code;
	}

	public string Command(string line)
	{
		var words = line.Split(' ', 2);
		var (verb, rest) = (words[0], words.ElementAtOrDefault(1) ?? "");
		switch (verb)
		{
			case "code": return "pairing code: " + IssueCode();
			case "name": Account.DisplayName = rest; return "display name: " + rest;
			case "minversion": MinVersion = Version.Parse(rest); return "minimum version: " + rest;
			case "sms": SmsConfigured = rest == "on"; return "sms configured: " + SmsConfigured;
			case "call":
				lock (_gate) Calls.Add(new Call(Guid.NewGuid(), rest, DateTimeOffset.Now, Audio.Recording(3)));
				return "call recorded: " + rest;
			case "sent": lock (_gate) return string.Join(Environment.NewLine, Sent);
			default: return Commands;
		}
	}

	public void Map(WebApplication app)
	{
		var device = app.MapGroup("/api/softphone/device");
		device.MapPost("/pair", (HttpContext http, PairRequest body) => Outdated(http) ?? Pair(http, body));
		device.MapPost("/refresh", (HttpContext http) => Outdated(http) ?? WithDevice(http, (token, d) => Results.Ok(Provisioning(token, d))));
		device.MapPost("/unpair", (HttpContext http) => WithDevice(http, (token, _) =>
		{
			lock (_gate) _devices.Remove(token);
			return Results.NoContent();
		}));
		device.MapGet("/sms/status", (HttpContext http) => WithDevice(http, (_, _) => Results.Ok(new { configured = SmsConfigured, localEncoding = 1 })));
		device.MapGet("/sms/templates", (HttpContext http) => WithSms(http, () =>
			Results.Ok(Templates.Select(t => new { name = t.Name, textTr = t.TextTr, textEn = t.TextEn }))));
		device.MapPost("/sms/send", (HttpContext http, SendRequest body) => WithSms(http, () => Send(body)));
		device.MapGet("/calls/recent", (HttpContext http, int size) => WithDevice(http, (_, _) =>
		{
			lock (_gate)
				return Results.Ok(new { items = Calls.OrderByDescending(c => c.StartedAt).Take(size)
					.Select(c => new { id = c.Id, number = c.Number, startedAt = c.StartedAt, hasRecording = c.Recording != null }) });
		}));
		device.MapGet("/recordings/{id:guid}", (HttpContext http, Guid id) => WithDevice(http, (_, _) =>
		{
			Call? call;
			lock (_gate) call = Calls.FirstOrDefault(c => c.Id == id);
			return call?.Recording is { } pcm ? Results.Bytes(Audio.Wav(pcm), "audio/wav") : Error(404, "recording.not_found");
		}));
	}

	public sealed record PairRequest(string? Code, string? DeviceName, string? AppVersion);

	public sealed record Recipient(string Number, string? Name);

	public sealed record SendRequest(List<Recipient>? Recipients, string? Text, string? Language);

	private IResult Pair(HttpContext http, PairRequest body)
	{
		lock (_gate)
		{
			_failedCodes.RemoveAll(t => t < DateTime.UtcNow.AddMinutes(-1));
			if (_failedCodes.Count >= 5)
			{
				http.Response.Headers.RetryAfter = "60";
				return Error(429, "softphone.rate_limited");
			}
			if (body.Code is null || !_codes.Remove(body.Code))
			{
				_failedCodes.Add(DateTime.UtcNow);
				return Error(400, "softphone.invalid_code");
			}
			var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
			var paired = new Device(Guid.NewGuid(), body.DeviceName ?? "");
			_devices[token] = paired;
			return Results.Ok(Provisioning(token, paired));
		}
	}

	private object Provisioning(string token, Device paired) => new
	{
		deviceToken = token,
		deviceId = paired.Id,
		extension = Account.SipUser,
		sipPort = Account.SipPort,
		sipUser = Account.SipUser,
		sipPassword = Account.SipPassword,
		pbxHost = Account.PbxHost,
		displayName = Account.DisplayName,
		email = Account.Email,
		tenantName = Account.TenantName,
		settingsManaged = true,
		policy = new { minVersion = MinVersion.ToString(), allowWebAndDesktop = true },
	};

	private IResult Send(SendRequest body)
	{
		if (string.IsNullOrWhiteSpace(body.Text)) return Error(400, "sms.text_required");
		if (body.Recipients is not { Count: > 0 } recipients) return Error(400, "sms.recipients_required");
		var items = recipients.Select((r, index) =>
		{
			var ok = Sms.Mobile(r.Number) != null;
			lock (_gate) Sent.Add(new SentSms(r.Number, body.Text.Replace("{ad}", r.Name ?? ""), ok ? "queued" : "rejected"));
			return new { index, status = ok ? "queued" : "rejected", errorCode = ok ? "" : "sms.invalid_number" };
		}).ToList();
		return Results.Ok(new { queued = items.Count(i => i.status == "queued"), rejected = items.Count(i => i.status != "queued"), items });
	}

	private IResult? Outdated(HttpContext http) =>
		Version.TryParse(http.Request.Headers["X-Softphone-Version"].ToString(), out var version) && version < MinVersion
			? Error(426, "softphone.outdated", MinVersion.ToString())
			: null;

	private IResult WithDevice(HttpContext http, Func<string, Device, IResult> handle)
	{
		var token = http.Request.Headers.Authorization.ToString() is { } header && header.StartsWith("Device ") ? header[7..] : "";
		Device? found;
		lock (_gate) _devices.TryGetValue(token, out found);
		return found is null ? Error(401, "softphone.invalid_device") : handle(token, found);
	}

	private IResult WithSms(HttpContext http, Func<IResult> handle) =>
		WithDevice(http, (_, _) => SmsConfigured ? handle() : Error(409, "sms.not_configured"));

	private static IResult Error(int status, string code, string? minVersion = null) =>
		Results.Json(new { code, minVersion }, statusCode: status);
}

/*
 * Wraps the CRM's device endpoints behind one HttpClient whose default headers carry the device
 * token, user agent and version on every request. JSON reads and the SMS send go through
 * SendAsync, which bounds each call with its own deadline linked to the caller's token. Recordings
 * take a separate streamed path with a 90 s deadline and a size cap. Non-success responses go to
 * FailAsync, which reads an optional code and minVersion from a small JSON body and maps status
 * plus code to a CrmError through MapError. Timeouts, TLS and network failures come back as
 * results, while the caller's own cancellation still throws.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Softphone;

/// <summary>The CRM's device credential protocol. Never authenticates as the user.</summary>
public sealed class CrmDeviceApi : IDisposable
	{
	/// <summary>Sent on every device request so the CRM can log which build a credential is being used by.</summary>
	public const string VersionHeader = "X-Softphone-Version";

	/// <summary>The CRM caps a call recording at 200 MB.</summary>
	private const long MaxRecordingBytes = 200L << 20;

	/// <summary>
	/// Configured once in the constructor; its default headers are not changed afterwards.
	/// </summary>
	private readonly HttpClient _http;

	/// <summary>
	/// Web defaults give camelCase names and case-insensitive matching when responses are read.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new (JsonSerializerDefaults.Web);

	/// <summary>
	/// Per-call ceiling for JSON requests, enforced through a linked token source rather than
	/// HttpClient.Timeout.
	/// </summary>
	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
	/// <summary>
	/// Longer ceiling for recordings, which may run up to MaxRecordingBytes.
	/// </summary>
	private static readonly TimeSpan RecordingTimeout = TimeSpan.FromSeconds(90);

	public CrmDeviceApi(Uri baseUri, string deviceToken, HttpMessageHandler? handler = null, string? appVersion = null)
		{
		// Redirects are not followed, so a 3xx response is handled as a non-success status and
		// MapError turns it into InvalidResponse. No cookies are kept, so nothing but the headers
		// identifies the device. ConnectTimeout bounds only the connection setup, inside the
		// per-call deadline.
		handler ??= new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10), AllowAutoRedirect = false, UseCookies = false };
		// An infinite client timeout leaves each method's linked deadline as the only timer, which
		// lets Transport tell the app's deadline apart from the caller's cancellation.
		_http = new HttpClient(handler, disposeHandler: true) { BaseAddress = baseUri, Timeout = System.Threading.Timeout.InfiniteTimeSpan };
		// TryAddWithoutValidation keeps the custom "Device" scheme exactly as written.
		_http.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", "Device " + deviceToken);

		string version = appVersion ?? SafeVersion();

		_http.DefaultRequestHeaders.UserAgent.ParseAdd("SELLEZA-Softphone/" + version);
		_http.DefaultRequestHeaders.TryAddWithoutValidation(VersionHeader, version);
		}

	/// <summary>SMS availability for this device.</summary>
	public Task<CrmCall<CrmSmsStatus>> SmsStatusAsync(CancellationToken cancellationToken = default)
		=> GetJsonAsync<CrmSmsStatus>("api/softphone/device/sms/status", cancellationToken);

	/// <summary>
	/// Templates the signed-in operator may send through the device-authenticated CRM path.
	/// </summary>
	public Task<CrmCall<List<CrmSmsTemplate>>> SmsTemplatesAsync(CancellationToken cancellationToken = default)
		=> GetJsonAsync<List<CrmSmsTemplate>>("api/softphone/device/sms/templates", cancellationToken);

	/// <summary>
	/// Sends one batch of SMS through the CRM's send path.
	/// </summary>
	public async Task<CrmCall<CrmSmsSendResult>> SendSmsAsync(
		IReadOnlyList<(string Number, string Name)> recipients,
		string text, string? language, CancellationToken cancellationToken = default)
		{
		// An empty name is sent as null rather than "", and text and language keep their parameter
		// names as JSON keys.
		object body = new
			{
			recipients = recipients.Select(r => new { number = r.Number, name = r.Name.Length > 0 ? r.Name : null }).ToArray(),
			text, language
			};

		return await SendAsync<CrmSmsSendResult>(HttpMethod.Post, "api/softphone/device/sms/send", body, Timeout, cancellationToken).ConfigureAwait(false);
		}

	/// <summary>
	/// Fetches one page of recent calls and unwraps it to the item list, copying every failure
	/// field across unchanged.
	/// </summary>
	public async Task<CrmCall<List<CrmCallItem>>> RecentCallsAsync(int size, CancellationToken cancellationToken = default)
		{
		// size is clamped to 1–100, so 0 asks for 1 and 500 asks for 100.
		CrmCall<CrmCallPage> result = await GetJsonAsync<CrmCallPage>($"api/softphone/device/calls/recent?size={Math.Clamp(size, 1, 100)}", cancellationToken).ConfigureAwait(false);

		// On failure Value is null, so the list is null too.
		return new CrmCall<List<CrmCallItem>>(result.Value?.Items, result.Error, result.Code, result.RetryAfter, result.MinVersion);
		}

	/// <summary>
	/// One call recording, at most 200 MB; the 90 s ceiling keeps a click from hanging the app.
	/// </summary>
	public async Task<CrmCall<byte[]>> RecordingAsync(Guid callId, CancellationToken cancellationToken = default)
		{
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(RecordingTimeout);

		try
			{
			HttpRequestMessage request = new (HttpMethod.Get, "api/softphone/device/recordings/" + callId);

			// Waiting only for headers lets the declared length be checked before any body bytes
			// are buffered.
			HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
			.ConfigureAwait(false);

			using (response)
				{
				if (!response.IsSuccessStatusCode)
					{
					return await FailAsync<byte[]>(response, deadline.Token).ConfigureAwait(false);
					}

				// Without a Content-Length header, as with chunked transfer, declared is null and
				// the check below does not match.
				long? declared = response.Content.Headers.ContentLength;

				// 200L << 20 is 209,715,200 bytes, so a declared 209,715,201 is refused before
				// downloading and reported as Server.
				if (declared is > MaxRecordingBytes)
					{
					return new CrmCall<byte[]>(null, CrmError.Server);
					}

				byte[] bytes = await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false);

				// A chunked response can lie; the body's own length decides.

				return bytes.Length > MaxRecordingBytes
					? new CrmCall<byte[]>(null, CrmError.Server)
					: new CrmCall<byte[]>(bytes);
				}
			}
		catch (Exception ex)
			{
			// Timeouts and TLS or network failures become results. The caller's own cancellation
			// and any other exception are rethrown unchanged.
			if (Transport(ex, cancellationToken) is CrmError transport)
				return new CrmCall<byte[]>(null, transport);

			throw;
			}
		}

	/// <summary>
	/// Finds the CRM call for a local one: the same number by PhoneNumber.Same, with the CRM start
	/// converted to local time and within 180 s, nearest first. For a local start of 10:00:00,
	/// calls at 10:00:30 and 10:02:00 give gaps of 30 and 120, so the first wins. A call at
	/// 10:03:01 (181 s) is dropped, and null comes back when no call qualifies.
	/// </summary>
	public static CrmCallItem? Match(IEnumerable<CrmCallItem> calls, string number, DateTime startedLocal)
		{
		return calls
			.Where(c => PhoneNumber.Same(c.Number, number))
			.Select(c => (Call: c, Gap: Math.Abs((c.StartedAt.ToLocalTime().DateTime - startedLocal).TotalSeconds)))
			.Where(x => x.Gap <= 180)
			.OrderBy(x => x.Gap)
			.Select(x => x.Call)
			.FirstOrDefault();
		}

	private Task<CrmCall<T>> GetJsonAsync<T>(string path, CancellationToken cancellationToken)
		=> SendAsync<T>(HttpMethod.Get, path, null, Timeout, cancellationToken);

	/// <summary>
	/// The shared request path: a deadline linked to the caller's token, optional JSON body,
	/// FailAsync for non-success statuses, and deserialisation into T on success.
	/// </summary>
	private async Task<CrmCall<T>> SendAsync<T>(HttpMethod method, string path, object? body, TimeSpan limit, CancellationToken cancellationToken)
		{
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(limit);

		try
			{
			using HttpRequestMessage request = new (method, path);

			// Only requests with a body get JSON content; GET callers pass null.
			if (body is not null)
				{
				request.Content = JsonContent.Create(body);
				}

			HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
			.ConfigureAwait(false);

			using (response)
				{
				if (!response.IsSuccessStatusCode)
					{
					return await FailAsync<T>(response, deadline.Token).ConfigureAwait(false);
					}

				// A JSON null body yields default(T) with no error.
				T? value = await response.Content.ReadFromJsonAsync<T>(Json, deadline.Token).ConfigureAwait(false);

				return new CrmCall<T>(value);
				}
			}
		catch (Exception ex) when (Transport(ex, cancellationToken) is CrmError transport)
			{
			return new CrmCall<T>(default, transport);
			}
		}

	/// <summary>
	/// Returns null for anything it does not recognise, which lets the exception filter in
	/// SendAsync pass it on.
	/// </summary>
	internal static CrmError? Transport(Exception ex, CancellationToken cancellationToken)
		{
		return ex switch
			{

			// Distinguish the app's own deadline from the caller's cancellation.
			OperationCanceledException when !cancellationToken.IsCancellationRequested => CrmError.Timeout,
			HttpRequestException { HttpRequestError: HttpRequestError.SecureConnectionError } => CrmError.Tls,
			HttpRequestException => CrmError.Network,
			_ => null
			};
		}

	/// <summary>
	/// Builds a failed result from status, body and headers. A body that cannot be read or parsed
	/// only loses code and minVersion.
	/// </summary>
	internal static async Task<CrmCall<T>> FailAsync<T>(HttpResponseMessage response, CancellationToken cancellationToken)
		{
		string? code = null, minVersion = null;

		try
			{
			byte[] body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);

			// Empty bodies and bodies of 16 KB or more are skipped, which leaves code and
			// minVersion null.
			if (body.Length is > 0 and < 16 * 1024)
				{
				using JsonDocument document = JsonDocument.Parse(body);

				if (document.RootElement.ValueKind == JsonValueKind.Object)
					{
					code = document.RootElement.TryGetProperty("code", out JsonElement c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
					minVersion = document.RootElement.TryGetProperty("minVersion", out JsonElement mv) && mv.ValueKind == JsonValueKind.String
						? mv.GetString()
						: null;
					}
				}
			}
		catch (Exception ex) when (ex is JsonException or HttpRequestException)
			{
			// Malformed bodies still get a class and user message.
			}

		// minVersion is kept only as 1–20 ASCII digits and dots, so "2.4.1" passes and
		// "2.4.1-beta" becomes null.
		if (minVersion is not null && !(minVersion.Length is > 0 and <= 20 && minVersion.All(ch => char.IsAsciiDigit(ch) || ch == '.'))) minVersion = null;

		// Only the delta form of Retry-After is read; a date form leaves retryAfter null.
		var retryAfter = response.Headers.RetryAfter?.Delta;
		CrmError error = MapError((int)response.StatusCode, code);

		// minVersion travels only with Outdated (426). Other errors carry null even when the body
		// had a value.
		return new CrmCall<T>(default, error, code, retryAfter, error == CrmError.Outdated ? minVersion : null);
		}

	/// <summary>
	/// Maps the CRM's stable status/code pairs to the app's recovery class.
	/// </summary>
	public static CrmError MapError(int status, string? code) => status switch
		{
		// The device must update; "Pair again" cannot be the fix.

		426 => CrmError.Outdated,

		// Only the CRM's own code marks the device credential as revoked.

		401 when code == "softphone.invalid_device" => CrmError.Revoked,
		401 => CrmError.Server,
		403 => CrmError.NotPermitted,
		404 => CrmError.RecordingNotFound,

		// The message's own `code` decides which one this is.

		409 when code == "sms.not_configured" => CrmError.SmsNotConfigured,
		409 => CrmError.Server,
		429 => CrmError.RateLimited,
		>= 500 => CrmError.Server,
		400 => CrmError.Rejected,
		_ => CrmError.InvalidResponse,
		};

	/// <summary>
	/// Gives construction a version string even when AppInfo.Version throws.
	/// </summary>
	private static string SafeVersion()
		{
		try { return AppInfo.Version; }
		catch (Exception) { return "1.0.0"; }
		}

	/// <summary>
	/// The client owns its handler, so this also disposes a handler passed in by the caller.
	/// </summary>
	public void Dispose() => _http.Dispose();
	}

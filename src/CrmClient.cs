/*
 * Pairs, refreshes and unpairs this device with the CRM over the same device endpoints and headers
 * as CrmDeviceApi. Pairing sends the one-time code and gets the provisioning with its device
 * token; refresh and unpair carry that token. Failures go through CrmDeviceApi.FailAsync, and the
 * pairing and account codes that only these paths return are mapped before MapError's general
 * classes.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Softphone;

/// <summary>The CRM's pairing protocol: one client per request, disposed by the caller.</summary>
public sealed class CrmClient : IDisposable
	{
	private static readonly JsonSerializerOptions Json = new (JsonSerializerDefaults.Web);

	private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

	private readonly HttpClient _http;

	public CrmClient(Uri baseUri, HttpMessageHandler? handler = null)
		{
		handler ??= new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromSeconds(10), AllowAutoRedirect = false, UseCookies = false };
		_http = new HttpClient(handler, disposeHandler: true) { BaseAddress = baseUri, Timeout = System.Threading.Timeout.InfiniteTimeSpan };
		}

	public Task<CrmResult> PairAsync(string code, string deviceName, string appVersion, CancellationToken cancellationToken = default)
		=> SendAsync("api/softphone/device/pair", null, appVersion,
			new { code = CrmEndpoint.NormalizeCode(code), deviceName, appVersion }, cancellationToken);

	public Task<CrmResult> RefreshAsync(string token, string appVersion, CancellationToken cancellationToken = default)
		=> SendAsync("api/softphone/device/refresh", token, appVersion, null, cancellationToken);

	public async Task<CrmError> UnpairAsync(string token, CancellationToken cancellationToken = default)
		=> (await SendAsync("api/softphone/device/unpair", token, null, null, cancellationToken, provisioned: false).ConfigureAwait(false)).Error;

	private async Task<CrmResult> SendAsync(string path, string? token, string? appVersion, object? body, CancellationToken cancellationToken, bool provisioned = true)
		{
		using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		deadline.CancelAfter(Timeout);

		try
			{
			using HttpRequestMessage request = new (HttpMethod.Post, path) { Content = JsonContent.Create(body ?? new { }) };
			if (token is not null)
				{
				request.Headers.TryAddWithoutValidation("Authorization", "Device " + token);
				}

			if (appVersion is not null)
				{
				request.Headers.UserAgent.ParseAdd("SELLEZA-Softphone/" + appVersion);
				request.Headers.TryAddWithoutValidation(CrmDeviceApi.VersionHeader, appVersion);
				}

			using HttpResponseMessage response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
			.ConfigureAwait(false);

			if (!response.IsSuccessStatusCode)
				{
				CrmCall<CrmProvisioning> failed = await CrmDeviceApi.FailAsync<CrmProvisioning>(response, deadline.Token).ConfigureAwait(false);
				return CrmResult.Fail(MapError(failed.Code) ?? failed.Error, failed.RetryAfter, failed.MinVersion);
				}

			// Unpair answers with no provisioning; its success is the status alone.
			if (!provisioned)
				{
				return CrmResult.Fail(CrmError.None);
				}

			// Pairing must hand out the device token; a refresh already holds one.
			CrmProvisioning? provisioning = await response.Content.ReadFromJsonAsync<CrmProvisioning>(Json, deadline.Token).ConfigureAwait(false);
			return provisioning is null || token is null && string.IsNullOrEmpty(provisioning.DeviceToken)
				? CrmResult.Fail(CrmError.InvalidResponse)
				: CrmResult.Success(provisioning);
			}
		catch (Exception ex) when (CrmDeviceApi.Transport(ex, cancellationToken) is CrmError transport)
			{
			return CrmResult.Fail(transport);
			}
		catch (JsonException)
			{
			return CrmResult.Fail(CrmError.InvalidResponse);
			}
		}

	/// <summary>The pairing and account codes; anything else is left to CrmDeviceApi.MapError.</summary>
	private static CrmError? MapError(string? code) => code switch
		{
		"softphone.invalid_code" => CrmError.InvalidCode,
		"softphone.no_extension" => CrmError.NoExtension,
		"softphone.pbx_not_configured" => CrmError.PbxNotConfigured,
		"softphone.account_disabled" => CrmError.AccountDisabled,
		"softphone.tenant_suspended" => CrmError.TenantSuspended,
		"softphone.device_limit" => CrmError.DeviceLimit,
		"softphone.policy_denied" => CrmError.PolicyDenied,
		"softphone.web_desktop_exclusive" => CrmError.WebDesktopExclusive,
		_ => null,
		};

	public void Dispose() => _http.Dispose();
	}

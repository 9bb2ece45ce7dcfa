using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Softphone;

/// <summary>
/// Client for the PBX's JSON CallAPI: GET with
/// "https://host/?username=X&password=Y&action=Z&...".
/// </summary>
public static class PbxApi
{
	/// <summary>
	/// Result of an API call.
	/// </summary>
	public sealed record Response(bool Ok, string Message, JsonArray Data, string ErrorId = "");

	/// <summary>
	/// Extension as "users" lists it: number, name and online state in one go.
	/// </summary>
	public sealed record Extension(string Number, string Name, bool Online);

	private static readonly HttpClient Http = NewClient(TimeSpan.FromSeconds(15));

	/// <summary>
	/// A client that follows no redirects and keeps no cookies.
	/// </summary>
	internal static HttpClient NewClient(TimeSpan timeout)
	{
		var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };

		return new HttpClient(handler) { Timeout = timeout };
	}

	/// <summary>
	/// The PBX web address, scheme optional.
	/// </summary>
	public static string? BaseUrl(PbxApiSettings settings)
	{
		// The password leaves this machine only towards the PBX itself;
		// anything else is refused instead of trusting what the settings
		// file happens to say.
		var url = settings.Url.Trim().TrimEnd('/');
		if (!url.Contains("://", StringComparison.Ordinal))
		{
			url = "https://" + url;
		}

		if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
			|| (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
			|| uri.UserInfo.Length > 0 || uri.Query.Length > 0)
		{
			return null;
		}

		var hosts = Storage.LoadAccounts().Accounts
			.SelectMany(a => new[] { a.Server, a.Proxy, a.Domain })
			.Where(h => h.Length > 0)
			.Select(h => SipPhone.SplitHostPort(h, 5060).Host);
		if (!hosts.Any(h => h.Equals(uri.Host, StringComparison.OrdinalIgnoreCase)))
		{
			Log.Write("Santral API adresi reddedildi (hesaptaki santral sunucusu değil): " + uri.Host);

			return null;
		}

		return url;
	}

	/// <summary>
	/// Success may come as true, a non-zero number, "1" or "true"; anything else is no.
	/// </summary>
	public static bool IsTrue(JsonNode? node)
	{
		if (node is JsonValue value)
		{
			if (value.TryGetValue<bool>(out var b) && b)
			{
				return true;
			}

			if (value.TryGetValue<int>(out var i) && i != 0)
			{
				return true;
			}

			return value.TryGetValue<string>(out var s)
				&& (s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase));
		}

		return false;
	}

	/// <summary>
	/// The stored API password; empty if none is stored or it cannot be
	/// read, e.g. because it was saved on another machine.
	/// </summary>
	public static string Password(PbxApiSettings settings)
	{
		try
		{
			return settings.ProtectedPassword.Length > 0
				? Storage.Unprotect(settings.ProtectedPassword) : "";
		}
		catch (Exception)
		{
			return "";
		}
	}

	/// <summary>
	/// Calls an API action; credentials, action and parameters go escaped
	/// into the query string.
	/// </summary>
	public static async Task<Response> Call(PbxApiSettings settings, string password,
		string action, params (string Key, string Value)[] parameters)
	{
		var baseUrl = BaseUrl(settings);
		if (baseUrl is null)
		{
			return new Response(false, Loc.T("Santral API adresi, hesaptaki santral sunucusuyla aynı olmalı."), [], "");
		}
		var query = new (string Key, string Value)[] { ("username", settings.User), ("password", password), ("action", action) }
			.Concat(parameters)
			.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value));

		try
		{
			var node = JsonNode.Parse(await Http.GetStringAsync(baseUrl + "/?" + string.Join("&", query)));
			var item = (node as JsonArray)?.FirstOrDefault() ?? node;
			if (item is not JsonObject o)
			{
				return new Response(false, Loc.T("Santral beklenmeyen bir yanıt döndü."), [], "");
			}

			if (!IsTrue(o["success"]))
			{
				var id = o["id"]?.ToString() ?? "";

				var text = o["text"]?.ToString() ?? Loc.T("Santral isteği reddetti.");

				Log.Write($"Santral API {action}: {id} {text}");

				return new Response(false,
					id == "001" ? Loc.T("Santral API kullanıcı adı veya şifresi hatalı.") : text,
					[], id);
			}

			return new Response(true, "", o["data"] as JsonArray ?? []);
		}
		catch (Exception e) when (e is HttpRequestException or TaskCanceledException
			or System.Text.Json.JsonException or UriFormatException or InvalidOperationException)
		{
			Log.Write("Santral API'ye ulaşılamadı (" + action + "): " + e.Message);

			return new Response(false, Loc.T("Santral API'sine ulaşılamadı. Site adresini denetleyin."), [], "");
		}
	}

	/// <summary>
	/// The extension list; online comes from the server's "regstatus".
	/// </summary>
	public static async Task<(Response, List<Extension>)> Users(PbxApiSettings settings)
	{
		var response = await Call(settings, Password(settings), "users");

		var extensions = response.Data.OfType<JsonObject>()
			.Select(u => new Extension(
				u["username"]?.ToString() ?? "",
				u["name"]?.ToString() ?? "",
				(u["regstatus"]?.ToString() ?? "").StartsWith("OK", StringComparison.OrdinalIgnoreCase)))
			.Where(u => u.Number.Length > 0)
			.ToList();

		return (response, extensions);
	}

	/// <summary>
	/// The caller number of the latest outgoing call from this extension
	/// within the last 30 days, as the PBX's call records show it.
	/// </summary>
	public static async Task<string?> OutboundNumber(PbxApiSettings settings, string sipUser)
	{
		var now = DateTime.Now;
		var response = await Call(settings, Password(settings), "cdr",
			("date1", now.AddDays(-30).ToString("ddMMyyyyHHmm", System.Globalization.CultureInfo.InvariantCulture)),
			("date2", now.ToString("ddMMyyyyHHmm", System.Globalization.CultureInfo.InvariantCulture)));

		// The record with the highest id is taken as the latest one.
		var number = response.Data.OfType<JsonObject>()
			.Where(r => r["calltype"]?.ToString() == "outgoing"
				&& (r["chanid"]?.ToString() ?? "").Contains("/" + sipUser + "-", StringComparison.Ordinal))
			.OrderByDescending(r => long.TryParse(r["id"]?.ToString(), out var id) ? id : 0L)
			.Select(r => new string((r["src"]?.ToString() ?? "").Where(char.IsDigit).ToArray()))
			.FirstOrDefault(n => n.Length >= 10);

		// A number written as "90" plus the ten-digit national number is
		// returned in national form.
		return number is { Length: 12 } && number.StartsWith("90")
			? "0" + number[2..] : number;
	}

	/// <summary>
	/// The server's company directory merged with the local one by the
	/// caller; entries carry every number variety the directory stores.
	/// </summary>
	public static async Task<(Response, List<Contact>)> Directory(PbxApiSettings settings)
	{
		var response = await Call(settings, Password(settings), "directory");

		var contacts = new List<Contact>();
		foreach (var item in response.Data.OfType<JsonObject>())
		{
			var name = First(item, "name", "fullname", "adsoyad", "ad", "title", "company", "firma", "description");
			var surname = First(item, "surname", "lastname", "soyad");
			if (surname.Length > 0 && !name.Contains(surname))
			{
				name = (name + " " + surname).Trim();
			}

			foreach (var number in Numbers(item))
			{
				contacts.Add(new Contact { Name = name.Length > 0 ? name : number, Number = number });
			}
		}

		return (response, contacts);
	}

	private static string First(JsonObject item, params string[] keys)
	{
		// Fields are tried in the order of keys, not in the order the JSON lists them.
		foreach (var (key, node) in item.OrderBy(p => Array.FindIndex(keys, k => k.Equals(p.Key, StringComparison.OrdinalIgnoreCase))))
		{
			if (keys.Contains(key, StringComparer.OrdinalIgnoreCase)
				&& (node?.ToString().Trim() is { Length: > 0 } value))
			{
				return value;
			}
		}

		return "";
	}

	private static IEnumerable<string> Numbers(JsonObject item)
	{
		return item.Where(p => p.Key.Contains("number", StringComparison.OrdinalIgnoreCase)
				|| p.Key.Contains("phone", StringComparison.OrdinalIgnoreCase)
				|| p.Key.Contains("tel", StringComparison.OrdinalIgnoreCase)
				|| p.Key.Contains("gsm", StringComparison.OrdinalIgnoreCase)
				|| p.Key.Contains("mobile", StringComparison.OrdinalIgnoreCase)
				|| p.Key.Contains("numara", StringComparison.OrdinalIgnoreCase))
			.Select(p => p.Value?.ToString().Trim() ?? "")
			.Where(n => n.Count(char.IsDigit) >= 3)
			.Distinct();
	}
}

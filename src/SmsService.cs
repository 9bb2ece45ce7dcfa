/*
 * Wraps an SMS provider's HTTP API to send messages, list sender titles and read the remaining
 * credit, and adds helpers that normalise numbers, fill templates and count message parts. Send,
 * Senders and Credit each build their request and pass it to Call. Call checks the API address,
 * adds Basic credentials and sends through one shared client. It turns an error object, a
 * non-success status or a network failure into a failed Result. On success it gives the response's
 * "data" node to a callback supplied by each endpoint, which builds the message and can fill
 * values captured by the caller. Fill, Parts and Variables work only on text and make no HTTP
 * calls.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Softphone;

/// <summary>
/// Telsam SMS API: POST /sms/create, /sms/list-sender, GET /user/credit.
/// </summary>
public static class SmsService
{
    /// <summary>
    /// One client is shared by every call; when the 20-second timeout runs out, a
    /// TaskCanceledException is raised, which Call turns into a failed Result.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// When Ok is false, Message holds a reason the user can read; when Ok is true, it holds the
    /// text returned by the endpoint's success callback.
    /// </summary>
    public sealed record Result(bool Ok, string Message);

    /// <summary>Telefon numarasından API'nin istediği 905XXXXXXXXX biçimini üretir; geçersizse null.</summary>
    public static string? ToApiNumber(string input)
    {
        // Example: "0532 123 45 67" gives "05321234567", which is 11 digits with a leading 0 and
        // becomes "905321234567"; "+90 532 123 45 67" is already 12 digits and is kept;
        // "5321234567" gets "90" prepended.
        string d = new(input.Where(char.IsDigit).ToArray());
        if (d.StartsWith("00")) d = d[2..];
        if (d.Length == 11 && d[0] == '0') d = "90" + d[1..];
        else if (d.Length == 10 && d[0] != '0') d = "90" + d;
        // Anything still shorter than 11 digits is rejected, but longer digit strings pass
        // unchanged.
        return d.Length >= 11 ? d : null;
    }

    /// <summary>
    /// The title is only a local timestamp label, and every send is marked non-commercial.
    /// </summary>
    public static Task<Result> Send(SmsSettings settings, string password, string number, string text)
    {
        var body = new JsonObject
        {
            ["type"] = 1,
            ["sendingType"] = 0,
            ["title"] = "Softphone " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            ["content"] = text,
            ["number"] = number,
            ["encoding"] = settings.Encoding,
            ["sender"] = settings.Sender,
            ["commercial"] = false
        };
        // The success message names the package id only when the response data contains pkgID.
        return Call(settings, password, HttpMethod.Post, "/sms/create", body,
            data => data?["pkgID"]?.ToString() is { } id
                ? Loc.F("SMS gönderildi (paket {0})", id)
                : Loc.T("SMS gönderildi"));
    }

    /// <summary>
    /// Only the first page of up to 100 senders is requested, so any further titles are not
    /// returned.
    /// </summary>
    public static async Task<(Result Result, List<string> Senders)> Senders(SmsSettings settings, string password)
    {
        var list = new List<string>();
        var r = await Call(settings, password, HttpMethod.Post, "/sms/list-sender",
            new JsonObject { ["pageIndex"] = 0, ["pageSize"] = 100 },
            data =>
            {
                // A missing list gives no titles. Entries with an empty title are skipped. An
                // entry is also skipped when its status is an integer other than 1; an entry with
                // a missing or non-integer status is kept.
                foreach (var s in data?["list"]?.AsArray() ?? new JsonArray())
                {
                    string? title = s?["title"]?.ToString();
                    if (title is not { Length: > 0 })
                        continue;
                    if (s?["status"] is JsonValue v && v.TryGetValue<int>(out int st) && st != 1)
                        continue;
                    list.Add(title);
                }
                // On success the Result message is empty, because the list itself is the useful
                // output.
                return "";
            });
        return (r, list);
    }

    public static async Task<(Result Result, string? Credit)> Credit(SmsSettings settings, string password)
    {
        string? credit = null;
        var r = await Call(settings, password, HttpMethod.Get, "/user/credit", null,
            d => Loc.F("Bağlantı başarılı. Kalan kredi: {0}", (credit = d?["credit"]?.ToString()) ?? "?"));
        return (r, credit);
    }

    private static async Task<Result> Call(SmsSettings settings, string password, HttpMethod method, string path,
        JsonObject? body, Func<JsonNode?, string> onSuccess)
    {
        // This check runs before the credentials are encoded, so an address that is not allowed
        // never receives the Basic header.
        if (!IsAllowedApiUrl(settings.ApiUrl))
        {
            Log.Write("SMS API adresi reddedildi: " + settings.ApiUrl);
            return new Result(false, Loc.T("SMS API adresi yalnızca https://….telsam.com.tr olabilir."));
        }
        try
        {
            using var request = new HttpRequestMessage(method, settings.ApiUrl.TrimEnd('/') + path);
            string pair = settings.User + ":" + password;
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(pair)));
            if (body is not null)
                request.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using HttpResponseMessage response = await Http.SendAsync(request);
            string content = await response.Content.ReadAsStringAsync();

            JsonNode? root = null;
            // A body that is not JSON leaves root null, which falls through to the HTTP-status
            // failure below.
            try { root = JsonNode.Parse(content); } catch (JsonException) { }
            // An "err" object wins over the HTTP status, so it is reported even on a 2xx response.
            if (root?["err"] is JsonObject err)
            {
                string code = err["code"]?.ToString() ?? "";
                string message = err["message"]?.ToString() ?? "";
                Log.Write($"SMS API hatası {path}: {code} {message}");
                return new Result(false, Describe(code, message));
            }
            // Success needs both a 2xx status and a body that parses as JSON.
            if (!response.IsSuccessStatusCode || root is null)
            {
                Log.Write($"SMS API {path}: HTTP {(int)response.StatusCode} {content}");
                return new Result(false, Loc.F("SMS sunucusu hata döndü (HTTP {0})", (int)response.StatusCode));
            }
            return new Result(true, onSuccess(root["data"]));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or UriFormatException or InvalidOperationException)
        {
            // Only these exception types become a failed Result; any other exception reaches the
            // caller.
            Log.Write($"SMS API'ye ulaşılamadı {path}: {e.Message}");
            return new Result(false, Loc.T("SMS sunucusuna ulaşılamadı. API adresini ve internet bağlantısını denetleyin."));
        }
    }

    /// <summary>Basic kimlik yalnızca resmî Telsam adresine ya da (http de olabilir) bu bilgisayara;
    /// keyfi URL girilirse istek gitmez.</summary>
    public static bool IsAllowedApiUrl(string url)
        => Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
           && (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback && u.Scheme == Uri.UriSchemeHttp)
           && (u.IsLoopback || u.Host.Equals("telsam.com.tr", StringComparison.OrdinalIgnoreCase)
               || u.Host.EndsWith(".telsam.com.tr", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unknown codes fall back to the provider's own message, or to the bare code when that message
    /// is empty.
    /// </summary>
    private static string Describe(string code, string message) => code switch
    {
        "ERR_UNAUTHORIZED_REQUEST" => Loc.T("Kullanıcı adı/parola hatalı, IP kısıtı var veya API yetkisi yok."),
        "ERR_USER_NOT_AUTHORIZED" => Loc.T("Bu işlem için yetkiniz yok."),
        "ERR_INVALID_SMS_SENDER" => Loc.T("SMS başlığı geçersiz. Ayarlardan onaylı bir başlık seçin."),
        "ERR_EMPTY_SMS_PACKAGE" => Loc.T("Numara geçersiz, kara listede veya İYS onayı yok."),
        "ERR_USER_CREDIT_REQUIRED" or "ERR_PARENT_USER_CREDIT_REQUIRED" => Loc.T("SMS krediniz yetersiz."),
        "ERR_SMS_PKG_DUPLICATION" => Loc.T("Bu numaraya son 30 dakikada aynı SMS gönderilmiş."),
        "ERR_CONCURRENT_REQUEST_LIMIT" => Loc.T("Çok fazla eşzamanlı istek; biraz sonra yeniden deneyin."),
        "ERR_SYSTEM_MAINTENANCE" => Loc.T("SMS sistemi bakımda; daha sonra yeniden deneyin."),
        _ => message.Length > 0 ? message : code
    };

    /// <summary>
    /// These are the placeholders that Fill replaces, matched without regard to case.
    /// </summary>
    public static readonly string[] Variables = ["{ad}", "{numara}", "{tarih}", "{saat}", "{dahili}"];

    /// <summary>Şablondaki değişkenleri girilen kişi ve çağrı zamanı bilgisiyle doldurur.</summary>
    public static string Fill(string template, string name, string number, string extension)
    {
        // The clock is read once, so {tarih} and {saat} come from the same moment.
        DateTime now = DateTime.Now;
        string text = template
            .Replace("{ad}", name, StringComparison.OrdinalIgnoreCase)
            .Replace("{numara}", number, StringComparison.OrdinalIgnoreCase)
            .Replace("{tarih}", now.ToString("dd.MM.yyyy"), StringComparison.OrdinalIgnoreCase)
            .Replace("{saat}", now.ToString("HH:mm"), StringComparison.OrdinalIgnoreCase)
            .Replace("{dahili}", extension, StringComparison.OrdinalIgnoreCase);
        // Boş değişkenlerden arta kalan çift boşluk ve noktalama düzeni
        text = System.Text.RegularExpressions.Regex.Replace(text, @"[ \t]{2,}", " ");
        // Example: with an empty name, "Merhaba {ad} , " becomes "Merhaba  , ", then "Merhaba , ",
        // then "Merhaba, ", and after trimming "Merhaba,".
        return System.Text.RegularExpressions.Regex.Replace(text, @" +([,.;:!?])", "$1").Trim();
    }

    /// <summary>Metnin kodlamaya göre kaç ileti parçası tutacağını hesaplar.</summary>
    public static int Parts(string text, int encoding)
    {
        (int single, int multi) = encoding switch
        {
            2 => (66, 65),    // Unicode
            0 => (155, 152),  // GSM
            _ => (150, 148)   // Türkçe
        };
        // Length counts UTF-16 characters. Example: 156 GSM characters are more than 155, so
        // ceil(156/152) gives 2 parts; 130 Unicode characters give ceil(130/65) = 2 parts; empty
        // text gives 0.
        return text.Length == 0 ? 0 : text.Length <= single ? 1 : (int)Math.Ceiling(text.Length / (double)multi);
    }
}

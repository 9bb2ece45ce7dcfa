/*
 * STAND-IN for the SMS provider's HTTP API: Basic auth, POST /sms/create, POST /sms/list-sender and
 * GET /user/credit, answering {data: ...} or {err: {code, message}}. Each created message costs its
 * parts in credit; a number that is not a mobile number, an unapproved sender or too little credit
 * is refused with the provider's error code.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public sealed class Sms : IStandIn
{
	public sealed record Message(int PackageId, string Number, string Sender, string Content, int Parts);

	private readonly object _gate = new();
	private int _lastPackage = 1000;

	public string User { get; set; } = "demo";
	public string Password { get; set; } = "secret";
	public int Credit { get; set; } = 100;
	public List<(string Title, int Status)> Senders { get; } = [("ORNEKLTD", 1), ("ESKIBASLIK", 0)];
	public List<Message> Sent { get; } = [];

	public string Commands => "credit <n> | sent";

	public string Command(string line)
	{
		if (line.StartsWith("credit ") && int.TryParse(line[7..], out var credit)) Credit = credit;
		else if (line == "sent") lock (_gate) return string.Join(Environment.NewLine, Sent);
		return $"credit: {Credit}";
	}

	/// <summary>A Turkish mobile number as 905XXXXXXXXX, or null.</summary>
	public static string? Mobile(string number)
	{
		var digits = new string(number.Where(char.IsAsciiDigit).ToArray());
		if (digits.StartsWith("90") && digits.Length == 12) digits = digits[2..];
		else if (digits.StartsWith('0') && digits.Length == 11) digits = digits[1..];
		return digits.Length == 10 && digits[0] == '5' ? "90" + digits : null;
	}

	public void Map(WebApplication app)
	{
		app.MapPost("/sms/create", (HttpContext http, JsonObject body) => Authorized(http) ?? Create(body));
		app.MapPost("/sms/list-sender", (HttpContext http) => Authorized(http) ??
			Data(new { list = Senders.Select(s => new { title = s.Title, status = s.Status }) }));
		app.MapGet("/user/credit", (HttpContext http) => Authorized(http) ?? Data(new { credit = Credit }));
	}

	private IResult Create(JsonObject body)
	{
		var number = Mobile(body["number"]?.ToString() ?? "");
		var sender = body["sender"]?.ToString() ?? "";
		var content = body["content"]?.ToString() ?? "";
		var parts = Parts(content, (int?)body["encoding"] ?? 0);
		lock (_gate)
		{
			if (!Senders.Contains((sender, 1))) return Error(200, "ERR_INVALID_SMS_SENDER", "Sender is not approved");
			if (number is null || parts == 0) return Error(200, "ERR_EMPTY_SMS_PACKAGE", "No valid number in the package");
			if (Credit < parts) return Error(200, "ERR_USER_CREDIT_REQUIRED", "Not enough credit");
			Credit -= parts;
			Sent.Add(new Message(++_lastPackage, number, sender, content, parts));
			return Data(new { pkgID = _lastPackage });
		}
	}

	/// <summary>Message parts by encoding: 0 GSM, 1 Turkish single shift, 2 Unicode.</summary>
	private static int Parts(string text, int encoding)
	{
		var (single, multi) = encoding switch { 2 => (70, 67), 1 => (155, 149), _ => (160, 153) };
		return text.Length == 0 ? 0 : text.Length <= single ? 1 : (text.Length + multi - 1) / multi;
	}

	private IResult? Authorized(HttpContext http)
	{
		var header = http.Request.Headers.Authorization.ToString();
		var expected = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(User + ":" + Password));
		return header == expected ? null : Error(401, "ERR_UNAUTHORIZED_REQUEST", "Unauthorized");
	}

	private static IResult Data(object data) => Results.Json(new { data });

	private static IResult Error(int status, string code, string message) =>
		Results.Json(new { err = new { code, message } }, statusCode: status);
}

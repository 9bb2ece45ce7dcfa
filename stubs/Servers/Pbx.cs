/*
 * STAND-IN for the PBX's JSON call API: GET /?username=&password=&action= answering
 * {success, id, text, data}. It checks the API user and password (id 001 otherwise), lists its
 * extensions with their registration state, its call records by date range, its company directory
 * (id 010 when empty), and hands out a recorded call as GSM 06.10 frames.
 */
using System.Globalization;

namespace StandIns;

public sealed class Pbx : IStandIn
{
	public sealed record Cdr(long Id, DateTime CallDate, string Src, string Dst, int Duration, string CallType, string ChanId, short[]? Recording);

	private readonly object _gate = new();

	public string User { get; set; } = "api";
	public string Password { get; set; } = "secret";
	/// <summary>The trunk number that outgoing calls show, as the call records' src.</summary>
	public string OutboundCallerId { get; set; } = "902124440000";
	public Dictionary<string, (string Name, bool Online)> Users { get; } = new()
	{
		["101"] = ("Ayşe Yılmaz", true),
		["102"] = ("Mehmet Demir", false),
		["103"] = ("Operatör", true),
	};
	public List<Dictionary<string, string>> Directory { get; } =
	[
		new() { ["name"] = "Acme", ["surname"] = "Muhasebe", ["number"] = "02125550000", ["mobile"] = "05321112233" },
		new() { ["fullname"] = "Kargo Destek", ["phone"] = "4440000" },
	];
	public List<Cdr> Calls { get; } = [];

	public string Commands => "call <extension> <number> [seconds] | online <extension> on|off | clear-directory";

	/// <summary>Records an outgoing call from the extension that ended now, with its recording.</summary>
	public Cdr AddCall(string extension, string number, int seconds, DateTime? started = null)
	{
		lock (_gate)
		{
			var cdr = new Cdr(Calls.Count + 1, started ?? DateTime.Now.AddSeconds(-seconds), OutboundCallerId, number, seconds, "outgoing",
				$"SIP/{extension}-{Calls.Count + 1:x8}", Audio.Recording(Math.Max(1, seconds)));
			Calls.Add(cdr);
			return cdr;
		}
	}

	public string Command(string line)
	{
		var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		switch (words.FirstOrDefault())
		{
			case "call" when words.Length >= 3:
				return "cdr " + AddCall(words[1], words[2], words.Length > 3 ? int.Parse(words[3]) : 10).Id;
			case "online" when words.Length == 3 && Users.TryGetValue(words[1], out var user):
				Users[words[1]] = (user.Name, words[2] == "on");
				return $"{words[1]} online: {words[2]}";
			case "clear-directory":
				Directory.Clear();
				return "directory cleared";
			default:
				return Commands;
		}
	}

	public void Map(WebApplication app) => app.MapGet("/", (string? username, string? password, string? action, string? date1, string? date2, string? id) =>
	{
		if (username != User || password != Password) return Fail("001", "Invalid username or password");
		lock (_gate)
			return action switch
			{
				"users" => Ok(Users.Select(u => new { username = u.Key, name = u.Value.Name, regstatus = u.Value.Online ? "OK (12 ms)" : "UNREACHABLE" })),
				"cdr" => Ok(Calls.Where(c => c.CallDate >= Date(date1) && c.CallDate <= Date(date2)).Select(c => new
				{
					id = c.Id.ToString(), calldate = c.CallDate.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
					src = c.Src, dst = c.Dst, duration = c.Duration.ToString(), calltype = c.CallType, chanid = c.ChanId,
					record = c.Recording != null ? "1" : "0",
				})),
				"directory" => Directory.Count == 0 ? Fail("010", "No records found") : Ok(Directory),
				"record" => Calls.FirstOrDefault(c => c.Id.ToString() == id)?.Recording is { } pcm
					? Results.Bytes(Audio.Gsm(pcm), "audio/x-gsm")
					: Fail("011", "Recording not found"),
				_ => Fail("002", "Unknown action"),
			};
	});

	private static DateTime Date(string? value) =>
		DateTime.TryParseExact(value, "ddMMyyyyHHmm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : DateTime.MinValue;

	private static IResult Ok(object data) => Results.Json(new { success = true, data });

	private static IResult Fail(string id, string text) => Results.Json(new { success = false, id, text });
}

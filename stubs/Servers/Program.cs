/*
 * STAND-IN servers for the CRM, the PBX API and the SMS provider, which the app talks to over HTTP
 * and which cannot be had here. Each listens on 127.0.0.1 and keeps its state in memory:
 *   dotnet run --project stubs/Servers -- crm 7443
 *   dotnet run --project stubs/Servers -- pbx 8088
 *   dotnet run --project stubs/Servers -- sms 9588
 * Lines typed into the console change the state as the real server's web panel would (see Commands).
 */
using StandIns;

var kind = args.ElementAtOrDefault(0) ?? "";
var port = int.TryParse(args.ElementAtOrDefault(1), out var p) ? p : 0;
IStandIn standIn = kind switch
{
	"crm" => new Crm(),
	"pbx" => new Pbx(),
	"sms" => new Sms(),
	_ => throw new ArgumentException("usage: crm|pbx|sms [port]"),
};
var app = await StandIn.Start(standIn, port);
Console.WriteLine($"{kind} stand-in listening on {app.Urls.First()}; commands: {standIn.Commands}");
if (standIn is Crm crm) Console.WriteLine("pairing code: " + crm.IssueCode());
while (Console.ReadLine() is { } line) Console.WriteLine(standIn.Command(line.Trim()));

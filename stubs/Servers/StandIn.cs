namespace StandIns;

/// <summary>A stand-in server: its routes, and the console commands that change its state.</summary>
public interface IStandIn
{
	string Commands { get; }
	void Map(WebApplication app);
	string Command(string line);
}

public static class StandIn
{
	/// <summary>Starts the stand-in on 127.0.0.1; port 0 takes a free port, read back from Urls.</summary>
	public static async Task<WebApplication> Start(IStandIn standIn, int port = 0)
	{
		var builder = WebApplication.CreateSlimBuilder();
		builder.Logging.ClearProviders();
		builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
		var app = builder.Build();
		standIn.Map(app);
		await app.StartAsync();
		return app;
	}
}

using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using StandIns;

namespace Softphone.Tests;

static class Setup
{
	/// <summary>Storage reads its folder once, so every test runs against one temporary data folder.</summary>
	[ModuleInitializer]
	internal static void DataFolder() =>
		Environment.SetEnvironmentVariable("SELLEZA_DATA_DIR", Directory.CreateTempSubdirectory("softphone-tests").FullName);

	internal static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
}

/// <summary>Starts a stand-in server before each test and stops it after.</summary>
public abstract class StandInTests<T> : IAsyncLifetime where T : IStandIn, new()
{
	private WebApplication _app = null!;

	protected T Server { get; } = new();

	protected string Url => _app.Urls.First();

	public virtual async Task InitializeAsync() => _app = await StandIn.Start(Server);

	public async Task DisposeAsync() => await _app.DisposeAsync();
}

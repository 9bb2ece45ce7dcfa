using System.Runtime.CompilerServices;

namespace Softphone.Tests;

static class Setup
{
	/// <summary>Storage reads its folder once, so every test runs against one temporary data folder.</summary>
	[ModuleInitializer]
	internal static void DataFolder() =>
		Environment.SetEnvironmentVariable("SELLEZA_DATA_DIR", Directory.CreateTempSubdirectory("softphone-tests").FullName);

	internal static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
}

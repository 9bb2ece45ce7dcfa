// Test-only stand-in for the WPF App, which cannot be built for Linux: Program.cs is compiled here
// for its link parsing and its hand-over to a running copy, and the test never lets Main reach
// this class.
namespace Softphone;

public sealed class App
{
	public void InitializeComponent() => throw new PlatformNotSupportedException();

	public int Run() => throw new PlatformNotSupportedException();
}

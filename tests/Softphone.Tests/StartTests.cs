/*
 * Covers startup work that runs without WPF: turning links into numbers, passing a link to a copy
 * that is already running, Storage's defaults and saved data, pruning the call history, and
 * AdminLockout's delays. These tests share the "Data folder" collection with the others that use
 * Storage. LanguageTests sits in its own collection with parallel runs turned off, because Loc is
 * global to the process.
 */
namespace Softphone.Tests;

/// <summary>What the program's start does without WPF: links, the hand-over to a running copy, the data files, the admin lock.</summary>
[Collection("Data folder")]
public class StartTests
{
	[Fact]
	public async Task SecondCopyHandsItsLinkToTheRunningOne()
	{
		var received = new TaskCompletionSource<string>();
		// The listener is set up first, so the second copy's command has somewhere to arrive.
		Program.ListenForCommands(command => received.TrySetResult(command));
		// The running copy holds the single-instance mutex.
		using var running = new Mutex(true, "DevExpress.Softphone." + Environment.UserName, out _);

		// With the mutex held, Main passes the link to the listener and returns before it reaches
		// App, whose Run would throw here.
		Program.Main(["tel:+90%20532%20111%2022%2033"]);

		var command = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
		Assert.Equal("tel:+90%20532%20111%2022%2033", command);
		// The %20 spaces are dropped and +90 becomes a leading 0.
		Assert.Equal("05321112233", Program.NumberFromLink(command));
	}

	[Fact]
	public void LinksOfEachSchemeGiveTheNumber()
	{
		// The scheme is matched without regard to case, and the host and parameters after the
		// number are dropped.
		Assert.Equal("105", Program.NumberFromLink("SIP:105@pbx.example;transport=udp"));
		Assert.Equal("05321112233", Program.NumberFromLink("callto://0532-111-22-33"));
		Assert.Null(Program.NumberFromLink("https://example.com"));
		// Another scheme, or tel: with nothing after it, gives null rather than an empty number.
		Assert.Null(Program.NumberFromLink("tel:"));
	}

	[Fact]
	public void FirstRunStartsFromDefaultsAndSavedDataComesBack()
	{
		var settings = Storage.LoadSettings();
		Assert.Equal(("koyu", false), (settings.Theme, settings.AutoAnswer));
		Assert.Empty(Storage.LoadContacts());

		settings.AutoAnswer = true;
		settings.Codecs = ["PCMU"];
		Storage.SaveSettings(settings);
		Storage.SaveContacts([new Contact { Name = "Ali", Number = "05321112233" }]);

		Assert.Equal((true, "PCMU"), (Storage.LoadSettings().AutoAnswer, Storage.LoadSettings().Codecs.Single()));
		Assert.Equal("Ali", Storage.LoadContacts().Single().Name);
	}

	[Fact]
	public void CallHistoryKeepsOnlyNewUnsavedNumbersPastFiveHundred()
	{
		// 700 records over 600 distinct numbers 05320000000 to 05320000599; records 600 to 699
		// repeat the first hundred.
		var calls = Enumerable.Range(0, 700).Select(i => new CallRecord { Number = $"0532{i % 600:D7}" }).ToList();

		Storage.SaveCalls(calls, number => number == "05320000550");

		// 500 kept, then 501..599 less the saved contact; 600..699 repeat numbers already kept.
		Assert.Equal(599, calls.Count);
		// The saved file reloads with the same 599 records.
		Assert.Equal(599, Storage.LoadCalls().Count);
	}

	[Fact]
	public void AdminCodeLocksOutWithGrowingDelaysAndTamperingLocksFully()
	{
		AdminLockout.Reset();
		var now = new DateTime(2026, 12, 25, 12, 0, 0, DateTimeKind.Utc);
		// Every failure before the last free attempt leaves no lock (MinValue).
		for (int i = 1; i < AdminLockout.FreeAttempts; i++)
			Assert.Equal(DateTime.MinValue, AdminLockout.RegisterFailure(now).LockedUntilUtc);

		Assert.Equal(now.AddSeconds(30), AdminLockout.RegisterFailure(now).LockedUntilUtc);
		// The next failure locks for 30 seconds and the one after for 60; at 20 failures the delay
		// is 15 minutes.
		Assert.Equal(now.AddSeconds(60), AdminLockout.RegisterFailure(now).LockedUntilUtc);
		Assert.Equal(TimeSpan.FromMinutes(15), AdminLockout.Backoff(20));
		// FreeAttempts − 1 + 2 failures make 6, so FreeAttempts is 5 here.
		Assert.Equal(6, AdminLockout.Load().Failures);

		File.WriteAllText(AdminLockout.PathProvider(), "edited by hand");
		// A file that cannot be read back is treated as FreeAttempts failures with a lock of more
		// than 14 minutes.
		var tampered = AdminLockout.Load();
		Assert.Equal(AdminLockout.FreeAttempts, tampered.Failures);
		Assert.True(tampered.LockedUntilUtc > DateTime.UtcNow.AddMinutes(14));
		AdminLockout.Reset();
		Assert.Equal(0, AdminLockout.Load().Failures);
	}
}

/// <summary>
/// Turning parallelization off keeps other tests from running while Loc is switched to English.
/// </summary>
[CollectionDefinition("Language", DisableParallelization = true)]
public class LanguageCollection;

/// <summary>Loc is process-wide, so switching it runs alone.</summary>
[Collection("Language")]
public class LanguageTests
{
	[Fact]
	public void SwitchingToEnglishTranslatesScreenTextAndBackToTurkishRestoresIt()
	{
		var changes = 0;
		Loc.Changed += Count;
		try
		{
			// Changed fires once for each Set, so the switch and the restore make 2.
			Loc.Set(Loc.English);
			Assert.Equal(("Call", "Calls (3)", "Not connected to the PBX: 503"), (Loc.T("Ara"), Loc.F("Aramalar ({0})", 3), Loc.T("Santrale bağlı değil: 503")));
			// Text with no translation comes back unchanged.
			Assert.Equal("kendi metni", Loc.T("kendi metni"));
		}
		finally
		{
			// The finally block restores Turkish and unhooks the handler even if an assertion
			// above fails.
			Loc.Set(Loc.Turkish);
			Loc.Changed -= Count;
		}
		Assert.Equal(("Ara", 2), (Loc.T("Ara"), changes));

		// Both += and -= name this same local method, so -= removes the handler that += added.
		void Count() => changes++;
	}
}

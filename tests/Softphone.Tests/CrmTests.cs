/*
 * Drives CrmSession and CrmDeviceApi against an in-memory CRM server started fresh for each test
 * by StandInTests, and uses Server both to issue pairing codes and to change the server's state
 * between calls. Paired gives most tests their starting point: a session linked with a newly
 * issued code, plus the account the server handed back. The "Data folder" collection keeps these
 * tests from running alongside the others that share Storage's folder.
 */
using StandIns;

namespace Softphone.Tests;

/// <summary>CrmSession and CrmDeviceApi, as MainWindow and SmsWindow drive them, against the CRM stand-in.</summary>
[Collection("Data folder")]
public class CrmTests : StandInTests<Crm>
{
	/// <summary>
	/// The link is kept by a FileCrmLinkStore in the data folder, so a second session built here
	/// sees the first one's link. The default version 1.4.0 is what the outdated-version test
	/// raises the server's minimum above.
	/// </summary>
	private CrmSession Session(string version = "1.4.0") => new(new FileCrmLinkStore(), apiUrl: Url, appVersion: version);

	private async Task<(CrmSession Session, Account Account)> Paired()
	{
		var session = Session();
		var paired = await session.PairAsync(Server.IssueCode(), "PC-1", null);
		// The error goes into the failure message, so a failed pairing names its CrmError.
		Assert.True(paired.Ok, paired.Error.ToString());
		return (session, paired.Account!);
	}

	[Fact]
	public async Task PairSyncAndUnlink()
	{
		var (session, account) = await Paired();
		// Active 0 makes this account Current when the book is loaded again.
		Storage.SaveAccounts(new AccountBook { Accounts = [account], Active = 0 });

		var saved = Storage.LoadAccounts().Current!;
		Assert.Equal(("127.0.0.1", "101", "Ayşe Yılmaz", true), (saved.Server, saved.User, saved.DisplayName, saved.CrmManaged));
		Assert.Equal("secret", Storage.Unprotect(saved.ProtectedPassword));
		// A brand-new session reads the link back from the file store.
		Assert.True(Session().IsLinked);

		Server.Account.DisplayName = "Ayşe Kaya";
		// The first refresh after the server's display name changes reports Updated; a second
		// refresh with nothing changed reports Unchanged.
		var synced = await session.RefreshAsync(saved);
		Assert.Equal(CrmSyncStatus.Updated, synced.Status);
		Assert.Equal("Ayşe Kaya", synced.Account!.DisplayName);
		Assert.Equal(CrmSyncStatus.Unchanged, (await session.RefreshAsync(synced.Account)).Status);

		// The API is created before unlinking, so its next call shows that the server rejects the
		// old link with Revoked.
		var api = session.CreateDeviceApi()!;
		Assert.Equal(CrmError.None, await session.UnlinkAsync());
		Assert.False(session.IsLinked);
		Assert.Equal(CrmError.Revoked, (await api.SmsStatusAsync()).Error);

		// A document without a transport keeps the one of the line it replaces.
		var relinked = await Session().PairAsync(Server.IssueCode(), "PC-1", new Account { Transport = "TCP" });
		Assert.Equal("TCP", relinked.Account!.Transport);
	}

	[Fact]
	public async Task PairingRefusesAUsedCodeAndLimitsGuesses()
	{
		var code = Server.IssueCode();
		Assert.True((await Session().PairAsync(code, "PC-1", null)).Ok);
		Assert.Equal(CrmError.InvalidCode, (await Session().PairAsync(code, "PC-2", null)).Error);
		// Four wrong guesses on top of the reused code are enough for the next attempt to be
		// refused, even with a valid fresh code.
		for (int i = 0; i < 4; i++) await Session().PairAsync("00000000", "PC-2", null);

		var limited = await Session().PairAsync(Server.IssueCode(), "PC-2", null);

		Assert.Equal((CrmError.RateLimited, TimeSpan.FromSeconds(60)), (limited.Error, limited.RetryAfter));
	}

	[Fact]
	public async Task OutdatedVersionIsBlockedWithTheMinimumVersion()
	{
		var (session, account) = await Paired();
		Server.MinVersion = new Version(2, 0, 0);

		var synced = await session.RefreshAsync(account);

		Assert.Equal((CrmSyncStatus.PolicyBlocked, CrmError.Outdated, "2.0.0"), (synced.Status, synced.Error, synced.MinVersion));
		// A version block leaves the link in place.
		Assert.True(session.IsLinked);
	}

	[Fact]
	public async Task SmsGoesOutThroughTheCrmWithPerRecipientStatus()
	{
		var (session, _) = await Paired();
		var api = session.CreateDeviceApi()!;

		Assert.True((await api.SmsStatusAsync()).Value!.Configured);
		Assert.Equal("Randevu", Assert.Single((await api.SmsTemplatesAsync()).Value!).Name);
		// The first recipient is a valid mobile number in spaced form and the second is not one,
		// so Items keeps the send order. {ad} is filled from each recipient's name.
		var sent = await api.SendSmsAsync([("0532 111 22 33", "Ali"), ("12345", "")], "Sayın {ad}, merhaba.", "tr");

		Assert.Equal((1, 1), (sent.Value!.Queued, sent.Value.Rejected));
		Assert.Equal("sms.invalid_number", sent.Value.Items[1].ErrorCode);
		Assert.Equal("Sayın Ali, merhaba.", Server.Sent[0].Text);

		Server.SmsConfigured = false;
		var refused = await api.SmsTemplatesAsync();
		// Once SMS is switched off on the server, even listing templates fails with both the enum
		// and the server's code text.
		Assert.Equal((CrmError.SmsNotConfigured, "sms.not_configured"), (refused.Error, refused.Code));
	}

	[Fact]
	public async Task RecordingIsFetchedForTheMatchingCall()
	{
		var (session, _) = await Paired();
		var started = DateTime.Now.AddMinutes(-5);
		Server.Calls.Add(new Crm.Call(Guid.NewGuid(), "905321112233", started.AddMinutes(-10), Audio.Recording(1)));
		// Both calls are to the same number: one 10 minutes before the call start and one 20
		// seconds after it. Match has to pick the second, even though it is given the number in
		// local spaced form.
		Server.Calls.Add(new Crm.Call(Guid.NewGuid(), "905321112233", started.AddSeconds(20), Audio.Recording(2)));
		var api = session.CreateDeviceApi()!;

		var match = CrmDeviceApi.Match((await api.RecentCallsAsync(100)).Value!, "0532 111 22 33", started);
		var wav = await api.RecordingAsync(match!.Id);

		Assert.Equal(Server.Calls[1].Id, match.Id);
		// 44 header bytes plus 32000 bytes of 16-bit samples, which is the 2-second recording at
		// 8000 samples a second.
		Assert.Equal(44 + 2 * 16000, wav.Value!.Length);
		Assert.Equal(CrmError.RecordingNotFound, (await api.RecordingAsync(Guid.NewGuid())).Error);
	}
}

/*
 * Tests PbxApi and PbxRecordings against the in-memory Pbx server started for each test.
 * InitializeAsync first saves an active account whose server is 127.0.0.1. It then builds settings
 * that point at the server's URL with the api/secret login that Pbx accepts, and Pbx answers id
 * 001 for any other login.
 */
using StandIns;

namespace Softphone.Tests;

/// <summary>PbxApi and PbxRecordings, as the settings and the call history drive them, against the PBX stand-in.</summary>
[Collection("Data folder")]
public class PbxTests : StandInTests<Pbx>
{
	private PbxApiSettings _settings = null!;

	public override async Task InitializeAsync()
	{
		await base.InitializeAsync();
		// The API address must be the account's PBX server, as the program requires.
		Storage.SaveAccounts(new AccountBook { Accounts = [new Account { Server = "127.0.0.1", User = "101" }], Active = 0 });
		// The password is stored protected, as the program keeps it, and is unprotected only by
		// the code under test.
		_settings = new PbxApiSettings { Url = Url, User = "api", ProtectedPassword = Storage.Protect("secret") };
	}

	[Fact]
	public async Task UsersAreListedWithTheirOnlineStateAndABadLoginIsNamed()
	{
		var (response, users) = await PbxApi.Users(_settings);

		Assert.True(response.Ok);
		Assert.Equal(["101", "102", "103"], users.Select(u => u.Number));
		// Order and state follow the server's Users dictionary: regstatus "OK (12 ms)" counts as
		// online and UNREACHABLE does not.
		Assert.Equal([true, false, true], users.Select(u => u.Online));

		_settings.ProtectedPassword = Storage.Protect("wrong");
		var (refused, none) = await PbxApi.Users(_settings);
		// PbxApi turns the server's id 001 into its own message and returns an empty user list
		// alongside it.
		Assert.Equal((false, "001", "Santral API kullanıcı adı veya şifresi hatalı."), (refused.Ok, refused.ErrorId, refused.Message));
		Assert.Empty(none);
	}

	[Fact]
	public async Task ApiAddressOtherThanTheAccountsServerIsRefused()
	{
		// Same machine and port, but the host text no longer matches the account's server
		// 127.0.0.1.
		_settings.Url = Url.Replace("127.0.0.1", "localhost");

		var (response, _) = await PbxApi.Users(_settings);

		Assert.Equal((false, "Santral API adresi, hesaptaki santral sunucusuyla aynı olmalı."), (response.Ok, response.Message));
		// An address without a scheme is taken as https, so the password never goes out in plain http.
		Assert.Equal("https://127.0.0.1:8088", PbxApi.BaseUrl(new PbxApiSettings { Url = "127.0.0.1:8088" }));
	}

	[Fact]
	public async Task DirectoryGivesEveryNumberUnderItsNameAndAnEmptyOneIsNamed()
	{
		var (response, contacts) = await PbxApi.Directory(_settings);

		Assert.True(response.Ok);
		// The first entry's name and surname are joined and listed once for its number and once
		// for its mobile. The second entry uses fullname and phone.
		Assert.Equal(["Acme Muhasebe: 02125550000", "Acme Muhasebe: 05321112233", "Kargo Destek: 4440000"],
			contacts.Select(c => $"{c.Name}: {c.Number}"));

		Server.Directory.Clear();
		// An empty directory makes Pbx answer id 010 rather than an empty list.
		Assert.Equal("010", (await PbxApi.Directory(_settings)).Item1.ErrorId);
	}

	[Fact]
	public async Task CallRecordingComesBackAsAPlayableWavAndTheOutboundNumberFromTheRecords()
	{
		var started = DateTime.Now.AddMinutes(-2);
		Server.AddCall("101", "05321112233", 30, started.AddMinutes(-2));
		// The 30-second call starts 4 minutes back; the 4-second one starts 2 seconds after the
		// record's start. Fetch has to pick the latter, with the number given in spaced form.
		Server.AddCall("101", "05321112233", 4, started.AddSeconds(2));
		var record = new CallRecord { Number = "0532 111 22 33", Started = started, Seconds = 5, Direction = "Giden", Line = "101" };

		var found = await PbxRecordings.Fetch(_settings, record);

		Assert.True(found.Ok, found.Message);
		Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(found.Wav, 0, 4));
		var samples = Enumerable.Range(0, (found.Wav.Length - 44) / 2).Select(i => BitConverter.ToInt16(found.Wav, 44 + 2 * i)).ToArray();
		// The 4-second call comes back as GSM and decodes to 4 × 8000 = 32000 samples. A peak
		// above 1000 shows the result is not silence.
		Assert.Equal(4 * 8000, samples.Length);
		Assert.True(samples.Max(s => Math.Abs((int)s)) > 1000);
		// The records' src is Pbx's OutboundCallerId 902124440000, returned as 02124440000.
		Assert.Equal("02124440000", await PbxApi.OutboundNumber(_settings, "101"));

		record.Number = "05550000000";
		// With no record for this number, the lookup ends in PbxRecordings' own message.
		Assert.Equal("Bu görüşmenin santralde kaydı bulunamadı.", (await PbxRecordings.Fetch(_settings, record)).Message);
	}
}

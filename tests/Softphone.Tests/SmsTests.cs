/*
 * Tests SmsService against the in-memory SMS provider. The settings match its Basic-auth login
 * demo/secret and its approved sender ORNEKLTD, and the provider starts with 100 credit. Each send
 * converts the number with ToApiNumber and charges the message's parts.
 */
using StandIns;

namespace Softphone.Tests;

/// <summary>SmsService, as SmsWindow and SmsSettingsWindow drive it, against the SMS provider stand-in.</summary>
public class SmsTests : StandInTests<Sms>
{
	private SmsSettings _settings = null!;

	public override async Task InitializeAsync()
	{
		await base.InitializeAsync();
		_settings = new SmsSettings { ApiUrl = Url, User = "demo", ProtectedPassword = Storage.Protect("secret"), Sender = "ORNEKLTD", Encoding = 1 };
	}

	private Task<SmsService.Result> Send(string number, string text) =>
		SmsService.Send(_settings, Storage.Unprotect(_settings.ProtectedPassword), SmsService.ToApiNumber(number)!, text);

	[Fact]
	public async Task TwoSmsGoOutAndTheCreditDropsByTheirParts()
	{
		var texts = new[] { SmsService.Fill("Sayın {ad}, randevunuz {tarih}.", "Ali", "05321112233", "101"), new string('ş', 200) };

		var first = await Send("0532 111 22 33", texts[0]);
		var second = await Send("+90 555 123 45 67", texts[1]);
		var (credit, left) = await SmsService.Credit(_settings, "secret");

		// The provider numbers packages from 1000 upward with a pre-increment, so the first is
		// 1001.
		Assert.Equal((true, "SMS gönderildi (paket 1001)"), (first.Ok, first.Message));
		Assert.True(second.Ok);
		Assert.True(credit.Ok);
		// The credit left must equal 100 less the parts SmsService counts for both texts, so its
		// count has to agree with what the provider charged.
		Assert.Equal((100 - texts.Sum(t => SmsService.Parts(t, 1))).ToString(), left);
		// Both spellings reach the provider as 90 followed by the 10-digit mobile number.
		Assert.Equal(["905321112233", "905551234567"], Server.Sent.Select(m => m.Number));
	}

	[Fact]
	public async Task ProviderErrorsAreShownInTheirOwnWords()
	{
		// After the leading 0 comes 2, not 5, so the provider finds no mobile number, answers
		// ERR_EMPTY_SMS_PACKAGE and this text is shown.
		Assert.Equal("Numara geçersiz, kara listede veya İYS onayı yok.", (await Send("0212 555 00 00", "Merhaba")).Message);
		Server.Credit = 0;
		// With 0 credit and a 1-part message, the provider answers ERR_USER_CREDIT_REQUIRED.
		Assert.Equal("SMS krediniz yetersiz.", (await Send("0532 111 22 33", "Merhaba")).Message);
		// A wrong password fails the provider's Basic-auth check with a 401
		// ERR_UNAUTHORIZED_REQUEST.
		Assert.Equal("Kullanıcı adı/parola hatalı, IP kısıtı var veya API yetkisi yok.", (await SmsService.Credit(_settings, "wrong")).Result.Message);
		Assert.Null(SmsService.ToApiNumber("12345"));

		_settings.ApiUrl = "https://sms.example.com";
		Assert.Equal("SMS API adresi yalnızca https://….telsam.com.tr olabilir.", (await Send("0532 111 22 33", "Merhaba")).Message);
		// Every send in this test was refused, so nothing reached the provider's list.
		Assert.Empty(Server.Sent);
	}

	[Fact]
	public async Task OnlyApprovedSenderTitlesAreListed()
	{
		var (result, senders) = await SmsService.Senders(_settings, "secret");

		Assert.True(result.Ok);
		// ESKIBASLIK has status 0 and is left out; only status 1 titles come back.
		Assert.Equal(["ORNEKLTD"], senders);
	}

	[Fact]
	public void PartsFollowTheEncoding()
	{
		// With encoding 0, 155 characters fit in one part and 156 need two, while empty text needs
		// none. With encoding 1, 151 'ş' need two, and with encoding 2, 130 '€' need two.
		Assert.Equal([0, 1, 2], new[] { "", new string('a', 155), new string('a', 156) }.Select(t => SmsService.Parts(t, 0)));
		Assert.Equal(2, SmsService.Parts(new string('ş', 151), 1));
		Assert.Equal(2, SmsService.Parts(new string('€', 130), 2));
	}
}

namespace Softphone;

/// <summary>
/// User-facing wording for CRM SMS. Deterministic code → copy. Kept apart from
/// <see cref="CrmMessages"/> so phone and SMS failures read differently.
/// </summary>
public static class CrmSmsMessages
	{
	/// <summary>Recipient-level `errorCode` inside a batch (200), not an HTTP problem.</summary>
	public static string ForItem(string code) => code switch
		{
		"sms.invalid_number" => Loc.T("Geçersiz numara"),
		"sms.no_consent" => Loc.T("İYS onayı yok"),
		"sms.duplicate" => Loc.T("Aynı SMS yakın zamanda gönderilmiş"),
		"sms.insufficient_credit" => Loc.T("SMS kredisi yetersiz"),
		"sms.invalid_sender" => Loc.T("Gönderici adı geçersiz"),
		"sms.auth_failed" => Loc.T("SMS sağlayıcısına giriş yapılamadı"),
		"sms.provider_error" or "sms.unavailable" or "sms.timeout" => Loc.T("SMS sağlayıcısı yanıt vermedi"),
		"sms.url_not_allowed" => Loc.T("Mesajda bağlantıya izin verilmiyor"),
		_ => Loc.T("Gönderilemedi"),
		};

	/// <summary>
	/// Problem `code` for a failed call; anything unknown falls back to the general CRM wording.
	/// </summary>
	public static string ForProblem(CrmError error, string? code, TimeSpan? retryAfter, string? minVersion = null) => code switch
		{
		"sms.text_required" => Loc.T("Mesaj yazın."),
		"sms.recipients_required" => Loc.T("Bir kişi seçin veya numara yazın."),
		"sms.too_many_recipients" => Loc.T("Bir seferde gönderilebilecek alıcı sayısı aşıldı."),
		"sms.text_too_long" => Loc.T("Mesaj çok uzun."),
		"sms.template_variable_missing" => Loc.T("Şablondaki bir değişken bu alıcı için doldurulamadı."),
		"sms.insufficient_credit" => Loc.T("SMS kredisi yetersiz."),
		"sms.invalid_sender" => Loc.T("SMS gönderici adı (başlık) geçersiz; CRM yöneticisine bildirin."),
		"sms.auth_failed" => Loc.T("CRM, SMS sağlayıcısına giriş yapamadı; CRM yöneticisine bildirin."),
		"sms.provider_error" or "sms.unavailable" or "sms.timeout" => Loc.T("SMS sağlayıcısı şu an yanıt vermiyor, biraz sonra yeniden deneyin."),
		"sms.url_not_allowed" => Loc.T("Mesajda bağlantıya (adres) izin verilmiyor."),
		"sms.rate_limited" => Loc.T("Çok sık SMS gönderildi, biraz sonra yeniden deneyin."),
		_ => CrmMessages.For(error, retryAfter, minVersion),
		};
	}

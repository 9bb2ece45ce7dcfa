/*
 * Maps each CRM error to a short localized message, using Loc.T for fixed text and Loc.F for text
 * with an inserted value. Two cases add details: Outdated appends the required minimum version
 * when one is given, and RateLimited shows the wait in whole seconds. Any value without a case of
 * its own, None included, yields an empty string. The other cases ignore both optional arguments,
 * so callers can pass them for every error without changing the result.
 */
using System;

namespace Softphone;

/// <summary>
/// CRM hata kodunu kullanıcıya gösterilen kısa bir metne çevirir.
/// </summary>
public static class CrmMessages
{
    /// <summary>
    /// retryAfter is read only for RateLimited and minVersion only for Outdated. Example:
    /// RateLimited with a retryAfter of 2.1 seconds goes through Math.Ceiling and shows 3 seconds,
    /// and a wait of 0.2 seconds shows 1. A null, zero or negative wait gives the sentence without
    /// a number. Outdated with a null or empty minVersion gives the base sentence alone. Otherwise
    /// it gives the base sentence, a single space, and the version sentence with minVersion filled
    /// in. Each sentence is translated separately.
    /// </summary>
    public static string For(CrmError error, TimeSpan? retryAfter = default, string? minVersion = null) => error switch
    {
        CrmError.Outdated
            => string.IsNullOrEmpty(minVersion)
                ? Loc.T("Bu sürüm firma politikası gereği kullanılamıyor, lütfen güncelleyin.")
                : Loc.T("Bu sürüm firma politikası gereği kullanılamıyor, lütfen güncelleyin.") + " "
                + Loc.F("En az {0} sürümü gerekli.", minVersion),
        CrmError.NotPermitted => Loc.T("Bu işlem için CRM'de yetkiniz yok."),
        CrmError.RecordingNotFound => Loc.T("Bu görüşmenin santralde kaydı bulunamadı."),
        CrmError.SmsNotConfigured => Loc.T("Firmanızın SMS hesabı CRM'de ayarlanmamış. Firma yöneticinize başvurun."),
        CrmError.Rejected => Loc.T("CRM isteği geçersiz buldu."),
        CrmError.CodeFormat => Loc.T("Kod 8 haneli olmalı."),
        CrmError.InvalidCode => Loc.T("Kod hatalı ya da süresi dolmuş. Kodlar 5 dakika geçerlidir ve bir kez kullanılabilir; crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alın."),
        CrmError.Revoked => Loc.T("Bu cihazın CRM bağlantısı kaldırıldı."),
        CrmError.TokenUnreadable => Loc.T("CRM bağlantı bilgisi bu Windows kullanıcısında okunamadı. crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alıp yeniden bağlanın."),
        CrmError.NoExtension => Loc.T("CRM'de size atanmış bir dahili yok. Firma yöneticinizden dahili atamasını isteyin."),
        CrmError.PbxNotConfigured => Loc.T("Firmanızın santral bağlantısı CRM'de ayarlanmamış. Firma yöneticinize başvurun."),
        CrmError.AccountDisabled => Loc.T("CRM kullanıcı hesabınız etkin değil."),
        CrmError.TenantSuspended => Loc.T("Firmanızın CRM hesabı askıya alınmış."),
        CrmError.DeviceLimit => Loc.T("Hesabınıza bağlanabilecek en fazla cihaz sayısına ulaşıldı. crm.selleza.com → Profilim → Masaüstü softphone'dan kullanmadığınız bir cihazı kaldırıp yeniden deneyin."),
        CrmError.PolicyDenied => Loc.T("Firma politikası bu bilgisayardan bağlanmaya izin vermiyor. Firma yöneticinize başvurun."),
        CrmError.WebDesktopExclusive => Loc.T("Firma politikası web telefonu ile masaüstü softphone'un aynı anda kullanılmasına izin vermiyor. Tarayıcıdaki telefonu kapatıp yeniden deneyin."),
        CrmError.RateLimited => retryAfter is { } wait && wait > TimeSpan.Zero
            ? Loc.F("Çok fazla deneme yapıldı. {0} sn sonra yeniden deneyin.", (int)Math.Ceiling(wait.TotalSeconds))
            : Loc.T("Çok fazla deneme yapıldı. Biraz sonra yeniden deneyin."),
        CrmError.Network => Loc.T("CRM sunucusuna ulaşılamadı. İnternet bağlantınızı denetleyin."),
        CrmError.Timeout => Loc.T("CRM sunucusu zamanında yanıt vermedi. Biraz sonra yeniden deneyin."),
        CrmError.Tls => Loc.T("CRM sunucusunun güvenlik sertifikası doğrulanamadı; bağlantı kesildi."),
        CrmError.Server => Loc.T("CRM sunucusunda bir sorun oluştu. Biraz sonra yeniden deneyin."),
        CrmError.InvalidAddress => Loc.T("CRM sunucusu bu isteği tanımadı. Uygulamayı güncelleyip yeniden deneyin."),
        CrmError.InsecureAddress => Loc.T("CRM adresi https:// ile başlamalı (http yalnızca bu bilgisayardaki geliştirme sunucusu için)."),
        CrmError.InvalidResponse => Loc.T("CRM sunucusu beklenmeyen bir yanıt döndü."),
        _ => ""
    };
}

/*
 * Holds the interface language for the whole process as static state and turns Turkish screen text
 * into English when English is selected. Calling code passes Turkish text to T, or a Turkish
 * format template to F. Both return the text unchanged while Turkish is selected. When English is
 * selected they look the text up in the En table, first as a whole and then by the part before the
 * first ": ". Set is the only way to change the language: it updates Current, bumps Version on the
 * shared Instance, and notifies listeners through PropertyChanged and then through the static
 * Changed event.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace Softphone;

/// Arayüz dili — Türkçe ya da İngilizce. Ekranda oluşturulan her metin T()'den geçer; T()
/// seçili dile göre metni döndürür (Turkish: metin olduğu gibi; English: sözlükten).
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// The single object through which language changes are announced to listeners that need an
    /// object to watch rather than a static member. Set raises PropertyChanged and bumps Version
    /// only on this object. A listener attached to any other Loc created with the implicit public
    /// constructor keeps its Version at zero and is never notified. The object holds no language
    /// state of its own: the language lives in the static Current. Version and its notification
    /// exist so that something watching Instance.Version re-reads its text whenever Set runs.
    /// </summary>
    public static Loc Instance { get; } = new();
    /// <summary>
    /// The selected language. It starts as Turkish, so T returns every text unchanged until Set is
    /// called with English. It is static and its setter is private, so Set is the only writer. Set
    /// maps any argument to one of the two constants, so Current only ever holds "tr" or "en",
    /// never null or another culture code. Reading it needs no instance. IsEnglish, T and F all
    /// read it on each call, so a change takes effect for the next text built, not for text already
    /// on screen.
    /// </summary>
    public static string Current { get; private set; } = Turkish;
    /// <summary>
    /// Language code for Turkish. Set compares its argument against English, and DefaultLanguage
    /// compares against this value. It is also the culture's two-letter ISO code, so
    /// DefaultLanguage can compare it directly with TwoLetterISOLanguageName. Keys in the En table
    /// are written in this language, which is why T can return a key unchanged when Turkish is
    /// selected.
    /// </summary>
    public const string Turkish = "tr";
    /// <summary>
    /// Language code for English. Set compares with == on strings, which is ordinal and
    /// case-sensitive, so only the exact lowercase "en" selects English. For example, Set("EN") or
    /// Set("en-US") leaves Current as Turkish.
    /// </summary>
    public const string English = "en";

    /// Dil değiştiğinde artan sayaç.
    public int Version { get; private set; }
    /// <summary>
    /// Static notification raised at the end of each Set, after Current and Version already hold
    /// their new values, so a handler can rebuild its text with T right away. Handlers run
    /// synchronously on the thread that called Set, in the order they were added. A handler added
    /// here stays referenced by this static delegate for the life of the process unless it is
    /// removed with -=. If a handler throws, the exception leaves Set and later handlers do not
    /// run, although the language has already changed.
    /// </summary>
    public static event System.Action? Changed;
    /// <summary>
    /// Instance-level change notification, required by INotifyPropertyChanged. Set raises it only
    /// on Instance and only with the property name "Version". A listener watching any other
    /// property name never sees a change from this class. It fires before the static Changed event,
    /// so listeners of either kind observe the same new Current.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Re-reads Current on every access, so it reflects the most recent Set immediately. The first
    /// check in T uses it to decide whether any lookup in the En table happens at all.
    /// </summary>
    public static bool IsEnglish => Current == English;

    /// <summary>
    /// Picks a starting language from the Windows interface culture without changing Current; the
    /// caller must pass the result to Set. Only a culture whose two-letter code is "tr" gives
    /// Turkish. Every other culture falls back to English. For example, tr-TR gives "tr", while
    /// de-DE, fr-FR and en-US all give "en". The invariant culture reports the code "iv", so it
    /// also yields English.
    /// </summary>
    public static string DefaultLanguage()
        => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == Turkish ? Turkish : English;

    /// <summary>
    /// Changes the language and notifies listeners, in a fixed order: normalise and store Current,
    /// bump Version, raise PropertyChanged, then raise Changed. It does not compare against the
    /// previous value. Calling Set with the language already in use still increments Version and
    /// raises both notifications, so every listener rebuilds its text anyway.
    /// </summary>
    public static void Set(string language)
    {
        // Normalises the argument to one of the two constants. Anything that is not exactly "en"
        // becomes Turkish, including null, an empty string, "EN" and "en-GB". This keeps the rule
        // that Current is only ever Turkish or English, so IsEnglish and T never meet any other
        // value.
        Current = language == English ? English : Turkish;
        // Bumped before either notification is raised, so a listener reading Version during
        // PropertyChanged or Changed already sees the new count. For example, starting at 0, two
        // calls to Set leave Version at 2 no matter which languages were passed. The increment is
        // unchecked by default in C#, so after int.MaxValue calls it would wrap to a negative
        // number rather than throw.
        Instance.Version++;
        // Uses Instance as the sender and nameof(Version), the string "Version", as the property
        // name. A listener that filters on the property name must use exactly that name. The
        // null-conditional call means nothing happens when no listener is attached.
        Instance.PropertyChanged?.Invoke(Instance, new PropertyChangedEventArgs(nameof(Version)));
        // Raised last, so PropertyChanged listeners on Instance have already run by the time
        // static handlers execute. The null-conditional call skips the raise when no handler is
        // subscribed.
        Changed?.Invoke();
    }

    /// Metni seçili dile göre döndürür. Bilinmeyen metin olduğu gibi döner.
    public static string T(string key)
    {
        // Returns immediately when Turkish is selected, because the keys in the En table are
        // themselves the Turkish texts. In that case even a null key comes back as null, since the
        // check is an OR that returns key as it is. When English is selected, null and empty keys
        // are also returned unchanged before any lookup. This matters because
        // Dictionary.TryGetValue throws ArgumentNullException for a null key.
        if (!IsEnglish || string.IsNullOrEmpty(key)) return key;
        // An exact whole-text lookup, done first, using the dictionary's default string comparer,
        // which is ordinal and case-sensitive. A key that differs from the table only in case,
        // spacing or trailing punctuation is not found here. Format templates such as "Sürüm {0}"
        // are stored with their placeholders, so F translates the template through this call
        // before string.Format fills in the arguments. "Sürüm {0}" becomes "Version {0}" and then
        // "Version 1.2".
        if (En.TryGetValue(key, out var t)) return t;
        // "Metin: ayrıntı" biçiminde kurulan metinlerde ön eki çevirip sonundaki dışarıdan
        // gelen ayrıntıları (hata mesajı vb.) olduğu gibi bırak.
        var colon = key.IndexOf(": ", System.StringComparison.Ordinal);
        // Fallback for text built as a known prefix, then ": ", then a detail. Only the part
        // before the first ": " is looked up. Everything from the colon onward is copied
        // untouched. For example, "Aktarma başarısız: 486" finds "Aktarma başarısız", so the
        // result is "Transfer failed: 486". With "Bağlanamadı: a: b", only "Bağlanamadı" is
        // translated, giving "Could not connect: a: b". The colon > 0 test excludes text that
        // begins with ": ", since that would leave an empty prefix to look up. When the prefix is
        // also unknown, the next line returns the whole key as it is.
        if (colon > 0 && En.TryGetValue(key[..colon], out var head)) return head + key[colon..];
        return key;
    }

    /// string.Format'ın çevrili şablonu önce çevirip arg'ları yerleştiren kolaylığı.
    public static string F(string key, params object[] args) => string.Format(T(key), args);

    /// Türkçe metin → İngilizce karşılık. Sözlükte olmayan (ör. kullanıcının yazdığı arama
    /// metni, dahili adı) Türkçe metin İngilizcede de görünür — sayfanın karışık kalması
    /// kabul edilmiş bir sınır.
    static readonly Dictionary<string, string> En = new()
    {
        // === Gezinme çubuğu / sayfa başlıkları ===
        ["Tuş takımı"] = "Keypad", ["Aramalar"] = "Calls", ["Kişiler"] = "Contacts", ["Menü"] = "Menu",

        // === Telefon sayfası ===
        ["Ara"] = "Call", ["Bitir"] = "End", ["Beklet"] = "Hold", ["Devam et"] = "Resume",
        ["Aktar"] = "Transfer", ["Bağla"] = "Connect", ["Vazgeç"] = "Cancel",
        ["Numara girin"] = "Enter a number",
        ["Son haneyi sil (sağ tık: temizle)"] = "Delete last digit (right-click: clear)",
        ["Sağ tık: +"] = "Right-click: +", ["Mikrofon seviyesi"] = "Microphone level",
        ["Hoparlör seviyesi"] = "Speaker level", ["Mikrofonu sustur"] = "Mute microphone",
        ["Hoparlörü sustur"] = "Mute speaker", ["Sesli mesajları dinle"] = "Listen to voicemail",

        // === Aramalar sayfası ===
        ["Tümü"] = "All", ["Gelen"] = "Incoming", ["Giden"] = "Outgoing", ["Cevapsız"] = "Missed",
        ["Geçmişi temizle"] = "Clear history", ["Bu filtrede arama yok."] = "No calls in this filter.",
        ["Yaptığınız ve aldığınız aramalar burada listelenir."] = "Calls you make and receive are listed here.",

        // === Kişiler sayfası ===
        ["Ad veya numara ara"] = "Search name or number", ["İçe ve dışa aktar"] = "Import and export",
        ["Ekle"] = "Add", ["Düzenle"] = "Edit", ["Sil"] = "Delete",
        ["Kişi eklemek için Ekle'ye basın. Aramak için kişiye çift tıklayın."] = "Press Add to add a contact. Double-click a contact to call.",
        ["Aramanızla eşleşen kişi yok."] = "No contacts match your search.",

        // === Kayıt / durum metinleri ===
        ["Aramalar ({0})"] = "Calls ({0})",
        ["Hesap yok"] = "No account", ["Bağlanıyor..."] = "Connecting...", ["Çevrim içi"] = "Online",
        ["Yeniden bağlanıyor..."] = "Reconnecting...", ["Yanlış parola"] = "Wrong password",
        ["Bağlanamadı"] = "Could not connect", ["Sunucu bulunamadı"] = "Server not found",
        ["Parolayı yeniden girin"] = "Re-enter your password",

        ["Aranıyor"] = "Calling", ["Çalıyor"] = "Ringing", ["Görüşmede"] = "In call",
        ["Görüşmede · mikrofon yok"] = "In call · no microphone", ["Beklemede"] = "On hold",
        ["Gelen arama"] = "Incoming call", ["Arama sonlandı"] = "Call ended", ["İptal edildi"] = "Cancelled",
        ["Reddedildi"] = "Declined", ["Yanıtlanamadı"] = "Could not answer", ["Aktarıldı"] = "Transferred",
        ["Danışılıyor"] = "Consulting", ["Danışmada"] = "In consultation", ["Danışma kurulamadı"] = "Consultation failed",
        ["Danışılan kişi kapattı"] = "Consulted party hung up", ["Görüşmeye dönüldü"] = "Back to the call",
        ["Aktarma kabul edilmedi, danışmada"] = "Transfer not accepted, in consultation",
        ["Rahatsız etme"] = "Do not disturb", ["Rahatsız etme açık"] = "Do not disturb is on",
        ["Rahatsız etme açık: gelen aramalar meşgul döner. Kapatmak için tıklayın."] = "Do not disturb is on: incoming calls get a busy signal. Click to turn off.",
        ["Görüşme sırasında hesap değiştirilemez"] = "The account can't be changed during a call",
        ["Aktarma başarısız"] = "Transfer failed", ["Aktarma kabul edilmedi"] = "Transfer not accepted",
        ["Aktarılacak kişiye ulaşılamadı"] = "Could not reach the transfer target",
        ["Önce mevcut görüşmeyi bitirin"] = "End the current call first",
        ["Santrale bağlı değil, arama yapılamıyor"] = "Not connected to the PBX, calls can't be made",
        ["Görüşme sürüyor. Çıkarsanız görüşme sonlanır."] = "A call is in progress. Exiting will end the call.",
        ["Görüşmeyi bitir ve çık"] = "End call and exit",
        ["Güncel sürüm"] = "Up to date", ["Bulunamadı"] = "Not found", ["İzin verilmedi"] = "Forbidden",
        ["İstek Zaman Aşımı"] = "Request timeout", ["Ulaşılamıyor"] = "Unavailable", ["Eksik numara"] = "Incomplete number",
        ["Meşgul"] = "Busy", ["İsteğe Son Verildi"] = "Request terminated", ["Ses çözücü uyumsuz"] = "Codec not acceptable",
        ["Hizmet Mevcut Değil"] = "Service unavailable", ["Bilinmeyen"] = "Unknown",

        // === Hesaplar ===
        ["Hesap ekle"] = "Add account", ["Hesabı düzenle"] = "Edit account", ["Varsayılan yap"] = "Make default",
        ["Gelişmiş ayarları göster"] = "Show advanced settings", ["Gelişmiş ayarları gizle"] = "Hide advanced settings",
        ["(varsayılan)"] = "(default)", ["Hesabı kaldır"] = "Remove account",
        ["{0} hesabı kaldırılsın mı? Kayıtlı parolası da silinir."] = "Remove account {0}? Its saved password is also deleted.",

        // === Menü ===
        ["Ayarlar"] = "Settings", ["Her zaman üstte"] = "Always on top", ["Kayıt dosyasını aç"] = "Open log file",
        ["Web sitesini ziyaret et"] = "Visit website", ["Varsayılan arama uygulaması yap"] = "Make default calling app",
        ["Güncellemeyi kur ({0})"] = "Install update ({0})", ["Güncellemeleri denetle"] = "Check for updates",
        ["Sürüm {0}"] = "Version {0}", ["Çıkış"] = "Exit", ["Aç"] = "Open", ["Hesap"] = "Account",
        ["Açık temaya geç"] = "Switch to light theme", ["Koyu temaya geç"] = "Switch to dark theme",
        ["Türkçeye geç"] = "Switch to Turkish",

        // === Kişiler ===
        ["Doğrudan aktar"] = "Transfer directly", ["Önce konuşup aktar"] = "Talk first, then transfer",
        ["Kişilere ekle"] = "Add to contacts", ["Kaydı sil"] = "Delete entry",
        ["CSV'den içe aktar"] = "Import from CSV", ["CSV olarak dışa aktar"] = "Export as CSV",
        ["İçe aktar"] = "Import", ["Dışa aktar"] = "Export",
        ["Cevapsız arama"] = "Missed call", ["Güncelleme hazır"] = "Update ready",
        ["Sürüm {0} indirildi. Menüden kurabilir ya da uygulamayı kapatınca kendiliğinden kurulmasını bekleyebilirsiniz."] = "Version {0} has been downloaded. Install it from the menu, or it will install when you close the app.",
        ["{0} arama kaydının tamamı silinsin mi? Bu işlem geri alınamaz."] = "Delete all {0} call records? This can't be undone.",
        ["{0} kişisini silmek istiyor musunuz?"] = "Delete contact {0}?", ["Kişiyi sil"] = "Delete contact",
        ["{0} kişi eklendi. {1} satır atlandı (boş, başlık veya zaten kayıtlı numara)."] = "{0} contacts added. {1} rows skipped (empty, header or number already saved).",
        ["Dosya okunamadı: {0}"] = "Could not read the file: {0}", ["Dosya yazılamadı: {0}"] = "Could not write the file: {0}",

        // === Sesli mesaj ===
        ["{0} yeni sesli mesaj. Dinlemek için tıklayın."] = "{0} new voicemail. Click to listen.",
        ["Sesli mesaj"] = "Voicemail",
        ["Sesli mesajları dinlemek için Ayarlar'da santralin sesli mesaj numarasını girin."] = "To listen to voicemail, enter your PBX voicemail number in Settings.",

        // === Ayarlar ===
        ["Ses aygıtları, codec ve gelen arama ayarları"] = "Audio devices, codecs and incoming call settings",
        ["Dahili numara, parola ve santral bilgileri"] = "Extension, password and PBX details",
        ["Santral"] = "PBX", ["SIP sunucu"] = "SIP server", ["SIP vekil sunucu"] = "SIP proxy", ["Yok"] = "None",
        ["Dahili"] = "Extension", ["Kullanıcı"] = "User", ["Dahili numara"] = "Extension number",
        ["Parola"] = "Password", ["Parolayı göster"] = "Show password", ["Parolayı gizle"] = "Hide password",
        ["Adınız"] = "Your name", ["Aradığınız kişide görünür"] = "Shown to the person you call",
        ["Etki alanı"] = "Domain", ["Sunucuyla aynı"] = "Same as server", ["Oturum aç"] = "Login",
        ["Kullanıcıyla aynı"] = "Same as user", ["Bağlantı"] = "Connection", ["Ortam şifrelemesi"] = "Media encryption",
        ["Nakil"] = "Transport", ["Genel adres"] = "Public address", ["Kendiliğinden"] = "Automatic",
        ["Yerel port"] = "Local port", ["STUN sunucu"] = "STUN server", ["Etkisiz"] = "Disabled",
        ["Zorunlu (SRTP)"] = "Required (SRTP)", ["Kaydet"] = "Save", ["Tamam"] = "OK", ["Yenile (F5)"] = "Refresh (F5)",

        ["Numara zaten kayıtlı"] = "Number already saved",
        ["{0} numarası rehberde {1} adıyla kayıtlı."] = "{0} is already in your contacts as {1}.",
        ["Aramaları dışa aktar (CSV)"] = "Export calls (CSV)", ["aramalar"] = "calls",
        ["{0} arama kaydedildi."] = "{0} calls saved.",
        ["İlk"] = "First", ["Son"] = "Last", ["Sayfa {0}"] = "Page {0}",
        ["Rehbere ekle"] = "Add to contacts", ["Tümünü sil"] = "Delete all", ["Kayıtsızları koru"] = "Keep unsaved",
        ["Yine de sil"] = "Delete anyway", ["Kaydı sil"] = "Delete record", ["Tümünü seç"] = "Select all",
        ["Kişileri sil"] = "Delete contacts", ["Sil ({0})"] = "Delete ({0})",
        ["Seçili {0} kişiyi silmek istiyor musunuz?"] = "Delete the {0} selected contacts?",
        ["{0} arama kaydının tamamı silinsin mi? Rehberde kayıtlı olmayan {1} numara da kaybolacak. Bu işlem geri alınamaz."] = "Delete all {0} call records? {1} numbers that aren't in your contacts will be lost too. This can't be undone.",
        ["{0} rehberde kayıtlı değil ve bu, numaranın geçmişteki son kaydı. Silerseniz numara kaybolur."] = "{0} isn't in your contacts and this is its last record in history. Deleting it will lose the number.",
        ["Tarih"] = "Date", ["Saat"] = "Time", ["Yön"] = "Direction", ["Kişi"] = "Contact", ["Hat"] = "Line",
        ["Süre (sn)"] = "Duration (s)", ["Durum"] = "Status", ["Görüşüldü"] = "Answered",

        // === Hesap kurulumu ===
        ["Tanımlı hesap yok"] = "No account set up",
        ["Arama yapabilmek için önce dahili numaranızı ve parolanızı içeren bir hesap ekleyin."] = "To make calls, first add an account with your extension number and password.",
        ["İptal"] = "Cancel", ["Kayıtlı parolayı korumak için boş bırakın"] = "Leave empty to keep the saved password",
        ["SIP sunucu, kullanıcı ve parolayı girin."] = "Enter the SIP server, user and password.",
        ["Genel adres bir IP adresi olmalı, örneğin 203.0.113.20."] = "Public address must be an IP address, e.g. 203.0.113.20.",
        ["Yerel port 1 ile 65535 arasında olmalı."] = "Local port must be between 1 and 65535.",

        // === Ayarlar sekmeleri ===
        ["Ses aygıtları"] = "Audio devices", ["Zil sesi"] = "Ringtone", ["Varsayılan"] = "Default", ["Varsayılan zile dön"] = "Use default ringtone",
        ["WAV dosyası seç"] = "Choose a WAV file", ["CSV dosyası"] = "CSV file", ["kisiler"] = "contacts", ["Zil sesi seçin"] = "Choose a ringtone", ["WAV dosyası"] = "WAV file",
        ["Zil aygıtı"] = "Ring device", ["Hoparlör"] = "Speaker", ["Mikrofon"] = "Microphone", ["Windows varsayılanı"] = "Windows default",
        ["Ses çözücüler"] = "Codecs", ["Santrale üstten alta doğru öncelik sırasıyla önerilir."] = "Offered to the PBX in order of priority, top to bottom.",
        ["Kullanılabilir"] = "Available", ["Etkin"] = "Enabled", ["Etkinleştir"] = "Enable", ["Kaldır"] = "Remove", ["Önceliği artır"] = "Move up", ["Önceliği azalt"] = "Move down",
        ["Gelen aramalar"] = "Incoming calls", ["Otomatik yanıtla"] = "Auto answer", ["Sesli mesaj no"] = "Voicemail number",
        ["Santralin sesli mesaj kodu"] = "PBX voicemail code", ["Hayır"] = "No", ["Tüm aramalar"] = "All calls",
        ["Arama seslerini çal"] = "Play call sounds", ["Tuş seslerini çal"] = "Play key tones",
        ["Windows açılışında başlat"] = "Start with Windows", ["Kayıt dosyası tut (destek için)"] = "Keep a log file (for support)",
        ["En az bir ses çözücüyü etkinleştirin."] = "Enable at least one codec.",
        ["Santral G729, PCMA ve PCMU'yu destekliyor. Aramaların kurulabilmesi için bunlardan en az birini etkin bırakın."] = "The PBX supports G729, PCMA and PCMU. Keep at least one of them enabled so calls can connect.",

        // === Aramayı aktar penceresi ===
        ["Ad"] = "Name", ["Numara"] = "Number", ["Dahili veya telefon numarası"] = "Extension or phone number",
        ["Rehberden seç"] = "Pick from contacts", ["Numara yazın veya rehberde arayın"] = "Type a number or search contacts",
        ["Rehberde eşleşen kişi yok"] = "No matching contacts", ["Rehber boş"] = "No contacts yet",
        ["Listeden bir kişi seçin."] = "Pick a contact from the list.",

        // === Görüşme kaydı ===
        ["Görüşme kaydı"] = "Call recording",
        ["Görüşmeleri bu bilgisayara kaydet"] = "Record calls on this computer",
        ["Kayıt klasörü"] = "Recording folder",
        ["Klasör seç"] = "Choose folder",
        ["Klasörü aç"] = "Open folder",
        ["Kayıtların saklanacağı klasörü seçin"] = "Choose where recordings are saved",
        ["Karşı tarafı kaydetmeden önce bilgilendirmeniz yasal olarak gerekebilir."] = "You may be legally required to inform the other party before recording.",
        ["Klasör açılamadı:"] = "Could not open folder:",
        ["Kayıt klasörüne yazılamıyor:"] = "Cannot write to the recording folder:",
        ["Görüşme kaydedilemiyor:"] = "Call cannot be recorded:",
        ["KAYIT"] = "REC",

        // === SMS ===
        ["SMS gönder"] = "Send SMS",
        ["SMS ayarları"] = "SMS settings",
        ["SMS ayarları…"] = "SMS settings…",
        ["SMS hesabı"] = "SMS account",
        ["API adresi"] = "API address",
        ["Kullanıcı adı"] = "Username",
        ["SMS başlığı"] = "Sender ID",
        ["Onaylı başlıkları getir"] = "Load approved sender IDs",
        ["Karakter seti"] = "Character set",
        ["GSM (Türkçe karakter yok)"] = "GSM (no Turkish characters)",
        ["Türkçe"] = "Turkish",
        ["Unicode"] = "Unicode",
        ["Bağlantıyı dene"] = "Test connection",
        ["Hazır şablonlar"] = "Templates",
        ["Şablonu sil"] = "Delete template",
        ["Yeni şablon"] = "New template",
        ["Şablon adı"] = "Template name",
        ["Mesaj metni"] = "Message text",
        ["Şablon {0}"] = "Template {0}",
        ["Şablon"] = "Template",
        ["(Şablon yok)"] = "(No template)",
        ["Mesaj"] = "Message",
        ["Değişkenler gönderimde alıcıya göre doldurulur. {ad} rehberdeki kayıtlı addır; kayıtlı değilse boş kalır."] = "Variables are filled per recipient. {ad} is the saved contact name; it stays empty if the number is not saved.",
        ["Başlıklar getiriliyor…"] = "Loading sender IDs…",
        ["Hesapta onaylı başlık bulunamadı."] = "No approved sender IDs on the account.",
        ["{0} onaylı başlık bulundu."] = "{0} approved sender IDs found.",
        ["Deneniyor…"] = "Testing…",
        ["Bağlantı başarılı. Kalan kredi: {0}"] = "Connected. Remaining credit: {0}",
        ["API adresi geçersiz (ör. https://sms.telsam.com.tr:9588)."] = "Invalid API address (e.g. https://sms.telsam.com.tr:9588).",
        ["Her şablonun adı ve metni dolu olmalı."] = "Every template needs a name and text.",
        ["Alıcı"] = "Recipient",
        ["Cep telefonu numarası"] = "Mobile number",
        ["Rehberde: {0}"] = "In contacts: {0}",
        ["Rehberde kayıtlı değil"] = "Not in contacts",
        ["{0} alıcı — her birine kendi adıyla gönderilir"] = "{0} recipients — each gets their own name",
        ["{0} karakter · {1} SMS"] = "{0} characters · {1} SMS",
        ["Önizleme"] = "Preview",
        ["Önizleme ({0})"] = "Preview ({0})",
        ["Gönder"] = "Send",
        ["Kapat"] = "Close",
        ["Mesaj yazın."] = "Write a message.",
        ["Geçerli bir cep telefonu numarası girin (dahili numaralara SMS gönderilemez)."] = "Enter a valid mobile number (extensions cannot receive SMS).",
        ["SMS parolası okunamadı. SMS ayarlarından parolayı yeniden girin."] = "SMS password could not be read. Re-enter it in SMS settings.",
        ["Gönderiliyor… {0}/{1}"] = "Sending… {0}/{1}",
        ["Geçersiz numara"] = "Invalid number",
        ["Gönderildi"] = "Sent",
        ["Hata"] = "Error",
        ["SMS gönderildi"] = "SMS sent",
        ["{0} SMS gönderildi"] = "{0} SMS sent",
        ["{0} SMS gönderildi, {1} gönderilemedi"] = "{0} SMS sent, {1} failed",
        ["SMS gönderildi (paket {0})"] = "SMS sent (package {0})",
        ["SMS sunucusu hata döndü (HTTP {0})"] = "SMS server returned an error (HTTP {0})",
        ["SMS sunucusuna ulaşılamadı. API adresini ve internet bağlantısını denetleyin."] = "Could not reach the SMS server. Check the API address and your connection.",
        ["Kullanıcı adı/parola hatalı, IP kısıtı var veya API yetkisi yok."] = "Wrong username/password, IP restriction, or no API permission.",
        ["Bu işlem için yetkiniz yok."] = "You are not authorized for this operation.",
        ["SMS başlığı geçersiz. Ayarlardan onaylı bir başlık seçin."] = "Invalid sender ID. Pick an approved one in settings.",
        ["Numara geçersiz, kara listede veya İYS onayı yok."] = "Number is invalid, blacklisted, or lacks IYS consent.",
        ["SMS krediniz yetersiz."] = "Insufficient SMS credit.",
        ["Bu numaraya son 30 dakikada aynı SMS gönderilmiş."] = "The same SMS was sent to this number in the last 30 minutes.",
        ["Çok fazla eşzamanlı istek; biraz sonra yeniden deneyin."] = "Too many concurrent requests; try again shortly.",
        ["SMS sistemi bakımda; daha sonra yeniden deneyin."] = "SMS system is under maintenance; try again later.",
        ["{0} kullanıcısı, başlık: {1}"] = "User {0}, sender: {1}",
        ["SMS hesabı ayarlanmadı"] = "SMS account not set up",
        ["SMS için API adresi, kullanıcı adı, parola ve başlık gerekli"] = "SMS needs an API address, username, password and sender ID",
        ["Seçili kişilere SMS gönder"] = "Send SMS to selected contacts",
        ["SMS ({0})"] = "SMS ({0})",

        // === Santral API ===
        ["Santral API"] = "PBX API",
        ["Santral API…"] = "PBX API…",
        ["Santral API ayarlanmadı"] = "PBX API not set up",
        ["Site adresi"] = "Site address",
        ["API şifresi"] = "API password",
        ["Santral dahililerini aktarma penceresinde göstermek ve santral rehberini almak için kullanılır."] = "Used to list PBX extensions when transferring and to import the PBX directory.",
        ["Bağlantı başarılı. Santralde {0} dahili var, {1} tanesi çevrimiçi."] = "Connected. The PBX has {0} extensions, {1} online.",
        ["Santral beklenmeyen bir yanıt döndü."] = "The PBX returned an unexpected response.",
        ["Santral isteği reddetti."] = "The PBX rejected the request.",
        ["Santral API kullanıcı adı veya şifresi hatalı."] = "Wrong PBX API username or password.",
        ["Santral API'sine ulaşılamadı. Site adresini denetleyin."] = "Could not reach the PBX API. Check the site address.",
        ["Dahili {0}"] = "Extension {0}",
        ["çevrimdışı"] = "offline",
        ["Santral rehberinden al"] = "Import from PBX directory",
        ["Santral rehberi"] = "PBX directory",
        ["Santral rehberi boş."] = "The PBX directory is empty.",
        ["{0} kişi eklendi, {1} numara zaten rehberde kayıtlıydı."] = "{0} contacts added, {1} numbers were already saved.",
        ["Santraldeki ses kayıtlarını bu bilgisayara da kaydet"] = "Also save PBX call recordings on this computer",
        ["Görüşmeyi santral kaydeder; görüşme bitince kayıt santralden alınıp bu klasöre WAV olarak yazılır. Santral API ayarı gerekir."] = "The PBX records calls; after each call the recording is fetched and saved here as WAV. Requires the PBX API settings.",
        ["Kayıtlar santralden alınır; önce Santral API bilgilerini girin."] = "Recordings come from the PBX; enter the PBX API settings first.",
        ["Santral kaydını dinle"] = "Play PBX recording",
        ["Kayıt santralden alınıyor…"] = "Fetching recording from the PBX…",
        ["Bu görüşmenin santralde kaydı bulunamadı."] = "No PBX recording was found for this call.",
        ["Santraldeki kayıt dosyası boş."] = "The PBX recording file is empty.",
        ["Kayıt santralden indirilemedi."] = "Could not download the recording.",
        ["Ses kaydı kayıt klasörüne yazılamadı"] = "Could not write the recording to the folder",
        ["Oynat / duraklat"] = "Play / pause",
        ["Farklı kaydet…"] = "Save as…",
        ["WAV dosyası"] = "WAV file",
        ["Kişi ekle"] = "Add contact",
        ["Kişiyi düzenle"] = "Edit contact",
        ["Numarayı girin."] = "Enter the number.",
        ["Adı girin."] = "Enter the name.",

        // === Arayan kartı düğmeleri / uyarılar ===
        ["Yanıtla"] = "Answer",
        ["Reddet"] = "Decline",
        ["Çağrıyı aktar"] = "Transfer call",
        ["Ad veya numara yazın"] = "Type a name or number",
        ["Dahililer"] = "Extensions",
        ["Manuel"] = "Manual",
        ["Kişi kaydet"] = "Save contact",
        ["Konuşarak aktar"] = "Attended transfer",
        ["Yönetici parolası"] = "Administrator password",
        ["Bu ayarları açmak için yönetici parolasını girin."] = "Enter the administrator password to open these settings.",
        ["Çağrı cevaplandığında veya sonlandığında tuşlama yapabilirsiniz."] = "You can use the keypad once the call is answered or ended.",
        ["Santral API ayarlı"] = "PBX API set up",
        ["Santrale bağlı değil"] = "Not connected to the PBX",
        ["Çok fazla yanlış deneme. {0} sn sonra yeniden deneyin."] = "Too many wrong attempts. Try again in {0} s.",
        ["SMS API adresi yalnızca https://….telsam.com.tr olabilir."] = "The SMS API address can only be https://….telsam.com.tr.",
        ["Santral API adresi, hesaptaki santral sunucusuyla aynı olmalı."] = "The PBX API address must be the same as the account's PBX server.",
        ["Gönderim durduruluyor; kalan alıcılara gönderilmeyecek."] = "Stopping; the remaining recipients will not be sent to.",
        ["Gönderim sürüyor, lütfen bekleyin."] = "Sending, please wait.",
        ["Gönderilmedi"] = "Not sent",

        // === CRM / SMS / ses hataları ===
        ["CRM hesabı görüşme bitince etkinleşecek"] = "The CRM account will be activated when the call ends",
        ["SMS kredisi yetersiz"] = "Insufficient SMS credit",
        ["Gönderici adı geçersiz"] = "Invalid sender name",
        ["SMS sağlayıcısına giriş yapılamadı"] = "Could not sign in to the SMS provider",
        ["SMS sağlayıcısı yanıt vermedi"] = "The SMS provider did not respond",
        ["Mesajda bağlantıya izin verilmiyor"] = "Links are not allowed in the message",
        ["SMS kredisi yetersiz."] = "Insufficient SMS credit.",
        ["SMS gönderici adı (başlık) geçersiz; CRM yöneticisine bildirin."] = "The SMS sender name is invalid; tell your CRM administrator.",
        ["CRM, SMS sağlayıcısına giriş yapamadı; CRM yöneticisine bildirin."] = "The CRM could not sign in to the SMS provider; tell your CRM administrator.",
        ["SMS sağlayıcısı şu an yanıt vermiyor, biraz sonra yeniden deneyin."] = "The SMS provider is not responding; try again shortly.",
        ["Mesajda bağlantıya (adres) izin verilmiyor."] = "Links (addresses) are not allowed in the message.",
        ["Çok sık SMS gönderildi, biraz sonra yeniden deneyin."] = "Too many SMS sent; try again shortly.",
        ["Başka yerde yanıtlandı"] = "Answered elsewhere",
        ["Kayıt dosyası çalınamadı."] = "The recording could not be played.",
        ["Aç"] = "Open",

        // === Parola / SMS / aktarma kartı ===
        ["Parola yanlış."] = "Wrong password.",
        ["SMS hesabı ayarlı"] = "SMS account set up",
        ["Kalan SMS kredisi"] = "Remaining SMS credit",
        ["Kalan kredi: {0}"] = "Remaining credit: {0}",
        ["Parola kayıtlı. Değiştirmek için yenisini yazın, korumak için boş bırakın."] = "A password is saved. Type a new one to change it, leave blank to keep it.",
        ["SMS hesabı ayarlanmadı (Ayarlar → SMS ayarları)"] = "SMS account not set up (Settings → SMS settings)",
        ["SMS parolası okunamadı. Ayarlar → SMS ayarları'ndan parolayı yeniden girin."] = "SMS password could not be read. Re-enter it in Settings → SMS settings.",
        ["Rehbere kaydet"] = "Save to contacts",
        ["Evet"] = "Yes",
        ["Aktardığınız {0} numarası rehberde kayıtlı değil. Kaydetmek ister misiniz?"] = "The number {0} you transferred to is not in your contacts. Do you want to save it?",
        ["Çağrı karşı tarafa yönlendirilir, sizin görüşmeniz biter."] = "The call is forwarded to the other party and your call ends.",
        ["Arayan beklerken önce aktaracağınız kişiyle konuşursunuz."] = "You talk to the transfer target first while the caller waits.",
        ["Bir kişi seçin veya numara yazın."] = "Select a contact or type a number.",
        ["Eşleşen kayıt yok"] = "No matches", ["Aktarılacak kişi yok"] = "Nothing to transfer to",

        // === CRM bağlantısı ===
        ["SSO kodu ile bağlan"] = "Connect with SSO code",
        ["Bağlan"] = "Connect",
        ["Web CRM kodunu girin; dahiliniz ve şifreniz otomatik gelir."] = "Enter your Web CRM code; your extension and password are filled in automatically.",
        ["veya santral bilgileriyle giriş yapın"] = "or sign in with your PBX details",
        ["crm.selleza.com → Profilim → Masaüstü softphone bölümünden tek kullanımlık kodu alın. Dahiliniz ve şifreniz otomatik kaydedilir."] = "Get a one-time code at crm.selleza.com → My profile → Desktop softphone. Your extension and password are saved automatically.",
        ["Doğrulama kodu"] = "Verification code",
        ["8 haneli kod"] = "8-digit code",
        ["Kod 8 hanelidir, 5 dakika geçerlidir ve bir kez kullanılabilir."] = "The code has 8 digits, is valid for 5 minutes and can be used once.",
        ["CRM ile doğrulanıyor…"] = "Verifying with the CRM…",
        ["CRM'e bağlı"] = "Connected to CRM",
        ["CRM'e bağlı · {0}"] = "Connected to CRM · {0}",
        ["Santral, dahili ve şifre CRM'den yönetilir; web panelinde değişince burada kendiliğinden güncellenir."] = "PBX, extension and password are managed by the CRM; changes in the web panel are applied here automatically.",
        ["Son eşitleme: {0}"] = "Last sync: {0}",
        ["Bu bilgi CRM'den yönetiliyor"] = "This is managed by the CRM",
        ["Bu ayarlar CRM'den yönetiliyor"] = "These settings are managed by the CRM",
        ["CRM bağlantısını kaldır"] = "Disconnect from CRM",
        ["Bağlantıyı kaldır"] = "Disconnect",
        ["CRM bağlantısı"] = "CRM connection",
        ["CRM bilgileri güncel"] = "CRM details are up to date",
        ["Hesabı görüntüle"] = "View account",
        ["Şimdi eşitle"] = "Sync now",
        ["Santral kaydı kapalı (geliştirme)"] = "PBX registration disabled (development)",
        ["Santral adresi, dahili ve parolanızla giriş yapabilir ya da crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alıp yeniden bağlanabilirsiniz."] = "You can sign in with your PBX address, extension and password, or get a new code at crm.selleza.com → My profile → Desktop softphone and connect again.",
        ["Bu bilgisayarın CRM bağlantısı kaldırılsın mı? Cihaz CRM'deki listeden de kaldırılır, CRM'den gelen hesap silinir; santral adresi, dahili ve parolanızla giriş yapabilirsiniz."] = "Disconnect this computer from the CRM? The device is also removed from the CRM list and the account provided by the CRM is deleted; you can sign in with your PBX address, extension and password.",
        ["CRM bağlantısı kaldırılıyor…"] = "Disconnecting from the CRM…",
        ["Bağlantı bu bilgisayardan kaldırıldı, ancak CRM'e ulaşılamadığı için cihaz CRM'deki listede görünmeye devam ediyor. crm.selleza.com → Profilim → Masaüstü softphone'dan kaldırabilirsiniz."] = "The connection was removed from this computer, but the CRM could not be reached, so the device is still listed in the CRM. You can remove it at crm.selleza.com → My profile → Desktop softphone.",
        ["En az {0} sürümü gerekli."] = "Version {0} or later is required.",
        ["Bu işlem için CRM'de yetkiniz yok."] = "You don't have permission for this in the CRM.",
        ["Firmanızın SMS hesabı CRM'de ayarlanmamış. Firma yöneticinize başvurun."] = "Your company's SMS account is not set up in the CRM. Contact your company administrator.",
        ["CRM isteği geçersiz buldu."] = "The CRM rejected the request.",
        ["İYS onayı yok"] = "No IYS consent",
        ["Aynı SMS yakın zamanda gönderilmiş"] = "The same SMS was sent recently",
        ["Gönderilemedi"] = "Not sent",
        ["Bir seferde gönderilebilecek alıcı sayısı aşıldı."] = "Too many recipients for one send.",
        ["Mesaj çok uzun."] = "The message is too long.",
        ["Şablondaki bir değişken bu alıcı için doldurulamadı."] = "A template variable could not be filled for this recipient.",
        ["SMS hesabı CRM'den alınıyor…"] = "Loading the SMS account from the CRM…",
        ["Firma politikası web telefonu ile masaüstü softphone'un aynı anda kullanılmasına izin vermiyor. Tarayıcıdaki telefonu kapatıp yeniden deneyin."] = "Your company's policy doesn't allow the web phone and the desktop softphone at the same time. Close the phone in the browser and try again.",
        ["Kod 8 haneli olmalı."] = "The code must have 8 digits.",
        ["Kod hatalı ya da süresi dolmuş. Kodlar 5 dakika geçerlidir ve bir kez kullanılabilir; crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alın."] = "The code is wrong or has expired. Codes are valid for 5 minutes and can be used once; get a new code at crm.selleza.com → My profile → Desktop softphone.",
        ["Bu cihazın CRM bağlantısı kaldırıldı."] = "This device's CRM connection has been removed.",
        ["CRM bağlantı bilgisi bu Windows kullanıcısında okunamadı. crm.selleza.com → Profilim → Masaüstü softphone'dan yeni kod alıp yeniden bağlanın."] = "The CRM connection could not be read for this Windows user. Get a new code at crm.selleza.com → My profile → Desktop softphone and connect again.",
        ["Bu sürüm firma politikası gereği kullanılamıyor, lütfen güncelleyin."] = "This version can't be used under your company's policy; please update.",
        ["Hesabınıza bağlanabilecek en fazla cihaz sayısına ulaşıldı. crm.selleza.com → Profilim → Masaüstü softphone'dan kullanmadığınız bir cihazı kaldırıp yeniden deneyin."] = "Your account has reached the maximum number of devices. Remove a device you no longer use at crm.selleza.com → My profile → Desktop softphone and try again.",
        ["Firma politikası bu bilgisayardan bağlanmaya izin vermiyor. Firma yöneticinize başvurun."] = "Your company's policy doesn't allow connecting from this computer. Contact your company administrator.",
        ["CRM'de size atanmış bir dahili yok. Firma yöneticinizden dahili atamasını isteyin."] = "No extension is assigned to you in the CRM. Ask your company administrator to assign one.",
        ["Firmanızın santral bağlantısı CRM'de ayarlanmamış. Firma yöneticinize başvurun."] = "Your company's PBX connection is not set up in the CRM. Contact your company administrator.",
        ["CRM kullanıcı hesabınız etkin değil."] = "Your CRM user account is not active.",
        ["Firmanızın CRM hesabı askıya alınmış."] = "Your company's CRM account is suspended.",
        ["Çok fazla deneme yapıldı. {0} sn sonra yeniden deneyin."] = "Too many attempts. Try again in {0} s.",
        ["Çok fazla deneme yapıldı. Biraz sonra yeniden deneyin."] = "Too many attempts. Try again shortly.",
        ["CRM sunucusuna ulaşılamadı. İnternet bağlantınızı denetleyin."] = "Could not reach the CRM server. Check your internet connection.",
        ["CRM sunucusu zamanında yanıt vermedi. Biraz sonra yeniden deneyin."] = "The CRM server did not respond in time. Try again shortly.",
        ["CRM sunucusunun güvenlik sertifikası doğrulanamadı; bağlantı kesildi."] = "The CRM server's security certificate could not be verified; the connection was closed.",
        ["CRM sunucusunda bir sorun oluştu. Biraz sonra yeniden deneyin."] = "The CRM server had a problem. Try again shortly.",
        ["CRM sunucusu bu isteği tanımadı. Uygulamayı güncelleyip yeniden deneyin."] = "The CRM server did not recognise this request. Update the app and try again.",
        ["CRM adresi https:// ile başlamalı (http yalnızca bu bilgisayardaki geliştirme sunucusu için)."] = "The CRM address must start with https:// (http only for a development server on this computer).",
        ["CRM sunucusu beklenmeyen bir yanıt döndü."] = "The CRM server returned an unexpected response.",
    };
}

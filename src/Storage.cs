/*
 * Keeps the app's local state as JSON files in one data folder and writes the optional log. The
 * folder is taken from an environment variable when set, otherwise AppData plus the product folder
 * name. Save writes a temp file, flushes it and swaps it in, keeping the previous file as .bak.
 * Load reads through TryRead, which retries briefly on I/O errors; on a damaged file it keeps a
 * .bozuk copy and falls back to the .bak. After each deserialisation Normalize replaces nulls with
 * defaults and drops null list entries. Passwords are held as DPAPI CurrentUser ciphertext in
 * Base64, and every log line goes through one locked writer that rotates the file.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Softphone;

/// <summary>
/// Process-wide logger: Write stamps each line and hands it to Storage.AppendLog, and nothing is
/// written while Enabled is false.
/// </summary>
public static class Log
{
    /// <summary>
    /// Açıksa her satır <see cref="Storage.AppendLog"/> ile softphone.log dosyasına yazılır.
    /// </summary>
    public static bool Enabled { get; set; }

    public static void Write(string text)
    {
        if (!Enabled)
            return;
        // Local time in yyyy-MM-dd HH:mm:ss, then the text and Environment.NewLine, so each call
        // produces one line.
        Storage.AppendLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {text}{Environment.NewLine}");
    }
}

/// <summary>Hesap listesi ve etkin hesap.</summary>
public sealed class AccountBook
{
    public List<Account> Accounts { get; set; } = [];

    /// <summary>-1 = hiçbiri.</summary>
    public int Active { get; set; } = -1;

    /// <summary>
    /// Null when Active is -1 or past the end, e.g. Active 2 with two accounts.
    /// </summary>
    [JsonIgnore]
    public Account? Current => Active >= 0 && Active < Accounts.Count ? Accounts[Active] : null;
}

/// <summary>
/// Telefon hesabı. Varsayılan değerler, dosyada alanı olmayan eski kayıtlarda kullanılır.
/// </summary>
public sealed class Account
{
    /// <summary>
    /// LoadAccounts migrates an old single account only when this is true.
    /// </summary>
    public bool IsComplete =>
        User.Length > 0 && Server.Length > 0 && ProtectedPassword.Length > 0;

    /// <summary>Boşsa <see cref="Server"/> kullanılır.</summary>
    public string Domain { get; set; } = "";

    /// <summary>Digest kullanıcı adı. Boşsa <see cref="User"/>.</summary>
    public string AuthUser { get; set; } = "";

    /// <summary>
    /// DPAPI CurrentUser/Base64 — yalnızca bu Windows hesabında çözülür.
    /// Şifre düz metin olarak diske yazılmaz.
    /// </summary>
    public string ProtectedPassword { get; set; } = "";

    /// <summary>
    /// An empty Domain uses Server, so Domain "" with Server "pbx.local" gives "pbx.local".
    /// </summary>
    public string EffectiveDomain => string.IsNullOrEmpty(Domain) ? Server : Domain;

    /// <summary>
    /// An empty AuthUser falls back to User, e.g. User "101" gives "101".
    /// </summary>
    public string EffectiveAuthUser => string.IsNullOrEmpty(AuthUser) ? User : AuthUser;

    public bool EncryptMedia { get; set; }

    public int LocalPort { get; set; }

    /// <summary>
    /// Default for records missing the field; Normalize writes the same address when the file holds
    /// null.
    /// </summary>
    public string Server { get; set; } = AppInfo.DefaultServer;
    public string Proxy { get; set; } = "";
    public string User { get; set; } = "";

    /// <summary>Görünen ad.</summary>
    public string DisplayName { get; set; } = "";

    public string Transport { get; set; } = "";

    public string PublicAddress { get; set; } = "";

    public string StunServer { get; set; } = "";

    /// <summary>Listede gösterilen ad.</summary>
    [JsonIgnore]
    public string Label =>
        DisplayName.Length > 0 ? $"{DisplayName} ({User})" : $"{User} · {Server}";

    /// <summary>True: hesap CRM'den geldi.</summary>
    public bool CrmManaged { get; set; }
}

/// <summary>Rehber kaydı.</summary>
public sealed class Contact
{
    public string Name { get; set; } = "";
    public string Number { get; set; } = "";
}

/// <summary>Son çağrılar.</summary>
public sealed class CallRecord
{
    public string Number { get; set; } = "";
    public DateTime Started { get; set; }

    /// <summary>"Gelen" | "Giden" gibi yön değeri.</summary>
    public string Direction { get; set; } = "";

    /// <summary>Gelen için: "Cevaplanan" | "Reddedilen" | "Cevapsız". Giden için boş.</summary>
    public string Info { get; set; } = "";
    public int Seconds { get; set; }

    /// <summary>Çağrının hattı. Eski kayıtlarda boş.</summary>
    public string Line { get; set; } = "";

    /// <summary>
    /// ContactName is not stored, so after loading IsSaved is false until ContactName is filled in.
    /// </summary>
    [JsonIgnore]
    public bool IsSaved => ContactName.Length > 0;

    [JsonIgnore]
    public string Display => IsSaved ? ContactName : Number;

    /// <summary>
    /// Compares the exact Turkish values, so only an incoming record with Info "Cevapsız" counts as
    /// missed.
    /// </summary>
    [JsonIgnore]
    public bool IsMissed => Direction == "Gelen" && Info == "Cevapsız";

    /// <summary>
    /// 75 seconds gives "01:15", 3700 gives "1:01:40"; zero gives an empty string.
    /// </summary>
    [JsonIgnore]
    public string Duration => Seconds > 0 ? TimeSpan.FromSeconds(Seconds).ToString(Seconds >= 3600 ? "h\\:mm\\:ss" : "mm\\:ss") : "";

    /// <summary>Çevrilmiş yön metni; hat biliniyorsa parantezde eklenir.</summary>
    [JsonIgnore]
    public string DirectionText => (IsMissed ? Loc.T(Direction) + " · " + Loc.T(Info) : Loc.T(Direction)) + LinePart;

    /// <summary>
    /// Any direction other than "Gelen", empty included, gets the outgoing arrow.
    /// </summary>
    [JsonIgnore]
    public string DirectionGlyph => Direction == "Gelen" ? "↙" : "↗";

    /// <summary>
    /// The number is added only when the name is displayed instead, and Info is left out for missed
    /// calls because DirectionText already shows it.
    /// </summary>
    [JsonIgnore]
    public string Detail => $"{Started:dd.MM.yyyy HH:mm}" + (IsSaved ? " · " + Number : "")
                          + (Info.Length > 0 && !IsMissed ? " · " + Loc.T(Info) : "");

    /// <summary>
    /// Line "2" gives " (2)"; an empty Line adds nothing.
    /// </summary>
    private string LinePart => Line.Length > 0 ? " (" + Line + ")" : "";

    /// <summary>Rehberdeki ad; dosyaya yazılmaz.</summary>
    [JsonIgnore]
    public string ContactName { get; set; } = "";
}

public static class Storage
{
    /// <summary>
    /// Number of newest-first records SaveCalls keeps unconditionally.
    /// </summary>
    private const int MaxCalls = 500;

    /// <summary>
    /// Resolved once at type initialisation; a non-empty environment value replaces the AppData
    /// path.
    /// </summary>
    private static readonly string Folder = Environment.GetEnvironmentVariable("SELLEZA_DATA_DIR") is { Length: > 0 } custom
        ? custom
        : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            AppInfo.DataFolder);

    public static string LogPath => Path.Combine(Folder, "softphone.log");

    /// <summary>
    /// Creates the folder on each call, so callers can write to the returned path directly.
    /// </summary>
    public static string DataFile(string name)
    {
        Directory.CreateDirectory(Folder);
        return Path.Combine(Folder, name);
    }

    /// <summary>
    /// A missing or unreadable file yields a new Settings with its initializer defaults.
    /// </summary>
    public static Settings LoadSettings() => Load<Settings>("settings.json") ?? new();

    public static void SaveSettings(Settings settings) => Save("settings.json", settings);

    private static readonly object LogLock = new();
    /// <summary>
    /// Only read and changed inside LogLock.
    /// </summary>
    private static int _logWrites; // boyut denetimi her 200 satırda bir yapılır

    /// <summary>
    /// Tüm iş parçacıkları için tek yazıcı; dosya 5 MB'ı aşınca softphone.old.log'a taşınır.
    /// </summary>
    public static void AppendLog(string line)
    {
        // One lock serialises appends and rotation from all threads.
        lock (LogLock)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // Size is checked on writes 1, 201, 401 and so on; a file over 5,242,880 bytes is
                // renamed, replacing any older softphone.old.log, so at most two log files exist.
                if (++_logWrites % 200 == 1 && File.Exists(LogPath)
                    && new FileInfo(LogPath).Length > 5 * 1024 * 1024)
                    File.Move(LogPath, Path.Combine(Folder, "softphone.old.log"), true);
                // An I/O or access error here is swallowed, so logging never throws to the caller.
                File.AppendAllText(LogPath, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    /// <summary>
    /// Eski sürümde yalnız tek hesap vardı (<c>account.json</c>). Şimdi birden çok hesap;
    /// eski dosya kendiliğinden taşınır.
    /// </summary>
    public static AccountBook LoadAccounts()
    {
        // Load returns null both for a missing file and for one that, with its backup, could not
        // be read.
        var book = Load<AccountBook>("accounts.json");
        if (book is not null)
            return book;

        // Dosya var ama okunamıyorsa eski hesap taşınmaz.
        if (File.Exists(Path.Combine(Folder, "accounts.json")))
            return new AccountBook();

        // Reached only when accounts.json does not exist; the old single-account file is read
        // instead.
        var migrated = Load<Account>("account.json");
        book = new AccountBook();
        // A missing or incomplete old account gives an empty book and nothing is saved.
        if (migrated?.IsComplete == true)
        {
            book.Accounts.Add(migrated);
            book.Active = 0;
            // Writing accounts.json here makes later starts skip migration; account.json itself is
            // left in place.
            SaveAccounts(book);
        }
        return book;
    }

    public static void SaveAccounts(AccountBook book) => Save("accounts.json", book);

    /// <summary>
    /// Null when crm.json is missing or unreadable.
    /// </summary>
    public static CrmLink? LoadCrmLink() => Load<CrmLink>("crm.json");

    public static void SaveCrmLink(CrmLink link) => Save("crm.json", link);

    public static void DeleteCrmLink()
    {
        try
        {
            // File.Delete does not throw for a missing file, so deleting twice is harmless.
            File.Delete(Path.Combine(Folder, "crm.json"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Write("crm.json silinemedi: " + ex.Message);
        }
    }

    /// <summary>Etkin hesabı döndürür; yoksa boş hesap.</summary>
    public static Account LoadAccount() => LoadAccounts().Current ?? new();

    public static List<Contact> LoadContacts() => Load<List<Contact>>("contacts.json") ?? [];

    public static void SaveContacts(List<Contact> contacts) => Save("contacts.json", contacts);

    public static List<CallRecord> LoadCalls() => Load<List<CallRecord>>("calls.json") ?? [];

    public static void SaveCalls(List<CallRecord> calls, Func<string, bool> isSaved)
    {
        // İlk MaxCalls kayıt tutulur; sonrasında yalnız rehberde olmayan ve
        // henüz görülmemiş numaralar, toplam 1000 kayda kadar eklenir.
        if (calls.Count > MaxCalls)
        {
            // Collects PhoneNumber.Key of each of the first MaxCalls numbers, so later duplicates
            // can be recognised.
            var known = calls.Take(MaxCalls).Select(c => PhoneNumber.Key(c.Number)).ToHashSet();
            var keep = calls.Take(MaxCalls).ToList();
            foreach (var extra in calls.Skip(MaxCalls))
            {
                // Caps the saved list at 1000 records.
                if (keep.Count >= 1000) break;
                // Skips numbers found in contacts and keys already seen; Add also records each new
                // key, so repeats among the extras are dropped too. Example: 700 calls, of which
                // the last 200 hold 40 contacts and 100 repeats, gives 560 saved.
                if (isSaved(extra.Number) || !known.Add(PhoneNumber.Key(extra.Number))) continue;
                keep.Add(extra);
            }
            // The caller's list is trimmed in place, so it matches what is saved.
            calls.Clear();
            calls.AddRange(keep);
        }
        Save("calls.json", calls);
    }

    /// <summary>
    /// Şifreyi DPAPI (CurrentUser) ile korur; düz metin diske yazılmaz.
    /// </summary>
    public static string Protect(string password) =>
        Convert.ToBase64String(
            ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Reverses Protect only for the same Windows user; invalid Base64 or foreign ciphertext throws
    /// FormatException or CryptographicException.
    /// </summary>
    public static string Unprotect(string value) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(value), null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// Returns default when the file is missing, or when both it and its .bak fail to read.
    /// </summary>
    private static T? Load<T>(string name)
    {
        string path = Path.Combine(Folder, name);
        if (!File.Exists(path))
            return default;

        if (TryRead(path, out T? value, out string failure))
            return value;

        Log.Write(name + " okunamadı: " + failure);
        // Bozuk dosyanın kopyası saklanır, sonra .bak yedeği denenir.
        try { File.Copy(path, path + ".bozuk", true); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        // The backup is tried only if a .bak exists; its own failure reason is not logged.
        if (File.Exists(path + ".bak") && TryRead(path + ".bak", out T? backed, out _))
        {
            Log.Write(name + " için son sağlam kopya kullanılıyor");
            return backed;
        }
        return default;
    }

    /// <summary>Geçici kilide karşı IOException'da birkaç kez yeniden dener.</summary>
    private static bool TryRead<T>(string path, out T? value, out string error)
    {
        value = default;
        error = "";
        // Attempts 0 to 3 retry an IOException after 100 ms; on the fifth attempt it goes to the
        // second catch, so at most five reads and about 400 ms of waiting.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                value = JsonSerializer.Deserialize<T>(File.ReadAllText(path));
                // Runs before the null check; a null value matches no case in Normalize.
                Normalize(value);
                // A file holding JSON null gives false with an empty error message.
                return value is not null;
            }
            catch (IOException ex) when (attempt < 4)
            {
                error = ex.Message;
                Thread.Sleep(100);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                            or JsonException or NotSupportedException)
            {
                // Unreadable or malformed content ends the attempt with the exception message as
                // the reason.
                error = ex.Message;
                return false;
            }
        }
    }

    /// <summary>Dosyada eksik ya da null gelen alanları varsayılanlarla doldurur.</summary>
    private static void Normalize<T>(T value)
    {
        // Matches on the runtime type; types with no case pass through unchanged.
        switch (value)
        {
            case Account account:
                account.Server ??= AppInfo.DefaultServer;
                account.Proxy ??= "";
                account.User ??= "";
                account.Domain ??= "";
                account.AuthUser ??= "";
                account.ProtectedPassword ??= "";
                account.DisplayName ??= "";
                account.Transport ??= "";
                account.PublicAddress ??= "";
                account.StunServer ??= "";
                break;

            case AccountBook book:
                book.Accounts ??= [];
                // Null array entries are removed first, so the per-account normalising below never
                // sees null.
                book.Accounts.RemoveAll(a => a is null);
                book.Accounts.ForEach(Normalize);
                // Clamps an invalid index: Active 3 with two accounts becomes 0, and any value
                // with no accounts becomes -1.
                if (book.Active >= book.Accounts.Count || book.Active < 0)
                    book.Active = book.Accounts.Count > 0 ? 0 : -1;
                break;

            case CrmLink link:
                link.DeviceId ??= "";
                link.ProtectedToken ??= "";
                link.Extension ??= "";
                link.Email ??= "";
                link.TenantName ??= "";
                break;

            case Settings settings:
                settings.RingtonePath ??= "";
                settings.RingDevice ??= "";
                settings.SpeakerDevice ??= "";
                settings.MicrophoneDevice ??= "";
                settings.Theme ??= "koyu";
                settings.VoicemailNumber ??= "";
                settings.Language ??= "";
                // Keeps allowed names in file order without repeats, so
                // ["PCMU","opus","PCMU","pcma"] becomes ["PCMU"].
                settings.Codecs = (settings.Codecs ?? []).Where(c => c is not null && Settings.AllowedCodecs.Contains(c)).Distinct().ToList();
                // An empty result restores all allowed codecs in their default order.
                if (settings.Codecs.Count == 0) settings.Codecs = [.. Settings.AllowedCodecs];
                settings.RecordingFolder ??= "";
                settings.Pbx ??= new();
                settings.Pbx.Url ??= "";
                settings.Pbx.User ??= "";
                settings.Pbx.ProtectedPassword ??= "";
                settings.Sms ??= new();
                // Only an explicit null ApiUrl gets the default SMS address.
                settings.Sms.ApiUrl ??= SmsSettings.DefaultApiUrl;
                settings.Sms.User ??= "";
                settings.Sms.ProtectedPassword ??= "";
                settings.Sms.Sender ??= "";
                // Null templates are dropped before their fields are filled.
                settings.Sms.Templates = (settings.Sms.Templates ?? []).Where(t => t is not null).ToList();
                settings.Sms.Templates.ForEach(t =>
                {
                    t.Name ??= "";
                    t.Text ??= "";
                });
                break;

            case List<Contact> contacts:
                // Null entries are removed and empty strings replace null names and numbers.
                contacts.RemoveAll(c => c is null);
                contacts.ForEach(c => { c.Name ??= ""; c.Number ??= ""; });
                break;

            case List<CallRecord> calls:
                // Null records are removed; Started and Seconds need no repair because they are
                // value types.
                calls.RemoveAll(c => c is null);
                calls.ForEach(c =>
                {
                    c.Number ??= "";
                    c.Direction ??= "";
                    c.Info ??= "";
                    c.Line ??= "";
                });
                break;
        }
    }

    /// <summary>Kesintide dosyayı yarım yazmamak için geçici dosyaya yaz, sonra yerine taşı.</summary>
    private static void Save<T>(string name, T value)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, name);
            // FileMode.Create overwrites any .tmp left by an interrupted save.
            string temp = path + ".tmp";

            // Flush(true): veri önbellekte kalmadan diske yazılır.
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Serialises straight into the temp file's stream, without building a string
                // first.
                JsonSerializer.Serialize(stream, value);
                stream.Flush(true);
            }

            // Var olan dosya .bak yedeği olarak saklanır.
            if (File.Exists(path))
                File.Replace(temp, path, path + ".bak", true);
            else
                File.Move(temp, path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The caller is not told of the failure; it is only logged, and only when logging is
            // enabled.
            Log.Write(name + " kaydedilemedi: " + ex.Message);
        }
    }
}

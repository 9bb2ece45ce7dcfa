/*
 * Defines the settings model that is serialised to JSON: device choices, flags, theme, language,
 * recording folder, codec order, and nested SMS and PBX API settings with DPAPI-protected
 * passwords. JsonIgnore properties are computed from stored ones and never written. Initializers
 * give a fresh object its defaults, while Storage.Normalize repairs null values after loading. The
 * Clone methods return copies, and the SMS copy also gets its own template list and items.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Softphone;

/// <summary>
/// Uygulama ayarları (settings.json).
///
/// JSON ALANLARI EKLENİRKEN hem üye hem Storage.Normalize güncellenmeli: eski settings.json
/// dosyalarında alan yoktur; Normalize olmadan string üyeler null kalır.
/// </summary>
public sealed class Settings
{
    public string RingtonePath { get; set; } = "";

    /// <summary>CoreAudioApi cihaz id'leri. Boş = Windows varsayılanı.</summary>
    public string RingDevice { get; set; } = "";
    public string SpeakerDevice { get; set; } = "";
    public string MicrophoneDevice { get; set; } = "";

    /// <summary>Yalnız <see cref="AllowedCodecs"/> içindeki adlar; sıra öncelik sırasıdır.</summary>
    public List<string> Codecs { get; set; } = [.. AllowedCodecs];
    public bool AutoAnswer { get; set; }
    public bool DenyIncoming { get; set; }
    public bool SoundEvents { get; set; }
    public bool KeyTones { get; set; }
    public bool EnableLog { get; set; }
    public bool AlwaysOnTop { get; set; }
    /// <summary>
    /// Normalize restores this same "koyu" value when the file holds null.
    /// </summary>
    public string Theme { get; set; } = "koyu";

    /// <summary>Sesli mesaj numarası.</summary>
    public string VoicemailNumber { get; set; } = "";

    /// <summary>Arayüz dili ("tr" | "en" | ""). Boş = Windows arayüz dili.</summary>
    public string Language { get; set; } = "";

    public bool SaveRecordings { get; set; }

    /// <summary>Çağrı kayıtları klasörü; boşsa Belgelerim altındaki sabit varsayılan.</summary>
    public string RecordingFolder { get; set; } = "";

    /// <summary>
    /// Documents, then the data folder name, then "Kayıtlar"; evaluated on each read.
    /// </summary>
    public static string DefaultRecordingFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                     AppInfo.DataFolder, "Kayıtlar");

    /// <summary>
    /// Not stored; an empty RecordingFolder yields DefaultRecordingFolder.
    /// </summary>
    [JsonIgnore]
    public string EffectiveRecordingFolder =>
        string.IsNullOrEmpty(RecordingFolder) ? DefaultRecordingFolder : RecordingFolder;

    /// <summary>
    /// Both nested objects start non-null, and Normalize recreates them if the file gives null.
    /// </summary>
    public SmsSettings Sms { get; set; } = new();

    public PbxApiSettings Pbx { get; set; } = new();

    /// <summary>
    /// Normalize drops any codec name not in this list, matching case-sensitively, and the default
    /// Codecs list is a fresh mutable copy in this same order.
    /// </summary>
    public static readonly IReadOnlyList<string> AllowedCodecs = ["G729", "PCMA", "PCMU"];
}

/// <summary>
/// Santral HTTP API bağlantı bilgileri. Şifre Windows DPAPI ile
/// korunur (Storage.Protect/Unprotect).
/// </summary>
public sealed class PbxApiSettings
{
    public string Url { get; set; } = "";
    public string User { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";

    [JsonIgnore]
    public bool IsConfigured => Url.Length > 0 && User.Length > 0 && ProtectedPassword.Length > 0;

    /// <summary>
    /// A shallow copy is enough here because every member is a string.
    /// </summary>
    public PbxApiSettings Clone() => (PbxApiSettings)MemberwiseClone();
}

/// <summary>
/// Giden SMS hesabı. Şifre DPAPI ile korunur (ProtectedPassword).
/// <see cref="DefaultApiUrl"/> yalnız varsayılandır; kullanıcı Ayarlar'dan değiştirebilir.
/// </summary>
public sealed class SmsSettings
{
    /// <summary>
    /// Used by Normalize only when ApiUrl is null in the file; a new object starts with "".
    /// </summary>
    public const string DefaultApiUrl = "https://sms.telsam.com.tr:9588";

    public string ApiUrl { get; set; } = "";
    public string User { get; set; } = "";
    public string ProtectedPassword { get; set; } = "";
    public string Sender { get; set; } = "";

    /// <summary>0 = GSM7Bit, 1 = Unicode.</summary>
    public int Encoding { get; set; }
    public List<SmsTemplate> Templates { get; set; } = [];

    [JsonIgnore]
    public bool IsConfigured => ApiUrl.Length > 0 && User.Length > 0
                              && ProtectedPassword.Length > 0 && Sender.Length > 0;

    public SmsSettings Clone()
    {
        SmsSettings clone = (SmsSettings)MemberwiseClone();
        // Templates are rebuilt as new objects, so editing the clone's list or items leaves the
        // original untouched.
        clone.Templates = [.. Templates.Select(t => new SmsTemplate { Name = t.Name, Text = t.Text })];
        return clone;
    }
}

public sealed class SmsTemplate
{
    public string Name { get; set; } = "";
    public string Text { get; set; } = "";

    /// <summary>
    /// Returning Name lets a list that shows templates without an item template display their
    /// names.
    /// </summary>
    public override string ToString() => Name;
}

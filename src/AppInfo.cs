/*
 * Holds app-wide constants and a few resolved values: product and data folder names, default
 * server, website, update and CRM API addresses, and paths to bundled sounds and the logo under
 * the app's base directory. The CRM address is re-read from an environment variable on every
 * access. The version is resolved once, lazily, from Velopack's installed-version data, with the
 * assembly version as fallback.
 */
using System.IO;
using System.Reflection;
using Velopack.Locators;

namespace Softphone;

public static class AppInfo
{
    public const string Name = "SELLEZA Information Technologies";

    /// <summary>AppData ve Belgelerim altındaki klasör adı.</summary>
    public const string DataFolder = "SELLEZA Information Technologies";

    public const string DefaultServer = "203.0.113.10";
    public const string Website = "https://selleza.com";

    /// <summary>Güncelleme kontrolünün adresi.</summary>
    public const string UpdateUrl = "https://selleza.com/softphone/";

    /// <summary>CRM entegrasyonunun API kökü.</summary>
    public const string CrmApiUrl = "https://crmapi.selleza.com";

    /// <summary>
    /// Etkin CRM API kökü: ortam değişkeni doluysa o, değilse <see cref="CrmApiUrl"/>.
    /// Test:  set SELLEZA_CRM_API_URL=http://127.0.0.1:7443
    /// </summary>
    public static string EffectiveCrmApiUrl
    {
        get
        {
            // Read on every access; an unset or empty variable falls back to CrmApiUrl.
            string? env = Environment.GetEnvironmentVariable("SELLEZA_CRM_API_URL");
            return string.IsNullOrEmpty(env) ? CrmApiUrl : env;
        }
    }

    /// <summary>
    /// Sürüm Velopack'in kurulu sürüm bilgisinden okunur.
    /// Kurulu değilse (geliştirme/derleme klasöründen çalışma) AssemblyVersion'a düşülür.
    /// </summary>
    public static string Version => _version.Value;

    /// <summary>
    /// Lazy runs the factory once, on the first read of Version, and caches the string.
    /// </summary>
    private static readonly Lazy<string> _version = new(() =>
    {
        try
        {
            // A null version and a thrown exception both lead to the assembly fallback below.
            Velopack.SemanticVersion? v = VelopackLocator.Current.CurrentlyInstalledVersion;
            if (v is not null) return v.ToString();
        }
        catch (Exception)
        {
            // Kurulu değil / manifest bozuk — geliştirme çalıştırması. Sessizce geç.
        }
        return typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    });

    /// <summary>Uygulama klasöründeki Sounds/ altında ses dosyasının yolu.</summary>
    public static string SoundPath(string name) => Path.Combine(AppContext.BaseDirectory, "Sounds", name);

    /// <summary>
    /// Computed once when AppInfo is initialised, unlike SoundPath, which builds its path on every
    /// call.
    /// </summary>
    public static readonly string LogoPath = Path.Combine(AppContext.BaseDirectory, "logo-white.png");
}

/*
 * Starts the app as a single instance per Windows user. Velopack's Run is called first, so its
 * install, update and uninstall hooks can register or unregister the integration before anything
 * else runs. Main then takes a named mutex. A second launch sends its command line over a named
 * pipe with the same name and exits. ListenForCommands reads those commands in the running
 * instance on a background thread. NumberFromLink turns tel:, sip:, sips: or callto: links into a
 * domestic number.
 */
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading;
using Velopack;

namespace Softphone;

/// <summary>
/// Programa giriş noktası: çift tıklandığında yeni bir örnek başlatmak yerine çalışmakta olanı öne getirir.
/// </summary>
public static class Program
{
    /// <summary>Çalışmakta olan örneğe komut göndermek için kullanılan boru adı.</summary>
    private static readonly string InstanceName = @"DevExpress.Softphone." + Environment.UserName;

    /// <summary>Geliştirme ortamında veya disableRegistration dosyası varken sistem kaydı yapılmaz.</summary>
    public static bool RegistrationDisabled =>
        Velopack.Locators.VelopackLocator.Current.CurrentlyInstalledVersion is null || File.Exists("disableRegistration");

    /// <summary>Program açılırken verilen komut satırı.</summary>
    public static string StartCommand { get; private set; } = "";

    [STAThread]
    public static void Main(string[] args)
    {
        VelopackApp.Build()
            .OnAfterInstallFastCallback(_ => Integration.Register(force: false))
            .OnAfterUpdateFastCallback(_ => Integration.Register(force: false))
            .OnBeforeUninstallFastCallback(_ => Integration.Unregister())
            .Run();
        // The arguments are joined with spaces, so a link split across several arguments is
        // rebuilt into one command.
        StartCommand = string.Join(" ", args).Trim();

        // The user name in the mutex and pipe name keeps each user's copy separate. The using
        // statement holds the mutex until Main returns, which is for as long as the app runs.
        using var mutex = new Mutex(true, InstanceName, out var first);
        if (!first)
        {
            // An empty command line still sends "--goster", so the running copy always gets a
            // request.
            SendToRunningInstance(StartCommand.Length > 0 ? StartCommand : "--goster");
            return;
        }

        var app = new App();
        app.InitializeComponent();
        app.Run();
    }

    /// <summary>Başka örneklerden gelen komutları alır.</summary>
    public static void ListenForCommands(Action<string> onCommand)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // A new single-instance server is created for each command and disposed
                    // afterwards, so senders are served one at a time. CurrentUserOnly limits
                    // connections to the same user.
                    using var server = new NamedPipeServerStream(InstanceName, PipeDirection.In,
                        maxNumberOfServerInstances: 1, PipeTransmissionMode.Byte,
                        PipeOptions.CurrentUserOnly);
                    server.WaitForConnection();
                    using var reader = new StreamReader(server);
                    var buffer = new char[1024];
                    // ReadBlock waits until 1024 characters arrive or the sender closes, so longer
                    // input is cut at 1024 characters before the first line is taken.
                    var read = reader.ReadBlock(buffer, 0, buffer.Length);
                    // Yalnızca ilk satır komut sayılır.
                    var command = new string(buffer, 0, read).Split('\n')[0];
                    if (!string.IsNullOrWhiteSpace(command))
                        onCommand(command.Trim());
                }
                catch (Exception ex)
                {
                    Log.Write("Komut kanalı hatası: " + ex.Message);
                    // After any failure the thread waits two seconds before opening a new server,
                    // so a repeating error does not spin the loop.
                    Thread.Sleep(2000);
                }
            }
        })
        { IsBackground = true, Name = "Komut kanalı" }.Start();
    }

    private static void SendToRunningInstance(string command)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out,
                PipeOptions.CurrentUserOnly);
            // Waits up to three seconds for the running copy to accept the connection.
            client.Connect(3000);
            using var writer = new StreamWriter(client) { AutoFlush = true };
            writer.WriteLine(command);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            // Çalışmakta olan örnek kapanırken bağlanılmış olabilir; sessizce geçilir.
        }
    }

    /// <summary>Komut satırındaki tel:, sip: veya benzer bağlantıdan telefon numarasını okur; hiçbiri değilse null.</summary>
    public static string? NumberFromLink(string command)
    {
        var lower = command.ToLowerInvariant();
        var scheme = new[] { "tel:", "sip:", "sips:", "callto:" }.FirstOrDefault(lower.StartsWith);
        if (scheme is null)
            return null;
        // The scheme is matched case-insensitively, and the same number of characters is cut from
        // the original text. For example, "tel:+90%20539%20123%2045%2067" unescapes to "+90 539
        // 123 45 67" and normalizes to "05391234567". For sip, the part before @, ; or ? is used,
        // so "sip:105@host" gives "105".
        var target = Uri.UnescapeDataString(command[scheme.Length..]).TrimStart('/').Trim('"');
        var number = PhoneNumber.Normalize(target.Split('@')[0].Split(';')[0].Split('?')[0]);
        return number.Length > 0 ? number : null;
    }
}

/*
 * Starts the WPF application and turns command strings into actions on the single main window,
 * whether they come with this launch or later. OnStartup installs exception logging, applies the
 * saved language and theme, and creates the window. It then replays the launch command and
 * subscribes to later ones, posting each to the dispatcher so Run executes on the UI thread. The
 * taskbar Jump List uses the same command strings as its arguments.
 */
using System.Diagnostics;
using System.Windows;

namespace Softphone;

public partial class App : Application
{
    public const string ShowCommand = "--goster";
    public const string HiddenCommand = "--gizli";
    public const string SettingsCommand = "--ayarlar";
    public const string AccountCommand = "--hesap";
    public const string WebsiteCommand = "--web";

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Keep the app alive through unexpected exceptions - an alarm system must not die on a handler error.
        DispatcherUnhandledException += (_, args) =>
        {
            Storage.AppendLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} HATA {args.Exception}{Environment.NewLine}");
            // Marking it handled keeps the dispatcher loop running after the error is logged.
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Storage.AppendLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} HATA {args.Exception}{Environment.NewLine}");
            // Marking it observed means the exception is only logged.
            args.SetObserved();
        };
        // This event cannot stop the process from ending; it only leaves a log entry.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Storage.AppendLog($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} HATA (kapanış) {args.ExceptionObject}{Environment.NewLine}");

        var settings = Storage.LoadSettings();
        // An empty saved language means none was chosen, so the default from Loc is used.
        Loc.Set(settings.Language.Length > 0 ? settings.Language : Loc.DefaultLanguage());
        Theme.Set(settings.Theme);

        var window = new MainWindow();
        window.Show();
        // The window is shown before it is hidden, so it is created even for a hidden start.
        if (Program.StartCommand == HiddenCommand) window.Hide();
        UpdateJumpList();

        // Pick up a command sent while we were closed (single-instance handoff).
        if (Program.StartCommand.Length > 0 && Program.StartCommand != HiddenCommand)
            window.Dispatcher.BeginInvoke(() => Run(window, Program.StartCommand));
        // Later commands are posted to the UI dispatcher, so Run executes on the UI thread
        // whatever thread delivers them.
        Program.ListenForCommands(command => Current.Dispatcher.BeginInvoke(() => Run(window, command)));
    }

    /// <summary>
    /// An selleza:arama: link carries a number, not a screen. Running it like --ayarlar would bury the call
    /// under the settings window and hand its number to a window with nothing to put it in.
    /// </summary>
    private static void Run(MainWindow window, string command)
    {
        // Links are checked first: a non-null number means the command was a link, and no screen
        // change follows.
        var number = Program.NumberFromLink(command);
        if (number != null)
        {
            window.DialFromLink(number);
            return;
        }

        // A hidden command leaves the window as it is.
        if (command == HiddenCommand) return;
        // Every other command, including ShowCommand and unknown strings, brings the window
        // forward, and only the three commands below add a follow-up action.
        window.Reveal();
        if (command == SettingsCommand) window.OpenSettings();
        else if (command == AccountCommand) window.OpenAccount();
        else if (command == WebsiteCommand) Process.Start(new ProcessStartInfo(AppInfo.Website) { UseShellExecute = true });
    }

    /// <summary>
    /// Jump List shown when the taskbar icon is right-clicked. Arguments reuse the command vocabulary of
    /// <see cref="Program.ListenForCommands"/>, so a running copy switches screens instead of opening a
    /// second instance.
    /// </summary>
    public static void UpdateJumpList()
    {
        // Without a running Application there is nothing to attach the list to.
        if (Current == null) return;
        var exe = Environment.ProcessPath!;
        // Titles and descriptions pass through Loc.T at call time, so the list reflects the
        // language active when this runs.
        System.Windows.Shell.JumpTask Task(string title, string args, string description) => new()
        {
            Title = Loc.T(title), Arguments = args, Description = Loc.T(description),
            ApplicationPath = exe, IconResourcePath = exe,
        };

        var list = new System.Windows.Shell.JumpList();
        list.JumpItems.Add(Task("Ayarlar", SettingsCommand, "Ses aygıtları, codec ve gelen arama ayarları"));
        list.JumpItems.Add(Task("Hesap", AccountCommand, "Dahili numara, parola ve santral bilgileri"));
        list.JumpItems.Add(Task("Web sitesini ziyaret et", WebsiteCommand, "https://selleza.com"));
        System.Windows.Shell.JumpList.SetJumpList(Current, list);
        // SetJumpList attaches the list to the application, and Apply commits it to the taskbar.
        list.Apply();
    }
}

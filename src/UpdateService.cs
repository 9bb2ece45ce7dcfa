/*
 * Wraps a Velopack UpdateManager created at field initialization, left null if creation throws.
 * Start runs only for an installed app and schedules CheckAsync on a timer. CheckAsync downloads
 * any update, keeps it in _ready, stops further checks and raises UpdateReady with its version.
 * The caller then installs through ApplyAndRestart, or ApplyOnExit on shutdown.
 */
using Velopack;
using Velopack.Sources;

namespace Softphone;

public sealed class UpdateService
{
    private readonly UpdateManager? _manager = CreateManager();
    private UpdateInfo? _ready;
    /// <summary>
    /// Kept in a field so the timer stays referenced while the service lives.
    /// </summary>
    private Timer? _timer;
    /// <summary>
    /// 0 when idle and 1 while a check runs; set through Interlocked.Exchange so overlapping timer
    /// or manual calls return at once.
    /// </summary>
    private int _checking;

    public event Action<string>? UpdateReady;

    public bool IsInstalled => _manager?.IsInstalled == true;
    public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();
    /// <summary>
    /// Falls back to AppInfo.Version when there is no manager or it reports no version.
    /// </summary>
    public string CurrentVersion => _manager?.CurrentVersion?.ToString() ?? AppInfo.Version;

    private static UpdateManager? CreateManager()
    {
        try
        {
            return new UpdateManager(new SimpleWebSource(AppInfo.UpdateUrl));
        }
        catch (Exception ex)
        {
            Log.Write("Güncelleme servisi başlatılamadı: " + ex.Message);
            return null;
        }
    }

    public void Start()
    {
        if (!IsInstalled)
            return;

        // First check 30 seconds after Start, then hourly; the returned task is discarded, and
        // CheckAsync logs its own failures.
        _timer = new Timer(_ => _ = CheckAsync(), null,
            TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
    }

    public async Task CheckAsync()
    {
        if (_manager?.IsInstalled != true || _ready is not null)
            return;
        if (Interlocked.Exchange(ref _checking, 1) != 0)
            return;

        try
        {
            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
                return;

            await _manager.DownloadUpdatesAsync(update);
            _ready = update;
            Log.Write("Güncelleme indirildi: " + ReadyVersion);
            // For timer-driven checks this is raised on a thread-pool thread, not the UI thread.
            UpdateReady?.Invoke(ReadyVersion!);
        }
        catch (Exception ex)
        {
            Log.Write("Güncelleme denetlenemedi: " + ex.Message);
        }
        finally
        {
            // Runs after the early return and after failures too, so the next check can proceed.
            Volatile.Write(ref _checking, 0);
        }
    }

    public bool ApplyAndRestart(bool hidden = false)
    {
        if (_ready is null || _manager is null)
            return false;

        try
        {
            PbxRecordings.PurgeCache();
            _manager.ApplyUpdatesAndRestart(_ready, hidden ? ["--gizli"] : null);
            return true;
        }
        catch (Exception ex)
        {
            Log.Write("Güncelleme kurulamadı: " + ex.Message);
            // Cleared so a later check can download again.
            _ready = null;
            return false;
        }
    }

    public void ApplyOnExit()
    {
        if (_ready is not null && _manager is not null)
            _manager.WaitExitThenApplyUpdates(_ready);
    }
}

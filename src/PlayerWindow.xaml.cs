/*
 * Plays one recording file that is already on disk, with play/pause, a position slider and Save
 * As. MediaPlayer opens the file in the constructor, and playback starts once the window has
 * loaded. A 200 ms timer runs only while playing and moves the slider and time text. UpdateTime
 * sets _updating around its own slider write, so OnSeek can tell those updates from a user drag.
 * Closing the window stops the timer and closes the player.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Softphone;

/// <summary>
/// Kayıt çalar; kaydın farklı bir yere kaydedilmesine de izin verir.
/// </summary>
public partial class PlayerWindow : Window
{
    /// <summary>
    /// The play button shows these characters through the symbol font set on it in the XAML.
    /// </summary>
    private const string PlayGlyph = "\uE768";
    private const string PauseGlyph = "\uE769";

    private readonly MediaPlayer _player = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    private readonly string _path;
    private readonly string _fileName;
    private bool _playing;
    private bool _updating;

    public PlayerWindow(string path, string title, string info, string fileName)
    {
        InitializeComponent();
        Theme.Apply(this);
        _path = path;
        _fileName = fileName;
        TitleText.Text = title;
        InfoText.Text = info;

        // The slider's maximum is known only after the media has opened; until then
        // NaturalDuration has no time span and the total reads 00:00.
        _player.MediaOpened += (_, _) =>
        {
            if (_player.NaturalDuration.HasTimeSpan)
                PositionSlider.Maximum = _player.NaturalDuration.TimeSpan.TotalSeconds;
            UpdateTime();
        };
        // At the end the position is rewound to zero and the button goes back to play, so the next
        // press starts from the beginning.
        _player.MediaEnded += (_, _) =>
        {
            SetPlaying(false);
            _player.Position = TimeSpan.Zero;
            UpdateTime();
        };
        // A file that cannot be played disables the play button and slider for the rest of the
        // window's life; Save As still copies the file.
        _player.MediaFailed += (_, e) =>
        {
            Log.Write("Kayıt çalınamadı: " + e.ErrorException?.Message);
            SetPlaying(false);
            PlayButton.IsEnabled = PositionSlider.IsEnabled = false;
            InfoText.Text = Loc.T("Kayıt dosyası çalınamadı.");
        };
        _timer.Tick += (_, _) => UpdateTime();

        _player.Open(new Uri(path));
        Loaded += (_, _) => SetPlaying(true);
        Closed += (_, _) => { _timer.Stop(); _player.Close(); };
    }

    private void SetPlaying(bool playing)
    {
        _playing = playing;
        // The 250 ms margin catches a position that stopped just short of the end; for a 30 s
        // recording, pressing play at 29.8 s starts again from 0.
        if (playing)
        {
            // Bitmiş kayıt başlatılınca baştan çalsın.
            if (_player.NaturalDuration.HasTimeSpan
                && _player.Position >= _player.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(250))
                _player.Position = TimeSpan.Zero;
            _player.Play();
            _timer.Start();
        }
        else
        {
            _player.Pause();
            _timer.Stop();
        }
        PlayButton.Content = playing ? PauseGlyph : PlayGlyph;
    }

    private void UpdateTime()
    {
        // Setting Value raises ValueChanged. Without the flag, OnSeek would seek the player to the
        // position it has just reported, which would make playback stutter on every timer tick.
        _updating = true;
        PositionSlider.Value = _player.Position.TotalSeconds;
        _updating = false;
        var total = _player.NaturalDuration.HasTimeSpan ? _player.NaturalDuration.TimeSpan : TimeSpan.Zero;
        // The mm format shows only the minutes within the hour, so a recording of 1 h 2 min reads
        // 02:00.
        TimeText.Text = $"{_player.Position:mm\\:ss} / {total:mm\\:ss}";
    }

    private void OnPlayPause(object sender, RoutedEventArgs e) => SetPlaying(!_playing);

    private void OnSeek(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_updating)
        {
            _player.Position = TimeSpan.FromSeconds(e.NewValue);
            UpdateTime();
        }
    }

    /// <summary>Dosya zaten inmiş; santrale tekrar gitmeden kullanıcının seçtiği yere kopyalanır.</summary>
    private void OnSaveAs(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { FileName = _fileName, Filter = Loc.T("WAV dosyası") + " (*.wav)|*.wav" };
        if (dialog.ShowDialog(this) != true)
            return;
        try
        {
            // Overwriting is allowed here because the save dialog asks before replacing a file by
            // default. IO and access errors are shown in a message window.
            File.Copy(_path, dialog.FileName, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageWindow.Info(this, Loc.T("Farklı kaydet…"), Loc.F("Dosya yazılamadı: {0}", ex.Message));
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}

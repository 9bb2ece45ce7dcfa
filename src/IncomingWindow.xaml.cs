/*
 * Shows an incoming call's caller and number in a topmost window at the bottom-right of the work
 * area. It plays the ringtone until a button is pressed or the window closes. The buttons only
 * stop the ring and raise Answered or Rejected, and closing the window is left to the listener.
 */
using System;
using System.Windows;

namespace Softphone;

/// <summary>Gelen çağrı penceresi; karar <see cref="Answered"/> ve <see cref="Rejected"/> olaylarında
/// dinleyene bırakılır, bu pencere yalnız zili susturur.</summary>
public partial class IncomingWindow : Window
{
    private readonly RingPlayer _ring;

    public event Action? Answered;
    public event Action? Rejected;

    public IncomingWindow(string caller, string number, Settings settings)
    {
        InitializeComponent();
        Theme.Apply(this);
        CallerText.Text = caller;
        NumberText.Text = number;
        // Positioned in Loaded because ActualWidth and ActualHeight are only known once
        // SizeToContent has laid the window out.
        Loaded += (_, _) =>
        {
            // Sistem çubuğunun üstüne geçmemek için çalışma alanına göre konumlanıyor.
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        };
        // An empty custom ringtone path falls back to the bundled ringin.wav.
        string ringPath = settings.RingtonePath.Length > 0 ? settings.RingtonePath : AppInfo.SoundPath("ringin.wav");
        _ring = new RingPlayer(ringPath, settings.RingDevice);
        // Kendiliğinden kapanma da zili durdurmalı; yalnız düğmeler durdurursa açık pencere sonsuza
        // kadar çalardı.
        Closed += (_, _) => _ring.Dispose();
    }

    private void OnAnswer(object sender, RoutedEventArgs e) { _ring.Dispose(); Answered?.Invoke(); }
    private void OnReject(object sender, RoutedEventArgs e) { _ring.Dispose(); Rejected?.Invoke(); }
}

/*
 * Loops a ringtone on a chosen output device until the object is disposed. The constructor opens
 * the WAV file, or a ring from Tones.CreateRing when the file is missing or unreadable. It wraps
 * the source in Looping and passes it to AudioDevices.Play. If setup fails, the error is logged
 * and the object disposes itself, so callers can still call Dispose without harm.
 */
using System.IO;
using NAudio.Wave;

namespace Softphone;

/// <summary>
/// Gelen çağrıda zil sesini seçilen çıkış aygıtından, durdurulana dek tekrar tekrar çalar.
/// </summary>
public sealed class RingPlayer : IDisposable
{
    /// <summary>
    /// Null when AudioDevices.Play could not open an output.
    /// </summary>
    private readonly WasapiOut? _output;
    private readonly WaveStream _source;
    /// <summary>
    /// Makes Dispose run only once, even if the constructor has already called it.
    /// </summary>
    private bool _stopped;

    /// <summary>
    /// Dosya yoksa veya açılamıyorsa zil sesi üretilerek çalınır.
    /// </summary>
    public RingPlayer(string path, string? device)
    {
        try
        {
            _source = OpenSource(path);
            _output = AudioDevices.Play(device,
                new Looping(_source).ToSampleProvider());
            if (_output is null)
                Dispose(); // Çıkış açılamadı; kaynak bırakılıyor.
        }
        catch (Exception ex)
        {
            Log.Write("Zil sesi çalınamadı: " + ex.Message);
            Dispose();
        }
    }

    public void Dispose()
    {
        if (_stopped)
            return;
        _stopped = true;

        try
        {
            // The output is stopped before the source it reads from is released. The ?. checks
            // cover a constructor that failed before either field was set.
            _output?.Stop();
            _output?.Dispose();
            _source?.Dispose();
        }
        catch (Exception ex)
        {
            Log.Write("Zil sesi kapatılamadı: " + ex.Message);
        }
    }

    private static WaveStream OpenSource(string path)
    {
        if (File.Exists(path))
        {
            try
            {
                return new WaveFileReader(path);
            }
            catch (Exception ex) when (ex is FormatException or InvalidDataException or IOException)
            {
                // Açılamayan dosyanın yerine üretilen zil çalınır.
                Log.Write("Zil sesi açılamadı: " + ex.Message);
            }
        }
        // Reached when the file is missing or threw one of the caught errors; any other exception
        // goes to the constructor's catch.
        return new WaveFileReader(Tones.CreateRing());
    }

    /// <summary>WaveStream sonuna gelince başına sarıyor; sonsuz zil sesi buradan geliyor.</summary>
    private sealed class Looping(WaveStream source) : IWaveProvider
    {
        public WaveFormat WaveFormat => source.WaveFormat;

        public int Read(Span<byte> buffer)
        {
            var total = 0;
            while (total < buffer.Length)
            {
                // Example: with 1000 bytes left in the source and a 4000-byte buffer, 1000 bytes
                // are read and the next read returns 0. The position then rewinds, and the other
                // 3000 bytes come from the start, so the output gets a full buffer every time.
                var read = source.Read(buffer[total..]);
                if (read == 0)
                {
                    // Baştan okunacak veri yoksa kaynak boştur; sarmak sonsuz döngü olurdu.
                    if (source.Position == 0)
                        break;
                    source.Position = 0;
                    continue;
                }
                total += read;
            }
            return total;
        }
    }
}

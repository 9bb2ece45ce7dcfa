/*
 * Synthesises short mono 16-bit PCM WAV streams in memory and plays them, or WAV files from disk,
 * on the configured speaker. Each playback disposes its own reader and output once it stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace Softphone;

public static class Tones
{
    private const int Rate = 8000;

    /// <summary>
    /// Standard DTMF pairs, with the row frequency as Low and the column frequency as High.
    /// </summary>
    private static readonly Dictionary<char, (int Low, int High)> Keys = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477),
    };

    public static bool IsKey(char key) => Keys.ContainsKey(key);

    public static void PlayKey(char key, Settings settings)
    {
        // Silent when key tones are off or the character is not a keypad key.
        if (!settings.KeyTones || !Keys.TryGetValue(key, out var tone))
            return;
        // 1200 samples at 8000 Hz last 0.15 s. Two sines at 0.2 each peak at 0.4 of full scale.
        Play(new WaveFileReader(CreateWav(1200, i =>
        {
            var t = i / (double)Rate;
            return 0.2 * (Math.Sin(2 * Math.PI * tone.Low * t) + Math.Sin(2 * Math.PI * tone.High * t));
        })), settings);
    }

    private static void Play(WaveStream source, Settings settings)
    {
        try
        {
            var output = AudioDevices.Play(settings.SpeakerDevice, source.ToSampleProvider(), _ => { });
            // With no output there is no stop event to hook, so the source is released here.
            if (output == null)
            {
                source.Dispose();
                return;
            }
            output.PlaybackStopped += (_, _) =>
            {
                output.Dispose();
                source.Dispose();
            };
        }
        catch (Exception ex)
        {
            Log.Write("Ses çalınamadı: " + ex.Message);
            source.Dispose();
        }
    }

    public static void PlayFile(string path, Settings settings)
    {
        try
        {
            // A missing file is skipped silently, and one the reader cannot open is logged.
            if (File.Exists(path))
                Play(new WaveFileReader(path), settings);
        }
        catch (Exception ex)
        {
            Log.Write("Ses dosyası açılamadı: " + ex.Message);
        }
    }

    /// <summary>1 sn çalan, 2 sn sessiz ikili çağrı zili.</summary>
    public static MemoryStream CreateRing() => CreateWav(Rate * 3, i =>
    {
        var t = i / (double)Rate;
        // Samples 0 to 7999 ring and samples 8000 to 23999 stay silent, giving one second on and
        // two off with a peak of 0.6.
        if (i >= Rate)
            return 0.0;
        return 0.3 * (Math.Sin(2 * Math.PI * 440 * t) + Math.Sin(2 * Math.PI * 480 * t));
    });

    /// <summary>
    /// sampleAt should stay within -1 to 1 so that its scaled value fits a short.
    /// </summary>
    private static MemoryStream CreateWav(int samples, Func<int, double> sampleAt)
    {
        var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.ASCII, leaveOpen: true))
        {
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size counts everything after this field: 36 header bytes plus 2 bytes per
            // sample, e.g. 2436 for a keypad tone.
            writer.Write(36 + samples * 2);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            writer.Write(16);
            writer.Write((short)1);
            writer.Write((short)1);
            writer.Write(Rate);
            writer.Write(Rate * 2);
            writer.Write((short)2);
            writer.Write((short)16);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(samples * 2);
            for (var i = 0; i < samples; i++)
                writer.Write((short)(sampleAt(i) * short.MaxValue));
        }
        // Rewound so that a reader starts at the header.
        stream.Position = 0;
        return stream;
    }
}

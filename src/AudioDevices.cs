/*
 * Enumerates WASAPI capture and render endpoints by friendly name, maps a saved name back to a
 * live device, and plays sample providers on a chosen output. Play chains Resolve to find the
 * endpoint, MixFormat to read its shared-mode format, and Adapt to reshape the source to that
 * format before handing it to WasapiOut. Adapt builds its pipeline from a downmix stage, a
 * resampler and a channel fan-out stage. COM and enumeration errors become empty lists, false or
 * null instead of exceptions.
 */
using System.Runtime.InteropServices;

namespace Softphone;

/// <summary>
/// Audio endpoints with friendly names. Devices are remembered by name rather than by index, because an
/// index breaks the moment Windows reorders devices.
/// </summary>
public static class AudioDevices
{
    public static string PreferredMicrophone { get; set; } = "";

    public static IReadOnlyList<string> Inputs() => Names(NAudio.CoreAudioApi.DataFlow.Capture);

    /// <summary>Render endpoints, for picking the playback device.</summary>
    public static IReadOnlyList<string> Outputs() => Names(NAudio.CoreAudioApi.DataFlow.Render);

    static IReadOnlyList<string> Names(NAudio.CoreAudioApi.DataFlow flow)
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            var names = new List<string>();
            // Only active endpoints are listed, and each is disposed as soon as its name is read.
            foreach (var device in enumerator.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active))
                using (device) names.Add(device.FriendlyName);
            // Distinct collapses identical friendly names, so two devices sharing a name appear
            // once.
            return names.Distinct().ToList();
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Write("Ses aygıtları listelenemedi: " + ex.Message);
            // An empty list on failure lets callers show no devices instead of handling an
            // exception.
            return Array.Empty<string>();
        }
    }

    /// <summary>Whether any active microphone is present at all.</summary>
    public static bool HasInput()
    {
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // Only the count of active capture endpoints matters; no names are read.
            return enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active).Count > 0;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>
    /// Resolves a saved device name for capture or render. Tries the exact name, then a name truncated at
    /// 31 characters, and finally falls back to the default communications device, then the console default.
    /// fellBack tells the caller whether the named device was missing.
    /// </summary>
    public static NAudio.CoreAudioApi.MMDevice? Resolve(NAudio.CoreAudioApi.DataFlow flow, string saved, out bool fellBack)
    {
        fellBack = false;
        try
        {
            using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
            // An empty saved name skips the search and goes straight to the defaults, with
            // fellBack left false.
            if (saved.Length > 0)
            {
                var devices = enumerator.EnumerateAudioEndPoints(flow, NAudio.CoreAudioApi.DeviceState.Active).ToList();
                // The prefix match runs only for saved names of 31 or more characters and treats
                // the saved value as a possibly cut-off name. Example: a saved 31-character value
                // matches a device whose longer name begins with those characters, while a
                // 20-character value needs an exact match.
                var match = devices.FirstOrDefault(device => device.FriendlyName == saved) ??
                            (saved.Length >= 31 ? devices.FirstOrDefault(device => device.FriendlyName.StartsWith(saved, StringComparison.Ordinal)) : null);

                // Every enumerated device except the chosen one is released here, since only the
                // match leaves this method.
                foreach (var rest in devices.Where(device => device != match)) rest.Dispose();
                if (match != null) return match; // caller takes ownership and must dispose
                // fellBack is set only when a name was given and nothing matched, and the defaults
                // below are still tried.
                fellBack = true;
            }

            // The communications default comes first, and the console default is used only when
            // there is no communications default; null results when neither exists.
            foreach (var role in new[] { NAudio.CoreAudioApi.Role.Communications, NAudio.CoreAudioApi.Role.Console })
                if (enumerator.HasDefaultAudioEndpoint(flow, role)) return enumerator.GetDefaultAudioEndpoint(flow, role);
            return null;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Write($"Ses aygıtı bulunamadı ({flow}): {ex.Message}");
            return null;
        }
    }

    /// <summary>Master level of the preferred microphone, 0..1 like the slider; null when there is none.</summary>
    public static double? GetMicrophoneVolume()
    {
        try
        {
            using var device = Resolve(NAudio.CoreAudioApi.DataFlow.Capture, PreferredMicrophone, out _);
            return device?.AudioEndpointVolume.MasterVolumeLevelScalar;
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            return null;
        }
    }

    public static void SetMicrophoneVolume(double volume)
    {
        try
        {
            using var device = Resolve(NAudio.CoreAudioApi.DataFlow.Capture, PreferredMicrophone, out _);
            if (device != null) device.AudioEndpointVolume.MasterVolumeLevelScalar = (float)Math.Clamp(volume, 0, 1);
        }
        catch (Exception ex) when (ex is COMException or InvalidOperationException)
        {
            Log.Write("Mikrofon seviyesi ayarlanamadı: " + ex.Message);
        }
    }

    /// <summary>
    /// True when Windows Privacy -> Microphone denies every desktop app - the device side can be perfect and
    /// the microphone still captures silence, with no exception anywhere.
    /// </summary>
    public static bool MicrophoneBlockedByPrivacy()
    {
        // A missing key or value yields null, which is not equal to Deny, so absent settings count
        // as allowed.
        static bool Denied(Microsoft.Win32.RegistryKey? root, string path)
            => string.Equals(root?.OpenSubKey(path)?.GetValue("Value") as string, "Deny", StringComparison.OrdinalIgnoreCase);
        try
        {
            const string path = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\microphone";
            // Any one of the three keys set to Deny, compared case-insensitively, reports a block.
            return Denied(Microsoft.Win32.Registry.LocalMachine, path)
                || Denied(Microsoft.Win32.Registry.CurrentUser, path)
                || Denied(Microsoft.Win32.Registry.CurrentUser, path + @"\NonPackaged");
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or System.IO.IOException)
        {
            // When the registry cannot be read, the microphone is reported as not blocked.
            return false;
        }
    }

    /// <summary>
    /// Shared-mode WASAPI conventionally runs at the device mix format (some drivers refuse anything
    /// else with AUDCLNT_E_UNSUPPORTED_FORMAT), so producers render at it and Adapt resamples from it.
    /// </summary>
    public static NAudio.Wave.WaveFormat MixFormat(NAudio.CoreAudioApi.MMDevice device)
    {
        using var client = device.CreateAudioClient();
        var mix = client.MixFormat;
        // Only the rate and channel count come from the mix format, and the result is always
        // 32-bit float, matching the float samples Adapt produces.
        return NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(mix.SampleRate, mix.Channels);
    }

    /// <summary>
    /// Plays a provider on a render endpoint through shared-mode WASAPI. Returns null when it cannot start,
    /// which callers treat as "no sound" rather than an error.
    /// </summary>
    public static NAudio.Wave.WasapiOut Play(string savedDevice, NAudio.Wave.ISampleProvider source, Action<NAudio.Wave.StoppedEventArgs>? stopped = null)
    {
        NAudio.CoreAudioApi.MMDevice device = null;
        NAudio.Wave.WasapiOut output = null;
        try
        {
            device = Resolve(NAudio.CoreAudioApi.DataFlow.Render, savedDevice, out _);
            // With no render endpoint at all, the result is null and nothing is logged.
            if (device == null) return null;
            var format = MixFormat(device);
            var adapted = Adapt(source, format.SampleRate, format.Channels);

            output = new NAudio.Wave.WasapiOut(device, NAudio.CoreAudioApi.AudioClientShareMode.Shared, useEventSync: true, latency: 80);
            // The callback is attached before Init and Play, so a stop during startup still
            // reaches it.
            if (stopped != null) output.PlaybackStopped += (_, args) => stopped(args);
            // SampleToWaveProvider turns the float samples into the wave provider that
            // WasapiOut.Init accepts.
            output.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider(adapted));
            output.Play();
            // On success the caller owns the returned output and is responsible for stopping and
            // disposing it.
            return output;
        }
        catch (Exception ex)
        {
            Log.Write("Ses çalınamadı: " + ex.Message);
            // On any failure, whatever was created so far is disposed before null is returned.
            output?.Dispose();
            device?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Some drivers refuse mono for render and some hand us a clip at a rate the device does not run at.
    /// </summary>
    public static NAudio.Wave.ISampleProvider Adapt(NAudio.Wave.ISampleProvider source, int sampleRate, int channels)
    {
        // Downmixing comes first, so the resampler works on a single channel. Example: a stereo
        // 44.1 kHz clip for a 48 kHz stereo device becomes mono, is resampled to 48 kHz, then
        // copied to two channels. A mono clip already at the device rate, played on a mono device,
        // is returned unchanged.
        if (source.WaveFormat.Channels > 1) source = new DownmixToMono(source);
        if (source.WaveFormat.SampleRate != sampleRate)
            source = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(source, sampleRate);
        if (channels != 1) return new MonoToChannels(source, channels);
        return source;
    }

    /// <summary>
    /// Averages channels rather than taking one - a clip panned to one side would otherwise lose that side.
    /// </summary>
    sealed class DownmixToMono : NAudio.Wave.ISampleProvider
    {
        readonly NAudio.Wave.ISampleProvider source;
        /// <summary>
        /// Grows to the largest request seen and is reused across reads.
        /// </summary>
        float[] _buffer = Array.Empty<float>();
        public DownmixToMono(NAudio.Wave.ISampleProvider source)
        {
            this.source = source;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);
        }
        public NAudio.Wave.WaveFormat WaveFormat { get; }
        public int Read(Span<float> buffer)
        {
            var channels = source.WaveFormat.Channels;
            // The caller asks for mono samples, one per frame, so the source must supply that many
            // frames times its channel count.
            var needed = buffer.Length * channels;
            if (_buffer.Length < needed) _buffer = new float[needed];
            // Integer division drops a trailing partial frame. Example: with two channels and a
            // 480-sample request, up to 960 samples are read and 480 averaged frames are returned.
            var frames = source.Read(_buffer.AsSpan(0, needed)) / channels;
            for (var i = 0; i < frames; i++)
            {
                var sum = 0f;
                for (var ch = 0; ch < channels; ch++) sum += _buffer[i * channels + ch];
                buffer[i] = sum / channels;
            }
            return frames;
        }
    }

    sealed class MonoToChannels : NAudio.Wave.ISampleProvider
    {
        readonly NAudio.Wave.ISampleProvider source;
        readonly int channels;
        float[] _buffer = Array.Empty<float>();
        public MonoToChannels(NAudio.Wave.ISampleProvider source, int channels)
        {
            this.source = source;
            this.channels = channels;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, channels);
        }
        public NAudio.Wave.WaveFormat WaveFormat { get; }
        public int Read(Span<float> buffer)
        {
            // The output is interleaved, so a request of N floats holds N / channels frames, and
            // each frame needs one mono sample.
            var frames = buffer.Length / channels;
            if (_buffer.Length < frames) _buffer = new float[frames];
            var read = source.Read(_buffer.AsSpan(0, frames));
            for (var i = 0; i < read; i++)
                for (var ch = 0; ch < channels; ch++) buffer[i * channels + ch] = _buffer[i];
            // Example: a request for 960 floats at two channels reads 480 mono samples and returns
            // 960.
            return read * channels;
        }
    }
}

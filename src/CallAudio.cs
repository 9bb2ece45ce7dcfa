/*
 * One call leg's audio: the media session's source and sink. The microphone that AudioDevices
 * picks is captured into a buffer, reshaped to 8 kHz mono and sent every 20 ms as one G.711 frame
 * (silence while muted or when nothing was captured); what arrives is decoded, scaled by
 * SpeakerGain and played on the chosen speaker. Levels and frame counts feed the warnings and Stats.
 */
using System.Diagnostics;
using NAudio.Codecs;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SIPSorceryMedia.Abstractions;

namespace Softphone;

public sealed class CallAudio(string microphone, string speaker, IReadOnlyList<string> codecs, string label) : IAudioSource, IAudioSink
{
    const int FrameSamples = 160; // 20 ms at 8 kHz
    static readonly WaveFormat Narrowband = new(8000, 16, 1);

    /// <summary>Gain for every call's playback, 0..1.</summary>
    public static float SpeakerGain { get; set; } = 1;

    public bool Muted { get; set; }
    /// <summary>False when the microphone could not be opened or stopped with an error.</summary>
    public bool MicrophoneWorking { get; private set; }
    /// <summary>True when the microphone runs but nothing above the noise floor came for three seconds.</summary>
    public bool MicrophoneSilent => MicrophoneWorking && _clock.ElapsedMilliseconds - Volatile.Read(ref _lastHeardMs) > 3000;

    public event EncodedSampleDelegate? OnAudioSourceEncodedSample;

    readonly object _gate = new();
    readonly Stopwatch _clock = new();
    string _sendCodec = "PCMU";
    string _receiveCodec = "PCMU";
    WasapiCapture? _capture;
    BufferedWaveProvider? _captured;
    ISampleProvider? _microphone;
    Timer? _timer;
    long _framesSent;
    long _framesReceived;
    long _lastHeardMs;
    float _peak;
    bool _paused;
    bool _playTried;
    BufferedWaveProvider? _received;
    VolumeSampleProvider? _volume;
    WasapiOut? _output;

    public string Stats =>
        $"{label}: kodek={_sendCodec}/{_receiveCodec}, gönderilen={Interlocked.Read(ref _framesSent)}, alınan={Interlocked.Read(ref _framesReceived)}, " +
        $"mikrofon={(MicrophoneWorking ? "açık" : "yok")}, tepe={_peak:0.000}";

    public void SetAudioSourceFormat(AudioFormat format) => _sendCodec = Pick(format.FormatName);

    public void SetAudioSinkFormat(AudioFormat format) => _receiveCodec = Pick(format.FormatName);

    /// <summary>The negotiated G.711 law, or the first of the user's codecs that is one.</summary>
    string Pick(string? name) =>
        name is "PCMA" or "PCMU" ? name : codecs.FirstOrDefault(c => c is "PCMA" or "PCMU") ?? "PCMU";

    public Task StartAudio()
    {
        lock (_gate)
        {
            if (_timer is not null) return Task.CompletedTask;
            OpenMicrophone();
            _clock.Restart();
            _timer = new Timer(_ => SendDue(), null, 0, 20);
        }
        return Task.CompletedTask;
    }

    void OpenMicrophone()
    {
        MMDevice? device = null;
        try
        {
            device = AudioDevices.Resolve(DataFlow.Capture, microphone, out _);
            if (device is null) return;
            var capture = new WasapiCapture(device, true, 20);
            var buffer = new BufferedWaveProvider(capture.WaveFormat) { DiscardOnBufferOverflow = true };
            capture.DataAvailable += (_, e) => buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
            capture.RecordingStopped += (_, e) => { if (e.Exception is not null) { MicrophoneWorking = false; Log.Write("Mikrofon durdu: " + e.Exception.Message); } };
            capture.StartRecording();
            (_capture, _captured, _microphone) = (capture, buffer, AudioDevices.Adapt(buffer.ToSampleProvider(), Narrowband.SampleRate, Narrowband.Channels));
            MicrophoneWorking = true;
            // A device that opens fine still captures silence when Windows privacy denies it.
            if (AudioDevices.MicrophoneBlockedByPrivacy()) Log.Write("Mikrofon Windows gizlilik ayarlarında engelli");
        }
        catch (Exception ex)
        {
            device?.Dispose();
            Log.Write($"Mikrofon açılamadı ({label}): " + ex.Message);
        }
    }

    /// <summary>Sends every frame that is due by the clock, so a coarse timer does not slow the stream.</summary>
    void SendDue()
    {
        var samples = new float[FrameSamples];
        while (true)
        {
            lock (_gate)
            {
                if (_timer is null || Interlocked.Read(ref _framesSent) >= _clock.ElapsedMilliseconds / 20) return;
                Interlocked.Increment(ref _framesSent);
                Array.Clear(samples);
                if (_microphone is not null && _captured!.BufferedBytes > 0) _microphone.Read(samples);
                if (_paused) continue;
            }
            var frame = new byte[FrameSamples];
            float peak = 0;
            for (int i = 0; i < FrameSamples; i++)
            {
                peak = Math.Max(peak, Math.Abs(samples[i]));
                short linear = Muted ? (short)0 : (short)Math.Clamp(samples[i] * short.MaxValue, short.MinValue, short.MaxValue);
                frame[i] = _sendCodec == "PCMA" ? ALawEncoder.LinearToALawSample(linear) : MuLawEncoder.LinearToMuLawSample(linear);
            }
            _peak = Math.Max(_peak, peak);
            if (peak > 0.002f) Volatile.Write(ref _lastHeardMs, _clock.ElapsedMilliseconds);
            OnAudioSourceEncodedSample?.Invoke(FrameSamples, frame);
        }
    }

    public void GotAudioRtp(uint timestamp, byte[] payload)
    {
        Interlocked.Increment(ref _framesReceived);
        if (_paused) return;
        var pcm = new byte[payload.Length * 2];
        for (int i = 0; i < payload.Length; i++)
        {
            short linear = _receiveCodec == "PCMA" ? ALawDecoder.ALawToLinearSample(payload[i]) : MuLawDecoder.MuLawToLinearSample(payload[i]);
            pcm[2 * i] = (byte)linear;
            pcm[2 * i + 1] = (byte)(linear >> 8);
        }
        lock (_gate)
        {
            if (!_playTried)
            {
                _playTried = true;
                _received = new BufferedWaveProvider(Narrowband) { DiscardOnBufferOverflow = true };
                _volume = new VolumeSampleProvider(_received.ToSampleProvider());
                // Play logs its own failure and gives null, and the call goes on without sound.
                _output = AudioDevices.Play(speaker, _volume);
            }
            _volume!.Volume = SpeakerGain;
            _received!.AddSamples(pcm, 0, pcm.Length);
        }
    }

    /// <summary>On hold nothing is sent or played; the devices stay open for the resume.</summary>
    public Task PauseAudio()
    {
        _paused = true;
        _received?.ClearBuffer();
        return Task.CompletedTask;
    }

    public Task ResumeAudio()
    {
        _paused = false;
        return Task.CompletedTask;
    }

    public Task CloseAudio()
    {
        lock (_gate)
        {
            _timer?.Dispose();
            _timer = null;
            try
            {
                _capture?.StopRecording();
                _capture?.Dispose();
                _output?.Stop();
                _output?.Dispose();
            }
            catch (Exception ex) { Log.Write($"Ses aygıtı kapatılamadı ({label}): " + ex.Message); }
            (_capture, _captured, _microphone, _output) = (null, null, null, null);
            MicrophoneWorking = false;
        }
        return Task.CompletedTask;
    }
}

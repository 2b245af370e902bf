// Stand-in: an audio device made of WAV files, so calls run where no WASAPI device exists.
// Not part of the product; the README's "Stand-ins" section names it.
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Stubs.Audio;

/// <summary>
/// An <see cref="IAudioHost"/> over WAV files. While open, a capture thread raises
/// <see cref="FrameCaptured"/> for each direction every 10 ms in real time: 160 samples of
/// 16 kHz mono taken from that direction's file (looped; no file is silence), with their RMS,
/// after <see cref="LatencyMonitor.MarkCaptured"/>, as WasapiAudioHost delivers them. What
/// <see cref="Play"/> receives is written per direction to <c>incoming.wav</c> and
/// <c>outgoing.wav</c> in the output folder at the 48 kHz device rate. Flush, SetPassThrough and
/// SetOutboundSilenced only record what they were told; nothing is rendered.
/// </summary>
public sealed class WavAudioHost : IAudioHost, IAsyncDisposable
{
    private const int CaptureRate = 16_000;
    private const int FrameSamples = 160;
    private const int DeviceRate = 48_000;
    private static readonly short[] Silence = new short[FrameSamples];

    private readonly short[]?[] _sources = new short[]?[2];
    private readonly string _outputFolder;
    private readonly Lock _playGate = new();
    private readonly FileStream?[] _played = new FileStream?[2];
    private readonly Upsampler?[] _upsamplers = new Upsampler?[2];
    private readonly long[] _playedSamples = new long[2];
    private readonly int[] _flushes = new int[2];
    private readonly List<(bool Silenced, bool RawAllowed, bool RawForced)> _outbound = [];
    private Thread? _capture;
    private volatile bool _closing;

    /// <param name="incomingWav">The caller's side (the speaker return), 16 kHz mono; null is silence.</param>
    /// <param name="outgoingWav">The agent's microphone, 16 kHz mono; null is silence.</param>
    /// <param name="outputFolder">Where the played audio is written.</param>
    public WavAudioHost(string? incomingWav, string? outgoingWav, string outputFolder)
    {
        _sources[(int)Direction.Incoming] = Load(incomingWav);
        _sources[(int)Direction.Outgoing] = Load(outgoingWav);
        _outputFolder = outputFolder;
    }

    public event FrameHandler? FrameCaptured;

    public AudioHealth Health => new()
    {
        IncomingLatency = Latency.Summarise(Direction.Incoming),
        OutgoingLatency = Latency.Summarise(Direction.Outgoing),
    };

    public LatencyMonitor Latency { get; } = new(0);

    public bool IsOpen => _capture is not null;

    /// <summary>Whether the last SetPassThrough asked for the input to be passed through.</summary>
    public bool PassThrough { get; private set; }

    /// <summary>Every SetOutboundSilenced, oldest first.</summary>
    public IReadOnlyList<(bool Silenced, bool RawAllowed, bool RawForced)> Outbound
    {
        get { lock (_outbound) return _outbound.ToArray(); }
    }

    /// <summary>How many times a direction was flushed.</summary>
    public int Flushes(Direction direction) => Volatile.Read(ref _flushes[(int)direction]);

    /// <summary>How many samples Play has been given for a direction, at the rates they came in.</summary>
    public long PlayedSamples(Direction direction) => Interlocked.Read(ref _playedSamples[(int)direction]);

    /// <summary>The file a direction's played audio is written to; complete once the host is closed.</summary>
    public string PlayedPath(Direction direction) => Path.Combine(_outputFolder, direction.ToString().ToLowerInvariant() + ".wav");

    public IReadOnlyList<AudioDevice> Enumerate() => [];

    public Task OpenAsync(DeviceRoles roles, CancellationToken ct)
    {
        if (_capture is not null) return Task.CompletedTask;
        Directory.CreateDirectory(_outputFolder);
        lock (_playGate)
        {
            foreach (var direction in new[] { Direction.Incoming, Direction.Outgoing })
                _played[(int)direction] = WavFile.Create(PlayedPath(direction), DeviceRate);
        }
        _closing = false;
        _capture = new Thread(Capture) { IsBackground = true, Name = "WavAudioHost capture" };
        _capture.Start();
        return Task.CompletedTask;
    }

    public async Task<LegOpenResult> OpenLegsAsync(AudioLeg legs, DeviceRoles roles, CancellationToken ct)
    {
        await OpenAsync(roles, ct).ConfigureAwait(false);
        return LegOpenResult.NoFailure;
    }

    public Task CloseAsync()
    {
        if (Interlocked.Exchange(ref _capture, null) is not { } capture) return Task.CompletedTask;
        _closing = true;
        capture.Join();
        lock (_playGate)
        {
            for (var leg = 0; leg < 2; leg++)
            {
                if (_played[leg] is not { } file) continue;
                WavFile.Finish(file);
                file.Dispose();
                _played[leg] = null;
            }
        }
        return Task.CompletedTask;
    }

    public Task CloseLegsAsync(AudioLeg legs) => CloseAsync();

    public GraphEndpoints ResolveEndpoints(DeviceRoles roles) => new()
    {
        SpeakerReturnId = "wav:incoming",
        AgentMicId = "wav:outgoing",
        HeadsetId = "wav:incoming",
        MicFeedId = "wav:outgoing",
    };

    /// <summary>A file has no echo to cancel.</summary>
    public bool TrySetAecReference(string micDeviceId, string? renderDeviceId, out int hr)
    {
        hr = 0;
        return false;
    }

    public void Play(Direction direction, ReadOnlySpan<short> pcm, int sampleRate)
    {
        if (pcm.IsEmpty || sampleRate <= 0) return;
        var leg = (int)direction;
        lock (_playGate)
        {
            if (_played[leg] is not { } file) return;
            var up = _upsamplers[leg];
            if (up is null || up.InputRate != sampleRate) _upsamplers[leg] = up = new Upsampler(sampleRate, DeviceRate);
            var output = new float[up.MaxOutput(pcm.Length)];
            var produced = up.Process(pcm, output);
            var samples = new short[produced];
            for (var i = 0; i < produced; i++) samples[i] = PcmConvert.ToSample(output[i]);
            file.Write(MemoryMarshal.AsBytes(samples.AsSpan()));
            Interlocked.Add(ref _playedSamples[leg], pcm.Length);
        }
    }

    public void Flush(Direction direction)
    {
        Interlocked.Increment(ref _flushes[(int)direction]);
        lock (_playGate) _upsamplers[(int)direction]?.Reset();
    }

    public void SetGain(Direction direction, double value) { }

    public void SetOriginalGain(Direction direction, double value) { }

    public void SetBargeIn(bool incoming, bool outgoing) { }

    public void SetPassThrough(bool enabled) => PassThrough = enabled;

    public void SetCallerHearsUntranslated(bool audible) { }

    public void SetOutboundSilenced(bool silenced, bool rawFallbackAllowed = true, bool rawFallbackForced = false)
    {
        lock (_outbound) _outbound.Add((silenced, rawFallbackAllowed, rawFallbackForced));
    }

    public ValueTask DisposeAsync() => new(CloseAsync());

    /// <summary>
    /// Paced by the clock rather than by sleeps, so a late wake-up delivers the frames that fell
    /// due meanwhile, as a device buffer would.
    /// </summary>
    private void Capture()
    {
        var clock = Stopwatch.StartNew();
        for (long frame = 0; !_closing;)
        {
            var wait = frame * 10 - clock.ElapsedMilliseconds;
            if (wait > 0)
            {
                Thread.Sleep((int)Math.Min(wait, 10));
                continue;
            }
            Deliver(Direction.Incoming, frame);
            Deliver(Direction.Outgoing, frame);
            frame++;
        }
    }

    private void Deliver(Direction direction, long frame)
    {
        var source = _sources[(int)direction];
        ReadOnlySpan<short> pcm = source is null ? Silence : source.AsSpan((int)(frame * FrameSamples % source.Length), FrameSamples);
        var rms = PcmConvert.Rms(pcm);
        Latency.MarkCaptured(direction, rms);
        FrameCaptured?.Invoke(direction, new CapturedFrame { Pcm = pcm, Rms = rms });
    }

    /// <summary>A capture file's samples, padded with silence to whole frames.</summary>
    private static short[]? Load(string? path)
    {
        if (path is null) return null;
        var (pcm, rate) = WavFile.Read(path);
        if (rate != CaptureRate) throw new InvalidDataException($"{path} is {rate} Hz; the capture side takes {CaptureRate} Hz");
        if (pcm.Length == 0) return null;
        Array.Resize(ref pcm, (pcm.Length + FrameSamples - 1) / FrameSamples * FrameSamples);
        return pcm;
    }
}

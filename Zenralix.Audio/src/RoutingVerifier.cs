using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// Proves, rather than asserts, that audio sent to one device of a cable comes out of the
/// other.
///
/// The check sends a recognisable signal into one end and listens for it on the other, and
/// on the other cable's capture end for cross-talk. The signal is two sinusoids at 14.7 kHz
/// and 16.2 kHz.
///
/// Detection reads the two tones together. Each tone is measured with a narrow band filter
/// centred exactly on it, and counts only where it stands clear of its neighbours 100 Hz
/// either side. A pass is both tones present.
/// </summary>
public static class RoutingVerifier
{
    private const double ToneAHz = 14_700;
    private const double ToneBHz = 16_200;
    internal const double DetectorToneA = ToneAHz;
    internal const double DetectorToneB = ToneBHz;
    private const double NeighbourHz = 100;
    private const float ToneAmplitude = 0.02f;
    internal const float DetectorAmplitude = ToneAmplitude;
    private const int AnalysisBlock = 2_400;
    internal const int DetectorBlock = AnalysisBlock;

    /// <summary>
    /// The share of the transmitted amplitude that has to come back.
    /// </summary>
    private const double DetectRatio = 0.25;

    /// <summary>
    /// The floor under the factor that scales <see cref="DetectRatio"/> down when Windows has
    /// turned a device's path down or off.
    /// </summary>
    private const double MinimumLevelScale = 0.1;

    /// <summary>
    /// How far a tone has to stand above its spectrum before it counts, as a ratio of the
    /// tone to the stronger of its two neighbours 100 Hz either side of it.
    /// </summary>
    private const double NarrowbandRatio = 4;

    private const int SettleMs = 150;
    private const int RunMs = 700;
    private const long BufferHns = 2_000_000;
    private const int Rate = 48_000;

    /// <summary>
    /// Measures both cables, each from its send end to its receive end, while listening on
    /// the other cable's receive end for cross-talk.
    /// </summary>
    public static RoutingReport Verify(DeviceEnumerator devices, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(devices);
        // Both S_OK and S_FALSE are non-negative and each needs a matching CoUninitialize. A
        // negative result, such as a thread already in another apartment mode, must not be
        // balanced, so owned stays false.
        var owned = Wasapi.CoInitializeEx(nint.Zero, Wasapi.COINIT_MULTITHREADED) >= 0;
        try
        {
            // The cables are looked up by fixed endpoint name. A lookup that fails leaves the
            // device null, and that cable is then reported Missing rather than throwing.
            var meetingSpeaker = Find(devices, "Zenralix Meeting Speaker", isCapture: false);
            var speakerReturn = Find(devices, "Zenralix Speaker Return", isCapture: true);
            var micFeed = Find(devices, "Zenralix Mic Feed", isCapture: false);
            var meetingMic = Find(devices, "Zenralix Meeting Microphone", isCapture: true);

            return new RoutingReport
            {
                At = DateTimeOffset.UtcNow,
                Cables =
                [
                    CheckCable(devices, "Zenralix Meeting Speaker", meetingSpeaker,
                        "Zenralix Speaker Return", speakerReturn,
                        "Zenralix Meeting Microphone", meetingMic, ct),
                    CheckCable(devices, "Zenralix Mic Feed", micFeed,
                        "Zenralix Meeting Microphone", meetingMic,
                        "Zenralix Speaker Return", speakerReturn, ct),
                ],
            };
        }
        finally
        {
            // This runs only when this call's own CoInitializeEx succeeded, so it never tears down
            // an apartment the caller set up.
            if (owned) Wasapi.CoUninitialize();
        }
    }

    private static AudioDevice? Find(DeviceEnumerator devices, string name, bool isCapture)
    {
        try { return devices.FindByName(name, isCapture); }
        catch (Exception ex) when (ex is AudioHostException or COMException) { return null; }
    }

    /// <summary>Sends into <paramref name="render"/> and listens on <paramref name="pair"/>.</summary>
    private static CableCheck CheckCable(
        DeviceEnumerator devices,
        string renderName, AudioDevice? render,
        string pairName, AudioDevice? pair,
        string strayName, AudioDevice? stray,
        CancellationToken ct)
    {
        if (render is null || pair is null)
        {
            return new CableCheck
            {
                RenderEndpoint = renderName,
                CaptureEndpoint = pairName,
                Outcome = RoutingOutcome.Missing,
                Detail = render is null
                    ? $"\"{renderName}\" is not present."
                    : $"\"{pairName}\" is not present.",
            };
        }

        // Levels are read before the streams open. A level that cannot be read is null and only
        // changes how the result is classified.
        var renderLevel = ReadLevel(devices, render.Id);
        var pairLevel = ReadLevel(devices, pair.Id);

        ToneRender? toneOut = null;
        ToneCapture? pairIn = null;
        ToneCapture? strayIn = null;
        try
        {
            toneOut = new ToneRender(devices, render.Id);
            pairIn = new ToneCapture(devices, pair.Id);
            // A stray end that is present but cannot be opened is skipped. Its score is then 0, so
            // it can never report cross-talk.
            strayIn = stray is null ? null : TryOpenCapture(devices, stray.Id);

            // The sink is running before the source starts, so the tones are heard from their
            // first sample rather than from whenever the capture endpoint happened to settle.
            pairIn.Start();
            strayIn?.Start();
            toneOut.Start();

            var until = Environment.TickCount64 + RunMs;
            while (Environment.TickCount64 < until && !ct.IsCancellationRequested)
            {
                toneOut.TopUp();
                pairIn.Drain();
                strayIn?.Drain();
                Thread.Sleep(5);
            }
            // The render stops first, so the captures drain what was still in flight.
            toneOut.Stop();
            pairIn.Drain();
            strayIn?.Drain();
            pairIn.Stop();
            strayIn?.Stop();
            // A cut-short run is not classified as a cable that was not heard.
            ct.ThrowIfCancellationRequested();

            var pairSignal = pairIn.Detect();
            // A stray listener that is absent or could not be opened scores 0.
            var straySignal = strayIn?.Detect() ?? 0;

            var outcome = Classify(
                pair: pairSignal,
                stray: straySignal,
                render: renderLevel,
                capture: pairLevel);

            return new CableCheck
            {
                RenderEndpoint = render.Name,
                CaptureEndpoint = pair.Name,
                Outcome = outcome,
                PairSignal = pairSignal,
                StraySignal = straySignal,
                StrayEndpoint = straySignal >= DetectRatio ? stray?.Name ?? strayName : null,
                RenderLevel = renderLevel,
                CaptureLevel = pairLevel,
                Detail = outcome switch
                {
                    RoutingOutcome.CrossTalk
                        => $"The signal sent to \"{render.Name}\" arrived at \"{stray?.Name ?? strayName}\".",
                    RoutingOutcome.Muted
                        => $"Nothing sent to \"{render.Name}\" arrived at \"{pair.Name}\", and Windows " +
                           $"has muted \"{(renderLevel is not null && renderLevel.IsSilent ? render.Name : pair.Name)}\" " +
                           "or set it to zero.",
                    RoutingOutcome.NotHeard
                        => $"Nothing sent to \"{render.Name}\" arrived at \"{pair.Name}\".",
                    _ => null,
                },
            };
        }
        catch (Exception ex) when (ex is AudioHostException or COMException or InvalidCastException)
        {
            return new CableCheck
            {
                RenderEndpoint = render.Name,
                CaptureEndpoint = pair.Name,
                Outcome = RoutingOutcome.Error,
                Detail = ex.Message,
            };
        }
        finally
        {
            // Dispose stops any stream still running, so a failure partway through the run never
            // leaves a device streaming.
            toneOut?.Dispose();
            pairIn?.Dispose();
            strayIn?.Dispose();
        }
    }

    /// <summary>
    /// The outcome a cable's two scores add up to.
    ///
    /// <para/>
    /// Cross-talk is judged first and against an absolute floor, because a tone arriving at the
    /// wrong endpoint is a fault on its own whatever either level says. The pass is judged
    /// against what the path is set to carry: the threshold is scaled by the gain of both ends.
    /// A cable that fails with either end muted or at zero is reported as
    /// <see cref="RoutingOutcome.Muted"/> rather than <see cref="RoutingOutcome.NotHeard"/>.
    /// </summary>
    internal static RoutingOutcome Classify(
        double pair,
        double stray,
        EndpointLevel? render,
        EndpointLevel? capture)
    {
        // The stray score is compared against the unscaled ratio, the same test that sets
        // StrayEndpoint in CheckCable. The two must stay in step.
        if (stray >= DetectRatio) return RoutingOutcome.CrossTalk;

        // The ratio saturates at 1, so two meters at 0.5 do not make the path a quarter louder.
        var scale = Math.Clamp((render?.Gain ?? 1) * (capture?.Gain ?? 1), MinimumLevelScale, 1);

        if (pair >= DetectRatio * scale) return RoutingOutcome.Verified;

        // This is reached only on a failed pass. A silent end turns the failure into Muted, and a
        // null level counts as not silent.
        return render is not null && render.IsSilent || capture is not null && capture.IsSilent
            ? RoutingOutcome.Muted
            : RoutingOutcome.NotHeard;
    }

    /// <summary>
    /// Reads the level of a device's audio path, or null where it cannot be read.
    ///
    /// <para/>
    /// A level is context for the result, never a prerequisite for the test, so it is not
    /// allowed to be what stops the test running.
    /// </summary>
    private static EndpointLevel? ReadLevel(DeviceEnumerator devices, string deviceId)
    {
        try { return EndpointLevelReader.ReadOne(devices, deviceId); }
        catch (Exception ex) when (ex is AudioHostException or COMException or InvalidCastException) { return null; }
    }

    private static ToneCapture? TryOpenCapture(DeviceEnumerator devices, string deviceId)
    {
        try { return new ToneCapture(devices, deviceId); }
        catch (Exception ex) when (ex is AudioHostException or COMException or InvalidCastException) { return null; }
    }

    /// <summary>
    /// The amplitude of one tone in a block, or zero where the tone does not stand at least
    /// <see cref="NarrowbandRatio"/> times above the stronger of its neighbours 100 Hz either
    /// side.
    /// </summary>
    internal static double ToneAmplitudeIn(ReadOnlySpan<float> block, double frequency)
    {
        var tone = Amplitude(block, frequency);

        var impurity = Math.Max(
            Amplitude(block, frequency - NeighbourHz),
            Amplitude(block, frequency + NeighbourHz));

        // With no energy beside the tone, impurity is 0 and any non-negative tone passes.
        return tone >= NarrowbandRatio * impurity ? tone : 0;
    }

    /// <summary>
    /// The amplitude of one frequency in a block, by the Goertzel recurrence.
    /// </summary>
    internal static double Amplitude(ReadOnlySpan<float> block, double frequency)
    {
        // Worked example: a 2,400-sample block at 48 kHz lasts 50 ms, so its bins are 20 Hz apart.
        // 14,700 Hz, 16,200 Hz and both 100 Hz neighbours of each fall exactly on bins, so a clean
        // tone leaves almost nothing in its neighbours.
        var cos = 2 * Math.Cos(2 * Math.PI * frequency / Rate);
        double q1 = 0, q2 = 0;
        for (var n = 0; n < block.Length; n++)
        {
            var q0 = block[n] + (cos * q1) - q2;
            q2 = q1;
            q1 = q0;
        }
        var power = (q1 * q1) + (q2 * q2) - (cos * q1 * q2);
        // Scaling by 2/N turns the Goertzel power back into the sinusoid's peak amplitude, so a
        // tone sent at 0.02 reads about 0.02. An empty block or non-positive power returns 0.
        return power > 0 ? 2 * Math.Sqrt(power) / block.Length : 0;
    }

    /// <summary>Opens an endpoint in shared mode as 48 kHz mono float.</summary>
    private abstract class ToneStream : IDisposable
    {
        protected ToneStream(DeviceEnumerator devices, string deviceId, bool isCapture)
        {
            var device = devices.Open(deviceId);
            object? activated = null;
            var ours = false;
            try
            {
                var iid = Iids.IAudioClient;
                Hr.Check(device.Activate(ref iid, Wasapi.CLSCTX_ALL, nint.Zero, out var a), "IMMDevice::Activate(IAudioClient)");
                activated = a;
                Client = (IAudioClient2)a;

                var properties = new AudioClientProperties
                {
                    Size = (uint)Marshal.SizeOf<AudioClientProperties>(),
                    IsOffload = 0,
                    Category = AudioStreamCategory.Other,
                    Options = AudioClientProperties.AudioClientPropertiesOptions.Raw,
                };
                // Raw processing is asked for first. If the endpoint refuses it, the stream falls
                // back to default processing, and that second result is ignored so a refusal there
                // does not stop the test.
                if (Client.SetClientProperties(ref properties) < 0)
                {
                    properties.Options = AudioClientProperties.AudioClientPropertiesOptions.None;
                    Client.SetClientProperties(ref properties);
                }

                // AUTOCONVERTPCM | SRC_DEFAULT_QUALITY | NOPERSIST, the same in either direction.
                var flags = Wasapi.STREAMFLAGS_AUTOCONVERTPCM | Wasapi.STREAMFLAGS_SRC_DEFAULT_QUALITY | Wasapi.STREAMFLAGS_NOPERSIST;

                Hr.Check(Initialize(flags), "IAudioClient::Initialize(48 kHz mono float)");
                Hr.Check(Client.GetBufferSize(out var bufferFrames), "IAudioClient::GetBufferSize");
                BufferFrames = bufferFrames;

                var iidService = isCapture ? Iids.IAudioCaptureClient : Iids.IAudioRenderClient;
                Hr.Check(Client.GetService(ref iidService, out var service), "IAudioClient::GetService");
                Service = service;
                ours = true;
            }
            finally
            {
                // The device is always released here. The activated client is released only on
                // failure, because on success Client and Service own it until Dispose.
                Marshal.ReleaseComObject(device);
                if (!ours && activated is not null) Marshal.ReleaseComObject(activated);
            }
        }

        protected IAudioClient2 Client { get; private set; }
        protected object Service { get; private set; }
        protected int BufferFrames { get; }
        private bool Started { get; set; }

        public void Start()
        {
            Hr.Check(Client.Start(), "IAudioClient::Start");
            Started = true;
        }

        public void Stop()
        {
            // Stop is idempotent, which lets Dispose call it whether or not Start ever succeeded.
            if (!Started) return;
            Client.Stop();
            Started = false;
        }

        public void Dispose()
        {
            Stop();
            Marshal.ReleaseComObject(Service);
            Marshal.ReleaseComObject(Client);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Asks the engine for a 48 kHz mono float stream, converted by the engine where the
        /// device's own format differs.
        /// </summary>
        private unsafe int Initialize(int flags)
        {
            var format = new WaveFormatExtensible
            {
                Format = new WaveFormatEx
                {
                    FormatTag = Wasapi.WAVE_FORMAT_EXTENSIBLE,
                    Channels = 1,
                    SamplesPerSec = Rate,
                    AvgBytesPerSec = Rate * 1 * sizeof(float),
                    BlockAlign = sizeof(float),
                    BitsPerSample = 32,
                    Size = 22,
                },
                SamplesUnion = 32,
                ChannelMask = Wasapi.SPEAKER_FRONT_CENTER,
                SubFormat = Wasapi.SubtypeIeeeFloat,
            };

            // BufferHns is in 100 ns units: 2,000,000 is 200 ms, which is 9,600 frames requested
            // at 48 kHz.
            return Client.Initialize(
                Wasapi.AUDCLNT_SHAREMODE_SHARED,
                flags,
                BufferHns,
                0,
                (nint)(&format),
                nint.Zero);
        }
    }

    /// <summary>
    /// Plays the test signal, topping the endpoint up on a timer rather than reacting to its
    /// events.
    /// </summary>
    private sealed class ToneRender : ToneStream
    {
        private readonly IAudioRenderClient _render;
        private long _sample;

        public ToneRender(DeviceEnumerator devices, string deviceId)
            : base(devices, deviceId, isCapture: false)
        {
            _render = (IAudioRenderClient)Service;
            // Fill the whole buffer up front, before the stream starts, so it does not start
            // empty.
            Fill(BufferFrames);
        }

        /// <summary>Keeps the endpoint's buffer full of signal for as long as the test runs.</summary>
        public void TopUp()
        {
            if (Client.GetCurrentPadding(out var padding) < 0) return;
            // Padding is what the engine still holds unplayed, so only the free part of the buffer
            // is filled.
            var room = BufferFrames - padding;
            if (room > 0) Fill(room);
        }

        private unsafe void Fill(int frames)
        {
            // On failure nothing is written and _sample is not advanced, so the tone keeps its
            // phase when the next fill succeeds.
            if (_render.GetBuffer(frames, out var data) < 0 || data == 0) return;

            var samples = new Span<float>((void*)data, frames);
            for (var i = 0; i < frames; i++)
            {
                // Time comes from the running sample count, so the tones stay phase-continuous
                // across fills. The two tones at 0.02 each peak at 0.04 together.
                var t = (_sample + i) / (double)Rate;
                samples[i] = (float)(
                    (ToneAmplitude * Math.Sin(2 * Math.PI * ToneAHz * t)) +
                    (ToneAmplitude * Math.Sin(2 * Math.PI * ToneBHz * t)));
            }

            _sample += frames;
            _render.ReleaseBuffer(frames, 0);
        }
    }

    /// <summary>
    /// Records a capture endpoint for the length of the run.
    /// </summary>
    private sealed class ToneCapture : ToneStream
    {
        // Two seconds at the stream's rate, more than the run lasts.
        private const int MaxSamples = Rate * 2;

        private readonly IAudioCaptureClient _capture;
        private readonly float[] _recorded = new float[MaxSamples];
        private int _count;

        public ToneCapture(DeviceEnumerator devices, string deviceId)
            : base(devices, deviceId, isCapture: true)
        {
            _capture = (IAudioCaptureClient)Service;
        }

        /// <summary>Records whatever the endpoint has captured since the last drain.</summary>
        public unsafe void Drain()
        {
            while (true)
            {
                if (_capture.GetNextPacketSize(out var packet) < 0 || packet == 0) return;
                if (_capture.GetBuffer(out var data, out var frames, out var flags, out _, out _) < 0) return;

                // Once the two-second store is full, further frames are still released but no
                // longer kept.
                var room = Math.Min(frames, MaxSamples - _count);
                if (room > 0)
                {
                    if ((flags & Wasapi.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == 0)
                        Array.Clear(_recorded, _count, room);
                    else
                        new Span<float>((void*)data, room).CopyTo(_recorded.AsSpan(_count));

                    _count += room;
                }

                // Every packet taken is released, even one that was not stored, or the next
                // GetBuffer would fail.
                _capture.ReleaseBuffer(frames);
            }
        }

        /// <summary>
        /// The best score of any one block of what was recorded.
        ///
        /// <para/>
        /// A block's score is the weaker of the two tones' amplitude relative to what was sent,
        /// so both tones have to carry it.
        /// </summary>
        public double Detect()
        {
            // The opening frames are skipped while the capture endpoint settles.
            const int leadIn = Rate * SettleMs / 1000;

            var best = 0d;
            for (var start = leadIn; start + AnalysisBlock <= _count; start += AnalysisBlock)
            {
                var block = _recorded.AsSpan(start, AnalysisBlock);
                // Taking the weaker tone means a single tone, or broadband noise that lights only
                // one bin, cannot pass.
                var pair = Math.Min(
                    RoutingVerifier.ToneAmplitudeIn(block, ToneAHz),
                    RoutingVerifier.ToneAmplitudeIn(block, ToneBHz));
                // A score of 1 means a tone came back at the full amplitude it was sent with.
                var score = pair / ToneAmplitude;
                if (score > best) best = score;
            }
            return best;
        }
    }
}

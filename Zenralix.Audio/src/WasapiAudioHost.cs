using System.Globalization;
using System.Runtime;
using System.Runtime.InteropServices;
using Zenralix.Core;

namespace Zenralix.Audio;

/// <summary>
/// The translation graph's four WASAPI legs. The speaker return and the agent's
/// microphone are captured, and the headset and the mic feed are rendered. Each leg
/// runs on its own event-driven thread registered with MMCSS.
/// </summary>
public sealed partial class WasapiAudioHost : IAudioHost, IAsyncDisposable, ISupervisedGraph
{
    /// <summary>
    /// All device legs run at 48 kHz; the uplink frames are 16 kHz, a 3:1 decimation.
    /// </summary>
    private const int DeviceRate = 48_000;
    private const int UplinkRate = 16_000;

    // Raw speech starts once ~30 ms has accrued in the raw ring.
    private const int RawPrimeTargetSamples = 1_440;

    // 400 ms of dry ring: past this a silence is an answer gap, not a stall.
    private const int AnswerGapSamples = 19_200;

    // 10 ms at each rate.
    private const int CaptureBlock = 480;
    private const int UplinkBlock = 160;

    // Shared-mode buffer durations in 100-ns units: 100 ms capture, 30 ms render.
    private const long CaptureBufferHns = 1_000_000;
    private const long RenderBufferHns = 300_000;
    private const int RingCapacity = 524_288;
    private const int RingHighWater = 240_000;
    /// <summary>
    /// 12_000 samples is 250 ms of raw original at 48 kHz. The provider ring holds up to 240_000 (5
    /// s).
    /// </summary>
    private const int RawRingHighWater = 12_000;

    /// <summary>Chunk handed to the rate converter per pass.</summary>
    private const int PlayChunk = 2_400;
    /// <summary>
    /// Device-rate staging for one converted chunk; the chunk size is derived from it
    /// so the resampler's output never exceeds it.
    /// </summary>
    private const int PlayScratchSamples = 16_384;
    // Longest wait on a buffer event before it counts as a stall.
    private const uint WaitTimeoutMs = 200;
    // Three missed buffer events probe the client; ten fault the stream.
    internal const int StallProbeTimeouts = 3;
    internal const int StallFaultTimeouts = 10;
    // A full-scale gain change is spread over 960 samples (20 ms).
    private const double GainRampStep = 1.0 / 960.0;

    private readonly DeviceEnumerator _devices;
    private readonly LatencyMonitor _latency;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly AudioRing[] _rings =
    [
        new(RingCapacity, RingHighWater),
        new(RingCapacity, RingHighWater)
    ];
    private readonly AudioRing[] _rawRings =
    [
        new(RingCapacity, RawRingHighWater),
        new(RingCapacity, RawRingHighWater)
    ];

    /// <summary>
    /// The per-leg traffic record: what each capture stream delivered, what each raw ring sat
    /// holding, and how the original bed behind it behaved. Snapshotted only into diagnostics.
    /// </summary>
    private readonly LegFlowTally[] _flows = [new(), new()];
    private readonly Lock[] _playGate = [new(), new()];
    private readonly Upsampler?[] _upsamplers = new Upsampler?[2];
    private readonly float[][] _playScratch = [new float[PlayScratchSamples], new float[PlayScratchSamples]];
    private readonly StreamContext?[] _streams = new StreamContext?[4];
    private volatile AudioLeg _started;
    private double _agentRms, _callerRms;
    private double _gainIncoming = 1.0, _gainOutgoing = 1.0;
    private double _originalGainIncoming, _originalGainOutgoing;
    private int _bargeInIncoming = 1, _bargeInOutgoing = 1;
    private int _passThrough = 1;
    private int _callerHearsUntranslated;
    // Bit 0 latches the outbound leg onto the original hot mic; bit 1 allows the raw original when a
    // translated bed fails; bit 2 forces it regardless of what the caller hears.
    private const int GateLatched = 1;
    private const int GateRawAllowed = 2;
    private const int GateRawForced = 4;
    private int _outboundGate = GateRawAllowed;
    // Written with a version bump; the mic capture thread re-applies it at its next buffer event.
    private string? _aecRenderEndpointId;
    private int _aecVersion;
    // Per leg, exchanged on translated audio reaching a flushed provider ring.
    private readonly int[] _translatedArrived = new int[2];
    // Written by the capture/render threads, read by Health.
    private long _captureStalls;
    private long _renderStalls;
    private long _prefillFailures;
    private int _prefillLastHr;
    // Retired streams whose bounded join timed out while the worker may still
    // hold the endpoint.
    private long _stuckStreams;
    private int _duckingOptOutLastHr;
    private long _discontinuities;
    private GCLatencyMode _previousLatencyMode;
    private bool _latencyModeChanged;

    /// <summary>Per leg, the tick at which the current raw stretch began, or zero while none is open.</summary>
    private readonly long[] _rawSinceMs = new long[2];

    private readonly long[] _rawFallbackMs = new long[2];
    private readonly long[] _rawPrimings = new long[2];
    private readonly long[] _transitionPrimings = new long[2];

    private bool _disposed;

    /// <summary>
    /// Test seam: replaces the leg's stream open. Null keeps the production path.
    /// </summary>
    internal Action<StreamContext>? OpenStreamSeam { get; init; }

    /// <summary>The outbound gate and every input of its decision, read from one
    /// volatile snapshot.</summary>
    internal OutboundGate ReadOutboundGate()
    {
        // A single read of the mask keeps the three gate bits consistent with each other. The
        // caller-hears flag is a separate read.
        var gate = Volatile.Read(in _outboundGate);
        return new OutboundGate(
            (gate & GateLatched) != 0,
            (gate & GateRawAllowed) != 0 &&
                ((gate & GateRawForced) != 0 || Volatile.Read(in _callerHearsUntranslated) == 1));
    }

    internal TimeSpan OpenTimeout { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan JoinTimeout { get; init; } = TimeSpan.FromSeconds(2);

    public WasapiAudioHost(DeviceEnumerator devices)
    {
        ArgumentNullException.ThrowIfNull(devices);
        _devices = devices;
        // Latency depth follows whichever ring is playing now, raw or translated.
        _latency = new LatencyMonitor(30, d => ActiveRing(d).DepthMilliseconds(DeviceRate));
    }

    public event FrameHandler? FrameCaptured;
    public event Action<AudioLeg, Exception>? StreamFaulted;

    /// <summary>
    /// Stalls count as underruns, and dropped samples are reported as 10 ms frames of 480 device
    /// samples, plus each discontinuity.
    /// </summary>
    public AudioHealth Health => new()
    {
        Underruns = _rings[0].Underruns + _rings[1].Underruns
                    + _rawRings[0].Underruns + _rawRings[1].Underruns
                    + Interlocked.Read(ref _captureStalls) + Interlocked.Read(ref _renderStalls),
        Overruns = _rings[0].Overruns + _rings[1].Overruns
                    + _rawRings[0].Overruns + _rawRings[1].Overruns,
        DroppedFrames = (_rings[0].DroppedSamples + _rings[1].DroppedSamples
                         + _rawRings[0].DroppedSamples + _rawRings[1].DroppedSamples) / CaptureBlock
                        + Interlocked.Read(ref _discontinuities),
        FlushedFrames = (_rings[0].FlushedSamples + _rings[1].FlushedSamples
                         + _rawRings[0].FlushedSamples + _rawRings[1].FlushedSamples) / CaptureBlock,
        IncomingDepthMs = ActiveRing(Direction.Incoming).DepthMilliseconds(DeviceRate),
        OutgoingDepthMs = ActiveRing(Direction.Outgoing).DepthMilliseconds(DeviceRate),
        IncomingLatency = _latency.Summarise(Direction.Incoming),
        OutgoingLatency = _latency.Summarise(Direction.Outgoing),
        PrefillFailures = Interlocked.Read(ref _prefillFailures),
        PrefillLastHr = Volatile.Read(ref _prefillLastHr),
        DuckingOptOutHr = Volatile.Read(ref _duckingOptOutLastHr),
        IncomingRawMs = RawMsFor(Direction.Incoming),
        OutgoingRawMs = RawMsFor(Direction.Outgoing),
        IncomingRawPrimings = Interlocked.Read(ref _rawPrimings[0]),
        OutgoingRawPrimings = Interlocked.Read(ref _rawPrimings[1]),
        IncomingTransitionPrimings = Interlocked.Read(ref _transitionPrimings[0]),
        OutgoingTransitionPrimings = Interlocked.Read(ref _transitionPrimings[1]),
        StuckStreams = Interlocked.Read(ref _stuckStreams),
        // Both readings are volatile atomics off the audio threads, so Health stays
        // a lock-free snapshot.
        IncomingFlow = _flows[0].Snapshot(_rawRings[0].Overruns),
        OutgoingFlow = _flows[1].Snapshot(_rawRings[1].Overruns)
    };

    /// <summary>
    /// Raw milliseconds: the fallback banked at every transition plus the open
    /// stretch since the last one.
    /// </summary>
    private long RawMsFor(Direction direction)
    {
        var leg = (int)direction;
        var banked = Interlocked.Read(ref _rawFallbackMs[leg]);
        var since = Interlocked.Read(ref _rawSinceMs[leg]);
        // An open stretch adds its elapsed ticks live, so Health grows while raw is still playing.
        return since == 0 ? banked : banked + (Environment.TickCount64 - since);
    }

    public LatencyMonitor Latency => _latency;

    public bool IsOpen => _started != AudioLeg.None;

    /// <summary>
    /// The legs with a live engine. A leg whose thread ended in a fault is not open.
    /// </summary>
    public AudioLeg OpenLegs
    {
        get
        {
            var legs = AudioLeg.None;
            for (var slot = 0; slot < _streams.Length; slot++)
                if (Live(slot) is { } ctx) legs |= ctx.Leg;
            return legs;
        }
    }

    /// <summary>The open stream on this slot, or null once its thread has died
    /// or nothing is open there.</summary>
    private StreamContext? Live(int slot)
    {
        var ctx = _streams[slot];
        return ctx is not { Running: true, Faulted: false } ? null : ctx;
    }

    /// <summary>Null endpoint means that leg is closed.</summary>
    public GraphEndpoints OpenEndpoints => new()
    {
        SpeakerReturnId = LiveEndpointId(slot: 0),
        AgentMicId = LiveEndpointId(slot: 1),
        HeadsetId = LiveEndpointId(slot: 2),
        MicFeedId = LiveEndpointId(slot: 3)
    };

    /// <summary>Read back from the open stream; never inferred from configuration.</summary>
    public bool SpeakerReturnIsRaw => Live(slot: 0)?.RawMode ?? false;

    /// <summary>
    /// True only when every slot has a live stream whose thread registered with MMCSS.
    /// </summary>
    public bool AllThreadsRealTime
    {
        get
        {
            for (var slot = 0; slot < _streams.Length; slot++)
                if (Live(slot) is not { MmcssRegistered: true })
                    return false;

            return true;
        }
    }

    public bool AecReferenceApplied => Live(slot: 1)?.AecControllable ?? false;

    /// <summary>
    /// One line per open leg with the format it actually negotiated.
    /// </summary>
    internal string DescribeOpenLegs()
    {
        var legs = new List<string>();
        for (var slot = 0; slot < _streams.Length; slot++)
            if (Live(slot) is { } ctx) legs.Add(DescribeLeg(ctx));
        return legs.Count == 0 ? "none" : string.Join("; ", legs);
    }

    string ISupervisedGraph.DescribeOpenLegs() => DescribeOpenLegs();

    /// <summary>Name, channel layout and sample format actually opened.</summary>
    internal static string DescribeLeg(StreamContext ctx) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{ctx.Leg} {ctx.Channels}ch {(ctx.IsFloat ? "float" : "16-bit")} "
            + $"{(ctx.Converted ? "converted" : "mix-format")}{(ctx.RawMode ? " raw" : string.Empty)} buffer={ctx.BufferFrames}");

    #region IAudioHost

    public IReadOnlyList<AudioDevice> Enumerate() => _devices.Enumerate();

    public async Task OpenAsync(DeviceRoles roles, CancellationToken ct)
    {
        var result = await OpenLegsAsync(AudioLeg.All, roles, ct).ConfigureAwait(false);
        if (result.Failed == AudioLeg.None) return;

        // All-or-nothing: a caller asking for the full graph gets none of it,
        // whatever managed to open.
        await CloseLegsAsync(AudioLeg.All).ConfigureAwait(false);
        throw new AudioHostException(result.Error ?? "The audio graph could not be opened.");
    }

    public async Task<LegOpenResult> OpenLegsAsync(AudioLeg legs, DeviceRoles roles, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(roles);
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(_disposed, this);

            // A leg still pinned by a wedged engine cannot be reopened until that engine exits.
            var wedged = ReleaseStoppedStreams(legs);
            var failed = wedged;
            string? firstError = wedged == AudioLeg.None
                ? null
                : $"{wedged}: the previous audio engine has not exited yet.";

            // Work the caller asked for that is already open is left running.
            legs &= ~_started;
            // Nothing new to open, so no endpoints are resolved and the GC mode is left untouched.
            if (legs == AudioLeg.None)
                return failed == AudioLeg.None ? LegOpenResult.NoFailure : new LegOpenResult(failed, wedged, firstError);

            // Resolved before any thread opens a device: endpoint IDs name no
            // particular engine thread.
            var endpoints = ResolveEndpoints(roles);
            var plan = new (int Slot, AudioLeg Leg, string? DeviceId)[]
            {
                (0, AudioLeg.SpeakerReturn, endpoints.SpeakerReturnId),
                (1, AudioLeg.AgentMic, endpoints.AgentMicId),
                (2, AudioLeg.HeadsetRender, endpoints.HeadsetId),
                (3, AudioLeg.MicFeed, endpoints.MicFeedId)
            };

            // Entered before any engine starts. ExitLowLatencyModeIfIdle restores the mode once
            // every leg has closed.
            EnterLowLatencyMode();

            var opened = AudioLeg.None;
            foreach (var (slot, leg, deviceId) in plan)
            {
                if ((legs & leg) == AudioLeg.None)
                    continue;
                if (deviceId is null)
                {
                    failed |= leg;
                    firstError ??= MissingEndpointMessage(leg);
                    continue;
                }

                StartStream(slot, leg, deviceId);
                opened |= leg;
            }

            // Each engine reports readiness, or its open exception, from its own thread.
            foreach (var (slot, leg, _) in plan)
            {
                if ((opened & leg) == AudioLeg.None || _streams[slot] is not { } ctx)
                    continue;

                try
                {
                    // The open is bounded by OpenTimeout. A timeout or cancellation marks the leg
                    // failed and it is closed below.
                    await ctx.Ready.Task.WaitAsync(OpenTimeout, ct).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    failed |= leg;
                    firstError ??= $"{leg}: {ex.Message}";
                }
            }

            // Only legs this call started are closed. A wedged leg is still owned by its stuck
            // thread and is left alone.
            var toClose = failed & ~wedged & _started;
            if (toClose != AudioLeg.None)
                await CloseLegsCoreAsync(toClose).ConfigureAwait(false);
            ExitLowLatencyModeIfIdle();

            return failed == AudioLeg.None ? LegOpenResult.NoFailure : new LegOpenResult(failed, wedged, firstError);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Tears every open leg down.
    /// </summary>
    public Task CloseAsync() => CloseLegsAsync(AudioLeg.All);

    /// <summary>
    /// Stops the named legs under the gate.
    /// </summary>
    public async Task CloseLegsAsync(AudioLeg legs)
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await CloseLegsCoreAsync(legs).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public GraphEndpoints ResolveEndpoints(DeviceRoles roles)
    {
        ArgumentNullException.ThrowIfNull(roles);
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Endpoint IDs name audio devices, not particular COM objects, so an open on
        // one MTA thread sees the devices enumerated on another.
        var all = _devices.Enumerate();

        // Zenralix names exist on exactly one endpoint per direction. Matching display
        // substrings would let a third-party line masquerade as Zenralix.
        return new GraphEndpoints
        {
            SpeakerReturnId = FindOwnEndpoint(all, "Zenralix Speaker Return", isCapture: true),
            MicFeedId = FindOwnEndpoint(all, "Zenralix Mic Feed", isCapture: false),
            AgentMicId = roles.AgentMicId ?? DefaultEndpoint(all, isCapture: true),
            HeadsetId = roles.AgentHeadsetId ?? DefaultEndpoint(all, isCapture: false)
        };
    }

    public bool TrySetAecReference(string micDeviceId, string? renderDeviceId, out int hr)
    {
        ArgumentException.ThrowIfNullOrEmpty(micDeviceId);

        // Recorded first so a slot that opens between the probe and the apply
        // still converges: its capture thread reads the version once per buffer.
        Volatile.Write(ref _aecRenderEndpointId, renderDeviceId);
        Interlocked.Increment(ref _aecVersion);

        try
        {
            return AecReferenceControl.Probe(
                _devices, micDeviceId, renderDeviceId, out hr);
        }
        catch (AudioHostException)
        {
            hr = 0;
            return false;
        }
    }

    /// <summary>
    /// Queues translated speech for a leg, converted to the device rate.
    /// </summary>
    public void Play(Direction direction, ReadOnlySpan<short> pcm, int sampleRate)
    {
        if (pcm.IsEmpty || sampleRate <= 0)
            return;

        var leg = (int)direction;
        // The first translated packet after a flush closes the leg's raw clock and banks it.
        if (Interlocked.Exchange(ref _translatedArrived[leg], value: 1) == 0)
        {
            // Exchange to zero lets the flush path and this path bank a stretch only once, so the
            // same interval is never counted twice.
            var since = Interlocked.Exchange(ref _rawSinceMs[leg], 0);
            if (since != 0)
                Interlocked.Add(ref _rawFallbackMs[leg], Environment.TickCount64 - since);
        }

        // One producer per ring: the flush and this append must not interleave.
        using var _ = _playGate[leg].EnterScope();

        PlayLocked(leg, pcm, sampleRate);
    }

    /// <summary>
    /// Called with <see cref="_playGate"/> already held.
    /// </summary>
    private void PlayLocked(int leg, ReadOnlySpan<short> pcm, int sampleRate)
    {
        var up = _upsamplers[leg];
        if (up is null || up.InputRate != sampleRate)
        {
            up = new Upsampler(sampleRate, DeviceRate);
            _upsamplers[leg] = up;
        }

        var ring = _rings[leg];
        var stage = _playScratch[leg];

        // Chunk so the resampler's output never exceeds the staging buffer.
        var chunk = Math.Min(PlayChunk, Math.Max(1, PlayScratchSamples * sampleRate / DeviceRate - 2));
        while (!pcm.IsEmpty)
        {
            var take = Math.Min(chunk, pcm.Length);
            var produced = up.Process(pcm[..take], stage);
            if (produced > 0) ring.Write(stage.AsSpan(0, produced));
            pcm = pcm[take..];
        }
    }

    /// <summary>
    /// Ordered against the producer so no pre-flush sample survives, and so the
    /// resampler starts fresh rather than joining flushed audio to stale carried input.
    /// </summary>
    public void Flush(Direction direction)
    {
        var leg = (int)direction;
        using (_playGate[leg].EnterScope())
        {
            _rings[leg].RequestFlush();
            _upsamplers[leg]?.Reset();
        }

        // While translating, the raw clock opens until translated audio arrives again.
        BeginRawWait(leg, translating: Volatile.Read(ref _passThrough) == 0);
    }

    public void SetGain(Direction direction, double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        // The render thread smooths toward this — see ApplyGainRamp.
        if (direction == Direction.Incoming)
            Volatile.Write(ref _gainIncoming, clamped);
        else
            Volatile.Write(ref _gainOutgoing, clamped);
    }

    public void SetOriginalGain(Direction direction, double value)
    {
        var clamped = Math.Clamp(value, 0, 1);
        if (direction == Direction.Incoming)
            Volatile.Write(ref _originalGainIncoming, clamped);
        else
            Volatile.Write(ref _originalGainOutgoing, clamped);
    }

    public void SetBargeIn(bool incoming, bool outgoing)
    {
        Volatile.Write(ref _bargeInIncoming, incoming ? 1 : 0);
        Volatile.Write(ref _bargeInOutgoing, outgoing ? 1 : 0);
    }

    /// <summary>
    /// The rate law: no stretch below the ramp start, a linear rise to the maximum rate
    /// at the full point. The raw original ramps sooner and far more gently.
    /// </summary>
    private static double StretchRateFor(double sustainedSeconds, bool raw)
    {
        var rampStart = raw ? 0.04 : 0.6;
        var fullAt = raw ? 0.16 : 2.5;
        var maxRate = raw ? 1.03 : 1.15;
        if (sustainedSeconds <= rampStart)
            return 1.0;
        var progress = Math.Min(1.0, (sustainedSeconds - rampStart) / (fullAt - rampStart));
        return 1.0 + progress * (maxRate - 1.0);
    }

    /// <summary>
    /// The sustained-floor arithmetic behind <see cref="StretchRateFor"/>. The floor drops
    /// at once to any lower instantaneous depth and otherwise rises toward the current
    /// depth over the rise time.
    /// </summary>
    private static double TrackSustainedDepth(
        StreamContext ctx, int queued, int frames, double riseSeconds)
    {
        var instantaneous = (double)queued / DeviceRate;
        if (instantaneous < ctx.DepthFloor)
        {
            ctx.DepthFloor = instantaneous;
            return ctx.DepthFloor;
        }

        var burstSeconds = (double)frames / DeviceRate;
        ctx.DepthFloor += (instantaneous - ctx.DepthFloor)
                          * Math.Min(1.0, burstSeconds / riseSeconds);
        return ctx.DepthFloor;
    }

    // MARK: - Dual-feed mix

    /// <summary>
    /// The provider ring, or the original ring while that translated stream has not spoken.
    /// </summary>
    private AudioRing ActiveRing(Direction direction)
    {
        return ShouldPlayRaw(
            Volatile.Read(ref _passThrough) == 1,
            Volatile.Read(ref _translatedArrived[(int)direction]) == 1)
            ? _rawRings[(int)direction]
            : _rings[(int)direction];
    }

    internal static bool ShouldPlayRaw(
        bool passThrough, bool translatedArrived, bool waitAudibly = true) =>
        // Outbound may wait silently for a translated bed instead of playing the raw original.
        passThrough || (waitAudibly && !translatedArrived);

    /// <summary>
    /// Handles the rings' flushes and the source change before a period is written.
    /// A pass-through change flushes both rings; a raw/translated switch only resets
    /// the stretch state. Render thread only.
    /// </summary>
    internal static void PrepareRingsForPeriod(
        StreamContext ctx, AudioRing provider, AudioRing raw, int passing, bool playRaw)
    {
        (playRaw ? provider : raw).ReadAvailable(Span<float>.Empty);

        var transition = DecideTransition(ctx.LastPassing, passing, ctx.LastRaw, playRaw);
        if (transition.FlushJoinedRing)
        {
            // Clears every timing/source continuation — the stretcher, the depth floor
            // and the dry clock — and flushes both rings.
            ctx.LastPassing = passing;
            ctx.LastRaw = playRaw;
            // Each RequestFlush is followed by an empty read so the render thread, as the reader,
            // applies the flush now rather than at its next real read.
            provider.RequestFlush();
            provider.ReadAvailable(Span<float>.Empty);
            raw.RequestFlush();
            raw.ReadAvailable(Span<float>.Empty);
            ctx.Stretcher?.Reset();
            ctx.DepthFloor = 0;
            ctx.RingHadAudio = false;
            // -1 marks the dry clock as closed; JudgeUnderrun only counts while it is zero or
            // above.
            ctx.DrySamples = -1;

            // The newly played raw ring must build its prime before the caller can hear it.
            ctx.RawPriming = playRaw;
            return;
        }

        if (transition.ResetOnly)
        {
            // Leaving raw lets the stretcher drain what it still holds; leaving
            // translated starts the stretcher afresh.
            if (ctx.LastRaw)
                ctx.PendingDrain = true;
            else
                ctx.Stretcher?.Reset();
            ctx.RingHadAudio = false;
            ctx.DrySamples = -1;
            ctx.LastRaw = playRaw;
            ctx.DepthFloor = 0;
            ctx.RawPriming = playRaw;
        }
    }

    internal static RingTransition DecideTransition(int lastPassing, int passing, bool lastRaw, bool playRaw)
    {
        if (lastPassing != passing)
            return new RingTransition(FlushJoinedRing: true, ResetOnly: false);

        return new RingTransition(FlushJoinedRing: false, ResetOnly: lastRaw != playRaw);
    }

    /// <summary>Clears the leg's arrival flag, banks any open raw stretch and, while translating, opens a new one.</summary>
    private void BeginRawWait(int leg, bool translating)
    {
        Interlocked.Exchange(ref _translatedArrived[leg], value: 0);
        var now = Environment.TickCount64;
        // Zero means no open stretch, so pass-through (translating false) stops the clock instead
        // of starting one.
        var previous = Interlocked.Exchange(ref _rawSinceMs[leg], translating ? now : 0);
        if (previous != 0)
            Interlocked.Add(ref _rawFallbackMs[leg], now - previous);
    }

    public void SetPassThrough(bool enabled)
    {
        var next = enabled ? 1 : 0;
        var previous = Interlocked.Exchange(ref _passThrough, next);
        // A repeated setting returns here, so it does not reset the arrival flags or the raw
        // clocks.
        if (previous == next)
            return;

        // The switch opens (or closes) both legs' raw clocks at once rather than
        // waiting for the next packet.
        BeginRawWait(0, translating: !enabled);
        BeginRawWait(1, translating: !enabled);
    }

    public void SetCallerHearsUntranslated(bool audible)
    {
        Interlocked.Exchange(ref _callerHearsUntranslated, audible ? 1 : 0);
    }

    public void SetOutboundSilenced(
        bool silenced, bool rawFallbackAllowed = true, bool rawFallbackForced = false)
    {
        var mask = (silenced ? GateLatched : 0)
                 | (rawFallbackAllowed ? GateRawAllowed : 0)
                 | (rawFallbackForced ? GateRawForced : 0);
        Interlocked.Exchange(ref _outboundGate, mask);

        // Discard queued translated speech only when the latch cannot reach the caller.
        if (silenced && !ReadOutboundGate().CallerMayHearRaw)
            _rings[(int)Direction.Outgoing].RequestFlush();
    }

    #endregion

    #region Internals

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
            return;
        _disposed = true;

        await CloseAsync().ConfigureAwait(false);
        _gate.Dispose();
    }

    private static bool IsCaptureLeg(AudioLeg leg) =>
        leg is AudioLeg.SpeakerReturn or AudioLeg.AgentMic;

    private static Direction DirectionOf(AudioLeg leg) =>
        leg is AudioLeg.SpeakerReturn or AudioLeg.HeadsetRender ? Direction.Incoming : Direction.Outgoing;

    /// <summary>
    /// The message an open failure reports: a missing own endpoint says plainly that the
    /// driver is absent, any other leg says no such endpoint exists.
    /// </summary>
    private static string MissingEndpointMessage(AudioLeg leg) => leg switch
    {
        AudioLeg.SpeakerReturn or AudioLeg.MicFeed =>
            "\"" + (leg == AudioLeg.SpeakerReturn ? "Zenralix Speaker Return" : "Zenralix Mic Feed")
            + "\" is not present. The Zenralix audio driver is "
            + "missing or has not finished installing; Windows often needs a reboot "
            + "before all four endpoints appear.",
        AudioLeg.AgentMic => "No capture endpoint to use as the agent's mic.",
        _ => "No render endpoint to use as the agent's headset."
    };

    /// <summary>
    /// The endpoint that carries Zenralix's own name for the direction, or null.
    /// </summary>
    internal static string? FindOwnEndpoint(
        IReadOnlyList<AudioDevice> all, string name, bool isCapture) =>
        Endpoints.FindOwn(all, name, isCapture)?.Id;

    private static string? DefaultEndpoint(IReadOnlyList<AudioDevice> all, bool isCapture)
    {
        foreach (var device in all)
        {
            // Never resolve agent audio to a driver feed, even while that driver is wired as
            // the system default.
            if (device.IsCapture == isCapture && device.IsDefault && !device.IsZenralixEndpoint)
                return device.Id;
        }

        return null;
    }

    private string? LiveEndpointId(int slot) => Live(slot)?.DeviceId;

    /// <summary>
    /// The GC runs in sustained low-latency mode while any leg is open.
    /// </summary>
    private void EnterLowLatencyMode()
    {
        if (_latencyModeChanged)
            return;

        _previousLatencyMode = GCSettings.LatencyMode;
        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
        _latencyModeChanged = true;
    }

    private void ExitLowLatencyModeIfIdle()
    {
        if (_started != AudioLeg.None || !_latencyModeChanged)
            return;

        GCSettings.LatencyMode = _previousLatencyMode;
        _latencyModeChanged = false;
    }

    /// <summary>
    /// Launches one leg's engine thread and records it under its slot.
    /// </summary>
    private void StartStream(int slot, AudioLeg leg, string deviceId)
    {
        var ctx = new StreamContext { Leg = leg, DeviceId = deviceId, IsCapture = IsCaptureLeg(leg) };
        ctx.Running = true;
        _streams[slot] = ctx;
        _started |= leg;

        var thread = new Thread(() => RunStream(ctx))
        {
            IsBackground = true,
            Priority = ThreadPriority.Highest,
            Name = $"Zenralix.Audio.{leg}"
        };
        ctx.Thread = thread;
        thread.Start();
    }

    /// <summary>
    /// Stops the named legs: signal, wake the wait, join with a timeout, forget the
    /// streams that exited. The join blocks, so it runs on the thread pool.
    /// </summary>
    private async Task CloseLegsCoreAsync(AudioLeg legs)
    {
        legs &= _started;
        if (legs == AudioLeg.None)
            return;

        // Signal every targeted thread before the blocking waits so the legs stop
        // in parallel rather than paying the timeout once each.
        for (var slot = 0; slot < _streams.Length; slot++)
        {
            if (_streams[slot] is not { } ctx || (legs & ctx.Leg) == AudioLeg.None)
                continue;
            ctx.Running = false;
            if (ctx.Event != nint.Zero)
                Wasapi.SetEvent(ctx.Event);
        }

        var timeout = JoinTimeout;
        for (var slot = 0; slot < _streams.Length; slot++)
        {
            if (_streams[slot] is not { } ctx || (legs & ctx.Leg) == AudioLeg.None)
                continue;

            // Bounded: a leg thread wedged in a blocked COM call must not strand the close.
            var thread = ctx.Thread;
            // A thread that never started has nothing to join and is forgotten directly.
            var exited = thread is null ||
                         await Task.Run(() => thread.Join(timeout)).ConfigureAwait(false);
            // A leg that fails to join keeps its slot and its bit in _started, so it cannot be
            // reopened until ReleaseStoppedStreams sees the thread exit.
            if (exited)
                Forget(slot, ctx);
            else if (!ctx.JoinTimedOut)
            {
                ctx.JoinTimedOut = true;
                // JoinTimedOut guards the counter, so a repeated close of one stuck stream counts
                // it once.
                Interlocked.Increment(ref _stuckStreams);
            }

            AfterLegClosed(ctx.Leg);
        }

        ExitLowLatencyModeIfIdle();
    }

    /// <summary>
    /// Joined means the engine has already released its COM objects, so this
    /// only closes the leg's event handle and empties its slot.
    /// </summary>
    private void Forget(int slot, StreamContext ctx)
    {
        // Only a joined stream reaches here, so closing the event cannot race the engine's wait on
        // it.
        if (ctx.Event != nint.Zero)
        {
            Wasapi.CloseHandle(ctx.Event);
            ctx.Event = nint.Zero;
        }

        _streams[slot] = null;
        _started &= ~ctx.Leg;
    }

    /// <summary>
    /// Frees any retired or faulted stream whose engine has finished, and reports the legs
    /// still pinned by a wedged one.
    /// </summary>
    private AudioLeg ReleaseStoppedStreams(AudioLeg legs)
    {
        var wedged = AudioLeg.None;
        for (var slot = 0; slot < _streams.Length; slot++)
        {
            if (_streams[slot] is not { } ctx || !(ctx.JoinTimedOut || ctx.Faulted) || (legs & ctx.Leg) == AudioLeg.None)
                continue;

            // A zero-timeout join only polls, so reopening never blocks on a wedged engine.
            if (ctx.Thread is null || ctx.Thread.Join(TimeSpan.Zero))
            {
                // A leg whose thread faulted was never closed: its teardown runs before the reopen.
                if (!ctx.JoinTimedOut)
                    AfterLegClosed(ctx.Leg);
                Forget(slot, ctx);
            }
            else
                wedged |= ctx.Leg;
        }

        return wedged;
    }

    /// <summary>
    /// Teardown after one leg closes: a capture leg zeroes its level, a render
    /// leg flushes its ring, and the direction's latency pairing is reset.
    /// </summary>
    private void AfterLegClosed(AudioLeg leg)
    {
        var direction = DirectionOf(leg);
        if (IsCaptureLeg(leg))
        {
            if (leg == AudioLeg.AgentMic)
                Volatile.Write(ref _agentRms, 0.0);
            else
                Volatile.Write(ref _callerRms, 0.0);
        }
        else
        {
            // A closed render leg's queued translation is dropped, so a reopen does not play stale
            // speech.
            _rings[(int)direction].RequestFlush();
        }

        // A silent return must not be matched to a stale pairing from a dead session.
        _latency.ResetPairing(direction);
    }

    /// <summary>
    /// One leg's engine thread: the COM objects stay local to it and are released
    /// in finally. A fault is published, never thrown on the thread boundary.
    /// </summary>
    private void RunStream(StreamContext ctx)
    {
        // MMCSS "Pro Audio" registration, reverted in finally.
        var avrtHandle = nint.Zero;
        var taskIndex = 0U;
        var comStarted = false;

        try
        {
            comStarted = Wasapi.CoInitializeEx(nint.Zero, Wasapi.COINIT_MULTITHREADED) >= 0;

            if (OpenStreamSeam is { } seam)
                seam(ctx);
            else
                OpenStream(ctx);
            // A close requested during the open leaves Ready uncompleted here. The opener's wait
            // then times out and counts the leg as failed.
            if (!ctx.Running)
                return;
            ctx.Ready.TrySetResult();

            avrtHandle = Wasapi.AvSetMmThreadCharacteristicsW("Pro Audio", ref taskIndex);
            // The flag is the outcome of the call and nothing else.
            ctx.MmcssRegistered = avrtHandle != nint.Zero;
            Hr.Check(ctx.Client.Start(), "IAudioClient::Start");

            if (ctx.IsCapture)
                CaptureLoop(ctx);
            else
                RenderLoop(ctx);
        }
        catch (Exception ex)
        {
            ctx.Faulted = true;

            // Before the leg reports readiness the fault belongs to the opener.
            if (!ctx.Ready.TrySetException(ex) && ctx.Running)
                StreamFaulted?.Invoke(ctx.Leg, ex);
        }
        finally
        {
            // Stop runs before the COM release because the client must still be alive.
            if (ctx.Client is not null)
                ctx.Client.Stop();

            ReleaseComObjects(ctx);

            if (avrtHandle != nint.Zero)
                Wasapi.AvRevertMmThreadCharacteristics(avrtHandle);

            if (comStarted)
                Wasapi.CoUninitialize();
        }
    }

    private static void ReleaseComObjects(StreamContext ctx)
    {
        if (ctx.Capture is not null)
        {
            Marshal.ReleaseComObject(ctx.Capture);
            ctx.Capture = null;
        }

        if (ctx.Render is not null)
        {
            Marshal.ReleaseComObject(ctx.Render);
            ctx.Render = null;
        }

        if (ctx.Client is not null)
        {
            Marshal.ReleaseComObject(ctx.Client);
            ctx.Client = null;
        }
    }

    #region Stream bootstrap

    /// <summary>
    /// Opens the endpoint, initializes the client, sets the event handle and reads
    /// the buffer size — one leg's whole handshake.
    /// </summary>
    private void OpenStream(StreamContext ctx)
    {
        var device = _devices.Open(ctx.DeviceId);
        try
        {
            // When the endpoint refuses 48 kHz mono float, the second attempt uses the mix format.
            // It throws on anything other than 48 kHz or a supported sample format.
            if (!TryOpen(ctx, device, preferMono48kFloat: true))
                TryOpen(ctx, device, preferMono48kFloat: false);

            ctx.Event = Wasapi.CreateEventW(nint.Zero, manualReset: false, initialState: false, nint.Zero);
            if (ctx.Event == nint.Zero)
                throw new AudioHostException("CreateEvent for the audio buffer failed.");

            Hr.Check(ctx.Client.SetEventHandle(ctx.Event), "IAudioClient::SetEventHandle");
            Hr.Check(ctx.Client.GetBufferSize(out var frames), "IAudioClient::GetBufferSize");

            // The render loop fills up to the engine's actual buffer size.
            ctx.BufferFrames = frames;

            if (ctx.IsCapture)
                OpenCaptureSide(ctx);
            else
                OpenRenderSide(ctx);
        }
        finally
        {
            Marshal.ReleaseComObject(device);
        }
    }

    /// <summary>
    /// Activates the endpoint's client and initializes it, either as 48 kHz mono float
    /// with conversion or in the endpoint's own mix format.
    /// </summary>
    private bool TryOpen(StreamContext ctx, IMMDevice device, bool preferMono48kFloat)
    {
        // A second attempt must release the first client rather than orphaning its COM reference.
        if (ctx.Client is not null)
        {
            Marshal.ReleaseComObject(ctx.Client);
            ctx.Client = null;
        }

        var iid = Iids.IAudioClient;
        Hr.Check(device.Activate(ref iid, Wasapi.CLSCTX_ALL, nint.Zero, out var pointer),
            "IMMDevice::Activate(IAudioClient)");
        if (pointer is null)
            throw new AudioHostException($"\"{ctx.DeviceId}\" activated no audio client.");

        var client = (IAudioClient2)pointer;
        ctx.Client = client;

        // Client properties go through IAudioClient2 before Initialize.
        ApplyClientProperties(ctx);

        var flags = Wasapi.STREAMFLAGS_EVENTCALLBACK | Wasapi.STREAMFLAGS_NOPERSIST;
        var duration = ctx.IsCapture ? CaptureBufferHns : RenderBufferHns;

        if (preferMono48kFloat)
        {
            // Autoconvert lets the shared engine resample to 48 kHz mono float whatever the
            // endpoint's mix.
            flags |= Wasapi.STREAMFLAGS_AUTOCONVERTPCM | Wasapi.STREAMFLAGS_SRC_DEFAULT_QUALITY;
            var hr = InitializeWithFormat(ctx, BuildMono48kFloat(), flags, duration);
            // Only an unsupported format falls through to the mix-format attempt. Any other
            // failure throws.
            if (hr == Wasapi.AUDCLNT_E_UNSUPPORTED_FORMAT)
                return false;

            Hr.Check(hr, "IAudioClient::Initialize(48 kHz mono float)");
            ctx.Channels = 1;
            ctx.IsFloat = true;
            ctx.Converted = true;
            return true;
        }

        Hr.Check(client.GetMixFormat(out var mixFormat), "IAudioClient::GetMixFormat");
        try
        {
            DescribeFormat(mixFormat, out var channels, out var rate, out var isFloat);
            if (rate != DeviceRate)
                throw new AudioHostException($"\"{ctx.DeviceId}\" mixes at {rate} Hz and refused a 48 kHz conversion.");

            Hr.Check(client.Initialize(Wasapi.AUDCLNT_SHAREMODE_SHARED, flags, duration, 0, mixFormat, nint.Zero),
                "IAudioClient::Initialize(mix format)");

            ctx.Channels = channels;
            ctx.IsFloat = isFloat;
            ctx.Converted = false;
            return true;
        }
        finally
        {
            Wasapi.CoTaskMemFree(mixFormat);
        }
    }

    private static unsafe int InitializeWithFormat(
        StreamContext ctx, WaveFormatExtensible format, int flags, long duration)
    {
        return ctx.Client.Initialize(
            Wasapi.AUDCLNT_SHAREMODE_SHARED, flags, duration, 0, (nint)(&format), nint.Zero);
    }

    /// <summary>
    /// RAW is requested for the speaker-return leg. A refusal falls back to the same
    /// properties without RAW — the leg never depends on the choice of options.
    /// </summary>
    private static void ApplyClientProperties(StreamContext ctx)
    {
        var properties = ClientPropertiesFor(ctx.Leg);
        var attempted = properties.Options == Wasapi.AUDCLNT_STREAMOPTIONS_RAW;
        // Success records RawMode only when RAW was asked for, so SpeakerReturnIsRaw reflects what
        // the endpoint accepted.
        if (ctx.Client.SetClientProperties(ref properties) >= 0)
        {
            ctx.RawMode = attempted;
            return;
        }

        if (!attempted)
            return;

        // The retry's result is not checked. The leg opens with whatever properties the client
        // kept.
        properties = ClientPropertiesFor(ctx.Leg, rawRefused: true);
        ctx.Client.SetClientProperties(ref properties);
        ctx.RawMode = false;
    }

    /// <summary>
    /// The properties a leg requests: no offload, the Communications category on the
    /// agent's mic, and RAW on the speaker return unless it was refused.
    /// </summary>
    internal static AudioClientProperties ClientPropertiesFor(
        AudioLeg leg, bool rawRefused = false) => new()
    {
        Size = (uint)Marshal.SizeOf<AudioClientProperties>(),
        IsOffload = 0,
        Category = leg == AudioLeg.AgentMic ? Wasapi.AUDCLNT_STREAMCATEGORY_COMMUNICATIONS : 0,
        Options = leg == AudioLeg.SpeakerReturn && !rawRefused
            ? Wasapi.AUDCLNT_STREAMOPTIONS_RAW : Wasapi.AUDCLNT_STREAMOPTIONS_NONE
    };

    /// <summary>
    /// Built structurally rather than copied from <c>GetMixFormat</c>, which carries
    /// arbitrary channel counts and masks.
    /// </summary>
    private static WaveFormatExtensible BuildMono48kFloat() => new()
    {
        Format = new WaveFormatEx
        {
            FormatTag = Wasapi.WAVE_FORMAT_EXTENSIBLE,
            Channels = 1,
            SamplesPerSec = DeviceRate,
            AvgBytesPerSec = DeviceRate * sizeof(float),
            BlockAlign = sizeof(float),
            BitsPerSample = 32,
            Size = 22
        },
        SamplesUnion = 32,
        ChannelMask = Wasapi.SPEAKER_FRONT_CENTER,
        SubFormat = Wasapi.SubtypeIeeeFloat
    };

    private static void DescribeFormat(nint format, out int channels, out int rate, out bool isFloat)
    {
        var wave = Marshal.PtrToStructure<WaveFormatEx>(format);
        channels = wave.Channels;
        rate = (int)wave.SamplesPerSec;

        if (wave.FormatTag == Wasapi.WAVE_FORMAT_EXTENSIBLE)
        {
            var extensible = Marshal.PtrToStructure<WaveFormatExtensible>(format);
            isFloat = extensible.SubFormat == Wasapi.SubtypeIeeeFloat;
        }
        else
        {
            isFloat = wave.FormatTag == Wasapi.WAVE_FORMAT_IEEE_FLOAT;
        }

        // Integer formats other than 16-bit are refused, because the downmix and write paths only
        // handle float and 16-bit.
        if (!isFloat && wave.BitsPerSample != 16)
            throw new AudioHostException($"Unsupported mix format: {wave.BitsPerSample}-bit integer.");
    }

    /// <summary>
    /// Wires a capture leg: the capture service is looked up and every conversion
    /// buffer is allocated for the negotiated buffer size.
    /// </summary>
    private void OpenCaptureSide(StreamContext ctx)
    {
        var iid = Iids.IAudioCaptureClient;
        Hr.Check(ctx.Client.GetService(ref iid, out var pointer), "IAudioClient::GetService(IAudioCaptureClient)");
        ctx.Capture = (IAudioCaptureClient)pointer;

        // Twice the buffer gives headroom for a packet larger than the negotiated buffer before
        // truncation. The accumulator adds one extra 10 ms block.
        ctx.DeviceMono = new float[ctx.BufferFrames * 2];
        ctx.Accumulator = new float[ctx.BufferFrames * 2 + CaptureBlock];
        ctx.Frame = new short[UplinkBlock];
        ctx.Decimator = new Decimator48kTo16k(CaptureBlock);

        if (ctx.Leg == AudioLeg.AgentMic)
        {
            ctx.AecControllable = AecReferenceControl.TryApply(
                ctx.Client, Volatile.Read(ref _aecRenderEndpointId), out _);
            // Records the version in force at open, so the capture loop only re-applies later
            // changes.
            ctx.AecVersion = Volatile.Read(ref _aecVersion);
        }

        if (OptsOutOfSystemDucking(ctx.Leg))
            OptOutOfDucking(ctx);
    }

    /// <summary>
    /// Wires a render leg: the render client, its rings, stretcher and ducker, and
    /// the prefilled shared-mode buffer.
    /// </summary>
    private void OpenRenderSide(StreamContext ctx)
    {
        // The render buffers are sized from BufferFrames, and the stretcher needs it to bound one
        // period.
        var iid = Iids.IAudioRenderClient;
        Hr.Check(ctx.Client.GetService(ref iid, out var pointer), "IAudioClient::GetService(IAudioRenderClient)");
        ctx.Render = (IAudioRenderClient)pointer;

        ctx.DeviceMono = new float[ctx.BufferFrames];
        // Both render legs share the direction's rings with its capture leg: the headset pairs
        // with the speaker return, the mic feed with the agent mic.
        ctx.Ring = _rings[(int)DirectionOf(ctx.Leg)];
        ctx.RawRing = _rawRings[(int)DirectionOf(ctx.Leg)];
        if (OptsOutOfSystemDucking(ctx.Leg))
            OptOutOfDucking(ctx);
        ctx.Stretcher = new TimeStretcher(ctx.BufferFrames);
        ctx.StretchIn = new float[ctx.Stretcher.InputCapacity];
        ctx.OriginalMix = new float[ctx.BufferFrames];
        ctx.Ducker = new BargeInDucker(
            DeviceRate, duckedGain: 0.2, attackMs: 120, holdMs: 500,
            thresholdRms: 0.020, rearmRms: 0.008, rearmHoldMs: 250);

        // Prefill one buffer of silence; a first failure gets one retry after 1 ms.
        var hr = ctx.Render.GetBuffer(ctx.BufferFrames, out _);
        // A single 1 ms retry. A second failure is recorded but does not fail the open.
        if (hr < 0)
        {
            Thread.Sleep(1);
            hr = ctx.Render.GetBuffer(ctx.BufferFrames, out _);
        }

        if (hr >= 0)
        {
            // The silent buffer is queued before Start, so the first period already has data ahead
            // of it.
            ctx.Render.ReleaseBuffer(ctx.BufferFrames, Wasapi.AUDCLNT_BUFFERFLAGS_SILENT);
            return;
        }

        // A failed prefill is counted and reported; the leg still starts.
        Interlocked.Increment(ref _prefillFailures);
        Volatile.Write(ref _prefillLastHr, hr);
    }

    /// <summary>
    /// Every opened leg opts out of system ducking.
    /// </summary>
    internal static bool OptsOutOfSystemDucking(AudioLeg leg) => leg != AudioLeg.None;

    /// <summary>
    /// Opts this stream's session out of system ducking. The outcome HRESULT is kept
    /// for Health. Zenralix's deliberate attenuation — the original's gain, the barge-in
    /// duck — is this host's design and does not take this path.
    /// </summary>
    private void OptOutOfDucking(StreamContext ctx)
    {
        if (ctx.Client is null)
            return;

        try
        {
            var iid = Iids.IAudioSessionControl;
            var hr = ctx.Client.GetService(ref iid, out var pointer);
            if (hr < 0)
            {
                Volatile.Write(ref _duckingOptOutLastHr, hr);
                return;
            }

            if (pointer is not IAudioSessionControl2 control)
            {
                // 0x80004002 is recorded when the session control does not offer the ducking
                // interface.
                Volatile.Write(ref _duckingOptOutLastHr, unchecked((int)0x80004002));
                return;
            }

            Volatile.Write(ref _duckingOptOutLastHr, control.SetDuckingPreference(enable: true));
        }
        catch (COMException exc)
        {
            Volatile.Write(ref _duckingOptOutLastHr, exc.HResult);
        }
        catch (InvalidCastException)
        {
            Volatile.Write(ref _duckingOptOutLastHr, unchecked((int)0x80004002));
        }
    }

    #endregion

    #region Engine loops

    /// <summary>
    /// The capture engine: wait on the buffer event, drain every ready packet
    /// into the leg's accumulator and emit a frame for each full 10 ms block.
    /// </summary>
    internal void CaptureLoop(StreamContext ctx)
    {
        var capture = ctx.Capture;
        var isMic = ctx.Leg == AudioLeg.AgentMic;
        var direction = isMic ? Direction.Outgoing : Direction.Incoming;
        var flow = _flows[(int)direction];

        while (ctx.Running)
        {
            // The stop signal wakes this wait, so Running is checked again before any COM call.
            var waitResult = Wasapi.WaitForSingleObject(ctx.Event, WaitTimeoutMs);
            if (!ctx.Running)
                break;

            // A reference-device change recorded since the last buffer is applied here,
            // between buffer events.
            if (isMic)
                ApplyPendingAecReference(ctx);

            // A stall does not reset the consecutive-timeout count; only a signalled wait does.
            if (waitResult == Wasapi.WAIT_TIMEOUT)
            {
                Interlocked.Increment(ref _captureStalls);
                flow.NoteStall();
                OnBufferTimeout(ctx);
                continue;
            }

            ctx.ConsecutiveTimeouts = 0;

            var first = true;
            while (true)
            {
                var result = capture.GetNextPacketSize(out var packetFrames);
                if (result < 0)
                {
                    flow.NoteError(result);
                    // A non-fatal error ends this wake's drain, and the loop tries again at the
                    // next event.
                    ThrowIfStreamIsGone(result, ctx, "IAudioCaptureClient::GetNextPacketSize");
                    break;
                }

                if (packetFrames == 0)
                {
                    if (first) flow.NoteEmptyWake();
                    break;
                }

                first = false;

                nint data;
                result = capture.GetBuffer(out data, out var numFrames, out var flags,
                    out _, out _);
                if (result < 0)
                {
                    flow.NoteError(result);
                    ThrowIfStreamIsGone(result, ctx, "IAudioCaptureClient::GetBuffer");
                    break;
                }

                if ((flags & Wasapi.AUDCLNT_BUFFERFLAGS_DATA_DISCONTINUITY) != 0)
                {
                    Interlocked.Increment(ref _discontinuities);
                    flow.NoteGap();
                }
                // Silent and null packets still advance the accumulator as zeros, so frame timing
                // does not skip.
                if (numFrames > 0 && ((flags & Wasapi.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == nint.Zero))
                    flow.NoteSilent(numFrames);

                Accumulate(ctx, data, numFrames, flags);
                // The buffer is released only after Accumulate has copied the data out, since the
                // pointer is not valid after release.
                capture.ReleaseBuffer(numFrames);
                DrainCapture(ctx, direction, isMic);
            }
        }
    }

    /// <summary>
    /// Folds one packet (or silence) into the capture accumulator as mono float.
    /// Kept off COM so the SILENT path is unit-testable.
    /// </summary>
    private static unsafe void Accumulate(StreamContext ctx, nint data, int frames, int flags)
    {
        if (frames <= 0)
            return;

        // A packet longer than the staging buffer is truncated to it. The accumulator and the
        // downmix never read past DeviceMono.
        var blockFrames = Math.Min(frames, ctx.DeviceMono.Length);
        var block = ctx.DeviceMono.AsSpan(0, blockFrames);

        if ((flags & Wasapi.AUDCLNT_BUFFERFLAGS_SILENT) != 0 || data == nint.Zero)
        {
            block.Clear();
        }
        else if (ctx.IsFloat)
        {
            PcmConvert.DownmixToMono(new ReadOnlySpan<float>((void*)data, blockFrames * ctx.Channels), ctx.Channels, block);
        }
        else
        {
            PcmConvert.DownmixToMono(new ReadOnlySpan<short>((void*)data, blockFrames * ctx.Channels), ctx.Channels, block);
        }

        var capacity = ctx.Accumulator.Length;
        // Keeps the newest audio. If the accumulator holds 1_000 of 1_440 and a block of 600
        // arrives, the 160 oldest samples are dropped.
        if (blockFrames > capacity - ctx.AccumulatorCount)
        {
            // Never expected: the accumulator drains every 10 ms. If it ever overflows,
            // keep the newest audio and evict the oldest.
            var evict = Math.Min(blockFrames - (capacity - ctx.AccumulatorCount), ctx.AccumulatorCount);
            ctx.Accumulator.AsSpan(evict, ctx.AccumulatorCount - evict).CopyTo(ctx.Accumulator);
            ctx.AccumulatorCount -= evict;
        }

        block.CopyTo(ctx.Accumulator.AsSpan(ctx.AccumulatorCount));
        ctx.AccumulatorCount += blockFrames;
    }

    private void DrainCapture(StreamContext ctx, Direction direction, bool isMic)
    {
        var accumulator = ctx.Accumulator;
        while (ctx.AccumulatorCount >= CaptureBlock)
        {
            // The block is copied into the raw ring and decimated before the accumulator shift
            // overwrites it.
            var block = accumulator.AsSpan(0, CaptureBlock);

            // The original travels in the raw ring as well, so a failed translated bed
            // can reveal it without delay.
            _rawRings[(int)direction].Write(block);
            _flows[(int)direction].NoteCaptured();

            var output = ctx.Frame.AsSpan(0, UplinkBlock);
            ctx.Decimator.Process(block, output);

            // The remainder is shifted to the front so the next block always starts at index 0.
            accumulator.AsSpan(CaptureBlock, ctx.AccumulatorCount - CaptureBlock).CopyTo(accumulator);
            ctx.AccumulatorCount -= CaptureBlock;

            var rms = PcmConvert.Rms(output);
            _latency.MarkCaptured(direction, rms);

            if (isMic)
                Volatile.Write(ref _agentRms, rms);
            else
                Volatile.Write(ref _callerRms, rms);

            // The frame's PCM is the reused per-leg buffer. Its content is only valid until the
            // next block is decimated.
            FrameCaptured?.Invoke(direction, new CapturedFrame { Pcm = output, Rms = rms });
        }
    }

    /// <summary>
    /// Applies a changed echo-cancellation reference at the capture thread's own
    /// buffer event.
    /// </summary>
    private void ApplyPendingAecReference(StreamContext ctx)
    {
        var version = Volatile.Read(ref _aecVersion);
        if (version == ctx.AecVersion)
            return;

        // Recorded whatever the apply returns, so one change costs one attempt.
        ctx.AecVersion = version;
        ctx.AecControllable = AecReferenceControl.TryApply(
            ctx.Client, Volatile.Read(ref _aecRenderEndpointId), out _);
    }

    /// <summary>
    /// The render engine. Each period picks the translated or the raw ring, fills the
    /// device buffer through the time stretcher, and — for translated speech — applies
    /// the gain ramp, the barge-in duck and the original's mix.
    /// </summary>
    internal void RenderLoop(StreamContext ctx)
    {
        var render = ctx.Render;
        var ring = ctx.Ring;
        var rawRing = ctx.RawRing;
        var ducker = ctx.Ducker;
        var isMicFeed = ctx.Leg == AudioLeg.MicFeed;

        // Index 0 is the incoming direction and index 1 the outgoing one, matching the ring, flow
        // and arrival arrays.
        var passingIndex = isMicFeed ? 1 : 0;
        var flow = _flows[passingIndex];

        while (ctx.Running)
        {
            var waitResult = Wasapi.WaitForSingleObject(ctx.Event, WaitTimeoutMs);
            if (!ctx.Running)
                break;

            if (waitResult == Wasapi.WAIT_TIMEOUT)
            {
                Interlocked.Increment(ref _renderStalls);
                OnBufferTimeout(ctx);
                continue;
            }

            ctx.ConsecutiveTimeouts = 0;

            var hr = ctx.Client.GetCurrentPadding(out var padding);
            if (hr < 0)
            {
                ThrowIfStreamIsGone(hr, ctx, "IAudioClient::GetCurrentPadding");
                continue;
            }

            var frames = ctx.BufferFrames - padding;
            if (frames <= 0)
                continue;

            hr = render.GetBuffer(frames, out var data);
            if (hr < 0)
            {
                ThrowIfStreamIsGone(hr, ctx, "IAudioRenderClient::GetBuffer");
                continue;
            }

            var passing = Volatile.Read(ref _passThrough);
            var gate = ReadOutboundGate();
            var latched = isMicFeed && gate.Latched;
            var latchRawAudible = gate.CallerMayHearRaw;
            var explicitRaw = ShouldPlayRaw(
                passing == 1,
                Volatile.Read(ref _translatedArrived[passingIndex]) == 1,
                waitAudibly: !isMicFeed || latchRawAudible);
            // While latched, the mic feed plays raw only if the caller may hear it, and otherwise
            // plays nothing. When not latched, it waits silently for translation unless raw is
            // audible. The headset always waits audibly.
            var playRaw = latched ? latchRawAudible : explicitRaw;
            var playedRing = playRaw ? rawRing : ring;

            // A transition that raises priming is counted once.
            var wasPriming = ctx.RawPriming;

            // Runs before the played ring is read, so a flush or source switch takes effect within
            // this period and no stale sample or stretcher state crosses it.
            PrepareRingsForPeriod(ctx, ring, rawRing, passing, playRaw);
            // Counted on the rising edge only, so a leg that stays priming across many periods
            // counts once.
            if (ctx.RawPriming && !wasPriming)
                Interlocked.Increment(ref _transitionPrimings[passingIndex]);

            if (latched)
            {
                // A latched mic feed never plays translated speech, so the provider ring is
                // emptied every period. ReadAvailable on an empty span lets the reader carry out
                // the requested flush.
                ring.RequestFlush();
                ring.ReadAvailable(Span<float>.Empty);
                if (!latchRawAudible)
                {
                    // Latched with no audible raw: both rings are emptied and the period is silence.
                    rawRing.RequestFlush();
                    rawRing.ReadAvailable(Span<float>.Empty);
                    ctx.RingHadAudio = false;
                    ctx.DrySamples = -1;
                    flow.NoteLatched(frames);
                    render.ReleaseBuffer(frames, Wasapi.AUDCLNT_BUFFERFLAGS_SILENT);
                    continue;
                }
            }

            // Raw playback stays silent until 1_440 samples (30 ms at 48 kHz) have accrued, so a
            // fresh raw stretch does not stutter on its first periods.
            if (playRaw && ctx.RawPriming)
            {
                if (playedRing.Count < RawPrimeTargetSamples)
                {
                    render.ReleaseBuffer(frames, Wasapi.AUDCLNT_BUFFERFLAGS_SILENT);
                    continue;
                }

                ctx.RawPriming = false;
            }

            var mono = ctx.DeviceMono.AsSpan(0, frames);
            // Samples held inside the stretcher count as queued, so a full stretcher still pushes
            // the rate up even when the ring looks shallow.
            var held = playedRing.Count + (ctx.Stretcher?.HeldSamples ?? 0);
            // The depth floor rises over 1 s on raw and 10 s on translated audio. Only a sustained
            // backlog speeds playback, and a single burst does not.
            var sustained = TrackSustainedDepth(ctx, held, frames, playRaw ? 1.0 : 10.0);
            var rate = StretchRateFor(sustained, playRaw);
            var stretcher = ctx.Stretcher;
            var pendingDrain = ctx.PendingDrain;
            var fill = FillPeriod(stretcher, playedRing, mono, ctx.StretchIn, rate, ref pendingDrain);
            // DrainJustEnded is raised only on the period in which the drain finishes, so
            // DropRawSurplus runs once per drain.
            if (ctx.PendingDrain && !pendingDrain)
                ctx.DrainJustEnded = true;
            ctx.PendingDrain = pendingDrain;
            var drained = fill.Drained;

            if (JudgeUnderrun(ctx, playedRing, fill, mono.Length, playRaw))
            {
                // A live raw underrun puts the leg back into priming, so it rebuilds 30 ms before
                // it plays again.
                ctx.RawPriming = true;
                Interlocked.Increment(ref _rawPrimings[passingIndex]);
            }

            // The whole period came from the drain, so gain, ducking and the original's mix are
            // all skipped for it.
            if (drained >= mono.Length)
            {
                ducker.Enabled = false;       // Drain audio passes through untouched.
                WriteDevice(ctx, data, mono);
                render.ReleaseBuffer(frames, 0);
                continue;
            }

            if (playRaw)
            {
                // No ducker and no original mix sit between the raw original and the device.
                ducker.Enabled = false;
                WriteDevice(ctx, data, mono);
                render.ReleaseBuffer(frames, 0);
                continue;
            }

            // Only the fresh part after the drained prefix gets the gain ramp and the duck. The
            // drained audio keeps the level it was written at.
            var live = mono[drained..];

            // The period after a drain ends drops any raw surplus beyond two periods
            // before the gain ramp and ducker run.
            if (ctx.DrainJustEnded)
            {
                ctx.DrainJustEnded = false;
                DropRawSurplus(ctx, keepSamples: mono.Length * 2);
            }

            ApplyGainRamp(ctx, live, isMicFeed);
            // Each render leg ducks against the other side's capture level: the mic feed against
            // the caller, the headset against the agent.
            ducker.Enabled = (isMicFeed ? Volatile.Read(ref _bargeInOutgoing) : Volatile.Read(ref _bargeInIncoming)) != 0;

            var otherSideRms = isMicFeed
                ? Volatile.Read(ref _callerRms)
                : Volatile.Read(ref _agentRms);

            ducker.Process(live, otherSideRms);
            // The raw ring is read here every translated period, even at zero gain, so the
            // original bed stays aligned with the present and does not pile up behind the
            // translation.
            MixOriginal(ctx, mono, OriginalGainOf(ctx.Leg), flow, drained);
            WriteDevice(ctx, data, mono);
            render.ReleaseBuffer(frames, 0);
        }
    }

    /// <summary>
    /// Fills one period: first whatever a pending drain still holds, then stretched
    /// audio from the ring. Pure over the ring, the stretcher and injected staging.
    /// </summary>
    internal static PeriodFill FillPeriod(
        TimeStretcher stretcher, AudioRing ring,
        Span<float> mono, float[] staging, double rate, ref bool pendingDrain)
    {
        var drained = 0;
        if (pendingDrain)
        {
            // The drain stops being pending only once the stretcher holds nothing. A partial drain
            // continues into the next period.
            drained = stretcher.DrainInto(mono);
            if (stretcher.HeldSamples == 0)
                pendingDrain = false;
        }

        if (drained >= mono.Length)
            return new PeriodFill(drained, FromRing: 0, Wanted: false);

        // Input is requested for the undrained remainder at the current rate. A ring shorter than
        // that is taken as a partial read.
        var wanted = stretcher.InputWanted(mono.Length - drained, rate);
        var fromRing = 0;
        if (wanted > 0)
        {
            fromRing = ring.ReadAvailable(staging.AsSpan(0, wanted));
            if (fromRing > 0)
                stretcher.Write(staging.AsSpan(0, fromRing));
        }

        stretcher.Read(mono[drained..], rate);

        // The seam between drained and fresh audio is faded out and back in.
        if (drained > 0)
            RampAcross(mono, drained);

        return new PeriodFill(drained, fromRing, wanted > 0);
    }

    /// <summary>
    /// Counts a fresh underrun (the ring ran dry while the stretcher still wanted
    /// audio). For raw audio it is counted at once; for translated audio only when the
    /// ring refills within an answer gap, since a longer silence is the gap between
    /// answers. Split out so the judgment is unit-testable without a render loop.
    /// </summary>
    internal static bool JudgeUnderrun(
        StreamContext ctx, AudioRing ring, PeriodFill fill, int periodSamples, bool live)
    {
        if (!fill.Wanted)
            return false;

        // An underrun is fresh only on the edge where the previous period had audio and this one
        // got none. A ring that was already dry is not counted again.
        var fresh = fill.FromRing == 0 && ctx.RingHadAudio;
        ctx.RingHadAudio = fill.FromRing > 0;

        // Raw audio is a live capture, so any dry period is a real underrun and raw priming
        // restarts.
        if (live)
        {
            if (fresh)
                ring.NoteUnderrun();
            return fresh;
        }

        // On translated audio the dry stretch starts at one period. It is counted as an underrun
        // only if audio returns before 19_200 samples (400 ms), for example after 3 dry 10 ms
        // periods.
        if (fresh)
            ctx.DrySamples = periodSamples;
        else if (ctx.DrySamples >= 0)
        {
            if (fill.FromRing > 0)
            {
                if (ctx.DrySamples < AnswerGapSamples)
                    ring.NoteUnderrun();
                ctx.DrySamples = -1;
            }
            else if ((ctx.DrySamples += periodSamples) >= AnswerGapSamples)
            {
                // A genuine answer gap, not a stall.
                ctx.DrySamples = -1;
            }
        }

        return false;
    }

    /// <summary>
    /// Fades the samples before the seam to zero and the samples after it back up,
    /// each across a 240-sample (5 ms) taper.
    /// </summary>
    private static void RampAcross(Span<float> block, int seam)
    {
        // The taper covers at most 240 samples on each side, shorter when the seam lies near
        // either end of the block. With a seam at 100, samples 0..99 fade from 1 toward 0.
        var rampStart = Math.Max(0, seam - 240);
        for (var i = rampStart; i < seam; i++)
            block[i] *= (float)(seam - i) / (seam - rampStart);

        var rampEnd = Math.Min(block.Length, seam + 240);
        // The first sample after the seam is scaled to zero, so the join starts from silence.
        for (var i = seam; i < rampEnd; i++)
            block[i] *= (float)(i - seam) / (rampEnd - seam);
    }

    /// <summary>
    /// Mixes the untranslated original from the leg's raw ring into the block,
    /// sample for sample from <paramref name="from"/>, at the leg's original gain,
    /// clamping the sum. The raw ring is read every time this runs.
    /// </summary>
    internal static void MixOriginal(StreamContext ctx, Span<float> mono, double gain, LegFlowTally flow, int from = 0)
    {
        var originalBlock = ctx.OriginalMix.AsSpan(0, mono.Length);
        var read = ctx.RawRing.ReadAvailable(originalBlock);
        flow.NoteBed(mono.Length, read);

        if (gain <= 0.0001 || read <= 0)
            return;

        var weight = (float)gain;
        // Only samples the raw ring actually delivered are mixed. A short read leaves the tail
        // untranslated-free rather than mixing stale staging data.
        for (var i = from; i < mono.Length && i < read; i++)
            mono[i] = Math.Clamp(mono[i] + originalBlock[i] * weight, -1f, 1f);
    }

    /// <summary>
    /// Discards raw-ring samples beyond <paramref name="keepSamples"/>, at most one
    /// staging buffer's worth per call.
    /// </summary>
    private static void DropRawSurplus(StreamContext ctx, int keepSamples)
    {
        var ring = ctx.RawRing;
        if (ring is null)
            return;

        // The staging buffer bounds each discard, so one call may leave part of the surplus in
        // place.
        var surplus = Math.Min(ring.Count - keepSamples, ctx.StretchIn.Length);
        if (surplus > 0)
            ring.ReadAvailable(ctx.StretchIn.AsSpan(0, surplus));
    }

    /// <summary>
    /// Approaches the target gain one step per sample; a steady gain is applied
    /// as is, and unity needs no pass at all.
    /// </summary>
    private void ApplyGainRamp(StreamContext ctx, Span<float> block, bool isMicFeed)
    {
        var target = isMicFeed ? Volatile.Read(ref _gainOutgoing) : Volatile.Read(ref _gainIncoming);
        var current = ctx.Gain;

        // Exact equality is reached because the ramp clamps to the target, so a settled gain takes
        // this branch from then on.
        if (current == target)
        {
            if (current != 1.0)
                for (var i = 0; i < block.Length; i++)
                    block[i] *= (float)current;

            return;
        }

        var rising = current < target;

        for (var i = 0; i < block.Length; i++)
        {
            // The step is 1/960 per sample, so going from gain 0 to 1 takes 960 samples (20 ms at
            // 48 kHz). Overshoot is clamped to the target.
            current = rising
                ? Math.Min(target, current + GainRampStep)
                : Math.Max(target, current - GainRampStep);
            block[i] *= (float)current;
        }

        ctx.Gain = current;
    }

    /// <summary>
    /// Spreads the device-rate mono block across its channels and writes it into
    /// the negotiated sample format.
    /// </summary>
    private static unsafe void WriteDevice(StreamContext ctx, nint data, ReadOnlySpan<float> mono)
    {
        var samples = mono.Length * ctx.Channels;

        if (ctx.IsFloat)
            PcmConvert.SpreadToChannels(mono, ctx.Channels, new Span<float>((void*)data, samples));
        else
            PcmConvert.SpreadToChannels(mono, ctx.Channels, new Span<short>((void*)data, samples));
    }

    #endregion

    #region Failure handling

    private static void ThrowIfStreamIsGone(int hr, StreamContext ctx, string where)
    {
        if (Hr.IsFatalToStream(hr))
            throw new AudioHostException($"{ctx.Leg}: {where} lost the endpoint.", hr);
    }

    /// <summary>
    /// A quiet buffer event is tolerated at first; from the third in a row the client
    /// is probed, and the tenth faults the stream.
    /// </summary>
    internal static void OnBufferTimeout(StreamContext ctx)
    {
        // Reset to zero on every signalled wait. With a 200 ms wait, a probe starts at 600 ms of
        // silence and the stream faults at 2_000 ms.
        var timeouts = ++ctx.ConsecutiveTimeouts;
        if (timeouts < StallProbeTimeouts)
            return;

        // The probe lets a lost endpoint fault the stream at once through its HRESULT, before the
        // tenth timeout.
        var hr = ctx.Client.GetCurrentPadding(out _);
        ThrowIfStreamIsGone(hr, ctx, "IAudioClient::GetCurrentPadding after a stall");

        if (timeouts >= StallFaultTimeouts)
            throw new AudioHostException(
                $"{ctx.Leg}: no buffer event for {timeouts * WaitTimeoutMs} ms, and the client " +
                $"reports no error (0x{hr:X8}).",
                hr < 0 ? hr : 0);
    }
    #endregion

    internal readonly record struct OutboundGate(bool Latched, bool CallerMayHearRaw);

    internal readonly record struct RingTransition(bool FlushJoinedRing, bool ResetOnly);

    internal readonly record struct PeriodFill(int Drained, int FromRing, bool Wanted);

    internal sealed class StreamContext
    {
        public required AudioLeg Leg { get; init; }

        public required string DeviceId { get; init; }

        public required bool IsCapture { get; init; }

        /// <summary>
        /// Completed once the leg's engine is open, or faulted with the open's exception.
        /// </summary>
        public TaskCompletionSource Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Running;
        public volatile bool Faulted;

        /// <summary>The thread outlived its bounded join, so its COM scope and event
        /// handle are still held.</summary>
        public bool JoinTimedOut;
        /// <summary>
        /// Whether the last period's fill read anything from the ring.
        /// </summary>
        public bool RingHadAudio;
        /// <summary>
        /// The raw ring is building its prime; the leg plays silence until it holds
        /// the prime target.
        /// </summary>
        public bool RawPriming;
        // The stretcher still holds samples from the previous source to drain.
        public bool PendingDrain;
        public bool DrainJustEnded;

        public Thread? Thread;
        public IAudioClient2? Client;
        public IAudioCaptureClient? Capture;
        public IAudioRenderClient? Render;
        public nint Event;
        public bool Converted;
        public int BufferFrames;
        public bool RawMode;
        public int Channels = 1;
        public bool IsFloat = true;
        public int ConsecutiveTimeouts;

        /// <summary>
        /// True only when the MMCSS registration returned a non-zero handle.
        /// </summary>
        public bool MmcssRegistered;

        public bool AecControllable;
        public int AecVersion;

        public float[] DeviceMono = [];
        public float[] Accumulator = [];
        public int AccumulatorCount;
        public short[] Frame = [];
        public Decimator48kTo16k? Decimator;
        public AudioRing? Ring;
        public AudioRing? RawRing;
        public int LastPassing = -1;
        public bool LastRaw;
        public TimeStretcher? Stretcher;
        public double DepthFloor;
        public float[] StretchIn = [];
        public int DrySamples = -1;
        public float[] OriginalMix = [];
        public double Gain = 1.0;
        public BargeInDucker? Ducker;
    }

    #endregion
}

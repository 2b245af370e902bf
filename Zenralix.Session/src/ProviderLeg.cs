/*
 * Runs one direction of a translated call: it obtains a session from the middleware client, opens
 * a WebSocket or WebRTC provider link, streams caller PCM up it and passes decoded audio,
 * transcripts and errors to the observer. A single pump task sends audio and control items in
 * pump-sequence order, keeping a backlog while no link is open. An epoch counter under _mintGate
 * decides which connect, rotation or reconnect may publish its session and link, and a superseded
 * attempt discards its result. Heartbeats, rotations, silence keepalives and backoff reconnects
 * run from timers. StartAsync must precede SendFrame, and StopAsync drains, ends the session and
 * lets the leg start again.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Zenralix.Audio;
using Zenralix.Api;
using Zenralix.Core;
using Zenralix.Providers;

namespace Zenralix.Session;

public sealed class ProviderLeg : IAsyncDisposable
{
    private readonly Direction _direction;
    private readonly IMiddlewareClient _mw;
    private readonly ITransportRegistry _registry;
    private readonly IReadOnlyList<ClientProvider> _clientProviders;
    private readonly ILegObserver _observer;
    private readonly Telemetry _telemetry;
    private readonly TimeProvider _clock;

    /// <summary>
    /// Advanced by every attempt and by NextEpoch, which GiveUp and StopAsync call. Work that
    /// captured an older value, such as an attempt, an armed timer or a freshly connected
    /// candidate, sees the mismatch and drops its result instead of publishing it.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// The link currently carrying the call. OpenLinkAsync swaps a new one in with
    /// Interlocked.Exchange and takes the old one as the predecessor to hand over. StopAsync and
    /// DropLinkEndedByServer take it out.
    /// </summary>
    private Link? _link;
    /// <summary>
    /// The published session. Only TryPublish sets it, and only while the attempt's epoch is
    /// current. EndCurrentAsync removes it with an exchange and EndOrphanAsync with a
    /// compare-exchange, so those two paths do not both end the same session.
    /// </summary>
    private MintResult? _mint;
    /// <summary>
    /// Provider name of the latest acquired session, used to label mint-failure telemetry when the
    /// exception carries no provider.
    /// </summary>
    private string? _carriedProvider;
    /// <summary>
    /// Session the middleware has declared ended. It is compared by reference with _mint, so a
    /// verdict about an older session stops applying once a new one is published.
    /// </summary>
    private MintResult? _endedByServer;
    /// <summary>
    /// Session whose rotate request was answered "rotate_incomplete". A later session_ended answer
    /// for that same session, while its link is still open and under its ceiling, is treated as an
    /// echo of that refusal rather than a real end.
    /// </summary>
    private MintResult? _refusedAnswerOf;
    private Channel<PumpItem>? _outbound;
    private Channel<PumpItem>? _control;
    /// <summary>
    /// Capture time of the first sample now held in _uplink. It is set when an item lands in an
    /// empty accumulator and carried into backlogged or requeued chunks, so staleness is measured
    /// from capture.
    /// </summary>
    private long _uplinkOldestMs;
    private bool _uplinkSpeech;
    /// <summary>
    /// Predecessor link still draining after a hand-over. While it is set, downlink audio from any
    /// other link is staged instead of played, so the old link's last audio comes out first.
    /// </summary>
    private Link? _handingOver;
    /// <summary>
    /// Cumulative count of fragments ever staged. Releasing or discarding the stage does not lower
    /// it.
    /// </summary>
    private long _stagedFrames;
    /// <summary>
    /// 1 while a rotation's replacement link is connected and waiting for a speech gap. OnClosed
    /// and ScheduleReconnect leave recovery to that replacement instead of giving up or starting a
    /// competing reconnect.
    /// </summary>
    private int _rotationConnected;
    /// <summary>
    /// Epoch of the rotation attempt in flight, 0 when none. ScheduleReconnect treats a failure as
    /// belonging to that rotation only while this equals the current epoch.
    /// </summary>
    private int _rotationEpoch;
    /// <summary>
    /// Staging cap. Once 64 fragments are held, the next successor fragment releases the stage and
    /// plays through rather than waiting any longer for the predecessor.
    /// </summary>
    private const int MaxStagedFrames = 64;

    private readonly Lock _timerGate = new();
    private readonly Lock _mintGate = new();
    /// <summary>
    /// Accumulator of samples not yet sent. It is touched only by methods the pump task runs, and
    /// it has no lock.
    /// </summary>
    private readonly List<short> _uplink = new(4096);
    /// <summary>
    /// Predecessors waiting for the pump to finalise them. Each HandOver control item dequeues one,
    /// in the order they were queued.
    /// </summary>
    private readonly ConcurrentQueue<Link> _handOvers = new();
    private readonly object _stagedGate = new();
    private readonly Queue<DecodedAudio> _staged = new();
    private readonly object _deliverGate = new();
    /// <summary>
    /// Fixed pool that SendFrame tries first. The lease index travels in PumpItem.Lease so Release
    /// can return the slot, and PoolExhausted exposes its exhaustion count.
    /// </summary>
    private readonly FramePool _frames = new(716, 160);
    private CancellationTokenSource? _lifetime;
    private Task? _pump;
    private ITimer? _heartbeatTimer;
    /// <summary>
    /// Predecessor link the current heartbeat timer is waiting on. ReleaseHeartbeat starts the
    /// timer only when called with this same link.
    /// </summary>
    private Link? _heartbeatHeldBehind;
    private int _heartbeatMs;
    private ITimer? _rotationTimer;
    private ITimer? _reconnectTimer;
    private Timer? _silenceTimer;
    /// <summary>
    /// 0 or 1. StartAsync claims it with an exchange so a second start throws, and StopAsync clears
    /// it.
    /// </summary>
    private int _running;
    /// <summary>
    /// Reconnect rungs used since the last stable connection. It sets the backoff delay and the
    /// per-outage limit of five. _lifetimeAttempts counts every scheduled reconnect since
    /// StartAsync against the ceiling of twenty.
    /// </summary>
    private int _attempts;
    private long _lastSpeechMs;
    private long _lastSpeechSentMs;
    private int _rotationFailures;
    /// <summary>
    /// One counter numbers audio frames, control items and purge requests. The pump uses these
    /// numbers to place a control item or a purge between exactly the right frames.
    /// </summary>
    private long _pumpSequence;
    private int _uplinkPaused;
    /// <summary>
    /// Purge floor: every pump item numbered below it is dropped. PurgeUplink raises it from any
    /// thread. _purgeApplied is the value the pump last acted on, and a difference between the two
    /// means a purge is pending.
    /// </summary>
    private long _purgeBelow;
    private long _purgeApplied;
    private long _purgedSamples;
    private long _slowEnqueues;
    private int _lifetimeAttempts;
    private string? _lastErrorCode;
    private LegError? _lastConnectFailure;
    private long _connectedAtMs;
    private long _startedAtMs;
    private long _lastSendMs;
    /// <summary>
    /// Bytes of PCM held in pump buffers. It is raised when a buffer is filled and lowered by
    /// Release. SendFrame refuses frames that would push it past MaxQueuedBytes.
    /// </summary>
    private long _queuedBytes;
    /// <summary>
    /// Attempts, unexpected disconnects and rotations since the last claim. The first heartbeat of
    /// the next session moves them into its SessionTally and zeroes them.
    /// </summary>
    private int _pendingAttempts;
    private int _pendingDisconnects;
    private int _pendingRotations;
    private long _droppedFrames;
    private long _backgroundFaults;
    private string? _detectedLanguage;
    private volatile bool _stopping;
    private volatile bool _terminalError;

    /// <summary>
    /// The planned rotation fires a tenth of the ceiling early, but never more than 300 s early. A
    /// 600 s ceiling rotates at 540 s, and a 5000 s ceiling at 4700 s.
    /// </summary>
    private const double RotationMarginRatio = 0.1;
    private const double MaxRotationMarginSeconds = 300;
    private const int RotationQuietMs = 300;
    private const int RotationRetryCeilingSeconds = 20;
    private const int SlowEnqueueMs = 2;
    private const int DownlinkQuietMs = 700;
    private const int MinDownlinkDrainMs = 2500;
    private const int MaxDownlinkDrainMs = 5000;
    private const int RotationRetryMs = 250;
    private const int MaxRotationDeferMs = 5000;
    /// <summary>
    /// Absolute sample value above which PeakExceeds counts a frame as speech.
    /// </summary>
    private const short SpeechFloor = 520;
    private const int HeartbeatDefaultMs = 30000;
    private const int MaxReconnectAttempts = 5;
    private const int StableConnectionMs = 10000;
    private const int MaxLifetimeReconnects = 20;
    private const int ReconnectBaseDelayMs = 1000;
    private const int PendingBufferSeconds = 5;
    private const int MaxPendingFrames = 500;
    private const int DrainChunkSamples = 3200;
    private const int UplinkChunkSamples = 4096;
    private const int MaxDownlinkFrameBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Audio captured more than 10 s ago is dropped instead of sent, whether it waited in the
    /// channel or in the backlog.
    /// </summary>
    private const int StaleFrameMs = 10000;
    private const int MaxChunkRequeues = 2;
    /// <summary>
    /// Cap on _queuedBytes: 393216 bytes is 196608 16-bit samples.
    /// </summary>
    private const long MaxQueuedBytes = 393216L;
    private const int UplinkQueueSeconds = 2;
    /// <summary>
    /// Capacity of the audio channel. When it is full, the oldest frame is evicted, counted as
    /// dropped and its buffer released.
    /// </summary>
    private const int UplinkQueueFrames = 200;
    private const string TargetMediaContentType = "audio/pcm;encoding=s16le";

    private const string SessionEndedCode = "session_ended";
    internal const string ConnectTimeoutCode = "connect_timeout";

    /// <summary>
    /// Deadline for each mint or rotate call. ControlPlaneAsync turns its expiry into a
    /// MiddlewareException coded "timeout".
    /// </summary>
    private static readonly TimeSpan ControlPlaneTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Default deadline for opening a WebSocket. Its expiry surfaces as an
    /// OperationCanceledException, which MintAndConnectAsync reports as connect_timeout.
    /// </summary>
    private static readonly TimeSpan SocketConnectDeadline = TimeSpan.FromSeconds(10);

    public ProviderLeg(
        Direction direction,
        IMiddlewareClient middleware,
        ITransportRegistry registry,
        ILegObserver observer,
        Telemetry? telemetry = null,
        TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(middleware);
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(observer);
        _direction = direction;
        _mw = middleware;
        _registry = registry;
        // The provider list is read from the registry once and sent with every mint request.
        _clientProviders = ClientDeclaration.Of(registry);
        _observer = observer;
        _telemetry = telemetry ?? Telemetry.Disabled;
        _clock = clock ?? TimeProvider.System;
    }

    /// <summary>
    /// When set, it opens the provider link instead of the built-in WebSocket or WebRTC connectors.
    /// Everything after the connection is handled the same way.
    /// </summary>
    internal Func<MintResult, IVoiceTransport, CancellationToken, Task<IProviderLink>>? LinkFactory { get; set; }

    public Direction Direction => _direction;

    public ProviderCapabilities? Capabilities => _mint?.Provider.Capabilities;

    public string? SessionId => _mint?.SessionId;

    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);

    public long SlowEnqueues => Interlocked.Read(ref _slowEnqueues);

    public long BackgroundFaults => Interlocked.Read(ref _backgroundFaults);

    public long PoolExhausted => _frames.Exhausted;

    public long StagedFrames => Interlocked.Read(ref _stagedFrames);

    public long PurgedSamples => Interlocked.Read(ref _purgedSamples);

    public bool UplinkPaused => Volatile.Read(ref _uplinkPaused) != 0;

    public void PauseUplink()
    {
        // Pausing also purges, so frames queued before the pause are discarded along with the
        // pump's buffered samples. Later frames are refused by SendFrame until ResumeUplink.
        Interlocked.Exchange(ref _uplinkPaused, 1);
        PurgeUplink();
    }

    public void ResumeUplink() => Interlocked.Exchange(ref _uplinkPaused, 0);

    /// <summary>
    /// Takes a fresh pump sequence and makes it the purge floor. Example: a purge that draws 57
    /// drops queued frames numbered up to 56 as the pump meets them, while frames 58 and later are
    /// still sent. ApplyPendingPurge also empties the accumulator and backlog.
    /// </summary>
    public void PurgeUplink() =>
        Interlocked.Exchange(ref _purgeBelow, Interlocked.Increment(ref _pumpSequence));

    public async Task StartAsync(LegRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The exchange makes the start check atomic. The fields below are reset only by the caller
        // that won it.
        if (Interlocked.Exchange(ref _running, 1) == 1)
        {
            throw new InvalidOperationException($"The {_direction} leg is already running.");
        }

        _stopping = false;
        _terminalError = false;
        _attempts = 0;
        _lifetimeAttempts = 0;
        _connectedAtMs = 0;
        _pendingAttempts = 0;
        _pendingDisconnects = 0;
        _pendingRotations = 0;
        _detectedLanguage = null;
        _carriedProvider = null;
        Volatile.Write(ref _endedByServer, null);
        Volatile.Write(ref _refusedAnswerOf, null);
        Interlocked.Exchange(ref _queuedBytes, 0);
        _startedAtMs = Environment.TickCount64;
        _lastSendMs = _startedAtMs;
        Volatile.Write(ref _lastSpeechSentMs, 0);

        var lifetime = new CancellationTokenSource();
        _lifetime = lifetime;

        // Bounded at UplinkQueueFrames with DropOldest, so a producer never waits. The eviction
        // callback counts the frame as dropped and returns its buffer.
        var audio = Channel.CreateBounded<PumpItem>(
            new BoundedChannelOptions(UplinkQueueFrames)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false,
            }, dropped =>
            {
                Interlocked.Increment(ref _droppedFrames);
                Release(dropped);
            });
        // Control items are unbounded, so a drain, silence or hand-over request is never evicted
        // by audio pressure.
        var control = Channel.CreateUnbounded<PumpItem>(new UnboundedChannelOptions
        {
            SingleReader = true,
            AllowSynchronousContinuations = false,
        });
        _outbound = audio;
        _control = control;
        // The pump starts before the first attempt, so frames sent while connecting are buffered
        // and drained once the link opens.
        _pump = Task.Run(() => PumpAsync(audio.Reader, control.Reader, lifetime.Token), CancellationToken.None);

        // With no armed epoch the attempt is always begun. The epoch it returns identifies this
        // attempt throughout MintAndConnectAsync.
        TryBeginAttempt(LegConnectReason.Start, null, out var epoch);

        // Failures of the attempt are caught inside MintAndConnectAsync and routed to recovery or
        // Fail rather than thrown here.
        await MintAndConnectAsync(request, LegConnectReason.Start, epoch).ConfigureAwait(false);
    }

    public bool SendFrame(ReadOnlySpan<short> pcm)
    {
        if (pcm.IsEmpty)
        {
            return false;
        }

        var writer = _outbound?.Writer;
        if (writer is null || _stopping)
        {
            return false;
        }

        // A sequence is drawn even for frames refused below. Only the order of the numbers is
        // compared, so gaps do not matter.
        var sequence = Interlocked.Increment(ref _pumpSequence);

        if (Volatile.Read(ref _uplinkPaused) != 0)
        {
            return false;
        }

        // Two bytes per sample. A 320-sample frame needs 640 bytes and is refused once the queue
        // already holds more than 392576 bytes.
        var bytes = pcm.Length * 2L;
        if (Interlocked.Read(ref _queuedBytes) + bytes > MaxQueuedBytes)
        {
            Interlocked.Increment(ref _droppedFrames);
            return false;
        }

        // Speech frames stamp _lastSpeechMs, which WaitForSpeechGapAsync reads to find a pause for
        // a rotation swap.
        var speech = PeakExceeds(pcm, SpeechFloor);
        if (speech)
        {
            Volatile.Write(ref _lastSpeechMs, Environment.TickCount64);
        }

        // A slot from the fixed pool is preferred. On exhaustion the frame falls back to
        // ArrayPool, and Release tells the two apart by Lease >= 0.
        var lease = _frames.TryRent(pcm.Length, out var buffer);
        if (buffer is null)
        {
            buffer = ArrayPool<short>.Shared.Rent(pcm.Length);
        }

        // The rented buffer can be longer than the frame, so the real length travels in the item.
        pcm.CopyTo(buffer);
        // Counted before the write so that Release, reached from the drop callback or later from
        // the pump, balances it.
        Interlocked.Add(ref _queuedBytes, bytes);
        var item = new PumpItem(PumpItemKind.Audio, buffer, pcm.Length, Environment.TickCount64, lease, sequence, 0, speech);
        var started = Stopwatch.GetTimestamp();
        // With DropOldest, a full channel evicts an older frame instead of refusing this one.
        // TryWrite returns false once StopAsync has completed the writer, and the buffer is then
        // released here.
        var accepted = writer.TryWrite(item);
        var elapsed = Stopwatch.GetElapsedTime(started).TotalMilliseconds;
        // Writes that take two milliseconds or more are counted in SlowEnqueues.
        if (elapsed >= SlowEnqueueMs)
        {
            Interlocked.Increment(ref _slowEnqueues);
        }

        if (!accepted)
        {
            Release(item);
        }

        return accepted;
    }

    public async Task StopAsync(string reason = "client_end", bool urgent = false)
    {
        // Set first, so SendFrame refuses new frames and the recovery paths stop scheduling work.
        _stopping = true;
        ClearTimers();
        DiscardStaged();

        // The duration reported to the end call is measured from StartAsync, not from the current
        // link.
        var seconds = _startedAtMs == 0 ? 0d : (Environment.TickCount64 - _startedAtMs) / 1000.0;

        // An urgent stop ends the middleware session before anything else and skips both the pump
        // drain and the provider flush.
        if (urgent)
        {
            await EndCurrentAsync(reason, seconds).ConfigureAwait(false);
        }

        // Completing both writers lets the pump finish what is queued, flush its accumulator to
        // the link and exit.
        _outbound?.Writer.TryComplete();
        _control?.Writer.TryComplete();

        // True only when the pump finished within DrainPumpAsync's two seconds. Urgent stops skip
        // the wait.
        var drained = !urgent && await DrainPumpAsync().ConfigureAwait(false);
        var link = Interlocked.Exchange(ref _link, null);
        if (drained)
        {
            await FinaliseAsync(link).ConfigureAwait(false);
            // A minimum wait of 2500 ms applies only if speech was sent within the last 3200 ms.
            // Speech sent 1 s ago gives 2500 ms, while speech 4 s ago, or none at all, gives 0.
            // The minimum matters only for transports that do not signal the end of their stream.
            var minimumDrain = Environment.TickCount64 - Volatile.Read(ref _lastSpeechSentMs) > 3200
                ? 0
                : MinDownlinkDrainMs;
            await WaitForProviderFlushAsync(link, minimumDrain).ConfigureAwait(false);
        }

        link?.Retire();
        // Advancing the epoch makes any connect or reconnect still in flight discard its result.
        NextEpoch();

        var lifetime = _lifetime;
        if (lifetime is not null)
        {
            try
            {
                // Cancelling the lifetime token ends the receive loop and, if it overran the
                // drain, the pump.
                await lifetime.CancelAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
            }
        }
        await CloseAsync(link?.Connection, "client end").ConfigureAwait(false);

        // A pump that overran the two-second drain is awaited after cancellation, so its buffers
        // are returned before the channels are dropped.
        if (!drained && _pump is { } blocked)
        {
            try
            {
                await blocked.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }

        _pump = null;
        // After an urgent stop this finds nothing to end, because the session was already taken
        // from _mint.
        await EndCurrentAsync(reason, seconds).ConfigureAwait(false);
        _lifetime?.Dispose();
        _lifetime = null;
        _outbound = null;
        _control = null;
        Interlocked.Exchange(ref _queuedBytes, 0);
        // Clearing _running last lets StartAsync run again only once the leg is fully reset.
        Interlocked.Exchange(ref _running, 0);
        _observer.OnState(_direction, TranslateState.Idle);
    }

    public async ValueTask DisposeAsync()
    {
        if (Volatile.Read(ref _running) == 1)
        {
            await StopAsync("unknown").ConfigureAwait(false);
        }

        ClearTimers();
        _lifetime?.Dispose();
        _lifetime = null;
    }

    private async Task WaitForProviderFlushAsync(Link? link, int minimumDrainMs)
    {
        if (link is null)
        {
            return;
        }

        // Transports that signal the end of their stream are waited on for up to 3 s. The others
        // are judged by a quiet downlink.
        if (link.Transport is not IFinalisableTransport { SignalsStreamEnd: true })
        {
            await WaitForDownlinkQuietAsync(link, minimumDrainMs).ConfigureAwait(false);
            return;
        }

        try
        {
            // ProviderDone is completed by a StreamEnd message or by the receive loop ending.
            await Task.WhenAny(link.ProviderDone.Task, Task.Delay(3000, CancellationToken.None)).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task WaitForDownlinkQuietAsync(Link link, int minimumDrainMs)
    {
        var started = Environment.TickCount64;
        var deadline = started + MaxDownlinkDrainMs;
        while (Environment.TickCount64 < deadline)
        {
            if (link.ProviderDone.Task.IsCompleted)
            {
                return;
            }

            // Returns once the minimum drain has passed and no downlink frame has arrived for 700
            // ms, with 5000 ms as the cap. With a 2500 ms minimum and a link that has been silent
            // since before the call, it returns on the first 50 ms poll after 2500 ms.
            if (Environment.TickCount64 - started >= minimumDrainMs
                && Environment.TickCount64 - link.LastFrameAtMs >= DownlinkQuietMs)
            {
                return;
            }

            try
            {
                await Task.Delay(50).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private async Task EndOrphanAsync(MintResult mint, string reason)
    {
        // The compare-exchange ends the session only if it is still the published one, and
        // unpublishes it, so EndCurrentAsync will not end it a second time.
        if (Interlocked.CompareExchange(ref _mint, null, mint) != mint)
        {
            return;
        }

        await EndUnpublishedAsync(mint, reason).ConfigureAwait(false);
    }

    private async Task EndUnpublishedAsync(MintResult mint, string reason)
    {
        try
        {
            // Reports a zero duration. A failed end call is only counted in BackgroundFaults.
            await _mw.EndAsync(mint.SessionId, 0, reason).ConfigureAwait(false);
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    /// <summary>
    /// Stops the leg from inside. The timers are disposed, the epoch advances so in-flight attempts
    /// are discarded, and the published session is ended in the background.
    /// </summary>
    private void GiveUp(string reason)
    {
        ClearTimers();
        NextEpoch();
        Forget(EndCurrentAsync(reason));
    }

    private int NextEpoch()
    {
        // TryPublish checks the epoch and writes the session under this same gate. Once this
        // increment returns, no attempt of an older epoch can still publish.
        using var _ = _mintGate.EnterScope();
        return Interlocked.Increment(ref _epoch);
    }

    /// <summary>
    /// Timer callbacks pass the epoch that was current when they were armed. If anything has begun
    /// an attempt or advanced the epoch since then, the timer's attempt is not started. A null
    /// armed epoch always begins one.
    /// </summary>
    private bool TryBeginAttempt(LegConnectReason why, int? armedEpoch, out int epoch)
    {
        using var _ = _mintGate.EnterScope();
        if (armedEpoch is { } armed && armed != Volatile.Read(ref _epoch))
        {
            epoch = 0;
            return false;
        }

        epoch = BeginAttemptLocked(why);
        return true;
    }

    /// <summary>
    /// The caller holds _mintGate. Each attempt gets a new epoch, and a rotation also records it so
    /// ScheduleReconnect can recognise failures that happen during it.
    /// </summary>
    private int BeginAttemptLocked(LegConnectReason why)
    {
        var attemptEpoch = Interlocked.Increment(ref _epoch);
        if (why == LegConnectReason.Rotate)
        {
            Volatile.Write(ref _rotationEpoch, attemptEpoch);
        }

        return attemptEpoch;
    }

    /// <summary>
    /// Clears the rotation marker only if it still names this epoch, so an older attempt that
    /// finishes late cannot clear a newer rotation's marker.
    /// </summary>
    private void EndRotationFlight(int epoch) =>
        Interlocked.CompareExchange(ref _rotationEpoch, 0, epoch);

    /// <summary>
    /// The check and the write share _mintGate with NextEpoch and BeginAttemptLocked, so a session
    /// is published only by the attempt that still owns the current epoch.
    /// </summary>
    private bool TryPublish(MintResult result, int epoch)
    {
        using var _ = _mintGate.EnterScope();
        if (epoch != Volatile.Read(ref _epoch))
        {
            return false;
        }

        Volatile.Write(ref _mint, result);
        return true;
    }

    /// <summary>
    /// Takes the published session out with an exchange, so concurrent callers end it at most once.
    /// Failures of the end call are counted, not thrown.
    /// </summary>
    private async Task EndCurrentAsync(string reason, double? seconds = null)
    {
        var current = Interlocked.Exchange(ref _mint, null);
        if (current is null)
        {
            return;
        }

        var durationSeconds = seconds
            ?? (_startedAtMs == 0 ? 0d : (Environment.TickCount64 - _startedAtMs) / 1000.0);
        try
        {
            await _mw.EndAsync(current.SessionId, durationSeconds, reason)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    /// <summary>
    /// One connect attempt: it acquires a session, publishes it, finds its transport, starts a
    /// heartbeat or liveness proof, and opens the link. Each failure class below chooses between
    /// ignoring a superseded attempt, retrying rotation on the live link, reconnecting with
    /// backoff, and failing terminally.
    /// </summary>
    private async Task MintAndConnectAsync(LegRequest request, LegConnectReason why, int epoch)
    {
        _lastConnectFailure = null;
        _observer.OnState(_direction, why switch
        {
            LegConnectReason.Start => TranslateState.Connecting,
            LegConnectReason.Rotate => TranslateState.Rotating,
            _ => TranslateState.Reconnecting,
        });
        // Counted for the quality report that the next session's first heartbeat claims.
        Interlocked.Increment(ref _pendingAttempts);

        var ct = _lifetime?.Token ?? CancellationToken.None;
        try
        {
            try
            {
                var acquired = await AcquireAsync(request, why, epoch, ct).ConfigureAwait(false);
                var result = acquired.Mint;
                // Another attempt or a stop advanced the epoch while the mint was in flight, so
                // the new session is ended straight away.
                if (!TryPublish(result, epoch))
                {
                    await EndUnpublishedAsync(result, "reconnect").ConfigureAwait(false);
                    return;
                }
                var tally = new SessionTally();
                _carriedProvider = result.Provider.Provider;

                // No transport for the minted provider is terminal: the session is ended and the
                // leg fails.
                var transport = _registry.Find(result.Provider.Provider);
                if (transport is null)
                {
                    await EndOrphanAsync(result, "error").ConfigureAwait(false);
                    _telemetry.Emit(ZenralixEvent.MintFailed(_direction, result.Provider.Provider, "transport_unavailable", terminal: true));
                    Fail($"No transport for provider '{result.Provider.Provider}'", "transport_unavailable");
                    return;
                }

                _observer.OnMinted(_direction, result);
                // A rotation answered by RotateAsync keeps the same middleware session, so that
                // session is only proven alive. A fresh mint gets a new tally and an immediate
                // first heartbeat.
                var sameSession = why == LegConnectReason.Rotate && acquired.Rotated;
                if (sameSession)
                {
                    ProveAlive(epoch, result);
                }
                else
                {
                    Beat(epoch, result, tally);
                }

                await OpenLinkAsync(epoch, request, result, tally, transport, why, sameSession, ct).ConfigureAwait(false);
            }
            finally
            {
                // Runs whether the attempt connected or failed, releasing the rotation marker so
                // ScheduleReconnect stops deferring to it.
                EndRotationFlight(epoch);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested || _stopping || epoch != Volatile.Read(ref _epoch))
        {
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation comes from a connect deadline, such as the WebSocket's 10 s
            // limit, rather than from stopping or supersession. It is retried as connect_timeout.
            ReportConnectFailure(
                epoch, request, why,
                "The translation provider did not connect in time", ConnectTimeoutCode);
        }
        catch (MiddlewareException refused)
        {
            // A stale refusal is ignored. A terminal refusal during rotation keeps the call on the
            // old link and retries the rotation later, if that link is open and its session was
            // not ended by the middleware. Otherwise the ended link is dropped and the leg fails.
            if (epoch != Volatile.Read(ref _epoch))
            {
                return;
            }

            _telemetry.Emit(ZenralixEvent.MintFailed(_direction, refused.Provider ?? _carriedProvider, refused.Code, refused.Terminal));
            if (refused.Terminal)
            {
                var live = Volatile.Read(ref _link);
                if (why == LegConnectReason.Rotate
                    && live is { } predecessor
                    && predecessor.Connection.IsOpen
                    && !LiveSessionEndedByServer())
                {
                    _observer.OnError(_direction, refused.Message, refused.Code, false, null, false);
                    RearmRotationAfterFailure(request);
                    return;
                }

                DropLinkEndedByServer();
                Fail(refused.Message, refused.Code);
            }
            else
            {
                // Remembered so that an exhausted reconnect ladder can quote the last cause.
                _lastConnectFailure = new LegError { Message = refused.Message, Code = refused.Code };
                _observer.OnError(_direction, refused.Message, refused.Code, false, null, false);
                RecoverFrom(request, why);
            }
        }
        catch (WebRtcNegotiationException refusal) when (refusal.Status is 401 or 403)
        {
            // HTTP 401 or 403 from WebRTC negotiation means the credential was refused. This is
            // terminal, so the published session is ended and the leg fails.
            if (epoch != Volatile.Read(ref _epoch))
            {
                return;
            }
            _telemetry.Emit(ZenralixEvent.MintFailed(_direction, _carriedProvider, "credential_refused", terminal: true));
            if (_mint is { } refused)
            {
                await EndOrphanAsync(refused, "error").ConfigureAwait(false);
            }
            Fail($"The provider refused the session credential (HTTP {refusal.Status})", "credential_refused");
        }
        catch (WebRtcNegotiationException offerRefused) when (offerRefused.Code is { } code)
        {
            // Other negotiation refusals that carry a code are retried like any connect failure.
            ReportConnectFailure(epoch, request, why, offerRefused.Message, code);
        }
        catch (Exception ex)
        {
            // Anything else is reported without a code and recovered from, unless the attempt was
            // superseded.
            if (epoch != Volatile.Read(ref _epoch))
            {
                return;
            }
            _telemetry.Emit(ZenralixEvent.MintFailed(_direction, _carriedProvider, ex.GetType().Name, terminal: false));
            _observer.OnError(_direction, ex.Message, null, false, null, false);
            RecoverFrom(request, why);
        }
    }

    /// <summary>
    /// A stopping leg does nothing here. When the middleware has already ended the live session,
    /// its link is dropped first and a backoff reconnect is then scheduled.
    /// </summary>
    private void RecoverFrom(LegRequest request, LegConnectReason why)
    {
        if (_stopping)
        {
            return;
        }

        // A failed rotation keeps the call on its still-open link and retries
        // the swap, unless the middleware already ended the live session.
        var live = Volatile.Read(ref _link);
        if (why == LegConnectReason.Rotate && live is { } predecessor && predecessor.Connection.IsOpen
            && !LiveSessionEndedByServer())
        {
            RearmRotationAfterFailure(request);
            return;
        }

        DropLinkEndedByServer();
        ScheduleReconnect(request);
    }

    /// <summary>
    /// Whether the middleware's "ended" verdict applies to the session that is
    /// currently published.
    /// </summary>
    private bool LiveSessionEndedByServer()
    {
        // Example: a heartbeat marks session A ended and a rotation then publishes B.
        // _endedByServer still holds A, so this returns false for B.
        var before = Volatile.Read(ref _endedByServer);
        return before is not null && ReferenceEquals(before, Volatile.Read(ref _mint));
    }

    /// <summary>
    /// Drop and close a link whose session the middleware has already ended,
    /// so recovery does not keep treating a dead peer as live.
    /// </summary>
    private void DropLinkEndedByServer()
    {
        if (!LiveSessionEndedByServer())
        {
            return;
        }

        // Only an open link is dropped. The compare-exchange lets a concurrent swap or drop take
        // precedence over this one.
        var closed = Volatile.Read(ref _link);
        if (closed is null || !closed.Connection.IsOpen)
        {
            return;
        }
        if (Interlocked.CompareExchange(ref _link, null, closed) != closed)
        {
            return;
        }

        // Retiring first stops the receive loop from delivering audio or triggering OnClosed
        // recovery for this link.
        closed.Retire();
        ClearTimers();
        SessionLog.Write("server_ended_drop",
            $"{_direction} the middleware closed the live session and refused a replacement — " +
            "closing the link");
        Forget(CloseAsync(closed.Connection, "ended by server"));
    }

    /// <summary>
    /// Shared path for retryable connect failures. It is ignored when stopping or superseded.
    /// Otherwise the failure is recorded for the exhaustion message and handed to RecoverFrom.
    /// </summary>
    private void ReportConnectFailure(
        int epoch, LegRequest request, LegConnectReason why, string message, string code)
    {
        if (_stopping || epoch != Volatile.Read(ref _epoch))
        {
            return;
        }

        _telemetry.Emit(ZenralixEvent.MintFailed(_direction, _carriedProvider, code, terminal: false));
        _lastConnectFailure = new LegError { Message = message, Code = code };
        _observer.OnError(_direction, message, code, false, null, false);
        RecoverFrom(request, why);
    }

    private void RearmRotationAfterFailure(LegRequest request)
    {
        // Incremented even when stopping. It is reset to 0 when a link is adopted.
        _rotationFailures++;
        if (_stopping)
        {
            return;
        }

        // The first failure retries at once. Failure 2 waits 5 s, failure 3 waits 10 s, and
        // failure 4 or later waits 20 s; failure 5, for example, computes 40 s and is capped. The
        // inner cap of 10 keeps the power bounded.
        var delay = _rotationFailures <= 1
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(
                Math.Min(RotationRetryCeilingSeconds, 5.0 * Math.Pow(2, Math.Min(_rotationFailures - 2, 10))));
        SessionLog.Write("rotate_retry",
            $"{_direction} rotation failed ({_rotationFailures}) — retrying in {delay.TotalSeconds}s " +
            "on the live link");
        // Armed at the current epoch, so any attempt begun before it fires cancels this retry.
        ArmRotation(request, Volatile.Read(ref _epoch), delay, Environment.TickCount64);
    }

    private async Task<Acquired> AcquireAsync(
        LegRequest request, LegConnectReason why, int epoch, CancellationToken ct)
    {
        // A stop or a newer attempt before any network call ends this one as a cancellation.
        ThrowIfSuperseded(epoch, ct);

        var previous = Volatile.Read(ref _mint);
        var echoed = false;
        // Rotations and reconnects first ask the middleware to rotate the published session. A
        // start, or a leg with nothing published, always mints.
        if (why != LegConnectReason.Start && previous is not null)
        {
            try
            {
                return new Acquired(
                    await ControlPlaneAsync(t => _mw.RotateAsync(previous.SessionId, t))
                        .ConfigureAwait(false),
                    Rotated: true);
            }
            catch (MiddlewareException refused) when (refused.Code == "rotate_incomplete")
            {
                // Remember which session was refused so a later "ended" answer
                // for it can be recognised as an echo of this refusal.
                Volatile.Write(ref _refusedAnswerOf, previous);
                throw;
            }
            catch (MiddlewareException replaced) when (replaced.Code == SessionEndedCode)
            {
                // The middleware ended the session on rotate; mint a fresh one.
                echoed = EchoesRefusedAnswer(previous);
                // Without an earlier refusal of this session, the ended answer is taken at face
                // value. With one, the verdict waits on the result of the fresh mint below.
                if (!echoed)
                {
                    Volatile.Write(ref _endedByServer, previous);
                }
                // The rotate call may have taken a while, so supersession is checked again before
                // minting.
                ThrowIfSuperseded(epoch, ct);
            }
        }

        try
        {
            return new Acquired(
                await ControlPlaneAsync(t => _mw.MintAsync(BuildMintRequest(request), t))
                    .ConfigureAwait(false),
                Rotated: false);
        }
        catch (MiddlewareException confirmed) when (echoed && confirmed.Terminal)
        {
            // The echoed ended answer is now confirmed by a terminal mint refusal, so only at this
            // point is the previous session marked as ended by the middleware.
            Volatile.Write(ref _endedByServer, previous);
            throw;
        }
    }

    /// <summary>
    /// Whether an "ended" answer echoes an earlier rotate refusal for the same
    /// session while its link is still open and within the session's ceiling.
    /// </summary>
    private bool EchoesRefusedAnswer(MintResult previous)
    {
        // Example: session A's rotate was refused, and its link is open and was published 120 s
        // ago under a 600 s ceiling. An ended answer for A then counts as an echo; at 650 s it
        // would not.
        if (!ReferenceEquals(Volatile.Read(ref _refusedAnswerOf), previous))
        {
            return false;
        }

        var live = Volatile.Read(ref _link);
        if (live is null || !live.Connection.IsOpen || previous.LegCeilingSeconds is not { } ceiling)
        {
            return false;
        }

        return _clock.GetElapsedTime(live.PublishedAt) < TimeSpan.FromSeconds(ceiling);
    }

    private void ThrowIfSuperseded(int epoch, CancellationToken ct)
    {
        // Lifetime cancellation throws with the token. Supersession or a stop throws a
        // cancellation that MintAndConnectAsync recognises as stale.
        ct.ThrowIfCancellationRequested();
        if (_stopping || epoch != Volatile.Read(ref _epoch))
        {
            throw new OperationCanceledException(ct);
        }
    }

    private static async Task<MintResult> ControlPlaneAsync(
        Func<CancellationToken, Task<MintResult>> request)
    {
        // Each control-plane call gets its own 30 s deadline, independent of the leg's lifetime
        // token.
        using var deadline = new CancellationTokenSource(ControlPlaneTimeout);
        try
        {
            // Only cancellations caused by this deadline are converted. Others propagate
            // unchanged.
            return await request(deadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException timedOut) when (deadline.IsCancellationRequested)
        {
            throw new MiddlewareException(
                "timeout",
                "The translation service did not answer in time",
                timedOut,
                false);
        }
    }

    /// <summary>
    /// The single target language is requested for both text and media, with 16-bit little-endian
    /// PCM audio.
    /// </summary>
    private MintRequest BuildMintRequest(LegRequest request) =>
        new()
        {
            SourceLanguage = request.SourceLanguage,
            SourceLanguageMode = MintRequest.SourceModeFor(request.SourceLanguage),
            TargetLanguages = [request.TargetLanguage],
            TargetMediaLanguages = [request.TargetLanguage],
            TargetMediaVoice = request.VoiceGender,
            TargetMediaContentType = TargetMediaContentType,
            CallId = request.CallId,
            ClientProviders = _clientProviders,
        };

    private async Task OpenLinkAsync(int epoch, LegRequest request, MintResult mint, SessionTally tally,
        IVoiceTransport transport, LegConnectReason why, bool successor, CancellationToken ct)
    {
        var descriptor = mint.Provider;
        var isWebSocket = string.Equals(descriptor.Transport, "websocket", StringComparison.Ordinal);
        var isWebRtc = string.Equals(descriptor.Transport, "webrtc", StringComparison.Ordinal);
        // The minted transport kind must match the kind of transport the registry returned. Any
        // other pairing fails the leg as transport_not_wired.
        if (!(isWebSocket && transport is IWebSocketTransport)
            && !(isWebRtc && transport is IWebRtcTransport))
        {
            Fail($"Provider '{descriptor.Provider}' minted a '{descriptor.Transport}' session, " +
                 "which this build cannot carry", "transport_not_wired");
            return;
        }

        var webSocket = transport as IWebSocketTransport;
        // WebSocket transports connect to the descriptor's URL with its credential value. WebRTC
        // negotiates at NegotiationUrl with the client secret.
        var url = webSocket is not null ? descriptor.Url : descriptor.NegotiationUrl;
        var credential = webSocket is not null
            ? descriptor.Credential?.Value
            : descriptor.ClientSecret;
        if (url is null || credential is null)
        {
            Fail($"Provider '{descriptor.Provider}' minted a {descriptor.Transport} session with " +
                 $"{(webSocket is not null ? "no url or credential" : "no negotiation url or client secret")}",
                "descriptor_incomplete");
            return;
        }

        SessionLog.Write("connect",
            $"{_direction} provider={descriptor.Provider} transport={descriptor.Transport} " +
            $"link={(webSocket is not null ? "websocket" : "webrtc")}");

        IProviderLink? candidate = null;
        try
        {
            // LinkFactory, when set, replaces both connectors.
            candidate = LinkFactory is not null
                ? await LinkFactory(mint, transport, ct).ConfigureAwait(false)
                : webSocket is not null
                    ? await ConnectWebSocketAsync(
                        webSocket.StreamUrl(new Uri(url), credential),
                        webSocket, ct).ConfigureAwait(false)
                    : await WebRtcLink.ConnectAsync(
                        (IWebRtcTransport)transport, new Uri(url),
                        credential, ct).ConfigureAwait(false);
            // A newer attempt or a stop arrived while connecting. Returning leaves candidate set,
            // so the finally block disposes it.
            if (epoch != Volatile.Read(ref _epoch))
            {
                return;
            }

            // The downlink callback needs the Link it delivers to, and the
            // Link needs the connection; a holder closes the loop.
            var holder = new Link[1];
            // Until the link is adopted the holder is empty, and any audio that arrives early is
            // dropped.
            candidate.OnAudio = audio =>
            {
                var link = Volatile.Read(ref holder[0]);
                if (link is not null)
                {
                    DeliverDownlink(link, audio);
                }
            };

            // Only WebSocket transports send a setup message, sent as UTF-8 text before the link
            // is adopted.
            var setup = webSocket is { } streaming
                ? streaming.SetupMessage(new SessionSetup
                {
                    SourceLanguage = request.SourceLanguage,
                    TargetLanguage = request.TargetLanguage,
                    VoiceGender = request.VoiceGender,
                    InputFormat = streaming.InputFormat(Endpoints.UplinkSampleRate),
                    Credential = credential,
                })
                : null;
            if (setup is not null)
            {
                var setupBytes = Encoding.UTF8.GetBytes(setup);
                await candidate.SendEventAsync(setupBytes, isText: true, ct).ConfigureAwait(false);
            }

            // On rotation the replacement link is already up; wait for a gap
            // in speech before swapping it in.
            if (why == LegConnectReason.Rotate)
            {
                // While this flag is set, a close of the old link neither gives up nor starts a
                // competing reconnect.
                Interlocked.Exchange(ref _rotationConnected, 1);
                try
                {
                    await WaitForSpeechGapAsync(ct).ConfigureAwait(false);
                }
                finally
                {
                    Interlocked.Exchange(ref _rotationConnected, 0);
                }

                // The speech-gap wait can outlast the epoch. A superseded rotation discards its
                // candidate here.
                if (epoch != Volatile.Read(ref _epoch))
                {
                    return;
                }
            }

            // When stopping, the candidate is not adopted, and the finally block closes it and
            // ends its session.
            if (!_stopping)
            {
                var link = new Link(candidate, transport, epoch, tally, _clock.GetTimestamp());
                Volatile.Write(ref holder[0], link);
                // The exchange yields the predecessor, which is handed over below. Clearing
                // candidate keeps the finally block from disposing the adopted connection.
                var carried = Interlocked.Exchange(ref _link, link);
                candidate = null;
                EndRotationFlight(epoch);
                SessionLog.Write("connected",
                    $"{_direction} provider={descriptor.Provider} transport={descriptor.Transport} " +
                    $"in {Environment.TickCount64 - _startedAtMs} ms");
                _connectedAtMs = Environment.TickCount64;
                _lastSendMs = _connectedAtMs;
                _rotationFailures = 0;
                _observer.OnState(_direction, TranslateState.Live);
                // Disposes any pending reconnect and the predecessor's timers before the new
                // link's timers are armed.
                ClearTimers();
                StartReceiveLoop(link, transport, request);
                // Numbered after the frames already queued, so the pump reaches it after them. It
                // then drains the backlog kept while disconnected and flushes the accumulator to
                // the new link.
                _control?.Writer.TryWrite(PumpItem.Drain with
                {
                    Sequence = Interlocked.Increment(ref _pumpSequence),
                });
                // For a same-session rotation, the new heartbeat timer starts idle and is released
                // when the predecessor closes. Fresh sessions beat at once.
                StartHeartbeat(link, mint, request, holdBehind: successor ? carried : null);
                ScheduleRotation(request, epoch);
                ScheduleSilenceKeepalive(mint);
                if (carried is not null)
                {
                    // Setting _handingOver makes successor audio stage behind the predecessor. The
                    // predecessor is queued for the pump so its finalise message goes out after
                    // the audio queued before it. If the control writer is already completed, the
                    // hand-over runs directly.
                    Interlocked.Exchange(ref _handingOver, carried);
                    _handOvers.Enqueue(carried);
                    var signalled = PumpItem.HandOver with
                    {
                        Sequence = Interlocked.Increment(ref _pumpSequence),
                    };
                    if (!(_control?.Writer.TryWrite(signalled) ?? false))
                    {
                        Forget(HandOverAsync(carried));
                    }
                }
            }
        }
        finally
        {
            // A connection that was never adopted is closed here.
            if (candidate is not null)
            {
                await candidate.DisposeAsync().ConfigureAwait(false);
                // A stop during connect can leave a published session with no link. It is ended
                // here if it is still published.
                if (_stopping && mint is not null)
                {
                    await EndOrphanAsync(mint, "superseded_by_stop").ConfigureAwait(false);
                }
            }
        }
    }

    /// <summary>
    /// The deadline token links the caller's token with a timeout, 10 s unless one is given. On any
    /// failure the socket is disposed before the exception propagates, and a timeout surfaces as an
    /// OperationCanceledException.
    /// </summary>
    internal static async Task<IProviderLink> ConnectWebSocketAsync(
        Uri url, IWebSocketTransport transport, CancellationToken ct, TimeSpan? deadline = null)
    {
        var socket = new ClientWebSocket();
        try
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(deadline ?? SocketConnectDeadline);
                await socket.ConnectAsync(url, DesktopHttp.WebSocketInvoker, timeout.Token).ConfigureAwait(false);
            }
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        return new WebSocketLink(socket, transport);
    }

    private void StartReceiveLoop(Link link, IVoiceTransport transport, LegRequest request)
    {
        var ct = _lifetime?.Token ?? CancellationToken.None;
        // The loop runs on the thread pool against the leg's lifetime token. Its faults are only
        // counted.
        Forget(Task.Run(() => ReceiveLoopAsync(link, transport, request, ct), CancellationToken.None));
    }

    private async Task ReceiveLoopAsync(Link link, IVoiceTransport transport, LegRequest request, CancellationToken ct)
    {
        // A 16 KB receive buffer comes from the pool, while message collects fragments until the
        // end of a message.
        var scratch = ArrayPool<byte>.Shared.Rent(16384);
        var message = new ArrayBufferWriter<byte>(16384);
        // 1006 is the WebSocket abnormal-closure code. It is used when the loop ends without a
        // close frame.
        var closeCode = 1006;
        string? closeReason = null;
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var received = await link.Connection.ReceiveAsync(scratch.AsMemory(), ct).ConfigureAwait(false);
                if (received.Kind == LinkFrameKind.Close)
                {
                    closeCode = received.CloseCode;
                    closeReason = received.CloseReason;
                    break;
                }

                // A message whose fragments total more than 8 MB ends the link as MessageTooBig.
                if (message.WrittenCount + received.Count > MaxDownlinkFrameBytes)
                {
                    closeCode = (int)WebSocketCloseStatus.MessageTooBig;
                    closeReason = $"The provider sent a frame over {MaxDownlinkFrameBytes / (1024 * 1024)} MB";
                    break;
                }

                message.Write(scratch.AsSpan(0, received.Count));
                if (!received.EndOfMessage)
                {
                    continue;
                }

                // A retired link's late messages are not delivered.
                if (link.Retired)
                {
                    return;
                }

                // Stamps the arrival time for WaitForDownlinkQuietAsync before the message is
                // handled.
                link.MarkFrame();
                HandleMessage(link, message.WrittenMemory, received.IsText);
                message.ResetWrittenCount();
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation and disposal end the loop without calling OnClosed.
            return;
        }
        catch (WebSocketException ex)
        {
            // A socket error keeps close code 1006 and is recovered from as a drop.
            closeReason = ex.Message;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Any other fault of the link or of a message's handling ends the link as a drop, so
            // recovery still runs.
            closeReason = ex.Message;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
            // Completing ProviderDone releases anything waiting for this link's flush, whatever
            // ended the loop.
            link.ProviderDone.TrySetResult();
        }

        // Only the current, non-retired link drives recovery. A predecessor that closes after the
        // hand-over is ignored.
        if (link.Retired || link != Volatile.Read(ref _link))
        {
            return;
        }
        OnClosed(transport, closeCode, closeReason, request);
    }

    /// <summary>
    /// The transport classifies the close, using the last provider error code. A reconnectable
    /// close schedules backoff. Anything else reports an error and gives up, unless a rotation
    /// replacement is waiting to take over.
    /// </summary>
    private void OnClosed(IVoiceTransport transport, int code, string? reason, LegRequest request)
    {
        ClearTimers();
        if (_stopping)
        {
            return;
        }

        var verdict = transport.ClassifyClose(code, reason, _lastErrorCode);
        if (verdict.Unexpected)
        {
            Interlocked.Increment(ref _pendingDisconnects);
        }
        if (verdict.Reconnect)
        {
            ScheduleReconnect(request);
            return;
        }

        _observer.OnState(_direction, TranslateState.Idle);
        _observer.OnError(_direction, verdict.Reason ?? "Session closed", verdict.Code, false, null, false);
        if (Volatile.Read(ref _rotationConnected) == 1)
        {
            // The replacement is still being established — let it run.
            return;
        }
        GiveUp(verdict.Unexpected ? "error" : "client_end");
    }

    private bool IsCurrent(Link link) => ReferenceEquals(link, Volatile.Read(ref _link));

    private void HandleMessage(Link link, ReadOnlyMemory<byte> frame, bool isText)
    {
        DecodedMessage message;
        try
        {
            // A message that cannot be decoded is reported and skipped. The link stays up.
            message = link.Transport.Decode(frame, isText);
        }
        catch (Exception ex)
        {
            _observer.OnError(_direction, "Undecodable provider message: " + ex.Message, "decode_failed", false, null, false);
            return;
        }

        switch (message.Kind)
        {
            case MessageKind.Audio:
                if (message.Audio is { } audio)
                {
                    link.Tally.MarkFirstAudio();
                    // Odd-length audio keeps its last byte for the next message, so samples stay
                    // aligned.
                    DeliverDownlink(link, link.CarryOddByte(audio));
                }
                break;
            case MessageKind.Transcript:
                var transcript = message.Transcript;
                if (transcript is null)
                {
                    break;
                }

                if (transcript.SourceLanguage is { Length: > 0 } detected)
                {
                    // The last detected language is reported with each heartbeat.
                    _detectedLanguage = detected;
                }
                foreach (var sourceLanguage in transcript.SourceLanguages)
                {
                    if (sourceLanguage is { Length: > 0 })
                    {
                        _observer.OnDetectedLanguage(_direction, sourceLanguage);
                    }
                }

                // Example: a transcript on leg "source" whose tentative segments are empty or
                // whitespace ends the phrase. A "target" transcript with no source languages does
                // not.
                if (EndsPhrase(transcript))
                {
                    _observer.OnPhraseEnded(_direction);
                }

                _observer.OnTranscript(_direction, transcript);
                break;
            case MessageKind.UtteranceEnd:
                // Names the leg it closed, so a shared leg does not close the other side.
                _observer.OnUtteranceEnd(_direction, message.Leg);
                break;
            case MessageKind.StreamEnd:
                // The provider finished its stream. For the current link this ends the leg:
                // _stopping blocks reconnection and GiveUp ends the session.
                link.ProviderDone.TrySetResult();
                if (IsCurrent(link))
                {
                    _stopping = true;
                    _observer.OnState(_direction, TranslateState.Idle);
                    GiveUp("client_end");
                }
                break;
            case MessageKind.Error:
                // A retired predecessor may still report its own failure after
                // the successor took over; that does not belong to the call.
                if (!IsCurrent(link))
                {
                    _telemetry.Emit(ZenralixEvent.ProviderRefused(
                        _direction, _mint?.Provider.Provider,
                        (message.Error?.Code ?? "unknown") + "_stale", terminal: false));
                    break;
                }

                var error = message.Error;
                // A terminal error here makes the next ScheduleReconnect give up. Its code feeds
                // ClassifyClose when the link closes.
                _terminalError = error?.Terminal ?? false;
                _lastErrorCode = error?.Code;
                _telemetry.Emit(ZenralixEvent.ProviderRefused(
                    _direction, _mint?.Provider.Provider, error?.Code, _terminalError));
                _observer.OnError(_direction, error?.Message ?? "Provider error", error?.Code, _terminalError, error?.Raw, true);
                break;
        }
    }

    /// <summary>
    /// Whether this transcript closes the current caption line: a source-side
    /// (or language-detection) transcript with no tentative text left.
    /// </summary>
    internal static bool EndsPhrase(DecodedTranscript transcript) =>
        (string.Equals(transcript.Leg, "source", StringComparison.Ordinal) ||
         transcript.SourceLanguages.Count > 0)
        && !transcript.Tentative.Any(segment => !string.IsNullOrWhiteSpace(segment.Text));

    /// <summary>
    /// The dedicated send lane: audio and control items are processed in
    /// sequence order on a single task.
    /// </summary>
    private async Task PumpAsync(ChannelReader<PumpItem> audio, ChannelReader<PumpItem> control, CancellationToken ct)
    {
        // Audio kept while no link is open, trimmed to MaxPendingFrames.
        var backlog = new Queue<PumpItem>(MaxPendingFrames);

        PumpItem snapshot;
        try
        {
            while (true)
            {
                // Control items numbered at or below the next waiting frame run first. With frame
                // 10 waiting, a Drain numbered 8 runs now, while one numbered 12 waits until every
                // earlier frame has been handled.
                await RunControlAsync(control, backlog, ct,
                        beforeSequence: audio.TryPeek(out snapshot) ? snapshot.Sequence : long.MaxValue)
                    .ConfigureAwait(false);

                while (audio.TryRead(out var item))
                {
                    await RunControlAsync(control, backlog, ct, item.Sequence).ConfigureAwait(false);
                    await SendOrBufferAsync(backlog, item, ct).ConfigureAwait(false);
                }

                // Waits for either channel. A completed channel makes its wait finish with false.
                var audioReady = audio.WaitToReadAsync(ct).AsTask();
                var controlReady = control.WaitToReadAsync(ct).AsTask();
                await Task.WhenAny(audioReady, controlReady).ConfigureAwait(false);

                // The loop exits only when the audio channel is completed and empty. The remaining
                // control items run once more before the final flush.
                if (audioReady.IsCompletedSuccessfully && !audioReady.Result && !audio.TryPeek(out snapshot))
                {
                    await RunControlAsync(control, backlog, ct).ConfigureAwait(false);
                    break;
                }

                ct.ThrowIfCancellationRequested();
            }

            await FlushUplinkAsync(Volatile.Read(ref _link), ct, backlog).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            // However the pump ends, every buffer it still holds is returned, so _queuedBytes and
            // the pools balance.
            _uplink.Clear();
            _uplinkSpeech = false;
            while (backlog.Count > 0)
            {
                var drop = backlog.Dequeue();
                Release(drop);
            }
            while (audio.TryRead(out var drop))
            {
                Release(drop);
            }
            while (control.TryRead(out var drop))
            {
                Release(drop);
            }
        }
    }

    /// <summary>
    /// Without a beforeSequence, every queued control item runs.
    /// </summary>
    private async Task RunControlAsync(
        ChannelReader<PumpItem> control, Queue<PumpItem> backlog, CancellationToken ct,
        long beforeSequence = long.MaxValue)
    {
        while (control.TryPeek(out var queued))
        {
            if (queued.Sequence > beforeSequence)
            {
                return;
            }

            if (!control.TryRead(out var item))
            {
                return;
            }

            switch (item.Kind)
            {
                case PumpItemKind.Drain:
                    // Drain sends the backlog, then the accumulator, to the current link.
                    await DrainAsync(backlog, ct).ConfigureAwait(false);
                    await FlushUplinkAsync(Volatile.Read(ref _link), ct, backlog).ConfigureAwait(false);
                    break;
                case PumpItemKind.Silence:
                    await SendSilenceAsync(backlog, ct).ConfigureAwait(false);
                    break;
                case PumpItemKind.HandOver:
                    // HandOver finalises the oldest queued predecessor, in order with the audio
                    // around it.
                    await HandOverOnPumpAsync().ConfigureAwait(false);
                    break;
            }
        }
    }

    private async Task SendOrBufferAsync(Queue<PumpItem> backlog, PumpItem item, CancellationToken ct)
    {
        // A purge requested since the last check clears the backlog and accumulator before this
        // item is considered.
        ApplyPendingPurge(backlog);
        if (DropIfPurged(item))
        {
            return;
        }

        var connection = Volatile.Read(ref _link);
        if (connection is null || !connection.Connection.IsOpen)
        {
            // With no open link, the accumulator's samples are older than the item, so they move
            // into the backlog first to keep capture order. _queuedBytes is raised because Release
            // will subtract it later.
            if (_uplink.Count > 0)
            {
                var pending = ArrayPool<short>.Shared.Rent(_uplink.Count);
                _uplink.CopyTo(pending);
                Interlocked.Add(ref _queuedBytes, _uplink.Count * 2L);
                backlog.Enqueue(new PumpItem(
                    PumpItemKind.Audio, pending, _uplink.Count, _uplinkOldestMs, Speech: _uplinkSpeech));
                _uplink.Clear();
                _uplinkSpeech = false;
            }

            backlog.Enqueue(item);
            // Trims oldest-first: first past 500 items, then anything captured more than 10 s ago.
            while (backlog.Count > MaxPendingFrames)
            {
                Release(backlog.Dequeue());
            }

            var now = Environment.TickCount64;
            while (backlog.Count > 0 && now - backlog.Peek().AtMs > StaleFrameMs)
            {
                Release(backlog.Dequeue());
            }

            return;
        }

        // Older backlog audio goes out before this item. The drain awaits sends, so a purge may
        // have arrived meanwhile, and it is checked again.
        await DrainAsync(backlog, ct).ConfigureAwait(false);
        ApplyPendingPurge(backlog);
        if (DropIfPurged(item))
        {
            return;
        }
        if (Environment.TickCount64 - item.AtMs > StaleFrameMs)
        {
            Interlocked.Increment(ref _droppedFrames);
            Release(item);
            return;
        }

        if (item.Buffer is not null)
        {
            if (_uplink.Count == 0)
            {
                _uplinkOldestMs = item.AtMs;
            }

            _uplink.AddRange(item.Buffer.AsSpan(0, item.Length));
            _uplinkSpeech |= item.Speech;
        }
        // The samples were copied into the accumulator, so the item's buffer is returned now.
        Release(item);

        // Audio is sent in transport-sized chunks. With a 1600-sample chunk and 320-sample frames,
        // every fifth frame triggers a send.
        if (_uplink.Count >= connection.Transport.UplinkChunkSamples)
        {
            await FlushUplinkAsync(connection, ct, backlog).ConfigureAwait(false);
        }
    }

    private async Task FlushUplinkAsync(Link? link, CancellationToken ct, Queue<PumpItem> backlog)
    {
        // Purges first, so samples purged meanwhile are not sent.
        ApplyPendingPurge(backlog);

        if (_uplink.Count == 0)
        {
            return;
        }

        // Without an open link, the accumulated samples are discarded here, whereas
        // SendOrBufferAsync keeps them in the backlog.
        if (link is null || !link.Connection.IsOpen)
        {
            _uplink.Clear();
            _uplinkSpeech = false;
            return;
        }

        // The state is captured and cleared before the send, so a failure can requeue exactly this
        // chunk.
        var pcm = _uplink.ToArray();
        var oldest = _uplinkOldestMs;
        var speech = _uplinkSpeech;
        _uplink.Clear();
        _uplinkSpeech = false;

        try
        {
            await link.Connection.SendAudioAsync(pcm, ct).ConfigureAwait(false);
            var now = Environment.TickCount64;
            _lastSendMs = now;
            link.Tally.MarkFirstFrame();
            if (speech)
            {
                Volatile.Write(ref _lastSpeechSentMs, now);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed send puts the chunk back at the head of the backlog and reports
            // send_failed.
            RequeueChunk(backlog, pcm, oldest, speech);
            _observer.OnError(_direction, "Could not send audio: " + ex.Message, "send_failed", false, null, false);
        }
    }

    /// <summary>
    /// Route a decoded audio fragment to the observer or, while a hand-over
    /// is open, stage it until the old link has completed.
    /// <c>_deliverGate</c> keeps staged releases and new deliveries in order.
    /// </summary>
    private void DeliverDownlink(Link link, DecodedAudio audio)
    {
        // Lock order is _deliverGate, then _stagedGate, as in ReleaseStaged. Audio from the
        // predecessor itself plays at once. Audio from another link is staged while the
        // predecessor is still draining and fewer than 64 fragments are held. Otherwise the stage
        // is detached, its hand-over ended, and it plays ahead of this fragment under
        // _deliverGate, so no other delivery interleaves.
        lock (_deliverGate)
        {
            DecodedAudio[]? release = null;
            lock (_stagedGate)
            {
                var handOver = _handingOver;
                if (handOver is not null && !ReferenceEquals(handOver, link))
                {
                    if (!handOver.ProviderDone.Task.IsCompleted && _staged.Count < MaxStagedFrames)
                    {
                        _staged.Enqueue(audio);
                        Interlocked.Increment(ref _stagedFrames);
                        return;
                    }

                    release = DetachStagedUnderGate();
                }
                else if (handOver is null && _staged.Count > 0)
                {
                    release = DetachStagedUnderGate();
                }
            }

            Deliver(release);
            _observer.OnAudio(_direction, audio);
        }
    }

    /// <summary>
    /// Plays everything staged and ends the hand-over. This runs under _deliverGate, so it cannot
    /// interleave with a delivery.
    /// </summary>
    private void ReleaseStaged()
    {
        lock (_deliverGate)
        {
            DecodedAudio[]? release;
            lock (_stagedGate)
            {
                release = DetachStagedUnderGate();
            }

            Deliver(release);
        }
    }

    /// <summary>
    /// Drops staged audio unplayed and ends the hand-over. StopAsync calls it.
    /// </summary>
    private void DiscardStaged()
    {
        lock (_stagedGate)
        {
            Interlocked.Exchange(ref _handingOver, null);
            _staged.Clear();
        }
    }

    /// <summary>
    /// The caller holds _stagedGate. Ending the hand-over here means later successor audio plays
    /// directly.
    /// </summary>
    private DecodedAudio[]? DetachStagedUnderGate()
    {
        Interlocked.Exchange(ref _handingOver, null);
        if (_staged.Count == 0)
        {
            return null;
        }

        var release = _staged.ToArray();
        _staged.Clear();
        return release;
    }

    private void Deliver(DecodedAudio[]? release)
    {
        if (release is null)
        {
            return;
        }

        foreach (var audio in release)
        {
            _observer.OnAudio(_direction, audio);
        }
    }

    /// <summary>
    /// Each requeue raises the count, and a chunk whose count has reached two is dropped. A drain
    /// chunk that fails goes back with count 1, then 2, and its third failure drops it.
    /// FlushUplinkAsync requeues with count 0.
    /// </summary>
    private void RequeueChunk(Queue<PumpItem> backlog, short[] pcm, long capturedAtMs, bool speech, int requeues = 0)
    {
        if (requeues >= MaxChunkRequeues)
        {
            // A chunk that keeps failing is dropped rather than retried again.
            Interlocked.Increment(ref _droppedFrames);
            return;
        }

        // A pooled copy is taken because Release returns Buffer to ArrayPool. _queuedBytes is
        // raised to match.
        var retained = ArrayPool<short>.Shared.Rent(pcm.Length);
        pcm.CopyTo(retained, 0);
        Interlocked.Add(ref _queuedBytes, pcm.Length * 2L);
        // Back at the head: these are the oldest samples captured.
        RequeueAtHead(backlog, new PumpItem(
            PumpItemKind.Audio, retained, pcm.Length, capturedAtMs,
            Requeues: requeues + 1, Speech: speech));
    }

    /// <summary>
    /// Queue has no push-front, so it is rebuilt with the item first. The cost grows with the
    /// backlog length.
    /// </summary>
    private static void RequeueAtHead(Queue<PumpItem> backlog, PumpItem item)
    {
        var existing = backlog.ToArray();
        backlog.Clear();
        backlog.Enqueue(item);
        foreach (var queued in existing)
        {
            backlog.Enqueue(queued);
        }
    }

    /// <summary>
    /// Send everything buffered while no link was open, in capture order.
    /// </summary>
    private async Task DrainAsync(Queue<PumpItem> backlog, CancellationToken ct)
    {
        // Pending purges apply first. Items are taken oldest-first and appended to a chunk. Items
        // that are stale, have no buffer, or meet no open link are released unsent.
        ApplyPendingPurge(backlog);
        if (backlog.Count == 0)
        {
            return;
        }

        // The link and the time are read once. A link swapped during the drain is not picked up
        // until the next drain.
        var link = Volatile.Read(ref _link);
        var now = Environment.TickCount64;
        var chunk = new List<short>(DrainChunkSamples);
        var queued = backlog.Count;
        var messages = 0;
        var oldestInChunk = now;
        var chunkRequeues = 0;
        var purged = false;
        var chunkSpeech = false;

        // Send in bounded messages rather than one item per message: a
        // reconnect can buffer many seconds of audio.
        var aborted = false;
        while (backlog.Count > 0)
        {
            var item = backlog.Dequeue();
            if (link is not null
                && link.Connection.IsOpen
                && now - item.AtMs <= StaleFrameMs
                && item.Buffer is not null)
            {
                if (chunk.Count == 0)
                {
                    oldestInChunk = item.AtMs;
                }
                chunkRequeues = Math.Max(chunkRequeues, item.Requeues);
                chunkSpeech |= item.Speech;
                chunk.AddRange(item.Buffer.AsSpan(0, item.Length));
                // A chunk goes out once it reaches 3200 samples. Whole items are appended, so 3000
                // samples plus a 320-sample item sends 3320.
                if (chunk.Count >= DrainChunkSamples)
                {
                    aborted = !await FlushDrainChunkAsync().ConfigureAwait(false);
                }
            }

            Release(item);
            // On an abort, the remaining items stay in the backlog, and a requeued failed chunk
            // sits ahead of them.
            if (aborted)
            {
                break;
            }
        }

        if (!aborted)
        {
            aborted = !await FlushDrainChunkAsync().ConfigureAwait(false);
        }
        // A purge found mid-drain is applied to whatever is left.
        if (purged)
        {
            ApplyPendingPurge(backlog);
        }

        if (queued > 0)
        {
            SessionLog.Write("drain", $"{_direction} frames={queued} messages={messages} aborted={aborted}");
        }

        // Sends the accumulated chunk. A pending purge discards it; a failed
        // send puts it back at the head of the backlog.
        async Task<bool> FlushDrainChunkAsync()
        {
            // With nothing to send or no open link, the chunk is discarded and draining continues.
            if (chunk.Count == 0 || link is null || !link.Connection.IsOpen)
            {
                chunk.Clear();
                chunkSpeech = false;
                return true;
            }

            // A purge that arrived during the drain discards this chunk and aborts the drain.
            if (Interlocked.Read(ref _purgeBelow) != _purgeApplied)
            {
                Interlocked.Add(ref _purgedSamples, chunk.Count);
                chunk.Clear();
                chunkSpeech = false;
                purged = true;
                return false;
            }

            var pcm = chunk.ToArray();
            var oldest = oldestInChunk;
            var requeues = chunkRequeues;
            var speech = chunkSpeech;
            chunk.Clear();
            chunkRequeues = 0;
            chunkSpeech = false;
            // The next chunk's oldest time is reset. It is overwritten when that chunk gets its
            // first item.
            oldestInChunk = Environment.TickCount64;
            try
            {
                await link.Connection.SendAudioAsync(pcm, ct).ConfigureAwait(false);
                var sentAt = Environment.TickCount64;
                _lastSendMs = sentAt;
                link.Tally.MarkFirstFrame();
                if (speech)
                {
                    Volatile.Write(ref _lastSpeechSentMs, sentAt);
                }
                messages++;
                return true;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                RequeueChunk(backlog, pcm, oldest, speech, requeues);
                _observer.OnError(_direction, "Could not send audio: " + ex.Message, "send_failed", false, null, false);
                return false;
            }
        }
    }

    /// <summary>
    /// Send one queued audio item, reporting any failure other than
    /// cancellation.
    /// </summary>
    private async Task WriteAsync(Link link, PumpItem item, CancellationToken ct)
    {
        if (item.Buffer is null)
        {
            return;
        }
        try
        {
            await link.Connection.SendAudioAsync(
                item.Buffer.AsMemory(0, item.Length), ct).ConfigureAwait(false);
            _lastSendMs = Environment.TickCount64;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _observer.OnError(_direction, "Could not send audio: " + ex.Message, "encode_failed", false, null, false);
        }
    }

    /// <summary>
    /// Send a provider-specific event frame; transport errors are ignored.
    /// </summary>
    private async Task SendRawAsync(Link link, ReadOnlyMemory<byte> payload, bool isText, CancellationToken ct)
    {
        // Transport errors, disposal, invalid state and cancellations not caused by ct are
        // swallowed. Only cancellation of ct propagates.
        try
        {
            await link.Connection.SendEventAsync(payload, isText, ct).ConfigureAwait(false);
            _lastSendMs = Environment.TickCount64;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is WebSocketException or ObjectDisposedException or InvalidOperationException or OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// True when any sampled value (every eighth sample) exceeds the speech
    /// floor.
    /// </summary>
    private static bool PeakExceeds(ReadOnlySpan<short> pcm, short floor)
    {
        // Only every eighth sample is examined, so a 320-sample frame checks 40 of them. Widening
        // to int turns -32768 into 32768 rather than overflowing.
        const int Stride = 8;
        for (var i = 0; i < pcm.Length; i += Stride)
        {
            int magnitude = pcm[i];
            if (magnitude < 0)
            {
                magnitude = -magnitude;
            }

            if (magnitude > floor)
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Pending audio is flushed first, so the silence frame follows it. Only WebSocket transports
    /// that supply a silence frame send one.
    /// </summary>
    private async Task SendSilenceAsync(Queue<PumpItem> backlog, CancellationToken ct)
    {
        var link = Volatile.Read(ref _link);
        if (link is null || !link.Connection.IsOpen)
        {
            return;
        }

        await FlushUplinkAsync(link, ct, backlog).ConfigureAwait(false);

        if (link.Transport is not IWebSocketTransport socketTransport)
        {
            return;
        }

        var payload = socketTransport.SilenceFrame(Endpoints.UplinkSampleRate);
        if (payload is not { } silence)
        {
            return;
        }

        await SendRawAsync(link, silence.Payload, silence.IsText, ct).ConfigureAwait(false);
    }

    private bool ApplyPendingPurge(Queue<PumpItem> backlog)
    {
        // Runs on the pump. Example: PurgeUplink sets the floor to 57 while _purgeApplied is 40.
        // This call records 57, empties the accumulator and backlog, and adds their sample count
        // to PurgedSamples.
        var generation = Interlocked.Read(ref _purgeBelow);
        if (generation == _purgeApplied)
        {
            return false;
        }

        _purgeApplied = generation;

        long removed = _uplink.Count;
        _uplink.Clear();
        _uplinkSpeech = false;

        while (backlog.Count > 0)
        {
            var item = backlog.Dequeue();
            removed += item.Length;
            Release(item);
        }

        Interlocked.Add(ref _purgedSamples, removed);
        SessionLog.Write("purge", $"{_direction} samples={removed}");
        return true;
    }

    private bool DropIfPurged(PumpItem item)
    {
        // Items numbered at or above the floor survive. Those below it are counted in
        // PurgedSamples and released.
        if (item.Sequence >= Interlocked.Read(ref _purgeBelow))
        {
            return false;
        }

        Interlocked.Add(ref _purgedSamples, item.Length);
        Release(item);
        return true;
    }

    /// <summary>
    /// Control items carry no buffer. A lease of 0 or more returns the fixed-pool slot. The default
    /// -1 marks an ArrayPool buffer, which includes the backlog and requeue copies.
    /// </summary>
    private void Release(PumpItem item)
    {
        if (item.Buffer is null)
        {
            return;
        }

        Interlocked.Add(ref _queuedBytes, -(item.Length * 2L));

        if (item.Lease >= 0)
        {
            _frames.Return(item.Lease);
            return;
        }

        ArrayPool<short>.Shared.Return(item.Buffer);
    }

    /// <summary>
    /// Arm the liveness heartbeat for the link just connected. When a
    /// predecessor is passed as <paramref name="holdBehind"/>, the timer stays
    /// idle until <see cref="ReleaseHeartbeat"/> is called for it.
    /// </summary>
    private void StartHeartbeat(Link link, MintResult mint, LegRequest request, Link? holdBehind)
    {
        // Uses the mint's heartbeat interval, or 30 s when that is not positive. The timer beats
        // at once, unless it is held behind a predecessor; then its first due time is infinite
        // until ReleaseHeartbeat.
        var seconds = mint.Constraints.HeartbeatSeconds;
        var ms = seconds > 0 ? seconds * 1000 : HeartbeatDefaultMs;
        var timer = _clock.CreateTimer(_ => Guarded(() =>
            BeatWhileCarried(link, mint, request)),
            TimerKind.Heartbeat,
            holdBehind is null ? TimeSpan.Zero : Timeout.InfiniteTimeSpan,
            TimeSpan.FromMilliseconds(ms));
        lock (_timerGate)
        {
            _heartbeatTimer = timer;
            _heartbeatHeldBehind = holdBehind;
            _heartbeatMs = ms;
        }
    }

    /// <summary>
    /// Only the predecessor the timer is held behind can release it. The timer then beats
    /// immediately and on its interval.
    /// </summary>
    private void ReleaseHeartbeat(Link closed)
    {
        lock (_timerGate)
        {
            if (_heartbeatTimer is not { } timer || !ReferenceEquals(_heartbeatHeldBehind, closed))
            {
                return;
            }

            _heartbeatHeldBehind = null;
            timer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(_heartbeatMs));
        }
    }

    /// <summary>
    /// One immediate heartbeat for a freshly minted session, skipped if the attempt was superseded.
    /// </summary>
    private void Beat(int epoch, MintResult mint, SessionTally tally)
    {
        if (_stopping || epoch != Volatile.Read(ref _epoch))
        {
            return;
        }

        Forget(SendBeat(mint, tally));
    }

    /// <summary>
    /// A same-session rotation only proves liveness instead of beating.
    /// </summary>
    private void ProveAlive(int epoch, MintResult mint)
    {
        if (_stopping || epoch != Volatile.Read(ref _epoch))
        {
            return;
        }

        Forget(_mw.ProveAliveAsync(mint.SessionId));
    }

    /// <summary>
    /// Timer path: beats only while this link is still the current, open one.
    /// </summary>
    private void BeatWhileCarried(Link link, MintResult mint, LegRequest request)
    {
        if (_stopping || !IsCurrent(link) || !link.Connection.IsOpen)
        {
            return;
        }
        Forget(BeatAsync(link, mint, request));
    }

    /// <summary>
    /// An Ended answer means the middleware closed the session while the link is still open.
    /// </summary>
    private async Task BeatAsync(Link link, MintResult mint, LegRequest request)
    {
        if (await SendBeat(mint, link.Tally).ConfigureAwait(false)
            == HeartbeatAnswer.Ended)
        {
            OnEndedByServer(link, mint, request);
        }
    }

    /// <summary>
    /// The first beat on a tally moves the pending attempt, disconnect and rotation counts into it.
    /// </summary>
    private Task<HeartbeatAnswer> SendBeat(MintResult mint, SessionTally tally)
    {
        var quality = tally.Claim(ref _pendingAttempts, ref _pendingDisconnects, ref _pendingRotations);
        return _mw.HeartbeatAsync(mint.SessionId, _detectedLanguage, quality);
    }

    /// <summary>
    /// A beat was answered <see cref="HeartbeatAnswer.Ended"/> while the link
    /// is still open: the middleware closed this session, so move the call to
    /// a fresh one.
    /// </summary>
    private void OnEndedByServer(Link link, MintResult mint, LegRequest request)
    {
        // Under _mintGate, the session must still be published and not already marked, the link
        // must be current and open, and its epoch current. So only one caller acts, and not while
        // another attempt is in flight. Marking the session and beginning the rotation attempt
        // happen under the same lock.
        int epoch;
        using (_mintGate.EnterScope())
        {
            if (_stopping
                || !ReferenceEquals(Volatile.Read(ref _mint), mint)
                || ReferenceEquals(Volatile.Read(ref _endedByServer), mint)
                || !IsCurrent(link)
                || !link.Connection.IsOpen
                || link.Epoch != Volatile.Read(ref _epoch))
            {
                return;
            }

            Volatile.Write(ref _endedByServer, mint);
            epoch = BeginAttemptLocked(LegConnectReason.Rotate);
        }

        SessionLog.Write("server_ended",
            $"{_direction} the middleware closed session {mint.SessionId} — moving the call to a " +
            "fresh session");

        ITimer? rotation;
        using (_timerGate.EnterScope())
        {
            // The scheduled rotation is cancelled, since this attempt replaces it.
            rotation = _rotationTimer;
            _rotationTimer = null;
        }
        rotation?.Dispose();

        // Runs as a rotation, so the old link keeps the call while the replacement connects.
        Forget(MintAndConnectAsync(request, LegConnectReason.Rotate, epoch));
    }

    private void ScheduleRotation(LegRequest request, int epoch)
    {
        // A session with no ceiling has no planned rotation.
        if (_mint?.LegCeilingSeconds is not { } ceiling)
        {
            return;
        }

        var margin = Math.Min(ceiling * RotationMarginRatio, MaxRotationMarginSeconds);
        // The rotation waits at least 5 s: a 4 s ceiling gives 3.6 s, which is raised to 5 s.
        var rotateInSeconds = Math.Max(5.0, ceiling - margin);
        var started = Environment.TickCount64;
        ArmRotation(
            request, epoch, TimeSpan.FromSeconds(rotateInSeconds), started);
    }

    /// <summary>
    /// Wait, for a bounded time, until the speaker pauses so the link swap
    /// does not cut into speech.
    /// </summary>
    private async Task WaitForSpeechGapAsync(CancellationToken ct)
    {
        // Bounded: speech that never pauses cannot hold off rotation.
        var deadline = Environment.TickCount64 + MaxRotationDeferMs;
        // Returns once 300 ms have passed since the last speech frame, when the link is gone, on
        // cancellation, or after 5 s, polling every 250 ms.
        while (Environment.TickCount64 < deadline)
        {
            var link = Volatile.Read(ref _link);
            if (link is null || !link.Connection.IsOpen)
            {
                return;
            }
            if (Environment.TickCount64 - Volatile.Read(ref _lastSpeechMs) >= RotationQuietMs)
            {
                return;
            }

            try
            {
                await Task.Delay(RotationRetryMs, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private void ArmRotation(LegRequest request, int epoch, TimeSpan delay, long dueAtBase)
    {
        // One-shot timer. It begins the rotation only if the epoch it was armed at is still
        // current, and it counts the rotation for the next quality report.
        var timer = _clock.CreateTimer(_ => Guarded(() =>
            {
                if (!TryBeginAttempt(LegConnectReason.Rotate, epoch, out var next))
                {
                    return;
                }

                Interlocked.Increment(ref _pendingRotations);
                _telemetry.Emit(ZenralixEvent.Rotation(_direction, _mint?.Provider.Provider));
                Forget(MintAndConnectAsync(request, LegConnectReason.Rotate, next));
            }),
            TimerKind.Rotation,
            delay,
            Timeout.InfiniteTimeSpan);
        ITimer? replaced = null;
        lock (_timerGate)
        {
            // The previous rotation timer is swapped out under the lock and disposed outside it.
            replaced = _rotationTimer;
            _rotationTimer = timer;
        }
        replaced?.Dispose();
    }

    /// <summary>
    /// Some providers close the socket when their input goes quiet. Sending
    /// stream-shaped silence on their chosen interval keeps the call alive
    /// without needing to know the exact provider or transport.
    /// </summary>
    private void ScheduleSilenceKeepalive(MintResult mint)
    {
        if (mint.Provider.Capabilities.SilenceTimeoutSeconds is not { } timeout || timeout <= 0)
        {
            return;
        }

        // Fires at half the provider's silence timeout, and no more often than once a second: 10 s
        // gives 5000 ms, and 1 s gives 1000 ms. A silence item is queued only if nothing was sent
        // within that period. It goes through the control channel, so the pump sends it in order.
        var period = Math.Max(1000, timeout * 1000 / 2);
        var timer = new Timer(_ => Guarded(() =>
        {
            if (Environment.TickCount64 - _lastSendMs < period)
            {
                return;
            }

            _control?.Writer.TryWrite(PumpItem.Silence with
            {
                Sequence = Interlocked.Increment(ref _pumpSequence),
            });
        }), null, period, period);
        lock (_timerGate)
        {
            _silenceTimer = timer;
        }
    }

    private void ScheduleReconnect(LegRequest request)
    {
        if (_stopping)
        {
            return;
        }

        // A rotation attempt in flight already owns the successor transition.
        int epoch;
        bool rotationInFlight;
        // Reads the epoch and the rotation marker together. A rotation is in flight when the
        // marker names the current epoch.
        using (_mintGate.EnterScope())
        {
            epoch = Volatile.Read(ref _epoch);
            var armedRotation = Volatile.Read(ref _rotationEpoch);
            rotationInFlight = armedRotation != 0 && armedRotation == epoch;
        }

        // A rotation whose replacement is already connected takes over, so nothing is scheduled.
        if (rotationInFlight && Volatile.Read(ref _rotationConnected) == 1)
        {
            return;
        }

        if (_terminalError)
        {
            _observer.OnState(_direction, TranslateState.Error);
            GiveUp("error");
            return;
        }

        // A rotation that is still connecting owns recovery. Only the state is shown.
        if (rotationInFlight)
        {
            _observer.OnState(_direction, TranslateState.Reconnecting);
            return;
        }

        // A connection that held for the stable window starts the backoff
        // ladder again from the first rung.
        var wasStable = _connectedAtMs != 0 && Environment.TickCount64 - _connectedAtMs > StableConnectionMs;
        if (wasStable)
        {
            _attempts = 0;
            _connectedAtMs = 0;
        }

        // Every scheduled reconnect counts toward the lifetime ceiling, which stops the call on
        // the 21st.
        _lifetimeAttempts++;
        if (_lifetimeAttempts > MaxLifetimeReconnects)
        {
            _telemetry.Emit(ZenralixEvent.Reconnect(_direction, _lifetimeAttempts, "reconnect_ceiling"));
            _observer.OnState(_direction, TranslateState.Error);
            _observer.OnError(_direction,
                "This call reconnected too many times and has been stopped",
                "reconnect_ceiling", true, null, false);
            GiveUp("error");
            return;
        }

        // Five rungs per outage. Past them, the last connect failure is quoted if there is one.
        if (_attempts >= MaxReconnectAttempts)
        {
            _telemetry.Emit(ZenralixEvent.Reconnect(_direction, _attempts, "reconnect_exhausted"));
            _observer.OnState(_direction, TranslateState.Error);
            var last = _lastConnectFailure;
            _observer.OnError(_direction, last is null
                    ? "Could not reconnect to the translation provider"
                    : "Could not reconnect to the translation provider: " + last.Message,
                last?.Code ?? "reconnect_exhausted", false, null, false);
            GiveUp("error");
            return;
        }

        // Backoff doubles from 1 s, so rungs 0 to 4 wait 1, 2, 4, 8 and 16 s. The first rung after
        // a stable connection waits nothing.
        var delay = wasStable && _attempts == 0
            ? TimeSpan.Zero
            : TimeSpan.FromMilliseconds(ReconnectBaseDelayMs * (1 << _attempts));
        _attempts++;
        _telemetry.Emit(ZenralixEvent.Reconnect(_direction, _attempts, null));
        _observer.OnState(_direction, TranslateState.Reconnecting);

        var timer = _clock.CreateTimer(_ => Guarded(() =>
            {
                // The epoch read above guards the timer. If anything has advanced it, the
                // reconnect is dropped.
                if (!TryBeginAttempt(LegConnectReason.Reconnect, epoch, out var next))
                {
                    return;
                }

                Forget(MintAndConnectAsync(request, LegConnectReason.Reconnect, next));
            }),
            TimerKind.Reconnect,
            delay,
            Timeout.InfiniteTimeSpan);
        lock (_timerGate)
        {
            _reconnectTimer = timer;
        }
    }

    /// <summary>
    /// Disposes all four timers under _timerGate and forgets any heartbeat hold.
    /// </summary>
    private void ClearTimers()
    {
        lock (_timerGate)
        {
            _heartbeatTimer?.Dispose();
            _rotationTimer?.Dispose();
            _reconnectTimer?.Dispose();
            _silenceTimer?.Dispose();
            _heartbeatTimer = null;
            _heartbeatHeldBehind = null;
            _rotationTimer = null;
            _reconnectTimer = null;
            _silenceTimer = null;
        }
    }

    /// <summary>
    /// Marks the error terminal so ScheduleReconnect gives up, reports it, and stops the leg.
    /// </summary>
    private void Fail(string message, string code)
    {
        _terminalError = true;
        _observer.OnError(_direction, message, code, true, null, false);
        _observer.OnState(_direction, TranslateState.Error);
        GiveUp("error");
    }

    /// <summary>
    /// Let the pump finish whatever it was sending before the leg closes,
    /// waiting at most two seconds.
    /// </summary>
    private async Task<bool> DrainPumpAsync()
    {
        var pump = _pump;
        if (pump is null)
        {
            return true;
        }

        try
        {
            // Waits up to 2 s. A timeout returns false, so StopAsync cancels the pump and then
            // awaits it.
            await pump.WaitAsync(TimeSpan.FromSeconds(2), CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            return true;
        }
    }

    /// <summary>
    /// Finalise the predecessor link, wait for its downlink to flush, then
    /// close it. The successor is left untouched.
    /// </summary>
    private async Task HandOverAsync(Link stale)
    {
        // Used when the pump can no longer take a HandOver item. The predecessor is still
        // finalised, flushed and closed.
        try
        {
            await FinaliseAsync(stale).ConfigureAwait(false);
        }
        finally
        {
            await AwaitFlushThenCloseAsync(stale).ConfigureAwait(false);
        }
    }

    private async Task HandOverOnPumpAsync()
    {
        // Each HandOver item takes the oldest queued predecessor.
        if (!_handOvers.TryDequeue(out var stale))
        {
            return;
        }

        // Finalise runs inline on the pump, so it follows the audio queued before the item. The
        // flush wait and the close run in the background, so the pump keeps sending.
        try
        {
            await FinaliseAsync(stale).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        Forget(AwaitFlushThenCloseAsync(stale));
    }

    private async Task AwaitFlushThenCloseAsync(Link stale)
    {
        try
        {
            // The predecessor gets at least 2500 ms, or until its end-of-stream signal, to deliver
            // its remaining audio.
            await WaitForProviderFlushAsync(stale, MinDownlinkDrainMs).ConfigureAwait(false);
        }
        finally
        {
            // Retiring stops the predecessor's receive loop from delivering or triggering
            // recovery. Staged audio is released only if this link is still the active hand-over.
            // Then the link closes and any heartbeat held behind it starts.
            stale.Retire();
            // Release audio staged behind this hand-over if it is still the
            // one in progress.
            if (ReferenceEquals(Volatile.Read(ref _handingOver), stale))
            {
                ReleaseStaged();
            }
            await CloseAsync(stale.Connection, "rotated").ConfigureAwait(false);
            ReleaseHeartbeat(stale);
        }
    }

    private static async Task FinaliseAsync(Link? link)
    {
        // Only an open link whose transport can finalise, and which returns a message, sends one.
        // It is sent within a 2 s budget, and errors are ignored.
        if (link is not { Connection.IsOpen: true } || link.Transport is not IFinalisableTransport finalisable)
        {
            return;
        }

        var final = finalisable.Finalise();
        if (final is not { } message)
        {
            return;
        }

        try
        {
            using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await link.Connection.SendEventAsync(message.Payload, message.IsText, budget.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Closes and disposes a provider link, ignoring close failures.
    /// </summary>
    private static async Task CloseAsync(IProviderLink? link, string reason)
    {
        // Close errors are swallowed, but the link is disposed in every case.
        if (link is null)
        {
            return;
        }

        try
        {
            await link.CloseAsync(reason).ConfigureAwait(false);
        }
        catch (Exception)
        {
        }
        finally
        {
            await link.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Keeps timer callbacks from throwing. A fault is only counted.
    /// </summary>
    private void Guarded(Action action)
    {
        try
        {
            action();
        }
        catch (Exception)
        {
            Interlocked.Increment(ref _backgroundFaults);
        }
    }

    /// <summary>
    /// Reading Exception marks a fault as observed. Faulted tasks are counted, while completed or
    /// cancelled ones are not.
    /// </summary>
    private void Forget(Task task)
    {
        _ = task.ContinueWith(
            (completed, state) =>
            {
                _ = completed.Exception;
                ((ProviderLeg)state!).CountBackgroundFault();
            },
            this,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion |
            TaskContinuationOptions.NotOnCanceled |
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private void CountBackgroundFault() => Interlocked.Increment(ref _backgroundFaults);

    /// <summary>
    /// Per-session quality accounting reported on heartbeats. The pending
    /// counters are claimed once, by the first beat of the session.
    /// </summary>
    private sealed class SessionTally
    {
        /// <summary>
        /// The tally's clock starts when it is created, just after the mint is published.
        /// First-frame and first-audio times are measured from it.
        /// </summary>
        private readonly long _mintedAtMs = Environment.TickCount64;
        private readonly Lock _gate = new();
        private bool _claimed;
        private int _attempts;
        private int _disconnects;
        private int _rotations;
        private int _firstFrameMs;
        private int _firstAudioMs;

        public void MarkFirstFrame()
        {
            Mark(ref _firstFrameMs);
        }

        public void MarkFirstAudio()
        {
            Mark(ref _firstAudioMs);
        }

        /// <summary>
        /// Moves the pending counts into this session on first use and returns
        /// the session's quality figures.
        /// </summary>
        public SessionQuality Claim(ref int attempts, ref int disconnects, ref int rotations)
        {
            // The first claim moves the leg's pending counts into this tally and zeroes them.
            // Later claims report the same figures.
            using var _ = _gate.EnterScope();
            if (!_claimed)
            {
                _claimed = true;
                _attempts = Interlocked.Exchange(ref attempts, 0);
                _disconnects = Interlocked.Exchange(ref disconnects, 0);
                _rotations = Interlocked.Exchange(ref rotations, 0);
            }

            return new SessionQuality
            {
                ConnectionAttempts = _attempts,
                UnexpectedDisconnects = _disconnects,
                PlannedRotations = _rotations,
                FirstFrameMs = ReadFirstMs(ref _firstFrameMs),
                FirstAudioMs = ReadFirstMs(ref _firstAudioMs),
            };
        }

        private static int? ReadFirstMs(ref int milestone)
        {
            var value = Volatile.Read(ref milestone);
            // Zero means not yet reached and is reported as null.
            return value == 0 ? null : value;
        }

        private void Mark(ref int milestone)
        {
            if (Volatile.Read(ref milestone) != 0)
            {
                return;
            }

            // Clamped to at least 1 ms, so a milestone reached within the first millisecond is not
            // mistaken for unset. The compare-exchange keeps the first value.
            var elapsed = (int)Math.Clamp(
                Environment.TickCount64 - _mintedAtMs, 1L, int.MaxValue);
            Interlocked.CompareExchange(ref milestone, elapsed, comparand: 0);
        }
    }

    /// <summary>
    /// Rotated is true when the middleware rotated the existing session rather than minting a new
    /// one.
    /// </summary>
    private readonly record struct Acquired(MintResult Mint, bool Rotated);

    internal enum TimerKind { Reconnect, Heartbeat, Rotation }

    /// <summary>
    /// One adopted provider connection with its epoch, tally and publish time. PublishedAt is a
    /// TimeProvider timestamp, read by EchoesRefusedAnswer against the session ceiling.
    /// </summary>
    private sealed record Link(
        IProviderLink Connection,
        IVoiceTransport Transport,
        int Epoch,
        SessionTally Tally,
        long PublishedAt)
    {
        private int _retired;
        /// <summary>
        /// Starts at creation, so quiet detection counts from adoption until the first frame
        /// arrives.
        /// </summary>
        private long _lastFrameAtMs = Environment.TickCount64;
        /// <summary>
        /// Holds at most one byte, the odd tail of the previous audio message.
        /// </summary>
        private byte[]? _carry;

        /// <summary>
        /// Continuations run asynchronously, so completing it from the receive loop does not run
        /// waiters inline.
        /// </summary>
        public TaskCompletionSource ProviderDone { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);

        public long LastFrameAtMs => Volatile.Read(ref _lastFrameAtMs);

        public void MarkFrame()
        {
            Volatile.Write(ref _lastFrameAtMs, Environment.TickCount64);
        }

        /// <summary>
        /// Keeps 16-bit PCM aligned across frames by carrying an odd trailing
        /// byte over to the next frame.
        /// </summary>
        public DecodedAudio CarryOddByte(DecodedAudio audio)
        {
            // Example: a 5-byte message with no carry yields 4 bytes and carries the fifth. A
            // following 3-byte message becomes that byte plus its 3, giving 4 bytes and no new
            // carry. Even-length messages with no carry pass through unchanged.
            var span = audio.Bytes;
            if (_carry is null && (span.Length & 1) == 0)
            {
                return audio;
            }

            var joined = new byte[(_carry?.Length ?? 0) + span.Length];
            var offset = 0;
            if (_carry is not null)
            {
                joined[0] = _carry[0];
                offset = 1;
                _carry = null;
            }
            span.Span.CopyTo(joined.AsSpan(offset));

            var whole = joined.Length & ~1;
            if (whole != joined.Length)
            {
                _carry = [joined[^1]];
            }
            return audio with { Bytes = joined.AsMemory(0, whole) };
        }

        /// <summary>
        /// One-way latch: once retired, a link never receives audio again.
        /// </summary>
        public bool Retired => Volatile.Read(ref _retired) != 0;

        public void Retire()
        {
            Interlocked.Exchange(ref _retired, 1);
        }
    }

    /// <summary>
    /// Lease -1 marks a buffer that is not from the fixed pool. Requeues counts failed sends of a
    /// requeued chunk, and Speech marks audio above the speech floor.
    /// </summary>
    private readonly record struct PumpItem(
        PumpItemKind Kind,
        short[]? Buffer,
        int Length,
        long AtMs,
        long Lease = -1,
        long Sequence = 0,
        int Requeues = 0,
        bool Speech = false)
    {
        /// <summary>
        /// Control items carry no buffer. Callers stamp a Sequence with a with-expression before
        /// queueing them.
        /// </summary>
        public static PumpItem Drain => new(PumpItemKind.Drain, null, 0, 0);
        public static PumpItem Silence => new(PumpItemKind.Silence, null, 0, 0);
        public static PumpItem HandOver => new(PumpItemKind.HandOver, null, 0, 0);
    }

    private enum PumpItemKind
    {
        Audio,
        Drain,
        Silence,
        HandOver,
    }
}

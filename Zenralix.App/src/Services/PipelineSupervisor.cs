using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.App.Services;

/// <summary>
/// The audio graph's repair loop while the power is on. A leg whose engine faults, an endpoint
/// that comes or goes and a system interruption each ask for one repair pass: the legs that are
/// down are reopened on the devices the roles name now, an explicit choice that has gone falls
/// back to the default device (reported through <see cref="Substituted"/>), and between calls a
/// live leg follows the device its role now resolves to. Passes coalesce and never overlap.
/// </summary>
public sealed class PipelineSupervisor : IAsyncDisposable
{
    private static readonly AudioLeg[] Legs =
        [AudioLeg.SpeakerReturn, AudioLeg.AgentMic, AudioLeg.HeadsetRender, AudioLeg.MicFeed];

    private readonly IEndpointSource devices;
    private readonly ISupervisedGraph graph;
    private readonly Func<DeviceRoles> roles;
    private readonly Func<bool> callActive;
    private readonly ISystemInterruptions interruptions;
    private readonly CoalescingRunner repairs;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    // Names of every endpoint seen, so a device that has gone can still be named. Under the gate.
    private readonly Dictionary<string, string> names = new(StringComparer.Ordinal);
    private readonly Lock statusGate = new();
    private PipelineStatus status = new() { State = PipelineState.Stopped };
    private string? faultError;
    private bool stopped;

    public PipelineSupervisor(
        IEndpointSource devices,
        ISupervisedGraph graph,
        Func<DeviceRoles> roles,
        Func<bool> callActive,
        ISystemInterruptions interruptions)
    {
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentNullException.ThrowIfNull(roles);
        ArgumentNullException.ThrowIfNull(callActive);
        ArgumentNullException.ThrowIfNull(interruptions);
        this.devices = devices;
        this.graph = graph;
        this.roles = roles;
        this.callActive = callActive;
        this.interruptions = interruptions;
        // The runner drains on the pool, where blocking on the pass costs no UI thread.
        repairs = new CoalescingRunner(() => RepairAsync(lifetime.Token).GetAwaiter().GetResult());
    }

    /// <summary>An explicit device choice that has gone, and the device used in its place.</summary>
    public event Action<FallbackApplied>? Substituted;

    public event Action<PipelineStatus>? StatusChanged;

    public PipelineStatus Status => Volatile.Read(ref status);

    /// <summary>The power the window shows for a pipeline state; null leaves it as it is.</summary>
    public static PowerState? PowerFor(PipelineState state) => state switch
    {
        PipelineState.Starting => PowerState.Starting,
        PipelineState.Running => PowerState.On,
        PipelineState.Degraded => PowerState.OnWithWarning,
        PipelineState.Failed => PowerState.Error,
        // Rebuilding passes and a stopped supervisor leave the power as the host set it.
        _ => null,
    };

    /// <summary>Subscribes to what breaks audio, then checks the graph the host just opened.</summary>
    public async Task StartAsync(CancellationToken ct)
    {
        Publish(Status with { State = PipelineState.Starting });
        devices.DevicesChanged += repairs.Request;
        graph.StreamFaulted += OnStreamFaulted;
        interruptions.Interrupted += OnInterrupted;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
        await RepairAsync(linked.Token).ConfigureAwait(false);
    }

    /// <summary>Unsubscribes and waits out a pass in flight; the graph itself is left to the host.</summary>
    public async Task StopAsync()
    {
        devices.DevicesChanged -= repairs.Request;
        graph.StreamFaulted -= OnStreamFaulted;
        interruptions.Interrupted -= OnInterrupted;
        if (!lifetime.IsCancellationRequested)
        {
            await lifetime.CancelAsync().ConfigureAwait(false);
        }
        await gate.WaitAsync().ConfigureAwait(false);
        stopped = true;
        gate.Release();
        Publish(Status with { State = PipelineState.Stopped });
    }

    /// <summary>Asks for a pass now, as after the agent chose another device.</summary>
    public void RequestRepair() => repairs.Request();

    /// <summary>The lifetime source is left undisposed: a pass queued on the pool may still read
    /// its token, and finds it cancelled.</summary>
    public async ValueTask DisposeAsync()
    {
        if (!stopped)
        {
            await StopAsync().ConfigureAwait(false);
        }
    }

    private void OnStreamFaulted(AudioLeg leg, Exception error)
    {
        Volatile.Write(ref faultError, $"{leg}: {error.Message}");
        repairs.Request();
    }

    private void OnInterrupted(SystemInterruption interruption)
    {
        lock (statusGate)
        {
            status = status with { LastInterruption = interruption, LastInterruptionAt = DateTimeOffset.UtcNow };
        }
        // Asleep, detached or ending, the devices are not ours to reopen; the event that gives them
        // back asks again.
        if (interruption is not (SystemInterruption.Suspended or SystemInterruption.SessionDetached
            or SystemInterruption.SessionEnding))
        {
            repairs.Request();
        }
    }

    private async Task RepairAsync(CancellationToken ct)
    {
        try
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        try
        {
            if (stopped)
            {
                return;
            }
            var all = devices.Enumerate();
            foreach (var device in all)
            {
                names[device.Id] = device.Name;
            }
            var chosen = roles();
            // An explicit choice that is absent is dropped, so the graph takes the default instead.
            var usable = new DeviceRoles
            {
                AgentMicId = all.Any(d => d.IsCapture && d.Id == chosen.AgentMicId) ? chosen.AgentMicId : null,
                AgentHeadsetId = all.Any(d => !d.IsCapture && d.Id == chosen.AgentHeadsetId) ? chosen.AgentHeadsetId : null,
            };
            var wanted = graph.ResolveEndpoints(usable);
            var open = graph.OpenEndpoints;
            var calling = callActive();
            var legs = AudioLeg.None;
            foreach (var leg in Legs)
            {
                // A leg that is down is reopened; a live one moves only between calls.
                if (open.For(leg) is not { } id || (!calling && id != wanted.For(leg)))
                {
                    legs |= leg;
                }
            }

            var current = Status;
            var error = Interlocked.Exchange(ref faultError, null);
            var rebuilds = current.Rebuilds;
            DateTimeOffset? rebuiltAt = current.LastRebuildAt;
            if (legs != AudioLeg.None)
            {
                Publish(current with { State = PipelineState.Rebuilding });
                await graph.CloseLegsAsync(legs).ConfigureAwait(false);
                var result = await graph.OpenLegsAsync(legs, usable, ct).ConfigureAwait(false);
                error = result.Error ?? error;
                rebuilds++;
                rebuiltAt = DateTimeOffset.UtcNow;
            }

            var opened = graph.OpenEndpoints;
            var substituted = Substitute("microphone", chosen.AgentMicId, usable.AgentMicId, opened.AgentMicId)
                | Substitute("headset", chosen.AgentHeadsetId, usable.AgentHeadsetId, opened.HeadsetId);
            var hr = 0;
            var controllable = opened.AgentMicId is { } mic && graph.TrySetAecReference(mic, opened.HeadsetId, out hr);
            var openLegs = graph.OpenLegs;
            Publish(Status with
            {
                State = openLegs == AudioLeg.All
                    ? substituted ? PipelineState.Degraded : PipelineState.Running
                    : openLegs == AudioLeg.None ? PipelineState.Failed : PipelineState.Degraded,
                LastError = error ?? (openLegs == AudioLeg.All ? null : current.LastError),
                Rebuilds = rebuilds,
                LastRebuildAt = rebuiltAt,
                OpenRoles = new DeviceRoles { AgentMicId = opened.AgentMicId, AgentHeadsetId = opened.HeadsetId },
                AecReferenceControllable = controllable,
                AecReferenceHr = controllable ? 0 : hr,
            });
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Stopping: the host closes the graph.
        }
        catch (Exception exception)
        {
            // A pass runs on the pool; its failure is the pipeline's, never the process's.
            Publish(Status with { State = PipelineState.Failed, LastError = exception.Message });
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Reports an explicit choice that was dropped and the device opened in its place.</summary>
    private bool Substitute(string role, string? chosen, string? usable, string? applied)
    {
        if (string.IsNullOrEmpty(chosen) || usable is not null)
        {
            return false;
        }
        Substituted?.Invoke(new FallbackApplied
        {
            Role = role,
            MissingName = names.GetValueOrDefault(chosen),
            AppliedName = applied is null ? null : names.GetValueOrDefault(applied, applied),
            At = DateTimeOffset.UtcNow,
        });
        return true;
    }

    private void Publish(PipelineStatus next)
    {
        lock (statusGate)
        {
            // The interruption fields are written outside the pass; the newest ones are kept.
            next = next with { LastInterruption = status.LastInterruption, LastInterruptionAt = status.LastInterruptionAt };
            if (next == status)
            {
                return;
            }
            status = next;
        }
        StatusChanged?.Invoke(next);
    }
}

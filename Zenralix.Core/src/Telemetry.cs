using System;
using System.Threading;
namespace Zenralix.Core;
/// <summary>
///     The guard the whole feature is built around, and the one thing every call site asks before it
///     measures anything.
/// </summary>
public sealed class Telemetry
{
    /// <summary>The sink every event is handed to when measurement is on and there is somewhere to send it.</summary>
    private readonly ITelemetrySink sink;
    /// <summary>Read at the moment of every event, so a change by the agent takes effect at once.</summary>
    private readonly Func<bool> agentAllows;
    /// <summary>
    ///     Tenant-controlled kill switch. When set, nothing is measured, whatever the agent allows.
    /// </summary>
    private readonly bool blockedByPolicy;
    /// <summary>What the sink or the usage share threw. Counted, never surfaced through telemetry — see <see cref="SinkFaults" />.</summary>
    private long sinkFaults;
    /// <summary>The live conversation's id, absent on every event from before one was handed to the backend.</summary>
    private string? callId;
    /// <summary>A guard that reads the agent's setting at every event and therefore cannot start measuring without it.</summary>
    /// <param name="sink">Where events go. Must not send off this device — there is no sink that would be accepted.</param>
    /// <param name="agentAllows">Whether the agent currently allows measurement.</param>
    /// <param name="blockedByPolicy">Whether tenant instructions prohibit measurement, permanently.</param>
    /// <param name="share">Where events are also offered for sharing. Optional: absent, nothing is shared.</param>
    public Telemetry(ITelemetrySink sink, Func<bool> agentAllows, bool blockedByPolicy = false, IUsageShare? share = null)
    {
        // Both checks run before the scope test, so a null sink throws ArgumentNullException
        // rather than a NullReferenceException on reading Scope.
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(agentAllows);
        // Refused outright, as the privacy contract says.
        if (sink.Scope == TelemetrySinkScope.LeavesThisMachine)
            throw new NotSupportedException(
                "No sink that sends telemetry off this machine may be wired. The one path by which an event leaves this computer is IUsageShare: it has its own gate, the tenant's hypercare period and the agent's notice, and the settings screen says when it is on.");
        this.sink = sink;
        this.agentAllows = agentAllows;
        this.blockedByPolicy = blockedByPolicy;
        // share is the one optional dependency; null means Emit writes to the sink only.
        this.share = share;
    }
    /// <summary>The shared measurement that records nothing and cannot be switched on.</summary>
    public static Telemetry Disabled { get; } = new Telemetry(NullTelemetrySink.Instance, () => false);
    /// <summary>
    ///     What was thrown by the <see cref="ITelemetrySink" /> or the <see cref="IUsageShare" />,
    ///     counted rather than reported. Distinct from "the agent turned measurement off" (which
    ///     records nothing). Counted rather than emitted, because writing a counter of its own through
    ///     the same sink would mean a broken sink produces a clean log and a silent sink produces a
    ///     misleading one.
    /// </summary>
    public long SinkFaults => Interlocked.Read(ref sinkFaults);
    /// <summary>
    ///     The live conversation's id, handed to the usage share with every event it is offered.
    ///     <see langword="null" /> until a conversation has one.
    /// </summary>
    public string? CallId
    {
        // Volatile read and write let one thread set the conversation id while another emits,
        // without a lock; an event may still carry the id from just before or after a change.
        get => Volatile.Read(ref callId);
        set => Volatile.Write(ref callId, value);
    }

    /// <summary>Whether measurement is allowed <b>now</b>: not blocked by policy, and allowed by the agent.</summary>
    /// <remarks>
    ///     Re-read at every event and never cached, so a change stops the very next measurement
    ///     rather than at the next start. It reads <c>false</c> whenever <see cref="BlockedByPolicy" /> is set.
    /// </remarks>
    public bool IsEnabled => !blockedByPolicy && agentAllows();
    /// <summary>Whether tenant instructions prohibit measurement regardless of the user's setting.</summary>
    public bool BlockedByPolicy => blockedByPolicy;
    /// <summary>The usage share, when one is wired; every event written is offered to it as well.</summary>
    private readonly IUsageShare? share;

    /// <summary>Hands an event on, when it may be written at all.</summary>
    /// <remarks>
    ///     A do-nothing on every refusal, and only a counted fault on a sink that throws: measurement
    ///     that can take a microphone pipe down because a log disk filled is worse than no measurement.
    ///     Never writes about the write failing, which would be circular and quiet a bad sink no one
    ///     asked to be quiet.
    /// </remarks>
    
    public void Emit(ZenralixEvent? zenralixEvent)
    {
        // IsEnabled calls agentAllows on every event, so a delegate that throws here propagates
        // out of Emit; only the sink and the share are guarded.
        if (zenralixEvent == null || !IsEnabled)
            return;
        try
        {
            sink.Write(zenralixEvent);
        }
        catch (Exception)
        {
            // A sink fault is counted and does not stop the share from being offered the same
            // event.
            Interlocked.Increment(ref sinkFaults);
        }
        if (share != null)
            try
            {
                // CallId is read at offer time, not when the event was built, so an event emitted
                // after the id changes carries the new one.
                share.Offer(zenralixEvent, CallId);
            }
            catch (Exception)
            {
                Interlocked.Increment(ref sinkFaults);
            }
    }
}

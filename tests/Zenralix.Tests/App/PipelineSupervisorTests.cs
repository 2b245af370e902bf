/*
 * Tests PipelineSupervisor against two fakes: Machine, an endpoint source whose device array and
 * change callback a test swaps and raises directly, and Graph, a DispatchProxy standing in for
 * ISupervisedGraph that records which endpoint id each open leg holds. Start seeds every leg as
 * already open and wires both fakes into the supervisor along with the roles and a calling
 * predicate. Each test starts the supervisor, changes the devices, fires the handler the
 * supervisor subscribed (StreamFaulted or DevicesChanged), polls Status through CallRig.Until and
 * then reads Graph.Open to see where each leg landed.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Zenralix.App.Services;
using Zenralix.Audio;
using Zenralix.Core;
using Zenralix.Tests.Calls;

namespace Zenralix.Tests.App;

public sealed class PipelineSupervisorTests
{
    [Fact]
    public async Task A_lost_leg_is_reopened_on_the_default_and_moves_back_when_the_choice_returns()
    {
        // Pins the agent mic to m1, the headset mic, while m2 is the default capture device, so
        // losing m1 leaves a default to fall back to.
        var (endpoints, graph, supervisor) = Start(new DeviceRoles { AgentMicId = "m1" });
        var fallbacks = new ConcurrentQueue<FallbackApplied>();
        supervisor.Substituted += fallbacks.Enqueue;
        await supervisor.StartAsync(CancellationToken.None);
        Assert.Equal(PipelineState.Running, supervisor.Status.State);

        // Mirrors an unplug in both fakes: m1 leaves the device list and the leg leaves Open.
        // Faulted is only set once StartAsync has subscribed through add_StreamFaulted.
        endpoints.Devices = [.. endpoints.Devices.Where(d => d.Id != "m1")];
        graph.Open.TryRemove(AudioLeg.AgentMic, out _);
        graph.Faulted!(AudioLeg.AgentMic, new IOException("unplugged"));
        // Waits for exactly one rebuild that leaves the pipeline Degraded, since the leg now runs
        // on a substitute and not the chosen device.
        await CallRig.Until(() => supervisor.Status is { State: PipelineState.Degraded, Rebuilds: 1 }, "the fallback");
        // Graph.Resolve returns m2 only when AgentMicId is null, so the supervisor must have
        // reopened the leg with the mic role cleared.
        Assert.Equal("m2", graph.Open[AudioLeg.AgentMic]);
        var fallback = Assert.Single(fallbacks);
        Assert.Equal(("microphone", "Headset mic", "Desk mic"), (fallback.Role, fallback.MissingName, fallback.AppliedName));
        Assert.Equal(PowerState.OnWithWarning, PipelineSupervisor.PowerFor(supervisor.Status.State));

        // Restores m1 and raises DevicesChanged through Changed, the field behind the event
        // accessor.
        endpoints.Devices = [.. endpoints.Devices, Device("m1", "Headset mic", capture: true)];
        endpoints.Changed!();
        await CallRig.Until(() => supervisor.Status.State == PipelineState.Running, "the chosen device back");
        Assert.Equal("m1", graph.Open[AudioLeg.AgentMic]);
        await supervisor.DisposeAsync();
    }

    [Fact]
    public async Task A_live_leg_follows_a_new_default_only_between_calls()
    {
        // Start captures the lambda and not the value, so flipping this local later changes what
        // the supervisor sees.
        var calling = true;
        // With empty roles both the mic and the headset follow the system defaults, and the
        // headset starts on h1.
        var (endpoints, graph, supervisor) = Start(new DeviceRoles(), () => calling);
        await supervisor.StartAsync(CancellationToken.None);

        // h2 is a second default render device; DefaultId and Resolve both take the last match, so
        // h2 now wins over h1.
        endpoints.Devices = [.. endpoints.Devices, Device("h2", "Speakers", capture: false, isDefault: true)];
        endpoints.Changed!();
        // A fixed wait, because nothing should happen; h1 still being open shows the live leg was
        // not moved mid-call.
        await Task.Delay(100);
        Assert.Equal("h1", graph.Open[AudioLeg.HeadsetRender]);

        calling = false;
        // Once no call is running, a repair request rebuilds the leg onto the new default.
        supervisor.RequestRepair();
        await CallRig.Until(() => supervisor.Status is { State: PipelineState.Running, Rebuilds: 1 }, "the repair");
        Assert.Equal("h2", graph.Open[AudioLeg.HeadsetRender]);
        await supervisor.DisposeAsync();
        Assert.Equal(PipelineState.Stopped, supervisor.Status.State);
    }

    private static AudioDevice Device(string id, string name, bool capture, bool isDefault = false) =>
        new() { Id = id, Name = name, IsCapture = capture, IsDefault = isDefault };

    /// <summary>
    /// Builds the fakes and seeds Open as if every leg were already open, with the agent mic on the
    /// chosen id or on m2, the default.
    /// </summary>
    private static (Machine, Graph, PipelineSupervisor) Start(DeviceRoles roles, Func<bool>? calling = null)
    {
        var endpoints = new Machine();
        var proxy = DispatchProxy.Create<ISupervisedGraph, Graph>();
        // DispatchProxy.Create returns the interface type, but the runtime object is a Graph, so
        // the cast goes through object to reach the fake's own members.
        var graph = (Graph)(object)proxy;
        graph.Devices = () => endpoints.Devices;
        foreach (var (leg, id) in new[] { (AudioLeg.SpeakerReturn, "sr"), (AudioLeg.AgentMic, roles.AgentMicId ?? "m2"), (AudioLeg.HeadsetRender, "h1"), (AudioLeg.MicFeed, "mf") })
        {
            graph.Open[leg] = id;
        }
        // Machine fills two constructor parameters: the endpoint source and the source of system
        // interruptions.
        return (endpoints, graph, new PipelineSupervisor(endpoints, proxy, () => roles, calling ?? (() => false), endpoints));
    }

    /// <summary>
    /// Device list the tests replace wholesale; the array is swapped and never changed in place.
    /// </summary>
    private sealed class Machine : IEndpointSource, ISystemInterruptions
    {
        /// <summary>
        /// Volatile because the supervisor may read the list on another thread while the test
        /// assigns a new array.
        /// </summary>
        public volatile AudioDevice[] Devices =
        [
            Device("m1", "Headset mic", capture: true), Device("m2", "Desk mic", capture: true, isDefault: true),
            Device("h1", "Headset", capture: false, isDefault: true),
        ];

        /// <summary>
        /// Public field behind DevicesChanged so a test can invoke whatever handlers the supervisor
        /// added.
        /// </summary>
        public Action? Changed;

        public event Action? DevicesChanged { add => Changed += value; remove => Changed -= value; }

        /// <summary>
        /// Accepts and drops subscriptions, so no interruption is ever raised.
        /// </summary>
        public event Action<SystemInterruption>? Interrupted { add { } remove { } }

        public IReadOnlyList<AudioDevice> Enumerate() => Devices;

        /// <summary>
        /// Takes the last default, so a device appended with isDefault takes over from an earlier
        /// one.
        /// </summary>
        public string? DefaultId(bool isCapture) => Devices.LastOrDefault(d => d.IsCapture == isCapture && d.IsDefault)?.Id;
    }

    /// <summary>The graph's legs as endpoint ids: opening a leg binds it to what the roles resolve to.</summary>
    public class Graph : DispatchProxy
    {
        public ConcurrentDictionary<AudioLeg, string> Open { get; } = new();
        public Func<IReadOnlyList<AudioDevice>> Devices { get; set; } = () => [];
        public Action<AudioLeg, Exception>? Faulted;

        /// <summary>
        /// Routes each interface call by member name: property getters and event accessors arrive
        /// as get_, add_ and remove_ methods. Anything else throws, so an unexpected call fails the
        /// test.
        /// </summary>
        protected override object? Invoke(MethodInfo? method, object?[]? args)
        {
            switch (method!.Name)
            {
                case "add_StreamFaulted":
                    Faulted += (Action<AudioLeg, Exception>)args![0]!;
                    return null;
                case "remove_StreamFaulted":
                    Faulted -= (Action<AudioLeg, Exception>)args![0]!;
                    return null;
                case "get_OpenLegs":
                    // ORs the open legs into one flag value, which is AudioLeg.None when nothing
                    // is open.
                    return Open.Keys.Aggregate(AudioLeg.None, (all, leg) => all | leg);
                case "get_OpenEndpoints":
                    // A leg that is not open reads as null.
                    return Endpoints(leg => Open.GetValueOrDefault(leg)!);
                case "ResolveEndpoints":
                    return Resolve((DeviceRoles)args![0]!);
                case "CloseLegsAsync":
                    // args[0] is the mask of legs to close; each open leg whose flag is in it is
                    // removed.
                    foreach (var leg in Open.Keys.Where(l => ((AudioLeg)args![0]!).HasFlag(l)))
                    {
                        Open.TryRemove(leg, out _);
                    }
                    return Task.CompletedTask;
                case "OpenLegsAsync":
                    // args[1] carries the roles and args[0] the mask; the endpoints are resolved
                    // once for every leg opened in this call.
                    var wanted = Resolve((DeviceRoles)args![1]!);
                    // Iterates the single-leg values, skipping the None and All composites, so
                    // each leg in the mask is bound once.
                    foreach (var leg in Enum.GetValues<AudioLeg>().Where(l => l is not (AudioLeg.None or AudioLeg.All) && ((AudioLeg)args[0]!).HasFlag(l)))
                    {
                        Open[leg] = wanted.For(leg)!;
                    }
                    return Task.FromResult(LegOpenResult.NoFailure);
                case "TrySetAecReference":
                    // The third parameter is by reference; writing 0 into args hands that value
                    // back to the caller, and the call reports success.
                    args![2] = 0;
                    return true;
                default:
                    throw new NotSupportedException(method.Name);
            }
        }

        /// <summary>
        /// Speaker return and mic feed stay fixed; the mic and headset take the role when set, or
        /// else the last default device, and Last throws if there is none.
        /// </summary>
        private GraphEndpoints Resolve(DeviceRoles roles) => new()
        {
            SpeakerReturnId = "sr",
            MicFeedId = "mf",
            AgentMicId = roles.AgentMicId ?? Devices().Last(d => d.IsCapture && d.IsDefault).Id,
            HeadsetId = roles.AgentHeadsetId ?? Devices().Last(d => !d.IsCapture && d.IsDefault).Id,
        };

        /// <summary>
        /// Reads back the id held by each of the four legs, one per GraphEndpoints field.
        /// </summary>
        private static GraphEndpoints Endpoints(Func<AudioLeg, string> of) => new()
        {
            SpeakerReturnId = of(AudioLeg.SpeakerReturn),
            AgentMicId = of(AudioLeg.AgentMic),
            HeadsetId = of(AudioLeg.HeadsetRender),
            MicFeedId = of(AudioLeg.MicFeed),
        };
    }
}

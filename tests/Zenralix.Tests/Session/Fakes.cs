/*
 * Test doubles that stand in for the audio host and the middleware client, so a session runs with
 * no devices and no network. The audio fake logs each Play call and keeps the latest outbound
 * gate. The middleware proxy logs each mint request before failing it. Tests read these logs after
 * driving the session.
 */
using System.Collections.Concurrent;
using System.Reflection;
using Zenralix.Api;
using Zenralix.Audio;
using Zenralix.Core;

namespace Zenralix.Tests.Session;

/// <summary>An audio host with no devices: it records what the session plays and how it gates the caller.</summary>
internal sealed class FakeAudioHost : IAudioHost
{
    public ConcurrentQueue<(Direction Direction, int Samples, int Rate)> Played { get; } = new();

    public (bool Silenced, bool RawAllowed, bool RawForced) Outbound { get; private set; }

    /// <summary>
    /// The empty accessors drop every handler, so captured frames are never delivered.
    /// </summary>
    public event FrameHandler? FrameCaptured { add { } remove { } }

    public AudioHealth Health { get; } = new();

    public LatencyMonitor Latency { get; } = new(0);

    public bool IsOpen => true;

    public IReadOnlyList<AudioDevice> Enumerate() => [];

    public Task OpenAsync(DeviceRoles roles, CancellationToken ct) => Task.CompletedTask;

    public Task<LegOpenResult> OpenLegsAsync(AudioLeg legs, DeviceRoles roles, CancellationToken ct) => throw new NotSupportedException();

    public Task CloseAsync() => Task.CompletedTask;

    public Task CloseLegsAsync(AudioLeg legs) => Task.CompletedTask;

    public GraphEndpoints ResolveEndpoints(DeviceRoles roles) => throw new NotSupportedException();

    /// <summary>
    /// Assigns hr 0 and returns false, because 0 != 0 is false.
    /// </summary>
    public bool TrySetAecReference(string micDeviceId, string? renderDeviceId, out int hr) => (hr = 0) != 0;

    /// <summary>
    /// Records the sample count rather than the samples, since a ReadOnlySpan cannot be stored in
    /// the queue.
    /// </summary>
    public void Play(Direction direction, ReadOnlySpan<short> pcm, int sampleRate) => Played.Enqueue((direction, pcm.Length, sampleRate));

    public void Flush(Direction direction) { }

    public void SetGain(Direction direction, double value) { }

    public void SetOriginalGain(Direction direction, double value) { }

    public void SetBargeIn(bool incoming, bool outgoing) { }

    public void SetPassThrough(bool enabled) { }

    public void SetCallerHearsUntranslated(bool audible) { }

    /// <summary>
    /// Only the latest call is kept, and tests compare this triple against the expected gate.
    /// </summary>
    public void SetOutboundSilenced(bool silenced, bool rawFallbackAllowed = true, bool rawFallbackForced = false) =>
        Outbound = (silenced, rawFallbackAllowed, rawFallbackForced);
}

/// <summary>A middleware that refuses every mint for good, keeping what it was asked; every other call succeeds.</summary>
public class RefusingMiddleware : DispatchProxy
{
    public ConcurrentQueue<MintRequest> Mints { get; } = new();

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Any other Task-returning member completes at once. Members with other return types
        // throw, naming the member.
        if (method!.Name != nameof(IMiddlewareClient.MintAsync))
            return method.ReturnType == typeof(Task) ? Task.CompletedTask : throw new NotSupportedException(method.Name);
        Mints.Enqueue((MintRequest)args![0]!);
        // The faulted task carries a terminal not_entitled refusal, so every mint the session
        // makes fails.
        return Task.FromException<MintResult>(new MiddlewareException("not_entitled", "refused", terminal: true));
    }
}

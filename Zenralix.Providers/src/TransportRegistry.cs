/*
 * Maps each built-in transport's Id to one shared instance, built once; For looks a provider up
 * and Known lists them all. Lookup is ordinal, so "Tencent" finds nothing while "tencent" returns
 * the TencentTransport.
 */
using System.Collections.Frozen;
using Zenralix.Core;

namespace Zenralix.Providers;

public static class TransportRegistry
{
    // Frozen, keyed case sensitively.
    private static readonly FrozenDictionary<string, IVoiceTransport> Transports = new IVoiceTransport[]
    {
        new DeepLTransport(),
        new GeminiTransport(),
        new TencentTransport(),
        new SonioxTransport(),
        new OpenAiTransport(),
    }.ToFrozenDictionary(t => t.Id, StringComparer.Ordinal);

    /// <summary>
    /// The empty check comes first because a null key would make TryGetValue throw.
    /// </summary>
    public static IVoiceTransport? For(string providerId) =>
        !string.IsNullOrEmpty(providerId) && Transports.TryGetValue(providerId, out var transport) ? transport : null;

    public static IReadOnlyList<IVoiceTransport> Known => Transports.Values;

    // The word a transport kind answers to on the middleware's surface.
    public static string WireName(TransportKind kind) => kind switch
    {
        TransportKind.WebSocket => "websocket",
        TransportKind.WebRtc => "webrtc",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "This transport kind has no word on the middleware's wire."),
    };
}

namespace Zenralix.Providers;

// The two transport families and what separates them on the wire. A WebSocket provider's bytes travel through the middleware, which owns the
// connection. A WebRTC provider negotiates a connection and runs its own media.
public enum TransportKind
{
    /// <summary>
    /// A member added here also needs a case in TransportRegistry.WireName, or that throws at run
    /// time.
    /// </summary>
    WebSocket,
    WebRtc,
}

// A provider whose session is a socket the middleware dials and owns.
public interface IWebSocketTransport : IVoiceTransport
{
    // What a provider is dialled at, with credentials already in place.
    Uri StreamUrl(Uri endpoint, string credential);

    // Content available from the start is said once, here.
    string? SetupMessage(SessionSetup setup);

    // The uplink frame.
    (ReadOnlyMemory<byte> Payload, bool IsText) EncodeAudio(ReadOnlySpan<short> pcm);

    // An injected frame of silence, or null where a leg pads differently.
    (ReadOnlyMemory<byte> Payload, bool IsText)? SilenceFrame(int sampleRate);
}

// A socket provider that has a closing frame.
public interface IFinalisableTransport : IWebSocketTransport
{
    (ReadOnlyMemory<byte> Payload, bool IsText)? Finalise();

    /// <summary>
    /// Whether the provider tells the reader the stream has ended after the closing frame;
    /// TencentTransport sets it and decodes a final 2 as StreamEnd.
    /// </summary>
    bool SignalsStreamEnd { get; }
}

// A provider whose session is a connection it negotiates itself, runs on the consumer's side and does not flow through the middleware's
// WebSocket route.
public interface IWebRtcTransport : IVoiceTransport
{
    // What the consumer needs: where to post the session description and what credential.
    (Uri Endpoint, string Credential) Negotiation(Uri endpoint, string credential);
}

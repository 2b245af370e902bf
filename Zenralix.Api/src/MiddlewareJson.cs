using System.Text.Json.Serialization;

namespace Zenralix.Api;

[JsonSourceGenerationOptions(
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(WorkspaceWire))]
[JsonSerializable(typeof(MintRequestWire))]
[JsonSerializable(typeof(ReconnectWire))]
[JsonSerializable(typeof(HeartbeatWire))]
[JsonSerializable(typeof(HeartbeatResponseWire))]
[JsonSerializable(typeof(EndWire))]
[JsonSerializable(typeof(MintResponseWire))]
[JsonSerializable(typeof(ProbeResponseWire))]
[JsonSerializable(typeof(MeResponseWire))]
[JsonSerializable(typeof(VoiceCapabilitiesWire))]
[JsonSerializable(typeof(TelemetryBatchWire))]
[JsonSerializable(typeof(UsageBatchWire))]
[JsonSerializable(typeof(ErrorEnvelopeWire))]
internal partial class MiddlewareJson : JsonSerializerContext;

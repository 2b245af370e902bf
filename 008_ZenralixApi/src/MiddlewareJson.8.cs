using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenralix.Api;

[JsonSourceGenerationOptions(
	PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower,
	DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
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

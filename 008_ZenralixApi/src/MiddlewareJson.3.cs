using System.Text.Json.Serialization;

namespace Zenralix.Api;

/// <summary>
/// Source-generated JSON context for the middleware-controlled wire DTOs.
/// Keeps JSON serialization in the API module (not Zenralix.Core) and
/// reflection-free at runtime.
///
/// snake_case lower naming matches v17 `.model_dump()` byte-for-byte.
/// </summary>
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
internal partial class MiddlewareJson : JsonSerializerContext
{
}

using global::System.Text.Json.Serialization;

namespace Zenralix.Api
{
    [JsonSerializable(typeof(global::Zenralix.Api.WorkspaceWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.MintRequestWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.ReconnectWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.HeartbeatWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.HeartbeatResponseWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.EndWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.MintResponseWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.ProbeResponseWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.MeResponseWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.VoiceCapabilitiesWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.TelemetryBatchWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.UsageBatchWire))]
    [JsonSerializable(typeof(global::Zenralix.Api.ErrorEnvelopeWire))]
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    internal partial class MiddlewareJson : JsonSerializerContext
    {
    }
}

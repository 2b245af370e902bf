using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zenralix.Core;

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
internal partial class MiddlewareJson : JsonSerializerContext { }

using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Zenralix.Core;

#nullable enable
#pragma warning disable CS0169, CS0219, CS0612, CS8073, CS8600, CS8601, CS8602, CS8603, CS8604, CS8619, CS8620, CS8625, CS8765, SYSLIB1045

namespace Zenralix.Api
{
    internal partial class MiddlewareJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MintResponseWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[7];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).SessionId,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).SessionId = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SessionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("SessionId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.AppliedConfigWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).AppliedConfig,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).AppliedConfig = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "AppliedConfig",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("AppliedConfig", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.AppliedConfigWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.AppliedConfigWire>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.ProviderDescriptorWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).Provider,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).Provider = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Provider",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("Provider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.ProviderDescriptorWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.ProviderDescriptorWire>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.ConstraintsWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).Constraints,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).Constraints = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Constraints",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("Constraints", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.ConstraintsWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.ConstraintsWire>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.UsageWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).Usage,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).Usage = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Usage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("Usage", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.UsageWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.UsageWire>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.MinutesLeftWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).MinutesLeft,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).MinutesLeft = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "MinutesLeft",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("MinutesLeft", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.MinutesLeftWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.MinutesLeftWire>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.TranscriptPolicyWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MintResponseWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MintResponseWire)obj).TranscriptPolicy,
                Setter = static (obj, value) => ((global::Zenralix.Api.MintResponseWire)obj).TranscriptPolicy = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TranscriptPolicy",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MintResponseWire).GetProperty("TranscriptPolicy", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(global::Zenralix.Api.TranscriptPolicyWire), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.TranscriptPolicyWire>(options, info6);

            return properties;
        }

        private void MintResponseWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.MintResponseWire value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_SessionId = value.SessionId;
            if (__value_SessionId != null)
            {
                writer.WriteString(PropName_session_id, __value_SessionId);
            }

            var __value_AppliedConfig = value.AppliedConfig;
            if (__value_AppliedConfig != null)
            {
                writer.WritePropertyName(PropName_applied_config);
                AppliedConfigWireSerializeHandler(writer, __value_AppliedConfig);
            }

            var __value_Provider = value.Provider;
            if (__value_Provider != null)
            {
                writer.WritePropertyName(PropName_provider);
                ProviderDescriptorWireSerializeHandler(writer, __value_Provider);
            }

            var __value_Constraints = value.Constraints;
            if (__value_Constraints != null)
            {
                writer.WritePropertyName(PropName_constraints);
                ConstraintsWireSerializeHandler(writer, __value_Constraints);
            }

            var __value_Usage = value.Usage;
            if (__value_Usage != null)
            {
                writer.WritePropertyName(PropName_usage);
                UsageWireSerializeHandler(writer, __value_Usage);
            }

            var __value_MinutesLeft = value.MinutesLeft;
            if (__value_MinutesLeft != null)
            {
                writer.WritePropertyName(PropName_minutes_left);
                MinutesLeftWireSerializeHandler(writer, __value_MinutesLeft);
            }

            var __value_TranscriptPolicy = value.TranscriptPolicy;
            if (__value_TranscriptPolicy != null)
            {
                writer.WritePropertyName(PropName_transcript_policy);
                TranscriptPolicyWireSerializeHandler(writer, __value_TranscriptPolicy);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns metadata for the <see cref="global::Zenralix.Api.MinutesLeftWire"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MinutesLeftWire> MinutesLeftWire
        {
            get => _MinutesLeftWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MinutesLeftWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.MinutesLeftWire));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MinutesLeftWire> Create_MinutesLeftWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.MinutesLeftWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MinutesLeftWire> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.MinutesLeftWire>
                {
                    ObjectCreator = static () => new global::Zenralix.Api.MinutesLeftWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MinutesLeftWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zenralix.Api.MinutesLeftWire).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = MinutesLeftWireSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.MinutesLeftWire>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] MinutesLeftWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MinutesLeftWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MinutesLeftWire)obj).Minutes,
                Setter = static (obj, value) => ((global::Zenralix.Api.MinutesLeftWire)obj).Minutes = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Minutes",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MinutesLeftWire).GetProperty("Minutes", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(double?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MinutesLeftWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MinutesLeftWire)obj).StopsAtZero,
                Setter = static (obj, value) => ((global::Zenralix.Api.MinutesLeftWire)obj).StopsAtZero = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "StopsAtZero",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MinutesLeftWire).GetProperty("StopsAtZero", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(bool), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.MinutesLeftWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.MinutesLeftWire)obj).Basis,
                Setter = static (obj, value) => ((global::Zenralix.Api.MinutesLeftWire)obj).Basis = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Basis",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.MinutesLeftWire).GetProperty("Basis", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

            return properties;
        }

        private void MinutesLeftWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.MinutesLeftWire value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Minutes = value.Minutes;
            if (__value_Minutes != null)
            {
                writer.WritePropertyName(PropName_minutes);
                global::System.Text.Json.JsonSerializer.Serialize(writer, __value_Minutes, NullableDouble);
            }

            writer.WriteBoolean(PropName_stops_at_zero, value.StopsAtZero);

            var __value_Basis = value.Basis;
            if (__value_Basis != null)
            {
                writer.WriteString(PropName_basis, __value_Basis);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns metadata for the <see cref="global::Zenralix.Api.ProbeProviderWire"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeProviderWire> ProbeProviderWire
        {
            get => _ProbeProviderWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeProviderWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.ProbeProviderWire));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeProviderWire> Create_ProbeProviderWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.ProbeProviderWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeProviderWire> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.ProbeProviderWire>
                {
                    ObjectCreator = static () => new global::Zenralix.Api.ProbeProviderWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => ProbeProviderWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = static () => typeof(global::Zenralix.Api.ProbeProviderWire).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, global::System.Array.Empty<global::System.Type>(), null),
                    SerializeHandler = ProbeProviderWireSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.ProbeProviderWire>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ProbeProviderWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ProbeProviderWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.ProbeProviderWire)obj).Provider,
                Setter = static (obj, value) => ((global::Zenralix.Api.ProbeProviderWire)obj).Provider = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Provider",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ProbeProviderWire).GetProperty("Provider", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ProbeProviderWire),
                Converter = null,
                Getter = static (obj) => ((global::Zenralix.Api.ProbeProviderWire)obj).Transport,
                Setter = static (obj, value) => ((global::Zenralix.Api.ProbeProviderWire)obj).Transport = value,
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Transport",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ProbeProviderWire).GetProperty("Transport", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            return properties;
        }

        private void ProbeProviderWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.ProbeProviderWire value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __value_Provider = value.Provider;
            if (__value_Provider != null)
            {
                writer.WriteString(PropName_provider, __value_Provider);
            }

            var __value_Transport = value.Transport;
            if (__value_Transport != null)
            {
                writer.WriteString(PropName_transport, __value_Transport);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Returns metadata for the <see cref="global::Zenralix.Api.ProbeResponseWire"/> type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeResponseWire> ProbeResponseWire
        {
            get => _ProbeResponseWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.ProbeResponseWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.ProbeResponseWire));
        }
    }
}

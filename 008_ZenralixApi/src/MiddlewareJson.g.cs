using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace Zenralix.Api
{
    internal partial class MiddlewareJson : JsonSerializerContext
    {
        public JsonTypeInfo<global::Zenralix.Api.CredentialWire> CredentialWire
        {
            get => _CredentialWire ?? (_CredentialWire = (JsonTypeInfo<global::Zenralix.Api.CredentialWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.CredentialWire)));
        }

        private JsonTypeInfo<global::Zenralix.Api.CredentialWire> Create_CredentialWire(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.CredentialWire>(options, out JsonTypeInfo<global::Zenralix.Api.CredentialWire> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zenralix.Api.CredentialWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.CredentialWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => CredentialWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.CredentialWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = (global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.CredentialWire value) => { CredentialWireSerializeHandler(writer, value); }
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] CredentialWirePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.CredentialWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.CredentialWire)obj).Placement,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.CredentialWire)obj).Placement = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Placement",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.CredentialWire).GetProperty("Placement", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.CredentialWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.CredentialWire)obj).Parameter,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.CredentialWire)obj).Parameter = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Parameter",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.CredentialWire).GetProperty("Parameter", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.CredentialWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.CredentialWire)obj).Value,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.CredentialWire)obj).Value = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.CredentialWire).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info2);

            return properties;
        }
        private void CredentialWireSerializeHandler(Utf8JsonWriter writer, global::Zenralix.Api.CredentialWire? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueOfPlacement = value.Placement;
            if (__valueOfPlacement != null)
            {
                writer.WriteString(PropName_placement, __valueOfPlacement);
            }

            var __valueOfParameter = value.Parameter;
            if (__valueOfParameter != null)
            {
                writer.WriteString(PropName_parameter, __valueOfParameter);
            }

            var __valueOfValue = value.Value;
            if (__valueOfValue != null)
            {
                writer.WriteString(PropName_value, __valueOfValue);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Zenralix.Api.EndWire> EndWire
        {
            get => _EndWire ?? (_EndWire = (JsonTypeInfo<global::Zenralix.Api.EndWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.EndWire)));
        }

        private JsonTypeInfo<global::Zenralix.Api.EndWire> Create_EndWire(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.EndWire>(options, out JsonTypeInfo<global::Zenralix.Api.EndWire> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zenralix.Api.EndWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.EndWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => EndWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.EndWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = (global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.EndWire value) => { EndWireSerializeHandler(writer, value); }
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] EndWirePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new JsonPropertyInfoValues<global::System.Int32>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.EndWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.EndWire)obj).DurationSeconds,
                Setter = static (object obj, global::System.Int32 value) => ((global::Zenralix.Api.EndWire)obj).DurationSeconds = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DurationSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.EndWire).GetProperty("DurationSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Int32), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.EndWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.EndWire)obj).Reason,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.EndWire)obj).Reason = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.EndWire).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info1);

            return properties;
        }
        private void EndWireSerializeHandler(Utf8JsonWriter writer, global::Zenralix.Api.EndWire? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_duration_seconds, value.DurationSeconds);

            var __valueOfReason = value.Reason;
            if (__valueOfReason != null)
            {
                writer.WriteString(PropName_reason, __valueOfReason);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Zenralix.Api.ErrorBodyWire> ErrorBodyWire
        {
            get => _ErrorBodyWire ?? (_ErrorBodyWire = (JsonTypeInfo<global::Zenralix.Api.ErrorBodyWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.ErrorBodyWire)));
        }

        private JsonTypeInfo<global::Zenralix.Api.ErrorBodyWire> Create_ErrorBodyWire(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.ErrorBodyWire>(options, out JsonTypeInfo<global::Zenralix.Api.ErrorBodyWire> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zenralix.Api.ErrorBodyWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.ErrorBodyWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ErrorBodyWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.ErrorBodyWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = (global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.ErrorBodyWire value) => { ErrorBodyWireSerializeHandler(writer, value); }
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ErrorBodyWirePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ErrorBodyWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.ErrorBodyWire)obj).Code,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.ErrorBodyWire)obj).Code = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ErrorBodyWire).GetProperty("Code", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info0);

            var info1 = new JsonPropertyInfoValues<global::System.String?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ErrorBodyWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.ErrorBodyWire)obj).Message,
                Setter = static (object obj, global::System.String? value) => ((global::Zenralix.Api.ErrorBodyWire)obj).Message = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ErrorBodyWire).GetProperty("Message", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.String), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String?>(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.Text.Json.JsonElement?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ErrorBodyWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.ErrorBodyWire)obj).Details,
                Setter = static (object obj, global::System.Text.Json.JsonElement? value) => ((global::Zenralix.Api.ErrorBodyWire)obj).Details = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Details",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ErrorBodyWire).GetProperty("Details", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Text.Json.JsonElement?), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::System.Text.Json.JsonElement?>(options, info2);

            return properties;
        }
        private void ErrorBodyWireSerializeHandler(Utf8JsonWriter writer, global::Zenralix.Api.ErrorBodyWire? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueOfCode = value.Code;
            if (__valueOfCode != null)
            {
                writer.WriteString(PropName_code, __valueOfCode);
            }

            var __valueOfMessage = value.Message;
            if (__valueOfMessage != null)
            {
                writer.WriteString(PropName_message, __valueOfMessage);
            }

            var __valueOfDetails = value.Details;
            if (__valueOfDetails != null)
            {
                writer.WritePropertyName(PropName_details);
                JsonSerializer.Serialize(writer, __valueOfDetails, NullableJsonElement);
            }

            writer.WriteEndObject();
        }

        public JsonTypeInfo<global::Zenralix.Api.ErrorEnvelopeWire> ErrorEnvelopeWire
        {
            get => _ErrorEnvelopeWire ?? (_ErrorEnvelopeWire = (JsonTypeInfo<global::Zenralix.Api.ErrorEnvelopeWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.ErrorEnvelopeWire)));
        }

        private JsonTypeInfo<global::Zenralix.Api.ErrorEnvelopeWire> Create_ErrorEnvelopeWire(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.ErrorEnvelopeWire>(options, out JsonTypeInfo<global::Zenralix.Api.ErrorEnvelopeWire> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::Zenralix.Api.ErrorEnvelopeWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.ErrorEnvelopeWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = (JsonSerializerContext _) => ErrorEnvelopeWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.ErrorEnvelopeWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Type.EmptyTypes, modifiers: null),
                    SerializeHandler = (global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.ErrorEnvelopeWire value) => { ErrorEnvelopeWireSerializeHandler(writer, value); }
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] ErrorEnvelopeWirePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[1];

            var info0 = new JsonPropertyInfoValues<global::Zenralix.Api.ErrorBodyWire?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.ErrorEnvelopeWire),
                Converter = null,
                Getter = static (object obj) => ((global::Zenralix.Api.ErrorEnvelopeWire)obj).Error,
                Setter = static (object obj, global::Zenralix.Api.ErrorBodyWire? value) => ((global::Zenralix.Api.ErrorEnvelopeWire)obj).Error = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Error",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.ErrorEnvelopeWire).GetProperty("Error", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::Zenralix.Api.ErrorBodyWire), global::System.Type.EmptyTypes, modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.ErrorBodyWire?>(options, info0);

            return properties;
        }
        private void ErrorEnvelopeWireSerializeHandler(Utf8JsonWriter writer, global::Zenralix.Api.ErrorEnvelopeWire? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            var __valueOfError = value.Error;
            if (__valueOfError != null)
            {
                writer.WritePropertyName(PropName_error);
                ErrorBodyWireSerializeHandler(writer, __valueOfError);
            }

            writer.WriteEndObject();
        }
        public JsonTypeInfo<global::Zenralix.Api.HeartbeatResponseWire> HeartbeatResponseWire
        {
            get => _HeartbeatResponseWire ?? (_HeartbeatResponseWire = (JsonTypeInfo<global::Zenralix.Api.HeartbeatResponseWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.HeartbeatResponseWire)));
        }
    }
}

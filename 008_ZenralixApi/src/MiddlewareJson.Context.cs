#pragma warning disable CS8618, CS0219

namespace Zenralix.Api
{
    internal partial class MiddlewareJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatResponseWire> Create_HeartbeatResponseWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            // When the options carry a converter for this type, that converter's metadata is
            // returned and everything inside this block is skipped. The converter then decides the
            // whole JSON shape, including property names and null omission.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.HeartbeatResponseWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatResponseWire> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.HeartbeatResponseWire> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.HeartbeatResponseWire>
                {
                    // A parameterless constructor is required. Deserialization creates an empty
                    // instance and then assigns each property through its setter.
                    ObjectCreator = () => new global::Zenralix.Api.HeartbeatResponseWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => HeartbeatResponseWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.HeartbeatResponseWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = HeartbeatResponseWireSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.HeartbeatResponseWire>(options, objectInfo);
                // A null value inherits number handling from the options instead of overriding it
                // for this type.
                jsonTypeInfo.NumberHandling = null;
            }

            // This runs on both branches, including the converter branch, so every returned type
            // info records this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HeartbeatResponseWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The array length must equal the number of property infos assigned below. With one
            // slot, adding a property without resizing throws at index 1.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[1];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<bool>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.HeartbeatResponseWire),
                Converter = null,
                Getter = static obj => ((global::Zenralix.Api.HeartbeatResponseWire)obj).Live,
                Setter = static (obj, value) => ((global::Zenralix.Api.HeartbeatResponseWire)obj).Live = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Live",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.HeartbeatResponseWire).GetProperty("Live", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<bool>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            // The slot index sets the property order on the metadata path. Keep it matching the
            // write order in the handler so both paths emit the same layout.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<bool>>(options, info0);
            return properties;
        }

        // Serialize method.
        private void HeartbeatResponseWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.HeartbeatResponseWire value)
        {
            // A null instance becomes a JSON null literal rather than an empty object.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            global::System.Nullable<bool> __value_Live = value.Live;
            // Only null is skipped. A false value is still written, so the reader can tell an
            // explicit false from an absent answer.
            if (__value_Live != null)
            {
                writer.WritePropertyName(PropName_live);
                // The value goes through the Nullable<bool> type info, so any converter registered
                // for that type in the options still applies.
                global::System.Text.Json.JsonSerializer.Serialize<global::System.Nullable<bool>>(writer, __value_Live, NullableBoolean);
            }

            writer.WriteEndObject();
        }

        ///<summary>
        ///Defines the source generated JSON serialization contract metadata for a given type.
        ///</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatWire> HeartbeatWire
        {
            // The type info is fetched once and cached. Two threads reading it for the first time
            // may both call GetTypeInfo, and the later assignment wins.
            get => _HeartbeatWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.HeartbeatWire));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatWire> Create_HeartbeatWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.HeartbeatWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.HeartbeatWire> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.HeartbeatWire> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.HeartbeatWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.HeartbeatWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => HeartbeatWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.HeartbeatWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = HeartbeatWireSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.HeartbeatWire>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HeartbeatWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Two slots: detected source language at index 0 and quality at index 1.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.HeartbeatWire),
                Converter = null,
                Getter = static obj => ((global::Zenralix.Api.HeartbeatWire)obj).DetectedSourceLanguage,
                Setter = static (obj, value) => ((global::Zenralix.Api.HeartbeatWire)obj).DetectedSourceLanguage = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DetectedSourceLanguage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.HeartbeatWire).GetProperty("DetectedSourceLanguage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::Zenralix.Api.QualityWire>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.HeartbeatWire),
                Converter = null,
                Getter = static obj => ((global::Zenralix.Api.HeartbeatWire)obj).Quality,
                Setter = static (obj, value) => ((global::Zenralix.Api.HeartbeatWire)obj).Quality = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Quality",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.HeartbeatWire).GetProperty("Quality", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::Zenralix.Api.QualityWire), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::Zenralix.Api.QualityWire>(options, info1);
            return properties;
        }

        // Serialize method.
        private void HeartbeatWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.HeartbeatWire value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string __value_DetectedSourceLanguage = value.DetectedSourceLanguage;
            // Only null is omitted. An empty language string is still written as
            // "detected_source_language": "".
            if (__value_DetectedSourceLanguage != null)
            {
                writer.WriteString(PropName_detected_source_language, __value_DetectedSourceLanguage);
            }

            global::Zenralix.Api.QualityWire __value_Quality = value.Quality;
            // Without a quality object the key is left out entirely, never written as null.
            if (__value_Quality != null)
            {
                writer.WritePropertyName(PropName_quality);
                // The nested object is written by its own handler straight into the same writer.
                // Its null check never triggers, because null was filtered above.
                QualityWireSerializeHandler(writer, __value_Quality);
            }

            writer.WriteEndObject();
        }

        ///<summary>
        ///Defines the source generated JSON serialization contract metadata for a given type.
        ///</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.LinkedGlossaryWire> LinkedGlossaryWire
        {
            get => _LinkedGlossaryWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.LinkedGlossaryWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.LinkedGlossaryWire));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.LinkedGlossaryWire> Create_LinkedGlossaryWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.LinkedGlossaryWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.LinkedGlossaryWire> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.LinkedGlossaryWire> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.LinkedGlossaryWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.LinkedGlossaryWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => LinkedGlossaryWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.LinkedGlossaryWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = LinkedGlossaryWireSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.LinkedGlossaryWire>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] LinkedGlossaryWirePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Two slots: name at index 0 and pairs at index 1.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.LinkedGlossaryWire),
                Converter = null,
                Getter = static obj => ((global::Zenralix.Api.LinkedGlossaryWire)obj).Name,
                Setter = static (obj, value) => ((global::Zenralix.Api.LinkedGlossaryWire)obj).Name = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.LinkedGlossaryWire).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.List<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::Zenralix.Api.LinkedGlossaryWire),
                Converter = null,
                Getter = static obj => ((global::Zenralix.Api.LinkedGlossaryWire)obj).Pairs,
                Setter = static (obj, value) => ((global::Zenralix.Api.LinkedGlossaryWire)obj).Pairs = value,
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Pairs",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::Zenralix.Api.LinkedGlossaryWire).GetProperty("Pairs", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Collections.Generic.List<string>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.List<string>>(options, info1);
            return properties;
        }

        // Serialize method.
        private void LinkedGlossaryWireSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::Zenralix.Api.LinkedGlossaryWire value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            string __value_Name = value.Name;
            // Only null is omitted. An empty name is still written as an empty string.
            if (__value_Name != null)
            {
                writer.WriteString(PropName_name, __value_Name);
            }

            global::System.Collections.Generic.List<string> __value_Pairs = value.Pairs;
            // A null list is left out, but an empty list is still written as []. A reader sees "no
            // pairs sent" differently from "zero pairs".
            if (__value_Pairs != null)
            {
                writer.WritePropertyName(PropName_pairs);
                // List items are written by the list handler. Null entries inside the list are not
                // filtered here.
                ListStringSerializeHandler(writer, __value_Pairs);
            }

            writer.WriteEndObject();
        }

        ///<summary>
        ///Defines the source generated JSON serialization contract metadata for a given type.
        ///</summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MeResponseWire> MeResponseWire
        {
            // Cached on first read, in the same way as the other public type info properties.
            get => _MeResponseWire ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MeResponseWire>)Options.GetTypeInfo(typeof(global::Zenralix.Api.MeResponseWire));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MeResponseWire> Create_MeResponseWire(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered in the options for this type replaces the metadata built in
            // this method.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::Zenralix.Api.MeResponseWire>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::Zenralix.Api.MeResponseWire> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.MeResponseWire> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::Zenralix.Api.MeResponseWire>
                {
                    ObjectCreator = () => new global::Zenralix.Api.MeResponseWire(),
                    ObjectWithParameterizedConstructorCreator = null,
                    PropertyMetadataInitializer = _ => MeResponseWirePropInit(options),
                    ConstructorParameterMetadataInitializer = null,
                    ConstructorAttributeProviderFactory = () => typeof(global::Zenralix.Api.MeResponseWire).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, global::System.Array.Empty<global::System.Type>(), modifiers: null),
                    SerializeHandler = MeResponseWireSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::Zenralix.Api.MeResponseWire>(options, objectInfo);
                // A null value here means the number handling comes from the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // The context is recorded as the originating resolver even when a converter supplied
            // the type info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS8714

namespace PicSmaller.Serialization
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    /// <summary>
    /// Provide access to a <see cref="JsonSerializerContext"/> instance generated based on the provided <see cref="JsonSerializerOptions" />.
    /// </summary>
    internal sealed partial class PicSmallerJsonContext : JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// The <see cref="JsonSerializerOptions"/> used to generate this context.
        /// </summary>
        protected override JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;

        /// <summary>
        /// Gets the <see cref="JsonTypeInfo"/> for the type provided within the <paramref name="type"/> parameter.
        /// </summary>
        /// <param name="type">The type to retrieve a <see cref="JsonTypeInfo"/> instance for.</param>
        /// <returns>The complete <see cref="JsonTypeInfo"/>, or <see langword="null" /> if the type isn't serializable.</returns>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out JsonTypeInfo? typeInfo);
            return typeInfo;
        }

        JsonTypeInfo? global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver.GetTypeInfo(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            if (type == typeof(bool))
            {
                return this.Create_Boolean(options);
            }

            if (type == typeof(double))
            {
                return this.Create_Double(options);
            }

            if (type == typeof(global::PicSmaller.Models.AppSettings))
            {
                return this.Create_AppSettings(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseActivationRequest))
            {
                return this.Create_LicenseActivationRequest(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseActivationResponse))
            {
                return this.Create_LicenseActivationResponse(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>))
            {
                return this.Create_LicenseApiResultLicenseActivationResponse(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseStatusResponse>))
            {
                return this.Create_LicenseApiResultLicenseStatusResponse(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseDeviceProofRequest))
            {
                return this.Create_LicenseDeviceProofRequest(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseDeviceRecoveryRequest))
            {
                return this.Create_LicenseDeviceRecoveryRequest(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseStatusDevice))
            {
                return this.Create_LicenseStatusDevice(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseStatusDevice[]))
            {
                return this.Create_LicenseStatusDeviceArray(options);
            }

            if (type == typeof(global::PicSmaller.Models.LicenseStatusResponse))
            {
                return this.Create_LicenseStatusResponse(options);
            }

            if (type == typeof(global::PicSmaller.Models.SavedOperationSettings))
            {
                return this.Create_SavedOperationSettings(options);
            }

            if (type == typeof(global::PicSmaller.Models.SignedSoftwareUpdateEnvelope))
            {
                return this.Create_SignedSoftwareUpdateEnvelope(options);
            }

            if (type == typeof(global::PicSmaller.Models.SoftwareUpdateApiResult))
            {
                return this.Create_SoftwareUpdateApiResult(options);
            }

            if (type == typeof(global::PicSmaller.Models.SoftwareUpdateAsset))
            {
                return this.Create_SoftwareUpdateAsset(options);
            }

            if (type == typeof(global::PicSmaller.Models.SoftwareUpdateManifestPayload))
            {
                return this.Create_SoftwareUpdateManifestPayload(options);
            }

            if (type == typeof(global::PicSmaller.Models.TrialStartRequest))
            {
                return this.Create_TrialStartRequest(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>))
            {
                return this.Create_DictionaryStringSoftwareUpdateAsset(options);
            }

            if (type == typeof(global::System.Collections.Generic.Dictionary<string, string>))
            {
                return this.Create_Translations(options);
            }

            if (type == typeof(global::System.DateTimeOffset))
            {
                return this.Create_DateTimeOffset(options);
            }

            if (type == typeof(global::System.DateTimeOffset?))
            {
                return this.Create_NullableDateTimeOffset(options);
            }

            if (type == typeof(global::System.Guid))
            {
                return this.Create_Guid(options);
            }

            if (type == typeof(int))
            {
                return this.Create_Int32(options);
            }

            if (type == typeof(string))
            {
                return this.Create_String(options);
            }

            if (type == typeof(string[]))
            {
                return this.Create_StringArray(options);
            }

            return null;
        }

        /// <summary>
        /// Initializes a new instance of this context class.
        /// </summary>
        public PicSmallerJsonContext() : base(null)
        {
        }

        /// <summary>
        /// Initializes a new instance of this context class with the provided <paramref name="options"/>.
        /// </summary>
        public PicSmallerJsonContext(global::System.Text.Json.JsonSerializerOptions options) : base(options)
        {
        }

        private void TrialStartRequestSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::PicSmaller.Models.TrialStartRequest value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_devicePublicKeyPem, value.DevicePublicKeyPem);
            writer.WriteString(PropName_installationId, value.InstallationId);
            writer.WriteString(PropName_machineId, value.MachineId);
            writer.WriteString(PropName_hardwareId, value.HardwareId);
            writer.WriteString(PropName_displayName, value.DisplayName);
            writer.WriteString(PropName_platform, value.Platform);
            writer.WriteString(PropName_appVersion, value.AppVersion);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] TrialStartRequestCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "DevicePublicKeyPem",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "InstallationId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "MachineId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "HardwareId",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DisplayName",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Platform",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "AppVersion",
                ParameterType = typeof(string),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::System.Collections.Generic.Dictionary{string, SoftwareUpdateAsset}"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>> DictionaryStringSoftwareUpdateAsset
        {
            get => _DictionaryStringSoftwareUpdateAsset ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>));
        }

        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>> Create_DictionaryStringSoftwareUpdateAsset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>(),
                    SerializeHandler = DictionaryStringSoftwareUpdateAssetSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset>, string, global::PicSmaller.Models.SoftwareUpdateAsset>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void DictionaryStringSoftwareUpdateAssetSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, global::PicSmaller.Models.SoftwareUpdateAsset> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WritePropertyName(entry.Key);
                this.SoftwareUpdateAssetSerializeHandler(writer, entry.Value);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::System.Collections.Generic.Dictionary{string, string}"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Translations
        {
            get => _Translations ??= (JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.Dictionary<string, string>));
        }

        private JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> Create_Translations(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.Dictionary<string, string>>(options, out JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.Dictionary<string, string>> objectInfo = new()
                {
                    ObjectCreator = static () => new global::System.Collections.Generic.Dictionary<string, string>(),
                    SerializeHandler = TranslationsSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateDictionaryInfo<global::System.Collections.Generic.Dictionary<string, string>, string, string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void TranslationsSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.Dictionary<string, string> value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            foreach (var entry in value)
            {
                writer.WriteString(entry.Key, entry.Value);
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::System.DateTimeOffset"/>.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        private JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::System.DateTimeOffset?"/>.
        /// </summary>
        public JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            get => _NullableDateTimeOffset ??= (JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        private JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                JsonConverter<global::System.DateTimeOffset?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="global::System.Guid"/>.
        /// </summary>
        public JsonTypeInfo<global::System.Guid> Guid
        {
            get => _Guid ??= (JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
        }

        private JsonTypeInfo<global::System.Guid> Create_Guid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="int"/>.
        /// </summary>
        public JsonTypeInfo<int> Int32
        {
            get => _Int32 ??= (JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        private JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="string"/>.
        /// </summary>
        public JsonTypeInfo<string> String
        {
            get => _String ??= (JsonTypeInfo<string>)Options.GetTypeInfo(typeof(string));
        }

        private JsonTypeInfo<string> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string>(options, out JsonTypeInfo<string> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The <see cref="JsonTypeInfo"/> for <see cref="string[]"/>.
        /// </summary>
        public JsonTypeInfo<string[]> StringArray
        {
            get => _StringArray ??= (JsonTypeInfo<string[]>)Options.GetTypeInfo(typeof(string[]));
        }

        private JsonTypeInfo<string[]> Create_StringArray(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string[]>(options, out JsonTypeInfo<string[]> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<string[]> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = StringArraySerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateArrayInfo<string>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void StringArraySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, string[] value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            for (int i = 0; i < value.Length; i++)
            {
                writer.WriteStringValue(value[i]);
            }

            writer.WriteEndArray();
        }
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            jsonTypeInfo = null;
            return false;
        }

        private static JsonConverter? GetRuntimeConverterForType(global::System.Type type, JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                JsonConverter? converter = options.Converters[i];
                if (converter != null && converter.CanConvert(type))
                {
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        private static JsonConverter ExpandConverter(global::System.Type type, JsonConverter converter, JsonSerializerOptions options, bool validateCanConvert = true)
        {
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new InvalidOperationException(string.Format("The converter '{0}' is not compatible with the type '{1}'.", converter.GetType(), type));
            }

            if (converter is JsonConverterFactory factory)
            {
                converter = factory.CreateConverter(type, options);
                if (converter == null || converter is JsonConverterFactory)
                {
                    throw new InvalidOperationException(string.Format("The converter '{0}' cannot return null or a JsonConverterFactory instance.", factory.GetType()));
                }
            }

            return converter;
        }
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8714

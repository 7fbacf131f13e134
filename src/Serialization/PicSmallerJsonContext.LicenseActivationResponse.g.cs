using PicSmaller.Models;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace PicSmaller.Serialization
{
    internal sealed partial class PicSmallerJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] LicenseActivationResponsePropInit(JsonSerializerOptions options)
        {
            // The array length must equal the number of entries filled below. An unfilled slot
            // would hand a null property info to the serializer.
            var properties = new JsonPropertyInfo[7];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).LicenseId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LicenseId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("LicenseId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            });
            // The nullability flags mark LicenseId as non-nullable for reading and writing. When
            // the options respect nullable annotations, a null value fails instead of passing
            // through. The same applies to DeviceId and LeaseToken.
            var info0 = properties[0];
            info0.IsGetNullable = false;
            info0.IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).DeviceId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DeviceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("DeviceId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            });
            var info1 = properties[1];
            info1.IsGetNullable = false;
            info1.IsSetNullable = false;
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).LeaseToken,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LeaseToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("LeaseToken", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), System.Array.Empty<global::System.Type>(), null),
            });
            var info2 = properties[2];
            info2.IsGetNullable = false;
            info2.IsSetNullable = false;
            // The DateTimeOffset properties have no nullability flags because a value type can
            // never hold null.
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).LeaseExpiresAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LeaseExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("LeaseExpiresAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), System.Array.Empty<global::System.Type>(), null),
            });
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).GraceEndsAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GraceEndsAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("GraceEndsAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.DateTimeOffset), System.Array.Empty<global::System.Type>(), null),
            });
            // LicenseExpiresAt is a Nullable<DateTimeOffset>. It keeps the default nullability, so
            // null round-trips as JSON null.
            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).LicenseExpiresAt,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LicenseExpiresAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("LicenseExpiresAt", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Nullable<global::System.DateTimeOffset>), System.Array.Empty<global::System.Type>(), null),
            });
            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseActivationResponse)obj).ReusedDevice,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReusedDevice",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseActivationResponse).GetProperty("ReusedDevice", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Boolean), System.Array.Empty<global::System.Type>(), null),
            });
            return properties;
        }

        /// <summary>
        /// This is the fast path used when writing without going through the per-property metadata.
        /// The write order here fixes the property order in the output JSON.
        /// </summary>
        private void LicenseActivationResponseSerializeHandler(Utf8JsonWriter writer, LicenseActivationResponse? value)
        {
            // A null response is written as a JSON null literal rather than being skipped. This
            // keeps the enclosing "Data" property well formed when it is written from
            // LicenseApiResultLicenseActivationResponseSerializeHandler.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_licenseId, value.LicenseId);
            writer.WriteString(PropName_deviceId, value.DeviceId);
            writer.WriteString(PropName_leaseToken, value.LeaseToken);
            writer.WriteString(PropName_leaseExpiresAt, value.LeaseExpiresAt);
            writer.WriteString(PropName_graceEndsAt, value.GraceEndsAt);
            // The nullable date cannot use WriteString, which takes a non-null value. It is
            // written through the NullableDateTimeOffset type info instead, which emits null when
            // no value is present.
            writer.WritePropertyName(PropName_licenseExpiresAt);
            JsonSerializer.Serialize(writer, value.LicenseExpiresAt, NullableDateTimeOffset);
            writer.WriteBoolean(PropName_reusedDevice, value.ReusedDevice);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Position gives the index into the args array that the constructor creator reads. Name
        /// must match the JSON property of the same name so that the value read for it is routed to
        /// this parameter.
        /// </summary>
        private static JsonParameterInfoValues[] LicenseActivationResponseCtorParamInit() => [
            new()
            {
                Name = "LicenseId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "DeviceId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LeaseToken",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LeaseExpiresAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "GraceEndsAt",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "LicenseExpiresAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "ReusedDevice",
                ParameterType = typeof(bool),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            ];

        /// <summary>
        /// The type info is resolved through Options on first access and cached in the backing
        /// field. The ??= is not locked, so concurrent first reads may each resolve it, and the
        /// last assignment stays in the field.
        /// </summary>
        public JsonTypeInfo<LicenseApiResult<LicenseActivationResponse>> LicenseApiResultLicenseActivationResponse => _LicenseApiResultLicenseActivationResponse ??= (JsonTypeInfo<global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>>)Options.GetTypeInfo(typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>));

        private JsonTypeInfo<LicenseApiResult<LicenseActivationResponse>> Create_LicenseApiResultLicenseActivationResponse(JsonSerializerOptions options)
        {
            // A converter registered on the options at runtime takes precedence, and its type info
            // is used as is. Only without such a converter is object metadata built here from the
            // property and constructor tables below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>>(options, out JsonTypeInfo<LicenseApiResult<LicenseActivationResponse>> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>((global::PicSmaller.Models.LicenseActivationResponse?)args[0], (int)args[1], (string)args[2]!),
                    PropertyMetadataInitializer = _ => LicenseApiResultLicenseActivationResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = LicenseApiResultLicenseActivationResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, [typeof(global::PicSmaller.Models.LicenseActivationResponse), typeof(global::System.Int32), typeof(global::System.String)], null),
                    SerializeHandler = LicenseApiResultLicenseActivationResponseSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null value here means no per-type override, so number handling falls back to
                // the options.
                jsonTypeInfo.NumberHandling = null;
            }
            // The resolver is stamped on both paths, so the type info reports this context as its
            // source even when a runtime converter supplied it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The order of these entries matches the constructor parameters: Data, Code, Message.
        /// </summary>
        private static JsonPropertyInfo[] LicenseApiResultLicenseActivationResponsePropInit(JsonSerializerOptions options)
        {
            // There are three entries, one per wrapper property, and each must be assigned before
            // the return.
            var properties = new JsonPropertyInfo[3];
            // Data has no nullability flags set, which matches its constructor parameter being
            // nullable. A failed call can carry no payload.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::PicSmaller.Models.LicenseActivationResponse>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>)obj).Data,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>).GetProperty("Data", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::PicSmaller.Models.LicenseActivationResponse), System.Array.Empty<global::System.Type>(), null),
            });
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>)obj).Code,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>).GetProperty("Code", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32), System.Array.Empty<global::System.Type>(), null),
            });
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>),
                Converter = null,
                Getter = static obj => ((global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseActivationResponse>).GetProperty("Message", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.String), System.Array.Empty<global::System.Type>(), null),
            });
            // Message is marked non-nullable. When the options respect nullable annotations, a
            // reply whose message is null is rejected.
            var info2 = properties[2];
            info2.IsGetNullable = false;
            info2.IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// This writer nests the response by calling its handler directly rather than through the
        /// serializer. A null Data therefore comes out as "data": null, not as an omitted property.
        /// </summary>
        private void LicenseApiResultLicenseActivationResponseSerializeHandler(Utf8JsonWriter writer, LicenseApiResult<LicenseActivationResponse>? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The property name has to be written before the nested handler runs, because that
            // handler writes only a value: an object or null.
            writer.WritePropertyName(PropName_data);
            LicenseActivationResponseSerializeHandler(writer, value.Data);
            // Code is always written as a number, and zero is written as well, since no ignore
            // condition applies.
            writer.WriteNumber(PropName_code, value.Code);
            writer.WriteString(PropName_message, value.Message);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LicenseApiResultLicenseActivationResponseCtorParamInit() => [
            new()
            {
                // Data is the only nullable parameter of the wrapper. Code and Message are
                // required to be non-null when nullable annotations are respected.
                Name = "Data",
                ParameterType = typeof(global::PicSmaller.Models.LicenseActivationResponse),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Code",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            ];

        /// <summary>
        /// This property is cached the same way as the activation wrapper, resolving through
        /// Options on first access.
        /// </summary>
        public JsonTypeInfo<LicenseApiResult<LicenseStatusResponse>> LicenseApiResultLicenseStatusResponse => _LicenseApiResultLicenseStatusResponse ??= (JsonTypeInfo<global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseStatusResponse>>)Options.GetTypeInfo(typeof(global::PicSmaller.Models.LicenseApiResult<global::PicSmaller.Models.LicenseStatusResponse>));
    }
}

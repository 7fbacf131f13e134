using System;
using System.ComponentModel;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using PicSmaller.Models;

namespace PicSmaller.Serialization
{
    internal sealed partial class PicSmallerJsonContext : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<LicenseApiResult<LicenseStatusResponse>> Create_LicenseApiResultLicenseStatusResponse(JsonSerializerOptions options)
        {
            // A converter registered on the options for this type takes priority, and then none of
            // the metadata below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LicenseApiResult<LicenseStatusResponse>>(options, out JsonTypeInfo<LicenseApiResult<LicenseStatusResponse>> jsonTypeInfo))
            {
                JsonObjectInfoValues<LicenseApiResult<LicenseStatusResponse>> objectInfo = new JsonObjectInfoValues<LicenseApiResult<LicenseStatusResponse>>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new LicenseApiResult<LicenseStatusResponse>((global::PicSmaller.Models.LicenseStatusResponse?)args[0], (int)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => LicenseApiResultLicenseStatusResponsePropInit(options),
                    ConstructorParameterMetadataInitializer = LicenseApiResultLicenseStatusResponseCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LicenseApiResult<LicenseStatusResponse>).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new[] { typeof(global::PicSmaller.Models.LicenseStatusResponse), typeof(int), typeof(string) }, modifiers: null),
                    SerializeHandler = LicenseApiResultLicenseStatusResponseSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LicenseApiResult<LicenseStatusResponse>>(options, objectInfo);
                // Null means the type has no number handling of its own and inherits the setting
                // from the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // This is set on both branches, so even a type info built by a custom converter
            // reports this context as its source.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LicenseApiResultLicenseStatusResponsePropInit(JsonSerializerOptions options)
        {
            // The array size must equal the number of properties filled in below. A slot left
            // unfilled stays null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            JsonPropertyInfoValues<global::PicSmaller.Models.LicenseStatusResponse?> info0 = new JsonPropertyInfoValues<global::PicSmaller.Models.LicenseStatusResponse?>
            {
                // Every setter here throws because the values are only assigned through the
                // constructor. Changing a property to settable would need a real setter here.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseApiResult<LicenseStatusResponse>),
                Converter = null,
                Getter = static obj => ((LicenseApiResult<LicenseStatusResponse>)obj).Data,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Data",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseApiResult<LicenseStatusResponse>).GetProperty("Data", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::PicSmaller.Models.LicenseStatusResponse), types: Array.Empty<Type>(), modifiers: null),
            };
            // Data has no nullability override, so a null Data is accepted in both directions.
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            JsonPropertyInfoValues<int> info1 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseApiResult<LicenseStatusResponse>),
                Converter = null,
                Getter = static obj => ((LicenseApiResult<LicenseStatusResponse>)obj).Code,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Code",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseApiResult<LicenseStatusResponse>).GetProperty("Code", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(int), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseApiResult<LicenseStatusResponse>),
                Converter = null,
                Getter = static obj => ((LicenseApiResult<LicenseStatusResponse>)obj).Message,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Message",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseApiResult<LicenseStatusResponse>).GetProperty("Message", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Message is marked non-nullable. When the options respect nullable annotations, a
            // null Message throws on read and on write. Otherwise it passes through as null.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        /// <summary>
        /// This handler writes properties in a fixed order (data, code, message). It writes only
        /// these three, whatever else the options would add.
        /// </summary>
        private void LicenseApiResultLicenseStatusResponseSerializeHandler(Utf8JsonWriter writer, LicenseApiResult<LicenseStatusResponse> value)
        {
            if (value == null)
            {
                // A null result is written as a JSON null literal, not as an empty object.
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_data);
            // The nested value is written by its own handler, so its layout follows that handler
            // and not the options.
            LicenseStatusResponseSerializeHandler(writer, value.Data);

            writer.WriteNumber(PropName_code, value.Code);
            // If Message is null at runtime, WriteString writes a JSON null rather than throwing.
            writer.WriteString(PropName_message, value.Message);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameters are matched to JSON properties by these names. Case sensitivity
        /// follows the options.
        /// </summary>
        private static JsonParameterInfoValues[] LicenseApiResultLicenseStatusResponseCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Data is the only parameter marked nullable. A reply with data: null still
                // constructs the result.
                Name = "Data",
                ParameterType = typeof(LicenseStatusResponse),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Code",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Message",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        /// <summary>
        /// The type info is fetched from the options on first use and then reused. Concurrent first
        /// calls may each fetch it, and the last assignment wins.
        /// </summary>
        public JsonTypeInfo<LicenseDeviceProofRequest> LicenseDeviceProofRequest
        {
            get => _LicenseDeviceProofRequest ?? (_LicenseDeviceProofRequest = (JsonTypeInfo<LicenseDeviceProofRequest>)Options.GetTypeInfo(typeof(LicenseDeviceProofRequest)));
        }

        private JsonTypeInfo<LicenseDeviceProofRequest> Create_LicenseDeviceProofRequest(JsonSerializerOptions options)
        {
            // This has the same converter precedence as the status reply: a registered converter
            // replaces the constructor-based metadata.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LicenseDeviceProofRequest>(options, out JsonTypeInfo<LicenseDeviceProofRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<LicenseDeviceProofRequest> objectInfo = new JsonObjectInfoValues<LicenseDeviceProofRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new LicenseDeviceProofRequest((string)args[0], (global::System.Guid)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => LicenseDeviceProofRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LicenseDeviceProofRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LicenseDeviceProofRequest).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new[] { typeof(string), typeof(global::System.Guid), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = LicenseDeviceProofRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LicenseDeviceProofRequest>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] LicenseDeviceProofRequestPropInit(JsonSerializerOptions options)
        {
            // There are four properties, one per constructor parameter. The count must stay in
            // step with the parameter list.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];
            JsonPropertyInfoValues<string> info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseDeviceProofRequest),
                Converter = null,
                Getter = static obj => ((LicenseDeviceProofRequest)obj).LeaseToken,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "LeaseToken",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseDeviceProofRequest).GetProperty("LeaseToken", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
            // LeaseToken is non-nullable. A null value fails only when the options enforce
            // nullable annotations.
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            JsonPropertyInfoValues<global::System.Guid> info1 = new JsonPropertyInfoValues<global::System.Guid>
            {
                // RequestId is a value type, so no nullability flags are set. A missing value on
                // read yields an empty Guid unless the options require constructor parameters.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseDeviceProofRequest),
                Converter = null,
                Getter = static obj => ((LicenseDeviceProofRequest)obj).RequestId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RequestId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseDeviceProofRequest).GetProperty("RequestId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(global::System.Guid), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
            JsonPropertyInfoValues<string> info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseDeviceProofRequest),
                Converter = null,
                Getter = static obj => ((LicenseDeviceProofRequest)obj).Timestamp,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Timestamp",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseDeviceProofRequest).GetProperty("Timestamp", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
            // Timestamp stays a string in both directions. No date parsing or formatting happens
            // here, so its text is sent exactly as stored.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            JsonPropertyInfoValues<string> info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(LicenseDeviceProofRequest),
                Converter = null,
                Getter = static obj => ((LicenseDeviceProofRequest)obj).Signature,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Signature",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(LicenseDeviceProofRequest).GetProperty("Signature", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, returnType: typeof(string), types: Array.Empty<Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
            // Signature is non-nullable under the same rule as LeaseToken.
            properties[3].IsGetNullable = false;
            properties[3].IsSetNullable = false;
            return properties;
        }

        private void LicenseDeviceProofRequestSerializeHandler(Utf8JsonWriter writer, LicenseDeviceProofRequest value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // Field order in the output is fixed as leaseToken, requestId, timestamp, signature.
            // Anything that hashes or compares the serialized text depends on this order.
            writer.WriteString(PropName_leaseToken, value.LeaseToken);
            // The Guid is written as a 36-character hyphenated string in the 8-4-4-4-12 layout,
            // not as a number or bytes.
            writer.WriteString(PropName_requestId, value.RequestId);
            writer.WriteString(PropName_timestamp, value.Timestamp);
            // A null string here is written as JSON null, not as an empty string.
            writer.WriteString(PropName_signature, value.Signature);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] LicenseDeviceProofRequestCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Parameter names must match the property names for constructor binding. Renaming
                // one without the other leaves that argument at its default.
                Name = "LeaseToken",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "RequestId",
                ParameterType = typeof(global::System.Guid),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Timestamp",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new JsonParameterInfoValues
            {
                Name = "Signature",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };
        /// <summary>
        /// This is cached the same way as LicenseDeviceProofRequest, with the same benign race on
        /// first access.
        /// </summary>
        public JsonTypeInfo<LicenseDeviceRecoveryRequest> LicenseDeviceRecoveryRequest
        {
            get => _LicenseDeviceRecoveryRequest ?? (_LicenseDeviceRecoveryRequest = (JsonTypeInfo<LicenseDeviceRecoveryRequest>)Options.GetTypeInfo(typeof(LicenseDeviceRecoveryRequest)));
        }

        private JsonTypeInfo<LicenseDeviceRecoveryRequest> Create_LicenseDeviceRecoveryRequest(JsonSerializerOptions options)
        {
            // A custom converter for the recovery request bypasses the constructor metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<LicenseDeviceRecoveryRequest>(options, out JsonTypeInfo<LicenseDeviceRecoveryRequest> jsonTypeInfo))
            {
                JsonObjectInfoValues<LicenseDeviceRecoveryRequest> objectInfo = new JsonObjectInfoValues<LicenseDeviceRecoveryRequest>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new LicenseDeviceRecoveryRequest((string)args[0], (global::System.Guid)args[1], (string)args[2], (string)args[3]),
                    PropertyMetadataInitializer = _ => LicenseDeviceRecoveryRequestPropInit(options),
                    ConstructorParameterMetadataInitializer = LicenseDeviceRecoveryRequestCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(LicenseDeviceRecoveryRequest).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, new[] { typeof(string), typeof(global::System.Guid), typeof(string), typeof(string) }, modifiers: null),
                    SerializeHandler = LicenseDeviceRecoveryRequestSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<LicenseDeviceRecoveryRequest>(options, objectInfo);
                // The recovery request inherits number handling from the options, like the other
                // types.
                jsonTypeInfo.NumberHandling = null;
            }

            // The originating resolver is assigned after either branch, so lookups made through
            // this info resolve back to this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}

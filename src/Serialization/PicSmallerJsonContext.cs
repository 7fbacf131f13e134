using System.Collections.Generic;
using System.Text.Json.Serialization;
using PicSmaller.Models;

namespace PicSmaller.Serialization;

[JsonSourceGenerationOptions(
    WriteIndented = true,
    PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase,
    PropertyNameCaseInsensitive = true
)]
[JsonSerializable(typeof(AppSettings))]
[JsonSerializable(typeof(Dictionary<string, string>), TypeInfoPropertyName = "Translations")]
[JsonSerializable(typeof(LicenseActivationRequest))]
[JsonSerializable(typeof(TrialStartRequest))]
[JsonSerializable(typeof(LicenseActivationResponse))]
[JsonSerializable(typeof(LicenseDeviceProofRequest))]
[JsonSerializable(typeof(LicenseDeviceRecoveryRequest))]
[JsonSerializable(typeof(LicenseApiResult<LicenseActivationResponse>))]
[JsonSerializable(typeof(LicenseStatusResponse))]
[JsonSerializable(typeof(LicenseApiResult<LicenseStatusResponse>))]
[JsonSerializable(typeof(SoftwareUpdateApiResult))]
[JsonSerializable(typeof(SoftwareUpdateManifestPayload))]
internal sealed partial class PicSmallerJsonContext : JsonSerializerContext;

/*
 * Positional records that carry data for license activation, trial start, device proof and device
 * recovery; they hold values only and compare by value.
 */
using System;

namespace PicSmaller.Models;

public sealed record LicenseActivationRequest(
    string LicenseCode,
    string DevicePublicKeyPem,
    string InstallationId,
    string MachineId,
    string HardwareId,
    string DisplayName,
    string Platform,
    string AppVersion);

public sealed record TrialStartRequest(
    string DevicePublicKeyPem,
    string InstallationId,
    string MachineId,
    string HardwareId,
    string DisplayName,
    string Platform,
    string AppVersion);

/// <summary>
/// LicenseExpiresAt is nullable, so a response may carry no license end date, while lease and grace
/// times are non-nullable.
/// </summary>
public sealed record LicenseActivationResponse(
    string LicenseId,
    string DeviceId,
    string LeaseToken,
    DateTimeOffset LeaseExpiresAt,
    DateTimeOffset GraceEndsAt,
    DateTimeOffset? LicenseExpiresAt,
    bool ReusedDevice);

public sealed record LicenseDeviceProofRequest(
    string LeaseToken,
    Guid RequestId,
    string Timestamp,
    string Signature);

/// <summary>
/// Unlike the proof request, recovery names the device by its public key instead of a lease token.
/// </summary>
public sealed record LicenseDeviceRecoveryRequest(
    string DevicePublicKeyPem,
    Guid RequestId,
    string Timestamp,
    string Signature);

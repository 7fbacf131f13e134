using System;

namespace PicSmaller.Models;

/// <summary>
/// The licence service's reply: Data is present on success, otherwise Code and Message say why.
/// </summary>
public sealed record LicenseApiResult<T>(
    T? Data,
    int Code,
    string Message);

/// <summary>
/// ExpiresAt is null for a lifetime licence; Kind is exactly "trial" for a trial.
/// </summary>
public sealed record LicenseStatusResponse(
    string Kind,
    string? TrialId,
    DateTimeOffset ActivatedAt,
    DateTimeOffset? ExpiresAt,
    DateTimeOffset ServerTime,
    LicenseStatusDevice[] Devices);

public sealed record LicenseStatusDevice(
    string DisplayName,
    string Platform,
    string AppVersion,
    string Status,
    bool Current);

/// <summary>
/// Thrown when the licence service answers with an error code.
/// </summary>
public sealed class LicenseApiException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}

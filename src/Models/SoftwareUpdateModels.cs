using System.Collections.Generic;

namespace PicSmaller.Models;

/// <summary>
/// The update service's reply: Data carries the signed manifest on success.
/// </summary>
public sealed record SoftwareUpdateApiResult(
    SignedSoftwareUpdateEnvelope? Data,
    int Code,
    string Message);

/// <summary>
/// The signed manifest text; Assets are keyed by platform, such as "linux-x64".
/// </summary>
public sealed record SoftwareUpdateManifestPayload(
    string Version,
    string ReleaseNotes,
    string PublishedAt,
    Dictionary<string, SoftwareUpdateAsset> Assets);

public sealed record SoftwareUpdateAsset(
    string Url,
    string Sha256);

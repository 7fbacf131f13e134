namespace PicSmaller.Models;

/// <summary>
/// 已签名软件更新信封：ManifestPayload 为清单 JSON 文本，ManifestSignature 为其签名。
/// </summary>
public sealed record SignedSoftwareUpdateEnvelope(
    string ManifestPayload,
    string ManifestSignature,
    string PublishedAt);

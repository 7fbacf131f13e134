namespace PicSmaller.Models;

/// <summary>软件更新信息。</summary>
/// <param name="Version">版本字符串，如 "0.1.0"。</param>
/// <param name="ReleaseNotes">发布说明。</param>
/// <param name="PublishedAt">发布时间。</param>
/// <param name="DownloadUrl">软件包下载地址。</param>
/// <param name="Sha256">软件包 SHA-256（可空）。</param>
public sealed record SoftwareUpdateInfo(
    string Version,
    string ReleaseNotes,
    string PublishedAt,
    string DownloadUrl,
    string? Sha256);

/// <summary>发布说明段落（标题或列表项），供 UI 渲染视觉层次。</summary>
/// <param name="Text">段落文字。</param>
/// <param name="IsHeading">是否为标题段落。</param>
/// <param name="IsBullet">是否为列表项。</param>
public sealed record ReleaseNoteBlock(string Text, bool IsHeading, bool IsBullet);

/// <summary>Update download progress; a null total means the size is unknown.</summary>
public sealed record SoftwareUpdateProgress(long DownloadedBytes, long? TotalBytes)
{
    /// <summary>Downloaded share of the total (0-100); 0 while the total is unknown or zero.</summary>
    public double Percentage => TotalBytes > 0 ? (DownloadedBytes * 100.0 / TotalBytes.Value) : 0;
}

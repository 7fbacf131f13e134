using System;

namespace PicSmaller.Models;

/// <summary>
/// 单个模型文件的清单定义（功能、文件名、目录、体积、校验和、下载地址）。
/// </summary>
/// <param name="Feature">所属功能。</param>
/// <param name="FileName">文件名（不含目录）。</param>
/// <param name="RelativeDirectory">相对模型根目录的子目录（如 upscale、denoise）。</param>
/// <param name="Size">文件大小（字节）。</param>
/// <param name="Sha256">十六进制 SHA-256。</param>
/// <param name="DownloadUri">下载地址。</param>
public sealed record ModelAssetDefinition(
    ModelFeature Feature,
    string FileName,
    string RelativeDirectory,
    long Size,
    string Sha256,
    Uri DownloadUri);

/// <summary>模型下载进度快照（字节级汇总 + 当前文件上下文）。</summary>
public sealed record ModelDownloadProgress(
    string FileName,
    long DownloadedBytes,
    long TotalBytes,
    int CompletedFileCount,
    int CurrentFileNumber,
    int TotalFileCount)
{
    /// <summary>当前整体下载百分比（0-100）。</summary>
    public double Percentage => TotalBytes > 0 ? (DownloadedBytes * 100.0 / TotalBytes) : 0;
}

/// <summary>功能模型缺失时由服务层抛出的异常。</summary>
public sealed class ModelAssetsMissingException : System.InvalidOperationException
{
    /// <summary>抛出异常的缺失功能类型。</summary>
    public ModelFeature Feature { get; }

    public ModelAssetsMissingException(ModelFeature feature)
        : base($"The {feature} model files are missing.")
    {
        Feature = feature;
    }
}

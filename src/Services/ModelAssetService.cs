using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using PicSmaller.Models;

namespace PicSmaller.Services;

/// <summary>
/// Finds, downloads and verifies the ONNX model files of the AI features. The definitions come
/// from Resources/Models/models.json next to the program; the files live under the per-user data
/// folder as &lt;root&gt;/&lt;RelativeDirectory&gt;/&lt;FileName&gt;.
/// </summary>
public sealed class ModelAssetService : IDisposable
{
    private const string ApplicationFolderName = "PicSmaller";
    private const string ModelsFolderName = "Models";
    /// <summary>
    /// Replaces the data file's download address, e.g. http://127.0.0.1:8765/ for a server on this
    /// machine.
    /// </summary>
    private const string DownloadAddressVariable = "PICSMALLER_MODELS_URL";
    private const string PartialFileExtension = ".partial";
    private const int DownloadBufferSize = 81920;

    private readonly string _modelsRootPath;
    private readonly HttpClient _httpClient;
    private readonly bool _ownsHttpClient;
    private readonly IReadOnlyList<ModelAsset> _assets;
    // One download at a time, so two dialogs never append to the same partial file.
    private readonly SemaphoreSlim _downloadGate = new(1, 1);

    public ModelAssetService(
        string? modelsRootPath = null,
        string? downloadAddress = null,
        HttpClient? httpClient = null)
    {
        _modelsRootPath = modelsRootPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            ApplicationFolderName,
            ModelsFolderName);
        _httpClient = httpClient ?? new HttpClient();
        // Only a client created here is disposed by this instance.
        _ownsHttpClient = httpClient is null;
        _assets = LoadAssets(downloadAddress ?? Environment.GetEnvironmentVariable(DownloadAddressVariable));
    }

    /// <summary>
    /// With a quality mode, every file of that mode must be installed. With none, any complete
    /// set of the feature is enough.
    /// </summary>
    public bool AreAvailable(ModelFeature feature, string? qualityMode)
    {
        if (!string.IsNullOrWhiteSpace(qualityMode))
        {
            return GetRequiredAssets(feature, qualityMode).All(IsInstalled);
        }

        var qualityModes = _assets
            .Where(asset => asset.Definition.Feature == feature && asset.QualityMode is not null)
            .Select(asset => asset.QualityMode)
            .Distinct()
            .ToList();
        return qualityModes.Count == 0
            ? GetRequiredAssets(feature).All(IsInstalled)
            : qualityModes.Any(mode => GetRequiredAssets(feature, mode).All(IsInstalled));
    }

    /// <summary>
    /// The files a feature needs in a quality mode; files without a mode are needed in every
    /// mode. A null or blank mode gives every file of the feature.
    /// </summary>
    public IReadOnlyList<ModelAssetDefinition> GetRequiredAssets(ModelFeature feature, string? qualityMode = null)
    {
        return _assets
            .Where(asset => asset.Definition.Feature == feature &&
                (string.IsNullOrWhiteSpace(qualityMode) || asset.QualityMode is null ||
                 string.Equals(asset.QualityMode, qualityMode, StringComparison.Ordinal)))
            .Select(asset => asset.Definition)
            .ToList();
    }

    public void EnsureAvailable(ModelFeature feature, string? qualityMode = null)
    {
        if (!GetRequiredAssets(feature, qualityMode).All(IsInstalled))
        {
            throw new ModelAssetsMissingException(feature);
        }
    }

    public string GetAssetPath(ModelAssetDefinition asset)
    {
        return Path.Combine(_modelsRootPath, asset.RelativeDirectory, asset.FileName);
    }

    /// <summary>
    /// Called from exception filters when a model fails to load, so it never throws. A file whose
    /// size or SHA-256 does not match is deleted and true is returned; an intact file gives false.
    /// </summary>
    public bool TryInvalidateCorruptedAsset(ModelAssetDefinition asset)
    {
        try
        {
            var path = GetAssetPath(asset);
            if (!File.Exists(path))
            {
                return true;
            }

            if (IsIntact(path, asset))
            {
                return false;
            }

            File.Delete(path);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// The saved state: installed files count in full, a partial file by its length, so a paused
    /// download reopens where it stopped.
    /// </summary>
    public ModelDownloadProgress GetDownloadProgress(ModelFeature feature, string? qualityMode)
    {
        var assets = GetRequiredAssets(feature, qualityMode);
        long downloadedBytes = 0;
        var completedFileCount = 0;
        var currentFileName = string.Empty;
        foreach (var asset in assets)
        {
            if (IsInstalled(asset))
            {
                downloadedBytes += asset.Size;
                completedFileCount++;
                continue;
            }

            var partialFile = new FileInfo(GetAssetPath(asset) + PartialFileExtension);
            downloadedBytes += partialFile.Exists ? Math.Min(partialFile.Length, asset.Size) : 0;
            if (currentFileName.Length == 0)
            {
                currentFileName = asset.FileName;
            }
        }

        return new ModelDownloadProgress(
            currentFileName,
            downloadedBytes,
            assets.Sum(asset => asset.Size),
            completedFileCount,
            Math.Min(completedFileCount + 1, assets.Count),
            assets.Count);
    }

    /// <summary>
    /// Downloads the missing files one by one, resuming a partial file with an HTTP range request.
    /// Cancelling leaves the partial file for the next call. A file whose size or SHA-256 does not
    /// match is deleted and reported with an InvalidDataException.
    /// </summary>
    public async Task DownloadAsync(
        ModelFeature feature,
        string? qualityMode,
        IProgress<ModelDownloadProgress>? progress,
        CancellationToken cancellationToken)
    {
        var assets = GetRequiredAssets(feature, qualityMode);
        var totalBytes = assets.Sum(asset => asset.Size);
        await _downloadGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            long completedBytes = 0;
            for (var index = 0; index < assets.Count; index++)
            {
                var asset = assets[index];
                var fileNumber = index + 1;
                var bytesBefore = completedBytes;
                if (!IsInstalled(asset))
                {
                    await DownloadAssetAsync(
                        asset,
                        downloaded => progress?.Report(new ModelDownloadProgress(
                            asset.FileName, bytesBefore + downloaded, totalBytes, fileNumber - 1, fileNumber, assets.Count)),
                        cancellationToken).ConfigureAwait(false);
                }

                completedBytes += asset.Size;
                progress?.Report(new ModelDownloadProgress(
                    asset.FileName, completedBytes, totalBytes, fileNumber, fileNumber, assets.Count));
            }
        }
        finally
        {
            _downloadGate.Release();
        }
    }

    public void Dispose()
    {
        _downloadGate.Dispose();
        if (_ownsHttpClient)
        {
            _httpClient.Dispose();
        }
    }

    private async Task DownloadAssetAsync(
        ModelAssetDefinition asset,
        Action<long> reportDownloaded,
        CancellationToken cancellationToken)
    {
        var path = GetAssetPath(asset);
        var partialPath = path + PartialFileExtension;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var resumeFrom = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;
        if (resumeFrom > asset.Size)
        {
            resumeFrom = 0;
        }

        if (resumeFrom < asset.Size)
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, asset.DownloadUri);
            if (resumeFrom > 0)
            {
                request.Headers.Range = new RangeHeaderValue(resumeFrom, null);
            }

            using var response = await _httpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file, so the partial file starts over.
            if (response.StatusCode != HttpStatusCode.PartialContent)
            {
                resumeFrom = 0;
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(
                partialPath, resumeFrom > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[DownloadBufferSize];
            var downloaded = resumeFrom;
            reportDownloaded(downloaded);
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                downloaded += read;
                reportDownloaded(Math.Min(downloaded, asset.Size));
            }
        }

        if (!IsIntact(partialPath, asset))
        {
            File.Delete(partialPath);
            throw new InvalidDataException(
                $"The downloaded model file {asset.FileName} does not match its size or SHA-256 checksum.");
        }

        File.Move(partialPath, path, true);
    }

    /// <summary>
    /// Presence is judged by the size alone; the SHA-256 is checked after each download and again
    /// when a model fails to load.
    /// </summary>
    private bool IsInstalled(ModelAssetDefinition asset)
    {
        var file = new FileInfo(GetAssetPath(asset));
        return file.Exists && file.Length == asset.Size;
    }

    private static bool IsIntact(string path, ModelAssetDefinition asset)
    {
        using var stream = File.OpenRead(path);
        return stream.Length == asset.Size &&
            string.Equals(Convert.ToHexString(SHA256.HashData(stream)), asset.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Each download address is &lt;address&gt;/&lt;RelativeDirectory&gt;/&lt;FileName&gt;, where the address
    /// is the data file's unless one is given.
    /// </summary>
    private static IReadOnlyList<ModelAsset> LoadAssets(string? downloadAddress)
    {
        var definitionsPath = Path.Combine(AppContext.BaseDirectory, "Resources", "Models", "models.json");
        using var document = JsonDocument.Parse(File.ReadAllText(definitionsPath));
        var root = document.RootElement;
        var address = (string.IsNullOrWhiteSpace(downloadAddress)
            ? root.GetProperty("downloadAddress").GetString()!
            : downloadAddress).TrimEnd('/');
        return root.GetProperty("assets").EnumerateArray()
            .Select(entry =>
            {
                var relativeDirectory = entry.GetProperty("relativeDirectory").GetString()!;
                var fileName = entry.GetProperty("fileName").GetString()!;
                return new ModelAsset(
                    new ModelAssetDefinition(
                        Enum.Parse<ModelFeature>(entry.GetProperty("feature").GetString()!),
                        fileName,
                        relativeDirectory,
                        entry.GetProperty("size").GetInt64(),
                        entry.GetProperty("sha256").GetString()!,
                        new Uri($"{address}/{relativeDirectory}/{fileName}")),
                    entry.GetProperty("qualityMode").GetString());
            })
            .ToList();
    }

    /// <summary>
    /// A null quality mode marks a file every mode of the feature needs.
    /// </summary>
    private sealed record ModelAsset(ModelAssetDefinition Definition, string? QualityMode);
}

using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PicSmaller.Models;
using PicSmaller.Serialization;

namespace PicSmaller.Services;

/// <summary>
/// Asks the build's server for the latest signed manifest, offers this platform's installer when
/// it is newer than the running version, and downloads it with resume and a SHA-256 check.
/// </summary>
public sealed class SoftwareUpdateService
{
    private const string LatestManifestPath = "app/v1/software-updates/latest";
    private const string PartialFileExtension = ".partial";

    private readonly Uri _apiBaseAddress;
    private readonly IReadOnlyDictionary<string, string> _trustedPublicKeys;
    private readonly HttpClient _httpClient;
    private readonly string _downloadDirectory;

    /// <summary>
    /// The trusted keys map a key id to a PEM public key; the manifest names no key id, so a
    /// signature from any of them is accepted.
    /// </summary>
    public SoftwareUpdateService(
        Uri apiBaseAddress,
        IReadOnlyDictionary<string, string> trustedPublicKeys,
        HttpClient? httpClient = null,
        string? downloadDirectory = null)
    {
        // Relative paths replace the last segment of a base address without a trailing slash.
        _apiBaseAddress = apiBaseAddress.AbsoluteUri.EndsWith('/') ? apiBaseAddress : new Uri(apiBaseAddress.AbsoluteUri + "/");
        _trustedPublicKeys = trustedPublicKeys;
        _httpClient = httpClient ?? new HttpClient();
        _downloadDirectory = downloadDirectory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PicSmaller",
            "Updates");
    }

    /// <summary>
    /// Uses the server and keys of the license build configuration; a build without that metadata
    /// gets null, so no update check is made.
    /// </summary>
    public static SoftwareUpdateService? CreateDefault()
    {
        var configuration = LicenseBuildConfiguration.Load();
        return configuration is null
            ? null
            : new SoftwareUpdateService(configuration.ApiBaseAddress, configuration.TrustedPublicKeys);
    }

    public static string CurrentVersion => ApplicationBuildInfo.Current.Version;

    /// <summary>The manifest's asset key for this process, such as "windows-x64" or "macos-arm64".</summary>
    public static string PlatformKey =>
        (OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux")
        + "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

    /// <summary>
    /// Returns null when the server offers nothing, the manifest signature does not verify, there
    /// is no asset for this platform, or the version is not newer. HTTP errors throw
    /// HttpRequestException.
    /// </summary>
    public async Task<SoftwareUpdateInfo?> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        using var response = await _httpClient.GetAsync(
            new Uri(_apiBaseAddress, LatestManifestPath),
            cancellationToken).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync(
            PicSmallerJsonContext.Default.SoftwareUpdateApiResult,
            cancellationToken).ConfigureAwait(false);
        if (result is not { Code: 0, Data: { } envelope } || !IsTrustedSignature(envelope))
            return null;

        // Only the verified text is parsed; nothing outside ManifestPayload is trusted.
        var manifest = JsonSerializer.Deserialize(
            envelope.ManifestPayload,
            PicSmallerJsonContext.Default.SoftwareUpdateManifestPayload);
        if (manifest?.Assets is null || !manifest.Assets.TryGetValue(PlatformKey, out var asset)
            || !Version.TryParse(manifest.Version, out var version)
            || version <= Version.Parse(CurrentVersion))
        {
            return null;
        }

        return new SoftwareUpdateInfo(
            manifest.Version,
            manifest.ReleaseNotes,
            manifest.PublishedAt,
            new Uri(_apiBaseAddress, asset.Url).AbsoluteUri,
            asset.Sha256);
    }

    /// <summary>
    /// A finished download was verified before it got its final name, so an existing file is ready
    /// to install.
    /// </summary>
    public string? GetDownloadedInstallerPath(SoftwareUpdateInfo update)
    {
        var installerPath = GetInstallerPath(update);
        return File.Exists(installerPath) ? installerPath : null;
    }

    /// <summary>
    /// The bytes of an interrupted download; the total is unknown until the server answers again.
    /// </summary>
    public SoftwareUpdateProgress? GetSavedProgress(SoftwareUpdateInfo update)
    {
        var partialFile = new FileInfo(GetInstallerPath(update) + PartialFileExtension);
        return partialFile.Exists ? new SoftwareUpdateProgress(partialFile.Length, null) : null;
    }

    /// <summary>
    /// Continues a partial file with a Range request and returns the installer path. A file whose
    /// SHA-256 differs from the manifest is deleted and InvalidDataException is thrown.
    /// </summary>
    public async Task<string> DownloadAsync(
        SoftwareUpdateInfo update,
        IProgress<SoftwareUpdateProgress> progress,
        CancellationToken cancellationToken)
    {
        var installerPath = GetInstallerPath(update);
        var partialPath = installerPath + PartialFileExtension;
        Directory.CreateDirectory(_downloadDirectory);
        var downloadedBytes = File.Exists(partialPath) ? new FileInfo(partialPath).Length : 0;

        using var request = new HttpRequestMessage(HttpMethod.Get, update.DownloadUrl);
        if (downloadedBytes > 0)
            request.Headers.Range = new RangeHeaderValue(downloadedBytes, null);
        using var response = await _httpClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);

        // 416 means the partial file already holds every byte, so it goes straight to the check.
        if (downloadedBytes == 0 || response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable)
        {
            response.EnsureSuccessStatusCode();
            // A server that ignores the range sends the whole file, which then replaces the part.
            if (response.StatusCode != HttpStatusCode.PartialContent)
                downloadedBytes = 0;
            var totalBytes = downloadedBytes + response.Content.Headers.ContentLength;

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(
                partialPath,
                downloadedBytes > 0 ? FileMode.Append : FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                81920,
                useAsync: true);
            var buffer = new byte[81920];
            int read;
            progress.Report(new SoftwareUpdateProgress(downloadedBytes, totalBytes));
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                downloadedBytes += read;
                progress.Report(new SoftwareUpdateProgress(downloadedBytes, totalBytes));
            }
        }

        byte[] hash;
        await using (var downloaded = File.OpenRead(partialPath))
        {
            hash = await SHA256.HashDataAsync(downloaded, cancellationToken).ConfigureAwait(false);
        }

        if (!string.Equals(Convert.ToHexString(hash), update.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(partialPath);
            throw new InvalidDataException("The downloaded update does not match its SHA-256 checksum.");
        }

        File.Move(partialPath, installerPath, overwrite: true);
        return installerPath;
    }

    /// <summary>
    /// Opens the installer: through /usr/bin/open on macOS, through the shell elsewhere. A missing
    /// file throws FileNotFoundException; a start failure throws Win32Exception or
    /// InvalidOperationException.
    /// </summary>
    public void LaunchInstaller(string installerPath)
    {
        if (!File.Exists(installerPath))
            throw new FileNotFoundException("The downloaded update is missing.", installerPath);

        var startInfo = OperatingSystem.IsMacOS()
            ? new ProcessStartInfo("/usr/bin/open") { ArgumentList = { installerPath } }
            : new ProcessStartInfo(installerPath) { UseShellExecute = true };
        using var process = Process.Start(startInfo);
    }

    /// <summary>
    /// ECDSA P-256 with SHA-256 over the UTF-8 bytes of the manifest text, signature in base64, as
    /// for the license service.
    /// </summary>
    private bool IsTrustedSignature(SignedSoftwareUpdateEnvelope envelope)
    {
        var signature = new byte[envelope.ManifestSignature.Length];
        if (!Convert.TryFromBase64String(envelope.ManifestSignature, signature, out var signatureLength))
            return false;

        var payload = Encoding.UTF8.GetBytes(envelope.ManifestPayload);
        foreach (var publicKeyPem in _trustedPublicKeys.Values)
        {
            using var publicKey = ECDsa.Create();
            publicKey.ImportFromPem(publicKeyPem);
            if (publicKey.VerifyData(payload, signature.AsSpan(0, signatureLength), HashAlgorithmName.SHA256))
                return true;
        }

        return false;
    }

    /// <summary>The installer keeps the file name of its download address.</summary>
    private string GetInstallerPath(SoftwareUpdateInfo update)
    {
        return Path.Combine(_downloadDirectory, Path.GetFileName(new Uri(update.DownloadUrl).LocalPath));
    }
}

/*
 * Runs the update service against a local stub server that signs its manifest with a freshly made
 * P-256 key, checking that updates are offered, resumed, refused and verified. The service trusts
 * that key's public half under the name update-test and downloads into the per-test folder, so a
 * failed download can be checked by that folder being empty. The 2 MiB random installer has to
 * arrive in more than one piece for the resume test to see a partial file.
 */
using System.Security.Cryptography;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.Stubs;

namespace PicSmaller.Tests;

/// <summary>
/// The manifest is signed with a key pair made here for the update tests alone; its public key goes
/// to the update service only.
/// </summary>
public sealed class SoftwareUpdateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-update-tests-").FullName;
    private readonly ECDsa _updateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly StubUpdateServer _server;
    private readonly SoftwareUpdateService _service;

    public SoftwareUpdateTests()
    {
        _server = new StubUpdateServer(_updateKey, SoftwareUpdateService.PlatformKey)
        {
            Version = "9.1.0",
            Installer = RandomNumberGenerator.GetBytes(2 * 1024 * 1024)
        };
        _service = new SoftwareUpdateService(
            _server.BaseAddress,
            new Dictionary<string, string> { ["update-test"] = _updateKey.ExportSubjectPublicKeyInfoPem() },
            downloadDirectory: _folder);
    }

    public void Dispose()
    {
        _server.Dispose();
        _updateKey.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task NewerSignedUpdate_IsOffered_AndItsDownloadResumesAfterACancel()
    {
        var update = await _service.CheckForUpdateAsync(TestContext.Current.CancellationToken);
        Assert.NotNull(update);
        Assert.Equal("9.1.0", update.Version);
        Assert.StartsWith("## What's new", update.ReleaseNotes);

        // The first download is cancelled after its first chunk and leaves a partial file.
        using var cancellation = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _service.DownloadAsync(
            update,
            new SynchronousProgress(value => { if (value.DownloadedBytes > 0) cancellation.Cancel(); }),
            cancellation.Token));
        var saved = _service.GetSavedProgress(update);
        Assert.NotNull(saved);
        // Part of the installer was kept: at least 1 byte and at most one byte less than its full
        // length.
        Assert.InRange(saved.DownloadedBytes, 1, _server.Installer.Length - 1);
        // A partial download has no installer path yet.
        Assert.Null(_service.GetDownloadedInstallerPath(update));

        var reported = new List<SoftwareUpdateProgress>();
        var path = await _service.DownloadAsync(update, new SynchronousProgress(reported.Add), TestContext.Current.CancellationToken);

        // The second request asked only for the rest of the file.
        Assert.Equal(new SoftwareUpdateProgress(saved.DownloadedBytes, _server.Installer.Length), reported[0]);
        // The last report reaches 100 percent; afterwards the file matches the server's bytes, its
        // path is known and the saved partial progress is gone.
        Assert.Equal(100, reported[^1].Percentage);
        Assert.Equal(_server.Installer, await File.ReadAllBytesAsync(path, TestContext.Current.CancellationToken));
        Assert.Equal(path, _service.GetDownloadedInstallerPath(update));
        Assert.Null(_service.GetSavedProgress(update));
    }

    [Fact]
    public async Task UpdateWithABadSignatureOrAnOlderVersion_OffersNothing_AndAnUnconfiguredBuildHasNoCheck()
    {
        // CreateDefault returns null here, so this build makes no update check.
        Assert.Null(SoftwareUpdateService.CreateDefault());

        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // This server signs with a key the service does not trust, so its manifest offers nothing.
        using (var forged = new StubUpdateServer(otherKey, SoftwareUpdateService.PlatformKey) { Version = "9.1.0" })
        {
            var service = new SoftwareUpdateService(
                forged.BaseAddress,
                new Dictionary<string, string> { ["update-test"] = _updateKey.ExportSubjectPublicKeyInfoPem() },
                downloadDirectory: _folder);
            Assert.Null(await service.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        }

        _server.Version = "0.9.0";
        // Only a strictly newer version is offered: both 0.9.0 and the running version give null.
        Assert.Null(await _service.CheckForUpdateAsync(TestContext.Current.CancellationToken));
        _server.Version = SoftwareUpdateService.CurrentVersion;
        Assert.Null(await _service.CheckForUpdateAsync(TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task DownloadNotMatchingTheSignedChecksum_IsDeletedAndThrowsInvalidData()
    {
        var update = await _service.CheckForUpdateAsync(TestContext.Current.CancellationToken);
        Assert.NotNull(update);
        // The file on the server changes after the manifest was signed.
        _server.Installer = RandomNumberGenerator.GetBytes(4096);

        // The downloaded bytes no longer match the signed checksum, so the call throws and the
        // download folder is left with no file at all.
        await Assert.ThrowsAsync<InvalidDataException>(() => _service.DownloadAsync(
            update,
            new SynchronousProgress(_ => { }),
            TestContext.Current.CancellationToken));
        Assert.Empty(Directory.EnumerateFiles(_folder));
    }

    /// <summary>
    /// Calls the action on the reporting thread, so the first test's cancel happens during the
    /// report itself rather than in a later posted callback.
    /// </summary>
    private sealed class SynchronousProgress(Action<SoftwareUpdateProgress> report) : IProgress<SoftwareUpdateProgress>
    {
        public void Report(SoftwareUpdateProgress value) => report(value);
    }
}

/*
 * Runs LicenseService without a real licence server: unconfigured, refused by a local
 * RefusingLicenseServer, and handed a lease token signed by a key that no configuration trusts.
 * Secrets are kept in MemorySecretStore, a dictionary behind ISecretStore. Each case must leave
 * the service in the Trial state with paid entitlements refused.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.Stubs;

namespace PicSmaller.Tests;

public class LicenseTests
{
    /// <summary>
    /// The entitlements a trial allows. The first test checks every LicenseEntitlement value
    /// against this list, so a new free entitlement must be added here.
    /// </summary>
    private static readonly LicenseEntitlement[] FreeEntitlements =
    [
        LicenseEntitlement.Compress, LicenseEntitlement.Resize, LicenseEntitlement.Crop,
        LicenseEntitlement.Convert, LicenseEntitlement.PixelArt, LicenseEntitlement.Watermark
    ];

    [Fact]
    public async Task UnconfiguredServiceKeepsTheFreeTierAndRefusesActivation()
    {
        // The build sets no licence metadata; a configuration without a secret store (Linux) is
        // not configured either.
        foreach (var service in new[] { new LicenseService(), new LicenseService(Configuration(new Uri("http://127.0.0.1:9/")), null) })
        {
            Assert.False(service.IsOnlineActivationConfigured);
            await Assert.ThrowsAsync<InvalidOperationException>(() => service.ActivateAsync("ABCDE-12345-FGHIJ", TestContext.Current.CancellationToken));
            Assert.Equal(LicenseState.Trial, service.CurrentState);
            // Each enum value must be allowed exactly when it is in FreeEntitlements.
            foreach (var entitlement in Enum.GetValues<LicenseEntitlement>())
                Assert.Equal(FreeEntitlements.Contains(entitlement), service.Allows(entitlement));
        }
    }

    [Fact]
    public async Task StandInRefusalReachesTheCallerWithItsCode()
    {
        using var server = new RefusingLicenseServer();
        // With a secret store, the same Development configuration counts as configured.
        var service = new LicenseService(Configuration(server.BaseAddress), new MemorySecretStore());
        Assert.True(service.IsOnlineActivationConfigured);

        // The server refuses whatever the key text is; the test needs its RefusalCode to reach the
        // caller on LicenseApiException.Code.
        var refusal = await Assert.ThrowsAsync<LicenseApiException>(() => service.ActivateAsync("abcde 12345", TestContext.Current.CancellationToken));
        Assert.Equal(RefusingLicenseServer.RefusalCode, refusal.Code);
        // The trial start at synchronization is refused the same way.
        await Assert.ThrowsAsync<LicenseApiException>(() => service.SynchronizeAsync(TestContext.Current.CancellationToken));
        Assert.Equal(LicenseState.Trial, service.CurrentState);
        Assert.False(service.Allows(LicenseEntitlement.Upscale));
    }

    [Fact]
    public void LeaseSignedByAnUntrustedKeyGrantsNothing()
    {
        // The device key's private part goes into the store, and installationId is the lower-case
        // hex SHA-256 of its SubjectPublicKeyInfo. The payload therefore matches this device, and
        // only the signature is wrong.
        using var deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // A key of this test alone: no licence configuration trusts it.
        using var signingKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var store = new MemorySecretStore();
        store.Write("device-private-key", deviceKey.ExportPkcs8PrivateKey());
        var now = DateTimeOffset.UtcNow;
        var header = Encode(new { kid = "picsmaller-test" });
        // Issued now, with a 30-day lease and grace ending 7 days after that.
        var payload = Encode(new
        {
            kind = "license",
            installationId = Convert.ToHexStringLower(SHA256.HashData(deviceKey.ExportSubjectPublicKeyInfo())),
            issuedAt = now,
            leaseExpiresAt = now.AddDays(30),
            graceEndsAt = now.AddDays(37)
        });
        // The three Base64Url parts are joined by dots, and the signature covers the UTF-8 of
        // "header.payload" with SHA-256. SignData returns the fixed-size r||s form by default.
        var signature = Base64Url.EncodeToString(signingKey.SignData(Encoding.UTF8.GetBytes($"{header}.{payload}"), HashAlgorithmName.SHA256));
        store.Write("lease-token", Encoding.UTF8.GetBytes($"{header}.{payload}.{signature}"));

        var service = new LicenseService(Configuration(new Uri("http://127.0.0.1:9/")), store);
        // The state is rebuilt from the stored lease alone; no server call is made here.
        service.RevalidateLocalState();
        Assert.Equal(LicenseState.Trial, service.CurrentState);
        Assert.False(service.Allows(LicenseEntitlement.SaveAll));
    }

    /// <summary>
    /// A Development configuration (plain http allowed) that trusts no key at all.
    /// </summary>
    private static LicenseBuildConfiguration Configuration(Uri apiBaseAddress) =>
        new("Development", apiBaseAddress, new Dictionary<string, string>());

    /// <summary>
    /// Serializes to UTF-8 JSON, then Base64Url without padding.
    /// </summary>
    private static string Encode(object value) => Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(value));

    private sealed class MemorySecretStore : ISecretStore
    {
        private readonly Dictionary<string, byte[]> _values = new();

        /// <summary>
        /// Returns a copy, so a caller cannot change the stored bytes; a missing name gives null.
        /// </summary>
        public byte[]? Read(string name) => _values.TryGetValue(name, out var value) ? value.ToArray() : null;

        /// <summary>
        /// Copies the span, and replaces any value already stored under that name.
        /// </summary>
        public void Write(string name, ReadOnlySpan<byte> value) => _values[name] = value.ToArray();

        public void Delete(string name) => _values.Remove(name);
    }
}

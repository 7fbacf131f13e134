using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PicSmaller.Models;

namespace PicSmaller.Services;

/// <summary>
/// Licence state from server-signed leases. Without licence metadata in the build, or without a
/// secret store on this platform, the service is not configured: the state stays
/// LicenseState.Trial and nothing can raise it.
/// </summary>
public sealed class LicenseService : ILicenseService
{
    private const string DevicePrivateKeySecret = "device-private-key";
    private const string LeaseTokenSecret = "lease-token";
    private const string RecoveryLeaseTokenSecret = "recovery-lease-token";
    private const string TrustedServerTimeSecret = "trusted-server-time";
    private const string TrialKind = "trial";
    private const string LicenseKind = "license";
    /// <summary>
    /// How far this clock may lag behind the latest server time seen, so a lease issued a moment
    /// ahead of the local clock is not taken for a clock turned back.
    /// </summary>
    private static readonly TimeSpan ClockSkewTolerance = TimeSpan.FromMinutes(5);

    private readonly LicenseBuildConfiguration? _configuration;
    private readonly ISecretStore? _secretStore;
    private readonly LicenseApiClient? _apiClient;
    private LicenseState _currentState = LicenseState.Trial;

    public LicenseService()
        : this(LicenseBuildConfiguration.Load(), null)
    {
    }

    /// <summary>
    /// A null secret store is replaced by the platform's; where the platform has none the service
    /// stays unconfigured, never falling back to any access.
    /// </summary>
    public LicenseService(LicenseBuildConfiguration? configuration, ISecretStore? secretStore)
    {
        if (configuration is null)
            return;
        try
        {
            secretStore ??= SecretStore.CreateDefault(configuration.Environment);
        }
        catch (PlatformNotSupportedException)
        {
            return;
        }

        _configuration = configuration;
        _secretStore = secretStore;
        // Every API path is relative, so the base address needs its trailing slash or its last
        // segment would be dropped.
        var baseAddress = configuration.ApiBaseAddress.AbsoluteUri;
        _apiClient = new LicenseApiClient(new HttpClient
        {
            BaseAddress = new Uri(baseAddress.EndsWith('/') ? baseAddress : baseAddress + "/"),
            Timeout = TimeSpan.FromSeconds(30)
        });
        RevalidateLocalState();
    }

    public LicenseState CurrentState => _currentState;

    public bool IsOnlineActivationConfigured => _apiClient is not null;

    public bool HasPendingRecovery => ReadText(RecoveryLeaseTokenSecret) is not null;

    /// <summary>
    /// The awaits in this class keep the caller's context, so this is raised on the thread that
    /// started the call (the UI thread for the view model).
    /// </summary>
    public event EventHandler? StateChanged;

    public bool Allows(LicenseEntitlement entitlement)
    {
        return LicensePolicy.Allows(_currentState, entitlement);
    }

    public async Task ActivateAsync(string licenseCode, CancellationToken cancellationToken = default)
    {
        var apiClient = _apiClient
            ?? throw new InvalidOperationException("Online license activation is not configured.");
        using var deviceKey = LoadOrCreateDeviceKey(out _);
        var device = DescribeDevice(deviceKey);
        var response = await apiClient.ActivateAsync(
            new LicenseActivationRequest(
                LicenseApiClient.NormalizeCode(licenseCode),
                device.DevicePublicKeyPem,
                device.InstallationId,
                device.MachineId,
                device.HardwareId,
                device.DisplayName,
                device.Platform,
                device.AppVersion),
            cancellationToken);
        AcceptLease(deviceKey, response.LeaseToken, LicenseKind);
    }

    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var leaseToken = ReadText(LeaseTokenSecret);
        if (_apiClient is null || _secretStore is null || leaseToken is null)
            return;

        using var deviceKey = LoadOrCreateDeviceKey(out _);
        var kind = ReadLease(leaseToken, deviceKey).Kind;
        var proof = CreateProof(deviceKey, leaseToken);
        LicenseActivationResponse response;
        try
        {
            response = kind == TrialKind
                ? await _apiClient.RefreshTrialAsync(proof, cancellationToken)
                : await _apiClient.RefreshAsync(proof, cancellationToken);
        }
        catch (LicenseApiException)
        {
            // The server refused the lease: a trial has ended, and a licence keeps its token for a
            // recovery attempt. A network failure is no refusal and keeps the lease for its grace.
            if (kind == LicenseKind)
                _secretStore.Write(RecoveryLeaseTokenSecret, Encoding.UTF8.GetBytes(leaseToken));
            _secretStore.Delete(LeaseTokenSecret);
            SetState(new LicenseState(kind == TrialKind ? LicenseStatus.Expired : LicenseStatus.Revoked));
            throw;
        }
        AcceptLease(deviceKey, response.LeaseToken, kind);
    }

    /// <summary>
    /// Refreshes a stored lease; without one, restores a pending recovery, then asks the server
    /// for this device's lease, and a device the server does not know starts the trial.
    /// </summary>
    public async Task SynchronizeAsync(CancellationToken cancellationToken = default)
    {
        if (_apiClient is null)
            return;
        if (ReadText(LeaseTokenSecret) is not null)
        {
            await RefreshAsync(cancellationToken);
            return;
        }
        if (await TryRestorePendingAsync(cancellationToken))
            return;

        using var deviceKey = LoadOrCreateDeviceKey(out var created);
        if (!created)
        {
            var publicKeyPem = deviceKey.ExportSubjectPublicKeyInfoPem();
            var (requestId, timestamp, signature) = Sign(deviceKey, publicKeyPem);
            try
            {
                var recovered = await _apiClient.RecoverDeviceAsync(
                    new LicenseDeviceRecoveryRequest(publicKeyPem, requestId, timestamp, signature),
                    cancellationToken);
                AcceptLease(deviceKey, recovered.LeaseToken, null);
                return;
            }
            catch (LicenseApiException)
            {
                // The server has no lease for this device; the trial start below decides.
            }
        }

        var trial = await _apiClient.StartTrialAsync(DescribeDevice(deviceKey), cancellationToken);
        AcceptLease(deviceKey, trial.LeaseToken, TrialKind);
    }

    public async Task<bool> TryRestorePendingAsync(CancellationToken cancellationToken = default)
    {
        var recoveryToken = ReadText(RecoveryLeaseTokenSecret);
        if (_apiClient is null || recoveryToken is null)
            return false;

        using var deviceKey = LoadOrCreateDeviceKey(out _);
        var response = await _apiClient.RecoverAsync(CreateProof(deviceKey, recoveryToken), cancellationToken);
        AcceptLease(deviceKey, response.LeaseToken, null);
        return true;
    }

    /// <summary>
    /// Offline: the stored lease is verified again and its dates compared with now; no lease, or
    /// one that no longer verifies, leaves the free state.
    /// </summary>
    public void RevalidateLocalState()
    {
        var state = LicenseState.Trial;
        try
        {
            if (ReadText(LeaseTokenSecret) is { } leaseToken)
            {
                using var deviceKey = LoadOrCreateDeviceKey(out _);
                state = Evaluate(ReadLease(leaseToken, deviceKey), ReadTrustedTime());
            }
        }
        catch (CryptographicException)
        {
        }
        SetState(state);
    }

    public async Task<LicenseStatusResponse> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var apiClient = _apiClient
            ?? throw new InvalidOperationException("Online license activation is not configured.");
        var leaseToken = ReadText(LeaseTokenSecret)
            ?? throw new InvalidOperationException("No license lease is stored.");
        using var deviceKey = LoadOrCreateDeviceKey(out _);
        var proof = CreateProof(deviceKey, leaseToken);
        return ReadLease(leaseToken, deviceKey).Kind == TrialKind
            ? await apiClient.GetTrialStatusAsync(proof, cancellationToken)
            : await apiClient.GetStatusAsync(proof, cancellationToken);
    }

    /// <summary>
    /// The only way the state rises: the token must verify, name this device and, when
    /// expectedKind is given, be of that kind; a lease that grants no access is refused and
    /// nothing is stored.
    /// </summary>
    private void AcceptLease(ECDsa deviceKey, string leaseToken, string? expectedKind)
    {
        var lease = ReadLease(leaseToken, deviceKey);
        if (expectedKind is not null && lease.Kind != expectedKind)
            throw new CryptographicException("The license lease is of another kind.");
        var storedTime = ReadTrustedTime();
        var trustedTime = storedTime > lease.IssuedAt ? storedTime : lease.IssuedAt;
        var state = Evaluate(lease, trustedTime);
        if (!state.HasFullAccess)
            throw new InvalidOperationException("The license lease grants no access.");

        _secretStore!.Write(TrustedServerTimeSecret, Encoding.UTF8.GetBytes(trustedTime.ToString("O", CultureInfo.InvariantCulture)));
        _secretStore.Write(LeaseTokenSecret, Encoding.UTF8.GetBytes(leaseToken));
        _secretStore.Delete(RecoveryLeaseTokenSecret);
        SetState(state);
    }

    /// <summary>
    /// A compact signed token, base64url(header).base64url(payload).base64url(signature): the
    /// header's kid picks a PEM key from TrustedPublicKeys, and the signature is ECDSA P-256 with
    /// SHA-256 over the UTF-8 bytes of "header.payload". The payload holds kind ("license" or
    /// "trial"), installationId and the ISO-8601 dates issuedAt, leaseExpiresAt, graceEndsAt and
    /// licenseExpiresAt (absent or null for a lifetime licence). Anything that does not verify, or
    /// names another installation, throws CryptographicException.
    /// </summary>
    private Lease ReadLease(string token, ECDsa deviceKey)
    {
        try
        {
            var parts = token.Split('.');
            if (parts.Length != 3)
                throw new CryptographicException("The license lease is malformed.");
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            var keyId = header.RootElement.GetProperty("kid").GetString();
            if (keyId is null || !_configuration!.TrustedPublicKeys.TryGetValue(keyId, out var publicKeyPem))
                throw new CryptographicException("The license lease is signed by an untrusted key.");
            using var serverKey = ECDsa.Create();
            serverKey.ImportFromPem(publicKeyPem);
            if (serverKey.KeySize != 256 || !serverKey.VerifyData(
                    Encoding.UTF8.GetBytes(parts[0] + "." + parts[1]),
                    Base64Url.DecodeFromChars(parts[2]),
                    HashAlgorithmName.SHA256))
            {
                throw new CryptographicException("The license lease signature is invalid.");
            }

            using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
            var claims = payload.RootElement;
            if (claims.GetProperty("installationId").GetString() != GetInstallationId(deviceKey))
                throw new CryptographicException("The license lease belongs to another device.");
            var kind = claims.GetProperty("kind").GetString();
            if (kind is not (LicenseKind or TrialKind))
                throw new CryptographicException("The license lease kind is unknown.");
            return new Lease(
                kind,
                claims.GetProperty("issuedAt").GetDateTimeOffset(),
                claims.GetProperty("leaseExpiresAt").GetDateTimeOffset(),
                claims.GetProperty("graceEndsAt").GetDateTimeOffset(),
                claims.TryGetProperty("licenseExpiresAt", out var licenseExpiresAt)
                    && licenseExpiresAt.ValueKind != JsonValueKind.Null
                    ? licenseExpiresAt.GetDateTimeOffset()
                    : null);
        }
        catch (Exception exception) when (exception is FormatException or JsonException
            or KeyNotFoundException or InvalidOperationException or ArgumentException)
        {
            throw new CryptographicException("The license lease is malformed.", exception);
        }
    }

    private static LicenseState Evaluate(Lease lease, DateTimeOffset trustedTime)
    {
        var now = DateTimeOffset.UtcNow;
        // A clock behind the latest server time seen may have been turned back, so nothing is
        // granted until the server is asked again.
        if (now + ClockSkewTolerance < trustedTime)
            return new LicenseState(LicenseStatus.NeedsOnlineValidation);
        if (lease.LicenseExpiresAt <= now)
            return new LicenseState(LicenseStatus.Expired, lease.LicenseExpiresAt);
        if (now < lease.LeaseExpiresAt)
        {
            return lease.Kind == TrialKind
                ? new LicenseState(LicenseStatus.TrialActive, lease.LicenseExpiresAt ?? lease.LeaseExpiresAt)
                : new LicenseState(LicenseStatus.Licensed, lease.LicenseExpiresAt);
        }
        return now < lease.GraceEndsAt
            ? new LicenseState(LicenseStatus.Grace, lease.LicenseExpiresAt, lease.GraceEndsAt)
            : new LicenseState(LicenseStatus.NeedsOnlineValidation);
    }

    private void SetState(LicenseState state)
    {
        if (state == _currentState)
            return;
        _currentState = state;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The device key pair is made on first use and kept as PKCS#8 in the secret store; its public
    /// key names this installation to the server.
    /// </summary>
    private ECDsa LoadOrCreateDeviceKey(out bool created)
    {
        var storedKey = _secretStore!.Read(DevicePrivateKeySecret);
        created = storedKey is null;
        var deviceKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var privateKey = storedKey ?? deviceKey.ExportPkcs8PrivateKey();
        try
        {
            if (created)
                _secretStore.Write(DevicePrivateKeySecret, privateKey);
            else
                deviceKey.ImportPkcs8PrivateKey(privateKey, out _);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
        return deviceKey;
    }

    /// <summary>
    /// The description a trial start sends; activation sends the same values with the code.
    /// </summary>
    private static TrialStartRequest DescribeDevice(ECDsa deviceKey)
    {
        var build = ApplicationBuildInfo.Current;
        return new TrialStartRequest(
            deviceKey.ExportSubjectPublicKeyInfoPem(),
            GetInstallationId(deviceKey),
            Hash(Environment.MachineName),
            Hash($"{Environment.MachineName}|{RuntimeInformation.OSArchitecture}|{Environment.ProcessorCount}"),
            Environment.MachineName,
            build.Platform,
            build.Version);
    }

    private static string GetInstallationId(ECDsa deviceKey)
    {
        return Convert.ToHexStringLower(SHA256.HashData(deviceKey.ExportSubjectPublicKeyInfo()));
    }

    private static string Hash(string value)
    {
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    }

    private static LicenseDeviceProofRequest CreateProof(ECDsa deviceKey, string leaseToken)
    {
        var (requestId, timestamp, signature) = Sign(deviceKey, leaseToken);
        return new LicenseDeviceProofRequest(leaseToken, requestId, timestamp, signature);
    }

    /// <summary>
    /// The device signs "subject\nrequestId\ntimestamp" (the lease token, or the public key PEM
    /// for a device recovery); the timestamp is sent exactly as signed.
    /// </summary>
    private static (Guid RequestId, string Timestamp, string Signature) Sign(ECDsa deviceKey, string subject)
    {
        var requestId = Guid.NewGuid();
        var timestamp = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);
        var signature = deviceKey.SignData(
            Encoding.UTF8.GetBytes($"{subject}\n{requestId:D}\n{timestamp}"),
            HashAlgorithmName.SHA256);
        return (requestId, timestamp, Convert.ToBase64String(signature));
    }

    private string? ReadText(string name)
    {
        var value = _secretStore?.Read(name);
        return value is null ? null : Encoding.UTF8.GetString(value);
    }

    private DateTimeOffset ReadTrustedTime()
    {
        return DateTimeOffset.TryParse(
            ReadText(TrustedServerTimeSecret),
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var trustedTime)
            ? trustedTime
            : DateTimeOffset.MinValue;
    }

    private sealed record Lease(
        string Kind,
        DateTimeOffset IssuedAt,
        DateTimeOffset LeaseExpiresAt,
        DateTimeOffset GraceEndsAt,
        DateTimeOffset? LicenseExpiresAt);
}

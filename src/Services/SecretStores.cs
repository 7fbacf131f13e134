/*
 * Stores named binary secrets per user, keeping each secret as a "<name>.bin" file in a
 * per-application folder. On Windows the file contents are encrypted with DPAPI for the current
 * user. On macOS they are plain files restricted to the owner. CreateDefault picks the store from
 * the platform and the environment name, and throws on any other operating system. Outside
 * Development on Windows, EnvironmentScopedSecretStore writes to a "Production" subfolder and
 * copies a fixed set of secrets from the unscoped folder once, when it is constructed.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace PicSmaller.Services;

public static class SecretStore
{
    public static ISecretStore CreateDefault(string environment)
    {
        if (OperatingSystem.IsWindows())
        {
            WindowsProtectedDataSecretStore legacyStore = new();
            // The comparison is exact and case-sensitive. Development keeps using the unscoped
            // default folder directly.
            if (environment == "Development")
                return legacyStore;
            return new EnvironmentScopedSecretStore(
                new WindowsProtectedDataSecretStore(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PicSmaller",
                    "Secrets",
                    "Production")),
                legacyStore);
        }

        if (OperatingSystem.IsMacOS())
        {
            // Any environment name other than "Development" maps to the Production folder.
            string namespaceName = environment == "Development" ? "Development" : "Production";
            return new LocalFileSecretStore(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PicSmaller",
                "Secrets",
                namespaceName));
        }

        throw new PlatformNotSupportedException(
            "PicSmaller secure storage supports Windows and macOS only.");
    }
}

public sealed class EnvironmentScopedSecretStore : ISecretStore
{
    /// <summary>
    /// This marker is written after the copy. Its presence means the migration has already run and
    /// is skipped.
    /// </summary>
    private const string MigrationMarkerName = "environment-scope-v1";
    /// <summary>
    /// Only these names are copied. Any other secret in the legacy store stays there and is not
    /// visible through this store.
    /// </summary>
    private static readonly string[] MigratedSecretNames =
    [
        "device-private-key",
        "lease-token",
        "recovery-lease-token",
        "trusted-server-time"
    ];

    private readonly ISecretStore _scopedStore;

    public EnvironmentScopedSecretStore(ISecretStore scopedStore, ISecretStore legacyStore)
    {
        _scopedStore = scopedStore;
        if (_scopedStore.Read(MigrationMarkerName) is not null)
            return;

        foreach (string secretName in MigratedSecretNames)
        {
            byte[]? legacyValue = legacyStore.Read(secretName);
            if (legacyValue is null)
                continue;
            try
            {
                // A value already present in the scoped store always wins and is never overwritten
                // by the legacy copy.
                if (_scopedStore.Read(secretName) is null)
                    _scopedStore.Write(secretName, legacyValue);
            }
            finally
            {
                // The legacy buffer is cleared whether or not the write succeeded.
                CryptographicOperations.ZeroMemory(legacyValue);
            }
        }
        // The marker is written last. If any write above throws, no marker exists, so the next
        // construction retries and skips names that were already copied.
        _scopedStore.Write(MigrationMarkerName, [1]);
    }

    /// <summary>
    /// After construction, every operation goes only to the scoped store. The legacy store is never
    /// consulted again.
    /// </summary>
    public byte[]? Read(string name) => _scopedStore.Read(name);

    public void Write(string name, ReadOnlySpan<byte> value) => _scopedStore.Write(name, value);

    public void Delete(string name) => _scopedStore.Delete(name);
}

public sealed class LocalFileSecretStore : ISecretStore
{
    /// <summary>
    /// Equivalent to 0700 for the directory and 0600 for files: the owner only, with no group or
    /// other access.
    /// </summary>
    private const UnixFileMode DirectoryMode = UnixFileMode.UserRead
        | UnixFileMode.UserWrite
        | UnixFileMode.UserExecute;
    private const UnixFileMode FileMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;

    private readonly string _directoryPath;

    public LocalFileSecretStore(string directoryPath)
    {
        _directoryPath = directoryPath;
    }

    public byte[]? Read(string name)
    {
        string path = GetPath(name);
        // A missing secret reads as null rather than throwing.
        return File.Exists(path) ? File.ReadAllBytes(path) : null;
    }

    public void Write(string name, ReadOnlySpan<byte> value)
    {
        string path = GetPath(name);
        Directory.CreateDirectory(_directoryPath);
        ApplyUnixMode(_directoryPath, DirectoryMode);
        // A fresh random suffix per write lets the target be replaced only by a fully written
        // file. A failed write leaves the previous value untouched.
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        // The span is copied into an array so this copy can be zeroed afterwards.
        byte[] bytes = value.ToArray();
        try
        {
            File.WriteAllBytes(temporaryPath, bytes);
            ApplyUnixMode(temporaryPath, FileMode);
            File.Move(temporaryPath, path, overwrite: true);
            ApplyUnixMode(path, FileMode);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            // After a successful Move the temporary path no longer exists, and File.Delete does
            // nothing. After a failure it removes the partial file.
            File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Deleting a secret that does not exist is not an error.
    /// </summary>
    public void Delete(string name) => File.Delete(GetPath(name));

    private string GetPath(string name)
    {
        // This rejects blank names and any character that could escape the directory. For example,
        // "lease-token" maps to <directory>/lease-token.bin.
        if (string.IsNullOrWhiteSpace(name)
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains(Path.DirectorySeparatorChar)
            || name.Contains(Path.AltDirectorySeparatorChar))
        {
            throw new ArgumentException("Secret name is invalid.", nameof(name));
        }
        return Path.Combine(_directoryPath, $"{name}.bin");
    }

    private static void ApplyUnixMode(string path, UnixFileMode mode)
    {
        // On Windows, permission bits are skipped.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, mode);
    }
}

[SupportedOSPlatform("windows")]
public sealed class WindowsProtectedDataSecretStore : ISecretStore
{
    private readonly string _directoryPath;
    /// <summary>
    /// The same entropy must be passed to Protect and Unprotect. Changing it makes every existing
    /// file unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(
        "picsmaller-license-secrets-v1");

    public WindowsProtectedDataSecretStore(string? directoryPath = null)
    {
        _directoryPath = directoryPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PicSmaller",
            "Secrets");
    }

    public byte[]? Read(string name)
    {
        string path = GetPath(name);
        if (!File.Exists(path))
            return null;
        // Decryption is bound to the current Windows user. A file produced by another user or with
        // different entropy fails here.
        return ProtectedData.Unprotect(
            File.ReadAllBytes(path),
            Entropy,
            DataProtectionScope.CurrentUser);
    }

    public void Write(string name, ReadOnlySpan<byte> value)
    {
        string path = GetPath(name);
        Directory.CreateDirectory(_directoryPath);
        string temporaryPath = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            File.WriteAllBytes(
                temporaryPath,
                ProtectedData.Protect(
                    value.ToArray(),
                    Entropy,
                    DataProtectionScope.CurrentUser));
            // Only fully encrypted bytes replace the existing file. The finally block removes any
            // leftover temporary file.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
    }

    public void Delete(string name) => File.Delete(GetPath(name));

    private string GetPath(string name)
    {
        // Names are restricted to a single file name inside the directory, with ".bin" appended.
        if (string.IsNullOrWhiteSpace(name)
            || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || name.Contains(Path.DirectorySeparatorChar))
        {
            throw new ArgumentException("Secret name is invalid.", nameof(name));
        }
        return Path.Combine(_directoryPath, $"{name}.bin");
    }
}

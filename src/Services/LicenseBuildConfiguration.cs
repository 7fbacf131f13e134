/*
 * Builds the license settings from assembly metadata attributes whose keys start with
 * PicSmallerLicense. If any of the four required values is missing or blank, the result is null.
 * Values that are present but invalid throw InvalidOperationException. That covers an environment
 * other than Development or Production, a URL that is not absolute HTTP or HTTPS, a Production
 * build with plain HTTP or a development-looking key id, and a key that is not valid Base64. The
 * result trusts exactly one key, mapping the signing key id to its decoded PEM text.
 */
using System.Text;
using System.Reflection;
using System.Linq;

namespace PicSmaller.Services;

/// <summary>
/// 授权元数据会作为程序集可识别二进制内容保留；它不是机密。
/// </summary>
public sealed record LicenseBuildConfiguration(
    string Environment,
    Uri ApiBaseAddress,
    IReadOnlyDictionary<string, string> TrustedPublicKeys)
{
    public static LicenseBuildConfiguration? Load()
    {
        // ToDictionary throws if two attributes share a key. A null attribute value becomes empty,
        // so it counts as missing.
        var metadata = typeof(LicenseBuildConfiguration).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Where(attribute => attribute.Key.StartsWith("PicSmallerLicense", StringComparison.Ordinal))
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value ?? string.Empty, StringComparer.Ordinal);
        var environment = Get(metadata, "PicSmallerLicenseEnvironment");
        var apiBaseAddress = Get(metadata, "PicSmallerLicenseApiUrl");
        var activeKeyId = Get(metadata, "PicSmallerLicenseSigningKeyId");
        var publicKey = Get(metadata, "PicSmallerLicensePublicKeyBase64");
        if (string.IsNullOrWhiteSpace(environment) || string.IsNullOrWhiteSpace(apiBaseAddress)
            || string.IsNullOrWhiteSpace(activeKeyId) || string.IsNullOrWhiteSpace(publicKey))
        {
            return null;
        }
        if (environment is not ("Development" or "Production"))
            throw new InvalidOperationException("The configured license environment is invalid.");
        if (!Uri.TryCreate(apiBaseAddress, UriKind.Absolute, out var apiUri)
            || (apiUri.Scheme != Uri.UriSchemeHttp && apiUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new InvalidOperationException("The configured license API URL is invalid.");
        }

        // 官方构建只能指向 HTTPS 和生产密钥。这样即使维护者复用
        // 开发构建步骤，也不会把生产应用静默连到被遗忘的测试服务。
        if (environment == "Production" && (apiUri.Scheme != Uri.UriSchemeHttps ||
            activeKeyId.Contains("development", StringComparison.OrdinalIgnoreCase) ||
            activeKeyId.Contains("test", StringComparison.OrdinalIgnoreCase) ||
            activeKeyId.Contains("local", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException("The production license configuration is not production-safe.");
        }

        string publicKeyPem;
        // The Base64 value decodes to UTF-8 PEM text. Only a Base64 format error is converted into
        // the configuration exception.
        try { publicKeyPem = Encoding.UTF8.GetString(Convert.FromBase64String(publicKey)); }
        catch (FormatException exception)
        {
            throw new InvalidOperationException("The configured license public key is invalid.", exception);
        }
        return new LicenseBuildConfiguration(environment, apiUri, new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [activeKeyId] = publicKeyPem
        });
    }

    /// <summary>
    /// An absent key reads as empty, so absence and a blank value take the same null path in Load.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> metadata, string key)
    {
        return metadata.TryGetValue(key, out var value) ? value : string.Empty;
    }
}

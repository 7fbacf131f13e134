/*
 * Loads one translation table per supported language from JSON files beside the application, then
 * picks the current language from the operating system's UI culture. Lookups try the current
 * language first, then English, and finally return the key itself. Language normalization maps any
 * culture name onto one of the catalog codes and falls back to English, so CurrentLanguage always
 * holds a catalog code. Format builds on the same lookup and then fills in named "{placeholder}"
 * tokens.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using PicSmaller.Serialization;

namespace PicSmaller.Services;

/// <summary>
/// Immutable language catalog entry exposed by the runtime localizer.
/// </summary>
public sealed record SupportedLanguage(string Code, string NativeName, bool IsRightToLeft = false);

/// <summary>
/// Owns PicSmaller's immutable source-of-truth language contract.
/// </summary>
public sealed class LocalizationService
{
    private const string DefaultLanguage = "en";
    /// <summary>
    /// Keys are case-insensitive. Every supported code gets an entry, and a missing or unreadable
    /// file gives an empty table, so lookups just fall through to English.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> _translations =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// SupportedLanguageCodes is derived from this list, so it sets the load order, the set of
    /// exact matches and the casing of the codes that are returned.
    /// </summary>
    public static IReadOnlyList<SupportedLanguage> SupportedLanguages { get; } =
    [
        new("en", "English"),
        new("zh-CN", "简体中文"),
        new("zh-TW", "繁體中文"),
        new("ja", "日本語"),
        new("ko", "한국어"),
        new("pt-BR", "Português (Brasil)"),
        new("tr", "Türkçe"),
        new("fa", "فارسی", IsRightToLeft: true),
        new("es", "Español")
    ];
    public static IReadOnlyList<string> SupportedLanguageCodes { get; } =
        [.. SupportedLanguages.Select(language => language.Code)];

    public LocalizationService()
    {
        // Translation tables are read once here, and nothing reloads them later.
        LoadLanguages();
        CurrentLanguage = ResolveSystemLanguage();
    }

    public string CurrentLanguage { get; private set; }

    public void SetLanguage(string language)
    {
        // Unsupported input does not throw; it quietly becomes "en".
        CurrentLanguage = NormalizeLanguageCode(language);
    }

    public string T(string key)
    {
        // Example: a key missing from the "ja" table but present in "en" returns the English text,
        // and a key missing from both returns the key itself.
        if (_translations.TryGetValue(CurrentLanguage, out var translations)
            && translations.TryGetValue(key, out var value))
        {
            return value;
        }

        if (_translations.TryGetValue(DefaultLanguage, out var defaults)
            && defaults.TryGetValue(key, out var defaultValue))
        {
            return defaultValue;
        }

        return key;
    }

    public string Format(string key, params (string Name, object? Value)[] values)
    {
        var text = T(key);
        foreach (var (name, value) in values)
        {
            // Each pair replaces every "{name}" token, matched case-sensitively, in the order
            // given; tokens with no pair stay as literal text. For example, "{count} files" with
            // ("count", 3) becomes "3 files", and a null value becomes an empty string.
            text = text.Replace("{" + name + "}", Convert.ToString(value, CultureInfo.CurrentCulture), StringComparison.Ordinal);
        }

        return text;
    }

    public static string ResolveSystemLanguage()
    {
        return ResolveLanguage(CultureInfo.CurrentUICulture.Name);
    }

    public static string ResolveLanguage(string? cultureName)
    {
        return NormalizeLanguageCode(cultureName);
    }

    public static string NormalizeLanguageCode(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return DefaultLanguage;
        }

        // Underscores are accepted as separators, so "pt_br" matches exactly and returns the
        // catalog spelling "pt-BR".
        var normalizedCulture = languageCode.Trim().Replace('_', '-');
        var exact = SupportedLanguageCodes.FirstOrDefault(candidate =>
            string.Equals(candidate, normalizedCulture, StringComparison.OrdinalIgnoreCase));
        if (exact is not null)
        {
            return exact;
        }

        // Dropping empty entries lets input such as "zh--TW" still split cleanly into subtags.
        var parts = normalizedCulture.Split('-', StringSplitOptions.RemoveEmptyEntries);
        var language = parts.FirstOrDefault()?.ToLowerInvariant();
        switch (language)
        {
            case "zh":
                // Script subtags are checked before regions, so "zh-Hant-CN" gives zh-TW and
                // "zh-Hans-HK" gives zh-CN.
                if (parts.Any(part =>
                        part.Equals("Hant", StringComparison.OrdinalIgnoreCase) ||
                        part.Equals("CHT", StringComparison.OrdinalIgnoreCase)))
                {
                    return "zh-TW";
                }

                if (parts.Any(part =>
                        part.Equals("Hans", StringComparison.OrdinalIgnoreCase) ||
                        part.Equals("CHS", StringComparison.OrdinalIgnoreCase)))
                {
                    return "zh-CN";
                }

                if (parts.Any(part =>
                        part.Equals("TW", StringComparison.OrdinalIgnoreCase) ||
                        part.Equals("HK", StringComparison.OrdinalIgnoreCase) ||
                        part.Equals("MO", StringComparison.OrdinalIgnoreCase)))
                {
                    return "zh-TW";
                }

                // A bare "zh", or a region such as "zh-SG", falls back to Simplified Chinese.
                return "zh-CN";
            case "en":
                return "en";
            case "ja":
                return "ja";
            case "ko":
                return "ko";
            case "pt":
                // Only "pt", any "BR" subtag or exactly "pt-Latn" map to pt-BR; "pt-PT" and
                // "pt-Latn-PT" fall back to English.
                return parts.Length == 1 ||
                       parts.Any(part => part.Equals("BR", StringComparison.OrdinalIgnoreCase)) ||
                       (parts.Length == 2 && parts[1].Equals("Latn", StringComparison.OrdinalIgnoreCase))
                    ? "pt-BR"
                    : DefaultLanguage;
            case "tr":
                return "tr";
            case "fa":
                return "fa";
            case "es":
                return "es";
            default:
                // Any other language, for example "de-DE", falls back to English.
                return DefaultLanguage;
        }
    }

    private void LoadLanguages()
    {
        // Each catalog code is read from its own "<code>.json" file under the application's base
        // directory.
        var languagesDir = Path.Combine(AppContext.BaseDirectory, "Resources", "Locales");

        foreach (var language in SupportedLanguageCodes)
        {
            var path = Path.Combine(languagesDir, language + ".json");
            try
            {
                if (!File.Exists(path))
                {
                    _translations[language] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    continue;
                }

                using var stream = File.OpenRead(path);
                var entries = JsonSerializer.Deserialize(
                        stream,
                        PicSmallerJsonContext.Default.Translations)
                    ?? [];
                // The entries are copied into a case-insensitive dictionary; a null result from
                // deserialization becomes an empty table.
                _translations[language] = new Dictionary<string, string>(entries, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
            {
                // Only I/O, access, JSON and not-supported errors are caught here and leave an
                // empty table; any other exception escapes the constructor.
                _translations[language] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}

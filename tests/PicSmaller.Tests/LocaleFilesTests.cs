/*
 * Checks that every supported language's JSON file in the build output's Resources/Locales folder
 * holds every key of en.json, with the same placeholders in braces. All problems are collected
 * first, so one failure lists every missing file, missing key and placeholder mismatch.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PicSmaller.Services;

namespace PicSmaller.Tests;

public sealed class LocaleFilesTests
{
    /// <summary>
    /// Relative to the test output, so the locale files must be copied next to the test assembly.
    /// </summary>
    private static readonly string LocalesFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Locales");

    /// <summary>
    /// Each file must be one flat JSON object of string values; null from Deserialize is not
    /// handled.
    /// </summary>
    internal static Dictionary<string, string> ReadLocale(string code) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(LocalesFolder, code + ".json")))!;

    /// <summary>
    /// Takes each innermost {...}, sorts them ordinally and joins them with spaces. Order in the
    /// sentence may then differ but names and counts may not: "{name} has {count}" gives "{count}
    /// {name}".
    /// </summary>
    private static string Placeholders(string text) =>
        string.Join(" ", Regex.Matches(text, @"\{[^{}]+\}").Select(match => match.Value).Order(StringComparer.Ordinal));

    [Fact]
    public void EveryLanguageFile_HoldsEveryEnglishKey_WithTheSamePlaceholders()
    {
        var english = ReadLocale("en");
        var problems = new List<string>();
        foreach (var code in LocalizationService.SupportedLanguageCodes)
        {
            if (!File.Exists(Path.Combine(LocalesFolder, code + ".json")))
            {
                problems.Add($"{code}: file missing");
                continue;
            }

            var translated = ReadLocale(code);
            // Only English keys are checked, so extra keys in a translation are not reported.
            foreach (var (key, text) in english)
            {
                if (!translated.TryGetValue(key, out var translation))
                {
                    problems.Add($"{code}: {key} missing");
                }
                else if (Placeholders(translation) != Placeholders(text))
                {
                    problems.Add($"{code}: {key} has \"{Placeholders(translation)}\", not \"{Placeholders(text)}\"");
                }
            }
        }

        Assert.True(problems.Count == 0, string.Join(Environment.NewLine, problems));
    }
}

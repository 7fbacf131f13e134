using System.ComponentModel;
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.ViewModels;

namespace PicSmaller.Tests;

public sealed class LocaleFilesTests
{
    private static readonly string LocalesFolder = Path.Combine(AppContext.BaseDirectory, "Resources", "Locales");

    private static Dictionary<string, string> ReadLocale(string code) =>
        JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(LocalesFolder, code + ".json")))!;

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

    [AvaloniaFact]
    public void ApplyingASettingsDraftWithAnotherLanguage_ChangesTheWindowTexts()
    {
        var folder = Directory.CreateTempSubdirectory("picsmaller-tests-").FullName;
        try
        {
            var workspace = new TemporaryImageWorkspace(Path.Combine(folder, "work"));
            workspace.Initialize();
            var settings = new AppSettings { Language = "en", TemporaryBasePath = workspace.RootPath };
            using var viewModel = new MainWindowViewModel(
                workspace, new AppSettingsService(Path.Combine(folder, "settings.json")), settings);
            var changed = new List<string?>();
            viewModel.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
            Assert.Equal(ReadLocale("en")["menu.compress"], viewModel.MenuCompressText);

            // The settings dialog hands its draft to TryApplySettings when the user saves.
            var draft = viewModel.CreateSettingsDraft() with { Language = "es" };
            Assert.True(viewModel.TryApplySettings(draft, out var error), error);

            Assert.Equal(ReadLocale("es")["menu.compress"], viewModel.MenuCompressText);
            Assert.NotEqual(ReadLocale("en")["menu.compress"], viewModel.MenuCompressText);
            Assert.Contains(nameof(MainWindowViewModel.MenuCompressText), changed);
            workspace.CleanupSession();
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}

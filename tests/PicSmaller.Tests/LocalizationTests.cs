/*
 * Checks that culture names map onto supported language codes, that T returns the key itself when
 * no text exists, and that Format fills named placeholders.
 */
using PicSmaller.Services;

namespace PicSmaller.Tests;

public sealed class LocalizationTests
{
    /// <summary>
    /// Rows: a Traditional script or a Hong Kong region gives zh-TW even with a CN region; a bare
    /// zh gives zh-CN; underscores and lower case are accepted; unsupported Portuguese falls back
    /// to en.
    /// </summary>
    [Theory]
    [InlineData("zh-Hant-CN", "zh-TW")]
    [InlineData("zh-HK", "zh-TW")]
    [InlineData("zh", "zh-CN")]
    [InlineData("pt_br", "pt-BR")]
    [InlineData("pt-PT", "en")]
    public void ResolveLanguage_MapsCulturesToSupportedCodes(string? culture, string expected)
    {
        Assert.Equal(expected, LocalizationService.ResolveLanguage(culture));
    }

    [Fact]
    public void T_FallsBackToTheKey_AndFormatFillsNamedPlaceholders()
    {
        var localization = new LocalizationService();
        localization.SetLanguage("ja");

        Assert.Equal("ja", localization.CurrentLanguage);
        Assert.Equal("no.such.key", localization.T("no.such.key"));

        // This passes only if ja.json has the key: a missing key would return the key text, which
        // holds neither value.
        var text = localization.Format("pixelArt.palette.imported", ("count", 16), ("name", "Pico8"));
        Assert.Contains("Pico8", text);
        Assert.Contains("16", text);
        Assert.DoesNotContain("{", text);
    }
}

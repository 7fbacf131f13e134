/*
 * Checks the settings service's create, migrate, fall-back and save paths against a JSON file,
 * plus the discovery service's walk over a small folder tree. Each test builds its own services on
 * paths inside a per-test temp folder, which Dispose deletes.
 */
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Tests;

public sealed class SettingsAndDiscoveryTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-tests-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void LoadOrCreate_WritesDefaultsThenNormalisesAnOldFile()
    {
        var path = Path.Combine(_folder, "settings.json");
        var service = new AppSettingsService(path);

        // No file exists yet, so LoadOrCreate writes one with the current version and the default
        // temporary root.
        var created = service.LoadOrCreate();
        Assert.True(File.Exists(path));
        Assert.Equal(AppSettings.CurrentVersion, created.Version);
        Assert.Equal(TemporaryImageWorkspace.DefaultRootPath, created.TemporaryBasePath);

        // A version 1 file that pointed at the system temp folder, with an OS-style language code and
        // operation settings it does not want remembered.
        File.WriteAllText(path, "{\"version\": 1, \"language\": \"pt_br\", \"temporaryBasePath\": "
            + System.Text.Json.JsonSerializer.Serialize(Path.GetTempPath())
            + ", \"saveLastOperationSettings\": false, \"lastOperationSettings\": {\"activeFunction\": \"Resize\"}}");
        // The old file's pt_br becomes pt-BR, the temp root moves off the system temp folder to
        // the default, and the remembered operation is dropped because saving it is switched off;
        // a fresh service reading the same file gets an equal record.
        var loaded = service.LoadOrCreate();
        Assert.Equal("pt-BR", loaded.Language);
        Assert.Equal(TemporaryImageWorkspace.DefaultRootPath, loaded.TemporaryBasePath);
        Assert.Null(loaded.LastOperationSettings);
        Assert.Equal(loaded, new AppSettingsService(path).LoadOrCreate());

        File.WriteAllText(path, "{ not json");
        // Malformed JSON falls back to the defaults; Language is given the same value on both
        // sides so only the other fields are compared.
        Assert.Equal(created with { Language = loaded.Language }, service.LoadOrCreate() with { Language = loaded.Language });
    }

    [Fact]
    public void OperationSettings_RoundTripThroughTheSettingsFile_AndNewerFilesStayReadOnly()
    {
        var path = Path.Combine(_folder, "settings.json");
        var service = new AppSettingsService(path);
        var settings = service.Save(service.LoadOrCreate() with { Language = "ja", SaveLastOperationSettings = true });
        var operation = new SavedOperationSettings { ActiveFunction = "PixelArt", JpegQuality = 42, PixelArtPaletteColors = ["#112233", "#FFFFFF"] };

        service.SaveOperationSettings(settings, operation);
        var reloaded = new AppSettingsService(path).LoadOrCreate();

        Assert.Equal("ja", reloaded.Language);
        Assert.Equal("PixelArt", reloaded.LastOperationSettings!.ActiveFunction);
        Assert.Equal(42, reloaded.LastOperationSettings.JpegQuality);
        Assert.Equal(["#112233", "#FFFFFF"], reloaded.LastOperationSettings.PixelArtPaletteColors);
        // A record claiming version 3 is refused on save.
        Assert.Throws<NotSupportedException>(() => service.Save(reloaded with { Version = 3 }));
    }

    [Fact]
    public void FindUniqueImagePaths_WalksTheTreeOnceAndSkipsKnownAndUnsupportedFiles()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "sub", "deeper"));
        foreach (var name in new[] { "a.png", "b.JPG", "notes.txt", "doc.pdf", "sub/c.webp", "sub/deeper/d.heic" })
        {
            File.WriteAllText(Path.Combine(_folder, name), string.Empty);
        }

        var discovery = new ImagePathDiscoveryService(new ImageOperationService());
        var known = new HashSet<string> { Path.Combine(_folder, "a.png") };
        var reported = new List<int>();

        // The inputs overlap: c.webp is reached by the walk and named directly yet appears once,
        // missing.png is skipped, a.png is already known, and notes.txt and doc.pdf are left out.
        var found = discovery.FindUniqueImagePaths(
            [_folder, Path.Combine(_folder, "sub", "c.webp"), Path.Combine(_folder, "missing.png")],
            known,
            new SynchronousProgress(reported));
        // With PDF allowed and nothing known, five files come back: a.png, b.JPG, doc.pdf, c.webp
        // and d.heic.
        var withPdf = discovery.FindUniqueImagePaths([_folder], new HashSet<string>(), allowPdf: true);

        Assert.Equal(
            new[] { "b.JPG", "c.webp", "d.heic" },
            found.Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // The reporter receives exactly 1 and then 3.
        Assert.Equal([1, 3], reported);
        Assert.Contains(Path.Combine(_folder, "doc.pdf"), withPdf);
        Assert.Equal(5, withPdf.Count);
    }

    /// <summary>
    /// Records each value on the calling thread; Progress&lt;T&gt; would post its callbacks, so the
    /// list might still be incomplete when the asserts run.
    /// </summary>
    private sealed class SynchronousProgress(List<int> values) : IProgress<int>
    {
        public void Report(int value) => values.Add(value);
    }
}

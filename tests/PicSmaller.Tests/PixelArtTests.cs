/*
 * Runs the pixel-art service end to end on images the tests write themselves: a gradient with a
 * red disc, a speckled square, a three-frame GIF, a broken file and palette files. Each test
 * builds options from Options plus a with-expression, calls GenerateAsync, then reads the written
 * output back with Magick.NET to check its palette, size, outline and frames. The service and its
 * workspace are created per test instance inside a fresh temp folder, and Dispose takes them down
 * before deleting that folder.
 */
using ImageMagick;
using ImageMagick.Drawing;
using PicSmaller.Services;

namespace PicSmaller.Tests;

public sealed class PixelArtTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("pixelart-tests-").FullName;
    private readonly TemporaryImageWorkspace _workspace;
    private readonly ImagePixelArtService _service;

    public PixelArtTests()
    {
        _workspace = new TemporaryImageWorkspace(Path.Combine(_folder, "workspace"));
        // The workspace is initialised before the service is handed it.
        _workspace.Initialize();
        _service = new ImagePixelArtService(_workspace);
    }

    public void Dispose()
    {
        _workspace.CleanupSession();
        // Waiting on the workspace root's background cleanup before the recursive delete keeps
        // that delete from running while files under the folder may still be removed.
        TemporaryImageWorkspace.WaitForBackgroundCleanupAsync(_workspace.RootPath).GetAwaiter().GetResult();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// The options the view model builds by default, for a small cell size.
    /// </summary>
    private static ImagePixelArtOptions Options(string paletteMode = "Auto") =>
        new(4, 8, paletteMode == "Theme" ? "#008A70" : null!, 10, "None", 10, "None", 1, "PNG") { PaletteMode = paletteMode };

    /// <summary>
    /// A horizontal gradient with a red disc and, when asked, a transparent border.
    /// </summary>
    private string CreateSource(int width = 30, int height = 20, bool transparentBorder = false)
    {
        // A GUID name keeps several sources in one test apart; the failure test creates two.
        var path = Path.Combine(_folder, $"source-{Guid.NewGuid():N}.png");
        // Magick.NET's gradient runs top to bottom, so the image is made height wide and width
        // tall; the 90-degree rotation then gives width by height with the gradient running
        // across, so the default 20x30 becomes 30x20.
        using var image = new MagickImage("gradient:#2050C0-#F0E080", (uint)height, (uint)width);
        image.Rotate(90);
        // An alpha channel is switched on so the border that Extent adds can be transparent.
        image.Alpha(AlphaOption.Set);
        // The centre is the image centre and the edge point lies a quarter of the height from the
        // top, so the radius is height/4, which is 5 pixels for the default 20.
        new Drawables().FillColor(MagickColors.Red).Circle(width / 2.0, height / 2.0, width / 2.0, height / 4.0).Draw(image);
        if (transparentBorder)
            image.Extent((uint)width + 16, (uint)height + 16, Gravity.Center, MagickColors.Transparent);
        image.Write(path);
        return path;
    }

    private static List<string> Colors(string path)
    {
        using var image = new MagickImage(path);
        // Pixels with zero alpha are skipped, so a transparent background never counts as a
        // palette color.
        return image.GetPixels().Select(pixel => pixel.ToColor()!).Where(color => color.A > 0)
            .Select(color => $"#{color.R:X2}{color.G:X2}{color.B:X2}").Distinct().ToList();
    }

    [Theory]
    [InlineData("Auto")]
    [InlineData("Theme")]
    [InlineData("Preset")]
    [InlineData("Custom")]
    public async Task GenerateAsync_UsesOnlyTheChosenPalette(string paletteMode)
    {
        // A preset and a custom list are set in every mode, so the assertions pass only if the
        // mode alone decides which palette is used.
        var options = Options(paletteMode) with { PalettePreset = "GameBoy", PaletteColors = ["#000000", "#FFFFFF", "#FF0000"] };

        var result = await _service.GenerateAsync(CreateSource(), options, CancellationToken.None);

        // In Auto mode the expected palette is the result's own, so the subset check passes
        // trivially and only the count range and the file check apply.
        IReadOnlyList<string> palette = paletteMode switch
        {
            "Theme" => PixelArtPalettes.CreateThemeRamp("#008A70", 8),
            "Preset" => PixelArtPalettes.GetPreset("GameBoy").Colors,
            "Custom" => options.PaletteColors,
            _ => result.PaletteColors
        };
        Assert.InRange(result.PaletteColors.Count, 2, 8);
        // Every reported color must come from the chosen palette, though not every palette color
        // has to be used.
        Assert.Subset(palette.ToHashSet(), result.PaletteColors.ToHashSet());
        // The opaque colors in the written file must be exactly the reported palette.
        Assert.Equal(result.PaletteColors.ToHashSet(), Colors(result.OutputPath).ToHashSet());
    }

    [Fact]
    public async Task GenerateAsync_ScalesCellsAndDithersOnlyWhenAsked()
    {
        var source = CreateSource();
        // With only black and white, dithering shows up as extra alternation between the two.
        var options = Options("Custom") with { PaletteColors = ["#000000", "#FFFFFF"] };

        var original = await _service.GenerateAsync(source, options, CancellationToken.None);
        var grid = await _service.GenerateAsync(source, options with { OutputScale = "Grid" }, CancellationToken.None);
        var dithered = await _service.GenerateAsync(source, options with { OutputScale = "Grid", Dithering = "Bayer" }, CancellationToken.None);

        // 30x20 in 4-pixel cells rounds up to 8x5, and Original scales the cells back to the source size.
        Assert.Equal((30, 20), (original.Width, original.Height));
        Assert.Equal((8, 5), (grid.Width, grid.Height));
        Assert.Equal(ImagePixelArtService.CalculateGridSize(30, 20, 4), (grid.Width, grid.Height));
        using var originalImage = new MagickImage(original.OutputPath);
        using var gridImage = new MagickImage(grid.OutputPath);
        using var ditheredImage = new MagickImage(dithered.OutputPath);
        // Pixels (4, 0) and (7, 3) both fall in cell (1, 0), so the Original output must give them
        // that cell's single color.
        Assert.Equal(originalImage.GetPixels().GetPixel(4, 0).ToColor(), originalImage.GetPixels().GetPixel(7, 3).ToColor());
        // The Grid output has one pixel per cell, so its pixel (1, 0) is the same cell's color.
        Assert.Equal(gridImage.GetPixels().GetPixel(1, 0).ToColor(), originalImage.GetPixels().GetPixel(4, 0).ToColor());
        // Without dithering the gradient splits once per row; the Bayer pattern alternates more often.
        Assert.True(Transitions(ditheredImage) > Transitions(gridImage));
    }

    private static int Transitions(MagickImage image)
    {
        var pixels = image.GetPixels();
        // Counts top-row pixels that differ from their left neighbour; an 8-wide grid allows at
        // most 7.
        return Enumerable.Range(1, (int)image.Width - 1)
            .Count(x => !Equals(pixels.GetPixel(x, 0).ToColor(), pixels.GetPixel(x - 1, 0).ToColor()));
    }

    [Fact]
    public async Task GenerateAsync_OutlinesTheSubjectAndCleansIsolatedPixels()
    {
        var source = CreateSource(transparentBorder: true);
        var options = Options() with { OutputScale = "Grid", Outline = "Black", OutlineScope = "Subject" };

        var outlined = await _service.GenerateAsync(source, options, CancellationToken.None);

        // The 46x36 canvas holds the 30x20 subject from cell (2, 2) on; the ring around it turns black.
        using var image = new MagickImage(outlined.OutputPath);
        var pixels = image.GetPixels();
        // Cell (1, 4) lies just left of the subject and belongs to the ring, cell (0, 4) lies
        // further out and stays transparent, and cell (2, 4) is the subject's own edge.
        Assert.Equal(MagickColors.Black, pixels.GetPixel(1, 4).ToColor());
        Assert.Equal(0, pixels.GetPixel(0, 4).ToColor()!.A);
        Assert.NotEqual(MagickColors.Black, pixels.GetPixel(2, 4).ToColor());

        var speckled = Path.Combine(_folder, "speckled.png");
        using (var speck = new MagickImage(MagickColors.White, 5, 5))
        {
            // A single black pixel in the middle of a white 5x5 square, with no neighbour of its
            // color.
            speck.GetPixels().SetPixel(2, 2, [0, 0, 0]);
            speck.Write(speckled);
        }

        // With 1-pixel cells each pixel is its own cell, so only the cleanup can remove the speck,
        // leaving pure white.
        var cleaned = await _service.GenerateAsync(
            speckled,
            Options() with { PixelSize = 1, CleanupIsolatedPixels = true },
            CancellationToken.None);
        Assert.Equal(["#FFFFFF"], Colors(cleaned.OutputPath));
    }

    [Fact]
    public async Task GenerateAsync_ConvertsEveryFrameOfAnAnimatedGif()
    {
        var source = Path.Combine(_folder, "animated.gif");
        using (var frames = new MagickImageCollection())
        {
            foreach (var color in new[] { MagickColors.Red, MagickColors.Lime, MagickColors.Blue })
            {
                // Three solid frames of distinct colors, each with delay 20, so both per-frame
                // output and a kept delay can be detected.
                frames.Add(new MagickImage(color, 16, 16) { AnimationDelay = 20 });
            }

            frames.Write(source);
        }

        var options = Options() with { OutputFormat = "GIF", ProcessAllFrames = true };
        var animated = await _service.GenerateAsync(source, options, CancellationToken.None);
        var still = await _service.GenerateAsync(source, options with { OutputFormat = "PNG" }, CancellationToken.None);

        Assert.True(animated.IsAnimated);
        Assert.EndsWith(".gif", animated.OutputPath);
        using var output = new MagickImageCollection(animated.OutputPath);
        Assert.Equal(3, output.Count);
        // The centre pixels must still differ, so each of the three frames was converted
        // separately.
        Assert.Equal(3, output.Select(frame => frame.GetPixels().GetPixel(8, 8).ToColor()).Distinct().Count());
        Assert.Equal(20u, output[2].AnimationDelay);
        Assert.False(still.IsAnimated);
    }

    [Fact]
    public async Task GenerateAsync_FailsWithoutLeavingAnOutput()
    {
        var broken = Path.Combine(_folder, "broken.png");
        File.WriteAllText(broken, "not an image");

        // ThrowsAnyAsync accepts any MagickException subtype for the unreadable file.
        await Assert.ThrowsAnyAsync<MagickException>(() => _service.GenerateAsync(broken, Options(), CancellationToken.None));
        // Custom mode with no palette colors given is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => _service.GenerateAsync(CreateSource(), Options("Custom"), CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(
            () => _service.GenerateAsync(CreateSource(), Options() with { OutputFormat = "BMP" }, CancellationToken.None));
    }

    [Theory]
    [InlineData(".gpl")]
    [InlineData(".hex")]
    [InlineData(".pal")]
    [InlineData(".txt")]
    public void Palette_ExportsAndImportsTheSameColors(string extension)
    {
        var path = Path.Combine(_folder, "palette" + extension);
        // Assert.Equal on the two lists also checks that the color order survives the round trip.
        var colors = PixelArtPalettes.GetPreset("Pico8").Colors;

        PixelArtPalettes.Write(path, colors, "Pico8");

        Assert.Equal(colors, PixelArtPalettes.Read(path));
    }

    [Fact]
    public void Palette_ImportsAnAdobeColorTableAndRefusesAFileWithoutColors()
    {
        var path = Path.Combine(_folder, "palette.act");
        // A 772-byte Adobe Color Table with two non-zero bytes, which must read back as exactly
        // the two colors asserted below.
        var bytes = new byte[772];
        bytes[3] = 0xFF;
        bytes[769] = 2;
        File.WriteAllBytes(path, bytes);

        Assert.Equal(["#000000", "#FF0000"], PixelArtPalettes.Read(path));
        // path[..^4] drops the .act extension; the text file has a GIMP header but no color line,
        // and reading it must throw.
        File.WriteAllText(path[..^4] + ".txt", "GIMP Palette\nnot a color\n");
        Assert.Throws<InvalidDataException>(() => PixelArtPalettes.Read(path[..^4] + ".txt"));
    }
}

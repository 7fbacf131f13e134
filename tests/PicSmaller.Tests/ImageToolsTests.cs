/*
 * Checks each image job service against sources that Magick.NET draws on the fly, by asserting on
 * the result records and on the files they point to. ImageToolsTestBase gives every test its own
 * temporary folder and an initialized TemporaryImageWorkspace that the services write into, and
 * deletes the folder on Dispose. MakeImage makes HEIC and PDF sources by converting a PNG with
 * ImageConversionService, so those rows also depend on conversion working. ImageToolsPathTests
 * rewrites PATH to hide or replace a tool, so it runs in a non-parallel collection and puts PATH
 * back before the base class deletes the folder.
 */
using ImageMagick;
using ImageMagick.Drawing;
using PicSmaller.Models;
using PicSmaller.Services;
using System.Text;

namespace PicSmaller.Tests;

/// <summary>
/// The compress, convert, resize, crop, watermark and thumbnail jobs, called as the view model calls
/// them, on images made here; the external tools come from PATH (stubs/tools first).
/// </summary>
public sealed class ImageToolsTests : ImageToolsTestBase
{
    /// <summary>
    /// Shared with ImageToolsPathTests. The positional values are the same for every test; only
    /// pngQuality and the lossless flag vary, the flag through the PngLossless initializer, and
    /// Metadata is always "ColorProfile".
    /// </summary>
    internal static ImageCompressionOptions CompressionOptions(bool lossless = false, int pngQuality = 65) =>
        new(60, false, pngQuality, 256, 4, false, 128, 80, 2, 50, 4, false, 50, 4, false, 50, 75, "Zip", 90, 40)
        {
            PngLossless = lossless,
            Metadata = "ColorProfile"
        };

    /// <summary>
    /// The format is the upper-case name of the target, such as "HEIC"; every other value is fixed.
    /// </summary>
    private static ImageConversionOptions ConversionOptions(string format) =>
        new(format, 90, 6, 256, true, 80, 4, false, 60, 4, false, 60, "Zip", 90) { Metadata = "ColorProfile" };

    /// <summary>A 320x240 photo-like picture; the JPEG is stored sideways with an EXIF orientation tag.</summary>
    private string MakeImage(string extension, int width = 320, int height = 240)
    {
        // Each call writes "source" plus the extension into the test folder, so a second call with
        // the same extension overwrites the first file.
        var path = Path.Combine(_folder, "source" + extension);
        // HEIC and PDF sources are not drawn directly. A PNG of the same size is converted, and
        // the converter's OutputPath is returned instead of path.
        if (extension is ".heic" or ".pdf")
            return new ImageConversionService(_workspace)
                .ConvertAsync(MakeImage(".png", width, height), ConversionOptions(extension[1..].ToUpperInvariant()), default)
                .GetAwaiter().GetResult().OutputPath;
        using var frames = new MagickImageCollection();
        // A GIF gets two frames so that it is animated; every other kind gets one.
        for (var i = 0; i < (extension == ".gif" ? 2 : 1); i++)
        {
            // The plasma pattern is random noise, so each run gets a different source with detail
            // that compression can shrink.
            frames.Add(new MagickImage("plasma:red-blue", (uint)width, (uint)height) { AnimationDelay = 20 });
        }

        if (extension == ".jpg")
        {
            // After turning by -90 the stored pixels are 240x320. Orientation 6 (RightTop) tells a
            // reader to turn them back to 320x240, so the EXIF value and the Orientation property
            // are both set to that one value.
            frames[0].Rotate(-90);
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Orientation, (ushort)6);
            frames[0].SetProfile(exif);
            frames[0].Orientation = OrientationType.RightTop;
        }

        // The format is taken from the extension; two frames written to .gif give an animated GIF.
        frames.Write(path);
        return path;
    }

    /// <summary>
    /// Ping reads only the header (size, format, page) without decoding pixels. The caller owns the
    /// returned image and disposes it.
    /// </summary>
    private static MagickImage Ping(string path)
    {
        var image = new MagickImage();
        image.Ping(path);
        return image;
    }

    /// <summary>
    /// Each row gives a source kind, the lossless flag and the EngineName the service must report.
    /// The flag only changes the choice for PNG, where true selects oxipng instead of pngquant.
    /// </summary>
    [Theory]
    [InlineData(".jpg", false, "libvips")]
    [InlineData(".png", false, "pngquant")]
    [InlineData(".png", true, "oxipng")]
    [InlineData(".gif", false, "gifsicle")]
    [InlineData(".webp", false, "libvips")]
    [InlineData(".heic", false, "libheif")]
    [InlineData(".pdf", false, "qpdf")]
    public async Task CompressWritesASmallerFileOfTheSameKind(string extension, bool lossless, string engine)
    {
        var source = MakeImage(extension);

        var result = await new ImageCompressionService(_workspace)
            .CompressAsync(source, CompressionOptions(lossless), default);

        Assert.Equal(engine, result.EngineName);
        Assert.False(result.KeptOriginal);
        // The result must be strictly smaller, which the noisy plasma sources leave room for.
        Assert.True(result.CompressedBytes < result.OriginalBytes);
        if (extension == ".pdf")
        {
            // Latin-1 maps each byte to one character, so binary bytes after the marker cannot
            // break the prefix check.
            Assert.StartsWith("%PDF", Encoding.Latin1.GetString(File.ReadAllBytes(result.OutputPath), 0, 8));
            return;
        }

        // The JPEG comes out upright: its tag is gone, so the pixels have to be turned.
        using var output = Ping(result.OutputPath);
        // For most kinds this only checks that compression kept 320x240. For the JPEG the stored
        // pixels were 240x320, so 320x240 here means they were turned.
        Assert.Equal((320u, 240u), (output.Width, output.Height));
    }

    [Fact]
    public async Task PngThatCannotReachTheMinimumQualityKeepsTheOriginal()
    {
        var source = MakeImage(".png");

        // pngquant exits 99 when 2 colours cannot reach quality 80.
        var result = await new ImageCompressionService(_workspace)
            .CompressAsync(source, CompressionOptions(pngQuality: 100) with { PngColors = 2 }, default);

        // Falling back must not fail: KeptOriginal is set and the output holds exactly the
        // source's bytes.
        Assert.True(result.KeptOriginal);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(result.OutputPath));
    }

    /// <summary>
    /// Each row pairs a target format with bytes from its file header. They are searched anywhere
    /// in the first 16 bytes because the HEIC brand follows the 4-byte size of its ftyp box rather
    /// than starting the file.
    /// </summary>
    [Theory]
    [InlineData("JPEG", "\u00FF\u00D8\u00FF")]
    [InlineData("GIF", "GIF8")]
    [InlineData("HEIC", "ftypheic")]
    [InlineData("PDF", "%PDF")]
    public async Task ConvertWritesTheTargetFormat(string format, string signature)
    {
        var source = MakeImage(".png");

        var result = await new ImageConversionService(_workspace).ConvertAsync(source, ConversionOptions(format), default);

        Assert.Contains(signature, Encoding.Latin1.GetString(File.ReadAllBytes(result.OutputPath), 0, 16));
        // The reported size must equal the 320x240 source, so conversion alone must not resize.
        Assert.Equal((320, 240), (result.Width, result.Height));
    }

    /// <summary>
    /// Sources are 200x100. Setting the long side to 160 keeps the 2:1 shape and gives 160x80; the
    /// SetSize rows expect exactly the box asked for, with both Cover and Contain.
    /// </summary>
    [Theory]
    [InlineData(".gif", "SetLong", "Cover", 160, 80)]
    [InlineData(".gif", "SetSize", "Cover", 60, 60)]
    [InlineData(".jpg", "SetSize", "Contain", 100, 100)]
    [InlineData(".heic", "SetSize", "Contain", 100, 100)]
    public async Task ResizeGivesTheRequestedSize(string extension, string method, string fit, int width, int height)
    {
        var source = MakeImage(extension, 200, 100);

        var result = await new ImageResizeService(_workspace).ResizeAsync(
            source, new ImageResizeOptions(method, width, height, 1, 160, true) { Fit = fit }, default);

        // Page is the GIF's logical screen, which must shrink with the frames.
        using var output = Ping(result.OutputPath);
        Assert.Equal((width, height), (result.ProcessedWidth, result.ProcessedHeight));
        Assert.Equal(((uint)width, (uint)height), (output.Width, output.Height));
        // For a GIF the page is the logical screen; if it stayed 200x100 around smaller frames,
        // viewers would show empty space.
        Assert.True(output.Page.Width <= width && output.Page.Height <= height);
    }

    [Fact]
    public async Task CropCutsTheBoxAroundTheSubject()
    {
        var source = MakeImage(".png");

        var result = await new ImageResizeService(_workspace).CropAsync(
            source, new ImageCropOptions("Size", 100, 80, 1, 1, "Auto"), default);

        using var output = Ping(result.OutputPath);
        // The "Size" crop must give exactly 100x80 from the 320x240 plasma source.
        Assert.Equal((100u, 80u), (output.Width, output.Height));

        // A photo stored sideways is cropped upright, around the red square on its left.
        var sideways = Path.Combine(_folder, "sideways.jpg");
        // A gray 320x240 picture with a 60x60 red square spanning x 20 to 80 and y 90 to 150.
        using (var photo = new MagickImage(MagickColors.Gray, 320, 240))
        {
            photo.Draw(new Drawables().FillColor(MagickColors.Red).Rectangle(20, 90, 80, 150));
            // Stored sideways like MakeImage's JPEG, so an auto crop that ignored the tag would
            // look for the square in the wrong place.
            photo.Rotate(-90);
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Orientation, (ushort)6);
            photo.SetProfile(exif);
            photo.Orientation = OrientationType.RightTop;
            photo.Write(sideways);
        }

        result = await new ImageResizeService(_workspace).CropAsync(
            sideways, new ImageCropOptions("Size", 100, 100, 1, 1, "Auto"), default);

        using var upright = new MagickImage(result.OutputPath);
        // (50, 50) is the middle of the 100x100 crop. Because the box is centred on the 60x60
        // square, that pixel must be red: R above 200 and G below 60. The colour is printed if the
        // check fails.
        var centre = upright.GetPixels().GetPixel(50, 50).ToColor()!;
        Assert.True(centre.R > 200 && centre.G < 60, centre.ToString());
    }

    [Theory]
    [InlineData("Text", "Single")]
    [InlineData("Image", "Tile")]
    public async Task WatermarkChangesThePicture(string type, string layout)
    {
        var source = Path.Combine(_folder, "gray.png");
        // A plain gray source, so any pixel the watermark touches shows up as a difference.
        using (var gray = new MagickImage(MagickColors.Gray, 320, 240))
            gray.Write(source);
        var mark = Path.Combine(_folder, "mark.png");
        // A white 40x20 mark, used only by the Image row.
        using (var white = new MagickImage(MagickColors.White, 40, 20))
            white.Write(mark);

        var result = await new ImageWatermarkService(_workspace).ApplyAsync(
            source, new ImageWatermarkOptions(type, "PicSmaller", "DejaVu Sans", "#FFFFFF", mark, layout, "BottomRight", 80, 12, 100), default);

        using var before = new MagickImage(source);
        using var after = new MagickImage(result.OutputPath);
        // Watermarking must not change the 320x240 size.
        Assert.Equal((320u, 240u), (after.Width, after.Height));
        // The Absolute metric counts differing pixels, so zero would mean nothing was drawn.
        Assert.NotEqual(0, after.Compare(before, ErrorMetric.Absolute));
    }

    [Fact]
    public async Task ThumbnailIsASmallPng()
    {
        // The JPEG source is stored as 240x320 with an orientation tag.
        var path = await new ImageThumbnailService(_workspace).GenerateAsync(MakeImage(".jpg"), default);

        using var output = Ping(path);
        // 128x96 means the thumbnail was turned upright and scaled so that 320x240 becomes 128x96,
        // a factor of 0.4, and was written as PNG.
        Assert.Equal((MagickFormat.Png, 128u, 96u), (output.Format, output.Width, output.Height));
    }

    [Fact]
    public async Task ToolThatFailsGivesItsMessageAndLeavesNoOutput()
    {
        var source = Path.Combine(_folder, "broken.gif");
        // A .gif name with text content, so the compressor is chosen for GIF and gifsicle then
        // fails on the input.
        File.WriteAllText(source, "not a gif");

        var error = await Assert.ThrowsAsync<ExternalProcessException>(() =>
            new ImageCompressionService(_workspace).CompressAsync(source, CompressionOptions(), default));

        Assert.Contains("gifsicle", error.Message);
        // Outputs are matched by the source stem followed by a hyphen, so a partial file from the
        // failed run would be found here.
        Assert.Empty(Directory.GetFiles(_workspace.SessionPath, "broken-*"));
    }
}

/// <summary>
/// These change PATH, so they run alone, after the others.
/// </summary>
[CollectionDefinition(DisableParallelization = true)]
public sealed class ToolPathCollection;

[Collection(typeof(ToolPathCollection))]
public sealed class ImageToolsPathTests : ImageToolsTestBase
{
    /// <summary>
    /// Read when the instance is built, before any test changes PATH; it can be null, and null is
    /// written back as is.
    /// </summary>
    private readonly string? _path = Environment.GetEnvironmentVariable("PATH");

    public override void Dispose()
    {
        // PATH is restored before base.Dispose deletes the folder, so later tests in the process
        // see the original PATH again.
        Environment.SetEnvironmentVariable("PATH", _path);
        base.Dispose();
    }

    /// <summary>
    /// A valid one-frame 20x20 red GIF, so only the tool's absence or behaviour decides how the
    /// test ends.
    /// </summary>
    private string MakeGif()
    {
        var source = Path.Combine(_folder, "source.gif");
        using var image = new MagickImage(MagickColors.Red, 20, 20);
        image.Write(source);
        return source;
    }

    [Fact]
    public async Task MissingToolIsNamed()
    {
        // PATH now holds only the test folder, which has no gifsicle, so the lookup must fail with
        // a FileNotFoundException that names the tool.
        Environment.SetEnvironmentVariable("PATH", _folder);

        var error = await Assert.ThrowsAsync<FileNotFoundException>(() =>
            new ImageCompressionService(_workspace).CompressAsync(MakeGif(), ImageToolsTests.CompressionOptions(), default));

        Assert.Contains("gifsicle", error.Message);
    }

    [Fact]
    public async Task CancellationEndsTheTool()
    {
        var tool = Path.Combine(_folder, "gifsicle");
        // A script named like the tool that sleeps for 30 seconds. exec replaces the shell with
        // sleep, so ending the started process ends the sleep. SetUnixFileMode is Unix only.
        File.WriteAllText(tool, "#!/bin/sh\nexec sleep 30\n");
        File.SetUnixFileMode(tool, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // The folder goes first so that this script is found before any real gifsicle, while the
        // other tools on PATH stay reachable.
        Environment.SetEnvironmentVariable("PATH", _folder + Path.PathSeparator + _path);
        // The token cancels after 300 ms, while the script is still sleeping.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
        var started = DateTime.UtcNow;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ImageCompressionService(_workspace).CompressAsync(MakeGif(), ImageToolsTests.CompressionOptions(), cancellation.Token));

        // Finishing well under the 30-second sleep shows the tool was ended rather than waited
        // for.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(10));
        Assert.Empty(Directory.GetFiles(_workspace.SessionPath, "source-*"));
    }
}

/// <summary>
/// A temporary folder with a workspace in it, deleted with everything in it after each test.
/// </summary>
public abstract class ImageToolsTestBase : IDisposable
{
    /// <summary>
    /// Field initializers run before the constructor, so the folder exists when the workspace is
    /// built in its "work" subfolder.
    /// </summary>
    protected readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-tools-").FullName;
    protected readonly TemporaryImageWorkspace _workspace;

    protected ImageToolsTestBase()
    {
        _workspace = new TemporaryImageWorkspace(Path.Combine(_folder, "work"));
        _workspace.Initialize();
    }

    /// <summary>
    /// Virtual so that ImageToolsPathTests can restore PATH first; the recursive delete also
    /// removes the workspace and every output.
    /// </summary>
    public virtual void Dispose() => Directory.Delete(_folder, recursive: true);
}

/*
 * Drives MainWindowViewModel in Avalonia headless tests, once per function. StartAsync makes a
 * fresh workspace and settings file in the test folder, picks the function and adds the files;
 * RunAsync then executes the current options and opens every output. The image helpers write
 * sources whose content makes each option's effect measurable.
 */
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using ImageMagick;
using PicSmaller.Models;
using PicSmaller.Services;
using PicSmaller.ViewModels;

namespace PicSmaller.Tests;

/// <summary>
/// One run per function through the view model, with its options set through the members the
/// option panels of MainWindow.axaml bind. Adding files runs the active function once with its
/// defaults; the test then changes two options and runs it again as the Run button does.
/// </summary>
public sealed class OptionPanelsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-panels-").FullName;
    /// <summary>
    /// Kept so that Dispose can release the view model made by StartAsync.
    /// </summary>
    private MainWindowViewModel? _viewModel;

    public void Dispose()
    {
        // The view model is disposed before the folder holding its workspace and settings is
        // deleted.
        _viewModel?.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [AvaloniaFact]
    public async Task Compress_QualitySliderAndMetadataCards()
    {
        // The active function is chosen before files are added, because adding runs it with its
        // defaults and gives the outputs measured below.
        var vm = await StartAsync("Compress", Image("a.jpg", 320, 240, exif: true), Image("b.jpg", 240, 320, exif: true));
        var defaultSizes = vm.Files.Select(file => new FileInfo(file.ProcessedLocalPath!).Length).ToArray();
        // With default settings EXIF is stripped from both outputs.
        Assert.All(vm.Files, file => Assert.Null(new MagickImage(file.ProcessedLocalPath!).GetExifProfile()));

        vm.JpegQuality = 40;
        vm.SetCompressionMetadataCommand.Execute("All");
        var outputs = await RunAsync(vm);

        // Quality 40 makes each output smaller than its default-quality output. This depends on
        // the sources having been written at quality 98.
        Assert.All(vm.Files.Zip(defaultSizes), pair => Assert.True(new FileInfo(pair.First.ProcessedLocalPath!).Length < pair.Second));
        // "All" metadata keeps the EXIF profile that the default run removed.
        Assert.All(outputs, output => Assert.NotNull(output.GetExifProfile()));
    }

    [AvaloniaFact]
    public async Task Resize_PercentageCardAndPercentBox()
    {
        var vm = await StartAsync("Resize", Image("a.png", 400, 300), Image("b.jpg", 300, 400));

        vm.SetResizeMethodCommand.Execute("SetPercent");
        vm.ResizePercent = "25";
        var outputs = await RunAsync(vm);

        // 25% of 400x300 gives 100x75, and of 300x400 gives 75x100; outputs follow the order of
        // Files.
        Assert.Equal([(100u, 75u), (75u, 100u)], outputs.Select(output => (output.Width, output.Height)));
    }

    [AvaloniaFact]
    public async Task Crop_SizeBoxesAndPositionGrid()
    {
        var vm = await StartAsync("Crop", Halves("a.png", 400, 300), Halves("b.png", 300, 200));

        vm.CropWidth = "100";
        vm.CropHeight = "80";
        vm.SetCropPositionCommand.Execute("TopRight");
        var outputs = await RunAsync(vm);

        // The right half of each image is blue, so a top-right crop holds no red.
        Assert.All(outputs, output =>
        {
            Assert.Equal((100u, 80u), (output.Width, output.Height));
            // A 100x80 box at the top right stays inside the blue right half of both sources (200
            // and 150 wide), so its mean blue is near 255 and its mean red near 0.
            Assert.True(Mean(output, PixelChannel.Blue) > 250 && Mean(output, PixelChannel.Red) < 5);
        });
    }

    [AvaloniaFact]
    public async Task Convert_TargetFormatCardAndLosslessCheckBox()
    {
        var vm = await StartAsync("Convert", Image("a.png", 160, 120), Image("b.png", 120, 160));

        await vm.SetTargetFormatCommand.ExecuteAsync("WEBP");
        vm.ConvertWebpLossless = true;
        var outputs = await RunAsync(vm);

        Assert.All(outputs.Zip(vm.Files), pair =>
        {
            Assert.Equal(MagickFormat.WebP, pair.First.Format);
            using var original = new MagickImage(pair.Second.LocalPath);
            // Lossless WebP must match the PNG source pixel for pixel: the Absolute count of
            // differing pixels is zero.
            Assert.Equal(0, pair.First.Compare(original, ErrorMetric.Absolute));
        });
    }

    [AvaloniaFact]
    public async Task PixelArt_PixelSizeSliderAndGridOutputCard()
    {
        var vm = await StartAsync("PixelArt", Image("a.png", 120, 80), Image("b.jpg", 200, 100));

        vm.PixelArtPixelSize = 10;
        vm.SetPixelArtOutputScaleCommand.Execute("Grid");
        var outputs = await RunAsync(vm);

        // The Grid output is one pixel per 10x10 block: 120x80 gives 12x8, and 200x100 gives
        // 20x10.
        Assert.Equal([(12u, 8u), (20u, 10u)], outputs.Select(output => (output.Width, output.Height)));

        // An opaque picture has no subject edge, so a subject-only outline leaves it as it was.
        vm.SetPixelArtOutlineCommand.Execute("Black");
        vm.SetPixelArtOutlineScopeCommand.Execute("Subject");
        var outlined = await RunAsync(vm);
        // Each outlined output is compared with the previous run's, and not one pixel may differ.
        Assert.All(outlined.Zip(outputs), pair => Assert.Equal(0, pair.First.Compare(pair.Second, ErrorMetric.Absolute)));
    }

    [AvaloniaFact]
    public async Task Watermark_ColorPickerAndPositionGrid()
    {
        var vm = await StartAsync("Watermark", Blank("a.png", 400, 300), Blank("b.jpg", 300, 300));

        vm.WatermarkTextColorValue = Colors.Red;
        vm.SetWatermarkPositionCommand.Execute("TopLeft");
        var outputs = await RunAsync(vm);

        // Red text on white leaves red above green only where the text is: the top-left quarter.
        Assert.All(outputs, output =>
        {
            // Half of each side; the two CloneArea calls take the top-left and bottom-right
            // quarters.
            var (width, height) = (output.Width / 2, output.Height / 2);
            using var topLeft = output.CloneArea(new MagickGeometry(0, 0, width, height));
            using var bottomRight = output.CloneArea(new MagickGeometry((int)width, (int)height, width, height));
            // On plain white, red and green means are both 255, so a gap above 1 only comes from
            // the red text.
            Assert.True(Mean(topLeft, PixelChannel.Red) - Mean(topLeft, PixelChannel.Green) > 1);
            Assert.True(Mean(bottomRight, PixelChannel.Red) - Mean(bottomRight, PixelChannel.Green) < 0.5);
        });
    }

    /// <summary>
    /// A trial user who picks an AI function, or presses Run on one, is asked to activate; closing
    /// the prompt leaves the function unchosen and the files as they were.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("Upscale")]
    public async Task AiFunctions_StopAtTheLicenceGate(string function)
    {
        var vm = await StartAsync("Compress", Image("a.png", 64, 48), Image("b.png", 48, 64));
        var outputs = vm.Files.Select(file => file.ProcessedLocalPath).ToArray();
        var prompts = new List<LicenseEntitlement>();
        // Records each entitlement asked for and answers false, as if the prompt were closed
        // without activating.
        vm.ShowActivationPromptAsync = entitlement =>
        {
            prompts.Add(entitlement);
            return Task.FromResult(false);
        };
        await vm.SetActiveFunctionCommand.ExecuteAsync(function);
        // The refused choice leaves Compress active.
        Assert.Equal("Compress", vm.ActiveFunction);

        // As after a licence lapsed while the function was open.
        vm.ActiveFunction = function;
        // A run with the function forced on must meet the gate again.
        await vm.ExecuteOperationCommand.ExecuteAsync(null);

        // Files added while the function stays chosen meet the same gate.
        await vm.AddImageFilesAsync([Image("c.png", 32, 32)]);

        var entitlement = Enum.Parse<LicenseEntitlement>(function);
        // One prompt each for choosing, running and adding files.
        Assert.Equal([entitlement, entitlement, entitlement], prompts);
        // The first two files keep the paths of their initial Compress outputs.
        Assert.Equal(outputs, vm.Files.Take(2).Select(file => file.ProcessedLocalPath));
        Assert.False(vm.Files[2].HasProcessedOutput);
    }

    private async Task<MainWindowViewModel> StartAsync(string function, params string[] paths)
    {
        // The workspace and settings.json live in the test folder, so each test starts from its
        // own settings and Dispose removes both.
        var workspace = new TemporaryImageWorkspace(Path.Combine(_folder, "workspace"));
        workspace.Initialize();
        var settingsService = new AppSettingsService(Path.Combine(_folder, "settings.json"));
        _viewModel = new MainWindowViewModel(workspace, settingsService, settingsService.LoadOrCreate());
        await _viewModel.SetActiveFunctionCommand.ExecuteAsync(function);
        await _viewModel.AddImageFilesAsync(paths);
        return _viewModel;
    }

    private static async Task<MagickImage[]> RunAsync(MainWindowViewModel vm)
    {
        await vm.ExecuteOperationCommand.ExecuteAsync(null);
        Assert.All(vm.Files, file => Assert.True(file.HasProcessedOutput));
        // Opened after the check above, so each path is known to exist; the images are returned to
        // the caller undisposed.
        return vm.Files.Select(file => new MagickImage(file.ProcessedLocalPath!)).ToArray();
    }

    private string Image(string name, int width, int height, bool exif = false)
    {
        // Random plasma at quality 98, so a later lower quality has room to shrink the file.
        using var image = new MagickImage("plasma:", (uint)width, (uint)height) { Quality = 98 };
        if (exif)
        {
            var profile = new ExifProfile();
            // A Software tag gives the metadata options something to strip or keep.
            profile.SetValue(ExifTag.Software, "PicSmaller tests");
            image.SetProfile(profile);
        }

        return Write(image, name);
    }

    private string Blank(string name, int width, int height)
    {
        using var image = new MagickImage(MagickColors.White, (uint)width, (uint)height);
        return Write(image, name);
    }

    private string Halves(string name, int width, int height)
    {
        using var image = new MagickImage(MagickColors.Red, (uint)width, (uint)height);
        using var right = new MagickImage(MagickColors.Blue, (uint)width / 2, (uint)height);
        // The blue image covers the right half from x = width / 2; every width used here is even.
        image.Composite(right, width / 2, 0);
        return Write(image, name);
    }

    private string Write(MagickImage image, string name)
    {
        var path = Path.Combine(_folder, name);
        image.Write(path);
        return path;
    }

    /// <summary>
    /// Channel mean of an 8-bit image, in the range 0 to 255, which the thresholds in the tests
    /// assume.
    /// </summary>
    private static double Mean(IMagickImage<byte> image, PixelChannel channel) => image.Statistics().GetChannel(channel)!.Mean;
}

/*
 * Checks the upscaling, watermark removal and background removal services against small models
 * shipped beside the test binaries, and checks how ModelAssetService handles a corrupt file and an
 * interrupted, resumed and mismatched download. Each test instance gets its own temporary folder
 * and an initialized workspace, which Dispose cleans up. CreateImage writes the source PNGs, and
 * PixelAt reads single pixels back from the outputs. ModelServer passes every HTTP request to a
 * per-test handler, and ReportNow hands progress reports straight to the test.
 */
using System.Net;
using System.Net.Sockets;
using ImageMagick;
using ImageMagick.Drawing;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.Tests;

/// <summary>
/// Runs the AI services on the tiny stand-in models under Models/ (made by make_models.py), laid
/// out as the shipped Resources/Models/models.json names them.
/// </summary>
public sealed class AiToolsTests : IDisposable
{
    /// <summary>
    /// Read-only model files that the model-running tests share and that the download test's server
    /// reads from; tests that write or delete models use a folder under _folder instead.
    /// </summary>
    private static readonly string ModelsPath = Path.Combine(AppContext.BaseDirectory, "Models");
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder for source
    /// images, the workspace and any writable models folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("picsmaller-ai-").FullName;
    private readonly TemporaryImageWorkspace _workspace;

    public AiToolsTests()
    {
        // The workspace lives inside _folder so the recursive delete in Dispose also removes it,
        // and Initialize runs before any service receives it.
        _workspace = new TemporaryImageWorkspace(Path.Combine(_folder, "work"));
        _workspace.Initialize();
    }

    private static CancellationToken Token => TestContext.Current.CancellationToken;

    public void Dispose()
    {
        // The session is cleaned up and its background cleanup awaited before the folder is
        // deleted, so the recursive delete does not run while that cleanup still works inside
        // _folder.
        _workspace.CleanupSession();
        TemporaryImageWorkspace.WaitForBackgroundCleanupAsync(_workspace.RootPath).GetAwaiter().GetResult();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public async Task UpscalesTwoAndFourTimes()
    {
        var source = CreateImage(new MagickColor(0, 0, 255), new MagickColor(255, 0, 0));
        using var models = new ModelAssetService(ModelsPath);
        using var service = new ImageUpscalingService(_workspace, models);

        var twice = await service.UpscaleAsync(source, new ImageUpscalingOptions(2, "Standard"), Token);
        var fourTimes = await service.UpscaleAsync(source, new ImageUpscalingOptions(4, "Detailed"), Token);

        // The source is 64x48, so a scale of 2 gives 128x96 and a scale of 4 gives 256x192.
        Assert.Equal((128, 96), (twice.Width, twice.Height));
        Assert.Equal((256, 192), (fourTimes.Width, fourTimes.Height));
        // Output (128, 96) at 4x maps back to source (32, 24), inside the square spanning 24..39
        // by 16..31, so it must stay red; (8, 8) maps to (2, 2), which is blue background.
        Assert.Equal(new MagickColor(255, 0, 0), PixelAt(fourTimes.OutputPath, 128, 96));
        Assert.Equal(new MagickColor(0, 0, 255), PixelAt(fourTimes.OutputPath, 8, 8));
    }

    [Fact]
    public async Task RemovesWatermark()
    {
        // The stand-in detector marks bright pixels, and its repair paints them black.
        var source = CreateImage(new MagickColor(100, 100, 100), MagickColors.White);
        using var models = new ModelAssetService(ModelsPath);
        using var service = new ImageWatermarkRemovalService(_workspace, models);

        var result = await service.RemoveAsync(source, new ImageWatermarkRemovalOptions("Standard", "Balanced"), Token);

        Assert.True(result.WatermarkDetected);
        // (32, 24) is the middle of the white square, and (2, 2) is grey background that must come
        // through unchanged.
        Assert.True(PixelAt(result.OutputPath, 32, 24).R < 30);
        Assert.Equal(new MagickColor(100, 100, 100), PixelAt(result.OutputPath, 2, 2));
    }

    [Fact]
    public async Task RemovesBackgroundToTransparentOrSolid()
    {
        // The stand-in matte keeps dark pixels, so the dark red square is the subject.
        var source = CreateImage(MagickColors.White, new MagickColor(128, 0, 0));
        using var models = new ModelAssetService(ModelsPath);
        using var service = new ImageBackgroundRemovalService(_workspace, models);

        var transparent = await service.RemoveAsync(source, new ImageBackgroundRemovalOptions("Transparent", "#FFFFFF", "Standard"), Token);
        var solid = await service.RemoveAsync(source, new ImageBackgroundRemovalOptions("Solid", "#00FF00", "High"), Token);

        Assert.Equal((64, 48), (transparent.Width, transparent.Height));
        // The white background at (2, 2) becomes fully transparent in one run and the requested
        // #00FF00 in the other, while the subject at (32, 24) keeps its colour.
        Assert.Equal(0, PixelAt(transparent.OutputPath, 2, 2).A);
        Assert.Equal(new MagickColor(128, 0, 0), PixelAt(transparent.OutputPath, 32, 24));
        Assert.Equal(new MagickColor(0, 255, 0), PixelAt(solid.OutputPath, 2, 2));
        Assert.Equal(new MagickColor(128, 0, 0), PixelAt(solid.OutputPath, 32, 24));
    }

    [Fact]
    public async Task CorruptModelIsDeletedAndReportedMissing()
    {
        var source = CreateImage(MagickColors.White, MagickColors.Black);
        // A fresh, empty models folder keeps the deletion this test expects away from the shared
        // models.
        using var models = new ModelAssetService(Path.Combine(_folder, "models"));
        var asset = models.GetRequiredAssets(ModelFeature.BackgroundRemoval, "Standard").Single();
        var path = models.GetAssetPath(asset);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A zero-filled file of the asset's declared size sits at the asset path, so the test
        // covers a present but wrong file rather than an absent one.
        File.WriteAllBytes(path, new byte[asset.Size]);
        using var service = new ImageBackgroundRemovalService(_workspace, models);

        var error = await Assert.ThrowsAsync<ModelAssetsMissingException>(() => service.RemoveAsync(
            source, new ImageBackgroundRemovalOptions("Transparent", "#FFFFFF", "Standard"), Token));

        Assert.Equal(ModelFeature.BackgroundRemoval, error.Feature);
        Assert.False(File.Exists(path));
        Assert.False(models.AreAvailable(ModelFeature.BackgroundRemoval, "Standard"));
    }

    [Fact]
    public async Task DownloadResumesAfterCancelAndDeletesMismatchedFile()
    {
        // Handlers run concurrently on the thread pool, so each request's Range header, or "none"
        // when there is none, is recorded under a lock in arrival order.
        var ranges = new List<string>();
        var firstResponseSent = 0;
        var releaseFirstResponse = new TaskCompletionSource();
        using var server = new ModelServer(async context =>
        {
            var bytes = File.ReadAllBytes(Path.Combine(ModelsPath, context.Request.Url!.AbsolutePath.TrimStart('/')));
            if (context.Request.Url.AbsolutePath.EndsWith("lama.onnx", StringComparison.Ordinal))
            {
                // The last byte of lama.onnx is flipped on every request, so its size stays right
                // but its content never matches.
                bytes[^1] ^= 0xFF;
            }

            var range = context.Request.Headers["Range"];
            lock (ranges)
            {
                ranges.Add(range ?? "none");
            }

            // "bytes=100-" gives a start of 100; with no header the whole file is sent with status
            // 200.
            var start = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            context.Response.StatusCode = start > 0 ? 206 : 200;
            context.Response.ContentLength64 = bytes.Length - start;
            // Interlocked.Exchange turns the flag from 0 to 1 exactly once, so only the first
            // request of the whole test gets the truncated response.
            if (Interlocked.Exchange(ref firstResponseSent, 1) == 0)
            {
                // The first response stops half way and never ends, so the client cancels it.
                await context.Response.OutputStream.WriteAsync(bytes.AsMemory(0, 100));
                await context.Response.OutputStream.FlushAsync();
                await releaseFirstResponse.Task;
                context.Response.Abort();
                return;
            }

            await context.Response.OutputStream.WriteAsync(bytes.AsMemory(start));
            context.Response.Close();
        });
        using var models = new ModelAssetService(Path.Combine(_folder, "models"), server.Address);
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(Token);

        // The progress callback cancels on the first report with any bytes, and the first response
        // stalls after 100 bytes, so cancellation lands part-way through the file.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => models.DownloadAsync(
            ModelFeature.Upscaling, "Standard",
            new ReportNow(progress => { if (progress.DownloadedBytes > 0) cancellation.Cancel(); }),
            cancellation.Token));
        // Releasing the stalled handler lets it abort its response and finish instead of waiting
        // for the rest of the test.
        releaseFirstResponse.SetResult();
        var saved = models.GetDownloadProgress(ModelFeature.Upscaling, "Standard");
        // The partial file must hold at least one byte and less than the full file, which is what
        // makes the next call a resume.
        Assert.InRange(saved.DownloadedBytes, 1, saved.TotalBytes - 1);
        Assert.False(models.AreAvailable(ModelFeature.Upscaling, null));

        var reports = new List<ModelDownloadProgress>();
        await models.DownloadAsync(ModelFeature.Upscaling, "Standard", new ReportNow(reports.Add), Token);
        // ranges[0] is the cancelled request, so ranges[1] must resume at exactly the byte count
        // saved from it.
        Assert.Equal($"bytes={saved.DownloadedBytes}-", ranges[1]);
        // The last report must equal this exact value, so any change to the file's size or to the
        // final report's contents fails here.
        Assert.Equal(new ModelDownloadProgress("upscale-x4-standard.onnx", 195, 195, 1, 1, 1), reports[^1]);
        // After the Standard download the feature counts as available when no quality is named,
        // while Detailed, whose file was never fetched, does not.
        Assert.True(models.AreAvailable(ModelFeature.Upscaling, null));
        Assert.False(models.AreAvailable(ModelFeature.Upscaling, "Detailed"));

        // lama.onnx comes with a flipped byte: it is deleted and reported, segmenter.onnx stays.
        await Assert.ThrowsAsync<InvalidDataException>(() => models.DownloadAsync(
            ModelFeature.WatermarkRemoval, null, null, Token));
        var lama = models.GetRequiredAssets(ModelFeature.WatermarkRemoval).Single(asset => asset.FileName == "lama.onnx");
        Assert.False(File.Exists(models.GetAssetPath(lama)));
        // Neither the final file nor its .partial may remain after the mismatch, so a later
        // download starts from zero.
        Assert.False(File.Exists(models.GetAssetPath(lama) + ".partial"));
        // One completed file means segmenter.onnx was kept even though lama.onnx failed.
        Assert.Equal(1, models.GetDownloadProgress(ModelFeature.WatermarkRemoval, null).CompletedFileCount);
    }

    /// <summary>
    /// A 64x48 PNG of one colour with a 16x16 square of another in its middle.
    /// </summary>
    private string CreateImage(MagickColor background, MagickColor square)
    {
        using var image = new MagickImage(background, 64, 48);
        // A 16x16 square is centred when it starts at ((64 - 16) / 2, (48 - 16) / 2) = (24, 16),
        // and Rectangle takes the inclusive corner (39, 31).
        new Drawables().FillColor(square).Rectangle(24, 16, 39, 31).Draw(image);
        // A GUID name lets one test write several source images into the same folder without
        // clashes.
        var path = Path.Combine(_folder, $"{Guid.NewGuid():N}.png");
        image.Write(path, MagickFormat.Png);
        return path;
    }

    private static IMagickColor<byte> PixelAt(string path, int x, int y)
    {
        using var image = new MagickImage(path);
        // The whole file is decoded on each call, and ToColor's nullable result is taken as
        // present for any pixel inside the image.
        return image.GetPixels().GetPixel(x, y).ToColor()!;
    }

    /// <summary>
    /// Reports on the calling thread, unlike Progress&lt;T&gt;, so a test sees every report in order.
    /// </summary>
    private sealed class ReportNow(Action<ModelDownloadProgress> report) : IProgress<ModelDownloadProgress>
    {
        /// <summary>
        /// The delegate runs on the reporting thread before Report returns, so cancelling inside it
        /// takes effect in the same read loop.
        /// </summary>
        public void Report(ModelDownloadProgress value) => report(value);
    }

    /// <summary>
    /// An HTTP server on 127.0.0.1 standing in for the model host; each request goes to the handler.
    /// </summary>
    private sealed class ModelServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public ModelServer(Func<HttpListenerContext, Task> handle)
        {
            // HttpListener takes no port 0, so a loopback listener is bound to any free port, and
            // that port is then released for HttpListener to use.
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            // Closing the listener makes GetContextAsync throw, which ends this loop and its task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var context = await _listener.GetContextAsync();
                    // Each request runs on its own task so the stalled first response does not
                    // hold up later requests, and handler exceptions are swallowed so an aborted
                    // response cannot fault the test.
                    _ = Task.Run(async () =>
                    {
                        try { await handle(context); } catch { }
                    });
                }
            });
        }

        public string Address { get; }

        public void Dispose() => _listener.Close();
    }
}

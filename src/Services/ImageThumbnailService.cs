/*
 * Creates a small PNG thumbnail for an image or PDF in the temporary workspace and returns its
 * path. GenerateAsync chooses a route from the lowercased extension. PDFs are rendered on the
 * image operation thread, GIF and WebP go through the resize service, and other formats are
 * decoded by the preview loader, whose PNG bytes are written out. Every route runs inside one
 * static semaphore shared by all instances. The PDF and default routes delete their own output
 * file if a later step fails.
 */
namespace PicSmaller.Services;

public sealed class ImageThumbnailService
{
    /// <summary>
    /// Target size in pixels for the fixed side of a thumbnail.
    /// </summary>
    private const int ThumbnailPixelSize = 128;
    private readonly TemporaryImageWorkspace _temporaryImageWorkspace;
    private readonly ImageResizeService _imageResizeService;
    private readonly PreviewImageLoaderService _previewImageLoader = new();

    public ImageThumbnailService(TemporaryImageWorkspace temporaryImageWorkspace)
    {
        _temporaryImageWorkspace = temporaryImageWorkspace;
        _imageResizeService = new ImageResizeService(temporaryImageWorkspace);
    }

    public async Task<string> GenerateAsync(string sourcePath, CancellationToken cancellationToken)
    {
        // A shared gate limits how many thumbnails are built at once across all instances; with 8
        // processors that is 4, with 1 or 2 it is 1. No step waits for the caller's thread, so
        // the gate is released even while that thread is busy.
        await GenerationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Lowercasing lets ".PDF" and ".pdf" take the same route. A path with no extension
            // gives an empty string and falls through to the default route.
            var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
            if (extension == ".pdf")
            {
                return await GeneratePdfThumbnailAsync(sourcePath, cancellationToken).ConfigureAwait(false);
            }
            if (extension is ".gif" or ".webp")
            {
                // The returned path comes from the resize result's OutputPath, not from a temp
                // path created here.
                return (await _imageResizeService
                    .ResizeAsync(
                        sourcePath,
                        new Models.ImageResizeOptions("SetLong", 1, 1, 1, ThumbnailPixelSize, false),
                        cancellationToken)).OutputPath;
            }

            var loaded = await _previewImageLoader.LoadBufferAsync(sourcePath, ThumbnailPixelSize, cancellationToken).ConfigureAwait(false);
            var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
            try
            {
                await File.WriteAllBytesAsync(outputPath, loaded.PngBytes, cancellationToken).ConfigureAwait(false);
                return outputPath;
            }
            catch
            {
                // Removes a partially written file, then rethrows so cancellation or write errors
                // still reach the caller.
                Delete(outputPath);
                throw;
            }
        }
        finally
        {
            // Runs on every exit, including exceptions and cancellation after entry; a missed
            // release would shrink the gate permanently.
            GenerationGate.Release();
        }
    }

    private async Task<string> GeneratePdfThumbnailAsync(string sourcePath, CancellationToken cancellationToken)
    {
        // On other platforms this throws before any temp path is reserved, so there is nothing to
        // clean up.
        if (!OperatingSystem.IsWindows() && !OperatingSystem.IsMacOS())
        {
            throw new PlatformNotSupportedException("PDF thumbnails are supported on Windows and macOS.");
        }

        var outputPath = _temporaryImageWorkspace.CreateTempImagePath(sourcePath, ".png");
        try
        {
            await ImageOperationThread.RunAsync(() =>
            {
                cancellationToken.ThrowIfCancellationRequested();

                using var pdfStream = File.OpenRead(sourcePath);
                // Reads the first page's size to decide which side to fix at 128. A landscape
                // 842x595 page gets width 128 and height about 90. A portrait page gets height
                // 128, and a square page takes the width branch.
                var pageSize = PDFtoImage.Conversion.GetPageSize(pdfStream);
                var renderOptions = pageSize.Width >= pageSize.Height
                    ? new PDFtoImage.RenderOptions(Width: ThumbnailPixelSize, WithAspectRatio: true)
                    : new PDFtoImage.RenderOptions(Height: ThumbnailPixelSize, WithAspectRatio: true);

                // Rendering reads from a second, freshly opened stream rather than the one used
                // for the size query.
                using var renderStream = File.OpenRead(sourcePath);
                using var bitmap = PDFtoImage.Conversion.ToImage(renderStream, options: renderOptions);
                using var image = SkiaSharp.SKImage.FromBitmap(bitmap);
                using var encoded = image.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
                using var output = File.Create(outputPath);
                encoded.SaveTo(output);
            }, cancellationToken).ConfigureAwait(false);

            return outputPath;
        }
        catch
        {
            Delete(outputPath);
            throw;
        }
    }

    public static void Delete(string? thumbnailPath)
    {
        // Null or blank paths are ignored.
        if (string.IsNullOrWhiteSpace(thumbnailPath)) return;
        try
        {
            File.Delete(thumbnailPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Half the processor count, capped at 4 and never below 1; with 6 processors that is 3, with
    /// 16 it is 4.
    /// </summary>
    private static readonly SemaphoreSlim GenerationGate = new(
        Math.Max(1, Math.Min(4, Environment.ProcessorCount / 2)));
}

namespace PicSmaller.Services;

/// <summary>
/// Discovers supported images in dropped files and folders, reporting progress while
/// folders are still being enumerated.
/// </summary>
public sealed class ImagePathDiscoveryService
{
    /// <summary>
    /// Progress is reported for the first result and then every 50, keeping UI updates bounded on
    /// large folders.
    /// </summary>
    private const int DiscoveryProgressInterval = 50;
    private static readonly EnumerationOptions DiscoveryEnumerationOptions = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false
    };

    /// <summary>
    /// Duplicates are compared case-insensitively only on Windows, matching its file system;
    /// elsewhere differing case means different files.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;

    private readonly ImageOperationService _imageOperationService;

    public ImagePathDiscoveryService(ImageOperationService imageOperationService)
    {
        _imageOperationService = imageOperationService;
    }

    public List<string> FindUniqueImagePaths(
        IEnumerable<string> paths,
        ISet<string> existingPaths,
        // Intermediate counts let the interface show responsive feedback without ever
        // declaring a folder "complete" merely because directory enumeration is still looking.
        IProgress<int>? discoveredProgress = null,
        CancellationToken cancellationToken = default,
        bool allowPdf = false)
    {
        var results = new List<string>();
        var seenPaths = new HashSet<string>(PathComparer);

        // A drop can contain files and/or folders. When the PDF action is enabled, PDFs are accepted
        // everywhere folders are scanned; otherwise only image paths pass this filter.
        foreach (var path in paths.Where(path => !string.IsNullOrWhiteSpace(path)))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var imagePath in ExpandImagePaths(path, allowPdf, cancellationToken))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Paths already queued by the caller and paths repeated within this drop are
                // skipped; existingPaths uses its own comparer, not PathComparer.
                if (existingPaths.Contains(imagePath) || !seenPaths.Add(imagePath))
                {
                    continue;
                }

                results.Add(imagePath);
                if (results.Count == 1 || results.Count % DiscoveryProgressInterval == 0)
                {
                    discoveredProgress?.Report(results.Count);
                }
            }
        }

        // Sends the final count unless it was already reported by the in-loop rule; a total of one
        // was reported at the first result.
        if (results.Count > 1 && results.Count % DiscoveryProgressInterval != 0)
        {
            discoveredProgress?.Report(results.Count);
        }

        return results;
    }

    private IEnumerable<string> ExpandImagePaths(string path, bool allowPdf, CancellationToken cancellationToken)
    {
        // Unusable paths are ignored rather than failing the whole drop.
        var fullPath = TryGetFullPath(path);
        if (fullPath is null)
        {
            yield break;
        }

        // A single dropped file is filtered by extension only; its content is not checked here.
        if (File.Exists(fullPath))
        {
            if (_imageOperationService.IsSupportedInputPath(fullPath, allowPdf))
            {
                yield return fullPath;
            }

            yield break;
        }

        if (!Directory.Exists(fullPath))
        {
            yield break;
        }

        foreach (var imagePath in EnumerateSupportedImageFiles(fullPath, allowPdf, cancellationToken))
        {
            yield return imagePath;
        }
    }

    private IEnumerable<string> EnumerateSupportedImageFiles(
        string rootPath,
        bool allowPdf,
        CancellationToken cancellationToken)
    {
        // An explicit stack means even an unexpectedly large, dynamically generated folder tree
        // cannot grow the call stack in proportion to the number of nested directories.
        var pendingDirectories = new Stack<string>();
        pendingDirectories.Push(rootPath);
        while (pendingDirectories.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentDirectory = pendingDirectories.Pop();

            foreach (var file in EnumerateSafely(() => Directory.EnumerateFiles(currentDirectory, "*", DiscoveryEnumerationOptions)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (_imageOperationService.IsSupportedInputPath(file, allowPdf))
                {
                    yield return file;
                }
            }

            // Subdirectories are pushed after this folder's files are yielded, so traversal is
            // depth-first and sibling order is reversed.
            foreach (var subdirectory in EnumerateSafely(() => Directory.EnumerateDirectories(currentDirectory, "*", DiscoveryEnumerationOptions)))
            {
                pendingDirectories.Push(subdirectory);
            }
        }
    }

    /// <summary>
    /// Wraps enumeration so errors on creation or on any step end that folder's listing quietly,
    /// keeping results already yielded.
    /// </summary>
    private static IEnumerable<string> EnumerateSafely(Func<IEnumerable<string>> factory)
    {
        IEnumerator<string> enumerator;
        try
        {
            enumerator = factory().GetEnumerator();
        }
        catch
        {
            yield break;
        }

        using (enumerator)
        {
            while (true)
            {
                var value = string.Empty;
                bool moved;
                try
                {
                    // MoveNext and Current are inside the try because iterators cannot yield
                    // inside a try with a catch.
                    moved = enumerator.MoveNext();
                    if (moved)
                    {
                        value = enumerator.Current;
                    }
                }
                catch
                {
                    // A folder can become inaccessible, disappear, or be protected while discovery is
                    // running. Ignore that branch rather than taking the whole drop/queue action down.
                    moved = false;
                }

                if (!moved)
                {
                    yield break;
                }

                yield return value;
            }
        }
    }

    /// <summary>
    /// Returns null for paths GetFullPath rejects, such as invalid characters.
    /// </summary>
    private static string? TryGetFullPath(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }
}

namespace PicSmaller.Services;

/// <summary>
/// Finds the external image tools: first in a tools folder beside the program, laid out as
/// tools/&lt;folder&gt;/&lt;executable&gt;, then on PATH.
/// </summary>
public sealed class ExternalToolLocator
{
    private readonly string _toolsRoot;

    public ExternalToolLocator(string? toolsRoot = null)
    {
        _toolsRoot = toolsRoot ?? Path.Combine(AppContext.BaseDirectory, "tools");
    }

    /// <summary>
    /// A tool whose folder carries its own name. Example: "pngquant" is tools/pngquant/pngquant.
    /// </summary>
    public string GetRequiredToolPath(string toolName)
    {
        return GetRequiredToolPath(toolName, toolName);
    }

    /// <summary>
    /// The folder names the package and the executable the program in it. Example: ("libheif",
    /// "heif-enc"). A tool found nowhere throws, naming it.
    /// </summary>
    public string GetRequiredToolPath(string toolFolder, string executableName)
    {
        var fileName = OperatingSystem.IsWindows() ? executableName + ".exe" : executableName;
        var bundledPath = Path.Combine(_toolsRoot, toolFolder, fileName);
        if (File.Exists(bundledPath))
            return bundledPath;

        var searchPath = Environment.GetEnvironmentVariable("PATH") ?? string.Empty;
        foreach (var directory in searchPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(directory, fileName);
            if (File.Exists(candidate))
                return candidate;
        }

        throw new FileNotFoundException($"The external tool '{executableName}' was not found.", fileName);
    }
}

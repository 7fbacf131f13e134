namespace PicSmaller.ViewModels;

/// <summary>
/// Positional record, so two instances are equal only when all nineteen strings match; any added
/// parameter breaks every positional construction site.
/// </summary>
public sealed record SoftwareUpdateDialogText(
    string Title,
    string AppTitle,
    string VersionFormat,
    string CurrentVersionFormat,
    string ReleaseNotes,
    string Available,
    string Paused,
    string Downloading,
    string DownloadProgressFormat,
    string DownloadProgressUnknownFormat,
    string Downloaded,
    string DownloadFailed,
    string InstallFailed,
    string UpdateNow,
    string Continue,
    string Retry,
    string InstallNow,
    string Later,
    string Close);

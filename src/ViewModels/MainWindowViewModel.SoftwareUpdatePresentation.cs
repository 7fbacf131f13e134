/*
 * Packs the text for a software update dialog into one immutable record built by the view model;
 * every entry except the app title comes from T with a dialog.softwareUpdate key.
 */
namespace PicSmaller.ViewModels;

/// <summary>
/// Positional record of nineteen strings; the record declaration gives it value equality and a
/// deconstructor, and nothing here checks the values for null.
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

public partial class MainWindowViewModel
{
    /// <summary>
    /// Builds a new record on each call, so it reflects whatever T and AppTitle return at that
    /// moment.
    /// </summary>
    public SoftwareUpdateDialogText CreateSoftwareUpdateDialogText()
    {
        // Arguments bind by position and all are strings, so two swapped keys still compile; keep
        // this order matching the record's parameters.
        return new SoftwareUpdateDialogText(
            T("dialog.softwareUpdate.title"),
            AppTitle,
            T("dialog.softwareUpdate.version"),
            T("dialog.softwareUpdate.currentVersion"),
            T("dialog.softwareUpdate.releaseNotes"),
            T("dialog.softwareUpdate.available"),
            T("dialog.softwareUpdate.paused"),
            T("dialog.softwareUpdate.downloading"),
            T("dialog.softwareUpdate.progress"),
            T("dialog.softwareUpdate.progressUnknown"),
            T("dialog.softwareUpdate.downloaded"),
            T("dialog.softwareUpdate.downloadFailed"),
            T("dialog.softwareUpdate.installFailed"),
            T("dialog.softwareUpdate.updateNow"),
            T("dialog.softwareUpdate.continue"),
            T("dialog.softwareUpdate.retry"),
            T("dialog.softwareUpdate.installNow"),
            T("dialog.softwareUpdate.later"),
            T("dialog.softwareUpdate.close"));
    }
}

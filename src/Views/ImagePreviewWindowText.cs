/*
 * Groups the preview window's text strings into one immutable value.
 */
namespace PicSmaller.Views;

/// <summary>
/// As a positional record, two instances holding identical strings compare equal.
/// </summary>
public sealed record ImagePreviewWindowText(
    string Title,
    string Original,
    string Processed,
    string Loading,
    string LoadFailed,
    string DimensionsFormat,
    string SizeFormat,
    string ZoomFormat,
    string Fit,
    string ZoomIn,
    string ZoomOut,
    string MinimizeWindow,
    string MaximizeWindow,
    string RestoreWindow,
    string CloseWindow,
    string EnterFullScreen,
    string ExitFullScreen);

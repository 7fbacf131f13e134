/*
 * Holds the update dialog's state: the update info, localized texts, release notes parsed into
 * display blocks, and observable status, progress and primary-button properties. The constructor
 * picks the starting state: downloaded means install ready, saved progress means paused, and
 * otherwise the update is shown as available. The dialog's owner then calls the Show methods as a
 * download runs, pauses, finishes or fails. Most of these set every flag for their state, but
 * ShowInstallFailed changes only four properties. Texts fill "{name}" placeholders through Format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using PicSmaller.Models;
using PicSmaller.Services;

namespace PicSmaller.ViewModels;

public sealed partial class SoftwareUpdateDialogViewModel : ObservableObject
{
    /// <summary>
    /// Each attributed field gets a generated public property, such as StatusText, that raises
    /// change notifications.
    /// </summary>
    [ObservableProperty]
    private string _statusText = string.Empty;
    [ObservableProperty]
    private string _progressText = string.Empty;
    [ObservableProperty]
    private double _progressValue;
    [ObservableProperty]
    private bool _isProgressVisible;
    [ObservableProperty]
    private bool _isProgressIndeterminate;
    [ObservableProperty]
    private bool _isBusy;
    [ObservableProperty]
    private bool _isInstallReady;
    [ObservableProperty]
    private string _primaryButtonText;
    [ObservableProperty]
    private bool _isPrimaryButtonEnabled = true;

    public SoftwareUpdateDialogViewModel(
        SoftwareUpdateInfo update,
        SoftwareUpdateDialogText text,
        bool isDownloaded,
        SoftwareUpdateProgress? savedProgress)
    {
        Update = update;
        Text = text;
        ReleaseNoteBlocks = ParseReleaseNotes(update.ReleaseNotes);
        // With a VersionFormat of "{appTitle} {version}" and version 2.1.0, this gives the app
        // title followed by " 2.1.0".
        VersionText = Format(text.VersionFormat, ("appTitle", text.AppTitle), ("version", update.Version));
        CurrentVersionText = Format(text.CurrentVersionFormat, ("version", SoftwareUpdateService.CurrentVersion));
        PrimaryButtonText = text.UpdateNow;

        if (isDownloaded)
        {
            ShowInstallReady();
        }
        else if (savedProgress is not null)
        {
            ShowDownloadPaused(savedProgress);
        }
        else
        {
            ShowAvailable();
        }
    }

    public SoftwareUpdateInfo Update { get; }
    public SoftwareUpdateDialogText Text { get; }
    public IReadOnlyList<ReleaseNoteBlock> ReleaseNoteBlocks { get; }
    public string VersionText { get; }
    public string CurrentVersionText { get; }
    public string ReleaseNotesText => Text.ReleaseNotes;

    /// <summary>
    /// Splits on '\n' and trims each line, which also drops a trailing '\r', then skips blank
    /// lines. Lines with two to six '#' become headings, and a single-'#' title is dropped. "-",
    /// "*" or "+" followed by whitespace makes a bullet. Anything else, such as "#x" or seven '#',
    /// is kept as plain text.
    /// </summary>
    public static IReadOnlyList<ReleaseNoteBlock> ParseReleaseNotes(string? notes)
    {
        var blocks = new List<ReleaseNoteBlock>();
        if (string.IsNullOrWhiteSpace(notes))
        {
            return blocks;
        }

        foreach (var rawLine in notes.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            var heading = HeadingPattern().Match(line);
            if (heading.Success)
            {
                var value = heading.Groups[2].Value.Trim();
                if (heading.Groups[1].Value.Length > 1 && value.Length > 0)
                {
                    blocks.Add(new ReleaseNoteBlock(value, true, false));
                }
                continue;
            }

            var bullet = BulletPattern().Match(line);
            if (bullet.Success && bullet.Groups[1].Value.Trim().Length > 0)
            {
                blocks.Add(new ReleaseNoteBlock(bullet.Groups[1].Value.Trim(), false, true));
            }
            else
            {
                blocks.Add(new ReleaseNoteBlock(line, false, false));
            }
        }

        // A lone heading adds no structure: notes with one "## Changes" and three bullets yield
        // just the three bullets.
        if (blocks.Count(block => block.IsHeading) == 1)
        {
            blocks.RemoveAll(block => block.IsHeading);
        }

        return blocks;
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")]
    private static partial Regex HeadingPattern();

    [GeneratedRegex(@"^[-*+]\s+(.*)$")]
    private static partial Regex BulletPattern();

    public void ShowAvailable()
    {
        StatusText = Text.Available;
        ProgressText = string.Empty;
        ProgressValue = 0;
        IsProgressVisible = false;
        IsProgressIndeterminate = false;
        IsBusy = false;
        IsInstallReady = false;
        IsPrimaryButtonEnabled = true;
        PrimaryButtonText = Text.UpdateNow;
    }

    /// <summary>
    /// ProgressValue takes the percentage as given. The bar is indeterminate only when the total is
    /// unknown. A zero total stays determinate but uses the unknown-total text.
    /// </summary>
    public void ShowDownloading(SoftwareUpdateProgress progress)
    {
        StatusText = Text.Downloading;
        ProgressValue = progress.Percentage;
        IsProgressVisible = true;
        IsProgressIndeterminate = progress.TotalBytes is null;
        IsBusy = true;
        IsInstallReady = false;
        IsPrimaryButtonEnabled = false;
        ProgressText = progress.TotalBytes is > 0
            ? Format(Text.DownloadProgressFormat,
                ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)),
                ("total", ImageOperationService.FormatFileSize(progress.TotalBytes.Value)))
            : Format(Text.DownloadProgressUnknownFormat,
                ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)));
    }

    /// <summary>
    /// Shows the same progress as a running download, but leaves the button enabled and labels it
    /// Continue so the download can resume.
    /// </summary>
    public void ShowDownloadPaused(SoftwareUpdateProgress progress)
    {
        StatusText = Text.Paused;
        ProgressValue = progress.Percentage;
        IsProgressVisible = true;
        IsProgressIndeterminate = progress.TotalBytes is null;
        IsBusy = false;
        IsInstallReady = false;
        IsPrimaryButtonEnabled = true;
        PrimaryButtonText = Text.Continue;
        ProgressText = progress.TotalBytes is > 0
            ? Format(Text.DownloadProgressFormat,
                ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)),
                ("total", ImageOperationService.FormatFileSize(progress.TotalBytes.Value)))
            : Format(Text.DownloadProgressUnknownFormat,
                ("downloaded", ImageOperationService.FormatFileSize(progress.DownloadedBytes)));
    }

    public void ShowInstallReady()
    {
        StatusText = Text.Downloaded;
        ProgressText = string.Empty;
        ProgressValue = 100;
        IsProgressVisible = false;
        IsProgressIndeterminate = false;
        IsBusy = false;
        IsInstallReady = true;
        IsPrimaryButtonEnabled = true;
        PrimaryButtonText = Text.InstallNow;
    }

    /// <summary>
    /// Resets to the available state first, then overrides only the status and button label.
    /// </summary>
    public void ShowDownloadFailed()
    {
        ShowAvailable();
        StatusText = Text.DownloadFailed;
        PrimaryButtonText = Text.Retry;
    }

    /// <summary>
    /// Progress and install-ready flags are left as they were before the attempt.
    /// </summary>
    public void ShowInstallFailed()
    {
        IsBusy = false;
        IsPrimaryButtonEnabled = true;
        StatusText = Text.InstallFailed;
        PrimaryButtonText = Text.InstallNow;
    }

    /// <summary>
    /// Replaces every occurrence of each "{name}" with ordinal matching. Null values become empty,
    /// and placeholders with no matching name stay in the text.
    /// </summary>
    private static string Format(string template, params (string Name, object? Value)[] values)
    {
        foreach (var (name, value) in values)
        {
            template = template.Replace("{" + name + "}", Convert.ToString(value) ?? string.Empty, StringComparison.Ordinal);
        }

        return template;
    }
}

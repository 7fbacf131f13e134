/*
 * Carries the text of an about dialog as one immutable record, pairing labels with values for
 * version, build, build time and platform, plus contact, privacy and button text.
 */
namespace PicSmaller.ViewModels;

/// <summary>
/// As a positional record, instances compare by value across all twenty-one strings.
/// </summary>
public sealed record AboutDialogViewModel(
    string Title,
    string VersionDetailsTitle,
    string VersionLabel,
    string VersionValue,
    string BuildLabel,
    string BuildValue,
    string BuildTimeLabel,
    string BuildTimeValue,
    string PlatformLabel,
    string PlatformValue,
    string ContactTitle,
    string ContactDescription,
    string EmailAddress,
    string WebsiteLabel,
    string WebsiteDisplay,
    string WebsiteUri,
    string PrivacyTitle,
    string PrivacyDescription,
    string CopyrightText,
    string OpenLinkFailedText,
    string CloseText);

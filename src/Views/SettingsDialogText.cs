/*
 * Groups thirteen settings-dialog text strings into one immutable record that compares by value.
 */
namespace PicSmaller.Views;

/// <summary>
/// Every string must be passed in this positional order; each becomes an init-only property.
/// </summary>
public sealed record SettingsDialogText(string Title, string Language, string TemporaryFolder, string ChooseFolder, string OpenFolder, string SelectTemporaryFolderTitle, string SaveLastOperationSettings, string ContinuousProcessing, string ContinuousProcessingDescription, string Save, string Cancel, string Close, string TemporaryFolderInvalid);

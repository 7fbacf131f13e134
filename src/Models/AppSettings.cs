/*
 * Holds application preferences as immutable records, while the draft record carries only the four
 * editable fields, without a version or last operation settings.
 */
namespace PicSmaller.Models;

public sealed record AppSettings
{
    public const int CurrentVersion = 2;

    /// <summary>
    /// Defaults to CurrentVersion, so settings created without an explicit version report 2.
    /// </summary>
    public int Version { get; init; } = CurrentVersion;

    public string Language { get; init; } = "en";

    public string TemporaryBasePath { get; init; } = string.Empty;

    public bool SaveLastOperationSettings { get; init; }

    public bool ContinuousProcessing { get; init; }

    public SavedOperationSettings? LastOperationSettings { get; init; }
}

public sealed record AppSettingsDraft(
    string Language,
    string TemporaryBasePath,
    bool SaveLastOperationSettings,
    bool ContinuousProcessing);

/*
 * Bundles the wording of an activation dialog into one immutable value covering plan descriptions,
 * code entry, button labels and status texts.
 */
namespace PicSmaller.ViewModels;

/// <summary>
/// All thirty-three positional string parameters share one type, so passing two in swapped order
/// still compiles. Named arguments keep them straight. Equality compares every string.
/// </summary>
public sealed record ActivationDialogText(
    string Title,
    string Message,
    string CurrentPlan,
    string TrialTitle,
    string TrialCoreFeatures,
    string TrialAiFeatures,
    string TrialBatchLimit,
    string TrialSaveLimit,
    string TrialProcessingMode,
    string TrialOfflineAccess,
    string ActivatedTitle,
    string ActivatedAllFeatures,
    string ActivatedAiFeatures,
    string ActivatedBatchAccess,
    string ActivatedSaveAccess,
    string ActivatedProcessingMode,
    string ActivatedOfflineAccess,
    string CodeLabel,
    string CodePlaceholder,
    string Activate,
    string Activating,
    string Success,
    string Complete,
    string Required,
    string ConfigurationUnavailable,
    string Unavailable,
    string Deadline,
    string Expired,
    string DeviceLimit,
    string DeviceBlocked,
    string Network,
    string Cancel,
    string Close);

/*
 * Holds the localized labels and loaded values for a membership dialog as an immutable record, and
 * derives flags that decide which parts of the view show.
 */
namespace PicSmaller.ViewModels;

public sealed record MembershipDialogViewModel(
    string Title,
    string ActivatedLabel,
    string ActivatedValue,
    string ExpiresLabel,
    string ExpiresValue,
    string RemainingLabel,
    string RemainingValue,
    string IdentifierLabel,
    string IdentifierValue,
    string CopyIdentifierText,
    string IdentifierCopiedText,
    string DevicesTitle,
    string CurrentDeviceText,
    string CloseText,
    IReadOnlyList<MembershipDeviceViewModel> Devices,
    string? ErrorMessage = null,
    bool IsLoading = false)
{
    public bool HasError => !string.IsNullOrWhiteSpace(ErrorMessage);
    /// <summary>
    /// Details show only after loading has finished and there is no error; a whitespace-only
    /// ErrorMessage counts as no error.
    /// </summary>
    public bool HasDetails => !IsLoading && !HasError;
    public bool HasIdentifier => !string.IsNullOrWhiteSpace(IdentifierValue);
}

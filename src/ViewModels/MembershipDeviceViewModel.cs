namespace PicSmaller.ViewModels;

/// <summary>
/// A device registered to the current membership.
/// </summary>
public sealed record MembershipDeviceViewModel(string Name, string Detail, string Status, bool IsCurrent);

using System;

namespace PicSmaller.Models;

/// <summary>许可状态快照，由 <see cref="PicSmaller.Services.ILicenseService"/> 维护。</summary>
public sealed record LicenseState(
    LicenseStatus Status,
    DateTimeOffset? ExpiresAt = null,
    DateTimeOffset? GraceEndsAt = null)
{
    /// <summary>初始试用状态。</summary>
    public static LicenseState Trial { get; } = new(LicenseStatus.Trial);

    /// <summary>是否具备任何完整功能访问权限。</summary>
    public bool HasFullAccess => Status is LicenseStatus.TrialActive
                                          or LicenseStatus.Licensed
                                          or LicenseStatus.Grace;

    /// <summary>是否处于试用生效期。</summary>
    public bool IsActiveTrial => Status == LicenseStatus.TrialActive;
}

/*
 * Defines the contract for license handling: callers read the current state, check whether an
 * entitlement is allowed, listen for state changes and run asynchronous activation, refresh,
 * synchronization and recovery calls.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PicSmaller.Models;

namespace PicSmaller.Services;

public interface ILicenseService
{
    LicenseState CurrentState { get; }
    bool IsOnlineActivationConfigured { get; }
    bool HasPendingRecovery { get; }
    event EventHandler? StateChanged;
    bool Allows(LicenseEntitlement entitlement);
    /// <summary>
    /// Each asynchronous member takes an optional cancellation token that defaults to none.
    /// </summary>
    Task ActivateAsync(string licenseCode, CancellationToken cancellationToken = default);
    Task RefreshAsync(CancellationToken cancellationToken = default);
    Task SynchronizeAsync(CancellationToken cancellationToken = default);
    Task<bool> TryRestorePendingAsync(CancellationToken cancellationToken = default);
    void RevalidateLocalState();
    Task<LicenseStatusResponse> GetStatusAsync(CancellationToken cancellationToken = default);
}

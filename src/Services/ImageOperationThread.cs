using System.Threading;

namespace PicSmaller.Services;

/// <summary>
/// Runs dedicated image-operation work below normal process priority while leaving the UI
/// thread responsive and the CPU available for higher-priority applications.
/// </summary>
internal static class ImageOperationThread
{
    /// <summary>
    /// Adapts an action to the generic overload so both share one thread setup.
    /// </summary>
    public static Task RunAsync(Action operation, CancellationToken cancellationToken)
    {
        return RunAsync(
            () =>
            {
                operation();
                return true;
            },
            cancellationToken);
    }

    /// <summary>
    /// LongRunning asks for a dedicated thread, so lowering its priority does not leave a shared
    /// pool thread at reduced priority.
    /// </summary>
    public static Task<TResult> RunAsync<TResult>(Func<TResult> operation, CancellationToken cancellationToken)
    {
        return Task.Factory.StartNew(
            () =>
            {
                // Priority is set inside the operation because the thread only exists once the
                // task starts; a token already cancelled skips the operation entirely.
                Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                return operation();
            },
            cancellationToken,
            TaskCreationOptions.LongRunning,
            TaskScheduler.Default);
    }
}

using System;
using System.IO;

namespace PicSmaller.Services;

public sealed partial class TemporaryImageWorkspace
{
    /// <summary>
    /// Moves a session folder to a cleanup folder only when it is a marked session of ours that no
    /// instance here owns and no live process holds: the owner keeps the marker open, so an
    /// exclusive open fails while it runs. Any other folder yields null and is left in place.
    /// </summary>
    private static string? TryQuarantineStaleOwnedSession(string sessionPath)
    {
        if (!IsSessionDirectoryName(Path.GetFileName(sessionPath)) || !HasValidSessionMarker(sessionPath))
        {
            return null;
        }

        lock (CleanupSyncRoot)
        {
            if (ActiveOwnedSessions.Contains(sessionPath))
            {
                return null;
            }
        }

        try
        {
            using (new FileStream(
                Path.Combine(sessionPath, SessionMarkerFileName),
                FileMode.Open,
                FileAccess.ReadWrite,
                FileShare.None))
            {
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }

        return TryMoveToCleanupDirectory(sessionPath);
    }
}

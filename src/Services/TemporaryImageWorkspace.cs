/*
 * Gives each workspace instance its own session-<guid> folder under a root directory for temporary
 * image files, and claims that folder by keeping a marker file open. Initialize or ChangeRootPath
 * creates the session under _syncRoot, then starts a background pass for the root. That pass
 * deletes leftover cleanup-* folders that carry a valid marker and hands session-* folders to
 * TryQuarantineStaleOwnedSession. CleanupSession closes the marker handles, renames each owned
 * session to cleanup-<guid>, and deletes it on a background task. Static collections shared by all
 * instances and guarded by CleanupSyncRoot track roots being scanned, sessions still owned and
 * per-root pending deletions, which WaitForBackgroundCleanupAsync polls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PicSmaller.Services;

public sealed partial class TemporaryImageWorkspace
{
    private const string WorkspaceFolderName = "PicSmaller";
    private const string SessionFolderPrefix = "session-";
    private const string CleanupFolderPrefix = "cleanup-";
    private const string SessionMarkerFileName = ".picsmaller-session.lock";
    private const string SessionMarkerContent = "PicSmaller temporary session v1";
    /// <summary>
    /// Gradual deletion pauses after every 64 files; for example, 130 files give two 10 ms pauses,
    /// after file 64 and file 128.
    /// </summary>
    private const int CleanupFileBatchSize = 64;
    private const int CleanupBatchDelayMilliseconds = 10;
    /// <summary>
    /// On Windows, paths differing only in case map to the same key in every set and dictionary
    /// below.
    /// </summary>
    private static readonly StringComparer PathComparer = OperatingSystem.IsWindows()
        ? StringComparer.OrdinalIgnoreCase
        : StringComparer.Ordinal;
    private static readonly object CleanupSyncRoot = new();
    /// <summary>
    /// Roots with a stale-session scan in progress; a failed Add stops a second concurrent scan of
    /// the same root.
    /// </summary>
    private static readonly HashSet<string> RootsBeingCleaned = new(PathComparer);
    /// <summary>
    /// Sessions this process still holds; CreateSession adds each one, and CleanupSession removes
    /// it before closing its marker.
    /// </summary>
    private static readonly HashSet<string> ActiveOwnedSessions = new(PathComparer);
    /// <summary>
    /// Per root, the number of deletions started by CleanupSession that are still running; an entry
    /// is removed at zero, so ContainsKey means at least one is pending.
    /// </summary>
    private static readonly Dictionary<string, int> ActiveSessionCleanupCounts = new(PathComparer);
    private readonly object _syncRoot = new();
    /// <summary>
    /// Open marker streams by session path. A ChangeRootPath or repeated Initialize keeps older
    /// entries here, so CleanupSession releases every session this instance created, not only the
    /// current one.
    /// </summary>
    private readonly Dictionary<string, FileStream> _ownedSessionLocks = new(PathComparer);

    public TemporaryImageWorkspace(string? rootPath = null)
    {
        // Only normalizes; nothing is created or probed, and SessionPath stays empty until
        // Initialize.
        RootPath = NormalizeRootPath(rootPath ?? DefaultRootPath);
        SessionPath = string.Empty;
    }

    public static string DefaultRootPath =>
        Path.Combine(Path.GetTempPath(), WorkspaceFolderName);

    public string RootPath { get; private set; }

    public string SessionPath { get; private set; }

    public void Initialize()
    {
        string rootPath;

        lock (_syncRoot)
        {
            SessionPath = CreateSession(RootPath);
            rootPath = RootPath;
        }

        // Started outside _syncRoot so the scan never runs under the instance lock; it is queued
        // on the thread pool.
        StartBackgroundCleanup(rootPath);
    }

    public void ChangeRootPath(string rootPath)
    {
        // Creating and write-probing the root happens before the lock, and any exception leaves
        // the current root and session unchanged.
        var targetRootPath = ValidateRootPath(rootPath);

        lock (_syncRoot)
        {
            // The same root with a live session is a no-op, while the same root after
            // CleanupSession gets a new session.
            if (PathComparer.Equals(RootPath, targetRootPath) && !string.IsNullOrWhiteSpace(SessionPath))
            {
                return;
            }

            // The session is created before the properties are assigned, so a throw here keeps the
            // old RootPath and SessionPath.
            var sessionPath = CreateSession(targetRootPath);
            RootPath = targetRootPath;
            SessionPath = sessionPath;
        }

        StartBackgroundCleanup(targetRootPath);
    }

    public static string ValidateRootPath(string rootPath)
    {
        var normalizedRootPath = NormalizeRootPath(rootPath);
        Directory.CreateDirectory(normalizedRootPath);

        // A fresh GUID name with CreateNew means the probe can never overwrite an existing file.
        var probePath = Path.Combine(normalizedRootPath, $".picsmaller-write-{Guid.NewGuid():N}.tmp");
        try
        {
            using var probe = new FileStream(
                probePath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None);
            probe.WriteByte(0);
        }
        finally
        {
            // Runs even when the write throws, so no probe file is left; the exception still
            // propagates.
            if (File.Exists(probePath))
            {
                File.Delete(probePath);
            }
        }

        return normalizedRootPath;
    }

    public string CreateTempImagePath(string sourcePath, string targetExtension)
    {
        lock (_syncRoot)
        {
            if (string.IsNullOrWhiteSpace(SessionPath))
            {
                throw new InvalidOperationException("The temporary workspace has not been initialized.");
            }

            // Recreates the session folder if it was deleted externally; the method only builds a
            // path and creates no file.
            Directory.CreateDirectory(SessionPath);

            var baseName = Path.GetFileNameWithoutExtension(sourcePath);
            var extension = targetExtension.TrimStart('.');
            // For example, "photo.jpg" with ".webp" gives "photo-<32 hex digits>.webp".
            var fileName = $"{baseName}-{Guid.NewGuid():N}.{extension}";
            return Path.Combine(SessionPath, fileName);
        }
    }

    public void CleanupSession()
    {
        var quarantinedSessions = new List<string>();

        lock (_syncRoot)
        {
            // Iterates a snapshot; the lock order _syncRoot then CleanupSyncRoot matches
            // CreateSession's nesting, and it must stay so.
            foreach (var (sessionPath, sessionLock) in _ownedSessionLocks.ToArray())
            {
                lock (CleanupSyncRoot)
                {
                    ActiveOwnedSessions.Remove(sessionPath);
                }

                // Closed before the move so the open marker file does not block renaming its
                // folder.
                sessionLock.Dispose();
                // Null when the name is not session-<guid>, the folder is gone or the rename
                // fails; such folders are left in place.
                var cleanupPath = QuarantineOwnedSession(sessionPath);
                if (cleanupPath is not null)
                {
                    quarantinedSessions.Add(cleanupPath);
                }
            }

            _ownedSessionLocks.Clear();
            // From here on, CreateTempImagePath throws until Initialize runs again.
            SessionPath = string.Empty;
        }

        foreach (var cleanupPath in quarantinedSessions)
        {
            // The cleanup folder sits beside the session, so its parent is the normalized root key
            // that WaitForBackgroundCleanupAsync checks.
            var rootPath = Path.GetDirectoryName(cleanupPath)!;
            lock (CleanupSyncRoot)
            {
                ActiveSessionCleanupCounts.TryGetValue(rootPath, out var activeCount);
                // Counted before the task is queued so a waiter cannot see the root as idle before
                // deletion starts.
                ActiveSessionCleanupCounts[rootPath] = activeCount + 1;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    await DeleteDirectoryGraduallyAsync(cleanupPath).ConfigureAwait(false);
                }
                finally
                {
                    lock (CleanupSyncRoot)
                    {
                        var remainingCount = ActiveSessionCleanupCounts[rootPath] - 1;
                        if (remainingCount == 0)
                        {
                            ActiveSessionCleanupCounts.Remove(rootPath);
                        }
                        else
                        {
                            ActiveSessionCleanupCounts[rootPath] = remainingCount;
                        }
                    }
                }
            });
        }
    }

    private string CreateSession(string rootPath)
    {
        Directory.CreateDirectory(rootPath);
        var sessionPath = Path.Combine(
            rootPath,
            $"{SessionFolderPrefix}{Guid.NewGuid():N}");
        Directory.CreateDirectory(sessionPath);

        var markerPath = Path.Combine(sessionPath, SessionMarkerFileName);
        FileStream? markerStream = null;
        try
        {
            markerStream = new FileStream(
                markerPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read | FileShare.Delete);
            // leaveOpen keeps the marker stream alive after the writer is disposed, because that
            // stream is the session's claim.
            using (var writer = new StreamWriter(markerStream, System.Text.Encoding.UTF8, leaveOpen: true))
            {
                writer.Write(SessionMarkerContent);
                writer.Flush();
            }

            markerStream.Position = 0;
            _ownedSessionLocks.Add(sessionPath, markerStream);

            lock (CleanupSyncRoot)
            {
                ActiveOwnedSessions.Add(sessionPath);
            }

            return sessionPath;
        }
        catch
        {
            // Closes the marker and removes the half-built session folder before rethrowing, so a
            // failed claim leaves no open handle or unmarked session-* folder behind.
            markerStream?.Dispose();
            DeleteDirectoryBestEffort(sessionPath);
            throw;
        }
    }

    /// <summary>
    /// Completes once the root has neither a running scan nor pending session deletions, polling
    /// every 20 ms with no timeout; a blank path throws before any task starts.
    /// </summary>
    public static Task WaitForBackgroundCleanupAsync(string rootPath)
    {
        var normalizedRootPath = NormalizeRootPath(rootPath);
        return Task.Run(async () =>
        {
            while (true)
            {
                lock (CleanupSyncRoot)
                {
                    if (!RootsBeingCleaned.Contains(normalizedRootPath) &&
                        !ActiveSessionCleanupCounts.ContainsKey(normalizedRootPath))
                    {
                        break;
                    }
                }

                await Task.Delay(20).ConfigureAwait(false);
            }
        });
    }

    private static void StartBackgroundCleanup(string rootPath)
    {
        lock (CleanupSyncRoot)
        {
            // A call made while this root is already being scanned returns without scheduling
            // another pass.
            if (!RootsBeingCleaned.Add(rootPath))
            {
                return;
            }
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await CleanupStaleOwnedSessionsAsync(rootPath).ConfigureAwait(false);
            }
            finally
            {
                lock (CleanupSyncRoot)
                {
                    // In finally so a faulted scan does not leave the root marked busy forever.
                    RootsBeingCleaned.Remove(rootPath);
                }
            }
        });
    }

    private static async Task CleanupStaleOwnedSessionsAsync(string rootPath)
    {
        if (!Directory.Exists(rootPath))
        {
            return;
        }

        // Any exception, for example from enumeration, ends the pass silently, and unprocessed
        // folders wait for a later scan.
        try
        {
            // A cleanup-* folder is deleted only when its name is the prefix plus a 32-digit GUID
            // and its marker holds the exact expected text.
            foreach (var directoryPath in Directory.EnumerateDirectories(rootPath, "cleanup-*"))
            {
                var directoryName = Path.GetFileName(directoryPath);
                if (!IsOwnedDirectoryName(directoryName, CleanupFolderPrefix) || !HasValidSessionMarker(directoryPath))
                {
                    continue;
                }

                await DeleteDirectoryGraduallyAsync(directoryPath).ConfigureAwait(false);
            }

            foreach (var sessionPath in Directory.EnumerateDirectories(rootPath, "session-*"))
            {
                // Deleted only when the helper returns a cleanup path, otherwise the session
                // folder is left alone.
                var cleanupPath = TryQuarantineStaleOwnedSession(sessionPath);
                if (cleanupPath is not null)
                {
                    await DeleteDirectoryGraduallyAsync(cleanupPath).ConfigureAwait(false);
                }
            }
        }
        catch
        {
        }
    }

    private static string? QuarantineOwnedSession(string sessionPath)
    {
        var sessionName = Path.GetFileName(sessionPath);
        if (!IsSessionDirectoryName(sessionName))
        {
            return null;
        }

        return TryMoveToCleanupDirectory(sessionPath);
    }

    private static bool HasValidSessionMarker(string directoryPath)
    {
        try
        {
            var markerPath = Path.Combine(directoryPath, SessionMarkerFileName);
            // File.ReadAllText consumes the UTF-8 preamble written by the StreamWriter, so the
            // ordinal comparison sees only the marker text.
            return File.Exists(markerPath) &&
                string.Equals(
                    File.ReadAllText(markerPath, System.Text.Encoding.UTF8),
                    SessionMarkerContent,
                    StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static string? TryMoveToCleanupDirectory(string sessionPath)
    {
        try
        {
            if (!Directory.Exists(sessionPath))
            {
                return null;
            }

            var parentPath = Path.GetDirectoryName(sessionPath)!;
            var cleanupPath = Path.Combine(parentPath, $"{CleanupFolderPrefix}{Guid.NewGuid():N}");
            // The rename stays within the same parent, so the cleanup folder lands in the same
            // root.
            Directory.Move(sessionPath, cleanupPath);
            return cleanupPath;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    private static bool IsSessionDirectoryName(string directoryName) =>
        IsOwnedDirectoryName(directoryName, SessionFolderPrefix);

    private static bool IsOwnedDirectoryName(string directoryName, string prefix)
    {
        // "session-" plus exactly 32 hex digits passes, while "session-abc" or a hyphenated GUID
        // fails.
        return directoryName.StartsWith(prefix, StringComparison.Ordinal) &&
            Guid.TryParseExact(directoryName[prefix.Length..], "N", out _);
    }

    private static void DeleteDirectoryBestEffort(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static async Task DeleteDirectoryGraduallyAsync(string path)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        try
        {
            var deletedFileCount = 0;
            // Failed deletions still count, so the pause comes after every 64 attempts.
            foreach (var filePath in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
            {
                try
                {
                    File.Delete(filePath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }

                deletedFileCount++;
                if (deletedFileCount % CleanupFileBatchSize == 0)
                {
                    await Task.Delay(CleanupBatchDelayMilliseconds).ConfigureAwait(false);
                }
            }

            // Longest paths come first so children are removed before parents; a directory that
            // still holds files fails the non-recursive delete, and that error is ignored.
            foreach (var directoryPath in Directory.EnumerateDirectories(path, "*", SearchOption.AllDirectories)
                         .OrderByDescending(directory => directory.Length))
            {
                try
                {
                    Directory.Delete(directoryPath);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }

            // If anything remains, the resulting IOException is swallowed and the folder stays
            // until a later pass.
            Directory.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string NormalizeRootPath(string rootPath)
    {
        if (string.IsNullOrWhiteSpace(rootPath))
        {
            throw new ArgumentException("A temporary workspace path is required.", nameof(rootPath));
        }

        // A relative path resolves against the current directory and loses any trailing separator,
        // so "tmp/x/" and "tmp/x" become the same key.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));
    }
}

/*
 * Loads, normalizes and saves the app's settings as JSON in a per-user file. Each public call
 * holds an in-process lock, and writes also hold a sibling ".lock" file opened with no sharing so
 * other processes cannot write at the same time. Malformed content falls back to generated
 * defaults, while unreadable files fall back without being overwritten. Each write goes to a
 * uniquely named temporary file that is then moved over the settings file. Loading and both save
 * paths pass through Normalize, which resolves language, temporary path and version migration in
 * one place.
 */
using System;
using System.IO;
using System.Text.Json;
using PicSmaller.Models;
using PicSmaller.Serialization;

namespace PicSmaller.Services;

public sealed class AppSettingsService
{
    private const string ApplicationFolderName = "PicSmaller";
    private const string SettingsFileName = "settings.json";
    /// <summary>
    /// Opening the lock file is tried up to 8 times with 7 waits of 20 ms between them, so about
    /// 140 ms pass before the IOException from the last attempt reaches the caller.
    /// </summary>
    private const int FileLockRetryCount = 8;
    private const int FileLockRetryDelayMilliseconds = 20;
    /// <summary>
    /// Serializes calls within this process; the ".lock" file opened in AcquireFileLock covers
    /// other processes.
    /// </summary>
    private readonly object _syncRoot = new();

    public AppSettingsService(string? settingsFilePath = null)
    {
        SettingsFilePath = settingsFilePath ?? GetDefaultSettingsFilePath();
    }

    public string SettingsFilePath { get; }

    public AppSettings LoadOrCreate()
    {
        lock (_syncRoot)
        {
            // Built on every call because the default language comes from the current system
            // language.
            var defaults = CreateDefaultSettings();
            if (!File.Exists(SettingsFilePath))
            {
                // The write is best-effort: the defaults are returned even if the file could not
                // be created.
                TryWriteSettings(defaults);
                return defaults;
            }

            try
            {
                var json = File.ReadAllText(SettingsFilePath);
                var deserialized = JsonSerializer.Deserialize(json, PicSmallerJsonContext.Default.AppSettings);
                var normalized = Normalize(deserialized, defaults);
                // A null result from "null" JSON makes the lifted comparison false, so nothing is
                // written. Files from a newer version are never rewritten. An older-version file
                // always differs after Normalize raises its Version, so it is migrated on disk.
                if (deserialized?.Version <= AppSettings.CurrentVersion && deserialized != normalized)
                {
                    TryWriteSettings(normalized);
                }
                return normalized;
            }
            catch (JsonException)
            {
                // Unparseable content is replaced on disk by the defaults.
                TryWriteSettings(defaults);
                return defaults;
            }
            catch (NotSupportedException)
            {
                TryWriteSettings(defaults);
                return defaults;
            }
            catch (IOException)
            {
                // Read and access failures return the defaults without writing, so a file that is
                // only locked or unreadable is not overwritten.
                return defaults;
            }
            catch (UnauthorizedAccessException)
            {
                return defaults;
            }
        }
    }

    public AppSettings Save(AppSettings settings)
    {
        lock (_syncRoot)
        {
            // Settings whose version is above the current one are refused rather than downgraded.
            if (settings.Version > AppSettings.CurrentVersion)
            {
                throw new NotSupportedException("Settings created by a newer application version are read-only.");
            }

            var normalized = Normalize(settings, CreateDefaultSettings());
            // The cross-process lock is held until the write has finished and the stream is
            // disposed.
            using var ignored = AcquireFileLock();
            WriteSettings(normalized);
            return normalized;
        }
    }

    /// <summary>
    /// Updates only LastOperationSettings on top of what is currently on disk, so other fields
    /// written elsewhere are kept. If the disk copy is newer, or saving operation settings is
    /// turned off there, that copy is returned unchanged. Read failures other than JSON or format
    /// errors propagate to the caller.
    /// </summary>
    public AppSettings SaveOperationSettings(AppSettings knownSettings, SavedOperationSettings operationSettings)
    {
        lock (_syncRoot)
        {
            using var ignored = AcquireFileLock();
            var current = LoadCurrentSettingsForMerge(knownSettings);
            if (current.Version > AppSettings.CurrentVersion || !current.SaveLastOperationSettings)
            {
                return current;
            }

            var changed = current with { LastOperationSettings = operationSettings };
            WriteSettings(changed);
            return changed;
        }
    }

    private static AppSettings CreateDefaultSettings() => new()
    {
        Language = LocalizationService.ResolveSystemLanguage(),
        TemporaryBasePath = TemporaryImageWorkspace.DefaultRootPath
    };

    /// <summary>
    /// A null input yields the defaults. A blank temporary path gets the default, and any other
    /// path is made absolute. Path errors also fall back to the default. Before version 2, a
    /// temporary path equal to the system temp folder is moved to the default workspace root.
    /// Trailing separators are trimmed, so "/tmp/" and "/tmp" match, and Windows compares paths
    /// case-insensitively.
    /// </summary>
    private static AppSettings Normalize(AppSettings? settings, AppSettings defaults)
    {
        if (settings is null)
        {
            return defaults;
        }

        var language = LocalizationService.NormalizeLanguageCode(settings.Language);

        string temporaryBasePath;
        try
        {
            temporaryBasePath = string.IsNullOrWhiteSpace(settings.TemporaryBasePath)
                ? defaults.TemporaryBasePath
                : Path.GetFullPath(settings.TemporaryBasePath);
            if (settings.Version < 2)
            {
                var migrationTemporaryBasePath = Path.TrimEndingDirectorySeparator(temporaryBasePath);
                var migrationSystemTempPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));
                var comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                if (string.Equals(migrationTemporaryBasePath, migrationSystemTempPath, comparison))
                {
                    temporaryBasePath = defaults.TemporaryBasePath;
                }
            }
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException or PathTooLongException)
        {
            temporaryBasePath = defaults.TemporaryBasePath;
        }

        // Version is raised to the current one but never lowered, so newer settings keep their
        // version. Stored operation settings are dropped when saving them is turned off.
        return settings with
        {
            Version = Math.Max(settings.Version, AppSettings.CurrentVersion),
            Language = language,
            TemporaryBasePath = temporaryBasePath,
            LastOperationSettings = settings.SaveLastOperationSettings ? settings.LastOperationSettings : null
        };
    }

    private AppSettings LoadCurrentSettingsForMerge(AppSettings knownSettings)
    {
        // The normalized known settings serve as the fallback for the disk copy, so a missing
        // file, a "null" document or bad JSON yields them.
        var normalizedKnown = Normalize(knownSettings, CreateDefaultSettings());
        if (!File.Exists(SettingsFilePath))
        {
            return normalizedKnown;
        }

        try
        {
            var json = File.ReadAllText(SettingsFilePath);
            return Normalize(JsonSerializer.Deserialize(json, PicSmallerJsonContext.Default.AppSettings), normalizedKnown);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            return normalizedKnown;
        }
    }

    /// <summary>
    /// Returns an exclusive stream on the ".lock" file; the caller must dispose it to release the
    /// lock. The lock file itself is left in place.
    /// </summary>
    private FileStream AcquireFileLock()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)
            ?? throw new InvalidOperationException("The settings file must have a parent directory."));
        var lockPath = SettingsFilePath + ".lock";
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < FileLockRetryCount - 1)
            {
                System.Threading.Thread.Sleep(FileLockRetryDelayMilliseconds);
            }
        }
    }

    /// <summary>
    /// Swallows write failures, including a lock that could not be obtained after all retries.
    /// </summary>
    private void TryWriteSettings(AppSettings settings)
    {
        try
        {
            using var ignored = AcquireFileLock();
            WriteSettings(settings);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or NotSupportedException)
        {
        }
    }

    private void WriteSettings(AppSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)
            ?? throw new InvalidOperationException("The settings file must have a parent directory."));

        // A new GUID in "N" form gives each write its own temporary name, so overlapping writes
        // never share a file.
        var temporaryFilePath = $"{SettingsFilePath}.{Guid.NewGuid():N}.tmp";
        try
        {
            var json = JsonSerializer.Serialize(settings, PicSmallerJsonContext.Default.AppSettings);
            File.WriteAllText(temporaryFilePath, json);
            // Replacing by move means readers see either the old file or the complete new one.
            File.Move(temporaryFilePath, SettingsFilePath, overwrite: true);
        }
        finally
        {
            // The temporary file still exists only if serialization, writing or the move failed,
            // and its cleanup must not hide the original exception.
            try
            {
                if (File.Exists(temporaryFilePath))
                {
                    File.Delete(temporaryFilePath);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    private static string GetDefaultSettingsFilePath()
    {
        var localApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(localApplicationData, ApplicationFolderName, SettingsFileName);
    }
}

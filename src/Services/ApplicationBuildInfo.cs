/*
 * Reads version, commit hash, build time and platform from the app's assembly once, on first
 * access of Current, and formats them for display. Missing or blank metadata becomes empty
 * strings, and a missing assembly version becomes "0.0.0".
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PicSmaller.Services;

public sealed record ApplicationBuildInfo(
    string Version,
    string BuildHash,
    string BuildTime,
    string Platform)
{
    public static ApplicationBuildInfo Current { get; } = Load();

    private static ApplicationBuildInfo Load()
    {
        var assembly = typeof(ApplicationBuildInfo).Assembly;
        var metadata = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(attribute => attribute.Key, attribute => attribute.Value ?? string.Empty, StringComparer.Ordinal);
        var version = assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        metadata.TryGetValue("PicSmallerBuildCommit", out var buildHash);
        metadata.TryGetValue("PicSmallerBuildTimestampUtc", out var buildTime);
        var platform = OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : "Unknown";
        var architecture = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.X64 => "x64",
            Architecture.Arm64 => "ARM64",
            _ => RuntimeInformation.ProcessArchitecture.ToString()
        };
        // Hashes longer than 12 characters are cut to 12. A parseable UTC timestamp is shown in
        // local time as "yyyy-MM-dd HH:mm", and anything else becomes empty. Platform reads, for
        // example, "Windows x64".
        return new ApplicationBuildInfo(
            version,
            string.IsNullOrWhiteSpace(buildHash) ? string.Empty : buildHash[..Math.Min(12, buildHash.Length)],
            DateTimeOffset.TryParse(buildTime, out var parsed) ? parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm") : string.Empty,
            $"{platform} {architecture}");
    }
}

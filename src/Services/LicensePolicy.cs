using System;
using PicSmaller.Models;

namespace PicSmaller.Services;

/// <summary>
/// What each licence state grants: without full access only the core tools run, on at most
/// TrialFileLimit files; full access grants every entitlement and lifts the limit.
/// </summary>
public static class LicensePolicy
{
    public const int TrialFileLimit = 20;

    public static int GetFileLimit(LicenseState state)
    {
        return state.HasFullAccess ? int.MaxValue : TrialFileLimit;
    }

    /// <summary>
    /// The free tier keeps compress, resize, crop, convert to image formats, pixel art and text
    /// watermarks; PDF targets and image watermarks are their own entitlements and stay locked.
    /// </summary>
    public static bool Allows(LicenseState state, LicenseEntitlement entitlement)
    {
        return state.HasFullAccess || entitlement is LicenseEntitlement.Compress
            or LicenseEntitlement.Resize
            or LicenseEntitlement.Crop
            or LicenseEntitlement.Convert
            or LicenseEntitlement.PixelArt
            or LicenseEntitlement.Watermark;
    }

    /// <summary>
    /// Maps a function name of the sidebar to the entitlement that runs it; an unknown name throws
    /// rather than falling back to a free entitlement.
    /// </summary>
    public static LicenseEntitlement GetOperationEntitlement(string functionName)
    {
        return functionName switch
        {
            "Compress" => LicenseEntitlement.Compress,
            "Resize" => LicenseEntitlement.Resize,
            "Crop" => LicenseEntitlement.Crop,
            "Convert" => LicenseEntitlement.Convert,
            "PixelArt" => LicenseEntitlement.PixelArt,
            "Watermark" => LicenseEntitlement.Watermark,
            "RemoveWatermark" => LicenseEntitlement.RemoveWatermark,
            "RemoveBackground" => LicenseEntitlement.RemoveBackground,
            "Upscale" => LicenseEntitlement.Upscale,
            _ => throw new ArgumentOutOfRangeException(nameof(functionName), functionName, "Unknown function.")
        };
    }
}

/*
 * Declares two enums: the features a license can grant and the states a license can be in.
 */
using System.Text.Json.Serialization;

namespace PicSmaller.Models;

public enum LicenseEntitlement
{
    /// <summary>
    /// Values run from zero in declaration order, so reordering members changes their numbers.
    /// </summary>
    Compress,
    Resize,
    Crop,
    Convert,
    PixelArt,
    Watermark,
    RemoveWatermark,
    RemoveBackground,
    Upscale,
    ContinuousProcessing,
    SaveAll,
    OverwriteOriginals,
    FileLimit,
    PdfCompression,
    PdfConversion,
    ImageWatermark
}

public enum LicenseStatus
{
    Trial,
    TrialActive,
    Licensed,
    Grace,
    Expired,
    NeedsOnlineValidation,
    Revoked
}

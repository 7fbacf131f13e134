using System;
using System.Linq;
using ImageMagick;
using static NetVips.Enums;

namespace PicSmaller.Services;

/// <summary>
/// Maps PicSmaller's “profile” metadata choice to concrete encoder options.
/// </summary>
internal static class ImageColorProfilePolicy
{
    public const string KeepAll = "All";
    public const string KeepColorProfile = "ColorProfile";
    public const string KeepNone = "None";

    /// <summary>
    /// Removes every profile and metadata attribute, then restores the original colour profile, if any.
    /// </summary>
    public static void StripKeepingColorProfile(IMagickImage<byte> image)
    {
        // The profile bytes are read before Strip because Strip removes the colour profile along
        // with everything else.
        var profile = image.GetColorProfile()?.ToByteArray();
        image.Strip();
        // Strip alone can leave EXIF, IPTC and XMP values behind as image attributes, so those are
        // removed by name as well.
        RemovePrivateMetadataAttributes(image);
        if (profile is not null)
            image.SetProfile(new ColorProfile(profile));
    }

    /// <summary>
    /// Applies the shared metadata policy before an ImageMagick encode.
    /// </summary>
    public static void Apply(IMagickImage<byte> image, string metadataMode)
    {
        // Any mode other than "All" or "None", including "ColorProfile", null or an unknown
        // string, falls through to keeping only the colour profile.
        switch (metadataMode)
        {
            case KeepAll:
                break;
            case KeepNone:
                image.Strip();
                RemovePrivateMetadataAttributes(image);
                break;
            default:
                StripKeepingColorProfile(image);
                break;
        }
    }

    private static void RemovePrivateMetadataAttributes(IMagickImage<byte> image)
    {
        // The matching names are copied with ToArray first because removing attributes while
        // enumerating AttributeNames would change the sequence being read.
        foreach (string name in image.AttributeNames
            .Where(name => name.StartsWith("exif:", StringComparison.OrdinalIgnoreCase) ||
                           name.StartsWith("iptc:", StringComparison.OrdinalIgnoreCase) ||
                           name.StartsWith("xmp:", StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            image.RemoveAttribute(name);
        }
    }

    /// <summary>
    /// Same three-way mapping as Apply: unknown modes keep only the ICC profile.
    /// </summary>
    public static ForeignKeep ToVipsKeep(string metadataMode) => metadataMode switch
    {
        KeepAll => ForeignKeep.All,
        KeepNone => ForeignKeep.None,
        _ => ForeignKeep.Icc
    };

    /// <summary>
    /// oxipng has no "keep only the colour profile" level, so every mode except "None" maps to
    /// "safe", which keeps the chunks that affect how pixels are shown.
    /// </summary>
    public static string ToOxipngStrip(string metadataMode) =>
        metadataMode == KeepNone ? "all" : "safe";

    /// <summary>
    /// Converts an image that carries a colour profile to sRGB, then strips all profiles and metadata.
    /// </summary>
    public static void ConvertToSrgbAndStrip(IMagickImage<byte> image)
    {
        // Only an image that already carries a profile gets the sRGB profile; an untagged image is
        // left as is, then everything is stripped.
        if (image.GetColorProfile() is not null)
            image.SetProfile(ColorProfiles.SRGB);

        image.Strip();
    }
}

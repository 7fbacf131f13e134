/*
 * Opens image files through ImageMagick, either as a single image or as a collection of all
 * frames, and both paths use the same read settings with a transparent background.
 */
using ImageMagick;

namespace PicSmaller.Services;

internal static class MagickImageLoader
{
    public static MagickImage Load(string path)
    {
        return new MagickImage(path, CreateReadSettings());
    }

    public static MagickImageCollection LoadCollection(string path)
    {
        // The caller owns and must dispose the collection; a failed Read disposes it here.
        var collection = new MagickImageCollection();
        try
        {
            collection.Read(path, CreateReadSettings());
            return collection;
        }
        catch
        {
            collection.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A new settings object is created for every read, so no call can see settings changed by
    /// another.
    /// </summary>
    private static MagickReadSettings CreateReadSettings()
    {
        return new MagickReadSettings
        {
            BackgroundColor = MagickColors.Transparent
        };
    }
}

using Avalonia.Media;

namespace PicSmaller.ViewModels;

/// <summary>
/// A single color of a pixel art palette preview.
/// </summary>
public sealed record PixelArtSwatch(string Hex)
{
    /// <summary>
    /// Built once at creation, so unparsable Hex makes construction throw.
    /// </summary>
    public IBrush Fill { get; } = new SolidColorBrush(Color.Parse(Hex));
}

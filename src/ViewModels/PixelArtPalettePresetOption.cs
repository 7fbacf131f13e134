/*
 * Holds one palette preset for the UI: a fixed id, color count and swatch preview, a selection
 * flag with generated change notifications, and a display name that can be replaced later.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace PicSmaller.ViewModels;

/// <summary>
/// A selectable pixel art palette preset.
/// </summary>
public sealed partial class PixelArtPalettePresetOption : ObservableObject
{
    [ObservableProperty]
    private bool _isSelected;

    public PixelArtPalettePresetOption(string id, string name, int colorCount, IReadOnlyList<PixelArtSwatch> preview)
    {
        Id = id;
        Name = name;
        ColorCount = colorCount;
        Preview = preview;
    }

    public string Id { get; }

    public string Name { get; private set; }

    public int ColorCount { get; }

    public IReadOnlyList<PixelArtSwatch> Preview { get; }

    /// <summary>
    /// Name has a plain private setter rather than a generated observable property, so change
    /// notification is raised by hand; without it, bound views would keep showing the old name.
    /// </summary>
    public void UpdateName(string name)
    {
        Name = name;
        OnPropertyChanged(nameof(Name));
    }
}

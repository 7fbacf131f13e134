using Avalonia;
using Avalonia.Markup.Xaml;

namespace PicSmaller;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);
}

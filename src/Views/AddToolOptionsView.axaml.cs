using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace PicSmaller.Views;

public partial class AddToolOptionsView : UserControl
{
    public AddToolOptionsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Loads the paired AddToolOptionsView XAML into this control at construction.
    /// </summary>
    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }
}

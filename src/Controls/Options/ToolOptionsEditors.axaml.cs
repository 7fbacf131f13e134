/*
 * Eight partial Avalonia UserControl classes whose constructors only call InitializeComponent,
 * which loads each control's content from the markup compiled with it; the classes share no state
 * and need no call order beyond construction.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using PicSmaller.ViewModels;

namespace PicSmaller.Controls.Options;

public partial class MozjpegOptionsEditor : UserControl
{
    public MozjpegOptionsEditor()
    {
        // Without this call the control would show no content, since nothing else here builds its
        // children.
        InitializeComponent();
    }
}

public partial class WebpOptionsEditor : UserControl
{
    public WebpOptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class JxlOptionsEditor : UserControl
{
    public JxlOptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class PngquantOptionsEditor : UserControl
{
    public PngquantOptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class OxipngOptionsEditor : UserControl
{
    public OxipngOptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class PngOptionsEditor : UserControl
{
    public PngOptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class Av1OptionsEditor : UserControl
{
    public Av1OptionsEditor()
    {
        InitializeComponent();
    }
}

public partial class HeicOptionsEditor : UserControl
{
    public HeicOptionsEditor()
    {
        // Same single-step setup as the editors above.
        InitializeComponent();
    }
}

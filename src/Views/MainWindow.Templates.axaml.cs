/*
 * Builds two templates in code for the main window: a callout control template that draws a
 * left-pointing arrow beside a shadowed, bordered content frame, and an items-panel template that
 * stacks items vertically with virtualization. Both are static factories, and each returned
 * template builds a new visual tree every time it is applied. Values are set at template priority,
 * so styles and local values on the templated control can override them.
 */
using PicSmaller.ViewModels;
using SkiaSharp;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PicSmaller.Models;
using Avalonia.Data;
using System.Runtime.CompilerServices;

namespace PicSmaller.Views;

public partial class MainWindow : Window
{
    // Content frame with a small arrow on its left edge pointing at the owner.
    private static FuncControlTemplate CreateCalloutTemplate()
    {
        // Runs once for each control the template is applied to; scope is that control's template
        // name scope.
        return new FuncControlTemplate((control, scope) =>
        {
            // The fixed 6 px first column holds the arrow, which is 6 units wide, and the star
            // column gives the frame the remaining width.
            var root = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(6, GridUnitType.Pixel)),
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star))
                }
            };
            root.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var arrow = new Avalonia.Controls.Shapes.Path();
            root.Children.Add(arrow);
            // The triangle is 12 tall with its tip at (0,6) and its flat side at x=6, so it points
            // left toward the owner.
            arrow.SetValue(Avalonia.Controls.Shapes.Path.DataProperty, Geometry.Parse("M6,0 L0,6 L6,12 Z"), BindingPriority.Template);
            // The arrow takes its fill from the control's Background, so it matches the frame
            // colour.
            arrow.Bind(Shape.FillProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            // Right alignment puts the arrow's flat side against the frame in column 1.
            arrow.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Right, BindingPriority.Template);
            arrow.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);

            var layoutRoot = new Border();
            root.Children.Add(layoutRoot);
            layoutRoot.Name = "PART_LayoutRoot";
            // Registering the name lets the templated control find this frame as PART_LayoutRoot.
            scope.Register("PART_LayoutRoot", layoutRoot);
            layoutRoot.SetValue(Grid.ColumnProperty, 1, BindingPriority.Template);
            // The -1 left margin pulls the frame one pixel over the arrow's flat edge so no seam
            // shows where they meet.
            layoutRoot.SetValue(Layoutable.MarginProperty, new Thickness(-1, 0, 0, 0), BindingPriority.Template);
            layoutRoot.Bind(Layoutable.MinHeightProperty, new TemplateBinding(Layoutable.MinHeightProperty));
            layoutRoot.Bind(Border.BackgroundProperty, new TemplateBinding(TemplatedControl.BackgroundProperty));
            layoutRoot.Bind(Border.BorderBrushProperty, new TemplateBinding(TemplatedControl.BorderBrushProperty));
            layoutRoot.Bind(Border.BorderThicknessProperty, new TemplateBinding(TemplatedControl.BorderThicknessProperty));
            layoutRoot.Bind(Border.CornerRadiusProperty, new TemplateBinding(TemplatedControl.CornerRadiusProperty));
            layoutRoot.Bind(Decorator.PaddingProperty, new TemplateBinding(TemplatedControl.PaddingProperty));
            layoutRoot.SetValue(Border.BoxShadowProperty, BoxShadows.Parse("0 4 12 0 #40000000"), BindingPriority.Template);

            var presenter = new ContentPresenter();
            layoutRoot.Child = presenter;
            presenter.Bind(ContentPresenter.ContentProperty, new TemplateBinding(ContentControl.ContentProperty));
            presenter.Bind(ContentPresenter.ContentTemplateProperty, new TemplateBinding(ContentControl.ContentTemplateProperty));
            // MaxWidth on the presenter, together with the wrapping set below, lets long content
            // wrap instead of widening the callout.
            presenter.Bind(Layoutable.MaxWidthProperty, new TemplateBinding(Layoutable.MaxWidthProperty));
            presenter.SetValue(ContentPresenter.VerticalContentAlignmentProperty, VerticalAlignment.Center, BindingPriority.Template);
            presenter.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap, BindingPriority.Template);

            return root;
        });
    }

    private static FuncTemplate<Panel?> CreateVerticalItemsPanel()
    {
        return new FuncTemplate<Panel?>(() =>
        {
            // The items control calls this factory to create its panel.
            var panel = new VirtualizingStackPanel();
            panel.SetValue(VirtualizingStackPanel.OrientationProperty, Orientation.Vertical, BindingPriority.Template);
            panel.SetValue(VirtualizingStackPanel.CacheLengthProperty, 0.5, BindingPriority.Template);
            return panel;
        });
    }
}

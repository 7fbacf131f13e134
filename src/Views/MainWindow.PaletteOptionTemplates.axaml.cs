namespace PicSmaller.Views {
    using Avalonia;
    using Avalonia.Automation;
    using Avalonia.Controls;
    using Avalonia.Controls.Templates;
    using Avalonia.Data;
    using Avalonia.Layout;
    using PicSmaller.ViewModels;

    public partial class MainWindow : Window {
        private static partial class PaletteOptionTemplates {
            public static Button BuildPaletteOptionButton()
            {
                var button = new Button();
                button.Classes.Add("formatOptionButton");
                button.Classes.Add("cardSelector");
                button.Classes.Add("paletteOption");
                button.BindClass("selected", new Binding("IsSelected"), null);
                button.Bind(Button.CommandProperty, new Binding("DataContext.SetPixelArtPalettePresetCommand") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) } });
                button.Bind(Button.CommandParameterProperty, new Binding("Id"));
                button.Margin = new Thickness(0.0, 0.0, 0.0, 6.0);
                button.Tag = "#E8EEF6";
                button.Bind(AutomationProperties.NameProperty, new Binding("Name"));

                var grid = new Grid {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    ColumnSpacing = 8.0
                };
                button.Content = grid;

                var title = new TextBlock();
                grid.Children.Add(title);
                title.Bind(TextBlock.TextProperty, new Binding("Name"));
                title.VerticalAlignment = VerticalAlignment.Center;

                var swatches = new ItemsControl();
                grid.Children.Add(swatches);
                Grid.SetColumn(swatches, 1);
                swatches.Bind(ItemsControl.ItemsSourceProperty, new Binding("Preview"));
                swatches.VerticalAlignment = VerticalAlignment.Center;
                swatches.ItemsPanel = new FuncTemplate<Panel?>(BuildHorizontalItemsPanel);
                swatches.ItemTemplate = new FuncDataTemplate<PixelArtSwatch>((swatch, _) => BuildSwatchMini());

                return button;
            }

            public static Panel BuildHorizontalItemsPanel()
            {
                return new StackPanel { Orientation = Orientation.Horizontal };
            }

            public static Border BuildSwatchMini()
            {
                var border = new Border();
                border.Classes.Add("paletteSwatchMini");
                border.Bind(Border.BackgroundProperty, new Binding("Fill"));
                return border;
            }

            public static Panel BuildWrapPanel()
            {
                return new WrapPanel();
            }

            public static Border BuildSwatch()
            {
                var border = new Border();
                border.Classes.Add("paletteSwatch");
                border.Bind(Border.BackgroundProperty, new Binding("Fill"));
                border.Bind(ToolTip.TipProperty, new Binding("Hex"));
                return border;
            }
        }
    }
}

#pragma warning restore 1591

/*
 * Builds in code the controls for one entry of the file list. Each row is a seven-column grid
 * holding a clickable thumbnail, the file name, three original/processed metric pairs, a status
 * block and a strip of action buttons. Per-file values bind against the row's own DataContext.
 * Shared labels, tooltips, commands and the activation flag go through RootBinding to the window's
 * view model. Preview, save-as and overwrite put the row item in Tag and use window click
 * handlers, while locate and remove pass it as a command parameter.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Material.Icons;
using Material.Icons.Avalonia;
using PicSmaller.Controls;

namespace PicSmaller.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new Border on every call. The bindings name no source item, so they resolve
        /// against the DataContext the row gets once it is placed in the list. The thumbnail is
        /// registered in the name scope passed in, not in the window's scope.
        /// </summary>
        private Control BuildFileRow(object? item, INameScope nameScope)
        {
            var row = new Border();
            row.Classes.Add("fileRow");

            var grid = new Grid
            {
                ColumnSpacing = 8d,
                VerticalAlignment = VerticalAlignment.Center
            };
            // Fixed widths go to the thumbnail (48) and the three metric columns (82, 112, 98).
            // After these and the six 8px gaps, the two star columns split what remains 2:3. For
            // example, 500px left over gives the name 200 and the status 300, and then the min/max
            // limits are applied.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48d, GridUnitType.Pixel) });
            // The name column is clamped to 100–560px, so on very wide windows the extra space
            // goes to the status column.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2d, GridUnitType.Star), MinWidth = 100d, MaxWidth = 560d });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82d, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(112d, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(98d, GridUnitType.Pixel) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3d, GridUnitType.Star), MinWidth = 150d });
            // This Auto column takes the action strip's desired width, so the buttons are sized
            // before the star columns share out the rest.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0d, GridUnitType.Auto) });
            row.Child = grid;

            // Thumbnail
            var thumbnailButton = new Button();
            thumbnailButton.Classes.Add("thumbnailButton");
            thumbnailButton.Click += PreviewFileButton_Click;
            // An empty binding passes the row item itself as the Tag, so the handler knows which
            // file to open.
            thumbnailButton.Bind(Control.TagProperty, new Binding());
            // The tooltip text comes from the window view model's PreviewText, the same text the
            // eye button shows.
            thumbnailButton.Bind(ToolTip.TipProperty, RootBinding("PreviewText"));
            grid.Children.Add(thumbnailButton);

            // The 40px frame sits inside the 48px column. ClipToBounds keeps the image and the
            // placeholder inside the rounded square.
            var thumbnailFrame = new Border
            {
                Width = 40d,
                Height = 40d,
                ClipToBounds = true
            };
            thumbnailFrame.Classes.Add("thumbnail");
            thumbnailButton.Content = thumbnailFrame;

            var thumbnailGrid = new Grid();
            thumbnailFrame.Child = thumbnailGrid;

            var thumbnail = new ThumbnailImage
            {
                Name = "ThumbnailPreview",
                CornerRadius = new CornerRadius(6d, 6d, 6d, 6d)
            };
            // The control is registered under the same name as its Name property, so lookups in
            // this row's scope find this row's thumbnail.
            nameScope.Register("ThumbnailPreview", thumbnail);
            thumbnail.Bind(ThumbnailImage.SourcePathProperty, new Binding("ThumbnailPath"));
            thumbnailGrid.Children.Add(thumbnail);

            var placeholder = new Grid();
            // The binding source is the thumbnail control itself, not the file item. The "!"
            // negates its HasImage flag, so the placeholder shows until the thumbnail reports an
            // image.
            placeholder.Bind(Visual.IsVisibleProperty, new Binding("!HasImage") { Source = thumbnail });
            // Both icons share one cell, and their visibility follows the opposite flags IsNotPdf
            // and IsPdf, so normally one is drawn.
            placeholder.Children.Add(CreatePlaceholderIcon(MaterialIconKind.Image, "IsNotPdf"));
            placeholder.Children.Add(CreatePlaceholderIcon(MaterialIconKind.FileDocument, "IsPdf"));
            thumbnailGrid.Children.Add(placeholder);

            // File name
            var fileName = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(fileName, 1);
            fileName.Classes.Add("fileRowText");
            fileName.Bind(TextBlock.TextProperty, new Binding("Name"));
            fileName.Bind(ToolTip.TipProperty, new Binding("Name"));
            grid.Children.Add(fileName);

            // Size, dimensions and format
            grid.Children.Add(CreateMetricColumn(2, "OriginalSize", "IsSizeChangePositive", "IsSizeChangeNegative", "ProcessedSize"));
            grid.Children.Add(CreateMetricColumn(3, "Dimensions", "IsDimensionsChangePositive", "IsDimensionsChangeNegative", "ProcessedDimensions"));
            grid.Children.Add(CreateMetricColumn(4, "Format", "IsFormatChangePositive", "IsFormatChangeNegative", "ProcessedFormat"));

            // Status
            var status = new Grid
            {
                ColumnSpacing = 6d,
                RowSpacing = 4d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(status, 5);
            // The first column is a fixed 20px. It keeps its width even when the spinner is
            // hidden, so the status text does not shift when work starts or stops.
            status.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(20d, GridUnitType.Pixel)));
            status.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1d, GridUnitType.Star)));
            status.RowDefinitions.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
            status.RowDefinitions.Add(new RowDefinition(new GridLength(0d, GridUnitType.Auto)));
            grid.Children.Add(status);

            var spinner = new LoadingSpinner
            {
                Width = 20d,
                Height = 20d,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Center
            };
            // The spinner spans both rows, so it is centred against the status line and the detail
            // line together.
            Grid.SetRowSpan(spinner, 2);
            spinner.Bind(Visual.IsVisibleProperty, new Binding("IsBusy"));
            // The spinner shares StatusBrush with the status text, so both change colour together.
            spinner.Bind(LoadingSpinner.StrokeProperty, new Binding("StatusBrush"));
            status.Children.Add(spinner);

            var statusText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(statusText, 1);
            statusText.Classes.Add("fileRowText");
            statusText.Bind(TextBlock.TextProperty, new Binding("Status"));
            statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBrush"));
            statusText.Bind(ToolTip.TipProperty, new Binding("Status"));
            status.Children.Add(statusText);

            // The detail wraps to at most two lines and then ends with an ellipsis. With a 16px
            // line height this caps it at about 32px.
            var statusDetail = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                TextTrimming = TextTrimming.CharacterEllipsis,
                LineHeight = 16d
            };
            Grid.SetRow(statusDetail, 1);
            Grid.SetColumn(statusDetail, 1);
            statusDetail.Classes.Add("fileRowText");
            statusDetail.Classes.Add("caption");
            statusDetail.Bind(TextBlock.TextProperty, new Binding("OperationInfo"));
            statusDetail.Bind(TextBlock.ForegroundProperty, new Binding("OperationInfoBrush"));
            statusDetail.Bind(ToolTip.TipProperty, new Binding("OperationInfo"));
            status.Children.Add(statusDetail);

            // Actions
            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 4d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actions, 6);
            grid.Children.Add(actions);

            var previewButton = CreateRowActionButton("previewActionButton", MaterialIconKind.Eye, "PreviewText");
            previewButton.Click += PreviewFileButton_Click;
            // This uses the same Tag and handler as the thumbnail button. Only this button is
            // disabled by CanPreviewProcessedOutput; the thumbnail button has no IsEnabled
            // binding.
            previewButton.Bind(Control.TagProperty, new Binding());
            previewButton.Bind(InputElement.IsEnabledProperty, new Binding("CanPreviewProcessedOutput"));
            actions.Children.Add(previewButton);

            var locateButton = CreateRowActionButton("locateActionButton", MaterialIconKind.FolderOpen, "LocateFileText");
            // The command lives on the window view model, and the empty binding passes the row
            // item as its parameter.
            locateButton.Bind(Button.CommandProperty, RootBinding("LocateFileCommand"));
            locateButton.Bind(Button.CommandParameterProperty, new Binding());
            actions.Children.Add(locateButton);

            var saveAsButton = CreateRowActionButton("saveActionButton", MaterialIconKind.ContentSaveEdit, "SaveAsText");
            saveAsButton.Click += SaveFileAsButton_Click;
            saveAsButton.Bind(Control.TagProperty, new Binding());
            saveAsButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSaveProcessedOutput"));
            actions.Children.Add(saveAsButton);

            // The fixed 32px host lets the badge be laid out on the button's corner. ClipToBounds
            // false keeps the part shifted outside still visible.
            var overwriteHost = new Grid
            {
                Width = 32d,
                Height = 32d,
                ClipToBounds = false
            };
            actions.Children.Add(overwriteHost);

            var overwriteButton = CreateRowActionButton("overwriteActionButton", MaterialIconKind.ContentSave, "OverwriteSaveText");
            // The membershipRequired class follows the view model flag; the button stays enabled
            // by CanSaveProcessedOutput, and the class only changes its styling.
            overwriteButton.BindClass("membershipRequired", RootBinding("NeedsLicenseActivation"), null);
            overwriteButton.Click += OverwriteSaveButton_Click;
            overwriteButton.Bind(Control.TagProperty, new Binding());
            overwriteButton.Bind(InputElement.IsEnabledProperty, new Binding("CanSaveProcessedOutput"));
            // CreateRowActionButton sets a MaterialIcon as the content, so this check matches and
            // re-centres the icon inside the host.
            if (overwriteButton.Content is MaterialIcon overwriteIcon)
            {
                overwriteIcon.HorizontalAlignment = HorizontalAlignment.Center;
                overwriteIcon.VerticalAlignment = VerticalAlignment.Center;
            }
            overwriteHost.Children.Add(overwriteButton);

            var membershipBadge = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                RenderTransform = new TranslateTransform { X = 3d, Y = -3d }
            };
            membershipBadge.Classes.Add("membershipBadge");
            // This is the same flag that sets the membershipRequired class, so the badge and the
            // class styling appear together.
            membershipBadge.Bind(Visual.IsVisibleProperty, RootBinding("NeedsLicenseActivation"));
            membershipBadge.Child = new MaterialIcon
            {
                Kind = MaterialIconKind.Crown,
                Width = 10d,
                Height = 10d,
                Foreground = this.FindResource("ActivationRequiredForegroundBrush") as IBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            overwriteHost.Children.Add(membershipBadge);

            var removeButton = CreateRowActionButton("removeActionButton", MaterialIconKind.Close, "RemoveFromListText");
            removeButton.Bind(Button.CommandProperty, RootBinding("RemoveFileCommand"));
            removeButton.Bind(Button.CommandParameterProperty, new Binding());
            // Remove depends only on the item's CanOperate flag, not on whether processed output
            // exists.
            removeButton.Bind(InputElement.IsEnabledProperty, new Binding("CanOperate"));
            actions.Children.Add(removeButton);

            return row;
        }

        /// <summary>
        /// Gives access to window-level values from inside a row whose DataContext is the file
        /// item. For example, RootBinding("RemoveFileCommand") binds
        /// "DataContext.RemoveFileCommand" on the control named Root, or on the window if Root is
        /// not found. The lookup runs each time a binding is created.
        /// </summary>
        private Binding RootBinding(string path)
        {
            return new Binding("DataContext." + path) { Source = this.FindControl<Control>("Root") ?? this };
        }

        /// <summary>
        /// Builds a 28px icon for the 40px thumbnail frame. Its visibility path is read from the
        /// row item.
        /// </summary>
        private MaterialIcon CreatePlaceholderIcon(MaterialIconKind kind, string visibilityPath)
        {
            var icon = new MaterialIcon
            {
                Kind = kind,
                Width = 28d,
                Height = 28d,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = this.FindResource("ThumbnailPlaceholderForegroundBrush") as IBrush
            };
            icon.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
            return icon;
        }

        /// <summary>
        /// Builds two fixed 16px rows with 4px spacing, about 36px in total. The original value is
        /// drawn in the secondary brush above the processed value.
        /// </summary>
        private Grid CreateMetricColumn(int column, string originalPath, string positivePath, string negativePath, string processedPath)
        {
            var metric = new Grid
            {
                RowSpacing = 4d,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(metric, column);
            metric.RowDefinitions.Add(new RowDefinition(new GridLength(16d, GridUnitType.Pixel)));
            metric.RowDefinitions.Add(new RowDefinition(new GridLength(16d, GridUnitType.Pixel)));

            var original = new TextBlock
            {
                Foreground = this.FindResource("TextSecondaryBrush") as IBrush
            };
            original.Classes.Add("fileRowText");
            original.Bind(TextBlock.TextProperty, new Binding(originalPath));
            original.Bind(ToolTip.TipProperty, new Binding(originalPath));
            metric.Children.Add(original);

            var processed = new TextBlock();
            Grid.SetRow(processed, 1);
            processed.Classes.Add("processedMetric");
            // The processed line has no fixed colour. The hasValue, positive and negative classes
            // follow the item's booleans, and styles keyed on those classes decide how it looks.
            // For example, IsSizeChangePositive true adds "positive" to the size cell.
            processed.BindClass("hasValue", new Binding("HasProcessedOutput"), null);
            processed.BindClass("positive", new Binding(positivePath), null);
            processed.BindClass("negative", new Binding(negativePath), null);
            processed.Bind(TextBlock.TextProperty, new Binding(processedPath));
            processed.Bind(ToolTip.TipProperty, new Binding(processedPath));
            metric.Children.Add(processed);

            return metric;
        }

        /// <summary>
        /// Each action button gets the shared rowActionButton class plus its own class. The same
        /// root text is used for both the tooltip and the automation name, so the accessible name
        /// matches what is shown on hover.
        /// </summary>
        private Button CreateRowActionButton(string actionClass, MaterialIconKind kind, string toolTipPath)
        {
            var button = new Button();
            button.Classes.Add("rowActionButton");
            button.Classes.Add(actionClass);
            button.Bind(ToolTip.TipProperty, RootBinding(toolTipPath));
            button.Bind(AutomationProperties.NameProperty, RootBinding(toolTipPath));

            var icon = new MaterialIcon
            {
                Kind = kind,
                Width = 16d,
                Height = 16d
            };
            // The icon's Foreground is bound to the nearest ancestor Button's Foreground, so it
            // follows whatever colour the button's styles set in each state.
            icon.Bind(MaterialIcon.ForegroundProperty, new Binding("Foreground")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Button) }
            });
            button.Content = icon;

            return button;
        }
    }
}

/*
 * Builds in code the visual tree for one material tile: a bordered two-row grid with layered
 * artwork on top and a row of footer info below. Plain bindings resolve against the tile's
 * inherited DataContext, which holds per-item values such as IsSelected, Thumbnail and the footer
 * texts. Sizes, the curve-view switch and the shared strings come from the page view model through
 * ViewModelBinding. Taps, double taps and key presses on the tile go to the TileTapped,
 * TileDoubleTapped and TileKeyDown handlers. Brushes, icons and the converter are looked up with
 * FindResource once, while the tree is being built.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace RazvojnaMapa.Desktop.Views.Pages
{
    public partial class MaterialsPageView : UserControl
    {
        // Binds to a property of the page view model held by the enclosing UserControl.
        private static Binding ViewModelBinding(string path)
        {
            // The path is prefixed with "DataContext." and resolved on the nearest UserControl
            // above the target, not on the target's own item. For example,
            // ViewModelBinding("TileWidth") reads DataContext.TileWidth of that ancestor, and it
            // yields a value only once the control sits under such an ancestor.
            return new Binding("DataContext." + path)
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            };
        }

        /// <summary>
        /// Each call returns a new Border with its own controls and bindings. Unsourced bindings
        /// take their values from whatever DataContext the tile inherits.
        /// </summary>
        private Control BuildMaterialTile()
        {
            var tile = new Border();
            tile.Classes.Add("tile");
            // The "selected" style class follows IsSelected, the same property the overlay
            // checkbox edits, so checking the box restyles the tile.
            tile.BindClass("selected", new Binding("IsSelected"), null);
            tile.Margin = new Thickness(0, 0, 0, 8);
            // The tile must be focusable to receive the KeyDown events registered below.
            tile.Focusable = true;
            tile.Bind(Layoutable.WidthProperty, ViewModelBinding("TileWidth"));
            // Direct plus Bubble runs these handlers when the tile itself is the source and also
            // when the event bubbles up from any child, such as the thumbnail or a caption.
            tile.AddHandler(InputElement.TappedEvent, TileTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            tile.AddHandler(InputElement.DoubleTappedEvent, TileDoubleTapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            tile.AddHandler(InputElement.KeyDownEvent, TileKeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            tile.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
            tile.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));

            // Row 0 holds the artwork and row 1 the footer, and both size to their content. The
            // tile's height is therefore ThumbnailHeight plus 25 (an 18-pixel footer plus 3 and 4
            // pixels of footer margin), with 8 more pixels of spacing below.
            var layout = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto")
            };
            tile.Child = layout;

            // Artwork area
            var artwork = new Panel();
            // Every artwork child shares one Panel cell and is drawn in the order added:
            // thumbnail, fallback icon, label, curve info, play badge, check badge and new badge,
            // so later layers sit on top.
            layout.Children.Add(artwork);
            artwork.Bind(Layoutable.HeightProperty, ViewModelBinding("ThumbnailHeight"));
            artwork.Background = this.FindResource("SurfaceMutedBrush") as IBrush;
            // Clipping hides the parts of the UniformToFill thumbnail that extend past the artwork
            // area.
            artwork.ClipToBounds = true;

            var thumbnail = new Image();
            artwork.Children.Add(thumbnail);
            thumbnail.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            thumbnail.Stretch = Stretch.UniformToFill;
            // The thumbnail and the fallback icon use separate flags (HasThumbnail and
            // FallbackArtworkVisible), and nothing here ties them together.
            thumbnail.Bind(Visual.IsVisibleProperty, new Binding("HasThumbnail"));

            var fallbackIcon = new PathIcon();
            artwork.Children.Add(fallbackIcon);
            fallbackIcon.Classes.Add("large");
            fallbackIcon.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;
            fallbackIcon.Bind(Visual.IsVisibleProperty, new Binding("FallbackArtworkVisible"));
            // If the converter resource is missing or is not an IValueConverter, the `as` cast
            // yields null and the icon data is bound unconverted.
            fallbackIcon.Bind(PathIcon.DataProperty, new Binding("TileIconData")
            {
                Converter = this.FindResource("StyleResourceConverter") as IValueConverter
            });
            fallbackIcon.HorizontalAlignment = HorizontalAlignment.Center;
            fallbackIcon.VerticalAlignment = VerticalAlignment.Center;
            // With centered alignment, an 18-pixel bottom margin moves the icon 9 pixels up from
            // the middle. The play badge uses the same margin, so both share one spot.
            fallbackIcon.Margin = new Thickness(0, 0, 0, 18);

            var tileLabel = new TextBlock();
            artwork.Children.Add(tileLabel);
            tileLabel.Classes.Add("caption");
            tileLabel.Bind(TextBlock.TextProperty, new Binding("TileLabel"));
            tileLabel.Bind(Visual.IsVisibleProperty, new Binding("HasTileLabel"));
            // The 34-pixel top margin starts the wrapped label below the top strip, where the
            // check and new badges are aligned.
            tileLabel.Margin = new Thickness(8, 34, 8, 6);
            tileLabel.TextWrapping = TextWrapping.Wrap;
            tileLabel.TextTrimming = TextTrimming.CharacterEllipsis;

            var curveInfo = new Panel();
            artwork.Children.Add(curveInfo);
            // Visibility comes from the page view model, so curve info is shown or hidden for all
            // tiles at once. The title and subtitle inside it also need their own Has flags.
            curveInfo.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsCurveView"));

            var title = new TextBlock();
            curveInfo.Children.Add(title);
            title.Classes.Add("caption");
            title.Bind(TextBlock.TextProperty, new Binding("Title"));
            title.Bind(Visual.IsVisibleProperty, new Binding("HasTitle"));
            title.TextTrimming = TextTrimming.CharacterEllipsis;
            title.TextWrapping = TextWrapping.NoWrap;
            title.HorizontalAlignment = HorizontalAlignment.Center;
            // The title sits at the bottom edge, 5 pixels up, and is trimmed with an ellipsis on a
            // single line.
            title.VerticalAlignment = VerticalAlignment.Bottom;
            title.Margin = new Thickness(6, 0, 6, 5);
            title.FontWeight = FontWeight.SemiBold;

            var subtitle = new TextBlock();
            curveInfo.Children.Add(subtitle);
            subtitle.Classes.Add("caption");
            subtitle.Classes.Add("muted");
            subtitle.FontWeight = FontWeight.SemiBold;
            subtitle.Bind(TextBlock.TextProperty, new Binding("Subtitle"));
            subtitle.Bind(Visual.IsVisibleProperty, new Binding("HasSubtitle"));
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            subtitle.VerticalAlignment = VerticalAlignment.Center;
            // A 30-pixel top margin with centered alignment moves the subtitle 15 pixels below the
            // middle.
            subtitle.Margin = new Thickness(0, 30, 0, 0);

            var playBadge = new Border();
            artwork.Children.Add(playBadge);
            playBadge.Classes.Add("overlayBadge");
            playBadge.Bind(Visual.IsVisibleProperty, new Binding("IsPlayable"));
            playBadge.HorizontalAlignment = HorizontalAlignment.Center;
            playBadge.VerticalAlignment = VerticalAlignment.Center;
            playBadge.Margin = new Thickness(0, 0, 0, 18);
            playBadge.Background = new ImmutableSolidColorBrush(0xB32D2640);
            // A radius of 14 on a 28-by-28 badge makes it a circle.
            playBadge.CornerRadius = new CornerRadius(14, 14, 14, 14);
            playBadge.Width = 28;
            playBadge.Height = 28;
            playBadge.Padding = new Thickness(0, 0, 0, 0);

            var playIcon = new PathIcon();
            playBadge.Child = playIcon;
            playIcon.Width = 11;
            playIcon.Height = 12;
            playIcon.Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF);
            playIcon.Data = this.FindResource("IconPlay") as Geometry;
            // The icon is shifted 2 pixels to the right within the circular badge.
            playIcon.Margin = new Thickness(2, 0, 0, 0);

            var checkBadge = new Border();
            artwork.Children.Add(checkBadge);
            checkBadge.Classes.Add("overlayBadge");
            checkBadge.HorizontalAlignment = HorizontalAlignment.Left;
            checkBadge.VerticalAlignment = VerticalAlignment.Top;
            checkBadge.Margin = new Thickness(4, 4, 0, 0);
            checkBadge.Padding = new Thickness(3, 0, 0, 0);

            var check = new CheckBox();
            checkBadge.Child = check;
            // IsChecked binds two-way by default in Avalonia, so clicking the checkbox writes
            // IsSelected back to the item.
            check.Bind(ToggleButton.IsCheckedProperty, new Binding("IsSelected"));
            // Clearing the minimum sizes and padding lets the checkbox shrink to its glyph inside
            // the small corner badge.
            check.MinWidth = 0;
            check.MinHeight = 0;
            check.Padding = new Thickness(0, 0, 0, 0);
            // The automation name comes from the page strings, so every tile's checkbox reports
            // the same name.
            check.Bind(AutomationProperties.NameProperty, ViewModelBinding("Strings.CheckAutomationName"));

            var newBadge = new Border();
            artwork.Children.Add(newBadge);
            newBadge.Classes.Add("newBadge");
            newBadge.Bind(Visual.IsVisibleProperty, new Binding("NeedsNewVisible"));
            newBadge.Margin = new Thickness(0, 6, 6, 0);
            newBadge.HorizontalAlignment = HorizontalAlignment.Right;
            newBadge.VerticalAlignment = VerticalAlignment.Top;

            var newBadgeText = new TextBlock();
            newBadge.Child = newBadgeText;
            // The badge text is also a shared page string, while its visibility is decided per
            // item by NeedsNewVisible.
            newBadgeText.Bind(TextBlock.TextProperty, ViewModelBinding("Strings.NewBadge"));

            // Footer row
            var footer = new Grid();
            layout.Children.Add(footer);
            Grid.SetRow(footer, 1);
            // Column 0 (RightInfo) and columns 2 and 3 (rating and group) take their natural
            // width. Column 1 gets whatever is left, so only the single-value panel is squeezed
            // when space is short.
            footer.ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto");
            footer.Margin = new Thickness(6, 3, 6, 4);
            // The fixed 18-pixel height keeps the footer, and with it the tile's height, the same
            // whether or not any footer panel is visible.
            footer.Height = 18;

            var rightInfo = new TextBlock();
            footer.Children.Add(rightInfo);
            rightInfo.Classes.Add("caption");
            rightInfo.Classes.Add("muted");
            rightInfo.Bind(TextBlock.TextProperty, new Binding("RightInfo"));
            rightInfo.VerticalAlignment = VerticalAlignment.Center;

            var singlePanel = new StackPanel();
            footer.Children.Add(singlePanel);
            Grid.SetColumn(singlePanel, 1);
            singlePanel.Orientation = Orientation.Horizontal;
            singlePanel.Spacing = 3;
            singlePanel.Margin = new Thickness(6, 0, 0, 0);
            // Clipping cuts off any content that overflows the star-sized column instead of
            // letting it draw over the neighbouring columns.
            singlePanel.ClipToBounds = true;
            singlePanel.Bind(Visual.IsVisibleProperty, new Binding("HasRightSingle"));

            var personIcon = new PathIcon();
            singlePanel.Children.Add(personIcon);
            personIcon.Width = 11;
            personIcon.Height = 11;
            personIcon.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;
            personIcon.Data = this.FindResource("IconPerson") as Geometry;
            // The icon and text inside need IsCurveView as well as HasRightSingle on the panel. In
            // other views the panel can be visible yet draw nothing.
            personIcon.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsCurveView"));

            var singleText = new TextBlock();
            singlePanel.Children.Add(singleText);
            singleText.Classes.Add("caption");
            singleText.Bind(TextBlock.TextProperty, new Binding("RightSingle"));
            singleText.TextTrimming = TextTrimming.CharacterEllipsis;
            singleText.VerticalAlignment = VerticalAlignment.Center;
            singleText.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;
            singleText.Bind(Visual.IsVisibleProperty, ViewModelBinding("IsCurveView"));

            var ratingPanel = new StackPanel();
            footer.Children.Add(ratingPanel);
            Grid.SetColumn(ratingPanel, 2);
            ratingPanel.Orientation = Orientation.Horizontal;
            ratingPanel.Spacing = 2;
            ratingPanel.Bind(Visual.IsVisibleProperty, new Binding("HasRightRating"));
            ratingPanel.Margin = new Thickness(4, 0, 0, 0);

            var starIcon = new PathIcon();
            ratingPanel.Children.Add(starIcon);
            starIcon.Width = 10;
            starIcon.Height = 10;
            starIcon.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;
            starIcon.Data = this.FindResource("IconStar") as Geometry;

            var ratingText = new TextBlock();
            ratingPanel.Children.Add(ratingText);
            ratingText.Classes.Add("caption");
            ratingText.Bind(TextBlock.TextProperty, new Binding("RightRating"));
            ratingText.VerticalAlignment = VerticalAlignment.Center;
            ratingText.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;

            var groupPanel = new StackPanel();
            footer.Children.Add(groupPanel);
            Grid.SetColumn(groupPanel, 3);
            groupPanel.Orientation = Orientation.Horizontal;
            groupPanel.Spacing = 2;
            groupPanel.Bind(Visual.IsVisibleProperty, new Binding("HasRightGroup"));
            groupPanel.Margin = new Thickness(4, 0, 0, 0);
            groupPanel.Bind(ToolTip.TipProperty, new Binding("RightGroupTip"));
            // The automation id is a fixed string, so every tile's people panel carries the same
            // id.
            AutomationProperties.SetAutomationId(groupPanel, "Materials.Tile.People");

            var peopleIcon = new PathIcon();
            groupPanel.Children.Add(peopleIcon);
            peopleIcon.Width = 11;
            peopleIcon.Height = 11;
            peopleIcon.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;
            peopleIcon.Data = this.FindResource("IconPeople") as Geometry;

            var groupText = new TextBlock();
            groupPanel.Children.Add(groupText);
            groupText.Classes.Add("caption");
            groupText.Bind(TextBlock.TextProperty, new Binding("RightGroup"));
            groupText.VerticalAlignment = VerticalAlignment.Center;
            groupText.Foreground = this.FindResource("MaterialsAccentBrush") as IBrush;

            var faceIcon = new PathIcon();
            groupPanel.Children.Add(faceIcon);
            faceIcon.Width = 10;
            faceIcon.Height = 10;
            faceIcon.Margin = new Thickness(2, 0, 0, 0);
            faceIcon.Foreground = this.FindResource("BrandDarkBrush") as IBrush;
            faceIcon.Data = this.FindResource("IconFace") as Geometry;
            // The face icon appears only when both HasRightGroup on the panel and HasGroupAuthor
            // are true.
            faceIcon.Bind(Visual.IsVisibleProperty, new Binding("HasGroupAuthor"));

            // The caller receives the root Border, and the rest of the tree hangs from it through
            // Child and Children.
            return tile;
        }
    }
}

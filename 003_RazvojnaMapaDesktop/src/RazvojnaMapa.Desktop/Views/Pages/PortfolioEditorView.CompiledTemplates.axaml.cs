/*
 * Builds, in code, three item templates used by the portfolio editor view: a clickable picture
 * thumbnail, a theme swatch, and a small page preview with a caption. The constructor loads the
 * view's XAML. Each builder returns a fresh control tree whose bindings resolve against whichever
 * item becomes its DataContext. The picture thumbnail alone looks outside its item, to reach a
 * command on the enclosing view.
 */
using System.ComponentModel;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Services;
using RazvojnaMapa.Desktop.ViewModels.Pages;

namespace RazvojnaMapa.Desktop.Views.Pages
{
    public partial class PortfolioEditorView : UserControl
    {
        public PortfolioEditorView()
        {
            // Builds the controls declared in this view's XAML; without it the view stays empty.
            AvaloniaXamlLoader.Load(this);
        }

        // Item template: a clickable picture thumbnail.
        private static Control BuildImageThumbnail()
        {
            var button = new Button
            {
                Width = 62,
                Height = 84
            };
            button.Classes.Add("thumbButton");
            // The button's own DataContext is the picture item, so the binding climbs to the
            // nearest UserControl ancestor and reads SelectImageCommand from that control's
            // DataContext instead.
            button.Bind(Button.CommandProperty, new Binding("DataContext.SelectImageCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl)
                }
            });
            // An empty-path binding passes the whole item as the command parameter, so the command
            // receives the chosen picture.
            button.Bind(Button.CommandParameterProperty, new Binding());
            button.Bind(ToolTip.TipProperty, new Binding("Name"));
            // The same Name value feeds both the hover tooltip and the accessible name read by
            // assistive tools.
            button.Bind(AutomationProperties.NameProperty, new Binding("Name"));

            var image = new Image();
            button.Content = image;
            image.Bind(Image.SourceProperty, new Binding("Thumbnail"));
            // UniformToFill keeps the picture's aspect ratio and crops it to fill the whole 62 by
            // 84 button.
            image.Stretch = Stretch.UniformToFill;

            return button;
        }

        // Item template: a theme choice shown as three colour dots and its name.
        private static Control BuildThemeSwatch()
        {
            var panel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6
            };

            // The three 10 by 10 dots always appear in the order primary, secondary, accent,
            // followed by the display name.
            var primary = new Ellipse { Width = 10, Height = 10 };
            panel.Children.Add(primary);
            primary.Bind(Shape.FillProperty, new Binding("PrimaryBrush"));
            primary.VerticalAlignment = VerticalAlignment.Center;

            var secondary = new Ellipse { Width = 10, Height = 10 };
            panel.Children.Add(secondary);
            secondary.Bind(Shape.FillProperty, new Binding("SecondaryBrush"));
            secondary.VerticalAlignment = VerticalAlignment.Center;

            var accent = new Ellipse { Width = 10, Height = 10 };
            panel.Children.Add(accent);
            accent.Bind(Shape.FillProperty, new Binding("AccentBrush"));
            accent.VerticalAlignment = VerticalAlignment.Center;

            var name = new TextBlock();
            panel.Children.Add(name);
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));

            return panel;
        }

        // Item template: a small page preview with its caption.
        private static Control BuildPageThumbnail()
        {
            // A Transparent background, unlike a null one, lets pointer input hit the gaps between
            // the preview and its caption.
            var panel = new StackPanel
            {
                Spacing = 4,
                Margin = new Thickness(0, 4, 0, 4),
                Background = Brushes.Transparent
            };
            panel.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

            var border = new Border();
            panel.Children.Add(border);
            border.Classes.Add("pageThumb");
            border.HorizontalAlignment = HorizontalAlignment.Center;

            var page = new PortfolioPageControl();
            border.Child = page;
            // Only the width is fixed at 96; the height comes from the item's ThumbnailHeight, so
            // each item sets the preview's proportions.
            page.Width = 96;
            page.Bind(Layoutable.HeightProperty, new Binding("ThumbnailHeight"));
            // Page, Theme and Revision all bind from the same item and supply the content, the
            // colours and the revision value of the preview.
            page.Bind(PortfolioPageControl.PageProperty, new Binding("Page"));
            page.Bind(PortfolioPageControl.PageThemeProperty, new Binding("Theme"));
            page.Bind(PortfolioPageControl.RevisionProperty, new Binding("Revision"));
            page.ShowHints = false;

            var caption = new TextBlock();
            panel.Children.Add(caption);
            caption.Classes.Add("caption");
            caption.Bind(TextBlock.TextProperty, new Binding("Label"));
            caption.HorizontalAlignment = HorizontalAlignment.Center;

            return panel;
        }
    }
}

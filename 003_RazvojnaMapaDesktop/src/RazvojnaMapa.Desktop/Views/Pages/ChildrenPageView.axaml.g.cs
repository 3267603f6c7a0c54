using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace RazvojnaMapa.Desktop.Views.Pages
{
    /// <summary>
    /// ChildrenPageView
    /// </summary>
    public partial class ChildrenPageView : UserControl
    {
        private Control BuildChildRow()
        {
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
                Height = 34d
            };
            row.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
            row.Bind(AutomationProperties.NameProperty, new Binding("DisplayName"));
            row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            var avatar = new Border();
            row.Children.Add(avatar);
            avatar.Width = 26d;
            avatar.Height = 26d;
            avatar.CornerRadius = new CornerRadius(13d);
            avatar.Background = (IBrush?)this.FindResource("ChildrenBackgroundBrush");
            avatar.ClipToBounds = true;
            avatar.Margin = new Thickness(0d, 0d, 10d, 0d);
            avatar.VerticalAlignment = VerticalAlignment.Center;

            var avatarContent = new Panel();
            avatar.Child = avatarContent;

            var initials = new TextBlock();
            avatarContent.Children.Add(initials);
            initials.Bind(TextBlock.TextProperty, new Binding("Initials"));
            initials.FontSize = (double)this.FindResource("FontSizeCaption")!;
            initials.FontWeight = FontWeight.SemiBold;
            initials.Foreground = (IBrush?)this.FindResource("ChildrenAccentBrush");
            initials.HorizontalAlignment = HorizontalAlignment.Center;
            initials.VerticalAlignment = VerticalAlignment.Center;
            initials.Bind(IsVisibleProperty, new Binding("!HasPhoto"));

            var photo = new Image();
            avatarContent.Children.Add(photo);
            photo.Bind(Image.SourceProperty, new Binding("Photo"));
            photo.Stretch = Stretch.UniformToFill;
            photo.Bind(IsVisibleProperty, new Binding("HasPhoto"));

            var name = new TextBlock();
            row.Children.Add(name);
            Grid.SetColumn(name, 1);
            name.Classes.Add("body");
            name.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.VerticalAlignment = VerticalAlignment.Center;

            var tag = new Border();
            row.Children.Add(tag);
            Grid.SetColumn(tag, 2);
            tag.Classes.Add("childTag");
            tag.Bind(IsVisibleProperty, new Binding("HasGroup"));
            tag.Margin = new Thickness(6d, 0d, 0d, 0d);
            tag.VerticalAlignment = VerticalAlignment.Center;

            var tagText = new TextBlock();
            tag.Child = tagText;
            tagText.Bind(TextBlock.TextProperty, new Binding("Group.Name"));

            return row;
        }
    }
}

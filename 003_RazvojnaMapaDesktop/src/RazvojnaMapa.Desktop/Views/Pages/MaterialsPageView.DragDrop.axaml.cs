/*
 * Wires the page's two drop areas so that dropped files reach the page's view model as local
 * paths, and builds control trees in code for tag-state buttons, label/value detail rows, a
 * wrapping tags panel and tag buttons. The drop handlers are attached in the constructor after
 * InitializeComponent, because the named drop areas exist only once the markup is loaded. The
 * builders are static and take all their content from bindings, so each control needs a data item
 * that supplies the bound properties.
 */
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{
    public MaterialsPageView()
    {
        InitializeComponent();

        FilesDragDrop.AddHandler(DragDrop.DropEvent, OnDrop);
        FilesDragDrop.AddHandler(DragDrop.DragOverEvent, OnDragOver);

        LinksDragDrop.AddHandler(DragDrop.DropEvent, OnDrop);
        LinksDragDrop.AddHandler(DragDrop.DragOverEvent, OnDragOver);
    }

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A Copy effect is offered only when the payload carries files; None refuses every other
        // drag.
        e.DragEffects = e.Data.Contains(DataFormats.Files)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // The drop handler checks the format again, and it ends quietly if there are no files or
        // the file list is null.
        if (!e.Data.Contains(DataFormats.Files)) return;
        if (e.Data.GetFiles() is not { } items) return;

        // Storage items with no local path give null, and paths that no longer exist on disk are
        // filtered out too; the Cast only narrows the nullable type once those nulls are gone.
        var paths = items
            .Select(static item => item.TryGetLocalPath())
            .Where(static path => path is not null && File.Exists(path))
            .Cast<string>()
            .ToArray();

        // Nothing reaches the view model when no usable path is left or when the DataContext is of
        // another type.
        if (paths.Length > 0 && DataContext is ViewModels.Pages.MaterialsPageViewModel vm)
            vm.HandleDroppedFiles(paths);
    }

    private static Control BuildTagStateButton()
    {
        var button = new Button { Margin = new Thickness(0, 0, 0, 3) };
        button.Classes.Add("tagState");
        // The "all" and "some" style classes follow IsOnAll and IsOnSome, so styles can render the
        // two states differently.
        button.BindClass("all", new Binding("IsOnAll"), null);
        button.BindClass("some", new Binding("IsOnSome"), null);
        button.Bind(Button.CommandProperty, new Binding("ToggleCommand"));
        // An empty Binding passes the data item itself as the command parameter.
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("AccessibleName"));

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
        button.Content = grid;

        var starIcon = new PathIcon { Margin = new Thickness(0, 0, 8, 0) };
        starIcon.Classes.Add("small");
        starIcon.Bind(PathIcon.DataProperty, starIcon.GetResourceObservable("IconStar"));
        starIcon.Bind(TemplatedControl.ForegroundProperty, starIcon.GetResourceObservable("MaterialsAccentBrush"));
        grid.Children.Add(starIcon);

        var nameText = new TextBlock
        {
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(nameText, 1);
        nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(nameText);

        var statePanel = new StackPanel { Orientation = Orientation.Horizontal };
        Grid.SetColumn(statePanel, 2);
        grid.Children.Add(statePanel);

        var checkIcon = new PathIcon();
        checkIcon.Classes.Add("small");
        checkIcon.Bind(PathIcon.DataProperty, checkIcon.GetResourceObservable("IconCheckmarkCircle"));
        // The checkmark appears when IsOnAll is true and the count text appears when IsOnSome is
        // true, so both appear if both flags are true.
        checkIcon.Bind(Visual.IsVisibleProperty, new Binding("IsOnAll"));
        checkIcon.Bind(TemplatedControl.ForegroundProperty, checkIcon.GetResourceObservable("BrandDarkBrush"));
        statePanel.Children.Add(checkIcon);

        var countText = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        countText.Classes.Add("caption");
        countText.Bind(TextBlock.TextProperty, new Binding("CountText"));
        countText.Bind(Visual.IsVisibleProperty, new Binding("IsOnSome"));
        statePanel.Children.Add(countText);

        return button;
    }

    private static Control BuildDetailRow()
    {
        // A fixed 96-unit label column keeps labels aligned from row to row, while the value fills
        // the rest and stays selectable for copying.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("96,*"),
            Margin = new Thickness(0, 0, 0, 4)
        };

        var labelText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        labelText.Classes.Add("caption");
        labelText.Classes.Add("muted");
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        grid.Children.Add(labelText);

        var valueText = new SelectableTextBlock { TextWrapping = TextWrapping.Wrap };
        Grid.SetColumn(valueText, 1);
        valueText.Classes.Add("caption");
        valueText.Bind(TextBlock.TextProperty, new Binding("Value"));
        grid.Children.Add(valueText);

        return grid;
    }

    private static Panel BuildTagsPanel() => new WrapPanel();

    private static Control BuildTagButton()
    {
        var button = new Button { Margin = new Thickness(0, 0, 6, 6) };
        button.Classes.Add("secondary");
        button.Bind(ContentControl.ContentProperty, new Binding("Name"));
        // The command is looked up on the nearest UserControl ancestor's DataContext and not on
        // the tag item, and the tag item itself becomes the parameter.
        button.Bind(Button.CommandProperty, new Binding("DataContext.AddTagCommand")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
            {
                AncestorType = typeof(UserControl)
            }
        });
        button.Bind(Button.CommandParameterProperty, new Binding());
        return button;
    }
}

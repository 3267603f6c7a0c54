/*
 * Builds in code the item panels and item templates that show face boxes over a picture and a bar
 * of filter chips. Each template's controls bind item flags and text to the item itself. Commands
 * and the image size are read from an ancestor's DataContext via a shared helper. Each face box
 * and each chip passes its own item as the command parameter.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using RazvojnaMapa.Application.Interfaces;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.Views.Controls;
using SkiaSharp;

namespace RazvojnaMapa.Desktop.Views.Pages;

public partial class MaterialsPageView : UserControl
{
    /// <summary>
    /// Prefixes the path with "DataContext.", so "ImageSize" becomes "DataContext.ImageSize" on the
    /// nearest ancestor of the given type. This lets controls inside an item template, whose own
    /// DataContext is the item, reach a parent view model.
    /// </summary>
    private static Binding AncestorDataContextBinding(Type ancestorType, string path) =>
        new Binding("DataContext." + path)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = ancestorType }
        };

    // Items panel that places the face boxes over the shown picture.
    private static ITemplate<Panel?> CreateFaceOverlayItemsPanel() => new FuncTemplate<Panel?>(() =>
    {
        var panel = new FaceOverlayPanel();
        // ImageSize comes from the ItemsControl's DataContext, not from any face item.
        panel.Bind(FaceOverlayPanel.ImageSizeProperty,
            AncestorDataContextBinding(typeof(ItemsControl), nameof(MaterialDetailViewModel.ImageSize)));
        return panel;
    });

    // One face: a clickable box with a name label underneath.
    private static IDataTemplate CreateFaceBoxTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var root = new Panel();

        var faceBox = new Button();
        faceBox.Classes.Add("faceBox");
        // Each class is present only while its bound item flag is true.
        faceBox.BindClass("selected", new Binding("IsSelected"), null!);
        faceBox.BindClass("assigned", new Binding("IsAssigned"), null!);
        faceBox.BindClass("ignored", new Binding("IsIgnored"), null!);
        // The command is found on the nearest UserControl's DataContext, and the empty binding
        // below passes the face item itself as the parameter.
        faceBox.Bind(Button.CommandProperty,
            AncestorDataContextBinding(typeof(UserControl), nameof(MaterialsPageViewModel.SelectFaceCommand)));
        faceBox.Bind(Button.CommandParameterProperty, new Binding());
        faceBox.Bind(ToolTip.TipProperty, new Binding("ToolTipText"));
        // The tooltip text doubles as the accessible name.
        faceBox.Bind(AutomationProperties.NameProperty, new Binding("ToolTipText"));
        faceBox.Content = new Border
        {
            BorderBrush = new ImmutableSolidColorBrush(0x80000000u),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(3)
        };
        root.Children.Add(faceBox);

        // With zero height, bottom alignment and no clipping, the label hangs just below the box
        // without adding to the item's measured size. Top 3 on the label leaves a small gap.
        var labelCanvas = new Canvas
        {
            VerticalAlignment = VerticalAlignment.Bottom,
            Height = 0,
            ClipToBounds = false
        };

        var label = new Border();
        label.Classes.Add("faceLabel");
        Canvas.SetLeft(label, 0);
        Canvas.SetTop(label, 3);

        // Long labels stay on one line, cut with an ellipsis at 200 units.
        var labelText = new TextBlock
        {
            MaxWidth = 200,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        labelText.Bind(TextBlock.TextProperty, new Binding("Label"));
        label.Child = labelText;

        labelCanvas.Children.Add(label);
        root.Children.Add(labelCanvas);

        return root;
    });

    /// <summary>
    /// Lets filter chips flow onto new rows.
    /// </summary>
    private static ITemplate<Panel?> CreateWrapItemsPanel() => new FuncTemplate<Panel?>(() => new WrapPanel());

    // One filter chip in the filter bar.
    private static IDataTemplate CreateFilterButtonTemplate() => new FuncDataTemplate<object>((_, _) =>
    {
        var button = new Button();
        button.Classes.Add("filter");
        button.BindClass("active", new Binding("IsActive"), null!);
        button.Padding = new Thickness(7, 2, 7, 2);
        button.MinHeight = 26;
        button.Margin = new Thickness(0, 0, 4, 4);
        button.Bind(ContentControl.ContentProperty, new Binding("Label"));
        // The chip's own item is the parameter passed to ToggleFilterCommand.
        button.Bind(Button.CommandProperty,
            AncestorDataContextBinding(typeof(UserControl), nameof(MaterialsPageViewModel.ToggleFilterCommand)));
        button.Bind(Button.CommandParameterProperty, new Binding());
        button.Bind(AutomationProperties.NameProperty, new Binding("Label"));
        return button;
    });
}

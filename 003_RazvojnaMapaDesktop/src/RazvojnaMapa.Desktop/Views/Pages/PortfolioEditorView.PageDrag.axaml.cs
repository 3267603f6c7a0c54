/*
 * Builds the portfolio editor's page thumbnail and page editor templates in code, and turns a page
 * dropped on the thumbnail strip into a target index. The constructor attaches drag-over and drop
 * handlers to the whole control. Drag-over accepts only data that carries the view model's page
 * drag format. Drop converts the pointer position into a thumbnail index and passes it to the view
 * model's EndPageDrag. Templates bind to item properties such as Page, PageTheme and PageTitle,
 * and a thumbnail click reaches the ancestor control's SelectPageCommand with the item as
 * parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using System;
using System.Linq;

namespace RazvojnaMapa.Desktop.Views.Pages;

/// <summary>
/// Form editor for the active portfolio: a strip of page thumbnails above a stack
/// of page editors, each with a live preview of its page.
/// </summary>
public partial class PortfolioEditorView : UserControl
{
    public PortfolioEditorView()
    {
        AvaloniaXamlLoader.Load(this);

        // Because these handlers are added on the control itself, drag events raised over any
        // child, including the thumbnails, also reach them.
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);
    }

    /// <summary>
    /// Each access creates a new template, and its WrapPanel lets thumbnails flow onto further
    /// lines instead of staying in one row.
    /// </summary>
    private static ITemplate<Panel?> PagesPanelTemplate => new FuncTemplate<Panel?>(() => new WrapPanel());

    /// <summary>
    /// Renders one thumbnail per page in the Pages row.
    /// </summary>
    private static IDataTemplate PageThumbTemplate => new FuncDataTemplate<object>((_, _) =>
        new Button
        {
            Classes = { "thumbButton" },
            Width = 128,
            [!Button.CommandProperty] = new Avalonia.Data.Binding("DataContext.SelectPageCommand")
            {
                RelativeSource = new Avalonia.Data.RelativeSource(Avalonia.Data.RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(UserControl),
                },
            },
            [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
            [!ToolTip.TipProperty] = new Avalonia.Data.Binding("PageTooltip"),
            [!Avalonia.Automation.AutomationProperties.NameProperty] = new Avalonia.Data.Binding("PageTitle"),
            Content = new StackPanel
            {
                Spacing = 4,
                Children =
                {
                    new Border
                    {
                        // The editor previews use the same pageThumb class, so both kinds of
                        // preview share one frame style.
                        Classes = { "pageThumb" },
                        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                        Child = new PortfolioPageControl
                        {
                            Width = 96,
                            Height = 136,
                            [!PortfolioPageControl.PageProperty] = new Avalonia.Data.Binding("Page"),
                            [!PortfolioPageControl.PageThemeProperty] = new Avalonia.Data.Binding("PageTheme"),
                            ShowHints = false,
                        },
                    },
                    new TextBlock
                    {
                        Classes = { "caption" },
                        [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PageTitle"),
                        TextWrapping = TextWrapping.Wrap,
                        TextAlignment = TextAlignment.Center,
                        MaxLines = 2,
                    },
                },
            },
        });

    /// <summary>
    /// Unlike the thumbnail template, the preview here takes its height from the item's
    /// RenderHeight rather than a fixed 136, and it also binds Revision.
    /// </summary>
    private static IDataTemplate PageEditorTemplate => new FuncDataTemplate<object>((_, _) =>
        new StackPanel
        {
            Spacing = 4,
            Margin = new Avalonia.Thickness(0, 4, 0, 4),
            [!Avalonia.Automation.AutomationProperties.NameProperty] =
                new Avalonia.Data.Binding("PageTitle"),
            Background = new SolidColorBrush(0xFFFFFF),
            Children =
            {
                new Border
                {
                    Classes = { "pageThumb" },
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    Child = new PortfolioPageControl
                    {
                        Width = 120,
                        [!Avalonia.Layout.Layoutable.HeightProperty] = new Avalonia.Data.Binding("RenderHeight"),
                        [!PortfolioPageControl.PageProperty] = new Avalonia.Data.Binding("Page"),
                        [!PortfolioPageControl.PageThemeProperty] = new Avalonia.Data.Binding("PageTheme"),
                        [!PortfolioPageControl.RevisionProperty] = new Avalonia.Data.Binding("Revision"),
                        ShowHints = false,
                    },
                },
                new TextBlock
                {
                    Classes = { "caption" },
                    [!TextBlock.TextProperty] = new Avalonia.Data.Binding("PageTitle"),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                    MaxWidth = 140,
                },
            },
        });

    /// <summary>
    /// Editors wrap across the available width in the same way as the thumbnails.
    /// </summary>
    private static ITemplate<Panel?> EditorsPanelTemplate => new FuncTemplate<Panel?>(() => new WrapPanel());

    // --- drag-to-reorder -------------------------------------------------

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // A drag is accepted only when a view model is attached and the data lists PageDragFormat;
        // marking it handled keeps the Move effect.
        if (_vm is not null
            && e.Data.GetDataFormats().Any(f => f.Id == RazvojnaMapa.Desktop.ViewModels.Pages.PortfolioEditorViewModel.PageDragFormat))
        {
            e.DragEffects = DragDropEffects.Move;
            e.Handled = true;
            return;
        }
        // Any other drag shows no drop effect and stays unhandled.
        e.DragEffects = DragDropEffects.None;
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        // Without a view model, or with data in a foreign format, the drop is ignored and left
        // unhandled.
        if (_vm is null) return;
        if (!e.Data.GetDataFormats().Any(f => f.Id == RazvojnaMapa.Desktop.ViewModels.Pages.PortfolioEditorViewModel.PageDragFormat))
            return;

        // The position is taken relative to Thumbnails so that it uses the same coordinates
        // FindDropIndex builds its rectangles in.
        var point = e.GetPosition(Thumbnails);
        var target = FindDropIndex(point);
        // The target is null when the drop lands outside every thumbnail, and EndPageDrag receives
        // that null as is.
        _vm.EndPageDrag(target);
        e.Handled = true;
    }

    /// <summary>Maps a point in the thumbnail strip back to a page index.</summary>
    private int? FindDropIndex(Avalonia.Point point)
    {
        for (var i = 0; i < Thumbnails.ItemCount; i++)
        {
            // Items without a realized ListBoxItem container cannot be hit and are skipped.
            if (Thumbnails.ContainerFromIndex(i) is not ListBoxItem container) continue;
            // Translating the container's origin gives its top-left corner in strip coordinates;
            // when no translation is possible, the item is skipped.
            if (container.TranslatePoint(default, Thumbnails) is not { } origin) continue;
            var rect = new Avalonia.Rect(origin, container.Bounds.Size);
            // The first matching item wins. For example, a container at (136, 0) with size 128×170
            // contains the point (200, 50), so its index is returned.
            if (rect.Contains(point)) return i;
        }
        return null;
    }
}

/*
 * Builds the data templates for the editor's side panels in code: large preview thumbnails,
 * resource sections that wrap their thumbnails into rows, and colour swatches. Each button finds
 * its command on the view model by walking up to the nearest UserControl, since the template's own
 * DataContext is the item. The item goes along as the command parameter, so one command on the
 * view model serves every thumbnail or swatch.
 */
namespace RazvojnaMapa.Desktop.Views.Pages;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Media;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.Views.Controls;

public partial class PortfolioEditorView : UserControl
{
    /// <summary>
    /// Each call returns a new template, and each use of it creates a fresh WrapPanel, so items
    /// flow left to right and wrap at the width the panel gets.
    /// </summary>
    private static Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel?> CreateWrapItemsPanel()
        => new Avalonia.Controls.Templates.FuncTemplate<Avalonia.Controls.Panel?>(() =>
            new WrapPanel()
        );

    /// <summary>
    /// Inside an item template the DataContext is the item, so the command is looked up on the
    /// DataContext of the nearest UserControl ancestor instead; "PickImageCommand" becomes the path
    /// "DataContext.PickImageCommand".
    /// </summary>
    private static Avalonia.Data.Binding CreateViewModelCommandBinding(string commandName)
        => new Avalonia.Data.Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(UserControl) },
        };

    // ── Velike sličice ─────────────────────────────────────
    private static Avalonia.Controls.Templates.FuncDataTemplate<object?> CreatePreviewThumbTemplate()
        => new Avalonia.Controls.Templates.FuncDataTemplate<object?>((_, _) =>
            new Button
            {
                Classes = { "thumbButton" },
                Width = 104,
                Height = 84,
                [!Button.CommandProperty] = CreateViewModelCommandBinding("SelectPreviewCommand"),
                [!Button.CommandParameterProperty] = new Avalonia.Data.Binding(),
                [!ToolTip.TipProperty] = new Avalonia.Data.Binding("DisplayName"),
                [!AutomationProperties.NameProperty] = new Avalonia.Data.Binding("DisplayName"),
                Content = new Image
                {
                    Stretch = Stretch.UniformToFill,
                    [!Image.SourceProperty] = new Avalonia.Data.Binding("PreviewImage"),
                }
            });

    // ── Sekcije resursa ────────────────────────────────────
    private static Avalonia.Controls.Templates.FuncDataTemplate<object?> CreateResourceSectionTemplate()
        => new Avalonia.Controls.Templates.FuncDataTemplate<object?>((_, _) =>
            new PanelSection
            {
                [!PanelSection.SectionIdProperty] = new Avalonia.Data.Binding("SectionId"),
                [!PanelSection.TitleProperty] = new Avalonia.Data.Binding("Title"),
                Content = new ItemsControl
                {
                    [!ItemsControl.ItemsSourceProperty] = new Avalonia.Data.Binding("Items"),
                    ItemsPanel = CreateWrapItemsPanel(),
                    ItemTemplate = CreateResourceThumbTemplate(),
                }
            });

    /// <summary>
    /// The item given to the template builder is used as the binding Source and as the
    /// CommandParameter, so these values do not depend on the DataContext that reaches the button.
    /// </summary>
    private static Avalonia.Controls.Templates.FuncDataTemplate<ResourceItem> CreateResourceThumbTemplate()
        => new Avalonia.Controls.Templates.FuncDataTemplate<ResourceItem>((ci, _) =>
            new Button
            {
                Width = 72,
                Height = 72,
                [!Button.CommandProperty] = CreateViewModelCommandBinding("PickImageCommand"),
                CommandParameter = ci,
                [!ToolTip.TipProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.DisplayHex)) { Source = ci },
                [!AutomationProperties.NameProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.DisplayHex)) { Source = ci },
                Classes = { "thumbButton" },
                Content = new Image
                {
                    Stretch = Stretch.Uniform,
                    [!Image.SourceProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.SampleImage)) { Source = ci },
                }
            });

    // ── Paleta boja ────────────────────────────────────────
    private static Avalonia.Controls.Templates.FuncDataTemplate<ResourceItem> CreateColorSwatchTemplate()
        => new Avalonia.Controls.Templates.FuncDataTemplate<ResourceItem>((ci, _) =>
            new Button
            {
                [!Button.BackgroundProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.SampleColor)) { Source = ci },
                [!ToolTip.TipProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.DisplayName)) { Source = ci },
                [!AutomationProperties.NameProperty] = new Avalonia.Data.Binding(nameof(ResourceItem.DisplayName)) { Source = ci },
                [!Button.CommandProperty] = CreateViewModelCommandBinding("PickColorCommand"),
                CommandParameter = ci,
                Classes = { "swatchButton" },
            });
}

using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

// One selectable starting point: its title, subtitle and the shape it produces.
public sealed class TemplateChoice : ViewModelBase
{
    public TemplateChoice(PortfolioTemplate template) => Template = template;

    public PortfolioTemplate Template { get; }

    // Resolved against the chooser's own language so it presents correctly before
    // the portfolio it will produce exists to supply documentLanguage.
    public string Name => Template.Name.Resolve(Text.Culture.Name);

    public string Description => Template.Description.Resolve(Text.Culture.Name);

    public int PageCount => Template.Pages.Count;

    // "1 page" / "5 pages", with the count placed in the right plural form.
    public string PagesText => string.Format(Text.Culture, Text.PortfoliosPagesCountFormat, PreviewCount);

    public DocumentPage? Cover { get; private set; }

    public DocumentTheme? CoverTheme { get; private set; }

    /// <summary>
    /// PagesText reports this count from the generated preview, not the template's PageCount. It
    /// reads zero until SetPreview runs.
    /// </summary>
    int PreviewCount { get; set; }

    internal void SetPreview(PortfolioDocument document)
    {
        // Null when the generated document has no pages.
        Cover = document.Pages.FirstOrDefault();
        CoverTheme = document.Theme;
        PreviewCount = document.Pages.Count;
        OnPropertyChanged(nameof(Cover));
        OnPropertyChanged(nameof(CoverTheme));
        // PreviewCount is private and raises nothing itself, so PagesText is raised here.
        OnPropertyChanged(nameof(PagesText));
    }

    /// <summary>
    /// An empty property name tells bindings that everything changed, so Name, Description and
    /// PagesText re-resolve in the new culture.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);
}

// The page plus the document theme its colour tokens resolve against. A sample
// page's "cover" token names the primary colour, so rendering it without the theme
// leaves the block invisible against the paper.
public sealed record PreviewPage(DocumentPage Page, DocumentTheme Theme);

// One selectable theme: its name and a swatch of its colours, so the choice shows
// what it changes without opening the editor.
public sealed class ThemeChoice : ViewModelBase
{
    public ThemeChoice(ThemeDefinition theme) => Theme = theme;

    public ThemeDefinition Theme { get; }

    public string Id => Theme.Id;

    public string Name => Theme.Name.Resolve(Text.Culture.Name);

    public IBrush Primary => Swatch("primary");

    public IBrush Secondary => Swatch("secondary");

    public IBrush Accent => Swatch("accent");

    public IBrush Paper => Swatch("paper");

    // One rendered page, and the document it came from. A theme's swatches show its
    // colours but not what blocks and headings do with them.
    public DocumentPage? Preview { get; private set; }

    public DocumentTheme? PreviewTheme { get; private set; }

    internal void SetPreview(PortfolioDocument document)
    {
        Preview = document.Pages.FirstOrDefault();
        PreviewTheme = document.Theme;
        OnPropertyChanged(nameof(Preview));
        OnPropertyChanged(nameof(PreviewTheme));
    }

    // The same token resolution the page uses, resolved against the theme's own
    // document theme so a swatch reads the same as the rendered page.
    SolidColorBrush Swatch(string token)
    {
        // Builds a new document theme on every call. The language is fixed because only the colour
        // is read back. Parse returns alpha first, in the order FromArgb takes.
        var (a, r, g, b) = ColorValue.Parse(ColorValue.Resolve($"@{token}", null, Theme.ToDocumentTheme("en-GB")));
        return new SolidColorBrush(Color.FromArgb(a, r, g, b));
    }

    internal void Refresh() => OnPropertyChanged(string.Empty);
}

public sealed partial class PortfolioListItem : ViewModelBase
{
    readonly PortfoliosPageViewModel owner;
    /// <summary>
    /// Only records the pending state. Deletion runs only through ConfirmDeleteCommand.
    /// </summary>
    bool pending;

    public PortfolioListItem(PortfolioSummary summary, PortfoliosPageViewModel owner)
    {
        this.owner = owner;
        Summary = summary;
    }

    public PortfolioSummary Summary { get; }

    public string Title => Summary.Title;

    /// <summary>
    /// Modified is shown in local time, in the UI culture's short date and time.
    /// </summary>
    public string Details => string.Format(Text.Culture, Text.PortfoliosPagesFormat, Summary.Pages, Summary.Modified.LocalDateTime.ToString("g", Text.Culture));

    public bool DeletePending
    {
        get => pending;
        set => SetProperty(ref pending, value);
    }

    [RelayCommand]
    Task OpenAsync() => owner.OpenAsync(this);

    [RelayCommand]
    Task ConfirmDeleteAsync() => owner.DeleteAsync(this);

    internal void Refresh() => OnPropertyChanged(string.Empty); // localized labels
}

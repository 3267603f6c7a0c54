/*
 * Backs the portfolio editor's side panels. It holds four color pickers (text, shape fill, shape
 * stroke, page background), the resource library grouped by category with thumbnails loaded in the
 * background, and helpers for export and print output text. InitializePanels creates the color
 * editors, then builds the color choices and resource groups; RefreshPanelTexts rebuilds both.
 * Non-built-in library pictures can be copied into the document's own media store, either one at a
 * time when placed or all at once by MakeResourcesPortableAsync. SyncColorEditors closes open
 * pickers whenever the page or selection changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.Portfolio.Export;
using RazvojnaMapa.Infrastructure;
using RazvojnaMapa.Infrastructure.Workspaces;
using QRCoder;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel
{
    /// <summary>
    /// A fixed prefix followed by the assembly version in three parts, e.g. "1.4.2"; if the version
    /// is null, only the prefix remains.
    /// </summary>
    private static string Producer =>
        "Mraz " + typeof(PortfolioEditorViewModel).Assembly.GetName().Version?.ToString(3);

    /// <summary>
    /// Below 1 MiB shows whole kilobytes, never less than 1 (300 bytes gives "1 kB", 5000 gives "5
    /// kB"); otherwise one decimal of megabytes (3670016 bytes gives "3.5 MB"), formatted with the
    /// UI culture.
    /// </summary>
    private string Size(long bytes)
    {
        return bytes < 1024 * 1024
            ? string.Format(Text.Culture, "{0:0} kB", Math.Max(1, bytes / 1024.0))
            : string.Format(Text.Culture, "{0:0.0} MB", bytes / 1024.0 / 1024.0);
    }
    /// <summary>
    /// Returns null when nothing went wrong; otherwise it joins, with spaces, a sentence for
    /// missing plus unreadable pictures (with sorted page ranges), one listing substituted fonts,
    /// and one giving the invalid element count.
    /// </summary>
    private string? Warning(RenderProblems problems)
    {
        if (!problems.Any) return null;
        var parts = new List<string>();
        int pictures = problems.MissingImages + problems.UnreadableImages;
        if (pictures > 0)
            parts.Add(string.Format(Text.Culture, Text.ExportWarningPicturesFormat, pictures,
                PageRange.Format(problems.MissingImagePages.Order().ToList())));
        if (problems.FontSubstitutions.Count > 0)
            parts.Add(string.Format(Text.Culture, Text.ExportWarningFontsFormat, string.Join(", ", problems.FontSubstitutions)));
        if (problems.InvalidElements > 0)
            parts.Add(string.Format(Text.Culture, Text.ExportWarningElementsFormat, problems.InvalidElements));
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Fit-to-paper and actual-size form one radio pair backed by a single flag, so the
    /// notification keeps both buttons in step.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PrintActualSize))]
    public partial bool PrintFitToPaper { get; set; } = true;
    public bool PrintActualSize { get => !PrintFitToPaper; set => PrintFitToPaper = !value; }
    /// <summary>
    /// Printing is offered when the platform print job works or a dialog callback has been
    /// supplied.
    /// </summary>
    public bool CanPrint => WindowsPrintJob.IsSupported || ShowPrintDialog != null;

    [RelayCommand]
    private void DismissOutput()
    {
        // Ignored while busy so a running job's message is not wiped; the result path is kept
        // while the export panel is open.
        if (IsBusy) return;
        OutputMessage = null;
        OutputWarning = null;
        OutputFailed = false;
        if (!IsExportOpen) ExportResultPath = null;
    }

    /// <summary>
    /// Only raises change notifications so bound labels reread these computed texts.
    /// </summary>
    private void RefreshOutputTexts()
    {
        OnPropertyChanged(nameof(ViewPageText));
        OnPropertyChanged(nameof(ViewZoomText));
        OnPropertyChanged(nameof(SelectedPagesText));
        OnPropertyChanged(nameof(ProgressText));
    }

    [ObservableProperty]
    public partial string ActiveTool { get; set; } = "edit";
    [ObservableProperty]
    public partial bool ShowAllPhotos { get; set; }
    [ObservableProperty]
    public partial bool MaterialsLoading { get; private set; } = true;
    [ObservableProperty]
    public partial string? ImportStatus { get; private set; }
    public bool HasMaterials => EditorMaterials.Count > 0;
    public bool CanShowAllPhotos => !Document.IsDemonstration;
    /// <summary>
    /// A demonstration document always gets its own hint, ahead of the all-photos or child-photos
    /// choice.
    /// </summary>
    public string MaterialsHint => Document.IsDemonstration ? Text.EditorMaterialsDemo :
        ShowAllPhotos ? Text.EditorMaterialsAll : Text.EditorMaterialsChild;

    private void InitializePanels()
    {
        // Each editor gets a callback that applies the picked value and a getter for the color
        // currently shown.
        TextColorEditor = new(value => Apply<TextElement>("tc", text => text.Color = value),
            () => ResolvedText?.Color);
        // Fill may be a theme token, so it is resolved against the current page and theme; white
        // is shown when no shape or page is selected.
        FillColorEditor = new(value => Apply<ShapeElement>("sf", shape => shape.Fill = value),
            () => PrimaryShape?.Fill is { } fill && CurrentPage is { } page
                ? ColorValue.Resolve(fill, page, Document.Theme) : "#FFFFFF");
        StrokeColorEditor = new(value => Apply<ShapeElement>("ss", shape =>
        {
            shape.Stroke = value;
            // A stroke color on a shape with no positive width would not be drawn, so the width is
            // raised to 0.5.
            if (shape.StrokeWidth <= 0) shape.StrokeWidth = 0.5;
        }), () => PrimaryShape?.Stroke is { } stroke && CurrentPage is { } page
            ? ColorValue.Resolve(stroke, page, Document.Theme) : "#333333");
        PageColorEditor = new(value =>
        {
            // The page is captured when the value arrives; nothing changes if no page is open.
            var page = CurrentPage;
            if (page != null)
                ChangeDocument(() => page.Background.Color = value, page, "pb");
        }, () => CurrentPage == null ? "#FFFFFF" :
            ColorValue.Resolve(CurrentPage.Background.Color, CurrentPage, Document.Theme));
        // Run after the editors exist, because the lists and getters depend on them.
        BuildColors();
        BuildResources();
    }

    /// <summary>
    /// Null until InitializePanels runs; SyncColorEditors checks for this.
    /// </summary>
    public ColorEditor TextColorEditor { get; private set; } = null!;
    public ColorEditor FillColorEditor { get; private set; } = null!;
    public ColorEditor StrokeColorEditor { get; private set; } = null!;
    public ColorEditor PageColorEditor { get; private set; } = null!;

    private void SyncColorEditors()
    {
        // The key is the page id plus the sorted selected ids, e.g. "p1:a,b". Sorting makes
        // selection order irrelevant.
        string target = CurrentPage?.Id + ":" + string.Join(",", _selection.Order());
        // An unchanged key leaves open pickers alone.
        if (target == _colorTarget || TextColorEditor == null) return;
        _colorTarget = target;
        TextColorEditor.Close();
        FillColorEditor.Close();
        StrokeColorEditor.Close();
        // The page picker stays open when only the selection changes on the same page. It closes
        // when the key no longer begins with the page recorded last time.
        if (!target.StartsWith(PageColorEditorPage, StringComparison.Ordinal)) PageColorEditor.Close();
        PageColorEditorPage = CurrentPage?.Id.ToString() ?? "";
    }
    private void RefreshPanelTexts()
    {
        BuildColors();
        BuildResources();
        OnPropertyChanged(nameof(MaterialsHint));
    }

    private void BuildColors()
    {
        // Label keys come from the token: "@accent" drops the "@" and is capitalised to
        // "EditorColorAccent". "@paper" has its own text.
        var tokens = Tokens.Select(token => new ColorChoice(token,
            token == "@paper" ? Text.EditorColorPaper : Text.Get("EditorColor" + char.ToUpperInvariant(token[1]) + token[2..]),
            ColorValue.Resolve(token, CurrentPage, Document.Theme)!)).ToList();
        var fixedColors = new[]
        {
            new ColorChoice("#FFFFFF", Text.EditorColorWhite, ColorValue.Resolve("#FFFFFF", CurrentPage, Document.Theme)!),
            new ColorChoice("#000000", Text.EditorColorBlack, ColorValue.Resolve("#000000", CurrentPage, Document.Theme)!)
        };
        // Text colors exclude paper. Shape colors start with a "none" entry whose value is null
        // but whose preview shows the paper color. Page colors are limited to six tokens plus
        // white.
        var text = new List<ColorChoice>(tokens.Where(choice => choice.Value != "@paper"));
        text.AddRange(fixedColors);
        TextColors = [.. text];
        ShapeColors = [new(null, Text.EditorColorNone, ColorValue.Resolve("@paper", CurrentPage, Document.Theme)), .. tokens, .. fixedColors];
        var page = new List<ColorChoice>(tokens.Where(choice => choice.Value
            is "@paper" or "@soft" or "@highlight" or "@secondary" or "@accent" or "@primary"));
        page.Add(fixedColors[0]);
        PageColors = [.. page];
        OnPropertyChanged(nameof(TextColors));
        OnPropertyChanged(nameof(ShapeColors));
        OnPropertyChanged(nameof(PageColors));
    }

    public string PageName
    {
        get => CurrentPage?.Name ?? "";
        // Renames through the selected page list item; with nothing selected the assignment is
        // dropped.
        set { if (SelectedPage is { } item) RenamePage(item, value); }
    }

    [RelayCommand]
    private void SetPageBackground(ColorChoice? color)
    {
        // A choice with a null value, such as "none", leaves the background unchanged.
        if (CurrentPage is not { } page || color?.Value is not { } value) return;
        ChangeDocument(() => page.Background.Color = value, page, null);
    }

    [RelayCommand]
    private void SetPageBackgroundImage(ResourceItem? item)
    {
        if (CurrentPage is not { } page) return;
        // A null item clears the background image; otherwise the page references the resource by
        // id and pixel size.
        ChangeDocument(() => page.Background.Image = item == null
            ? null : new ImageSource(ImageSourceKind.Resource,
                ResourceId: item.Resource.Id, PixelWidth: item.Resource.Width,
                PixelHeight: item.Resource.Height), page, null);
    }

    private void BuildResources()
    {
        var library = PortfolioContent.Library;
        // Ponovno korištenje postojećih stavki izbjegava suvišna dekodiranja sličica pri brzom klikanju.
        var previous = ResourceGroups.SelectMany(group => group.Items).ToDictionary(item => item.Resource.Id);
        ResourceGroups.Clear();
        Backgrounds.Clear();
        foreach (string category in ResourceOrder)
        {
            // Built-in resources come first, then by id in ordinal order, so the panel order stays
            // stable.
            var items = library.Resources.Values
                .Where(resource => resource.Category == category)
                .OrderBy(resource => resource.BuiltIn ? 0 : 1).ThenBy(resource => resource.Id, StringComparer.Ordinal)
                .Select(resource => previous.GetValueOrDefault(resource.Id) ?? new ResourceItem(resource))
                .ToList();
            if (items.Count == 0) continue;
            // Both keys come from the category: "background" gives "resources.background" and
            // "EditorResourcesBackground". Empty categories are skipped.
            ResourceGroups.Add(new ResourceGroup("resources." + category,
                Text.Get("EditorResources" + char.ToUpperInvariant(category[0]) + category[1..]), items));
            if (category == "background")
                foreach (var item in items) Backgrounds.Add(item);
        }
        // Not awaited; thumbnails appear as they decode.
        _ = LoadResourceThumbnailsAsync();
    }

    private async Task LoadResourceThumbnailsAsync()
    {
        // Takes a snapshot so a rebuild during the awaits cannot disturb enumeration; reused items
        // that already have thumbnails are skipped, and the rest decode one at a time off the UI
        // thread.
        foreach (var item in ResourceGroups.SelectMany(group => group.Items).Where(item => item.Thumbnail == null).ToList())
            item.Thumbnail = await Task.Run(() => Decode(() => File.OpenRead(item.Resource.Path)));
    }

    [RelayCommand]
    private async Task PlaceResourceAsync(ResourceItem? item)
    {
        if (item == null) return;
        // Background pictures become the page background instead of a placed image.
        if (item.Resource.Category == "background")
        {
            SetPageBackgroundImage(item);
            return;
        }
        // A null source means the import failed and the status is already set.
        if (await PortableSourceAsync(item.Resource) is { } source)
            PlaceImage(source, item.Aspect);
    }

    private async Task<ImageSource?> PortableSourceAsync(DesignResource resource)
    {
        // Built-in resources stay referenced by id. Others are copied into the document's media
        // store, keeping the resource id next to the returned hash. On the listed failures the
        // status is set and null is returned.
        var fallback = new ImageSource(ImageSourceKind.Resource,
            ResourceId: resource.Id, PixelWidth: resource.Width, PixelHeight: resource.Height);
        if (resource.BuiltIn) return fallback;
        try
        {
            string hash = await _store.Portfolios.ImportDocumentMediaAsync(Document.Id, resource.Path);
            return new ImageSource(ImageSourceKind.Media, Hash: hash,
                ResourceId: resource.Id, PixelWidth: resource.Width, PixelHeight: resource.Height);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidOperationException or SqliteException)
        {
            ImportStatus = Text.EditorImportFailed;
            return null;
        }
    }

    public async Task MakeResourcesPortableAsync()
    {
        var library = PortfolioContent.Library;
        // Gathers distinct ids of non-built-in library resources used by image elements or page
        // backgrounds. Null backgrounds and ids absent from the library drop out in the filter.
        var ids = Document.Pages.SelectMany(page => page.Elements.OfType<ImageElement>().Select(e => e.Source)
                .Append(page.Background.Image))
            .Where(source => source?.Kind == ImageSourceKind.Resource
                && source.ResourceId is { } id && library.Resources.TryGetValue(id, out var item) && !item.BuiltIn)
            .Select(source => source!.ResourceId!).Distinct(StringComparer.Ordinal).ToList();
        if (ids.Count == 0) return;
        var copies = new Dictionary<string, ImageSource>(StringComparer.Ordinal);
        // Only successful media copies are recorded; resources that failed keep their original
        // references.
        foreach (string id in ids)
            if (await PortableSourceAsync(library.Resources[id]) is { Kind: ImageSourceKind.Media } copy)
                copies[id] = copy;
        if (copies.Count == 0) return;
        foreach (var page in Document.Pages)
        {
            foreach (var image in page.Elements.OfType<ImageElement>())
                if (image.Source is { Kind: ImageSourceKind.Resource, ResourceId: { } id }
                    && copies.TryGetValue(id, out var copy))
                    image.Source = copy;
            if (page.Background.Image is { Kind: ImageSourceKind.Resource, ResourceId: { } backgroundId }
                && copies.TryGetValue(backgroundId, out var backgroundCopy))
                page.Background.Image = backgroundCopy;
        }
        // Sources were replaced in place, outside ChangeDocument, so the revision, the page items
        // and the dirty flag are updated here by hand.
        Revision++;
        foreach (var item in Pages) item.Touch();
        MarkDirty(true);
    }

    public async Task ImportResourceAsync(string path)
    {
        // Clears any earlier failure message before a new attempt.
        ImportStatus = null;
        try
        {
            // Imports off the UI thread, rebuilds the groups, then places the new item. Placing
            // may also copy it into media.
            var resource = await Task.Run(() => PortfolioContent.ImportResource(path));
            BuildResources();
            var item = ResourceGroups.SelectMany(group => group.Items)
                .FirstOrDefault(item => item.Resource.Id == resource.Id);
            if (item != null) await PlaceResourceAsync(item);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException)
        {
            ImportStatus = Text.EditorImportFailed;
        }
    }

    /// <summary>
    /// Blocks until the store's asynchronous open finishes, for callers that need a stream
    /// synchronously.
    /// </summary>
    private Stream? OpenMedia(string hash) => _store.Portfolios.OpenMediaAsync(hash).GetAwaiter().GetResult();
}

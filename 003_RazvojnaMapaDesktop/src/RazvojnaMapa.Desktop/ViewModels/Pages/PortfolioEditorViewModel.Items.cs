/*
 * Fills the editor's picture list and defines the small view models its panels bind to.
 * LoadMaterialsAsync cancels any earlier load and builds the list from one of two sources: bundled
 * demo resources, or the store's newest photos. It publishes the list at once, then decodes
 * thumbnails one at a time off the UI thread, stopping as soon as a newer load has replaced its
 * token. Page tiles, template choices and layer rows re-announce all their properties through
 * Refresh, and layer rows send their commands back to the owning editor.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Localization;
using RazvojnaMapa.Desktop.Portfolio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>
/// Interactive editor for one portfolio: page navigation, template choice,
/// design, and page-level actions.
/// </summary>
public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    /// <summary>
    /// Replaced on every load, so a load still running keeps its own, now cancelled, token and
    /// stops writing to the shared EditorMaterials list.
    /// </summary>
    private CancellationTokenSource _materialLoad = new();

    /// <summary>Loads the materials this document may use (the most recent first),
    /// each with a lazily decoded tile thumbnail.</summary>
    private async Task LoadMaterialsAsync()
    {
        // Cancel the running load before creating the new source; the older load's later token
        // checks then return without touching the list.
        _materialLoad.Cancel();
        _materialLoad = new CancellationTokenSource();
        var token = _materialLoad.Token;

        MaterialsLoading = true;
        EditorMaterials.Clear();
        OnPropertyChanged(nameof(MaterialsHint));
        try
        {
            var created = new List<EditorMaterial>();
            // Demonstration documents use library resources in category "demo" whose id contains
            // ".scene-", sorted ordinally by id for a stable order, and open straight from each
            // resource's file path.
            if (Document.IsDemonstration)
            {
                foreach (var resource in PortfolioContent.Library.Resources.Values
                             .Where(resource => resource.Category == "demo"
                                                && resource.Id.Contains(".scene-", StringComparison.Ordinal))
                             .OrderBy(resource => resource.Id, StringComparer.Ordinal))
                {
                    created.Add(new EditorMaterial(
                        new ImageSource(ImageSourceKind.Resource, Hash: null, MaterialId: null, ResourceId: resource.Id, resource.Width, resource.Height),
                        resource.Name.Resolve(Text.Culture.Name),
                        () => File.OpenRead(resource.Path)));
                }
            }
            else
            {
                // Photos only, restricted to the subject's child unless ShowAllPhotos is set or
                // the document has no child; in those cases an empty Children array is passed.
                var query = new MaterialQuery
                {
                    Kinds = new[] { MaterialKind.Photo },
                    Children = !ShowAllPhotos && Document.Subject?.ChildId is { } childId
                        ? new[] { childId }
                        : Array.Empty<Guid>()
                };
                var materials = await _store.Materials.QueryAsync(query);
                // Newest Date first, with ties broken by CreatedAt, cut to MaterialLimit before
                // media is fetched, so only those ids are looked up.
                var recent = materials.Items
                    .OrderByDescending(item => item.Date)
                    .ThenByDescending(item => item.CreatedAt)
                    .Take(MaterialLimit)
                    .ToList();

                var media = await _store.Portfolios.GetPhotoMediaAsync(recent.Select(item => item.Id).ToList());
                var pictures = media.ToDictionary(item => item.MaterialId);
                foreach (var material in recent)
                {
                    // A material with no photo media entry is skipped, so the list can end up
                    // shorter than MaterialLimit.
                    if (!pictures.TryGetValue(material.Id, out var picture))
                        continue;

                    // Copied to a local so each open delegate captures its own picture's hash.
                    var hash = picture.Hash;
                    created.Add(new EditorMaterial(
                        new ImageSource(ImageSourceKind.Material, hash, material.Id, ResourceId: null, PixelWidth: picture.Width, PixelHeight: picture.Height),
                        material.Date.ToString("d", Text.Culture),
                        () => OpenMedia(hash)));
                }
            }

            // A newer load started during the awaits above, so leave the list to that load.
            if (token.IsCancellationRequested)
                return;

            foreach (var material in created)
                EditorMaterials.Add(material);
            // The list and the loading flag are published before any thumbnail exists, so the
            // picker is usable while images decode.
            OnPropertyChanged(nameof(HasMaterials));
            MaterialsLoading = false;

            // Thumbnails last so the list is immediately usable; decoded off the UI thread.
            foreach (var material in created)
            {
                if (token.IsCancellationRequested) return;
                var open = material.Open;
                // If the token is already cancelled, Task.Run throws OperationCanceledException,
                // which the filter below absorbs; the bitmap is assigned after the await.
                material.Thumbnail = await Task.Run(() => Decode(open), token);
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or SqliteException or IOException or OperationCanceledException)
        {
            // Left empty; the page keeps working without materials.
        }
        finally
        {
            // A cancelled load leaves the flag alone, because the newer load that replaced it set
            // the flag itself.
            if (!token.IsCancellationRequested)
                MaterialsLoading = false;
        }
    }
}

/// <summary>One page tile in the strip; exposes the resolved name.</summary>
public sealed class PortfolioPageItem : ViewModelBase
{
    /// <summary>
    /// The number is display-only and goes into Name as a prefix, for example "3. Cover".
    /// </summary>
    public PortfolioPageItem(DocumentPage page, int number, DocumentTheme theme)
    {
        Page = page;
        Number = number;
        Theme = theme;
    }

    public DocumentPage Page { get; }

    public int Number { get; }

    public DocumentTheme Theme { get; }

    /// <summary>
    /// Keeps the page's aspect in a tile 120 units wide; a 210×297 page gives 120 × 297 / 210 ≈
    /// 169.7. The preview variant below uses 96.
    /// </summary>
    public double ThumbnailHeight => 120d * Page.Height / Page.Width;

    public double PreviewThumbnailHeight => 96d * Page.Height / Page.Width;

    /// <summary>
    /// Bumped by Touch so anything bound to it sees a change even when Page is still the same
    /// object.
    /// </summary>
    public int Revision { get; private set; }

    public string Name => Number + ". " + BaseName;

    /// <summary>
    /// Fallback order: the page's own non-empty name, then the localized name of its template if
    /// the library has it, else the blank-page text.
    /// </summary>
    public string BaseName =>
        Page.Name is { Length: > 0 } name
            ? name
            : Page.Template?.Id is { } id && PortfolioContent.Library.PageTemplates.TryGetValue(id, out var template)
                ? template.Name.Resolve(Text.Culture.Name)
                : Text.PortfolioBlankPage;

    internal void Touch()
    {
        Revision++;
        OnPropertyChanged(nameof(Revision));
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed, so Name, BaseName and
    /// both heights are read again, for example after a culture switch.
    /// </summary>
    internal void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>One template option when adding a page, with a rendered preview.</summary>
public sealed class PageTemplateChoice : ViewModelBase
{
    /// <summary>
    /// Without a document, Theme and Preview both stay null and no preview is built.
    /// </summary>
    private readonly PortfolioDocument? _document;
    private DocumentPage? _preview;

    public PageTemplateChoice(PageTemplate? template, PortfolioDocument? document = null)
    {
        _document = document;
        Template = template;
    }

    /// <summary>Null for a blank page.</summary>
    public PageTemplate? Template { get; }

    /// <summary>
    /// A null template means the blank-page choice, which gets the blank-page text and an empty
    /// description.
    /// </summary>
    public string Name => Template?.Name.Resolve(Text.Culture.Name) ?? Text.PortfolioBlankPage;

    public string Description => Template?.Description.Resolve(Text.Culture.Name) ?? "";

    public DocumentTheme? Theme => _document?.Theme;

    /// <summary>A thumbnail of the page as the template would lay it out, built once on first use.</summary>
    public DocumentPage? Preview => _document == null ? null : _preview ??= Portfolio.TemplatePreviews.Page(Template, _document);

    internal void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>One element in the active page's layer panel.</summary>
public sealed partial class LayerItem : ViewModelBase
{
    /// <summary>
    /// The editor owns layer names, selection and every change to elements; this row only forwards
    /// to it.
    /// </summary>
    private readonly PortfolioEditorViewModel _owner;

    public LayerItem(PageElement element, PortfolioEditorViewModel owner)
    {
        _owner = owner;
        Element = element;
        EditName = "";
    }

    public PageElement Element { get; }

    public string Name => _owner.LayerName(Element);

    /// <summary>Resource key of the element's icon.</summary>
    public string IconKey => Element switch
    {
        TextElement => "IconText",
        ImageElement => "IconImage",
        ShapeElement { Shape: ShapeKind.Ellipse } => "IconCircle",
        ShapeElement { Shape: ShapeKind.Line } => "IconLine",
        _ => "IconSquare"
    };

    public bool IsVisible => Element.Visible;

    public bool IsLocked => Element.Locked;

    /// <summary>
    /// Selection lives in the owner; SyncSelected re-raises this property when the owner's
    /// selection changes.
    /// </summary>
    public bool IsSelected => _owner.IsSelected(Element.Id);

    public string VisibilityText => Element.Visible ? Text.EditorHide : Text.EditorShow;

    public string LockText => Element.Locked ? Text.EditorUnlock : Text.EditorLock;

    [ObservableProperty]
    public partial bool IsRenaming { get; set; }

    [ObservableProperty]
    public partial string EditName { get; set; }

    [RelayCommand]
    private void ToggleVisible() => _owner.ToggleVisible(this);

    [RelayCommand]
    private void ToggleLock() => _owner.ToggleLock(this);

    [RelayCommand]
    private void Select() => _owner.SelectLayer(this, toggle: false);

    [RelayCommand]
    private void StartRename()
    {
        // Prefills with the stored label or, failing that, the computed display name.
        EditName = Element.Label ?? Name;
        IsRenaming = true;
    }

    [RelayCommand]
    private void CommitRename()
    {
        // Once IsRenaming is cleared a repeated commit does nothing, so the owner is asked to
        // rename only once per rename session.
        if (!IsRenaming)
            return;

        IsRenaming = false;
        _owner.RenameLayer(this, EditName);
    }

    internal void SyncSelected() => OnPropertyChanged(nameof(IsSelected));

    internal void Refresh() => OnPropertyChanged(string.Empty);
}

/// <summary>One choice for element fill or background colour: a named swatch or none.</summary>
public sealed class ColorChoice
{
    public ColorChoice(string? value, string name, string color)
    {
        Value = value;
        Name = name;
        Hex = color;
        // ColorValue.Parse returns the alpha, red, green and blue parts, and the brush is built
        // once here rather than on every binding read.
        var (alpha, red, green, blue) = ColorValue.Parse(color);
        Brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
    }

    /// <summary>Hex value; null means none.</summary>
    public string? Value { get; }

    public string Name { get; }

    /// <summary>The colour the swatch shows, as a literal.</summary>
    public string Hex { get; }

    public IBrush Brush { get; }

    /// <summary>
    /// A none choice still carries a Hex and Brush, so it can draw a swatch.
    /// </summary>
    public bool IsNone => Value == null;
}

/// <summary>One picture in the image picker, with a lazily decoded thumbnail.</summary>
public sealed partial class EditorMaterial : ObservableObject
{
    public EditorMaterial(ImageSource source, string label, Func<Stream> open)
    {
        Source = source;
        Label = label;
        Open = open;
    }

    /// <summary>
    /// The Aspect below falls back to 4:3 when PixelHeight is zero or less; a 1600×1200 photo gives
    /// 1.333.
    /// </summary>
    public ImageSource Source { get; }

    public string Label { get; }

    /// <summary>
    /// Each call returns a fresh stream, which the background thumbnail decode reads.
    /// </summary>
    internal Func<Stream> Open { get; }

    /// <summary>Native width / height, for letterboxing the thumbnail tile.</summary>
    public double Aspect => Source.PixelHeight <= 0 ? 4.0 / 3 : (double)Source.PixelWidth / Source.PixelHeight;

    [ObservableProperty]
    public partial Bitmap? Thumbnail { get; set; }
}

/// <summary>One library resource in the picker, with a lazily decoded thumbnail.</summary>
public sealed partial class ResourceItem : ObservableObject
{
    public ResourceItem(DesignResource resource)
    {
        Resource = resource;
    }

    public DesignResource Resource { get; }

    /// <summary>
    /// Resolves against the current localization culture and falls back to the resource id when the
    /// result is empty.
    /// </summary>
    public string Name => Resource.Name.Resolve(
                              LocalizationService.Current.Culture.Name) is { Length: > 0 } resolved
                              ? resolved : Resource.Id;

    /// <summary>
    /// A new ImageSource is built on every read, pointing at the resource by id with its stored
    /// size.
    /// </summary>
    public ImageSource Source => new(ImageSourceKind.Resource, Hash: null, MaterialId: null,
        ResourceId: Resource.Id, Resource.Width, Resource.Height);

    /// <summary>
    /// Falls back to square when the height is zero or less; an 800×400 resource gives 2.
    /// </summary>
    public double Aspect => Resource.Height <= 0 ? 1 : (double)Resource.Width / Resource.Height;

    [ObservableProperty]
    public partial Bitmap? Thumbnail { get; set; }
}

/// <summary>One category of library resources in the picker.</summary>
public sealed record ResourceGroup(string Id, string Title, IReadOnlyList<ResourceItem> Items);

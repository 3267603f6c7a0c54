using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    private static Bitmap? Decode(Func<Stream?> open)
    {
        try
        {
            using var stream = open();

            return stream is null ? null : Bitmap.DecodeToWidth(stream, ThumbnailWidth, BitmapInterpolationMode.MediumQuality);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }

    [RelayCommand]
    private void PlaceMaterial(EditorMaterial? item)
    {
        if (item is not null)
        {
            PlaceImage(item.Source, item.Aspect, null, null, decoration: false);
        }
    }

    public void Drop(object item, double x, double y)
    {
        var page = CurrentPage;

        if (page is null)
        {
            return;
        }

        var hit = PortfolioEditing.HitAll(page, x, y).OfType<ImageElement>()
            .FirstOrDefault();

        switch (item)
        {
            case EditorMaterial material:
                PlaceImage(material.Source, material.Aspect, hit, (x, y), decoration: false);

                break;
            case ResourceItem { Resource.Category: "background" } resource:
                SetPageBackgroundImage(resource);

                break;
            case ResourceItem resource:
                _ = DropResourceAsync(resource, x, y);

                break;
            default:
                break;
        }
    }

    private async Task DropResourceAsync(ResourceItem resource, double x, double y)
    {
        var source = await PortableSourceAsync(resource.Resource);

        if (source is not null)
        {
            PlaceImage(source, resource.Aspect, null, (x, y), decoration: true);
        }
    }

    partial void OnSelectedPageChanged(PortfolioPageItem? value)
    {
        CommitTextEditing();
        _selection.Clear();

        if (_restoreSelection is { } restore && value is not null)
        {
            foreach (var id in restore)
            {
                if (value.Page.Elements.Any(element => element.Id == id))
                {
                    _selection.Add(id);
                }
            }
        }

        _coalesceKey = null;
        RebuildLayers();
        RefreshElementState();
        OnPropertyChanged(nameof(CurrentPage));
    }

    partial void OnFitToPageChanged(bool value) => OnPropertyChanged(nameof(ZoomText));

    partial void OnPagesCollapsedChanged(bool value) =>
        EditorPreferences.Update(values => values with { PagesCollapsed = value });

    partial void OnScopeChanged(ExportScope value)
    {
        if (value == ExportScope.Range && string.IsNullOrEmpty(RangeText) && SelectedPage is { } page)
        {
            RangeText = page.Number.ToString(Text.Culture);
        }
    }

    partial void OnQualityChanged(ExportQuality value) =>
        EditorPreferences.Update(values => values with { Quality = value });

    partial void OnPrintFitToPaperChanged(bool value) =>
        EditorPreferences.Update(values => values with { PrintFitToPaper = value });

    partial void OnActiveToolChanged(string value)
    {
        if (value == "materials" && EditorMaterials.Count == 0)
        {
            _ = LoadMaterialsAsync();
        }
    }

    partial void OnShowAllPhotosChanged(bool value) => _ = LoadMaterialsAsync();

    // An older variant of the editor on another model (editService, presenter, WorkingDocument); kept out of the build.
#if PORTFOLIO_EDITOR_OLDER_VARIANT
    [RelayCommand]
    private Task BackAsync() => behavior.OpenPortfolioAsync();

    [RelayCommand]
    private void ZoomIn() => Zoom = Math.Min(MaxZoom, Zoom + ZoomStep);

    [RelayCommand]
    private void ZoomOut() => Zoom = Math.Max(MinZoom, Zoom - ZoomStep);

    [RelayCommand]
    private void Fit() => FitToPage = true;

    [RelayCommand]
    private Task AddPageAsync(PageTemplateChoice? choice) => Background(
        async () =>
        {
            DocumentPage page;

            if (choice is null || choice.Index < 0)
            {
                page = editService.AddPage(WorkingDocument, clonePrevious: true);

                if (choice is not null)
                {
                    editService.UpdatePage(WorkingDocument, page, choice.Template.Color);
                }
            }
            else
            {
                page = editService.AddPage(
                    WorkingDocument,
                    choice.Template,
                    UnfinishedPhotos(),
                    choice.CommandIndex);
            }

            WorkingDocument.SelectedPageId = page.Id;
            await PersistAsync("Stranica dodana");
        },
        PortfolioOperation.PreserveSaved);

    [RelayCommand]
    private Task DuplicateAsync() =>
        Background(
            async () =>
            {
                if (CurrentPage is not null && SelectedPage is not null)
                {
                    editService.DuplicatePage(WorkingDocument, CurrentPage.Id);
                    SelectedPage = Pages[^1];
                    await PersistAsync("Stranica duplirana");
                }
            },
            PortfolioOperation.PreserveSaved);

    [RelayCommand]
    private Task MoveUpAsync() => MovePageAsync(-1);

    [RelayCommand]
    private Task MoveDownAsync() => MovePageAsync(1);

    [RelayCommand]
    private Task DeletePageAsync() =>
        Background(
            async () =>
            {
                if (CurrentPage is null)
                {
                    ErrorText = "Nema stranica za brisanje.";

                    return;
                }

                if (Pages.Count == 1)
                {
                    ErrorText = "Dokument mora imati barem jednu stranicu.";

                    return;
                }

                var removed = editService.FindPage(WorkingDocument, CurrentPage.Id);
                editService.RemovePage(WorkingDocument, CurrentPage.Id);
                photoPreparation.Clean(WorkingDocument, removed);
                SelectedPage = Pages[0];
                await PersistAsync("Stranica obrisana");
            },
            PortfolioOperation.PreserveSaved);

    [RelayCommand]
    private void Undo() => TransferHistoryChange(() => history.Undo(WorkingDocument));

    [RelayCommand]
    private void Redo() => TransferHistoryChange(() => history.Redo(WorkingDocument));

    [RelayCommand]
    private Task RetrySaveAsync() =>
        Background(() => PersistAsync("Pokušaj spremanja ponovljen"), PortfolioOperation.RetrySave);

    [RelayCommand]
    private void OpenTool(string tool) => ActiveTool = ActiveTool == tool ? null : tool;

    [RelayCommand]
    private void SelectAll()
    {
        DocumentPage? page = CurrentPage;

        if (page is null)
        {
            return;
        }

        _selection.Clear();

        foreach (var element in page.Elements)
        {
            _selection.Add(element.Id);
        }

        RefreshElementState();
    }

    [RelayCommand]
    private void ClearSelection()
    {
        _selection.Clear();
        RefreshElementState();
    }

    [RelayCommand]
    private void AddText()
    {
        if (CurrentPage is { } page)
        {
            Select(
                page.AddText(
                    "Tekst",
                    EditableLeft,
                    EditableTop,
                    page.Width / 8,
                    page.Height / 12,
                    EditableWidth,
                    EditableHeight));
        }
    }

    [RelayCommand]
    private void AddShape(ShapeKind kind)
    {
        if (CurrentPage is { } page)
        {
            Select(
                page.AddShape(
                    kind,
                    EditableLeft,
                    EditableTop,
                    page.Width / 5,
                    page.Height / 5,
                    EditableWidth,
                    EditableHeight));
        }
    }

    [RelayCommand]
    private void DeleteElements()
    {
        IReadOnlyCollection<PageElement> selection = Selected;

        if (CurrentPage is null || selection.Count == 0)
        {
            return;
        }

        _ = RunChange(
            () =>
            {
                history.Push(WorkingDocument);

                foreach (PageElement element in selection.ToArray())
                {
                    CurrentPage.Remove(element);
                    _selection.Remove(element.Id);
                }

                photoPreparation.Clean(WorkingDocument, selection);
            },
            "Element obrisan");
    }

    [RelayCommand]
    private void DuplicateElements()
    {
        if (CurrentPage is not null && Selected.Count > 0)
        {
            _ = RunChange(
                () =>
                {
                    history.Push(WorkingDocument);
                    int depth = CurrentPage.Elements.Max(element => element.ZIndex);
                    PageElement[] sources = Selected.ToArray();
                    _selection.Clear();

                    foreach (PageElement source in sources)
                    {
                        PageElement clone = source.Clone(1);
                        clone.ZIndex = ++depth;
                        CurrentPage.Add(clone);
                        _selection.Add(clone.Id);
                    }
                },
                "Elementi duplirani");
        }
    }

    [RelayCommand]
    private void Copy()
    {
        if (CurrentPage is not null && Selected.Count > 0)
        {
            _clipboard.Set(CurrentElements());
            Notify("Elementi kopirani");
        }
    }

    [RelayCommand]
    private void Cut()
    {
        if (CurrentPage is not null && Selected.Count > 0)
        {
            _clipboard.Set(CurrentElements());
            DeleteElements();
        }
    }

    [RelayCommand]
    private void Paste()
    {
        DocumentPage? page = CurrentPage;

        if (page is null || !_clipboard.HasItems)
        {
            return;
        }

        _ = RunChange(
            () =>
            {
                history.Push(WorkingDocument);
                int depth = page.Elements.Select(element => element.ZIndex).DefaultIfEmpty(0).Max();
                _selection.Clear();

                foreach (PageElement source in _clipboard.Items)
                {
                    PageElement clone = source.Clone(_clipboard.OffsetStep * 2);
                    clone.ZIndex = ++depth;
                    page.Add(clone);
                    _selection.Add(clone.Id);
                }
            },
            "Elementi zalijepljeni");
    }

    [RelayCommand]
    private void BringForward() => ReorderSelection(v => v + 1);

    [RelayCommand]
    private void SendBackward() => ReorderSelection(v => v - 1);

    [RelayCommand]
    private void BringToFront()
    {
        if (CurrentPage is not null && Selected.Count > 0)
        {
            int peak = CurrentPage.Elements.Max(element => element.ZIndex);
            ReorderSelection((_, _, index) => peak + index + 1);
        }
    }

    [RelayCommand]
    private void SendToBack()
    {
        if (CurrentPage is not null && Selected.Count > 0)
        {
            int floor = CurrentPage.Elements.Min(element => element.ZIndex);
            int count = Selected.Count;
            ReorderSelection((_, _, index) => floor - count + index);
        }
    }

    [RelayCommand]
    private void Align(AlignMode mode) => Editing(CurrentPage?.Align(_selection, mode));

    [RelayCommand]
    private void Distribute(bool horizontal) =>
        Editing(CurrentPage?.Distribute(_selection, horizontal));

    [RelayCommand]
    private void SetTextColor(ColorChoice? choice)
    {
        if (choice is not null)
        {
            SetColor(
                (page, elements) => page.RecolorText(elements, choice.Color),
                "Boja teksta promijenjena");
        }
    }

    [RelayCommand]
    private void BeginTextEdit() => CommitTextEditing();

    [RelayCommand]
    private void ResetCrop() =>
        Editing(Element is { IsLocked: false, Kind: ElementKind.Image } image
            ? PortfolioEditing.ResetCrop(image.Id)
            : null);

    [RelayCommand]
    private void SetFill(ColorChoice? choice)
    {
        if (choice is not null && IsAvailable(Element))
        {
            _ = RunChange(
                () =>
                {
                    history.Push(WorkingDocument);
                    Element!.Fill = choice.Color;
                    Element.IsVisible = true;
                },
                "Ispuna promijenjena");
        }
    }

    [RelayCommand]
    private void SetStroke(ColorChoice? choice)
    {
        if (choice is not null && IsAvailable(Element))
        {
            _ = RunChange(
                () =>
                {
                    history.Push(WorkingDocument);
                    Element!.Stroke = choice.Color;
                    Element.StrokeThickness = Math.Max(1, Element.StrokeThickness);
                },
                "Obrub promijenjen");
        }
    }

    [RelayCommand]
    private void ToggleLockSelection()
    {
        IReadOnlyCollection<PageElement> selection = Selected;

        if (selection.Count > 0)
        {
            bool locked = selection.Any(element => !element.IsLocked);
            _ = RunChange(
                () =>
                {
                    history.Push(WorkingDocument);
                    photoPreparation.BeforeLock(WorkingDocument, selection, locked);

                    foreach (PageElement element in selection)
                    {
                        element.IsLocked = locked;
                    }
                },
                locked ? "Elementi zaključani" : "Elementi otključani");
        }
    }

    [RelayCommand]
    private async Task OpenPreviewAsync()
    {
        if (RequireSavedBeforePreview())
        {
            int? page = ClampRange(SelectedPage?.Number ?? 1);
            PdfPreviewResult preview =
                await previewService.RenderAsync(
                    ExportPathsAsync,
                    CompletenessOptions(),
                    page,
                    Zoom,
                    WorkingDocument.PrepareSettings);

            await services.UIThread.InvokeAsync(
                () => Preview = PreviewViewModel.FromResult(preview.Page, preview.Pdf));
        }
    }

    [RelayCommand]
    private async Task PresentAsync()
    {
        if (!RequireSavedBeforePreview())
        {
            return;
        }

        DocumentPage? page = SelectedPage?.Page;

        if (page is not null)
        {
            Preview = null;
            await presenter.BeginAsync(WorkingDocument, page.Id);
        }
    }

    [RelayCommand]
    private void CloseView() => presenter.Stop();

    [RelayCommand]
    private void PresentFromPreview()
    {
        CloseView();
        _ = PresentAsync();
    }

    [RelayCommand]
    private void ViewPrevious() => PresentMove(presenter.MoveTo(p => p.Number < p.CurrentPageNumber, last: true));

    [RelayCommand]
    private void ViewNext() => PresentMove(presenter.MoveTo(p => p.Number > p.CurrentPageNumber, last: false));

    [RelayCommand]
    private void ViewFirst() => PresentMove(presenter.MoveTo(_ => true, last: false));

    [RelayCommand]
    private void ViewLast() => PresentMove(presenter.MoveTo(_ => true, last: true));

    [RelayCommand]
    private void ShowViewPage(PortfolioPageItem? page) => PresentMove(presenter.ShowPage(page?.Page.Id));

    [RelayCommand]
    private void ViewFitPage() => presenter.SetFit(true);

    [RelayCommand]
    private void ViewFitWidth() => presenter.SetFit(false);
#endif
}

using Avalonia;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.CompilerServices;
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Desktop;
using SkiaSharp;
namespace RazvojnaMapa.Desktop.ViewModels.Pages;
///<summary>Models a single document or note in the materials detail panel.</summary>
public sealed partial class MaterialDetailViewModel : ViewModelBase, IDisposable
{
    ///<summary>Represents the owning materials page.</summary>
    private readonly MaterialsPageViewModel _owner;
    ///<summary>Represents the collection of faces.</summary>
    public ObservableCollection<FaceRegionViewModel> Faces { get; } = [];

    ///<summary>Stores the details of the shown material.</summary>
    private MaterialDetails _details;
    ///<summary>Indicates whether loading date is active or requested.</summary>
    private bool _loadingDate;
    ///<summary>Indicates whether disposed is active or requested.</summary>
    private bool _disposed;
    ///<summary>Represents the analysis.</summary>
    private FaceAnalysis _analysis;
    ///<summary>Represents the preview request.</summary>
    private CancellationTokenSource _previewRequest;
    ///<summary>Initializes this object with its dependencies.</summary>
    internal MaterialDetailViewModel(MaterialDetails details, MaterialsPageViewModel owner)
    {
        _details = details;
        _owner = owner;
        // Null text becomes empty so HasTextChanges compares like with like.
        EditText = details.Text ?? "";
        // Loading the date must not count as a user change.
        SetDateSilently(details.Date);
    }
    ///<summary>Gets the identifier.</summary>
    public Guid Id => _details.Id;
    ///<summary>Gets the kind.</summary>
    public MaterialKind Kind => _details.Kind;
    ///<summary>Indicates whether note is true.</summary>
    public bool IsNote => Kind == MaterialKind.Note;
    ///<summary>Indicates whether the material is a file.</summary>
    public bool IsFile => !IsNote;
    ///<summary>Indicates whether new is true.</summary>
    public bool IsNew => _details.IsNew;
    ///<summary>Gets the icon key.</summary>
    public string IconKey => MaterialIcons.For(Kind);
    ///<summary>Gets the title presented in the interface.</summary>
    public string Title => IsNote ? Text.MaterialKindNote : _details.FileName ?? "";
    ///<summary>Gets the kind name.</summary>
    public string KindName => Text.KindName(Kind);
    ///<summary>Gets whether the file can be opened externally.</summary>
    public bool CanOpen => IsFile && _details.FileName is { } name
        && MaterialRules.CanOpenExternally(name);
    ///<summary>Gets the file name.</summary>
    public string? FileName => _details.FileName;
    ///<summary>Gets the size.</summary>
    public long Size => _details.Size;
    ///<summary>Gets the size text.</summary>
    public string SizeText => IsFile ? FormatSize(_details.Size) : "";
    ///<summary>Gets the origin.</summary>
    public string Origin => _details.Source switch
    {
        CaptureSource.Educator or CaptureSource.Import => Text.MaterialsFromPhone,
        CaptureSource.Guardian => Text.MaterialsFromGuardian,
        _ => Text.MaterialsFromComputer
    };
    ///<summary>Gets the added text.</summary>
    public string AddedText => string.Format(Text.Culture, Text.MaterialsAddedFormat,
        _details.CreatedAt.ToLocalTime().ToString("g", Text.Culture));

    ///<summary>Gets the captured text.</summary>
    public string? CapturedText => _details.CapturedAt is { } captured
        && Math.Abs((captured - _details.CreatedAt).TotalMinutes) >= 1
        ? string.Format(Text.Culture, Text.MaterialsCapturedFormat,
            captured.ToLocalTime().ToString("g", Text.Culture))
        : null;

    ///<summary>Gets the sender text.</summary>
    public string? SenderText => _details.Sender is { } sender
        ? string.Format(Text.Culture, Text.MaterialsSenderFormat, sender)
        : null;

    ///<summary>Gets the context text.</summary>
    public string? ContextText => _details.Context is { } context
        ? string.Format(Text.Culture, Text.MaterialsContextFormat, context)
        : null;

    ///<summary>Gets the group text.</summary>
    public string? GroupText => _details.ForGroup ? Text.MaterialsForGroup : null;

    ///<summary>Gets the submission text.</summary>
    public string? SubmissionText => IsFile && !string.IsNullOrWhiteSpace(_details.SubmissionText)
        ? _details.SubmissionText
        : null;

    ///<summary>Gets the assigned tags.</summary>
    public IReadOnlyList<TagChoice> AssignedTags
    {
        get
        {
            List<TagChoice> result = [];
            // Child tags come before custom tags, each in the owner's order rather than the order
            // stored on the material.
            result.AddRange(_owner.ChildTags.Where(tag => _details.Children.Contains(tag.Id)));
            result.AddRange(_owner.CustomTags.Where(tag => _details.Tags.Contains(tag.Id)));
            return result;
        }
    }

    ///<summary>Gets whether any tags are assigned.</summary>
    public bool HasTags => AssignedTags.Count > 0;

    /// <summary>
    /// Gets or sets the text value edited in the page.
    /// </summary>
    [ObservableProperty]
    public partial string EditText { get; set; }
    /// <summary>
    /// Gets or sets the save error state or value.
    /// </summary>
    [ObservableProperty]
    public partial string? SaveError { get; set; }
    ///<summary>Indicates whether has text changes is true.</summary>
    public bool HasTextChanges => IsNote && !string.Equals(EditText, _details.Text ?? "", StringComparison.Ordinal);

    /// <summary>
    /// Gets or sets the date value selected by the user.
    /// </summary>
    [ObservableProperty]
    public partial DateTime? EditDate { get; set; }
    /// <summary>
    /// Gets the preview for the selected item.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview), nameof(ShowNoPreview), nameof(PreviewSize), nameof(ShowFaceBoxes))]
    public partial Bitmap Preview { get; private set; }

    ///<summary>Indicates whether preview is true.</summary>
    public bool HasPreview => Preview is not null;
    ///<summary>Indicates whether show no preview is true.</summary>
    public bool ShowNoPreview => IsFile && Preview is null;
    ///<summary>Gets the preview size.</summary>
    public Size PreviewSize => Preview?.Size ?? default;

    /// <summary>
    /// Gets the face state.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FaceSummary), nameof(CanAnalyzeFaces))]
    public partial FaceAnalysisState FaceState { get; private set; }

    /// <summary>
    /// Gets the selected face.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedFace), nameof(SelectedFaceTitle))]
    public partial FaceRegionViewModel? SelectedFace { get; private set; }
    ///<summary>Indicates whether photo is true.</summary>
    public bool IsPhoto => Kind == MaterialKind.Photo;
    ///<summary>Indicates whether faces is true.</summary>
    public bool HasFaces => Faces.Count > 0;
    ///<summary>Indicates whether selected face is true.</summary>
    public bool HasSelectedFace => SelectedFace is not null;
    ///<summary>Indicates whether show face boxes is true.</summary>
    public bool ShowFaceBoxes => HasPreview && HasFaces && _owner.ShowFaceBoxes;
    ///<summary>Indicates whether faces can be analyzed.</summary>
    public bool CanAnalyzeFaces => IsPhoto && FaceState is FaceAnalysisState.NotAnalyzed
        or FaceAnalysisState.Unavailable;
    ///<summary>Gets the pending face count.</summary>
    public int PendingFaceCount => Faces.Count(face => face.IsPending);
    ///<summary>Gets the selected face title.</summary>
    public string SelectedFaceTitle => SelectedFace is null ? "" :
        string.Format(Text.Culture, Text.FacesFaceFormat, SelectedFace.Number, Faces.Count);
    ///<summary>Gets the face summary.</summary>
    public string? FaceSummary => !IsPhoto ? null : FaceState switch
    {
        FaceAnalysisState.Faces => string.Format(Text.Culture, Text.FacesFoundFormat,
            Faces.Count, PendingFaceCount),
        FaceAnalysisState.NoFaces => Text.FacesNone,
        FaceAnalysisState.Failed => Text.FacesFailed,
        FaceAnalysisState.Unavailable => Text.FacesUnavailable,
        _ => Text.FacesNotAnalyzed,
    };
    ///<summary>Gets the face child choices.</summary>
    public IReadOnlyList<TagChoice> FaceChildChoices
    {
        get
        {
            // Filter and names pass through the same key function, so matching ignores whatever
            // that key normalizes; an empty filter lists every child.
            string filter = UnicodeText.Key(FaceChildFilter ?? "");
            List<TagChoice> result = [];
            result.AddRange(_owner.ChildTags.Where(child => filter.Length == 0
                || UnicodeText.Key(child.Name).Contains(filter, StringComparison.Ordinal)));
            return result;
        }
    }

    /// <summary>
    /// Gets or sets the face child filter.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(FaceChildChoices))]
    public partial string? FaceChildFilter { get; set; }
    ///<summary>Gets the composition.</summary>
    public PhotoComposition Composition => _analysis?.Composition ?? PhotoComposition.NotAnalyzed;

    ///<summary>Indicates whether a person has corrected the composition.</summary>
    public bool HasManualComposition => _analysis?.Manual is not null;

    ///<summary>Gets the compositions a correction can choose, the current one marked.</summary>
    public IReadOnlyList<CompositionOption> CompositionOptions =>
        [.. Enum.GetValues<PhotoComposition>()
            .Where(value => value != PhotoComposition.NotAnalyzed)
            .Select(CreateCompositionOption)];

    ///<summary>Gets the composition text.</summary>
    public string CompositionText
    {
        get
        {
            string automatic = CompositionChoice.Name(Text, Composition);
            if (HasManualComposition)
                return string.Format(Text.Culture, Text.CompositionManualFormat, automatic);
            FaceAnalysis? analysis = _analysis;
            // The face and person counts appear only when an automatic analysis ran; a manual
            // correction has already returned above.
            return analysis is not { Automatic: not PhotoComposition.NotAnalyzed } ? automatic : string.Format(
                Text.Culture, Text.CompositionAutomaticFormat,
                automatic, analysis.FaceCount, analysis.PersonCount);
        }
    }

    ///<summary>Resets faces using supplied data.</summary>
    internal void SetFaces(FaceAnalysis analysis, Guid? keepSelected)
    {
        _analysis = analysis;
        FaceState = analysis.State;
        // Old face view models are discarded, not reused; selection is restored by id below.
        Faces.Clear();
        // Faces are numbered from 1 in analysis order for the "face n of m" title.
        int number = 1;
        foreach (FaceRegion region in analysis.Faces)
            Faces.Add(new FaceRegionViewModel(region, number++, this));
        // Cleared first, so a previously selected face that is no longer found leaves no
        // selection.
        SelectedFace = null;
        if (keepSelected is { } id &&
            Faces.FirstOrDefault(face => face.Id == id) is { } selected)
            SelectFace(selected);
        // Many derived properties read Faces or _analysis, and none of them is raised by
        // collection changes.
        NotifyFaces();
    }
    ///<summary>Selects the requested item.</summary>
    internal void SelectFace(FaceRegionViewModel? face)
    {
        if (SelectedFace is { } old)
            old.IsSelected = false;
        SelectedFace = face;
        if (face is not null)
            face.IsSelected = true;
        // Each newly selected face starts with an empty filter, so all children are offered.
        FaceChildFilter = "";
    }
    ///<summary>Gets the next pending face.</summary>
    internal FaceRegionViewModel? NextPendingFace()
    {
        // An IndexOf of -1 gives start 0, so a selection outside Faces searches from the first
        // face.
        int start = SelectedFace is null ? 0 : Faces.IndexOf(SelectedFace) + 1;
        // The search wraps around and checks the selected face last; with 4 faces and index 1
        // selected the order is 2, 3, 0, 1. It returns null when no face is pending.
        return Faces.Skip(start).Concat(Faces.Take(start)).FirstOrDefault(face => face.IsPending);
    }
    ///<summary>Gets the requested name.</summary>
    internal string ChildName(Guid id) => _owner.ChildName(id);
    ///<summary>Handles face clicked.</summary>
    internal void FaceClicked(FaceRegionViewModel face) => SelectFace(face);
    ///<summary>Notifies faces.</summary>
    internal void NotifyFaces()
    {
        // These properties are computed and have no generated notifications, so every face change
        // must raise them here.
        OnPropertyChanged(nameof(HasFaces));
        OnPropertyChanged(nameof(ShowFaceBoxes));
        OnPropertyChanged(nameof(FaceSummary));
        OnPropertyChanged(nameof(PendingFaceCount));
        OnPropertyChanged(nameof(SelectedFaceTitle));
        OnPropertyChanged(nameof(FaceChildChoices));
        OnPropertyChanged(nameof(Composition));
        OnPropertyChanged(nameof(HasManualComposition));
        OnPropertyChanged(nameof(CompositionText));
        OnPropertyChanged(nameof(CompositionOptions));
    }
    ///<summary>Sets date silently using supplied data.</summary>
    private void SetDateSilently(DateOnly date)
    {
        // The flag stops OnEditDateChanged from writing a date that was only being loaded back to
        // the owner.
        _loadingDate = true;
        EditDate = date.ToDateTime(TimeOnly.MinValue);
        _loadingDate = false;
    }
    ///<summary>Updates the target data.</summary>
    internal void Update(MaterialDetails details)
    {
        _details = details;
        // Unsaved note edits survive a reload; file text and empty note text always take the new
        // value.
        if (!IsNote || string.IsNullOrEmpty(EditText))
            EditText = details.Text ?? "";
        SetDateSilently(details.Date);
        // An empty property name tells bindings that every property may have changed.
        OnPropertyChanged(string.Empty);
    }
    ///<summary>Loads preview and returns the asynchronous operation.</summary>
    internal async Task LoadPreviewAsync(IMaterialLibrary store)
    {
        // At most one preview load runs at a time; a second call while one is in flight returns
        // without loading, and nothing loads after Dispose.
        if (_disposed || _previewRequest is not null)
            return;
        using CancellationTokenSource request = new();
        try
        {
            // Stored so Dispose can cancel this request while the image is still loading.
            _previewRequest = request;
            // 1600 is passed as the requested image size; the bitmap is owned by this view model
            // once assigned to Preview.
            Bitmap? picture = await _owner.LoadImageAsync(store, Id, 1600,
                false, request.Token);
            // The view model may have been disposed during the await; a bitmap that is not adopted
            // must be disposed here or it leaks.
            if (_disposed || request.IsCancellationRequested)
            {
                picture?.Dispose();
                return;
            }
            // The new bitmap is assigned before the old one is disposed, so a binding never holds
            // a disposed bitmap.
            Bitmap? old = Preview;
            Preview = picture;
            old?.Dispose();
        }
        finally
        {
            // Cleared even when loading throws, so a later call can retry, and before the using
            // disposes the source, so Dispose never cancels a disposed source.
            _previewRequest = null;
        }
    }

    ///<summary>Refreshes in-memory data from the current source.</summary>
    internal void Refresh()
    {
        // Faces refresh first, so their own texts such as child names are current before the full
        // notification.
        foreach (FaceRegionViewModel face in Faces)
            face.Refresh();
        OnPropertyChanged(string.Empty);
    }
    ///<summary>Releases resources owned by this component.</summary>
    public void Dispose()
    {
        // Set first so a load resuming after its await drops its bitmap instead of assigning it.
        _disposed = true;
        _previewRequest?.Cancel();
        // Preview is cleared before its bitmap is disposed, so bindings release it first.
        Bitmap? picture = Preview;
        Preview = null;
        picture?.Dispose();
    }
    ///<summary>Formats size for display and tooltips.</summary>
    private string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => (bytes / 1024.0).ToString("0.#", Text.Culture) + " KB",
        < 1024 * 1024 * 1024 => (bytes / 1024.0 / 1024).ToString("0.#", Text.Culture) + " MB",
        _ => (bytes / 1024.0 / 1024 / 1024).ToString("0.##", Text.Culture) + " GB"
    };
    ///<summary>Handles edit date changed.</summary>
    partial void OnEditDateChanged(DateTime? value)
    {
        // A null value comes from a cleared picker and is ignored, so a material's date is never
        // removed.
        if (_loadingDate || value is null)
            return;
        DateOnly day = DateOnly.FromDateTime(value.Value);
        // Only a change of day is saved; the time part of the picker value is dropped.
        if (day != _details.Date)
            _owner.SetDetailDateAsync(this, day);
    }
    ///<summary>Creates the option shown for the given composition.</summary>
    private CompositionOption CreateCompositionOption(PhotoComposition value) =>
        new(value, CompositionChoice.Name(Text, value), value == Composition);
}

/// <summary>
/// Represents a composition option.
/// </summary>
public sealed record CompositionOption(PhotoComposition Composition, string Label, bool IsCurrent);

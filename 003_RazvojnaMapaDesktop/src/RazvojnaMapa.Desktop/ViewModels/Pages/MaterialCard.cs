using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Application = Avalonia.Application;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Desktop.Localization;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

/// <summary>Jedan red kartica u mreži biblioteke.</summary>
public sealed class MaterialCardRow
{
  public MaterialCardRow(IReadOnlyList<MaterialCard> cards) => Cards = cards;

  public IReadOnlyList<MaterialCard> Cards { get; }

  /// <summary>Puni sve ćelije reda.</summary>
  public void Realize()
  {
    // Each RealizeAsync is started without being awaited, so cards load their thumbnails
    // independently.
    foreach (var card in Cards) card.RealizeAsync();
  }

  /// <summary>Oslobađa sve ćelije reda.</summary>
  public void Release()
  {
    foreach (var card in Cards) card.Release();
  }
}

/// <summary>Kartica jedne stavke u biblioteci — bilješka, foto, video ili audio.</summary>
public sealed partial class MaterialCard : ViewModelBase
{
  private readonly MaterialsPageViewModel _owner;
  private bool _selected;
  private CancellationTokenSource? _thumbnailRequest;
  private bool _retired;

  public MaterialCard(MaterialSummary summary, MaterialsPageViewModel owner)
  {
    _owner = owner;
    Summary = summary;
  }

  public MaterialSummary Summary { get; }
  public Guid Id => Summary.Id;
  public bool IsNew => Summary.IsNew;
  public bool IsNote => Summary.Kind == MaterialKind.Note;
  public bool IsPhoto => Summary.Kind == MaterialKind.Photo;
  public bool IsVideo => Summary.Kind == MaterialKind.Video;
  public bool IsAudio => Summary.Kind == MaterialKind.Audio;
  public string IconKey => MaterialIcons.For(Summary.Kind);
  public string KindName => Text.KindName(Summary.Kind);

  public string Title => TitleOf(Summary);
  public string Preview => IsNote ? Summary.Preview : KindName;
  public string DateText => Summary.Date.ToString("d", Text.Culture);

  /// <summary>Ime za čitač ekrana: vrsta, naslov, datum, oznake i sastav fotografije.</summary>
  public string AutomationName =>
    $"{KindName}: {Title}, {DateText}"
    + (HasTags ? ", " + TagText : "")
    + (HasPeople ? ", " + PeopleTooltip.Replace("\n", ", ", StringComparison.Ordinal) : "");

  public bool HasFaces => Summary.Faces > 0;
  /// <summary>
  /// Pending faces are counted within Faces. For example, 5 faces with 2 pending show "3/5" in
  /// FaceCountText, and with none pending it shows "5".
  /// </summary>
  public bool HasPendingFaces => Summary.PendingFaces > 0;

  /// <summary>Prikaz brojača lica i lice koje se još obrađuje.</summary>
  public string FaceCountText => HasPendingFaces
    ? string.Format(Text.Culture, "{0}/{1}", Summary.Faces - Summary.PendingFaces, Summary.Faces)
    : Summary.Faces.ToString(Text.Culture);

  /// <summary>Potpis brojača lica na kartici.</summary>
  public string FaceTooltip => string.Format(Text.Culture, Text.FacesFoundFormat, Summary.Faces, Summary.PendingFaces);

  /// <summary>Pokazuje se samo kada je sastav analiziran.</summary>
  public bool HasPeople => IsPhoto && Summary.Composition != PhotoComposition.NotAnalyzed;
  /// <summary>
  /// A group photo with fewer than 3 counted people still shows "3+", while People 7 shows "7". The
  /// fixed compositions ignore People.
  /// </summary>
  public string PeopleText => Summary.Composition switch
  {
    PhotoComposition.Group => Summary.People < 3 ? "3+" : Summary.People.ToString(Text.Culture),
    PhotoComposition.Individual => "1",
    PhotoComposition.TwoPeople => "2",
    PhotoComposition.NoPeople => "0",
    _ => Summary.People.ToString(Text.Culture),
  };

  /// <summary>Opis sastava fotografije i, ako ih ima, pronađenih lica.</summary>
  public string PeopleTooltip
  {
    get
    {
      var detected = CompositionChoice.Name(Text, Summary.Composition);
      var result = Summary.CompositionIsManual
        ? string.Format(Text.Culture, Text.CompositionManualFormat, detected)
        : detected;
      return HasFaces ? result + "\n" + FaceTooltip : result;
    }
  }

  /// <summary>Zajednički prikaz vezanih osoba i oznaka.</summary>
  public string TagText => string.Join(" · ",
    Summary.Children.Select(_owner.ChildName).Concat(Summary.Tags.Select(_owner.TagName))
      .Where(name => name.Length > 0));

  /// <summary>
  /// True only when at least one child or tag name resolves to a non-empty string. Children come
  /// before tags in TagText.
  /// </summary>
  public bool HasTags => TagText.Length > 0;

  /// <summary>Je li ovaj primjerak trenutno u vizualnom stablu.</summary>
  internal bool Realized { get; private set; }

  public bool ShowFileName => !IsNote && !IsPhoto;

  /// <summary>
  /// For example, "clip.mp4" gives "MP4", and a missing file name gives an empty string.
  /// </summary>
  public string Extension => Path.GetExtension(Summary.FileName ?? "").TrimStart('.').ToUpperInvariant();

  /// <summary>
  /// Only extensions of 1 to 5 characters are shown.
  /// </summary>
  public bool HasExtension => ShowFileName && Extension is { Length: > 0 and <= 5 };

  public bool HasChildren => Summary.Children.Count > 0;

  /// <summary>Ime prve vezane osobe i broj ostalih.</summary>
  public string ChildSummary
  {
    get
    {
      List<string>? names = [.. Summary.Children.Select(_owner.ChildName).Where(name => name.Length > 0)];
      // For example, three named children give the first name with 2 as the remaining count. No
      // named children give an empty string.
      return names is not { Count: > 0 }
        ? ""
        : names.Count == 1
          ? names[0]
          : string.Format(Text.Culture, Text.MaterialsChildrenMoreFormat, names[0], names.Count - 1);
    }
  }
  public bool HasCustomTags => Summary.Tags.Count > 0;

  /// <summary>Broj vlastitih oznaka.</summary>
  public string CustomTagCount => Summary.Tags.Count.ToString(Text.Culture);
  /// <summary>
  /// The same names as TagText, one per line.
  /// </summary>
  public string? TagTooltip => HasTags ? TagText.Replace(" · ", "\n", StringComparison.Ordinal) : null;

  /// <summary>Naslov kartice: prvi redak bilješke ili ime datoteke.</summary>
  internal static string TitleOf(MaterialSummary summary) =>
    summary.Kind == MaterialKind.Note ? FirstLine(summary.Preview) : summary.FileName ?? "";

  /// <summary>Sličica fotografije; prazna dok se ne učita.</summary>
  [ObservableProperty]
  [NotifyPropertyChangedFor(nameof(HasThumbnail), nameof(ShowIcon))]
  public partial Bitmap? Thumbnail { get; private set; }

  public bool HasThumbnail => Thumbnail is not null;
  public bool ShowIcon => !IsNote && Thumbnail is null;

  public bool IsSelected
  {
    get => _selected;
    set
    {
      // The owner is told only when the value actually changes.
      if (SetProperty(ref _selected, value)) _owner.SetSelected(this, value);
    }
  }

  /// <summary>Bez povratnog javljanja vlasniku — za odabir koji postavlja sam vlasnik.</summary>
  internal void SetSelectedSilently(bool value) => SetProperty(ref _selected, value, nameof(IsSelected));

  /// <summary>Primjerak je prikazan — sličica se uzima iz predmemorije ili se učitava.</summary>
  internal async Task RealizeAsync()
  {
    // A retired card never loads or takes a thumbnail again.
    if (_retired) return;
    Realized = true;
    // Only photos load a thumbnail. A card that already shows one, or has a request in flight,
    // does nothing.
    if (!IsPhoto || Thumbnail is not null || _thumbnailRequest is not null) return;
    // A thumbnail parked by Release is reused before any new load.
    var cached = _owner.TakeCachedThumbnail(Id);
    if (cached is not null) { Thumbnail = cached; return; }
    // Owned by this call and disposed when it returns. CancelThumbnail reaches it through
    // _thumbnailRequest.
    using var request = new CancellationTokenSource();
    _thumbnailRequest = request;
    try
    {
      var thumbnail = await _owner.LoadThumbnailAsync(this, request.Token);
      // The result is kept only if the request was not cancelled and the card is still realized.
      // Otherwise it is disposed.
      if (!request.IsCancellationRequested && Realized) Thumbnail = thumbnail;
      else thumbnail?.Dispose();
    }
    finally
    {
      // Leaves the field alone if a newer request has replaced it.
      if (_thumbnailRequest == request) _thumbnailRequest = null;
    }
  }

  /// <summary>Prekida učitavanje sličice koje je u tijeku.</summary>
  internal void CancelThumbnail()
  {
    var pending = _thumbnailRequest;
    // Cleared before cancelling so a following RealizeAsync can start a fresh request.
    _thumbnailRequest = null;
    pending?.Cancel();
  }

  /// <summary>Kartica se više ne prikazuje i ne realizira se ponovno.</summary>
  internal void Retire()
  {
    _retired = true;
    Release();
  }

  /// <summary>Primjerak je izašao iz vizualnog stabla — sličica se vraća vlasniku u predmemoriju.</summary>
  internal void Release()
  {
    Realized = false;
    CancelThumbnail();
    // The bitmap goes to the owner's cache rather than being disposed, so a later RealizeAsync can
    // take it back.
    var thumbnail = Thumbnail;
    Thumbnail = null;
    if (thumbnail is not null) _owner.ParkThumbnail(Id, thumbnail);
  }

  /// <summary>Osvježava sva svojstva kartice.</summary>
  internal void Refresh() => OnPropertyChanged(string.Empty);

  private static string FirstLine(string text)
  {
    // Only '\n' splits lines, and Trim removes a trailing '\r'. For example, a 100-character first
    // line becomes its first 80 characters plus "…".
    var line = text.TrimStart().Split('\n', 2)[0].Trim();
    return line.Length <= 80 ? line : line[..80] + "…";
  }
}

/// <summary>Stavka padajućeg izbora sastava fotografije.</summary>
public sealed class CompositionChoice : ViewModelBase
{
  private readonly MaterialsPageViewModel _owner;
  private bool _selected;

  public CompositionChoice(PhotoComposition composition, MaterialsPageViewModel owner)
  {
    _owner = owner;
    Composition = composition;
  }

  public PhotoComposition Composition { get; }
  public string Label => Name(Text, Composition);

  public bool IsSelected
  {
    get => _selected;
    set
    {
      if (SetProperty(ref _selected, value)) _owner.FilterChanged();
    }
  }

  /// <summary>Bez ponovnog primjenjivanja filtera — za resinkronizaciju kad se odabir promijeni preko izbornika.</summary>
  internal void SetSilently(bool value) => SetProperty(ref _selected, value);

  /// <summary>
  /// Any unlisted composition shows the not-analyzed text.
  /// </summary>
  internal static string Name(RazvojnaMapa.Desktop.Localization.LocalizationService text, PhotoComposition composition)
    => composition switch
    {
      PhotoComposition.Individual => text.CompositionIndividual,
      PhotoComposition.TwoPeople => text.CompositionTwoPeople,
      PhotoComposition.Group => text.CompositionGroup,
      PhotoComposition.NoPeople => text.CompositionNoPeople,
      _ => text.CompositionNotAnalyzed,
    };
}

/// <summary>Stavka izbornika redoslijeda kartica u pregledu dokumentacije.</summary>
public sealed class SortChoice : ViewModelBase
{
  public SortChoice(MaterialSort sort) => Sort = sort;
  public MaterialSort Sort { get; }
  /// <summary>
  /// Any other sort value uses the newest-first label.
  /// </summary>
  public string Label => Text.Get(Sort switch
  {
    MaterialSort.Oldest => "MaterialsSortOldest",
    MaterialSort.Name => "MaterialsSortName",
    _ => "MaterialsSortNewest",
  });
  /// <summary>
  /// Lets controls that display an item's ToString show the label.
  /// </summary>
  public override string ToString() => Label;
}

/// <summary>Stavka skupnog pridruživanja osobe odabranim materijalima.</summary>
public sealed partial class BulkChildChoice : ViewModelBase
{
  private int _selected;
  public BulkChildChoice(TagChoice child, int present, int selected)
  {
    _selected = selected;
    Child = child;
    Present = present;
  }

  public TagChoice Child { get; }
  public int Present { get; }

  /// <summary>"3/12" — trenutni broj veza; prazno kad nijedan odabrani ga nema.</summary>
  public string State => Present > 0
    ? Present == _selected ? "✓" : string.Format(Text.Culture, "{0}/{1}", Present, _selected)
    : "";

  /// <summary>
  /// True whenever at least one selected material has the link. When Present equals the selected
  /// count, State shows "✓" instead of a fraction.
  /// </summary>
  public bool HasState => Present > 0;

  [ObservableProperty]
  public partial bool IsChecked { get; set; }

  /// <summary>
  /// The change reaches the shared owner through the child choice.
  /// </summary>
  partial void OnIsCheckedChanged(bool value) => Child.Owner.BulkChildChecked();
}

/// <summary>Stavka višestrukog odabira vrste materijala u filteru.</summary>
public sealed class KindChoice : ViewModelBase
{
  private readonly MaterialsPageViewModel _owner;
  private bool _selected;

  public KindChoice(MaterialKind kind, MaterialsPageViewModel owner)
  {
    _owner = owner;
    Kind = kind;
  }

  public MaterialKind Kind { get; }
  public string Label => Text.KindName(Kind);
  public string IconKey => MaterialIcons.For(Kind);

  public bool IsSelected
  {
    get => _selected;
    set
    {
      if (SetProperty(ref _selected, value)) _owner.FilterChanged();
    }
  }

  /// <summary>Bez ponovnog primjenjivanja filtera — za resinkronizaciju kad se odabir promijeni preko izbornika.</summary>
  internal void SetSilently(bool value) => SetProperty(ref _selected, value);
}

/// <summary>Stavka višestrukog odabira: osoba ili oznaka.</summary>
public sealed partial class TagChoice : ViewModelBase
{
  private bool _selected;

  public TagChoice(Guid id, string name, bool isChild, MaterialsPageViewModel owner)
  {
    Owner = owner;
    Id = id;
    IsChild = isChild;
    Name = name;
    EditName = name;
  }

  /// <summary>Vlasnik pogleda — zajednički izvor etiketa za skupno pridruživanje.</summary>
  internal MaterialsPageViewModel Owner { get; }
  public Guid Id { get; }
  public bool IsChild { get; }
  public string IconKey => IsChild ? "IconPerson" : "IconStar";

  [ObservableProperty]
  public partial string Name { get; private set; }

  [ObservableProperty]
  public partial int Count { get; set; }

  /// <summary>Uređivano ime u padajućoj kućici.</summary>
  [ObservableProperty]
  public partial string EditName { get; set; }

  /// <summary>
  /// Any edit clears a previous rejection.
  /// </summary>
  partial void OnEditNameChanged(string value) => EditInvalid = false;

  /// <summary>Je li posljednje preimenovanje odbijeno.</summary>
  [ObservableProperty]
  public partial bool EditInvalid { get; set; }

  public bool IsSelected
  {
    get => _selected;
    set
    {
      if (SetProperty(ref _selected, value)) Owner.FilterChanged();
    }
  }

  /// <summary>Bez ponovnog primjenjivanja filtera — za resinkronizaciju kad se odabir promijeni preko izbornika.</summary>
  internal void SetSilently(bool value) => SetProperty(ref _selected, value);

  internal void Update(string name, int count)
  {
    // EditName is reset only when the name really changes, so a refresh with the same name keeps
    // an edit in progress.
    if (Name != name)
    {
      Name = name;
      EditName = name;
    }
    Count = count;
  }
}

/// <summary>Ikona vrste materijala — zajednička za izbornike i kartice.</summary>
internal static class MaterialIcons
{
  /// <summary>
  /// Unknown kinds fall back to the documentation icon.
  /// </summary>
  public static string For(MaterialKind kind) => kind switch
  {
    MaterialKind.Note => "IconText",
    MaterialKind.Photo => "IconImage",
    MaterialKind.Video => "IconVideo",
    MaterialKind.Audio => "IconAudio",
    _ => "IconDocumentation",
  };
}

/// <summary>Komandni čip aktivnog filtra: prikazuje oznaku i izdaje zahtjev za svoje uklanjanje.</summary>
public sealed partial class ActiveFilterChip(string label, Action remove, MaterialsPageViewModel owner) : ViewModelBase
{
  public string Label { get; } = label;
  public string RemoveName => string.Format(Text.Culture, Text.MaterialsRemoveFilterFormat, Label);

  [RelayCommand]
  private void Remove()
  {
    remove();
    _ = owner;
  }
}

/// <summary>Stavka mnozinskog biranja: ime oznake i brojevi koliko izabranih ima (Svi / dijelom / ni jednog).</summary>
public sealed class SelectionTagItem : ViewModelBase
{
  private readonly int _present;
  private readonly int _selected;
  private readonly MaterialsPageViewModel _owner;

  public SelectionTagItem(TagChoice tag, int present, int selected, MaterialsPageViewModel owner)
  {
    _present = present;
    _selected = selected;
    _owner = owner;
    Tag = tag;
    // No selected material with the tag gives None, all of them give All, and anything between
    // gives Some. For example, 2 of 5 is Some and shows "2/5".
    State = _present == 0 ? SelectionTagState.None : _present == _selected ? SelectionTagState.All : SelectionTagState.Some;
  }

  public TagChoice Tag { get; }
  public string Name => Tag.Name;
  public SelectionTagState State { get; }

  public bool IsAll => State == SelectionTagState.All;
  public bool IsSome => State == SelectionTagState.Some;

  /// <summary>Brojač izbora: prikazuje se samo kad je miješano (nije ni nula ni sve).</summary>
  public string CountText => State == SelectionTagState.Some
    ? string.Format(Text.Culture, "{0}/{1}", _present, _selected)
    : "";

  /// <summary>Ime za čitač ekrana: s ✓ kad oznaku imaju svi odabrani, s brojem kad je imaju neki.</summary>
  public string AutomationName => Name + (State switch
  {
    SelectionTagState.Some => " (" + CountText + ")",
    SelectionTagState.All => " ✓",
    _ => ""
  });

  public IAsyncRelayCommand<SelectionTagItem> ToggleCommand => _owner.ToggleSelectionTagCommand;

}

/// <summary>Jedan red svojstava materijala: oznaka i vrijednost.</summary>
public sealed record PropertyRow(string Label, string Value);
public readonly record struct MediaSize(int Width, int Height);

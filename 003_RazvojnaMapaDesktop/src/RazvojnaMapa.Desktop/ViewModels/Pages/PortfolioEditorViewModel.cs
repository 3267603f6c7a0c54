/*
 * Edits a portfolio document. The constructor keeps the store, workspace, date source and close
 * callback, and builds page-template and theme choices from the shared content library. Only then
 * does it call Rebuild and InitializePanels, so both run after Document and the choice lists are
 * set. Fields hold the undo and redo snapshot lists, the pending-save state and the selection.
 * Bindable collections expose pages, layers, materials, resources and color palettes to the view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Desktop.Portfolio;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed partial class PortfolioEditorViewModel : ViewModelBase
{
    private const int UndoLimit = 100, MaterialLimit = 400, ThumbnailWidth = 150;
    /// <summary>
    /// The L suffixes keep the product in long arithmetic: 24 × 1,048,576 = 25,165,824 bytes.
    /// </summary>
    private const long UndoBytes = 24L * 1048576L;
    private readonly WorkspaceStore _store;
    private readonly WorkspaceViewModel _workspace;
    private readonly Func<DateOnly> _today;
    private readonly HashSet<Guid> _selection = [];
    private readonly Action _close;
    private readonly LinkedList<Snapshot> _undo = new();
    private readonly LinkedList<Snapshot> _redo = new();
    private CancellationTokenSource? _saveDelay;
    private Task _saveLoop = Task.CompletedTask;
    private TaskCompletionSource _idle = Completed();
    private bool _saveAgain;
    private string? _coalesceKey;
    private DateTime _coalesceUntil;
    private Snapshot? _gesture;
    private ThemeChoice _selectedTheme;
    private IReadOnlyCollection<Guid>? _restoreSelection;
    private Guid? _newText;
    private CancellationTokenSource? _outputCancel;
    private bool _presentFromPreview;
    /// <summary>
    /// Static, so one value is shared by every editor instance; the constructor passes its store to
    /// EnsureImages before building the choice lists.
    /// </summary>
    private static WorkspaceStore? ImagesStore { get; set; }

    internal PortfolioEditorViewModel(WorkspaceStore store, PortfolioDocument document,
        WorkspaceViewModel workspace, Func<DateOnly> today, Action close)
    {
        _store = store;
        _workspace = workspace;
        _today = today;
        _close = close;
        Document = document;
        EnsureImages(store);
        var library = PortfolioContent.Library;
        // The first choice carries a null template and comes before the library pages, which keep
        // their library order.
        PageTemplates = [new PageTemplateChoice(null, document), ..library.OrderedPages.Select(template => new PageTemplateChoice(template, document))];
        Themes = library.OrderedThemes.Select(theme => new ThemeChoice(theme)).ToList();
        // Picks the choice whose Id matches the document's theme; with no match it falls back to
        // the type's default value.
        _selectedTheme = Themes.FirstOrDefault(theme => theme.Id == document.Theme.Id);
        Rebuild(0, null);
        InitializePanels();
    }

    public ObservableCollection<PortfolioPageItem> Pages { get; } = [];
    public PortfolioDocument Document { get; private set; }
    public IReadOnlyList<PageTemplateChoice> PageTemplates { get; }
    public IReadOnlyList<ThemeChoice> Themes { get; }
    public string Title => Document.Title;
    public bool IsDemonstration => Document.IsDemonstration;
    public DocumentTheme Theme => Document.Theme;

    /// <summary>
    /// CurrentPage and the other listed properties are computed from SelectedPage, so they are
    /// announced whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PageText), nameof(HasSelection), nameof(CanMoveUp), nameof(CanMoveDown), nameof(CurrentPage))]
    public partial PortfolioPageItem? SelectedPage { get; set; }
    public DocumentPage? CurrentPage => SelectedPage?.Page;
    [ObservableProperty] public partial bool InsertBefore { get; set; }
    [ObservableProperty] public partial bool FitToPage { get; set; } = true;
    public double FitZoom { get; set; } = 100;
    public ObservableCollection<LayerItem> Layers { get; } = [];
    public Action<string, bool> OpenPath { get; set; } = (path, folder) =>
    {
        try
        {
            // Folder mode starts explorer.exe with /select and the path in quotes so the file is
            // highlighted in its folder; otherwise the shell opens the path with its associated
            // program.
            ProcessStartInfo value = folder
                ? new("explorer.exe", "/select,\"" + path + "\"") { UseShellExecute = false }
                : new(path) { UseShellExecute = true };
            // Process.Start can return null when no new process is started, hence the conditional
            // Dispose.
            Process.Start(value)?.Dispose();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception
            or InvalidOperationException or FileNotFoundException) { }
    };
    public double ViewFitZoom { get; set; } = 100;
    public ObservableCollection<EditorMaterial> EditorMaterials { get; } = [];
    public ObservableCollection<ResourceGroup> ResourceGroups { get; } = [];
    public IReadOnlyList<ColorChoice> TextColors { get; private set; } = [];
    public IReadOnlyList<ColorChoice> ShapeColors { get; private set; } = [];
    public IReadOnlyList<ColorChoice> PageColors { get; private set; } = [];
    public ObservableCollection<ResourceItem> Backgrounds { get; } = [];
    private string _colorTarget = "";
    private string PageColorEditorPage { get; set; } = "";
}

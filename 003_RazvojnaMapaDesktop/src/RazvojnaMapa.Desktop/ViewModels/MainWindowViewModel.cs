using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Data.Sqlite;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Online;
using RazvojnaMapa.Desktop.Support;
using RazvojnaMapa.Desktop.ViewModels.Pages;
using RazvojnaMapa.Desktop.ViewModels.Workspace;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Desktop.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDecisionHost
{
    private bool _syncingSelection;
    private bool _activating;
    private readonly ApplicationInfo _applicationInfo;

    private readonly Dictionary<NavigationDestination, ViewModelBase> _pages = [];

    private OnlineAccessViewModel? _online;

    /// <summary>
    /// Приём материалов с телефона.
    /// </summary>
    public OnlineAccessViewModel? Online
    {
        get => _online;
        init
        {
            _online = value;
            // On other systems the instance is still stored and ShowOnline stays true, but its
            // events are not subscribed.
            if (value is null || !OperatingSystem.IsWindows())
            {
                return;
            }

            value.SettingsRequested += (_, _) => OpenOnlineSettings();
            value.Imported += (_, _) =>
            {
                RefreshMaterials();
                Faces?.NotifyImported();
            };
        }
    }

    /// <summary>
    /// Поиск эталонных лиц по всей базе.
    /// </summary>
    public FaceDetectionViewModel? Faces { get; init; }

    private SupportViewModel? _support;

    /// <summary>
    /// Обращения в поддержку.
    /// </summary>
    public SupportViewModel? Support
    {
        get => _support;
        init
        {
            _support = value;
            // Re-raises ShowSupport whenever IsAvailable changes, because ShowSupport is computed
            // and has no notification of its own.
            if (OperatingSystem.IsWindows() && value is not null)
            {
                value.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(SupportViewModel.IsAvailable))
                    {
                        OnPropertyChanged(nameof(ShowSupport));
                    }
                };
            }
        }
    }

    /// <summary>
    /// Показывать ли кнопку поддержки: нужна регистрация и есть сервер.
    /// </summary>
    public bool ShowSupport => OperatingSystem.IsWindows() && (_support?.IsAvailable ?? false);

    internal string ApplicationVersion => _applicationInfo.Version;

    /// <summary>
    /// Куда отправлять обратную связь по текущей странице — её модуль и раздел. На
    /// начальной странице разделов нет: только «установка» или общий «обзор».
    /// </summary>
    internal (string Module, string Section) SupportLocation
    {
        get
        {
            // Until the workspace is ready, feedback always goes to setup, whatever page is
            // current.
            if (!Workspace.IsReady)
            {
                return ("setup", "workspace.setup");
            }

            return CurrentDestination switch
            {
                NavigationDestination.Home => ("home", "home.overview"),
                NavigationDestination.Children => ("children", "children.records"),
                NavigationDestination.Materials => ("materials", "materials.library"),
                NavigationDestination.Questionnaires => ("questionnaires", "questionnaires.intro"),
                NavigationDestination.Events => ("events", "events.intro"),
                NavigationDestination.Portfolios => ("portfolios", "portfolios.intro"),
                NavigationDestination.Settings => ("settings", "settings.general"),
                _ => ("other", "other"),
            };
        }
    }

    public bool ShowOnline => _online is not null;

    public MainWindowViewModel(ApplicationInfo applicationInfo, UpdateViewModel updates, WorkspaceViewModel workspace)
    {
        _applicationInfo = applicationInfo ?? throw new ArgumentNullException(nameof(applicationInfo));
        Updates = updates ?? throw new ArgumentNullException(nameof(updates));
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        NavigationItems = NavigationCatalog.All;

        // Swapping the folder rebuilds the cached pages. ConfirmReplace lets the workspace ask
        // about an unfinished import before it swaps.
        Workspace.WorkspaceChanged += (_, _) => ResetWorkspacePages();
        Workspace.ConfirmReplace = ConfirmWorkspaceReplaceAsync;
        NavigateTo(NavigationDestination.Home);
        // The task is discarded. RefreshMaterialCountsAsync swallows its expected store errors
        // itself.
        _ = RefreshMaterialCountsAsync();
        ScheduleMidnight();
    }

    public WorkspaceViewModel Workspace { get; }

    public static string AppName => "Mraz";
    public static string WindowCaption => "Mraz - razvojna mapa";

    public IReadOnlyList<NavigationEntry> NavigationItems { get; }

    public UpdateViewModel Updates { get; }

    [ObservableProperty]
    private NavigationEntry? _selectedNavigationItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsFocusWorkspace))]
    [NotifyPropertyChangedFor(nameof(IsFullScreenWorkspace))]
    public partial ViewModelBase? CurrentPage { get; private set; }

    /// <summary>
    /// Текущая страница просит простора: будь то анкета, свод или лента папки,
    /// <c>false</c> — это страница разделов.
    /// </summary>
    public bool IsFocusWorkspace => CurrentPage is IFocusWorkspace focus && focus.IsFocusWorkspace;

    /// <summary>
    /// Страница просит занять ещё и часть панелей, когда их и без того мало.
    /// </summary>
    public bool IsFullScreenWorkspace => CurrentPage is IFocusWorkspace focus && focus.IsFullScreen;

    private void OnFocusChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means every property changed, so both flags are re-raised.
        if (e.PropertyName is nameof(IFocusWorkspace.IsFocusWorkspace) or null or "")
        {
            OnPropertyChanged(nameof(IsFocusWorkspace));
        }

        if (e.PropertyName is nameof(IFocusWorkspace.IsFullScreen) or null or "")
        {
            OnPropertyChanged(nameof(IsFullScreenWorkspace));
        }
    }

    /// <summary>
    /// Only the current page's focus changes should reach the window. Old pages stay cached in
    /// _pages and would otherwise keep raising IsFocusWorkspace.
    /// </summary>
    partial void OnCurrentPageChanged(ViewModelBase? oldValue, ViewModelBase? newValue)
    {
        if (oldValue is IFocusWorkspace oldFocus)
        {
            oldFocus.PropertyChanged -= OnFocusChanged;
        }

        if (newValue is IFocusWorkspace newFocus)
        {
            newFocus.PropertyChanged += OnFocusChanged;
        }
    }

    [ObservableProperty]
    public partial NavigationDestination CurrentDestination { get; private set; }

    public string VersionText => string.Format(Text.Culture, Text.VersionLabelFormat, _applicationInfo.Version);

    public string ChannelText => _applicationInfo.Channel is null
        ? Text.DevelopmentChannel
        : string.Format(Text.Culture, Text.ChannelLabelFormat, _applicationInfo.Channel);

    public bool NavigateTo(NavigationDestination destination)
    {
        if (!Enum.IsDefined(destination))
        {
            return false;
        }

        // CurrentPage is null only on the first call from the constructor, so the Home page is
        // always built then. Reselecting the current destination neither rebuilds nor reloads the
        // page; it only resyncs the selection.
        if (CurrentPage is null || destination != CurrentDestination)
        {
            // Before leaving Children, the interrupted import is parked and pending edits start
            // committing, so neither is dropped by the switch.
            if (CurrentPage is ChildrenPageViewModel children)
            {
                children.ParkImport();
                children.CommitPendingAsync();
            }

            CurrentDestination = destination;
            CurrentPage = GetOrCreatePage(destination);

            if (CurrentPage is HomePageViewModel home)
            {
                home.LoadAsync();
                _ = RefreshMaterialCountsAsync();
            }
            else if (CurrentPage is MaterialsPageViewModel materials)
            {
                materials.RefreshAsync();
            }
            else if (CurrentPage is PortfoliosPageViewModel portfolios)
            {
                portfolios.LoadAsync();
            }
        }

        SyncSelection();
        return true;
    }

    [RelayCommand]
    private void Navigate(NavigationDestination destination) => NavigateTo(destination);

    /// <summary>
    /// Ведение раздела у боковой панели. Уходить не дают, пока страница сама не
    /// разрешит: анкета без ответов просто никуда не уходит, а несохранённая
    /// запись спрашивает, и отказ вернёт выбор прежнему разделу.
    /// </summary>
    public async Task<bool> ActivateModuleAsync(NavigationDestination destination)
    {
        // _activating blocks re-entry while PrepareLeaveAsync awaits a question, and an open
        // Prompt blocks switching entirely. SyncSelection puts the sidebar highlight back on the
        // current page.
        if (!Enum.IsDefined(destination) || _activating || Prompt is not null)
        {
            SyncSelection();
            return false;
        }

        _activating = true;
        try
        {
            // A page may refuse to be left; the selection then reverts and nothing is navigated.
            if (CurrentPage is IModulePage module && !await module.PrepareLeaveAsync(this))
            {
                SyncSelection();
                return false;
            }

            NavigateTo(destination);
            (CurrentPage as IModulePage)?.ShowOverview();
            return true;
        }
        finally
        {
            // Cleared in finally so a throwing PrepareLeaveAsync cannot lock navigation for good.
            _activating = false;
        }
    }

    [RelayCommand]
    private Task ActivateModule(NavigationEntry? entry) =>
        entry is null ? Task.CompletedTask : ActivateModuleAsync(entry.Destination);

    private void SyncSelection()
    {
        NavigationEntry? expected = NavigationCatalog.Get(CurrentDestination);
        // Reference comparison works because NavigationCatalog.Get hands out the same entry
        // instances as NavigationItems.
        if (ReferenceEquals(SelectedNavigationItem, expected))
        {
            return;
        }

        // Setting SelectedNavigationItem calls OnSelectedNavigationItemChanged. The flag stops
        // this programmatic sync from being taken as a user choice and starting
        // ActivateModuleAsync again.
        _syncingSelection = true;
        try
        {
            SelectedNavigationItem = expected;
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    partial void OnSelectedNavigationItemChanged(NavigationEntry? value)
    {
        if (_syncingSelection)
        {
            return;
        }

        // A cleared selection snaps back to the current destination instead of leaving the sidebar
        // empty.
        if (value is null)
        {
            SyncSelection();
            return;
        }

        // User choices go through ActivateModuleAsync, which may refuse and revert the highlight.
        _ = ActivateModuleAsync(value.Destination);
    }

    [ObservableProperty]
    public partial DecisionPromptViewModel? Prompt { get; private set; }

    /// <summary>
    /// Вариантный вопрос главного окна. Страницы не трогают дерево визуальных
    /// узлов и не знают, как окно решает, диалогом или строкой.
    /// </summary>
    public async Task<string?> AskAsync(string title, string message, IReadOnlyList<DecisionOption> options)
    {
        DecisionPromptViewModel prompt = new(title, message, options);
        Prompt = prompt;
        try
        {
            return await prompt.Answer;
        }
        finally
        {
            // Cleared only if still ours: a newer prompt may have replaced this one while the
            // answer was awaited.
            if (ReferenceEquals(Prompt, prompt))
            {
                Prompt = null;
            }
        }
    }

    /// <summary>
    /// В разделе «Дети» сейчас прерванный ввод ребёнка.
    /// </summary>
    public bool HasUnfinishedImport =>
        _pages.TryGetValue(NavigationDestination.Children, out ViewModelBase? page)
        && page is ChildrenPageViewModel children
        && children.HasUnfinishedImport;

    /// <summary>
    /// Перед закрытием открытого окна бросать ввод ребёнка нельзя: опросник
    /// живёт в памяти, и окно в фоне не предупредит. <c>false</c> оставляет
    /// программу открытой и возвращает к анкете.
    /// </summary>
    public async Task<bool> ConfirmCloseWithImportAsync()
    {
        if (!HasUnfinishedImport)
        {
            return true;
        }

        string? answer = await AskAsync(
            Text.ImportUnfinishedTitle,
            string.Format(Text.Culture, Text.ImportCloseText, AppName),
            [new DecisionOption("close", Text.ImportCloseConfirm, Danger: true),
             new DecisionOption("back", Text.ImportBack, Primary: true)]);
        // Any other answer, including null, keeps the program open and brings the Children page
        // forward.
        if (answer == "close")
        {
            return true;
        }

        NavigateTo(NavigationDestination.Children);
        return false;
    }

    /// <summary>
    /// Открепление папки при прерванном вводе ребёнка — почти необратимое
    /// решение: мусорная запись с капсулой мёртва навсегда. <c>false</c> —
    /// открепление не происходит.
    /// </summary>
    private async Task<bool> ConfirmWorkspaceReplaceAsync()
    {
        if (!HasUnfinishedImport)
        {
            return true;
        }

        // Only an explicit "replace" lets the folder be detached; any other answer keeps it.
        return await AskAsync(
            Text.ImportUnfinishedTitle,
            Text.ImportWorkspaceText,
            [new DecisionOption("replace", Text.ImportDiscard, Danger: true),
             new DecisionOption("back", Text.ImportBack, Primary: true)]) == "replace";
    }

    private ViewModelBase GetOrCreatePage(NavigationDestination destination)
    {
        if (!_pages.TryGetValue(destination, out ViewModelBase? page))
        {
            // Every destination not listed, Children included, gets the Children page.
            page = destination switch
            {
                NavigationDestination.Home => new HomePageViewModel(navigate: target => NavigateTo(target), workspace: Workspace, openChild: OpenChildAsync, addChild: AddChildAsync, quickImport: QuickImportAsync)
                {
                    ShowNewMaterials = ShowNewMaterials,
                },
                NavigationDestination.Settings => new SettingsPageViewModel(_applicationInfo, Updates, Workspace)
                {
                    Online = Online,
                    MaterialsChanged = RefreshMaterials,
                    Faces = Faces,
                },
                NavigationDestination.Materials => CreateMaterialsPage(),
                NavigationDestination.Questionnaires => new IntroPageViewModel(
                    NavigationCatalog.Get(destination),
                    "QuestionnairesIntro",
                    () => NavigateTo(NavigationDestination.Materials)),
                NavigationDestination.Portfolios => new PortfoliosPageViewModel(NavigationCatalog.Get(destination), Workspace),
                NavigationDestination.Events => new IntroPageViewModel(
                    NavigationCatalog.Get(destination),
                    "EventsIntro",
                    () => NavigateTo(NavigationDestination.Materials)),
                _ => CreateChildrenPage(),
            };
            // Pages are cached per destination. Home is never removed. The others live until
            // ResetWorkspacePages drops them on a folder change.
            _pages[destination] = page;
        }

        return page;
    }

    /// <summary>
    /// Настройки на раздел «Связь с телефоном»: ссылка из диалога отправки
    /// ведёт именно туда, а не на первую страницу настроек.
    /// </summary>
    public void OpenOnlineSettings() => OpenSettingsSection(SettingsSection.MobileUpload);

    internal void OpenSettingsSection(SettingsSection section)
    {
        NavigateTo(NavigationDestination.Settings);
        (CurrentPage as SettingsPageViewModel)?.RequestSection(section);
    }

    /// <summary>
    /// Страницу Материала могут заменить: перебирается, когда в открытой
    /// папке появился перекод или подключён файл.
    /// </summary>
    internal void RefreshMaterials()
    {
        if (_pages.TryGetValue(NavigationDestination.Materials, out ViewModelBase? page)
            && page is MaterialsPageViewModel materials)
        {
            materials.RefreshAsync();
            return;
        }

        _ = RefreshMaterialCountsAsync();
    }

    /// <summary>
    /// Счётчики Материала меняются не только на странице Материала (скан при
    /// входе в папку), поэтому перечитываются и на сборке страницы, и на
    /// заметке порталу.
    /// </summary>
    public async Task RefreshMaterialCountsAsync()
    {
        WorkspaceStore? store = Workspace.Store;
        if (store is null)
        {
            // Without an open store there is nothing to count, so the badge is zeroed.
            NavigationCatalog.Get(NavigationDestination.Materials).Badge = 0;
            return;
        }

        try
        {
            ApplyCounts(await store.Materials.GetCountsAsync());
        }
        catch (Exception exception) when (exception is InvalidOperationException or IOException or SqliteException)
        {
            // Счётчик — деталь оформления: страница досчитает свой перечень,
            // а на старте сайдбар пересчитается при следующей навигации.
        }
    }

    private void ApplyCounts(MaterialCounts counts)
    {
        // Счётчик «нового» стоит на расположении Материала — виден в
        // свёрнутом сайдбаре и на начальной странице.
        NavigationCatalog.Get(NavigationDestination.Materials).Badge = counts.New;

        // Home gets the counts only if it has already been built; otherwise it is not created just
        // for this.
        if (_pages.TryGetValue(NavigationDestination.Home, out ViewModelBase? page)
            && page is HomePageViewModel home)
        {
            home.SetMaterialCounts(counts);
        }
    }

    /// <summary>
    /// Полночь — ещё одна граница «сегодня»: материалы и счётчики обновляются
    /// сами, а не после первой навигации. Дальше таймер встаёт на следующую
    /// полночь всегда, иначе приложение, открытое дольше суток, так и
    /// досчитает до первой.
    /// </summary>
    private void ScheduleMidnight()
    {
        // Nothing is scheduled when no Avalonia application is running.
        if (Avalonia.Application.Current is null)
        {
            // Без прикладного окна — обычный тестовый хост: таймер не нужен.
            return;
        }

        DateTime now = DateTime.Now;
        // The previous timer is stopped before replacement, so only one midnight timer ever runs.
        _midnight?.Stop();
        // Five seconds past midnight, so DateTime.Now.Date is already the new day when the tick
        // runs. Example: at 23:59:50 the interval is 15 s. Each tick measures the interval from
        // the actual time, so drift does not accumulate.
        _midnight = new DispatcherTimer { Interval = now.Date.AddDays(1).AddSeconds(5) - now };
        _midnight.Tick += (_, _) =>
        {
            // Stopped first so this timer does not tick again before ScheduleMidnight replaces it.
            _midnight?.Stop();
            RefreshMaterials();
            ScheduleMidnight();
        };
        _midnight.Start();
    }

    private DispatcherTimer? _midnight;

    private MaterialsPageViewModel CreateMaterialsPage()
    {
        MaterialsPageViewModel page = new(Workspace)
        {
            Faces = Faces,
        };

        page.CountsChanged += (_, counts) => ApplyCounts(counts);
        return page;
    }

    /// <summary>
    /// Счётчик на начальной странице — «Показать» у него переходит в Материал и
    /// опускает новое в общую ленту, чтобы день начинался с того, что накопилось
    /// за ночь. Страница Материала при этом уже должна стоять на месте.
    /// </summary>
    private void ShowNewMaterials()
    {
        // The page is fetched before navigating; NavigateTo then reuses the same cached instance,
        // so the command runs on the page being shown.
        MaterialsPageViewModel page = (MaterialsPageViewModel)GetOrCreatePage(NavigationDestination.Materials);
        NavigateTo(NavigationDestination.Materials);
        page.ShowNewCommand.Execute(null);
    }

    private ChildrenPageViewModel CreateChildrenPage()
    {
        ChildrenPageViewModel page = new(
            NavigationCatalog.Get(NavigationDestination.Children), Workspace)
        {
            Decisions = this,
            OpenMaterials = OpenChildMaterialsAsync,
            OpenPortfolios = OpenChildPortfoliosAsync,
        };

        page.ChildrenChanged += (_, _) => ReloadHome();
        page.LoadAsync();
        return page;
    }

    private Task OpenChildAsync(Guid childId)
    {
        // Начальная страница отворяет ребёнка прямо из плашки: на первый клик
        // на ней не нашлось бы карточки раздела «Дети».
        NavigateTo(NavigationDestination.Children);
        // The cast holds because NavigateTo(Children) always leaves the cached Children page
        // current.
        return ((ChildrenPageViewModel)CurrentPage!).OpenChildAsync(childId);
    }

    /// <summary>
    /// «Внести запись» с начальной страницы — раздел «Дети» в режиме добавления.
    /// </summary>
    private Task AddChildAsync()
    {
        NavigateTo(NavigationDestination.Children);
        return ((ChildrenPageViewModel)CurrentPage!).AddChildCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Есть ли в разделе «Дети» несохранённая запись (формщик или правка
    /// карточки) — переключение разделов без приёма не должно её бросать.
    /// </summary>
    public bool HasPendingChildChanges =>
        _pages.TryGetValue(NavigationDestination.Children, out ViewModelBase? page)
        && page is ChildrenPageViewModel children
        && children.HasPendingChanges;

    public Task<bool> CommitPendingChildChangesAsync() =>
        _pages.TryGetValue(NavigationDestination.Children, out ViewModelBase? page)
        && page is ChildrenPageViewModel children
        ? children.CommitPendingAsync()
        : Task.FromResult(true);

    /// <summary>
    /// После диалога компаса показать ребёнка, внесённого в нём.
    /// </summary>
    public void ShowPendingChild() => NavigateTo(NavigationDestination.Children);

    private Task QuickImportAsync()
    {
        NavigateTo(NavigationDestination.Children);
        return ((ChildrenPageViewModel)CurrentPage!).OpenQuickImportAsync();
    }

    private async Task OpenChildMaterialsAsync(Guid child)
    {
        // Same cached instance that NavigateTo shows, so the child filter lands on the visible
        // page.
        MaterialsPageViewModel page = (MaterialsPageViewModel)GetOrCreatePage(NavigationDestination.Materials);
        NavigateTo(NavigationDestination.Materials);
        await page.ShowChildAsync(child);
    }

    private Task OpenChildPortfoliosAsync(Guid child)
    {
        PortfoliosPageViewModel page = (PortfoliosPageViewModel)GetOrCreatePage(NavigationDestination.Portfolios);
        NavigateTo(NavigationDestination.Portfolios);
        return page.ShowChildAsync(child);
    }

    /// <summary>
    /// Открылась другая рабочая папка: всё собранное по старой — Материал,
    /// Портфолио, Дети и открытая запись, настройки, счётчики, начальная
    /// страница — надо пересобрать, иначе останется по прошлому ребёнку или
    /// писать свои записи в чужую папку.
    /// </summary>
    private void ResetWorkspacePages()
    {
        // Home is kept and reloaded through ReloadHome rather than rebuilt. Every other page built
        // for the old folder is dropped.
        _pages.Remove(NavigationDestination.Children);
        _pages.Remove(NavigationDestination.Settings);
        _pages.Remove(NavigationDestination.Portfolios);
        if (_pages.Remove(NavigationDestination.Materials, out ViewModelBase? oldMaterials)
            && oldMaterials is MaterialsPageViewModel oldMaterialsPage)
        {
            // The old Materials page is released before being dropped, since nothing will
            // reference it afterwards.
            oldMaterialsPage.Release();
        }

        // None means no page has been shown yet, so nothing is rebuilt. Otherwise the current page
        // is rebuilt at once against the new folder.
        if (CurrentDestination != NavigationDestination.None)
        {
            CurrentPage = GetOrCreatePage(CurrentDestination);
            if (CurrentPage is MaterialsPageViewModel materials)
            {
                materials.RefreshAsync();
            }
            else if (CurrentPage is PortfoliosPageViewModel portfolios)
            {
                portfolios.LoadAsync();
            }
        }

        _ = RefreshMaterialCountsAsync();
        ReloadHome();
    }

    private void ReloadHome()
    {
        if (_pages.TryGetValue(NavigationDestination.Home, out ViewModelBase? page)
            && page is HomePageViewModel home)
        {
            home.LoadAsync();
        }
    }
}

using System;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using RazvojnaMapa.Desktop.Navigation;
using RazvojnaMapa.Desktop.Online;
using RazvojnaMapa.Desktop.ViewModels.Workspace;

namespace RazvojnaMapa.Desktop.ViewModels.Pages;

public sealed class SettingsPageViewModel : ViewModelBase, IModulePage
{
    private readonly ApplicationInfo _applicationInfo;
    private bool _keepNew;
    private bool _keepNewLoaded;
    private bool _browseFailed;

    public SettingsPageViewModel(ApplicationInfo applicationInfo, UpdateViewModel updates,
        RazvojnaMapa.Desktop.ViewModels.Workspace.WorkspaceViewModel workspace)
    {
        _applicationInfo = applicationInfo ?? throw new ArgumentNullException(nameof(applicationInfo));
        Updates = updates ?? throw new ArgumentNullException(nameof(updates));
        Workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
        MasterData = new MasterDataSettingsViewModel(workspace);
    }

    /// <summary>
    /// Settings changes take effect when chosen, so there is nothing to hand
    /// back and leaving never needs to wait.
    /// </summary>
    public Task<bool> PrepareLeaveAsync(IDecisionHost decisions) => Task.FromResult(true);

    /// <summary>
    /// Returns to the topic start.
    /// </summary>
    public void ShowOverview() => RequestSection(SettingsSection.Top);

    public UpdateViewModel Updates { get; }

    public RazvojnaMapa.Desktop.ViewModels.Workspace.WorkspaceViewModel Workspace { get; }

    public MasterDataSettingsViewModel MasterData { get; }

    public OnlineAccessViewModel? Online { get; init; }

    public FaceDetectionViewModel? Faces { get; init; }

    public bool ShowFaces => Faces != null;

    public bool ShowOnline => Online != null;

    /// <summary>A request to show a particular settings topic.</summary>
    internal SettingsSection? PendingSection { get; set; }

    /// <summary>Fires when a particular settings topic should be shown.</summary>
    public event EventHandler? SectionRequested;

    /// <summary>
    /// PendingSection is set before the event fires so that handlers can read it.
    /// </summary>
    internal void RequestSection(SettingsSection section)
    {
        PendingSection = section;
        SectionRequested?.Invoke(this, EventArgs.Empty);
    }

    public string? WorkspaceFolder => Workspace.Store?.Folder;

    /// <summary>Raised after the keep-new setting has been saved.</summary>
    public Action? MaterialsChanged { get; init; }

    /// <summary>Whether a newly opened file stays in the materials list or leaves it as soon as it closes.</summary>
    public bool KeepNew
    {
        get
        {
            // The stored value is loaded lazily on the first read. Until then the getter returns
            // false, and the load raises PropertyChanged if the stored value differs.
            if (!_keepNewLoaded)
            {
                _keepNewLoaded = true;
                _ = LoadKeepNewAsync();
            }
            return _keepNew;
        }
        set
        {
            // Skipping unchanged values avoids a redundant save. The loaded value bypasses this
            // setter, so loading never triggers a save.
            if (value == _keepNew)
                return;
            _keepNew = value;
            OnPropertyChanged();
            _ = SaveKeepNewAsync(value);
        }
    }

    private async Task LoadKeepNewAsync()
    {
        var store = Workspace.Store;
        // Without a store the default stays. The load is not retried, because _keepNewLoaded is
        // already set.
        if (store == null)
            return;
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so the property notification
            // is raised there.
            var stored = await store.Materials.GetKeepNewAsync().ConfigureAwait(true);
            if (stored == _keepNew)
                return;
            _keepNew = stored;
            OnPropertyChanged(nameof(KeepNew));
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or SqliteException)
        {
            // The default stays in place; the next change of the setting stores its own value.
        }
    }

    private async Task SaveKeepNewAsync(bool value)
    {
        var store = Workspace.Store;
        // Without a store the value lives only in memory and MaterialsChanged is not raised.
        if (store == null)
            return;
        try
        {
            await store.Materials.SetKeepNewAsync(value).ConfigureAwait(true);
            // This is raised only after a successful save.
            MaterialsChanged?.Invoke();
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.IO.IOException or SqliteException or DbUpdateException)
        {
            // The setting still holds; only its saving failed, and the next change will try again.
        }
    }

    public string Title => Text.SettingsTitle;

    public string Description => Text.SettingsDescription;

    public bool BrowseFailed => _browseFailed;

    public string BrowseError => Text.WsBrowseFailed;

    internal void SetBrowseFailed(bool value)
    {
        // There is no equality check, so every call raises the notification.
        _browseFailed = value;
        OnPropertyChanged(nameof(BrowseFailed));
    }

    /// <summary>
    /// The format receives a fixed name as its single argument.
    /// </summary>
    public string AboutText => string.Format(Text.Culture, Text.AboutTextFormat, "Wellevel");

    public string Version => _applicationInfo.Version;

    public string Channel => _applicationInfo.ChannelDisplay;
}

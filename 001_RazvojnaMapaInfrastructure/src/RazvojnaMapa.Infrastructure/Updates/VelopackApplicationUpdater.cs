/*
 * Builds an UpdateEnvironment from the Velopack locator and the configured source, and creates a
 * LatestOnlyUpdateManager only for a non-portable Velopack install with a usable source. Callers
 * then check, download and apply in that order. CheckForUpdateAsync returns a
 * VelopackAvailableUpdate carrying Velopack's UpdateInfo, and DownloadUpdateAsync accepts only
 * that type. ApplyPendingUpdateOnExit hands the downloaded release to Velopack to apply and
 * restart. Failures during check and download are rethrown through Translate as UpdateException.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Versioning;
using Velopack;
using Velopack.Exceptions;
using Velopack.Locators;
using Velopack.Sources;

namespace RazvojnaMapa.Infrastructure.Updates;

/// <summary>
/// Application-owned wrapper around Velopack. Velopack provider types stay internal;
/// callers see only the application-layer contract and its error kinds.
/// </summary>
public sealed class VelopackApplicationUpdater : IApplicationUpdater
{
    /// <summary>
    /// Free space is required for three times the full package size.
    /// </summary>
    const int RequiredFreeSpaceFactor = 3;

    /// <summary>
    /// Null whenever availability is not Supported, and RequireManager turns that into a
    /// NotSupported error.
    /// </summary>
    readonly UpdateManager? _manager;
    readonly IVelopackLocator? _locator;
    /// <summary>
    /// Set only for a local directory source, so that its existence can be checked before each
    /// update check.
    /// </summary>
    readonly string? _localSourceDirectory;
    public UpdateEnvironment Environment { get; }

    public VelopackApplicationUpdater(
        UpdateSource updateSource,
        AppVersion assemblyVersion,
        IVelopackLocator? locator = null)
    {
        ArgumentNullException.ThrowIfNull(updateSource);
        ArgumentNullException.ThrowIfNull(assemblyVersion);

        // When no locator is injected, the process-wide Velopack locator is used; with neither,
        // the app counts as not installed.
        locator ??= VelopackLocator.IsCurrentSet ? VelopackLocator.Current : null;
        _locator = locator;
        var installed = locator?.CurrentlyInstalledVersion;
        // A portable copy, or a run with no installed version, is treated as not installed even
        // when a source is configured.
        var installedByVelopack = installed is not null && locator?.IsPortable == false;

        var availability = !installedByVelopack
            ? UpdateAvailability.NotInstalled
            : updateSource.Kind switch
            {
                UpdateSourceKind.NotConfigured => UpdateAvailability.SourceNotConfigured,
                UpdateSourceKind.Invalid => UpdateAvailability.SourceInvalid,
                _ => UpdateAvailability.Supported,
            };

        // The installed Velopack version is preferred; if it does not parse as AppVersion, the
        // assembly version is reported instead.
        var version = installedByVelopack
            && AppVersion.TryParse(installed!.ToString(), out var installedVersion)
                ? installedVersion!
                : assemblyVersion;

        Environment = new UpdateEnvironment(
            availability,
            version,
            installedByVelopack ? locator!.Channel : null,
            installedByVelopack ? locator!.RootAppDir : null);

        if (availability != UpdateAvailability.Supported)
        {
            return;
        }

        var options = new UpdateOptions
        {
            AllowVersionDowngrade = false,
            ExplicitChannel = null,
        };

        // Https gets a web source behind the query-stripping downloader, and any other kind that
        // reaches this point is read as a directory path.
        _manager = updateSource.Kind switch
        {
            UpdateSourceKind.Https => new LatestOnlyUpdateManager(
                new SimpleWebSource(
                    updateSource.Location,
                    new MinimalDisclosureFileDownloader()),
                options,
                locator),
            _ => new LatestOnlyUpdateManager(
                new SimpleFileSource(new DirectoryInfo(updateSource.Location)),
                options,
                locator),
        };

        _localSourceDirectory = updateSource.Kind == UpdateSourceKind.LocalDirectory
            ? updateSource.Location
            : null;
    }

    public async Task<AvailableUpdate?> CheckForUpdateAsync(CancellationToken cancellationToken)
    {
        var manager = RequireManager();

        // A missing local folder is reported as an invalid feed before Velopack is called.
        if (_localSourceDirectory is not null && !Directory.Exists(_localSourceDirectory))
        {
            throw new UpdateException(
                UpdateErrorKind.InvalidFeed,
                $"The local update directory '{_localSourceDirectory}' is not available.");
        }

        try
        {
            // WaitAsync lets the caller stop waiting when cancellation is requested, but the check
            // itself is given no token.
            var info = await manager.CheckForUpdatesAsync()
                .WaitAsync(cancellationToken).ConfigureAwait(false);

            // No update and a downgrade both yield null, so callers are never offered an older
            // release.
            if (info is null || info.IsDowngrade)
            {
                return null;
            }

            // Velopack's version must also parse as AppVersion; otherwise the feed is treated as
            // invalid, and that UpdateException passes Translate unchanged.
            if (!AppVersion.TryParse(
                    info.TargetFullRelease.Version.ToString(),
                    out var version))
            {
                throw new UpdateException(
                    UpdateErrorKind.InvalidFeed,
                    "The release feed contains an invalid version.");
            }

            return new VelopackAvailableUpdate(version!, info);
        }
        catch (Exception exception)
            when (Translate(exception) is { } translated)
        {
            // When Translate returns null the filter is false, so those exceptions propagate with
            // their original stack.
            throw translated;
        }
    }

    public async Task DownloadUpdateAsync(
        AvailableUpdate update,
        IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(progress);
        var manager = RequireManager();

        // Only results from CheckForUpdateAsync carry the UpdateInfo that Velopack needs for the
        // download.
        if (update is not VelopackAvailableUpdate velopackUpdate)
        {
            throw new ArgumentException(
                "The update was not produced by this updater.",
                nameof(update));
        }

        // Space is checked against the full package size even when a delta is offered, and before
        // any bytes are downloaded.
        EnsureEnoughDiskSpace(velopackUpdate.Info.TargetFullRelease.Size);

        try
        {
            await manager.DownloadUpdatesAsync(
                    velopackUpdate.Info,
                    progress.Report,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (Translate(exception) is { } translated)
        {
            throw translated;
        }
    }

    public AppVersion? GetPendingUpdateVersion()
    {
        // Unlike the other members, this returns null instead of throwing when updates are
        // unsupported or the pending version does not parse.
        var pending = _manager?.UpdatePendingRestart;

        return pending is not null
            && AppVersion.TryParse(pending.Version.ToString(), out var version)
                ? version
                : null;
    }

    public void ApplyPendingUpdateOnExit()
    {
        var manager = RequireManager();
        // Only a release that Velopack has already downloaded can be applied; without one the call
        // fails instead of restarting.
        var pending = manager.UpdatePendingRestart;

        if (pending is null)
        {
            throw new UpdateException(
                UpdateErrorKind.InvalidPackage,
                "No downloaded update is waiting to be applied.");
        }

        // Waits for this process to exit, then applies the update without suppressing its UI and
        // restarts the app.
        manager.WaitExitThenApplyUpdates(pending, silent: false, restart: true);
    }

    UpdateManager RequireManager() =>
        _manager ?? throw new UpdateException(
            UpdateErrorKind.NotSupported,
            "Updates are not supported in this installation.");

    void EnsureEnoughDiskSpace(long packageSize)
    {
        // Environment here is this class's UpdateEnvironment property; the locator's packages
        // folder comes first, then the installation directory.
        var packages = _locator?.PackagesDir ?? Environment.InstallationDirectory;

        // With no folder, or a zero or negative size, the check is skipped instead of failing.
        if (string.IsNullOrEmpty(packages) || packageSize <= 0)
        {
            return;
        }

        // Resolving to a full path first means a relative folder still yields its drive root; with
        // no root, nothing is checked.
        var root = Path.GetPathRoot(Path.GetFullPath(packages));

        if (string.IsNullOrEmpty(root))
        {
            return;
        }

        var available = new DriveInfo(root).AvailableFreeSpace;
        var required = packageSize * RequiredFreeSpaceFactor;

        // For example, a 200,000,000-byte package needs 600,000,000 bytes, so 500,000,000
        // available throws InsufficientDiskSpace.
        if (available < required)
        {
            throw new UpdateException(
                UpdateErrorKind.InsufficientDiskSpace,
                $"At least {required} bytes of free space are required, {available} available.");
        }
    }

    /// <summary>
    /// Velopack translation happens only here and the original exception is preserved.
    /// Cancellation and exceptions that are already translated pass through unchanged.
    /// </summary>
    static UpdateException? Translate(Exception exception)
    {
        if (exception is UpdateException)
        {
            return null;
        }

        if (exception is OperationCanceledException)
        {
            return null;
        }

        // Known Velopack exceptions map to fixed error kinds, keeping the message and the original
        // as the inner exception.
        if (exception is ChecksumFailedException)
        {
            return new UpdateException(
                UpdateErrorKind.InvalidPackage,
                exception.Message,
                exception);
        }

        if (exception is AcquireLockFailedException)
        {
            return new UpdateException(
                UpdateErrorKind.UpdateInProgress,
                exception.Message,
                exception);
        }

        if (exception is NotInstalledException)
        {
            return new UpdateException(
                UpdateErrorKind.NotSupported,
                exception.Message,
                exception);
        }

        // Any other exception is classified by UpdateErrorClassifier and also wraps the original.
        return new UpdateException(
            UpdateErrorClassifier.Classify(exception),
            exception.Message,
            exception);
    }

    /// <summary>
    /// A private subtype lets DownloadUpdateAsync recognise its own results and reach the Velopack
    /// UpdateInfo behind them.
    /// </summary>
    sealed record VelopackAvailableUpdate(
        AppVersion Version,
        UpdateInfo Info) : AvailableUpdate(Version);
}

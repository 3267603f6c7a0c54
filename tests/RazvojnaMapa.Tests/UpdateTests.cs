/*
 * Runs UpdateCoordinator over the real Velopack-backed updater against a local folder feed. The
 * tests cover a check, a download with progress that ends in restart preparation, a cancelled then
 * retried download, two broken feeds and a run that is not installed. Each test instance gets its
 * own temporary root holding the feed folder and an installed-app layout whose packages folder
 * receives downloads, and Dispose deletes it. FakeShutdown records the calls in order, so tests
 * can assert preparation before shutdown. UpdateViewTests reuses PublishVersion2 and
 * InstalledCopy.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using RazvojnaMapa.Application.Updates;
using RazvojnaMapa.Application.Versioning;
using RazvojnaMapa.Infrastructure.Updates;
using Velopack.Locators;

namespace RazvojnaMapa.Tests;

public sealed class UpdateTests : IDisposable
{
    /// <summary>
    /// The id and channel must agree between the installed copy and the feed, since both the
    /// package name and releases.stable.json are built from them.
    /// </summary>
    private const string AppId = "RazvojnaMapa";
    private const string Channel = "stable";

    private readonly string _root = Directory.CreateTempSubdirectory("razvojnamapa-tests-").FullName;
    /// <summary>
    /// One recorder per test instance, shared by every coordinator the test creates.
    /// </summary>
    private readonly FakeShutdown _shutdown = new();

    internal string Feed => Path.Combine(_root, "feed");

    private string Packages => Path.Combine(_root, "app", "packages");

    // Velopack's own stand-in for an installed copy of version 1.0.0 on the "stable" channel.
    internal TestVelopackLocator InstalledCopy()
    {
        var app = Directory.CreateDirectory(Path.Combine(_root, "app")).FullName;
        Directory.CreateDirectory(Packages);
        var updateExe = Path.Combine(app, "Update");
        // The Update executable is a shell script that exits with 0; outside Windows it also gets
        // the user execute bit so the file is runnable.
        File.WriteAllText(updateExe, "#!/bin/sh\nexit 0\n");
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(updateExe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // The locator presents version 1.0.0 on the stable channel, with the packages folder as
        // the place downloads land.
        return new TestVelopackLocator(AppId, "1.0.0", Packages, Path.Combine(app, "current"), app, updateExe, Channel);
    }

    /// <summary>
    /// The updater is told it runs 1.0.0, matching the locator; a null locator makes it report the
    /// run as not installed, as the last test shows.
    /// </summary>
    private UpdateCoordinator NewCoordinator(string source, IVelopackLocator? locator) => new(
        new VelopackApplicationUpdater(UpdateSource.Parse(source), new AppVersion(1, 0, 0), locator),
        _shutdown);

    // A feed folder as Velopack publishes it: releases.<channel>.json listing a full package of 2.0.0.
    internal void PublishVersion2()
    {
        Directory.CreateDirectory(Feed);
        // The name follows id-version-channel-full.nupkg, the same name the install test later
        // expects in the packages folder.
        var fileName = $"{AppId}-2.0.0-{Channel}-full.nupkg";
        var package = Path.Combine(Feed, fileName);
        // The inner using blocks close each entry and the outer one closes the archive before the
        // bytes are read, so the hashes and size cover the finished file.
        using (var zip = ZipFile.Open(package, ZipArchiveMode.Create))
        {
            using (var writer = new StreamWriter(zip.CreateEntry($"{AppId}.nuspec").Open()))
            {
                writer.Write($"""
                    <?xml version="1.0" encoding="utf-8"?>
                    <package xmlns="http://schemas.microsoft.com/packaging/2010/07/nuspec.xsd">
                      <metadata>
                        <id>{AppId}</id>
                        <version>2.0.0</version>
                      </metadata>
                    </package>
                    """);
            }

            using (var writer = new StreamWriter(zip.CreateEntry("lib/app/RazvojnaMapa.Desktop.txt").Open()))
            {
                writer.Write("2.0.0");
            }
        }

        var bytes = File.ReadAllBytes(package);
        // The asset describes the package by id, version, type, file name, both hashes and exact
        // byte length, and is written as the single item of an Assets array.
        var asset = new Dictionary<string, object>
        {
            ["PackageId"] = AppId,
            ["Version"] = "2.0.0",
            ["Type"] = "Full",
            ["FileName"] = fileName,
            ["SHA1"] = Convert.ToHexString(SHA1.HashData(bytes)),
            ["SHA256"] = Convert.ToHexString(SHA256.HashData(bytes)),
            ["Size"] = bytes.LongLength,
        };
        File.WriteAllText(
            Path.Combine(Feed, $"releases.{Channel}.json"),
            JsonSerializer.Serialize(new { Assets = new[] { asset } }));
    }

    [Fact]
    public async Task CheckReportsNewerVersionInLocalFeed()
    {
        PublishVersion2();
        using var coordinator = NewCoordinator(Feed, InstalledCopy());
        // Before any check the coordinator is Idle.
        Assert.Equal(UpdateStatus.Idle, coordinator.State.Status);

        Assert.True(await coordinator.CheckForUpdateAsync());

        Assert.Equal(UpdateStatus.UpdateAvailable, coordinator.State.Status);
        Assert.Equal(new AppVersion(2, 0, 0), coordinator.State.AvailableVersion);
    }

    [Fact]
    public async Task InstallDownloadsWithProgressThenPreparesRestart()
    {
        PublishVersion2();
        using var coordinator = NewCoordinator(Feed, InstalledCopy());
        await coordinator.CheckForUpdateAsync();
        var states = new List<UpdateState>();
        // Subscribing after the check records only the states the install produces.
        coordinator.StateChanged += (_, state) => states.Add(state);

        Assert.True(await coordinator.InstallUpdateAsync());

        // At least one Downloading state must carry progress above zero; once the Downloading
        // states end, exactly ReadyToInstall then PreparingRestart must follow.
        Assert.Contains(states, s => s is { Status: UpdateStatus.Downloading, DownloadProgress: > 0 });
        Assert.Equal(
            [UpdateStatus.ReadyToInstall, UpdateStatus.PreparingRestart],
            states.SkipWhile(s => s.Status == UpdateStatus.Downloading).Select(s => s.Status));
        // The shutdown was asked to prepare, then to shut down, and never to resume.
        Assert.Equal(["prepare", "shutdown"], _shutdown.Calls);
        Assert.True(File.Exists(Path.Combine(Packages, $"{AppId}-2.0.0-{Channel}-full.nupkg")));
    }

    [Fact]
    public async Task CancelDuringDownloadThenRetryInstalls()
    {
        PublishVersion2();
        using var coordinator = NewCoordinator(Feed, InstalledCopy());
        await coordinator.CheckForUpdateAsync();
        var cancelled = false;
        // The handler cancels once, at the first Downloading state; the flag keeps it from
        // cancelling the retry, during which it is still subscribed.
        coordinator.StateChanged += (_, state) =>
        {
            if (state.Status == UpdateStatus.Downloading && !cancelled)
            {
                cancelled = true;
                coordinator.CancelCurrentOperation();
            }
        };

        await coordinator.InstallUpdateAsync();

        Assert.True(cancelled);
        // After the cancel the coordinator sits at ReadyToInstall and has made no shutdown call.
        Assert.Equal(UpdateStatus.ReadyToInstall, coordinator.State.Status);
        Assert.Empty(_shutdown.Calls);

        Assert.True(await coordinator.InstallUpdateAsync());

        Assert.Equal(UpdateStatus.PreparingRestart, coordinator.State.Status);
        Assert.Equal(["prepare", "shutdown"], _shutdown.Calls);
    }

    [Fact]
    public async Task MissingFeedFolderAndBrokenReleasesFileAreInvalidFeeds()
    {
        using (var coordinator = NewCoordinator(Path.Combine(_root, "missing"), InstalledCopy()))
        {
            await coordinator.CheckForUpdateAsync();

            // Record equality compares every field, so the state must be exactly a failed check of
            // kind InvalidFeed.
            Assert.Equal(
                new UpdateState(UpdateStatus.Failed, ErrorKind: UpdateErrorKind.InvalidFeed, FailedOperation: UpdateOperation.Check),
                coordinator.State);
        }

        PublishVersion2();
        // A truncated releases file replaces the valid one, so the feed folder exists but cannot
        // be parsed.
        File.WriteAllText(Path.Combine(Feed, $"releases.{Channel}.json"), "{\"Assets\": [{\"Version\": ");
        using (var coordinator = NewCoordinator(Feed, InstalledCopy()))
        {
            await coordinator.CheckForUpdateAsync();

            Assert.Equal(
                new UpdateState(UpdateStatus.Failed, ErrorKind: UpdateErrorKind.InvalidFeed, FailedOperation: UpdateOperation.Check),
                coordinator.State);
        }
    }

    [Fact]
    public async Task RunNotInstalledByVelopackReportsNotInstalled()
    {
        PublishVersion2();
        using var coordinator = NewCoordinator(Feed, locator: null);

        // Without a locator the environment reports NotInstalled while still carrying the version
        // given to the updater; a check returns false and leaves the state at NotSupported.
        Assert.Equal(UpdateAvailability.NotInstalled, coordinator.Environment.Availability);
        Assert.Equal(new AppVersion(1, 0, 0), coordinator.Environment.CurrentVersion);
        Assert.Equal(UpdateStatus.NotSupported, coordinator.State.Status);
        Assert.False(await coordinator.CheckForUpdateAsync());
        Assert.Equal(UpdateStatus.NotSupported, coordinator.State.Status);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    // Stands for the Desktop's shutdown: records what the coordinator asked of it.
    internal sealed class FakeShutdown : IApplicationShutdown
    {
        /// <summary>
        /// The order of entries is the order of the calls.
        /// </summary>
        public List<string> Calls { get; } = [];

        public Task PrepareForShutdownAsync(CancellationToken cancellationToken)
        {
            Calls.Add("prepare");
            return Task.CompletedTask;
        }

        public void ResumeAfterFailedShutdown() => Calls.Add("resume");

        public void RequestShutdown() => Calls.Add("shutdown");
    }
}

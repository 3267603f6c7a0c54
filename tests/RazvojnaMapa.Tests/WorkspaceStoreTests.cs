/*
 * Tests WorkspaceStore against a real database in a temporary folder, with no manager involved.
 * The constructor takes the lock, creates the database, inserts the workspace row and only then
 * builds the store on the lease. Each test then drives one area through the public async methods:
 * master data, children and their portfolios, list import, materials, tags, seen flags and
 * portfolio media. A fixed clock keeps every written timestamp at Now. Dispose releases the store
 * before deleting the folder.
 */
using RazvojnaMapa.Application.Children;
using RazvojnaMapa.Application.Documentation;
using RazvojnaMapa.Application.Portfolios;
using RazvojnaMapa.Application.Workspaces;
using RazvojnaMapa.Infrastructure.Workspaces;

namespace RazvojnaMapa.Tests;

public sealed class WorkspaceStoreTests : IDisposable
{
    /// <summary>
    /// Every time the store reads comes from this instant through FixedTime.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2025, 10, 15, 9, 0, 0, TimeSpan.Zero);
    private static readonly PedagogicalYearDetails Year = new("2025/2026", new(2025, 9, 1), new(2026, 8, 31));
    private readonly string _folder = Directory.CreateTempSubdirectory("razvojnamapa-store-").FullName;
    private readonly WorkspaceStore _store;

    // As WorkspaceManager.Create joins them: the lock, the database, the workspace row, then the store.
    public WorkspaceStoreTests()
    {
        var time = new FixedTime(Now);
        // The null-forgiving operator relies on a fresh, empty temporary folder always being
        // lockable; the lease is then handed to the store.
        var lease = WorkspaceLock.TryAcquire(_folder)!;
        var database = WorkspaceLayout.DatabaseFile(_folder);
        // retryMigration is off, and the Created assertion proves no database existed in the
        // folder before.
        var opened = WorkspaceDatabase.Open(database, WorkspaceLayout.BackupDirectory(_folder), time, retryMigration: false);
        Assert.Equal(DatabaseOpenState.Created, opened.State);
        using (var context = new WorkspaceDbContext(WorkspaceDbContext.CreateOptions(database)))
        {
            // The tests later read and overwrite the master data kept in this single row.
            context.Workspace.Add(new WorkspaceRow
            {
                WorkspaceId = Guid.NewGuid(), KindergartenName = "Dječji vrtić Sunce", GroupName = "Leptirići",
                YearLabel = Year.Label, YearStart = Year.Start, YearEnd = Year.End, CreatedUtc = Now, UpdatedUtc = Now
            });
            context.SaveChanges();
        }
        _store = new WorkspaceStore(_folder, time, lease);
    }

    /// <summary>
    /// The store is disposed first so its database and lease are released before the folder is
    /// removed.
    /// </summary>
    public void Dispose()
    {
        _store.Dispose();
        Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task MasterDataIsSavedAndInvalidGroupNameIsRefused()
    {
        await _store.SaveKindergartenAsync(new KindergartenDetails("Dječji vrtić Sunce", City: "Zagreb"));
        await _store.SaveGroupAsync("Bubamare", new GroupTypeDetails(EducationalGroupKind.Custom, "Mješovita"));
        var year = new PedagogicalYearDetails("2025./2026.", new(2025, 9, 1), new(2026, 7, 31));
        await _store.SaveYearAsync(year);
        var educator = await _store.AddEducatorAsync("Maja", "Kovač", "odgojiteljica");

        var master = await _store.GetMasterDataAsync();
        Assert.Equal("Zagreb", master.Kindergarten.City);
        Assert.Equal("Bubamare", master.GroupName);
        Assert.Equal(new GroupTypeDetails(EducationalGroupKind.Custom, "Mješovita"), master.GroupType);
        Assert.Equal(year, master.Year);
        Assert.Equal(educator, Assert.Single(master.Educators));

        await _store.DeleteEducatorAsync(educator.Id);
        Assert.Empty((await _store.GetMasterDataAsync()).Educators);

        // A single space counts as missing: the exception's result maps the GroupName key to
        // Required.
        var refused = await Assert.ThrowsAsync<MasterDataValidationException>(() => _store.SaveGroupNameAsync(" "));
        Assert.Equal(ValidationProblem.Required, refused.Result[nameof(WorkspaceSetup.GroupName)]);
    }

    [Fact]
    public async Task ChildrenAreSavedEditedAndDeletedWithOrWithoutTheirPortfolios()
    {
        var ana = await SaveChildAsync("Ana", "Horvat", new GuardianContactDetails("Marija Horvat", "marija@example.com"));
        var luka = await SaveChildAsync("Luka", "Babić");
        // The list comes back ordered by last name, Babić before Horvat, although Ana was saved
        // first.
        Assert.Equal(new[] { "Babić", "Horvat" }, (await _store.GetChildrenAsync()).Select(child => child.LastName));

        // The with expression keeps Ana's id, so this edits her record, and the empty list clears
        // her guardians.
        var edited = await _store.SaveChildAsync(ana with { FirstName = "Anamarija", Guardians = [] });
        Assert.Equal("Anamarija", edited.FirstName);
        Assert.Empty(edited.Guardians);

        var kept = await SavePortfolioAsync(ana.Id);
        var deleted = await SavePortfolioAsync(luka.Id);
        // Only Ana's portfolio counts for her; Luka's belongs to him.
        Assert.Equal(1, await _store.GetChildPortfolioCountAsync(ana.Id));

        // Without portfolio deletion Ana's portfolio survives with its ChildId cleared; with it,
        // Luka's is removed, leaving one detached portfolio.
        Assert.True(await _store.DeleteChildAsync(ana.Id, deletePortfolios: false));
        Assert.True(await _store.DeleteChildAsync(luka.Id, deletePortfolios: true));
        Assert.Empty(await _store.GetChildrenAsync());
        Assert.Null(Assert.Single(await _store.GetPortfoliosAsync()).ChildId);
        Assert.Null((await _store.GetPortfolioAsync(kept.Id))!.Subject.ChildId);
        Assert.Null(await _store.GetPortfolioAsync(deleted.Id));
    }

    [Fact]
    public async Task ImportedListWithADuplicateIsRefusedUntilTheDuplicateIsAllowed()
    {
        await _store.SaveChildAsync(new ChildDetails(Guid.Empty, "Ana", "Horvat", new(2021, 3, 4), null, null, []));
        // The header flag skips the first line; Ana Horvat born 04.03.2021 matches the child saved
        // just above.
        var lines = ChildImport.Parse("Ime;Prezime;Datum rođenja\nAna;Horvat;04.03.2021\nLuka;Babić;12.05.2021",
            ChildImportFormat.FirstLastBirth, ChildImportDelimiter.Semicolon, header: true);
        List<ChildImportEntry> entries = [.. lines.Select(line => new ChildImportEntry(line.First, line.Last,
            ChildImport.TryDate(line.Birth, out var birth) ? birth : null, AllowDuplicate: false))];

        // The whole list is refused with zero imported, so Luka is not added either.
        Assert.Equal((ChildImportOutcome.DuplicatesChanged, 0), await _store.ImportChildrenAsync(Year.Start, entries));
        Assert.Single(await _store.GetChildrenAsync());

        // Entries are records, so with replaces the first entry with a copy that allows the
        // duplicate.
        entries[0] = entries[0] with { AllowDuplicate = true };
        // Both lines now import, giving three children with the one saved earlier.
        Assert.Equal((ChildImportOutcome.Imported, 2), await _store.ImportChildrenAsync(Year.Start, entries));
        Assert.Equal(3, (await _store.GetChildrenAsync()).Count);
    }

    [Fact]
    public async Task MaterialsAreAddedFoundDatedExportedAndDeleted()
    {
        var child = await SaveChildAsync("Ana", "Horvat");
        var photos = await _store.AddFilesAsync([Photo("kula.jpg", 1), Photo("vrt.jpg", 2)]);
        var note = await _store.AddNoteAsync("Gradili smo kulu od kocaka");
        var tag = await _store.CreateTagAsync("Igra");
        // Arguments are material ids, tag ids and child ids; only the first photo gets the tag and
        // the child.
        await _store.AddTagsAsync([photos[0]], [tag.Id], [child.Id]);

        // An empty query matches all three materials, photos and note alike.
        Assert.Equal(3, (await _store.QueryAsync(new MaterialQuery())).Items.Count);
        Assert.Equal(photos[0], Assert.Single((await _store.QueryAsync(new MaterialQuery { Children = [child.Id] })).Items).Id);
        Assert.Equal(photos[0], Assert.Single((await _store.QueryAsync(new MaterialQuery { Tags = [tag.Id] })).Items).Id);
        Assert.Equal(note, Assert.Single((await _store.QueryAsync(new MaterialQuery { Search = "kulu" })).Items).Id);
        // The second photo is the only photo with neither tag nor child; the note is excluded by
        // kind.
        Assert.Equal(photos[1], Assert.Single((await _store.QueryAsync(new MaterialQuery { UntaggedOnly = true, Kinds = [MaterialKind.Photo] })).Items).Id);

        await _store.SetDateAsync([note], new DateOnly(2025, 9, 30));
        Assert.Equal(new DateOnly(2025, 9, 30), (await _store.GetAsync(note))!.Date);

        var copy = new MemoryStream();
        // Export writes into the stream the factory returns; keeping the MemoryStream allows
        // reading it afterwards.
        await _store.ExportAsync(photos[0], () => copy);
        // Content(1) is the bytes 0 to 63, so the export returns exactly what was captured.
        Assert.Equal(Content(1), copy.ToArray());

        await _store.DeleteAsync([photos[1]]);
        Assert.Null(await _store.GetAsync(photos[1]));
        // Deleting the second photo removed its stored file, leaving one file under Media.
        Assert.Single(Directory.GetFiles(Path.Combine(_folder, "Media")));
    }

    [Fact]
    public async Task TagsAreAddedTwiceRemovedRenamedAndDeleted()
    {
        var photo = Assert.Single(await _store.AddFilesAsync([Photo("kula.jpg", 1)]));
        var tag = await _store.CreateTagAsync("Igra");

        await _store.AddTagsAsync([photo], [tag.Id], []);
        // The repeat add leaves the tag's third value at 1.
        await _store.AddTagsAsync([photo], [tag.Id], []);
        Assert.Equal(new MaterialTag(tag.Id, "Igra", 1), Assert.Single(await _store.GetTagsAsync()));

        await _store.RemoveTagsAsync([photo], [tag.Id], []);
        Assert.Empty((await _store.GetAsync(photo))!.Tags);

        await _store.RenameTagAsync(tag.Id, "Slobodna igra");
        Assert.Equal("Slobodna igra", Assert.Single(await _store.GetTagsAsync()).Name);
        await _store.AddTagsAsync([photo], [tag.Id], []);
        // The tag is still on the photo when deleted, and the photo loses it too.
        await _store.DeleteTagAsync(tag.Id);
        Assert.Empty(await _store.GetTagsAsync());
        Assert.Empty((await _store.GetAsync(photo))!.Tags);
    }

    [Fact]
    public async Task MaterialsAreMarkedSeenOneByOneOrAllAtOnce()
    {
        var photos = await _store.AddFilesAsync([Photo("kula.jpg", 1), Photo("vrt.jpg", 2)]);
        await _store.AddNoteAsync("Bilješka");
        // Both values start at 3; after marking everything seen the second drops to 0, so it
        // counts unseen materials.
        Assert.Equal(new MaterialCounts(3, 3), await _store.GetCountsAsync());

        await _store.MarkSeenAsync([photos[0]]);
        Assert.Equal(2, (await _store.QueryAsync(new MaterialQuery { NewOnly = true })).Items.Count);

        // Null, unlike a list of ids, marks every material seen.
        await _store.MarkSeenAsync(null);
        Assert.Equal(new MaterialCounts(3, 0), await _store.GetCountsAsync());
    }

    [Fact]
    public async Task PortfoliosAreSavedListedReadAndDeleted()
    {
        var child = await SaveChildAsync("Ana", "Horvat");
        var document = await SavePortfolioAsync(child.Id);
        // A portfolio without a child shows in the full listing but not in the child's.
        await SavePortfolioAsync(null);

        var summary = Assert.Single(await _store.Portfolios.GetPortfoliosAsync(child.Id));
        Assert.Equal((document.Id, "Portfolio", "mraz.story"), (summary.Id, summary.Title, summary.TemplateId));
        Assert.Equal(2, (await _store.Portfolios.GetPortfoliosAsync()).Count);
        Assert.Equal(child.Id, (await _store.Portfolios.GetPortfolioAsync(document.Id))!.Subject.ChildId);

        await _store.Portfolios.DeletePortfolioAsync(document.Id);
        Assert.Null(await _store.Portfolios.GetPortfolioAsync(document.Id));
        Assert.Empty(await _store.Portfolios.GetPortfoliosAsync(child.Id));
    }

    [Fact]
    public async Task RetainedPortfolioMediaOutlivesTheCleanup()
    {
        var document = await SavePortfolioAsync(null);
        var file = Path.Combine(_folder, "slika.png");
        File.WriteAllBytes(file, Content(7));
        // The returned hash is the key the portfolio keeps and OpenMediaAsync later reads by.
        var hash = await _store.Portfolios.ImportDocumentMediaAsync(document.Id, file);

        // Passing the hash marks the media as retained by this portfolio.
        await _store.Portfolios.SavePortfolioAsync(document, [hash]);
        await _store.DeleteAsync([]);   // every deletion cleans the unused files

        // The media still opens after cleanup; await using disposes the stream at the end.
        await using var media = await _store.Portfolios.OpenMediaAsync(hash);
        Assert.NotNull(media);
    }

    /// <summary>
    /// Guid.Empty marks a new child; the returned details carry the id the store assigned, which
    /// tests reuse. Every child gets birth date 2021-03-04.
    /// </summary>
    private Task<ChildDetails> SaveChildAsync(string first, string last, params GuardianContactDetails[] guardians)
        => _store.SaveChildAsync(new ChildDetails(Guid.Empty, first, last, new(2021, 3, 4), Year.Start, null, guardians));

    private async Task<PortfolioDocument> SavePortfolioAsync(Guid? child)
    {
        var document = new PortfolioDocument
        {
            Title = "Portfolio", Created = Now, Modified = Now,
            Subject = new PortfolioSubject(child, "Ana Horvat"), Template = new TemplateReference("mraz.story", 1)
        };
        await _store.Portfolios.SavePortfolioAsync(document);
        return document;
    }

    /// <summary>
    /// Byte i is i times seed truncated to a byte: seed 2 gives 0, 2, ..., 126, and seed 7 wraps at
    /// index 40, since 280 becomes 24.
    /// </summary>
    private static byte[] Content(byte seed) => [.. Enumerable.Range(0, 64).Select(index => (byte)(index * seed))];

    /// <summary>
    /// The factory makes a new stream on each call, so the store can read the content more than
    /// once.
    /// </summary>
    private static CaptureFile Photo(string name, byte seed)
        => new(name, MaterialKind.Photo, () => new MemoryStream(Content(seed)));

    private sealed class FixedTime(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;
        /// <summary>
        /// With UTC as the local zone, any local-date conversion gives the same day as Now in UTC.
        /// </summary>
        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}

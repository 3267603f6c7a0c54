/*
 * Maps a kindergarten group's workspace onto one SQLite database through Entity Framework Core:
 * the workspace settings, educators, children with their guardian contacts, submitted materials
 * with their child links and tags, portraits, imported captures, face analyses and portfolios.
 * CreateOptions builds the options this context needs, pairing the connection string with a
 * SqliteConnectionConfigurator interceptor. OnModelCreating runs the three private Configure
 * helpers first and then the core tables; repeated Entity<T> calls for one type add up to a single
 * configuration. Deleting a child is blocked while guardian rows, material links or a portrait
 * still point to it, whereas portfolios and faces only lose their ChildId.
 */
namespace RazvojnaMapa.Infrastructure.Workspaces;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Data.Sqlite;

internal sealed class WorkspaceDbContext(DbContextOptions<WorkspaceDbContext> options) : DbContext(options)
{
    public DbSet<WorkspaceRow> Workspace => Set<WorkspaceRow>();
    public DbSet<EducatorRow> Educators => Set<EducatorRow>();
    public DbSet<ChildRow> Children => Set<ChildRow>();
    public DbSet<GuardianContactRow> GuardianContacts => Set<GuardianContactRow>();

    /// <summary>
    /// Each call creates a new interceptor instance, so every context built from these options
    /// carries its own SqliteConnectionConfigurator.
    /// </summary>
    public static DbContextOptions<WorkspaceDbContext> CreateOptions(string databaseFile) =>
        new DbContextOptionsBuilder<WorkspaceDbContext>()
            .UseSqlite(ConnectionString(databaseFile))
            .AddInterceptors(new SqliteConnectionConfigurator())
            .Options;

    /// <summary>
    /// With pooling off, a closed connection releases the database file instead of staying open in
    /// a pool, and ReadWriteCreate creates the file if it does not exist yet.
    /// </summary>
    public static string ConnectionString(string databaseFile) =>
        new SqliteConnectionStringBuilder
        {
            DataSource = databaseFile,
            Pooling = false,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The model is built once per context type, so a null builder fails here before any helper
        // runs.
        ArgumentNullException.ThrowIfNull(modelBuilder);
        // The helpers refer to ChildRow and MaterialRow before those are configured below; Entity
        // Framework merges these configurations, so this order does not change the resulting
        // model.
        ConfigureDocumentation(modelBuilder);
        ConfigureFaces(modelBuilder);
        ConfigurePortfolios(modelBuilder);
        modelBuilder.Entity<WorkspaceRow>(entity =>
        {
            // The check constraint holds the table to at most one row, and because the key is
            // never generated, the code that inserts it must set Id to 1 itself; inserting Id 2
            // fails in the database.
            entity.ToTable("Workspace", table => table.HasCheckConstraint("CK_Workspace_Singleton", "Id = 1"));
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Id).ValueGeneratedNever();
            entity.Property(row => row.KindergartenName).HasMaxLength(200).IsRequired();
            entity.Property(row => row.KindergartenShortName).HasMaxLength(200);
            entity.Property(row => row.GroupName).HasMaxLength(100).IsRequired();
            // The value is written as text through a string conversion rather than as its CLR
            // value.
            entity.Property(row => row.GroupTypeId).HasConversion<string>();
            entity.Property(row => row.GroupTypeLabel).HasMaxLength(100);
            entity.Property(row => row.YearLabel).HasMaxLength(50).IsRequired();
        });
        modelBuilder.Entity<EducatorRow>(entity =>
        {
            entity.ToTable("Educators");
            entity.HasKey(row => row.Id);
            entity.Property(row => row.FirstName).HasMaxLength(100).IsRequired();
            entity.Property(row => row.LastName).HasMaxLength(100).IsRequired();
            // The DisplayOrder index is not unique, so two educators may share a position.
            entity.HasIndex(row => row.DisplayOrder);
        });
        modelBuilder.Entity<ChildRow>(entity =>
        {
            entity.ToTable("Children");
            entity.HasKey(row => row.Id);
            entity.Property(row => row.FirstName).HasMaxLength(100).IsRequired();
            entity.Property(row => row.LastName).HasMaxLength(100).IsRequired();
            // Roditelji i skrbnici čine jedan redoslijedni popis: prvi upisani
            // roditelj/skrbnik prvi stiže na Obrazac M. Nema poljâ `Email1`, `Parent1Name`…
            entity.HasMany(row => row.Guardians).WithOne()
                .HasForeignKey(row => row.ChildId).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<GuardianContactRow>(entity =>
        {
            entity.ToTable("GuardianContacts");
            entity.HasKey(row => row.Id);
            entity.Property(row => row.DisplayName).HasMaxLength(150);
            entity.Property(row => row.Email).HasMaxLength(254);
            // Each child's guardians must have distinct ordinals; because updates are sent one row
            // at a time, swapping two ordinals in place can hit this index partway through.
            entity.HasIndex(row => new { row.ChildId, row.Ordinal }).IsUnique();
        });
    }

    public DbSet<SubmissionRow> Submissions => Set<SubmissionRow>();
    public DbSet<MaterialRow> Materials => Set<MaterialRow>();
    public DbSet<MaterialChildRow> MaterialChildren => Set<MaterialChildRow>();
    public DbSet<TagRow> Tags => Set<TagRow>();
    public DbSet<MaterialTagRow> MaterialTags => Set<MaterialTagRow>();
    public DbSet<PortraitRow> Portraits => Set<PortraitRow>();
    public DbSet<ImportedCaptureRow> ImportedCaptures => Set<ImportedCaptureRow>();

    private static void ConfigureDocumentation(ModelBuilder model)
    {
        model.Entity<ImportedCaptureRow>(entity =>
        {
            // The composite key lets a package from a given installation be recorded only once;
            // with no ToTable call, the table takes the default name from the ImportedCaptures
            // set.
            entity.HasKey(row => new { row.InstallationId, row.PackageId });
            entity.Property(row => row.Digest).HasMaxLength(64).IsRequired();
        });
        model.Entity<SubmissionRow>(entity =>
        {
            entity.ToTable("Submissions");
            entity.Property(row => row.Sender).HasMaxLength(200);
            entity.Property(row => row.Context).HasMaxLength(400);
            entity.HasIndex(row => row.Batch);
        });
        model.Entity<MaterialRow>(entity =>
        {
            entity.ToTable("Materials");
            entity.Property(row => row.FileName).HasMaxLength(255);
            entity.Property(row => row.Hash).HasMaxLength(64);
            // A submission cannot be deleted while any material still references it.
            entity.HasOne<SubmissionRow>().WithMany().HasForeignKey(row => row.SubmissionId)
                .OnDelete(DeleteBehavior.Restrict);
            // Deleting a material removes its child links and tag links along with it.
            entity.HasMany(row => row.Children).WithOne()
                .HasForeignKey(row => row.MaterialId).OnDelete(DeleteBehavior.Cascade);
            entity.HasMany(row => row.Tags).WithOne()
                .HasForeignKey(row => row.MaterialId).OnDelete(DeleteBehavior.Cascade);
            // Lets queries that order materials by Date and then CreatedAt use an index.
            entity.HasIndex(row => new { row.Date, row.CreatedAt });
            entity.HasIndex(row => row.NewSince);
            entity.HasIndex(row => row.Hash);
            entity.HasIndex(row => row.Kind);
            entity.HasIndex(row => row.SubmissionId);
        });
        model.Entity<MaterialChildRow>(entity =>
        {
            entity.ToTable("MaterialChildren");
            // A child is linked to a given material at most once; the key starts with MaterialId,
            // so the separate ChildId index serves lookups starting from the child.
            entity.HasKey(row => new { row.MaterialId, row.ChildId });
            entity.HasIndex(row => row.ChildId);
            entity.HasOne<ChildRow>().WithMany().HasForeignKey(row => row.ChildId)
                .OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<TagRow>(entity =>
        {
            entity.ToTable("Tags");
            entity.Property(row => row.Name).HasMaxLength(60).IsRequired();
            entity.Property(row => row.NameKey).HasMaxLength(120).IsRequired();
            // Uniqueness rests on NameKey, not on Name, so two tags whose names differ but share a
            // key cannot coexist.
            entity.HasIndex(row => row.NameKey).IsUnique();
        });
        model.Entity<MaterialTagRow>(entity =>
        {
            entity.ToTable("MaterialTags");
            entity.HasKey(row => new { row.MaterialId, row.TagId });
            entity.HasIndex(row => row.TagId);
            // Deleting a tag removes only its links; the materials stay.
            entity.HasOne<TagRow>().WithMany().HasForeignKey(row => row.TagId)
                .OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<PortraitRow>(entity =>
        {
            // Slika po djetetu, ne polje djeteta: djeca koja nisu zaštićena ne nose
            // bajtove u redak, pa su u listama besplatna.
            entity.HasKey(row => row.ChildId);
            // ChildId is both the key and the foreign key, so a child has at most one portrait,
            // and the portrait must be deleted before the child can be.
            entity.HasOne<ChildRow>().WithOne().HasForeignKey<PortraitRow>(row => row.ChildId)
                .OnDelete(DeleteBehavior.Restrict);
        });
    }

    public DbSet<PortfolioRow> Portfolios => Set<PortfolioRow>();
    public DbSet<PortfolioMediaRow> PortfolioMedia => Set<PortfolioMediaRow>();

    private static void ConfigurePortfolios(ModelBuilder model)
    {
        model.Entity<PortfolioRow>(entity =>
        {
            entity.ToTable("Portfolios");
            entity.HasKey(row => row.Id);
            entity.Property(row => row.Title).HasMaxLength(200).IsRequired();
            entity.Property(row => row.TemplateId).HasMaxLength(100);
            entity.Property(row => row.Content).IsRequired();
            entity.HasIndex(row => row.ChildId);
            // Deleting a child keeps its portfolios but sets their ChildId to null.
            entity.HasOne<ChildRow>().WithMany().HasForeignKey(row => row.ChildId)
                .OnDelete(DeleteBehavior.SetNull);
            entity.HasMany(row => row.Media).WithOne()
                .HasForeignKey(row => row.PortfolioId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<PortfolioMediaRow>(entity =>
        {
            entity.ToTable("PortfolioMedia");
            // The same media hash can appear once per portfolio, and the Hash index finds it
            // across portfolios.
            entity.HasKey(row => new { row.PortfolioId, row.Hash });
            entity.Property(row => row.Hash).HasMaxLength(64);
            entity.HasIndex(row => row.Hash);
        });
    }

    public DbSet<FaceAnalysisRow> FaceAnalyses => Set<FaceAnalysisRow>();
    public DbSet<FaceRow> Faces => Set<FaceRow>();

    private static void ConfigureFaces(ModelBuilder model)
    {
        model.Entity<FaceAnalysisRow>(entity =>
        {
            entity.ToTable("FaceAnalyses");
            // Nalaz je najviše jedan po dokazu.
            entity.HasKey(row => row.MaterialId);
            entity.Property(row => row.SourceHash).HasMaxLength(64).IsRequired();
            entity.Property(row => row.Revision).HasMaxLength(100).IsRequired();
            // The analysis shares the material's key and is removed with it; through the
            // relationship below, its faces go too.
            entity.HasOne<MaterialRow>().WithOne().HasForeignKey<FaceAnalysisRow>(row => row.MaterialId)
                .OnDelete(DeleteBehavior.Cascade);
            // Faces point to the analysis by MaterialId, which is the analysis key, so deleting an
            // analysis deletes all its faces.
            entity.HasMany(row => row.Faces).WithOne()
                .HasForeignKey(row => row.MaterialId).OnDelete(DeleteBehavior.Cascade);
            entity.HasIndex(row => row.State);
            entity.HasIndex(row => new { row.Composition, row.CompositionOverride });
        });
        model.Entity<FaceRow>(entity =>
        {
            entity.ToTable("Faces");
            entity.HasKey(row => row.Id);
            // Ordinals are unique within one material's faces.
            entity.HasIndex(row => new { row.MaterialId, row.Ordinal }).IsUnique();
            entity.HasIndex(row => row.ChildId);
            // Deleting a child keeps the detected faces and only clears their ChildId.
            entity.HasOne<ChildRow>().WithMany().HasForeignKey(row => row.ChildId)
                .OnDelete(DeleteBehavior.SetNull);
        });
    }
}

using Microsoft.EntityFrameworkCore;
using PelveNor.Core.Models;

namespace PelveNor.Core.Data;

/// <summary>
/// EF Core model for the library's SQLite store. Join tables use composite keys, so a given
/// asset-tag or collection-asset pair can exist only once.
/// </summary>
public class AppDbContext : DbContext
{
    public DbSet<Asset> Assets => Set<Asset>();
    public DbSet<Tag> Tags => Set<Tag>();
    public DbSet<AssetTag> AssetTags => Set<AssetTag>();
    public DbSet<Collection> Collections => Set<Collection>();
    public DbSet<CollectionAsset> CollectionAssets => Set<CollectionAsset>();
    public DbSet<WatchedFolder> WatchedFolders => Set<WatchedFolder>();
    public DbSet<AssetGroup> AssetGroups => Set<AssetGroup>();
    public DbSet<PendingTagging> PendingTaggings => Set<PendingTagging>();

    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<AssetTag>(entity =>
        {
            // The composite key rejects a second row for the same asset and tag; batch callers
            // must skip existing pairs rather than insert them again.
            entity.HasKey(at => new { at.AssetId, at.TagId });

            entity.HasOne(at => at.Asset)
                .WithMany(a => a.AssetTags)
                .HasForeignKey(at => at.AssetId);

            entity.HasOne(at => at.Tag)
                .WithMany(t => t.AssetTags)
                .HasForeignKey(at => at.TagId);

            // These defaults are applied by the database only when a row is inserted without the
            // value, so tags added without a source count as Manual with full confidence and
            // unconfirmed.
            entity.Property(at => at.Source).HasDefaultValue(TagSource.Manual);
            entity.Property(at => at.Confidence).HasDefaultValue(1.0f);
            entity.Property(at => at.IsConfirmedByUser).HasDefaultValue(false);
            // With the CLR default 0 as sentinel, an explicit Confidence of 0 would be taken as
            // "unset" and stored as 1.0; no real confidence is negative, so -1 marks "unset".
            entity.Property(at => at.Confidence).HasSentinel(-1f);
        });

        modelBuilder.Entity<CollectionAsset>(entity =>
        {
            entity.HasKey(ca => new { ca.CollectionId, ca.AssetId });

            entity.HasOne(ca => ca.Collection)
                .WithMany(c => c.CollectionAssets)
                .HasForeignKey(ca => ca.CollectionId);

            entity.HasOne(ca => ca.Asset)
                .WithMany(a => a.CollectionAssets)
                .HasForeignKey(ca => ca.AssetId);
        });

        modelBuilder.Entity<Asset>(entity =>
        {
            // A unique index on FilePath means the same file can be imported only once; a scan
            // that meets a known path must skip it.
            entity.HasIndex(a => a.FilePath).IsUnique();
            entity.HasIndex(a => a.FileName);
            entity.HasIndex(a => a.PerceptualHash);
            entity.HasIndex(a => a.IsFavorited);
            entity.HasIndex(a => a.DominantHue);
            entity.HasIndex(a => a.GroupId);
            entity.HasIndex(a => a.SourceMovPath);
            entity.HasIndex(a => a.SourceUrl);

            // Deleting a group sets GroupId to null on its assets instead of deleting them, so
            // removing assets with the group needs explicit deletes.
            entity.HasOne(a => a.Group)
                .WithMany(g => g.Assets)
                .HasForeignKey(a => a.GroupId)
                .OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<AssetGroup>(entity =>
        {
            entity.HasIndex(g => g.Name);
            entity.HasIndex(g => g.SourceMovPath);
        });

        modelBuilder.Entity<PendingTagging>(entity =>
        {
            // Keyed by AssetId alone, so each asset can have at most one pending tagging entry.
            entity.HasKey(p => p.AssetId);
            // The key is the asset's Id, never one SQLite makes up.
            entity.Property(p => p.AssetId).ValueGeneratedNever();
            // Rows written without a time (raw inserts) still sort into the queue order.
            entity.Property(p => p.EnqueuedAt).HasDefaultValueSql("CURRENT_TIMESTAMP");
        });

        modelBuilder.Entity<Tag>(entity =>
        {
            // Unique at the database level. ILibraryService treats "Foo" and "foo" as one name and
            // SQLite's default collation is case-sensitive, so the column compares with NOCASE:
            // the unique index and every == on the name follow it.
            entity.Property(t => t.Name).UseCollation("NOCASE");
            entity.HasIndex(t => t.Name).IsUnique();
        });

        // Library names are case-insensitive too (ILibraryService), for the same reason.
        modelBuilder.Entity<Collection>(entity => entity.Property(c => c.Name).UseCollation("NOCASE"));

        modelBuilder.Entity<WatchedFolder>(entity =>
        {
            // A folder path can be registered only once; adding it again must return the existing
            // row.
            entity.HasIndex(wf => wf.Path).IsUnique();
        });
    }
}

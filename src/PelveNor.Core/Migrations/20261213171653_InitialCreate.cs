/*
 * Creates the library's whole SQLite schema in one step and removes it again. Up first builds the
 * five tables that point at no other table (AssetGroups, Collections, PendingTaggings, Tags,
 * WatchedFolders), then Assets, which points at AssetGroups, then the join tables AssetTags and
 * CollectionAssets, which point at Assets, Tags and Collections, and last the indexes. Down drops
 * the tables in reverse dependency order, so no remaining table holds a foreign key into a dropped
 * one. Dates are stored as TEXT, booleans as INTEGER 0 or 1 and floats as REAL, since SQLite has
 * no separate column types for them.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace PelveNor.Core.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A group row holds only its name, the video path it came from and a cover asset id;
            // which assets belong to it is recorded on Assets.GroupId. CoverAssetId is a plain
            // integer with no foreign key declared, so the database does not tie it to an Assets
            // row.
            migrationBuilder.CreateTable(
                name: "AssetGroups",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    SourceMovPath = table.Column<string>(type: "TEXT", nullable: true),
                    CoverAssetId = table.Column<int>(type: "INTEGER", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    // The Sqlite:Autoincrement annotation on Id, here and on the other
                    // single-column keys, makes SQLite hand out ever-growing ids that are not
                    // reused after the highest row is deleted.
                    table.PrimaryKey("PK_AssetGroups", x => x.Id);
                });

            // Name uses NOCASE collation, so comparing and sorting on it ignores ASCII letter
            // case; unlike Tags, no unique index is built on it, so two collections can share a
            // name.
            migrationBuilder.CreateTable(
                name: "Collections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false, collation: "NOCASE"),
                    Description = table.Column<string>(type: "TEXT", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false),
                    RootFolderPath = table.Column<string>(type: "TEXT", nullable: true),
                    IsFolderCollection = table.Column<bool>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Collections", x => x.Id);
                });

            // The asset id alone is the key, so an asset can be queued at most once; a plain
            // insert of an id already present fails instead of adding a second row. When an insert
            // leaves EnqueuedAt out, SQLite fills it with CURRENT_TIMESTAMP, the current UTC time
            // as text.
            migrationBuilder.CreateTable(
                name: "PendingTaggings",
                columns: table => new
                {
                    AssetId = table.Column<int>(type: "INTEGER", nullable: false),
                    EnqueuedAt = table.Column<DateTime>(type: "TEXT", nullable: false, defaultValueSql: "CURRENT_TIMESTAMP")
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_PendingTaggings", x => x.AssetId);
                });

            // Name is NOCASE and carries the unique index IX_Tags_Name, so "Red" and "red" count
            // as the same tag and inserting the second one fails. Category holds the enum's
            // integer value.
            migrationBuilder.CreateTable(
                name: "Tags",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false, collation: "NOCASE"),
                    Category = table.Column<int>(type: "INTEGER", nullable: false),
                    Color = table.Column<string>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Tags", x => x.Id);
                });

            // Path keeps SQLite's default binary collation, so under the unique
            // IX_WatchedFolders_Path the same folder written with different letter case is stored
            // as two rows, while an exact repeat fails on insert.
            migrationBuilder.CreateTable(
                name: "WatchedFolders",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Path = table.Column<string>(type: "TEXT", nullable: false),
                    AutoImport = table.Column<bool>(type: "INTEGER", nullable: false),
                    LastScanned = table.Column<DateTime>(type: "TEXT", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_WatchedFolders", x => x.Id);
                });

            // One row per library file. SuggestedBlendMode, AssetState and MediaType hold their
            // enums' integer values, so reordering or renumbering those enum members changes the
            // meaning of rows already stored. ClipEmbedding holds raw bytes as a BLOB.
            migrationBuilder.CreateTable(
                name: "Assets",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: false),
                    FileType = table.Column<string>(type: "TEXT", nullable: false),
                    FileSize = table.Column<long>(type: "INTEGER", nullable: false),
                    Width = table.Column<int>(type: "INTEGER", nullable: false),
                    Height = table.Column<int>(type: "INTEGER", nullable: false),
                    ThumbnailPath = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    Rating = table.Column<int>(type: "INTEGER", nullable: false),
                    IsFavorited = table.Column<bool>(type: "INTEGER", nullable: false),
                    SuggestedBlendMode = table.Column<int>(type: "INTEGER", nullable: false),
                    DominantHue = table.Column<int>(type: "INTEGER", nullable: true),
                    DominantHue2 = table.Column<int>(type: "INTEGER", nullable: true),
                    DominantHue3 = table.Column<int>(type: "INTEGER", nullable: true),
                    AvgBrightness = table.Column<float>(type: "REAL", nullable: false),
                    AvgSaturation = table.Column<float>(type: "REAL", nullable: false),
                    DateAdded = table.Column<DateTime>(type: "TEXT", nullable: false),
                    PerceptualHash = table.Column<ulong>(type: "INTEGER", nullable: true),
                    ContentHash = table.Column<string>(type: "TEXT", nullable: true),
                    ClipEmbedding = table.Column<byte[]>(type: "BLOB", nullable: true),
                    TimesPlaced = table.Column<int>(type: "INTEGER", nullable: false),
                    GroupId = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceMovPath = table.Column<string>(type: "TEXT", nullable: true),
                    FrameIndex = table.Column<int>(type: "INTEGER", nullable: true),
                    SourceUrl = table.Column<string>(type: "TEXT", nullable: true),
                    PackFractionHint = table.Column<float>(type: "REAL", nullable: true),
                    IsVariant = table.Column<bool>(type: "INTEGER", nullable: false),
                    AssetState = table.Column<int>(type: "INTEGER", nullable: false),
                    CollectionId = table.Column<int>(type: "INTEGER", nullable: true),
                    DisplayName = table.Column<string>(type: "TEXT", nullable: false),
                    MediaType = table.Column<int>(type: "INTEGER", nullable: false),
                    AspectRatio = table.Column<string>(type: "TEXT", nullable: true),
                    SeriesName = table.Column<string>(type: "TEXT", nullable: true),
                    SeriesNumber = table.Column<int>(type: "INTEGER", nullable: true),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Assets", x => x.Id);
                    // SetNull means deleting a group keeps its assets and clears their GroupId, so
                    // a MOV's frames become loose assets instead of being deleted with it.
                    table.ForeignKey(
                        name: "FK_Assets_AssetGroups_GroupId",
                        column: x => x.GroupId,
                        principalTable: "AssetGroups",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // A row inserted without Source, Confidence or IsConfirmedByUser gets 0, 1.0 and
            // false, giving a full-confidence, unconfirmed tag of source value 0.
            migrationBuilder.CreateTable(
                name: "AssetTags",
                columns: table => new
                {
                    AssetId = table.Column<int>(type: "INTEGER", nullable: false),
                    TagId = table.Column<int>(type: "INTEGER", nullable: false),
                    Source = table.Column<int>(type: "INTEGER", nullable: false, defaultValue: 0),
                    Confidence = table.Column<float>(type: "REAL", nullable: false, defaultValue: 1f),
                    IsConfirmedByUser = table.Column<bool>(type: "INTEGER", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    // The (AssetId, TagId) key allows a tag on an asset at most once. Because the
                    // key starts with AssetId it serves lookups by asset, which is why
                    // IX_AssetTags_TagId is built separately for lookups by tag.
                    table.PrimaryKey("PK_AssetTags", x => new { x.AssetId, x.TagId });
                    // Cascade on both keys: deleting an asset or a tag removes only the link rows,
                    // never the row on the other side.
                    table.ForeignKey(
                        name: "FK_AssetTags_Assets_AssetId",
                        column: x => x.AssetId,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AssetTags_Tags_TagId",
                        column: x => x.TagId,
                        principalTable: "Tags",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            migrationBuilder.CreateTable(
                name: "CollectionAssets",
                columns: table => new
                {
                    CollectionId = table.Column<int>(type: "INTEGER", nullable: false),
                    AssetId = table.Column<int>(type: "INTEGER", nullable: false),
                    Order = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    // The (CollectionId, AssetId) key lets an asset appear in a collection at most
                    // once; its position comes from Order, not from the key.
                    table.PrimaryKey("PK_CollectionAssets", x => new { x.CollectionId, x.AssetId });
                    // Deleting an asset, or a whole collection below, removes its membership rows
                    // while leaving the other side in place.
                    table.ForeignKey(
                        name: "FK_CollectionAssets_Assets_AssetId",
                        column: x => x.AssetId,
                        principalTable: "Assets",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_CollectionAssets_Collections_CollectionId",
                        column: x => x.CollectionId,
                        principalTable: "Collections",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Not unique, so two groups may share a name.
            migrationBuilder.CreateIndex(
                name: "IX_AssetGroups_Name",
                table: "AssetGroups",
                column: "Name");

            migrationBuilder.CreateIndex(
                name: "IX_AssetGroups_SourceMovPath",
                table: "AssetGroups",
                column: "SourceMovPath");

            // Only the first dominant hue is indexed; filtering on DominantHue2 or DominantHue3
            // gets no index.
            migrationBuilder.CreateIndex(
                name: "IX_Assets_DominantHue",
                table: "Assets",
                column: "DominantHue");

            migrationBuilder.CreateIndex(
                name: "IX_Assets_FileName",
                table: "Assets",
                column: "FileName");

            // Unique, so each file path is stored once and saving a second asset with the same
            // path fails. Paths that differ only in letter case count as distinct here.
            migrationBuilder.CreateIndex(
                name: "IX_Assets_FilePath",
                table: "Assets",
                column: "FilePath",
                unique: true);

            // Serves finding a group's members through the GroupId foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Assets_GroupId",
                table: "Assets",
                column: "GroupId");

            migrationBuilder.CreateIndex(
                name: "IX_Assets_IsFavorited",
                table: "Assets",
                column: "IsFavorited");

            // A B-tree index helps only exact-value and range lookups on the hash, not comparisons
            // by bit distance.
            migrationBuilder.CreateIndex(
                name: "IX_Assets_PerceptualHash",
                table: "Assets",
                column: "PerceptualHash");

            migrationBuilder.CreateIndex(
                name: "IX_Assets_SourceMovPath",
                table: "Assets",
                column: "SourceMovPath");

            // ExtensionImportService looks up the earliest asset with a pin's SourceUrl before
            // every import, an equality lookup this index serves. It is not unique, because each
            // frame of a video pin carries the same SourceUrl.
            migrationBuilder.CreateIndex(
                name: "IX_Assets_SourceUrl",
                table: "Assets",
                column: "SourceUrl");

            // Covers lookups by tag, which the AssetId-first composite key cannot serve.
            migrationBuilder.CreateIndex(
                name: "IX_AssetTags_TagId",
                table: "AssetTags",
                column: "TagId");

            // Covers lookups of an asset's collections, which the CollectionId-first composite key
            // cannot serve.
            migrationBuilder.CreateIndex(
                name: "IX_CollectionAssets_AssetId",
                table: "CollectionAssets",
                column: "AssetId");

            migrationBuilder.CreateIndex(
                name: "IX_Tags_Name",
                table: "Tags",
                column: "Name",
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_WatchedFolders_Path",
                table: "WatchedFolders",
                column: "Path",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two join tables go first because they hold foreign keys into Assets, Tags and
            // Collections.
            migrationBuilder.DropTable(
                name: "AssetTags");

            migrationBuilder.DropTable(
                name: "CollectionAssets");

            // PendingTaggings and WatchedFolders reference no table, so their place in the order
            // does not matter.
            migrationBuilder.DropTable(
                name: "PendingTaggings");

            migrationBuilder.DropTable(
                name: "WatchedFolders");

            migrationBuilder.DropTable(
                name: "Tags");

            // Assets must go before AssetGroups because Assets.GroupId references it.
            migrationBuilder.DropTable(
                name: "Assets");

            migrationBuilder.DropTable(
                name: "Collections");

            migrationBuilder.DropTable(
                name: "AssetGroups");
        }
    }
}

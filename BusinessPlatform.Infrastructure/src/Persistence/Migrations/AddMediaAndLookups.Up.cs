#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;

public partial class AddMediaAndLookups : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Lookups are soft-deleted through IsDeleted and DeletedAtUtc, so deleted rows stay in the
        // table.
        migrationBuilder.CreateTable(
            name: "lookups",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                Code = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                Name = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                Type = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_lookups", x => x.Id);
            });

        // OwnerType and OwnerId are nullable and have no foreign key, so an asset can point at any
        // kind of owner or at none. The database does not check that the owner exists.
        migrationBuilder.CreateTable(
            name: "media_assets",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                ContentType = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                FileName = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                Height = table.Column<int>(type: "integer", nullable: true),
                IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                Kind = table.Column<int>(type: "integer", nullable: false),
                OwnerId = table.Column<Guid>(type: "uuid", nullable: true),
                OwnerType = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                SizeBytes = table.Column<long>(type: "bigint", nullable: false),
                StorageKey = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                Url = table.Column<string>(type: "character varying(1024)", maxLength: 1024, nullable: false),
                VariantsJson = table.Column<string>(type: "jsonb", maxLength: 256, nullable: true),
                Width = table.Column<int>(type: "integer", nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_media_assets", x => x.Id);
            });

        // The uniqueness filter applies only to rows where IsDeleted is false. Live lookups need a
        // distinct Name per business and Type, but a soft-deleted row does not block reusing its
        // name, and several deleted rows may share one.
        migrationBuilder.CreateIndex(
            name: "IX_lookups_BusinessId_Type_Name",
            table: "lookups",
            columns: new[] { "BusinessId", "Type", "Name" },
            unique: true,
            filter: "\"IsDeleted\" = false");

        // Not unique, so two lookups of the same type may share a SortOrder.
        migrationBuilder.CreateIndex(
            name: "IX_lookups_BusinessId_Type_SortOrder",
            table: "lookups",
            columns: new[] { "BusinessId", "Type", "SortOrder" });

        migrationBuilder.CreateIndex(
            name: "IX_media_assets_BusinessId_Kind",
            table: "media_assets",
            columns: new[] { "BusinessId", "Kind" });

        // Serves finding an owner's assets by type and id; assets with a null owner are indexed
        // too.
        migrationBuilder.CreateIndex(
            name: "IX_media_assets_BusinessId_OwnerType_OwnerId",
            table: "media_assets",
            columns: new[] { "BusinessId", "OwnerType", "OwnerId" });
    }
}

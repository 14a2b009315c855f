/*
 * Creates the database tables behind a desktop licensing and sync feature, and removes them again
 * on rollback. Up builds four tables, then adds the indexes that enforce their uniqueness rules,
 * and Down drops the same tables in reverse dependency order. The only foreign key links
 * activations to licenses, so licenses must exist before activations are created and must outlive
 * them when dropped. Column types such as uuid, text[] and timestamp with time zone are PostgreSQL
 * types, so the migration targets that provider.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260928093000_AddDesktopEdition")]
    public partial class AddDesktopEdition : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Licenses are created first because desktop_activations declares a foreign key to
            // this table, and the principal table must exist before that key can be added. Kind
            // has a database default of 0, so inserts that leave it out still satisfy the NOT NULL
            // rule. Entitlements maps a List<string> onto a text[] array column that cannot be
            // null; an empty list is still allowed.
            migrationBuilder.CreateTable(
                name: "desktop_licenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    PlanCode = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    KeyHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    KeyHint = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: true),
                    CustomerName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CustomerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    CustomerEmail = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    OrderRef = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    Notes = table.Column<string>(type: "character varying(2000)", maxLength: 2000, nullable: true),
                    MaxDevices = table.Column<int>(type: "integer", nullable: false),
                    Entitlements = table.Column<List<string>>(type: "text[]", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CloudServicesUntilUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DeviceReplacements = table.Column<int>(type: "integer", nullable: false),
                    LastReplacementAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RevokedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    RevocationReason = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_licenses", x => x.Id);
                });

            // Mode has a database default of 0, as Kind does on licenses. The LicenseId and
            // ActivationId columns here get no foreign key in this migration, so the database does
            // not check them against the licenses or activations tables.
            migrationBuilder.CreateTable(
                name: "desktop_managed_businesses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Mode = table.Column<int>(type: "integer", nullable: false, defaultValue: 0),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<Guid>(type: "uuid", nullable: false),
                    ActivationId = table.Column<Guid>(type: "uuid", nullable: false),
                    LinkedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSyncAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_managed_businesses", x => x.Id);
                });

            // Receipt rows have no audit columns and no foreign keys. They are tied to a business
            // and a command only through the indexes created further down.
            migrationBuilder.CreateTable(
                name: "desktop_sync_receipts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CommandId = table.Column<Guid>(type: "uuid", nullable: false),
                    Part = table.Column<int>(type: "integer", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    AppliedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_sync_receipts", x => x.Id);
                });

            // SeriesCode is the only text column with a database default, which is used when an
            // insert leaves the column out.
            migrationBuilder.CreateTable(
                name: "desktop_activations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LicenseId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    FingerprintHash = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    DeviceName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    AppVersion = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    OsVersion = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    SeriesCode = table.Column<string>(type: "character varying(8)", maxLength: 8, nullable: false, defaultValue: "PC1"),
                    ActivatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    DeactivatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DeactivationReason = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_activations", x => x.Id);
                    // Restrict makes the database reject deleting a license while any activation
                    // row still refers to it, whether or not that activation has been deactivated.
                    table.ForeignKey(
                        name: "FK_desktop_activations_desktop_licenses_LicenseId",
                        column: x => x.LicenseId,
                        principalTable: "desktop_licenses",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // The filter limits uniqueness to activations that are still live. For example,
            // license L and device D can have only one row where DeactivatedAtUtc is null, so a
            // second live insert fails. Once that row gets a DeactivatedAtUtc value, a new live
            // row for L and D is accepted, and any number of deactivated rows for the pair can
            // pile up.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_activations_LicenseId_DeviceId",
                table: "desktop_activations",
                columns: new[] { "LicenseId", "DeviceId" },
                unique: true,
                filter: "\"DeactivatedAtUtc\" IS NULL");

            // No two licenses may share a key hash, so a lookup by hash finds at most one license.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_licenses_KeyHash",
                table: "desktop_licenses",
                column: "KeyHash",
                unique: true);

            // The filter lets a user own at most one license while leaving any number of licenses
            // with no owner, because rows with a null OwnerUserId fall outside the index.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_licenses_OwnerUserId",
                table: "desktop_licenses",
                column: "OwnerUserId",
                unique: true,
                filter: "\"OwnerUserId\" IS NOT NULL");

            // Each business can appear in at most one managed row, so linking an already linked
            // business fails at the database.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_managed_businesses_BusinessId",
                table: "desktop_managed_businesses",
                column: "BusinessId",
                unique: true);

            // This index is not unique: one license can manage many businesses, and the index
            // speeds up finding them by license.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_managed_businesses_LicenseId",
                table: "desktop_managed_businesses",
                column: "LicenseId");

            // The composite order lets queries filter by business and then range or sort by apply
            // time without a separate sort.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_sync_receipts_BusinessId_AppliedAtUtc",
                table: "desktop_sync_receipts",
                columns: new[] { "BusinessId", "AppliedAtUtc" });

            // Each part of a command can be recorded only once. A second insert with the same
            // CommandId and Part is rejected, while other parts of the same command are
            // unaffected.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_sync_receipts_CommandId_Part",
                table: "desktop_sync_receipts",
                columns: new[] { "CommandId", "Part" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Activations are dropped first because their foreign key points at desktop_licenses.
            // Dropping licenses before them would fail on that reference. The null schema argument
            // means the default schema, matching Up, which names no schema.
            migrationBuilder.DropTable("desktop_activations", (string)null);
            migrationBuilder.DropTable("desktop_managed_businesses", (string)null);
            migrationBuilder.DropTable("desktop_sync_receipts", (string)null);
            // Licenses are dropped last, after the only table that references them. Dropping each
            // table also removes the indexes created on it in Up, so Down needs no separate index
            // drops.
            migrationBuilder.DropTable("desktop_licenses", (string)null);
        }
    }
}

/*
 * Adds storage lots and their releases to the schema, and lets a consignment advance point at a
 * lot through a new nullable StorageLotId column. Up adds that column, creates both tables with
 * their row rules, then adds indexes that lead with BusinessId. Down drops both tables, then the
 * advance index and the column. No foreign keys are declared, so the database does not reject a
 * StorageLotId that matches no lot.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ColdStorage : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Being nullable, the column can be added to a populated table without a default.
            // Existing advances get NULL, meaning no lot.
            migrationBuilder.AddColumn<Guid>(
                name: "StorageLotId",
                table: "consignment_advances",
                type: "uuid",
                nullable: true);

            // The xmin column maps PostgreSQL's system xmin as a row version. When a lot's xmin
            // has changed since it was read, EF Core's update matches no rows and raises a
            // concurrency exception.
            migrationBuilder.CreateTable(
                name: "storage_lots",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Season = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: true),
                    Commodity = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    ReceivedOn = table.Column<DateOnly>(type: "date", nullable: false),
                    BagsIn = table.Column<int>(type: "integer", nullable: false),
                    BagsOut = table.Column<int>(type: "integer", nullable: false),
                    RatePerBag = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Chamber = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Floor = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Rack = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: true),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Lots are keyed by a uuid Id, which the database does not generate, since no
                    // default is declared.
                    table.PrimaryKey("PK_storage_lots", x => x.Id);
                    // Keeps bag counts in range on every insert and update. With BagsIn 100,
                    // BagsOut may be 0 to 100, and 101 fails. BagsIn 0 always fails, and a
                    // negative RatePerBag is rejected.
                    table.CheckConstraint("ck_storage_lot_bags", "\"BagsIn\" > 0 AND \"BagsOut\" >= 0 AND \"BagsOut\" <= \"BagsIn\" AND \"RatePerBag\" >= 0");
                });

            // Unlike storage_lots, this table has no xmin row version, so concurrent edits to one
            // release are not detected this way.
            migrationBuilder.CreateTable(
                name: "storage_releases",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    StorageLotId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Bags = table.Column<int>(type: "integer", nullable: false),
                    RatePerBag = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Rent = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    ReleasedWithAdvanceOpen = table.Column<bool>(type: "boolean", nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    ClientRef = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // Releases are keyed by a uuid Id with no database default.
                    table.PrimaryKey("PK_storage_releases", x => x.Id);
                    // Only Bags is checked, and it must be at least 1. Rent and RatePerBag have no
                    // range or relation to Bags enforced here.
                    table.CheckConstraint("ck_storage_release_bags", "\"Bags\" > 0");
                });

            // The filter leaves advances without a lot out of the index. The index is not unique,
            // so several advances may name the same lot.
            migrationBuilder.CreateIndex(
                name: "IX_consignment_advances_BusinessId_StorageLotId",
                table: "consignment_advances",
                columns: new[] { "BusinessId", "StorageLotId" },
                filter: "\"StorageLotId\" IS NOT NULL");

            // The pair is unique within a business, so a repeated ClientRef for one business fails
            // on insert. NULLs never clash in a PostgreSQL unique index anyway, so the filter
            // mainly leaves rows without a ClientRef out of the index.
            migrationBuilder.CreateIndex(
                name: "IX_storage_lots_BusinessId_ClientRef",
                table: "storage_lots",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Number is required and unique per business. Two businesses may each have a lot
            // numbered the same.
            migrationBuilder.CreateIndex(
                name: "IX_storage_lots_BusinessId_Number",
                table: "storage_lots",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Column order serves lookups by business, then party, then a range of ReceivedOn
            // dates. A query that omits BusinessId cannot use this index as a prefix.
            migrationBuilder.CreateIndex(
                name: "IX_storage_lots_BusinessId_PartyId_ReceivedOn",
                table: "storage_lots",
                columns: new[] { "BusinessId", "PartyId", "ReceivedOn" });

            // Serves filtering a business's lots by Status, optionally narrowed by Season.
            migrationBuilder.CreateIndex(
                name: "IX_storage_lots_BusinessId_Status_Season",
                table: "storage_lots",
                columns: new[] { "BusinessId", "Status", "Season" });

            // Same rule as for lots: a non-null ClientRef is unique within a business.
            migrationBuilder.CreateIndex(
                name: "IX_storage_releases_BusinessId_ClientRef",
                table: "storage_releases",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Serves listing a party's releases by date within one business.
            migrationBuilder.CreateIndex(
                name: "IX_storage_releases_BusinessId_PartyId_Date",
                table: "storage_releases",
                columns: new[] { "BusinessId", "PartyId", "Date" });

            // This index has no filter, so releases with a NULL SalesInvoiceId are indexed too.
            migrationBuilder.CreateIndex(
                name: "IX_storage_releases_BusinessId_SalesInvoiceId",
                table: "storage_releases",
                columns: new[] { "BusinessId", "SalesInvoiceId" });

            // Lets the releases of one lot be found within a business. The index is not unique, so
            // a lot may have many releases.
            migrationBuilder.CreateIndex(
                name: "IX_storage_releases_BusinessId_StorageLotId",
                table: "storage_releases",
                columns: new[] { "BusinessId", "StorageLotId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also drops its indexes and data. Because no foreign keys join the
            // two tables, the drop order between them does not matter.
            migrationBuilder.DropTable(
                name: "storage_lots");

            // Removes all release rows along with the table.
            migrationBuilder.DropTable(
                name: "storage_releases");

            // The index is dropped before its column. PostgreSQL would also drop it along with the
            // column.
            migrationBuilder.DropIndex(
                name: "IX_consignment_advances_BusinessId_StorageLotId",
                table: "consignment_advances");

            // Removes every advance's link to a lot. Those values are lost and are not restored by
            // reapplying Up.
            migrationBuilder.DropColumn(
                name: "StorageLotId",
                table: "consignment_advances");
        }
    }
}

/*
 * Adds three business-scoped PostgreSQL tables through Entity Framework Core: agent_transactions,
 * bookable_resources and bookings. Up creates each table with only a primary key, then adds
 * composite indexes that all lead with BusinessId, so every lookup they serve is confined to one
 * business. No foreign keys are declared, so PartyId, ProductId, ResourceId, SalesInvoiceId and
 * the account ids are not checked by the database. Down drops the three tables, and their indexes
 * go with them.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261105093000_AddBookingAndAgent")]
    public partial class AddBookingAndAgent : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Amount and Fee are numeric(18,4): 14 digits before the point and 4 after, so
            // PostgreSQL stores 12.34567 as 12.3457. Kind is held as a plain integer with no check
            // on its range. The table has no IsDeleted column, so rows can only be removed by a
            // hard delete.
            migrationBuilder.CreateTable(
                name: "agent_transactions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Kind = table.Column<int>(type: "integer", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    FloatAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Fee = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CustomerMsisdn = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    Reference = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint. Both FloatAccountId and
                    // CashAccountId are required, but the database does not verify that they refer
                    // to any existing row.
                    table.PrimaryKey("PK_agent_transactions", x => x.Id);
                });

            // Unlike the other two tables, this one carries IsDeleted and DeletedAtUtc for soft
            // deletion. The unique code index created further down relies on IsDeleted.
            migrationBuilder.CreateTable(
                name: "bookable_resources",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Capacity = table.Column<int>(type: "integer", nullable: false),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Capacity and Rate are required but have no check constraint, so zero or
                    // negative values are accepted by the database.
                    table.PrimaryKey("PK_bookable_resources", x => x.Id);
                });

            // ResourceId and CheckOut are nullable, so a booking can exist with no resource or no
            // end date. Nothing in the schema requires CheckOut to fall after CheckIn, and nothing
            // prevents two bookings of the same resource from overlapping.
            migrationBuilder.CreateTable(
                name: "bookings",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    ProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    ResourceId = table.Column<Guid>(type: "uuid", nullable: true),
                    CheckIn = table.Column<DateOnly>(type: "date", nullable: false),
                    CheckOut = table.Column<DateOnly>(type: "date", nullable: true),
                    Rate = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Units = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Notes = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // SalesInvoiceId is a nullable column with no foreign key, so it can stay
                    // empty or point to a row that does not exist.
                    table.PrimaryKey("PK_bookings", x => x.Id);
                });

            // Serves per-business queries over a date range. It can also answer queries that
            // filter on BusinessId alone, because BusinessId is the leading column.
            migrationBuilder.CreateIndex(
                name: "IX_agent_transactions_BusinessId_Date",
                table: "agent_transactions",
                columns: new[] { "BusinessId", "Date" });

            // Serves per-business filtering by Kind, with the integer values compared as stored.
            migrationBuilder.CreateIndex(
                name: "IX_agent_transactions_BusinessId_Kind",
                table: "agent_transactions",
                columns: new[] { "BusinessId", "Kind" });

            // Number must be unique within one business, but two businesses may each hold the same
            // number. A duplicate insert inside one business fails with a unique violation.
            migrationBuilder.CreateIndex(
                name: "IX_agent_transactions_BusinessId_Number",
                table: "agent_transactions",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // The filter limits uniqueness to rows where IsDeleted is false. After a resource is
            // soft-deleted, a new resource in the same business can reuse its code.
            migrationBuilder.CreateIndex(
                name: "IX_bookable_resources_BusinessId_Code",
                table: "bookable_resources",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = FALSE");

            // No soft-delete filter applies here, so every booking row holds its number
            // permanently within its business.
            migrationBuilder.CreateIndex(
                name: "IX_bookings_BusinessId_Number",
                table: "bookings",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            // Serves lookups of all bookings for one party inside a business.
            migrationBuilder.CreateIndex(
                name: "IX_bookings_BusinessId_PartyId",
                table: "bookings",
                columns: new[] { "BusinessId", "PartyId" });

            // Supports listing one resource's bookings by check-in date. Bookings with a null
            // ResourceId are still indexed and group together under that null value.
            migrationBuilder.CreateIndex(
                name: "IX_bookings_BusinessId_ResourceId_CheckIn",
                table: "bookings",
                columns: new[] { "BusinessId", "ResourceId", "CheckIn" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // With no foreign keys between these tables, the drop order does not matter. Dropping
            // a table deletes all of its rows and removes its indexes.
            migrationBuilder.DropTable(
                name: "agent_transactions");

            // Any soft-deleted resource rows are dropped along with the active ones.
            migrationBuilder.DropTable(
                name: "bookable_resources");

            // Any links from bookings to resources or invoices disappear with the table, because
            // no other table references it.
            migrationBuilder.DropTable(
                name: "bookings");
        }
    }
}

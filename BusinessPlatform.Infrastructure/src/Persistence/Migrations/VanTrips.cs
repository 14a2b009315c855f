using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261115150000_VanTrips")]
    public partial class VanTrips : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The transfer, adjustment, deposit and commission-pay ids and SettledAtUtc are
            // nullable, so a trip row can exist before any of them is set. CommissionPercent is
            // numeric(7,4), which caps it at 999.9999, e.g. 2.5 is stored as 2.5000. xmin maps
            // PostgreSQL's system row version as a concurrency token, so two overlapping updates
            // of one trip cannot both succeed.
            migrationBuilder.CreateTable(
                name: "van_trips",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    SourceWarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    VanWarehouseId = table.Column<Guid>(type: "uuid", nullable: false),
                    CashAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    LoadTransferId = table.Column<Guid>(type: "uuid", nullable: true),
                    ReturnTransferId = table.Column<Guid>(type: "uuid", nullable: true),
                    DamageAdjustmentId = table.Column<Guid>(type: "uuid", nullable: true),
                    SalesTotal = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CashInHand = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CashDeposited = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DepositAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                    CashShort = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CommissionPercent = table.Column<decimal>(type: "numeric(7,4)", precision: 7, scale: 4, nullable: false),
                    CommissionAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CommissionPayId = table.Column<Guid>(type: "uuid", nullable: true),
                    SettledAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_van_trips", x => x.Id);
                });

            // Serves a business's trips by date.
            migrationBuilder.CreateIndex(
                name: "IX_van_trips_BusinessId_Date",
                table: "van_trips",
                columns: new[] { "BusinessId", "Date" });

            // Unique only among rows with Status 0. An employee can have at most one such trip per
            // business, and a second insert fails. Trips in any other status are left out of the
            // index, so any number of them can coexist.
            migrationBuilder.CreateIndex(
                name: "IX_van_trips_BusinessId_EmployeeId",
                table: "van_trips",
                columns: new[] { "BusinessId", "EmployeeId" },
                unique: true,
                filter: "\"Status\" = 0");

            // Trip numbers are unique per business. Two businesses may use the same number.
            migrationBuilder.CreateIndex(
                name: "IX_van_trips_BusinessId_Number",
                table: "van_trips",
                columns: new[] { "BusinessId", "Number" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also drops its three indexes.
            migrationBuilder.DropTable(
                name: "van_trips");
        }
    }
}

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260821150000_EmployeePayTypeWorkEntries")]
public partial class EmployeePayTypeWorkEntries : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-null with default 0, so every existing employee row is filled with 0 without a
        // separate backfill.
        migrationBuilder.AddColumn<int>(
            name: "PayType",
            table: "employees",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Quantity as numeric(18,4) holds up to 14 integer digits and 4 decimals, e.g. 7.5000.
        // xmin is the row version, so concurrent updates to the same entry are detected.
        // EmployeeId and PayslipId have no foreign keys.
        migrationBuilder.CreateTable(
            name: "work_entries",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                Date = table.Column<DateOnly>(type: "date", nullable: false),
                Quantity = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                PayslipId = table.Column<Guid>(type: "uuid", nullable: true),
                xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_work_entries", x => x.Id);
            });

        // Not unique, so one employee may have several entries on the same date.
        migrationBuilder.CreateIndex(
            name: "IX_work_entries_BusinessId_EmployeeId_Date",
            table: "work_entries",
            columns: new[] { "BusinessId", "EmployeeId", "Date" });

        // The filter leaves unclaimed rows out, which keeps the index to entries already on a
        // payslip.
        migrationBuilder.CreateIndex(
            name: "IX_work_entries_PayslipId",
            table: "work_entries",
            column: "PayslipId",
            filter: "\"PayslipId\" IS NOT NULL");

        // Holds only entries with no payslip yet. A row drops out of this index once PayslipId is
        // set.
        migrationBuilder.CreateIndex(
            name: "ix_work_entries_unclaimed",
            table: "work_entries",
            columns: new[] { "BusinessId", "Date" },
            filter: "\"PayslipId\" IS NULL");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // work_entries has no foreign key to employees, so the order of these two steps is not
        // forced. Recorded entries and pay types are lost.
        migrationBuilder.DropTable(
            name: "work_entries");

        migrationBuilder.DropColumn(
            name: "PayType",
            table: "employees");
    }
}

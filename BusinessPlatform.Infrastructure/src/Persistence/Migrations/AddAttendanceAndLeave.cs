/*
 * Entity Framework Core migration that adds leave tracking on top of the existing attendance and
 * employee tables. Up gives employees a nullable annual-leave allowance, gives attendances four
 * non-null integer columns and a nullable note, creates the leave_requests table and adds three
 * composite indexes. Down undoes this in reverse: it drops the new table, then the attendance
 * index, then each added column. Column types use PostgreSQL names such as uuid, numeric and
 * timestamp with time zone.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddAttendanceAndLeave : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing employee rows get NULL rather than a number; numeric(18,4)
            // keeps four decimal places, so 12.5 days is stored as 12.5000.
            migrationBuilder.AddColumn<decimal>(
                name: "AnnualLeaveDays",
                table: "employees",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            // A non-null column added to a table that already has rows needs a default, so every
            // existing attendance row gets 0 here; the same holds for the three integer columns
            // below.
            migrationBuilder.AddColumn<int>(
                name: "LateMinutes",
                table: "attendances",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing rows are left NULL; values longer than 256
            // characters are rejected by the column type.
            migrationBuilder.AddColumn<string>(
                name: "Note",
                table: "attendances",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "OvertimeMinutes",
                table: "attendances",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing rows read as 0 for Source, whatever value the model maps to 0.
            migrationBuilder.AddColumn<int>(
                name: "Source",
                table: "attendances",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "WorkedMinutes",
                table: "attendances",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Days is numeric(6,2), so it allows fractions such as 0.50 and values up to 9999.99.
            // The Decided and Updated columns are nullable while the Created ones are required.
            // EmployeeId, BusinessId and the user ids are plain uuid columns with no foreign key
            // declared here.
            migrationBuilder.CreateTable(
                name: "leave_requests",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EmployeeId = table.Column<Guid>(type: "uuid", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    FromDate = table.Column<DateOnly>(type: "date", nullable: false),
                    ToDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Days = table.Column<decimal>(type: "numeric(6,2)", precision: 6, scale: 2, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Reason = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    DecidedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    DecidedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    DecisionNote = table.Column<string>(type: "character varying(512)", maxLength: 512, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The key is Id alone, so the same employee can have any number of requests,
                    // including requests with overlapping dates.
                    table.PrimaryKey("PK_leave_requests", x => x.Id);
                });

            // BusinessId comes first, so this index serves queries that filter by business alone
            // or by business and date.
            migrationBuilder.CreateIndex(
                name: "IX_attendances_BusinessId_Date",
                table: "attendances",
                columns: new[] { "BusinessId", "Date" });

            // Serves lookups of one employee's requests within a business, filtered or ordered by
            // FromDate.
            migrationBuilder.CreateIndex(
                name: "IX_leave_requests_BusinessId_EmployeeId_FromDate",
                table: "leave_requests",
                columns: new[] { "BusinessId", "EmployeeId", "FromDate" });

            // Serves per-business filtering by status, for example listing requests that share one
            // status value.
            migrationBuilder.CreateIndex(
                name: "IX_leave_requests_BusinessId_Status",
                table: "leave_requests",
                columns: new[] { "BusinessId", "Status" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table removes its primary key and both of its indexes with it, so they
            // need no separate DropIndex calls.
            migrationBuilder.DropTable(
                name: "leave_requests");

            // This index is dropped explicitly because the attendances table remains.
            migrationBuilder.DropIndex(
                name: "IX_attendances_BusinessId_Date",
                table: "attendances");

            // Dropping columns discards their data; running Up again restores only the defaults, 0
            // or NULL, not the earlier values.
            migrationBuilder.DropColumn(
                name: "AnnualLeaveDays",
                table: "employees");

            migrationBuilder.DropColumn(
                name: "LateMinutes",
                table: "attendances");

            migrationBuilder.DropColumn(
                name: "Note",
                table: "attendances");

            migrationBuilder.DropColumn(
                name: "OvertimeMinutes",
                table: "attendances");

            migrationBuilder.DropColumn(
                name: "Source",
                table: "attendances");

            migrationBuilder.DropColumn(
                name: "WorkedMinutes",
                table: "attendances");
        }
    }
}

#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddAttendanceAndLeave : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolls back AddAttendanceAndLeave: drops the leave_requests table and every
            // attendance and employee column the migration added. Data in those columns and the
            // table is deleted and cannot be restored by Up.
            migrationBuilder.DropTable(
                name: "leave_requests");

            // The index is removed before its table's columns are dropped.
            migrationBuilder.DropIndex(
                name: "IX_attendances_BusinessId_Date",
                table: "attendances");

            // Drops the employees' annual leave allowance.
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

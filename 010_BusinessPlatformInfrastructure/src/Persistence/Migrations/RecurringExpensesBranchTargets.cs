using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class RecurringExpensesBranchTargets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "recurring_expenses");

            // This name is freed here so the unique index below can reuse it.
            migrationBuilder.DropIndex(
                name: "IX_profit_targets_BusinessId_Month",
                table: "profit_targets");

            migrationBuilder.DropIndex(
                name: "IX_profit_targets_BusinessId_Month_BranchId",
                table: "profit_targets");

            migrationBuilder.DropColumn(
                name: "BranchId",
                table: "profit_targets");

            migrationBuilder.DropColumn(
                name: "WeeklyOff",
                table: "profit_targets");

            // Creating this unique index fails if any business still has more than one row for a
            // month, for example one per branch, so such rows must be merged or removed first.
            migrationBuilder.CreateIndex(
                name: "IX_profit_targets_BusinessId_Month",
                table: "profit_targets",
                columns: new[] { "BusinessId", "Month" },
                unique: true);
        }
    }
}

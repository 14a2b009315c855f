/*
 * Makes profit targets branch-aware and adds a table for recurring expenses. Up drops the unique
 * business-and-month index on profit targets, adds nullable BranchId and WeeklyOff columns, and
 * creates recurring_expenses. It then replaces the dropped index with two filtered unique indexes:
 * one for business-wide rows and one for branch rows. Down undoes these steps and restores the
 * original unfiltered index.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class RecurringExpensesBranchTargets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is recreated later under this same name with a filter, so the old
            // definition has to be dropped first or CreateIndex would clash on the name.
            migrationBuilder.DropIndex(
                name: "IX_profit_targets_BusinessId_Month",
                table: "profit_targets");

            // Nullable, so existing rows stay valid and read as targets with no branch.
            migrationBuilder.AddColumn<Guid>(
                name: "BranchId",
                table: "profit_targets",
                type: "uuid",
                nullable: true);

            // No default is given, so every existing row gets null here.
            migrationBuilder.AddColumn<string>(
                name: "WeeklyOff",
                table: "profit_targets",
                type: "character varying(20)",
                maxLength: 20,
                nullable: true);

            // Only the primary key is declared as a constraint here. Amount as numeric(18,4)
            // allows 14 digits before the point and 4 after, such as 1234.5678.
            migrationBuilder.CreateTable(
                name: "recurring_expenses",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: false),
                    CategoryId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    DayOfMonth = table.Column<int>(type: "integer", nullable: false),
                    StartMonth = table.Column<DateOnly>(type: "date", nullable: false),
                    EndMonth = table.Column<DateOnly>(type: "date", nullable: true),
                    AutoPost = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    NextDueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    LastError = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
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
                    // Id is a uuid with no default in this migration, so each insert must supply
                    // it.
                    table.PrimaryKey("PK_recurring_expenses", x => x.Id);
                });

            // PostgreSQL unique indexes treat nulls as distinct by default. A single three-column
            // index would therefore allow duplicate rows with a null branch. This filter keeps one
            // business-wide target per business and month.
            migrationBuilder.CreateIndex(
                name: "IX_profit_targets_BusinessId_Month",
                table: "profit_targets",
                columns: new[] { "BusinessId", "Month" },
                unique: true,
                filter: "\"BranchId\" IS NULL");

            // Covers only rows that have a branch. Two branches can each hold a target for the
            // same month, alongside one business-wide target.
            migrationBuilder.CreateIndex(
                name: "IX_profit_targets_BusinessId_Month_BranchId",
                table: "profit_targets",
                columns: new[] { "BusinessId", "Month", "BranchId" },
                unique: true,
                filter: "\"BranchId\" IS NOT NULL");

            // Column order puts BusinessId first, so queries on BusinessId alone can also use this
            // index.
            migrationBuilder.CreateIndex(
                name: "IX_recurring_expenses_BusinessId_IsDeleted",
                table: "recurring_expenses",
                columns: new[] { "BusinessId", "IsDeleted" });

            // A partial index that holds only auto-posting, active, non-deleted rows, keyed by due
            // date. A query must imply the same predicate for PostgreSQL to use it.
            migrationBuilder.CreateIndex(
                name: "IX_recurring_expenses_NextDueDate",
                table: "recurring_expenses",
                column: "NextDueDate",
                filter: "\"AutoPost\" AND \"IsActive\" AND NOT \"IsDeleted\"");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes its two indexes, so they are not dropped separately.
            migrationBuilder.DropTable(
                name: "recurring_expenses");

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

            // The index is recreated without a filter. If several branch rows share a business and
            // month, they become duplicates once BranchId is gone, and building this unique index
            // fails.
            migrationBuilder.CreateIndex(
                name: "IX_profit_targets_BusinessId_Month",
                table: "profit_targets",
                columns: new[] { "BusinessId", "Month" },
                unique: true);
        }
    }
}

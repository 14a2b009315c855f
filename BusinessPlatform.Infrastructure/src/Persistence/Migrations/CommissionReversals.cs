using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261109093000_CommissionReversals")]
    public partial class CommissionReversals : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Payouts and reversals are independent tables with no key between them. Amount is
            // numeric(18,4): up to 14 digits before the point and 4 after, for example
            // 12345678901234.5678. ProviderId carries no foreign key here. Only the composite
            // index below covers it.
            migrationBuilder.CreateTable(
                name: "commission_payouts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    ProviderId = table.Column<Guid>(type: "uuid", nullable: false),
                    FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_commission_payouts", x => x.Id);
                    // Restrict means a financial account cannot be deleted while any payout still
                    // references it. Rows have to be removed or repointed first.
                    table.ForeignKey(
                        name: "FK_commission_payouts_financial_accounts_FinancialAccountId",
                        column: x => x.FinancialAccountId,
                        principalTable: "financial_accounts",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Each reversal ties a provider amount to one sales return. ProviderId is indexed but
            // has no foreign key, just as in commission_payouts.
            migrationBuilder.CreateTable(
                name: "commission_reversals",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    ProviderId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesReturnId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_commission_reversals", x => x.Id);
                    // Restrict blocks deleting a sales return that still has commission reversals
                    // recorded against it.
                    table.ForeignKey(
                        name: "FK_commission_reversals_sales_returns_SalesReturnId",
                        column: x => x.SalesReturnId,
                        principalTable: "sales_returns",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Payout numbers are unique within one business only. Two businesses may both hold the
            // same Number.
            migrationBuilder.CreateIndex(
                name: "IX_commission_payouts_BusinessId_Number",
                table: "commission_payouts",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_commission_payouts_BusinessId_ProviderId",
                table: "commission_payouts",
                columns: new[] { "BusinessId", "ProviderId" });

            migrationBuilder.CreateIndex(
                name: "IX_commission_payouts_FinancialAccountId",
                table: "commission_payouts",
                column: "FinancialAccountId");

            migrationBuilder.CreateIndex(
                name: "IX_commission_reversals_BusinessId_ProviderId",
                table: "commission_reversals",
                columns: new[] { "BusinessId", "ProviderId" });

            // This index is not unique, so one sales return may carry several reversal rows.
            migrationBuilder.CreateIndex(
                name: "IX_commission_reversals_BusinessId_SalesReturnId",
                table: "commission_reversals",
                columns: new[] { "BusinessId", "SalesReturnId" });

            // An index on SalesReturnId alone serves the foreign-key check PostgreSQL runs when a
            // sales return row is deleted or its key changes.
            migrationBuilder.CreateIndex(
                name: "IX_commission_reversals_SalesReturnId",
                table: "commission_reversals",
                column: "SalesReturnId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Neither table references the other, so the order of these two drops does not matter.
            migrationBuilder.DropTable(
                name: "commission_payouts");

            migrationBuilder.DropTable(
                name: "commission_reversals");
        }
    }
}

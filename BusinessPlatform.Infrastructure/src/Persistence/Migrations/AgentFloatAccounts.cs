/*
 * Extends the agent-transaction schema: financial accounts gain an agent flag and a provider
 * label, and agent transactions gain a cancellation time, a cash-collected fee and a client
 * reference that is unique per business. Up adds the columns first, then the index, then runs SQL
 * that backfills the new columns from existing data, so those updates depend on the columns
 * already existing. Down drops the index before the columns and does not restore any backfilled
 * values; they are lost with the dropped columns.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261111182608_AgentFloatAccounts")]
    public partial class AgentFloatAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A default is needed because the column is NOT NULL on a table that may already hold
            // rows; every existing account starts as false until the backfill below sets some to
            // true.
            migrationBuilder.AddColumn<bool>(
                name: "IsAgent",
                table: "financial_accounts",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Nullable, so accounts that are not Type 2, or whose names match none of the patterns
            // in the backfill, keep NULL.
            migrationBuilder.AddColumn<string>(
                name: "Provider",
                table: "financial_accounts",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            // Nullable, so existing rows get NULL and no cancellation time is invented for them.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "agent_transactions",
                type: "timestamp with time zone",
                nullable: true);

            // NOT NULL with a 0 default, so the column can be added before the backfill copies Fee
            // into it.
            migrationBuilder.AddColumn<decimal>(
                name: "CashFee",
                table: "agent_transactions",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so existing rows get NULL and stay outside the filtered unique index
            // below.
            migrationBuilder.AddColumn<Guid>(
                name: "ClientRef",
                table: "agent_transactions",
                type: "uuid",
                nullable: true);

            // The filter lets any number of rows share a NULL ClientRef, while a non-null
            // ClientRef may appear only once per BusinessId; a second insert with the same pair is
            // rejected.
            migrationBuilder.CreateIndex(
                name: "IX_agent_transactions_BusinessId_ClientRef",
                table: "agent_transactions",
                columns: new[] { "BusinessId", "ClientRef" },
                unique: true,
                filter: "\"ClientRef\" IS NOT NULL");

            // Existing rows carried the whole fee in Fee; treat it as cash-collected.
            // Rows without a fee keep the column default 0.
            migrationBuilder.Sql(
                "UPDATE agent_transactions SET \"CashFee\" = \"Fee\" WHERE \"Fee\" <> 0;");

            // Agent rows are identified from history: a wallet the float movements
            // touch is a dial/agent account, not the operator's own account.
            migrationBuilder.Sql(
                @"UPDATE financial_accounts f SET ""IsAgent"" = true
                  WHERE EXISTS (SELECT 1 FROM agent_transactions t
                                WHERE t.""FloatAccountId"" = f.""Id"");");

            // Infer the provider from Bangla/English account names.
            migrationBuilder.Sql(
                @"UPDATE financial_accounts SET ""Provider"" = CASE
                    WHEN ""Name"" ILIKE '%bkash%' OR ""Name"" LIKE '%বিকাশ%' THEN 'bkash'
                    WHEN ""Name"" ILIKE '%nagad%' OR ""Name"" LIKE '%নগদ%'   THEN 'nagad'
                    WHEN ""Name"" ILIKE '%rocket%' OR ""Name"" LIKE '%রকেট%' THEN 'rocket'
                    WHEN ""Name"" ILIKE '%upay%' OR ""Name"" LIKE '%উপায়%'   THEN 'upay'
                  END
                  WHERE ""Type"" = 2 AND ""Provider"" IS NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first because it depends on the ClientRef column removed below.
            migrationBuilder.DropIndex(
                name: "IX_agent_transactions_BusinessId_ClientRef",
                table: "agent_transactions");

            migrationBuilder.DropColumn(
                name: "IsAgent",
                table: "financial_accounts");

            migrationBuilder.DropColumn(
                name: "Provider",
                table: "financial_accounts");

            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "agent_transactions");

            // Dropping this column discards the cash-fee amounts, while Fee itself is left
            // unchanged.
            migrationBuilder.DropColumn(
                name: "CashFee",
                table: "agent_transactions");

            migrationBuilder.DropColumn(
                name: "ClientRef",
                table: "agent_transactions");
        }
    }
}

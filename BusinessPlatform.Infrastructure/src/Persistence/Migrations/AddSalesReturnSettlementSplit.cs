/*
 * Adds two zero-defaulted decimal columns to sales invoices and fills one of them from posted
 * journal data. Down removes both columns again.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Structured return/refund split fields on sales invoices.
///
/// Adds <c>ReturnRefunded</c> and <c>ReturnRewardRestored</c>
/// (numeric(18,4), default 0). Existing rows get <c>ReturnRefunded</c>
/// backfilled from the credit legs of the journal entries posted for their
/// sales returns, capped at the invoice's paid amount.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20260806050010_AddSalesReturnSettlementSplit")]
public partial class AddSalesReturnSettlementSplit : Migration
{
    /// <summary>
    /// Both columns must be added before the SQL runs, since the UPDATE writes ReturnRefunded.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<decimal>(
            name: "ReturnRefunded",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Nothing backfills this column, so existing rows keep the default 0.
        migrationBuilder.AddColumn<decimal>(
            name: "ReturnRewardRestored",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Sums positive credit lines of journal entries sourced from sales returns, counting only
        // lines whose account is linked to a financial account, per invoice, then caps the total
        // at PaidAmount. For example, credits 80 and 50 against an invoice with PaidAmount 100
        // give 100. Invoices without matching returns keep 0.
        migrationBuilder.Sql(@"UPDATE sales_invoices i
SET ""ReturnRefunded"" = LEAST(r.refunded, i.""PaidAmount"")
FROM (
    SELECT sr.""SalesInvoiceId"" AS invoice_id, SUM(jl.""Credit"") AS refunded
    FROM journal_entries je
    JOIN journal_lines jl ON jl.""JournalEntryId"" = je.""Id""
    JOIN financial_accounts fa ON fa.""LedgerAccountId"" = jl.""AccountId""
    JOIN sales_returns sr ON sr.""Id"" = je.""SourceDocumentId""
    WHERE je.""SourceDocumentType"" = 2   -- AllocationTargetType.SalesReturn
      AND sr.""SalesInvoiceId"" IS NOT NULL
      AND jl.""Credit"" > 0
    GROUP BY sr.""SalesInvoiceId""
) r
WHERE i.""Id"" = r.invoice_id;");
    }

    /// <summary>
    /// Dropping the columns discards the backfilled values, and a later Up recomputes them.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ReturnRefunded",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "ReturnRewardRestored",
            table: "sales_invoices");
    }
}

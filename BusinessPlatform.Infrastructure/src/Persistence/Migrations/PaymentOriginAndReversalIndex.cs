using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261005092547_PaymentOriginAndReversalIndex")]
    public partial class PaymentOriginAndReversalIndex : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Added as nullable with no default so every existing payment starts NULL, meaning
            // unknown origin. It must exist before the backfill UPDATEs below, which fill it in
            // place.
            migrationBuilder.AddColumn<Guid>(
                name: "OriginDocumentId",
                table: "payments",
                type: "uuid",
                nullable: true,
                defaultValue: null);

            // Backfill: a receipt/disbursement raised together with the document
            // (PaymentRecordingService.RecordOnCreateAsync) has no plan and is
            // bound to exactly one document allocation — its document id is
            // exactly the origin document. The 1-minute window + same
            // tenant are the accepted heuristic: a payment allocated to several
            // documents or long after its document keeps OriginDocumentId NULL
            // (unknown origin, never falsely bound).
            migrationBuilder.Sql(
                @"UPDATE payments p SET ""OriginDocumentId"" = a.""TargetDocumentId""
FROM payment_allocations a
JOIN sales_invoices d ON d.""Id"" = a.""TargetDocumentId""
WHERE a.""PaymentId"" = p.""Id"" AND a.""TargetType"" = 0 AND p.""Direction"" = 0
  AND p.""OriginDocumentId"" IS NULL AND p.""BusinessId"" = d.""BusinessId""
  AND p.""CreatedAtUtc"" <= d.""CreatedAtUtc"" + interval '1 minute'
  AND NOT EXISTS (SELECT 1 FROM payment_allocations o WHERE o.""PaymentId"" = p.""Id"" AND o.""Id"" <> a.""Id"");
UPDATE payments p SET ""OriginDocumentId"" = a.""TargetDocumentId""
FROM payment_allocations a
JOIN purchases d ON d.""Id"" = a.""TargetDocumentId""
WHERE a.""PaymentId"" = p.""Id"" AND a.""TargetType"" = 1 AND p.""Direction"" = 1
  AND p.""OriginDocumentId"" IS NULL AND p.""BusinessId"" = d.""BusinessId""
  AND p.""CreatedAtUtc"" <= d.""CreatedAtUtc"" + interval '1 minute'
  AND NOT EXISTS (SELECT 1 FROM payment_allocations o WHERE o.""PaymentId"" = p.""Id"" AND o.""Id"" <> a.""Id"");");

            // This is a partial index covering only entries that reverse another entry, so
            // ordinary entries add no index size. BusinessId leads, so per-tenant lookups by
            // reversed entry can use it. It is not unique, so it does not stop two entries
            // reversing the same one.
            migrationBuilder.CreateIndex(
                name: "IX_journal_entries_BusinessId_ReversesJournalEntryId",
                table: "journal_entries",
                columns: new[] { "BusinessId", "ReversesJournalEntryId" },
                filter: "\"ReversesJournalEntryId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down undoes Up in reverse order, dropping the index before the column.
            migrationBuilder.DropIndex(
                name: "IX_journal_entries_BusinessId_ReversesJournalEntryId",
                table: "journal_entries");

            // Dropping the column discards every origin link, including ones set after this
            // migration. Re-applying Up restores only the links the backfill heuristic can find.
            migrationBuilder.DropColumn(
                name: "OriginDocumentId",
                table: "payments");
        }
    }
}

/*
 * Maps the accounting entities to their tables and adds the indexes and constraints the database
 * enforces for them. Every index leads with BusinessId, so each rule and lookup is scoped to one
 * business. The database itself keeps document numbers, client references, account codes and
 * source postings unique. A check constraint guards each journal line's amounts.
 */
using BusinessPlatform.Domain.Accounting;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// 会計ドメインのスキーマ。会計期(FiscalYear)・VAT 納付(VatPayment)・科目表(Account)・仕訳(JournalEntry/JournalLine)。
/// </summary>
internal static class AccountingModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<FiscalYear>(e =>
        {
            e.ToTable("fiscal_years");
            // Non-unique index for finding a business's fiscal years by start date.
            e.HasIndex(x => new { x.BusinessId, x.StartDate });
        });

        b.Entity<VatPayment>(e =>
        {
            e.ToTable("vat_payments");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.ChallanNo).HasMaxLength(80);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // Non-unique index for finding a business's payments for a given year and month.
            e.HasIndex(x => new { x.BusinessId, x.PeriodYear, x.PeriodMonth });
            // 同一 ClientRef の重複行を DB で拒否し、作成を冪等に保つ安全網。
            e.HasIndex(x => new { x.BusinessId, x.ClientRef })
                .HasFilter("\"ClientRef\" IS NOT NULL").IsUnique();
        });

        b.Entity<Account>(e =>
        {
            e.ToTable("accounts");
            e.Property(x => x.Code).HasMaxLength(32);
            // ソフトデリートで物理行は残るため、同一科目CDは有効行に限って重複禁止。
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.Type });
            // Partial, non-unique index for finding control accounts by ControlType; rows with
            // IsControl false are left out.
            e.HasIndex(x => new { x.BusinessId, x.ControlType }).HasFilter("\"IsControl\" = true");
            // Self-reference: an account's ParentId points to another account, which builds the
            // chart's tree of Parent and Children.
            e.HasOne(x => x.Parent).WithMany(x => x.Children).HasForeignKey(x => x.ParentId);
        });

        b.Entity<JournalEntry>(e =>
        {
            e.ToTable("journal_entries");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Date });
            // 元文書ごとの(赤伝以外の)起票を高々1本に DB で制限する。
            e.HasIndex(x => new { x.BusinessId, x.SourceDocumentType, x.SourceDocumentId })
                .IsUnique()
                .HasFilter("\"SourceDocumentId\" IS NOT NULL AND \"IsReversal\" = false");
            // 赤伝から元仕訳を引くための非一意インデックス。
            e.HasIndex(x => new { x.BusinessId, x.ReversesJournalEntryId })
                .HasFilter("\"ReversesJournalEntryId\" IS NOT NULL");
        });

        b.Entity<JournalLine>(e =>
        {
            // Each line must be one-sided: both amounts are non-negative and at least one is zero.
            // Debit 100 with Credit 0 passes, Debit 100 with Credit 5 fails, and both zero is
            // accepted.
            e.ToTable("journal_lines", t => t.HasCheckConstraint("ck_journal_line_one_sided",
                "\"Debit\" >= 0 AND \"Credit\" >= 0 AND (\"Debit\" = 0 OR \"Credit\" = 0)"));
            e.HasIndex(x => new { x.BusinessId, x.JournalEntryId });
            e.HasIndex(x => new { x.BusinessId, x.AccountId });
            e.HasIndex(x => new { x.BusinessId, x.PartyId }).HasFilter("\"PartyId\" IS NOT NULL");
        });
    }
}

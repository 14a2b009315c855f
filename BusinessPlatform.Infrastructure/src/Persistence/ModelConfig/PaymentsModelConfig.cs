/*
 * Maps the payment entities onto Entity Framework Core tables by setting table names, column
 * lengths, decimal precision and indexes, and Configure sets up four entities in turn on the
 * ModelBuilder it is given. Each index starts with BusinessId, so lookups are scoped to one
 * business. The index filters quote column names in PostgreSQL style, so they only match while the
 * property names and column names stay the same.
 */
using BusinessPlatform.Domain.Payments;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class PaymentsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<FinancialAccount>(e =>
        {
            e.ToTable("financial_accounts");

            // The filter makes the name unique only among rows that are not soft-deleted, so a
            // deleted account's name can be reused by a new account in the same business.
            e.HasIndex(x => new { x.BusinessId, x.Name })
                .IsUnique()
                .HasFilter("\"IsDeleted\" = false");

            e.HasIndex(x => new { x.BusinessId, x.LedgerAccountId });

            e.Property(x => x.Provider).HasMaxLength(40);
            // Precision 18, 4 leaves 14 digits before the point and 4 after, so 12.3456 fits but a
            // fifth decimal place does not.
            e.Property(x => x.DeferredCommission).HasPrecision(18, 4);

            e.UseXminConcurrency();
        });

        b.Entity<Payment>(e =>
        {
            e.ToTable("payments");

            e.Property(x => x.DeferredReleased).HasPrecision(18, 4);
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Reference).HasMaxLength(128);

            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });

            // Rows with a null ClientRef are left out, so any number of payments may lack one,
            // while a repeated non-null ClientRef in one business is rejected by the database.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef })
                .IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.FinancialAccountId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.JobId })
                .HasFilter("\"JobId\" IS NOT NULL");
            e.Property(x => x.ChequeNo).HasMaxLength(40);
            e.Property(x => x.ChequeBank).HasMaxLength(100);
            // Only rows that have a ChequeStatus are indexed, so payments without one add nothing
            // to this index.
            e.HasIndex(x => new { x.BusinessId, x.ChequeStatus, x.ChequeDate })
                .HasFilter("\"ChequeStatus\" IS NOT NULL");
        });

        b.Entity<PaymentAllocation>(e =>
        {
            e.ToTable("payment_allocations");
            e.HasIndex(x => new { x.BusinessId, x.PaymentId });
            e.HasIndex(x => new { x.BusinessId, x.TargetType, x.TargetDocumentId });
        });

        b.Entity<CashCount>(e =>
        {
            e.ToTable("cash_counts");
            e.Property(x => x.Denominations).HasMaxLength(300);
            e.Property(x => x.Note).HasMaxLength(300);
            // Stored as jsonb, so the database checks that the value is valid JSON.
            e.Property(x => x.DenominationsJson).HasColumnType("jsonb");
            e.Property(x => x.ReasonText).HasMaxLength(300);
            e.HasIndex(x => new { x.BusinessId, x.FinancialAccountId, x.CreatedAtUtc });
        });
    }
}

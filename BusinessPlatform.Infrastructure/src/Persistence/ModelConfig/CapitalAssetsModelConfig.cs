/*
 * Maps the capital and asset entities (owner equity entries, loans with their installment schedule
 * and repayments, and fixed assets) to their tables, giving each its column limits and indexes.
 * Installments and repayments both hang off a loan through LoanId, and each collection is named
 * from the loan's side as well.
 */
using BusinessPlatform.Domain.Assets;
using BusinessPlatform.Domain.Capital;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// پیکربندی EF + ایندکس برای سرمایه و دارایی‌ها.
internal static class CapitalAssetsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<OwnerEquityEntry>(e =>
        {
            e.ToTable("owner_equity_entries");
            e.Property(x => x.Number).HasMaxLength(40);
            // Document numbers are unique per business. This index has no IsDeleted filter, so a
            // number stays taken even after its row is deleted.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Date });
        });

        b.Entity<Loan>(e =>
        {
            e.ToTable("loans");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Lender).HasMaxLength(160);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // Lets loan lists filter by status and then order or range by date within one
            // business.
            e.HasIndex(x => new { x.BusinessId, x.Status, x.Date });
            e.UseXminConcurrency();
        });

        b.Entity<LoanInstallment>(e =>
        {
            e.ToTable("loan_installments");
            // TotalDue is left out of the table, so EF neither stores nor loads it.
            e.Ignore(x => x.TotalDue);
            // A sequence number can appear only once within a single loan's schedule.
            e.HasIndex(x => new { x.BusinessId, x.LoanId, x.SeqNo }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.LoanId, x.Status, x.DueDate });
            // The loan's Schedule collection and LoanId describe the same relationship, so loading
            // or adding from either side refers to one foreign key.
            e.HasOne(x => x.Loan)
                .WithMany(l => l.Schedule)
                .HasForeignKey(x => x.LoanId);
        });

        b.Entity<LoanRepayment>(e =>
        {
            e.ToTable("loan_repayments");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.LoanId, x.Date });
            e.HasOne(x => x.Loan)
                .WithMany(l => l.Repayments)
                .HasForeignKey(x => x.LoanId);
        });

        b.Entity<FixedAsset>(e =>
        {
            e.ToTable("fixed_assets");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Name).HasMaxLength(160);
            // DepreciableBase and NetBookValue, like TotalDue, get no column.
            e.Ignore(x => x.DepreciableBase);
            e.Ignore(x => x.NetBookValue);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Status, x.PurchaseDate });
            e.UseXminConcurrency();
        });
    }
}

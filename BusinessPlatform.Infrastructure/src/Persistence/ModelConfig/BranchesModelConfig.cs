using BusinessPlatform.Domain.Branches;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// اسکیمای شعبه — هویت شعبه، صندوق‌ها و نوبت‌های صندوق — و غربال شعبه
// روی سندهای مالی.
internal static class BranchesModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        // The uniqueness rules below filter on IsDeleted, so a soft-deleted branch frees its code
        // and its default flag for reuse.
        b.Entity<Branch>(e =>
        {
            e.ToTable("branches");
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Code).HasMaxLength(10);
            e.Property(x => x.AddressLine).HasMaxLength(300);
            e.Property(x => x.Phone).HasMaxLength(32);
            e.Property(x => x.NumberPrefix).HasMaxLength(10);

            // کد شعبه در هر کسب‌وکار یکتاست (میان فعال‌ها).
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter(@"""IsDeleted"" = false");
            // حداکثر یک شعبه پیش‌فرض فعال در هر کسب‌وکار.
            e.HasIndex(x => x.BusinessId).IsUnique().HasFilter(@"""IsDefault"" = true AND ""IsDeleted"" = false")
                .HasDatabaseName("IX_branches_BusinessId_default");
        });

        b.Entity<Counter>(e =>
        {
            e.ToTable("counters");
            e.Property(x => x.Name).HasMaxLength(80);
            e.Property(x => x.Code).HasMaxLength(10);
            e.HasIndex(x => new { x.BusinessId, x.BranchId });
            // هیچ حساب صندوق نمی‌تواند به دو صندوق فعال وصل شود.
            e.HasIndex(x => new { x.BusinessId, x.CashAccountId }).IsUnique().HasFilter(@"""IsDeleted"" = false");
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter(@"""IsDeleted"" = false");
        });

        // Shift lookups by branch or counter read in opening-time order through the two composite
        // indexes.
        b.Entity<CounterShift>(e =>
        {
            e.ToTable("counter_shifts");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Denominations).HasMaxLength(300);
            e.Property(x => x.Note).HasMaxLength(300);
            // Unique over every row, not only active ones, so a shift number is never reused
            // within a business, even after deletion.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.BranchId, x.OpenedAtUtc });
            e.HasIndex(x => new { x.BusinessId, x.CounterId, x.OpenedAtUtc });
            // حداکثر یک نوبت باز برای هر صندوق.
            e.HasIndex(x => new { x.BusinessId, x.CounterId }).IsUnique()
                .HasFilter(@"""Status"" = 0").HasDatabaseName("IX_counter_shifts_one_open_per_counter");
            // قفل خوش‌بینانه برای ویرایش همروند نوبت.
            e.UseXminConcurrency();
        });

        // ── فهرست‌های شعبه و نوبت روی سندهای فروش و خرید.
        b.Entity<SalesInvoice>(e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));
        // Filtered to rows with a shift, so documents raised outside any shift stay out of this
        // index and lookups by shift touch only shift-bound rows.
        b.Entity<SalesInvoice>(e => e.HasIndex(x => new { x.BusinessId, x.ShiftId })
            .HasFilter(@"""ShiftId"" IS NOT NULL"));
        b.Entity<SalesReturn>(e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));
        b.Entity<SalesReturn>(e => e.HasIndex(x => new { x.BusinessId, x.ShiftId })
            .HasFilter(@"""ShiftId"" IS NOT NULL"));
        b.Entity<Domain.Purchases.Purchase>(e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));

        // ── فهرست‌های شعبه × تاریخ — «سندهای شعبه X، این ماه».
        b.Entity<Domain.Purchases.PurchaseReturn>(
            e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));
        b.Entity<Domain.Payments.Payment>(
            e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));
        b.Entity<Domain.Operations.CashbookEntry>(
            e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));

        // ── فهرست‌های تاریخ در سطح کل کسب‌وکار.
        b.Entity<SalesReturn>(e => e.HasIndex(x => new { x.BusinessId, x.Date }));
        b.Entity<Domain.Purchases.PurchaseReturn>(
            e => e.HasIndex(x => new { x.BusinessId, x.Date }));
        b.Entity<Domain.Operations.CashbookEntry>(e => e.HasIndex(x => new { x.BusinessId, x.Date }));
        b.Entity<Domain.Accounting.JournalEntry>(
            e => e.HasIndex(x => new { x.BusinessId, x.BranchId, x.Date }));
    }
}

/*
 * Maps cashbook categories, cashbook entries and recurring expenses to their tables, with indexes
 * scoped by BusinessId. Configure registers the three entities in turn on the shared ModelBuilder.
 */
using BusinessPlatform.Domain.Operations;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// Cashbook & Bills (الصندوق والفواتير): دفتر الصندوق (سند قبض/صرف) + فئات
// المصروفات + المصروفات المتكررة.
internal static class OperationsModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<CashbookCategory>(e =>
        {
            e.ToTable("cashbook_categories");
            // The filter applies uniqueness only to rows not soft-deleted, so a deleted category's
            // name can be reused for the same business and kind.
            e.HasIndex(x => new { x.BusinessId, x.Kind, x.Name }).IsUnique()
                .HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<CashbookEntry>(e =>
        {
            e.ToTable("cashbook_entries");
            e.Property(x => x.Number).HasMaxLength(40);
            // This index has no filter, so entry numbers stay unique per business even across
            // deleted rows.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Kind, x.Date });
            // Entries without a ClientRef fall outside the filter and never collide, while a
            // second non-null ClientRef for the same business fails on save.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.CategoryId, x.Date });
            // The flags sort BusinessId ascending but Date and CreatedAtUtc descending, so newest
            // entries come first within each business.
            e.HasIndex(x => new { x.BusinessId, x.Date, x.CreatedAtUtc }, "ix_cashbook_entries_date")
                .IsDescending(false, true, true);
        });

        b.Entity<RecurringExpense>(e =>
        {
            e.ToTable("recurring_expenses");
            e.Property(x => x.Name).HasMaxLength(120);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.LastError).HasMaxLength(300);
            e.HasIndex(x => new { x.BusinessId, x.IsDeleted });
            // منبع وظيفة الترحيل اليومية — فهرس جزئي صغير
            // بدل مسح الجدول كاملاً كل يوم على مستوى المنصة.
            e.HasIndex(x => x.NextDueDate)
                .HasFilter("\"AutoPost\" AND \"IsActive\" AND NOT \"IsDeleted\"");
        });
    }
}

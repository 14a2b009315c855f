using BusinessPlatform.Domain.Billing;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for recurring invoice templates.
/// </summary>
internal static class BillingModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<RecurringInvoice>(e =>
        {
            e.ToTable("recurring_invoices", t =>
            {
                // A preferred bill day is a day of the month; an interval count is at least one.
                t.HasCheckConstraint("ck_recurring_bill_day",
                    "\"BillOnDay\" IS NULL OR (\"BillOnDay\" >= 1 AND \"BillOnDay\" <= 31)");
                t.HasCheckConstraint("ck_recurring_interval_count",
                    "\"IntervalCount\" IS NULL OR \"IntervalCount\" >= 1");
            });
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // The billing run scans due templates by date.
            e.HasIndex(x => new { x.Status, x.NextRunDate });
            e.HasIndex(x => new { x.BusinessId, x.PartyId });
            e.Property(x => x.Qty).HasPrecision(18, 4);
            e.Property(x => x.Notes).HasMaxLength(1000);
            e.Property(x => x.LastError).HasMaxLength(300);
        });
    }
}

/*
 * Maps customer packs and their redemptions, and adds pack rules to products and invoice lines.
 * Check constraints make the database reject impossible session and value counts. Packs also carry
 * xmin concurrency.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Packs;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

// باقات العملاء (جلسات/قيمة) واستهلاكها.
internal static class PacksModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<CustomerPack>(e =>
        {
            e.ToTable("customer_packs");
            e.Property(x => x.Name).HasMaxLength(200);
            // Precision 18,2 stores money with two decimal places.
            e.Property(x => x.ValueTotal).HasPrecision(18, 2);
            e.Property(x => x.ValueReleased).HasPrecision(18, 2);
            e.Property(x => x.ValueExpired).HasPrecision(18, 2);
            // قيود فحص في قاعدة البيانات: لا جلسات سالبة ولا تجاوز الشراء ولا
            // إفراج أكثر من الشراء.
            e.ToTable(t =>
            {
                // Example: SessionsTotal 10 with SessionsUsed 11 is rejected, and so is a pack
                // with SessionsTotal 0.
                t.HasCheckConstraint("ck_customer_pack_sessions",
                    "\"SessionsUsed\" >= 0 AND \"SessionsUsed\" <= \"SessionsTotal\" AND \"SessionsTotal\" > 0");
                // Example: ValueTotal 100, ValueReleased 70 and ValueExpired 40 sum to 110, which
                // exceeds the total and is rejected.
                t.HasCheckConstraint("ck_customer_pack_value",
                    "\"ValueReleased\" >= 0 AND \"ValueExpired\" >= 0 AND \"ValueReleased\" + \"ValueExpired\" <= \"ValueTotal\"");
            });
            // SessionsLeft and ValueLeft are ignored so EF Core maps no column for them.
            e.Ignore(x => x.SessionsLeft);
            e.Ignore(x => x.ValueLeft);
            // The unique index lets each business create at most one pack per sales invoice line.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceLineId }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Status });
            // The partial index holds only rows with Status 0 and an expiry date.
            e.HasIndex(x => new { x.BusinessId, x.ExpiresOn })
                .HasFilter("\"Status\" = 0 AND \"ExpiresOn\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId });
            // The row's xmin system column acts as a concurrency token, so a save based on a stale
            // read of the pack throws instead of overwriting the newer row.
            e.UseXminConcurrency();
        });

        b.Entity<PackRedemption>(e =>
        {
            e.ToTable("pack_redemptions");
            e.Property(x => x.Value).HasPrecision(18, 2);
            // At most one redemption row can point at a given invoice line within a business.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceLineId }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.CustomerPackId });
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId });
        });

        // الصنف: قيد فحص لإعدادات الباقة.
        b.Entity<Product>(e =>
        {
            // Non-pack products always pass; a pack must be a service with PackSessions above 0,
            // and PackValidDays may be null but not 0 or negative.
            e.ToTable(t => t.HasCheckConstraint("ck_product_pack",
                "NOT \"IsPack\" OR (\"IsService\" AND \"PackSessions\" > 0 AND (\"PackValidDays\" IS NULL OR \"PackValidDays\" > 0))"));
        });

        b.Entity<SalesInvoiceLine>(e =>
        {
            // Only lines that redeemed a pack enter this index.
            e.HasIndex(x => new { x.BusinessId, x.RedeemedPackId }).HasFilter("\"RedeemedPackId\" IS NOT NULL");
        });
    }
}

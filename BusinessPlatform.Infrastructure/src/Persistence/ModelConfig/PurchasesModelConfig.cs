/*
 * Maps purchase orders, purchases and purchase returns, together with their line tables, onto
 * Entity Framework Core tables. Configure sets table names, lengths, precision and indexes for six
 * entities. The line entities take their quantity scale from the Qty constant, so changing it
 * changes all six quantity columns at once. Each index starts with BusinessId. The unique
 * ClientRef indexes skip nulls, so documents without a ClientRef never clash.
 */
using BusinessPlatform.Domain.Purchases;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class PurchasesModelConfig
{
    // Quantity precision: 18 digits, 6 after the decimal.
    private const int Qty = 6;

    public static void Configure(ModelBuilder b)
    {
        b.Entity<PurchaseOrder>(e =>
        {
            e.ToTable("purchase_orders");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
        });
        b.Entity<PurchaseOrderLine>(e =>
        {
            e.ToTable("purchase_order_lines");
            // Precision 18 with scale 6 leaves 12 integer digits, so the largest storable quantity
            // is 999999999999.999999.
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            // Precision 7, 4 allows values up to 999.9999, so both 0.1500 and 15.0000 fit.
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.HasIndex(x => new { x.BusinessId, x.PurchaseOrderId });
        });

        b.Entity<Purchase>(e =>
        {
            e.ToTable("purchases");
            // Kept as length-limited text rather than a jsonb column, so the database does not
            // check that the content is valid JSON and rejects anything longer than 2000
            // characters.
            e.Property(x => x.ExtraCostsJson).HasMaxLength(2000);
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.Property(x => x.SupplierInvoiceNo).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.Date });
            // Only rows with Status 1 or 2 are indexed, so PostgreSQL uses this index only for
            // queries that include a matching Status condition.
            e.HasIndex(x => new { x.BusinessId, x.DueDate })
                .HasFilter("\"Status\" IN (1,2)");
            e.UseXminConcurrency();
        });

        b.Entity<PurchaseLine>(e =>
        {
            e.ToTable("purchase_lines");
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            // Scale is written as a literal 6 rather than Qty, so changing Qty leaves this column
            // unchanged.
            e.Property(x => x.LandedUnitCost).HasPrecision(18, 6);
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.PurchaseId });
            e.HasIndex(x => new { x.BusinessId, x.ProductId });
        });

        b.Entity<PurchaseReturn>(e =>
        {
            e.ToTable("purchase_returns");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            // Returns with no linked purchase are left out of the index, which therefore covers
            // only returns tied to a purchase.
            e.HasIndex(x => new { x.BusinessId, x.PurchaseId }).HasFilter("\"PurchaseId\" IS NOT NULL");
        });
        b.Entity<PurchaseReturnLine>(e =>
        {
            e.ToTable("purchase_return_lines");
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.PurchaseReturnId });
        });
    }
}

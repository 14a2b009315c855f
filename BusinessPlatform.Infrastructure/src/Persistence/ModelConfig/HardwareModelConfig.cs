/*
 * Maps the hardware shop onto PostgreSQL: catalogue products and bundles with unique slugs, orders
 * with their lines, stock movements, and warranties with their claims. Three one-to-many links are
 * declared from the parent side: bundle to items, order to lines, and warranty to claims. One more
 * is declared from the child side, from a bundle item to its product. Several indexes are partial,
 * covering only the rows where an optional column is set or a status applies.
 */
using BusinessPlatform.Domain.Hardware;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// EF model configuration for the platform's hardware shop: catalogue, bundles, orders,
/// stock ledger and warranties.
/// </summary>
internal static class HardwareModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<HardwareProduct>(e =>
        {
            // The check constraint makes PostgreSQL reject a negative CostPrice on both insert and
            // update. Zero is allowed.
            e.ToTable("hardware_products", t =>
                t.HasCheckConstraint("ck_hardware_products_cost", "\"CostPrice\" >= 0"));
            e.Property(x => x.Kind).HasMaxLength(40);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.NameBn).HasMaxLength(200);
            // Two items never share a web address; a clash is reported as a conflict.
            e.Property(x => x.Slug).HasMaxLength(160);
            e.HasIndex(x => x.Slug).IsUnique();
            e.Property(x => x.Description).HasColumnType("text");
            e.Property(x => x.DescriptionBn).HasColumnType("text");
            e.Property(x => x.Warranty).HasMaxLength(200);
            e.Property(x => x.WarrantyBn).HasMaxLength(200);
            e.Property(x => x.Specs).HasColumnType("text");
            // text[] stores the image list as a native PostgreSQL array in a single column, not as
            // child rows.
            e.Property(x => x.Images).HasColumnType("text[]");
        });

        b.Entity<HardwareBundle>(e =>
        {
            e.ToTable("hardware_bundles");
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.NameBn).HasMaxLength(200);
            e.Property(x => x.Slug).HasMaxLength(160);
            e.HasIndex(x => x.Slug).IsUnique();
            e.Property(x => x.Description).HasColumnType("text");
            e.Property(x => x.DescriptionBn).HasColumnType("text");
            e.Property(x => x.Images).HasColumnType("text[]");
            e.Property(x => x.SoftwareKind).HasMaxLength(16);
            // Items and Bundle are the two ends of a single relationship keyed by BundleId.
            e.HasMany(x => x.Items).WithOne(x => x.Bundle).HasForeignKey(x => x.BundleId);
        });

        b.Entity<HardwareBundleItem>(e =>
        {
            e.ToTable("hardware_bundle_items");
            // This index is not unique, so the same product may appear more than once in a bundle.
            e.HasIndex(x => new { x.BundleId, x.ProductId });
            // WithMany() with no argument means the product has no collection of bundle items, so
            // the link is only navigable from the item.
            e.HasOne(x => x.Product).WithMany().HasForeignKey(x => x.ProductId);
        });

        b.Entity<HardwareOrder>(e =>
        {
            e.ToTable("hardware_orders");
            // Order numbers are unique across the whole shop, not within some smaller scope.
            e.HasIndex(x => x.Number).IsUnique();
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.CustomerPhone).HasMaxLength(32);
            e.Property(x => x.CustomerEmail).HasMaxLength(256);
            e.Property(x => x.Address).HasMaxLength(500);
            e.Property(x => x.District).HasMaxLength(60);
            e.Property(x => x.Note).HasMaxLength(1000);
            // Three characters holds a three-letter ISO 4217 currency code.
            e.Property(x => x.CurrencyCode).HasMaxLength(3);
            e.Property(x => x.PayMethod).HasMaxLength(40);
            e.Property(x => x.PayMethodLabel).HasMaxLength(120);
            e.Property(x => x.TrxId).HasMaxLength(64);
            // This partial index is not unique, so two orders can record the same transaction id.
            // It only lets such rows be found.
            e.HasIndex(x => x.TrxId).HasFilter("\"TrxId\" IS NOT NULL");
            e.Property(x => x.SenderNumber).HasMaxLength(32);
            // A retried checkout with the same key finds its first order.
            e.HasIndex(x => x.IdempotencyKey).IsUnique().HasFilter("\"IdempotencyKey\" IS NOT NULL");
            e.Property(x => x.LookupCode).HasMaxLength(40);
            // Like TrxId, the lookup code is indexed only where it is set, and it is not unique.
            e.HasIndex(x => x.LookupCode).HasFilter("\"LookupCode\" IS NOT NULL");
            e.Property(x => x.AttributionJson).HasColumnType("text");
            e.Property(x => x.CloseReason).HasMaxLength(500);
            e.Property(x => x.ShippingNote).HasMaxLength(1000);
            e.Property(x => x.SerialsJson).HasColumnType("text");
            // Serves queues by status in the order they were submitted. The next index does the
            // same by delivery time.
            e.HasIndex(x => new { x.Status, x.SubmittedAtUtc });
            e.HasIndex(x => new { x.Status, x.DeliveredAtUtc });
            e.HasMany(x => x.Lines).WithOne(x => x.Order).HasForeignKey(x => x.OrderId);
        });

        b.Entity<HardwareOrderLine>(e =>
        {
            e.ToTable("hardware_order_lines");
            e.Property(x => x.Kind).HasMaxLength(16);
            e.Property(x => x.Name).HasMaxLength(200);
            e.Property(x => x.NameBn).HasMaxLength(200);
            // Stored as text, so the database does not check that it holds valid JSON.
            e.Property(x => x.ComponentsJson).HasColumnType("text");
            e.Property(x => x.SoftwareKind).HasMaxLength(16);
            e.Property(x => x.PlanCode).HasMaxLength(40);
            e.Property(x => x.PlanName).HasMaxLength(120);
        });

        b.Entity<HardwareStockMovement>(e =>
        {
            e.ToTable("hardware_stock_movements");
            e.Property(x => x.Kind).HasMaxLength(16);
            e.Property(x => x.Supplier).HasMaxLength(200);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => new { x.ProductId, x.CreatedAtUtc });
            // Finds the stock movements tied to one order. Movements without an order stay out of
            // the index.
            e.HasIndex(x => x.OrderId).HasFilter("\"OrderId\" IS NOT NULL");
        });

        b.Entity<HardwareWarranty>(e =>
        {
            e.ToTable("hardware_warranties");
            e.Property(x => x.ProductName).HasMaxLength(200);
            e.Property(x => x.SerialNumber).HasMaxLength(120);
            e.Property(x => x.CustomerName).HasMaxLength(200);
            e.Property(x => x.CustomerPhone).HasMaxLength(32);
            e.HasIndex(x => x.OrderId);
            // Lets warranties be looked up by phone number alone, without an order id.
            e.HasIndex(x => x.CustomerPhone);
            // Claims reach their warranty through WarrantyId. The partial unique index below also
            // depends on this key.
            e.HasMany(x => x.Claims).WithOne(x => x.Warranty).HasForeignKey(x => x.WarrantyId);
        });

        b.Entity<HardwareWarrantyClaim>(e =>
        {
            e.ToTable("hardware_warranty_claims");
            e.Property(x => x.Problem).HasMaxLength(1000);
            e.Property(x => x.Resolution).HasMaxLength(1000);
            // At most one open (0) or in-repair (1) claim per unit.
            e.HasIndex(x => x.WarrantyId).IsUnique().HasFilter("\"Status\" IN (0, 1)");
        });
    }
}

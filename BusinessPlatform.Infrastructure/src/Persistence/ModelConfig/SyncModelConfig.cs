/*
 * Adds one composite index on (BusinessId, UpdatedAtUtc) to each listed entity through the given
 * ModelBuilder, and does nothing else: it sets no tables, keys or column settings. BusinessId
 * comes first so a query can match one business by equality and then read a contiguous
 * UpdatedAtUtc range from the index, already in time order.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Operations;
using BusinessPlatform.Domain.Parties;
using BusinessPlatform.Domain.Payments;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Mobile-sync indexes for the incremental pull — one composite
/// index per (BusinessId, UpdatedAtUtc) on the entities actually pulled.
/// </summary>
internal static class SyncModelConfig
{
    /// <summary>
    /// Entity&lt;T&gt;() registers the type if the model does not have it yet. HasIndex on a
    /// property set that is already indexed returns that same index rather than adding a duplicate.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        // Catalog.
        b.Entity<Category>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<Unit>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<TaxCode>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<Warehouse>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<Product>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<ProductUnit>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<ProductVariant>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<ProductBarcode>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });

        // Parties + Payments.
        b.Entity<Party>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<FinancialAccount>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });

        // Cashbook + inventory + sales — the transactional tail of the pull.
        b.Entity<CashbookCategory>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<StockBalance>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<SalesInvoice>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<Payment>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        b.Entity<CashbookEntry>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
        // A type without its own line here gets no such index from this method.
        b.Entity<StockMovement>().HasIndex(x => new { x.BusinessId, x.UpdatedAtUtc });
    }
}

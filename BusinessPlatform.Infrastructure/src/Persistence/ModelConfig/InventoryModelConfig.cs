using BusinessPlatform.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// Stock ledger + WAC bucket mapping. Decimal precision is critical: QtyBase
/// to 6 dp (supports bulk quantities like 12.345 kg w/ room to spare),
/// money to 4 dp, unit cost to 6 dp (avoids material rounding loss across
/// thousands of receipts). Don't lower these without re-checking existing
/// data.
/// </summary>
internal static class InventoryModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<ProductSerial>(e =>
        {
            e.ToTable("product_serials");

            e.Property(x => x.Serial).HasMaxLength(80);
            e.UseXminConcurrency();

            // Serials are unique only per product and business, so two products may carry the same
            // serial text.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.Serial }).IsUnique();

            // Dual-tag for dual-barcode imports (e.g. robot vacuums that
            // print two different codes on the same physical unit).
            // Nullable: most rows won't carry a second barcode and we
            // don't want a NOT-NULL UNIQUE constraint hanging over them.
            // The partial index (WHERE Serial2 IS NOT NULL) lets the
            // column grow multiple NULLs without colliding.
            e.Property(x => x.Serial2).HasMaxLength(80);
            // The explicit name pins the index name in migrations; changing it produces a
            // drop-and-create.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.Serial2 }, "ux_product_serials_serial2")
                .IsUnique()
                .HasFilter("\"Serial2\" IS NOT NULL");

            // Per-unit cost for batch-tracked scans. Mirrors the
            // ReceiptItem.UnitCost pattern — lets a CSV importer record
            // landed cost per serial when supplier prices differ across
            // batches. Nullable: non-batch-tracked items leave this null
            // (the master Product.StandardCost is the source of truth).
            e.Property(x => x.UnitCost).HasPrecision(18, 4);

            // Status-aware lookup index. Covers the two hot queries:
            // "list available serials for a product" (Picking) and "list
            // sold serials for an invoice" (post-sale print). Filters
            // omitted intentionally: the same BusinessId+ProductId+Status
            // composite serves both equality scans well.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.Status });

            // Filtered indexes on the optional reference rows so the
            // back-ref queries ("which serials feed this invoice"?)
            // stay point-lookups even with thousands of serials in the
            // table. Filter SQL must match the nullable column.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId })
                .HasFilter("\"SalesInvoiceId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.PurchaseId })
                .HasFilter("\"PurchaseId\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.AdjustmentId })
                .HasFilter("\"AdjustmentId\" IS NOT NULL");
        });

        b.Entity<StockBalance>(e =>
        {
            e.ToTable("stock_balances");
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            e.Property(x => x.MovingAvgCost).HasPrecision(18, 6);
            // The lot key. ExpiryDate is part of it: two receipts/productions of
            // the same product in the same batch but different expiries are
            // different lots, even though the dimension schema is shared.
            // Excluding the nullable columns (warehouse/variant/expiry) from the
            // key would let two NULL rows coexist as Postgres treats NULLs as
            // distinct on a plain UNIQUE.
            //
            // AreNullsDistinct(false) makes Postgres treat the columns we
            // declared as nullable (warehouse/batch/expiry) as equal when
            // NULL — a pooled (no-bin) balance is one lot. A non-nullable
            // column (variantId) is unaffected. EF can’t re-create an
            // existing index in place, so this constraint lands on a fresh
            // database; the production DB keeps its older unique key and
            // bulkers MUST upsert against the column list
            // (BusinessId, ProductId, VariantId, WarehouseId, BatchNo, ReceivedOn).
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.VariantId, x.WarehouseId, x.BatchNo, x.ReceivedOn }, "ux_stock_balances_lot")
                .IsUnique()
                .AreNullsDistinct(false);
            // Partial unique index for the unbatched common case. Postgres
            // treats every NULL as distinct so a plain ux on
            // (BusinessId, ProductId, VariantId, WarehouseId) — applied to a
            // previous revision — would let multiple rows with the same
            // composite and BatchNo='' coexist. The CSV importer and HQ
            // bridge add, reduce, and transfer all rely on a single row per
            // product+warehouse when the item isn't batch-tracked.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.VariantId, x.WarehouseId }, "ux_stock_balances_unbatched")
                .IsUnique()
                .HasFilter("\"BatchNo\" = ''")
                .AreNullsDistinct(false);
            e.HasIndex(x => new { x.BusinessId, x.WarehouseId });
            // Filtered because rows without a variant are never looked up by variant.
            e.HasIndex(x => new { x.BusinessId, x.VariantId }, "ix_stock_balances_variant")
                .HasFilter("\"VariantId\" IS NOT NULL");
            // Supports the expiring-lots query ("on-hand, not yet expired, soonest
            // first"). Filtered, since most lots carry no expiry at all.
            e.HasIndex(x => new { x.BusinessId, x.ExpiryDate })
                .HasFilter("\"ExpiryDate\" IS NOT NULL");
            // Balance rows are rewritten by add, reduce and transfer, so two writers updating the
            // same lot must conflict on this token rather than overwrite each other's quantity.
            e.UseXminConcurrency();
        });

        b.Entity<StockMovement>(e =>
        {
            e.ToTable("stock_movements");
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.QtyBaseDelta).HasPrecision(18, 6);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            e.Property(x => x.RunningQty).HasPrecision(18, 6);
            // The running value is money, so it keeps 4 dp like other amounts, while RunningQty
            // keeps the 6 dp of quantities.
            e.Property(x => x.RunningValue).HasPrecision(18, 4);
            // Product and warehouse lead so one item's history in one warehouse is read in time
            // order, which is the order RunningQty and RunningValue accumulate in.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.WarehouseId, x.OccurredAtUtc });
            // Finds every movement posted by one document, for example to reverse or display it.
            e.HasIndex(x => new { x.BusinessId, x.SourceDocumentId });
            e.HasIndex(x => new { x.BusinessId, x.OccurredAtUtc });
            // Id breaks ties between movements with the same CreatedAtUtc, giving a strict order
            // for paging through rows in insertion order.
            e.HasIndex(x => new { x.BusinessId, x.CreatedAtUtc, x.Id });
        });

        b.Entity<StockAdjustment>(e =>
        {
            e.ToTable("stock_adjustments");

            e.Property(x => x.Number).HasMaxLength(40);
            // Numbers are unique within one business only; separate businesses may reuse the same
            // number.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();

            // Mirrors the StockTransfer.ClientRef pattern. ClientRef is
            // nullable; the partial-unique filter keeps the index free to
            // grow as long as non-null refs are unique per business.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef })
                .IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");

            e.HasIndex(x => new { x.BusinessId, x.Date });

            // FK-lookup index for "which adjustment posted was reversed by
            // this one?" — without it, every reversal lookup scans the whole
            // table to find the original.
            e.HasIndex(x => new { x.BusinessId, x.ReversesAdjustmentId })
                .HasFilter("\"ReversesAdjustmentId\" IS NOT NULL");

            // Adjustment headers can be changed after creation, so concurrent edits must be
            // detected.
            e.UseXminConcurrency();
        });

        b.Entity<StockAdjustmentLine>(e =>
        {
            e.ToTable("stock_adjustment_lines");
            e.Property(x => x.QtyBaseDelta).HasPrecision(18, 6);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            // Loads all lines of one adjustment.
            e.HasIndex(x => new { x.BusinessId, x.StockAdjustmentId });
        });

        // ---------- StockTransfer (cross-branch in-transit model) ----------
        //
        // The transfer document is the source of truth for in-transit
        // stock; StockBalance is never credited until ReceiveStockTransferHandler
        // runs. The unique index on (BusinessId, Number) catches both
        // intentional duplicate-decline traps and the resumable-client-ref
        // case (the same number can't be reused after a successful insert).
        //
        // The partial in-transit index serves both "list in-transit at my
        // branches" (destination dashboard) and "list in-transit out of my
        // branches" (source dashboard) with one shape.
        b.Entity<StockTransfer>(e =>
        {
            e.ToTable("stock_transfers");
            e.Property(x => x.Number).HasMaxLength(40);
            // As with adjustments, a number that has already been inserted cannot be inserted
            // again for the same business.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.ToWarehouseId })
                .HasDatabaseName("ix_stock_transfers_in_transit")
                .HasFilter("\"Status\" = 1");  // InTransit only; small partial set

            e.Property(x => x.CloseNote).HasMaxLength(500);
        });

        b.Entity<StockTransferLine>(e =>
        {
            e.ToTable("stock_transfer_lines");
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            // Received and damaged quantities keep the same 6 dp as QtyBase so they can be
            // compared with the sent quantity exactly.
            e.Property(x => x.ReceivedQtyBase).HasPrecision(18, 6);
            e.Property(x => x.DamagedQtyBase).HasPrecision(18, 6);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            // CostAmount is the money value of the line, so it uses 4 dp while UnitCost keeps 6
            // dp.
            e.Property(x => x.CostAmount).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.StockTransferId });
        });

        // -------- ProductionBatch (Tier 3: assembly/transformation) --------
        b.Entity<ProductionBatch>(e =>
        {
            e.ToTable("production_batches");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            // 28,12 matches the width of ProductionBatchLine.Value. Summing line values into this
            // column loses no digits, whereas 18,6 would cut off the tail of each product of
            // QtyBase × UnitCost.
            e.Property(x => x.IngredientCost).HasPrecision(28, 12);
            e.Property(x => x.OtherCost).HasPrecision(18, 4);
            // Same width as IngredientCost so the output total can carry the full ingredient sum
            // plus OtherCost without rounding. UnitCost is only rounded to 6 dp after the division
            // by QtyBase.
            e.Property(x => x.OutputValue).HasPrecision(28, 12);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            // Caps the serialized list of extra costs; a payload longer than 2000 characters will
            // be rejected by the database.
            e.Property(x => x.OtherCostsJson).HasMaxLength(2000);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.CancelNote).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.Number })
                .IsUnique();
            // Lets a client retry a create with the same ClientRef and hit this index instead of
            // making a second batch; rows without a ref are not constrained.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef })
                .IsUnique()
                .HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Date });
            // Serves date-ordered history of the batches that produce one product.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.Date });
            // Concurrent status changes on the same batch must conflict rather than one silently
            // winning.
            e.UseXminConcurrency();
        });

        b.Entity<ProductionBatchLine>(e =>
        {
            e.ToTable("production_batch_lines");
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            // Stored at full product precision: 6 dp quantity × 6 dp cost gives up to 12 decimal
            // places, for example 12.345678 × 1.234567.
            e.Property(x => x.Value).HasPrecision(28, 12);
            e.HasIndex(x => new { x.BusinessId, x.ProductionBatchId });
        });

        b.Entity<ProductionBatchOutput>(e =>
        {
            e.ToTable("production_batch_outputs");
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            // 9,4 allows shares up to 99999.9999 with four decimals, for example 33.3333 for a
            // three-way split.
            e.Property(x => x.SharePercent).HasPrecision(9, 4);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);
            // Same width as the batch and line values, so output shares can be reconciled against
            // OutputValue without a rounding gap.
            e.Property(x => x.Value).HasPrecision(28, 12);
            e.HasIndex(x => new { x.BusinessId, x.ProductionBatchId });
        });

        // ---------------- StockShortfall (WAC recovery queue) ----------------
        //
        // Tier 4.0 Foundation. One row per (sale line, product, variant)
        // signal the back-dated recompute couldn't settle — either
        // CacheStale (cost exists in cache, ledger disagrees) or
        // NoPriorCost (true orphan; nothing in cache covers it).
        //
        // The partial unique index is the dedupe gate against the repeated
        // SaleCreated events a single sale can emit while still being
        // edited: first write opens the queue row, subsequent saves with
        // the same (BusinessId, SalesInvoiceLineId, ProductId, VariantId)
        // hit the unique-index and hydrate the existing row (re-open it if
        // the prior one was resolved) instead of doubling up.
        //
        // Operator-review dashboard ("what needs fixing today?") uses the
        // (BusinessId, ReviewedAtUtc, OccurredOn) composite — composite-
        // index matches both the WHERE ReviewedAt IS NULL filter and the
        // OccurredOn DESC sort without an extra sort step.
        b.Entity<StockShortfall>(e =>
        {
            e.ToTable("stock_shortfalls");
            e.Property(x => x.QtyBase).HasPrecision(18, 6);
            e.Property(x => x.UnitCost).HasPrecision(18, 6);

            // ReviewedAtUtc comes before OccurredOn so rows with the same review state sit
            // together and are already ordered by date within that group.
            e.HasIndex(x => new { x.BusinessId, x.ReviewedAtUtc, x.OccurredOn });
            // AreNullsDistinct(false) makes a NULL VariantId count as equal. A product without
            // variants therefore still gets one row per sale line, and a repeated save collides
            // instead of adding a second row.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceLineId, x.ProductId, x.VariantId })
            .IsUnique()
            .AreNullsDistinct(false);
        });
    }
}

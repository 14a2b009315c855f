/*
 * Maps the sales entities (quotations, invoices, returns, coupons, held orders, storefront orders,
 * sales channels and warranty records and claims) onto PostgreSQL tables for Entity Framework
 * Core. It sets table names, string lengths, decimal precision, indexes and one relationship. A
 * single static method receives the model builder and configures each entity in its own block.
 * Many indexes are partial. Their HasFilter predicates are raw SQL that name columns in quoted
 * PascalCase, and nothing checks them against the model, so renaming a property means editing
 * those strings by hand. Invoices and open orders pass through a concurrency helper, and warranty
 * claims map the xmin system column directly.
 */
using BusinessPlatform.Domain.Enums;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class SalesModelConfig
{
    // Line value fields — quantity scale.
    private const int Qty = 6;

    /// <summary>
    /// Each b.Entity block configures one entity on its own, so the blocks can be reordered without
    /// changing the resulting model.
    /// </summary>
    public static void Configure(ModelBuilder b)
    {
        b.Entity<Quotation>(e =>
        {
            e.ToTable("quotations");
            // The property becomes a varchar(40) column, so saving a longer number fails at the
            // database rather than being truncated.
            e.Property(x => x.Number).HasMaxLength(40);
            // The number is unique only within a business, so two businesses may both hold the
            // same number.
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            // Storefront-order reverse lookup. Partial, mirroring the invoice index below:
            // quotations without a storefront origin carry it null.
            e.HasIndex(x => new { x.BusinessId, x.StorefrontOrderId }).HasFilter("\"StorefrontOrderId\" IS NOT NULL");
            // The party index above puts PartyId before Date, so it cannot serve a date range on
            // its own. This index covers date-only queries within a business.
            e.HasIndex(x => new { x.BusinessId, x.Date });
        });

        b.Entity<QuotationLine>(e =>
        {
            e.ToTable("quotation_lines");
            // Precision 18 with scale 6 keeps 12 integer digits, so the largest storable quantity
            // is 999,999,999,999.999999.
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            // Precision 7 with scale 4 allows rates up to 999.9999.
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.HasIndex(x => new { x.BusinessId, x.QuotationId });
        });

        // Charges are snapshot rows — no FK to products/services (standalone allowed).
        b.Entity<QuotationCharge>(e =>
        {
            e.ToTable("quotation_charges");
            e.Property(x => x.Label).HasMaxLength(120);
            e.HasIndex(x => new { x.BusinessId, x.QuotationId });
        });

        b.Entity<SalesInvoice>(e =>
        {
            e.ToTable("sales_invoices");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // The serialised cost list is capped at 2000 characters, so a longer JSON payload is
            // rejected on save.
            e.Property(x => x.SaleCostsJson).HasMaxLength(2000);
            e.Property(x => x.RxDoctor).HasMaxLength(120);    // prescription details
            e.Property(x => x.RxPatient).HasMaxLength(120);
            e.Property(x => x.RxNote).HasMaxLength(500);
            // Exchange and job lookups — partial, only invoices that carry the link.
            e.HasIndex(x => new { x.BusinessId, x.ExchangeOfInvoiceId }).HasFilter("\"ExchangeOfInvoiceId\" IS NOT NULL");
            // Only invoices with a job link are indexed, so a query must include JobId IS NOT
            // NULL, or an equality on JobId, for PostgreSQL to use this partial index.
            e.HasIndex(x => new { x.BusinessId, x.JobId }).HasFilter("\"JobId\" IS NOT NULL");
            // Close-time idempotency (client invoiceNumber).
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.Status });
            e.HasIndex(x => new { x.BusinessId, x.SalesPersonId, x.Date }).HasFilter("\"SalesPersonId\" IS NOT NULL");
            // Storefront-order reverse lookup. Partial: a normal invoice has StorefrontOrderId null.
            e.HasIndex(x => new { x.BusinessId, x.StorefrontOrderId }).IsUnique().HasFilter("\"StorefrontOrderId\" IS NOT NULL");
            // EMI — the overdue-EMI index.
            e.HasIndex(x => new { x.BusinessId, x.EmiFirstDueDate }).HasFilter("\"EmiMonths\" IS NOT NULL")
                .HasDatabaseName("ix_sales_invoices_emi");
            // The column is non-nullable, with four decimal places and at most five integer digits
            // (99999.9999).
            e.Property(x => x.EmiMarkupPercent).HasPrecision(9, 4).IsRequired();
            // The two per-stage delivery filtered indexes.
            e.HasIndex(x => new { x.BusinessId, x.DeliveryStage })
                .HasFilter("\"DeliveryStage\" IN (1,2,3)").HasDatabaseName("ix_sales_invoices_out_for_delivery");
            // This index holds only rows whose DeliveryStage is exactly 4, and the
            // out-for-delivery index holds only stages 1 to 3. A query must repeat the matching
            // stage predicate to use either one.
            e.HasIndex(x => new { x.BusinessId, x.DeliveredOn })
                .HasFilter("\"DeliveryStage\" = 4").HasDatabaseName("ix_sales_invoices_delivered_on");
            // Invoice carries the serialised deferred posting.
            e.Property(x => x.DeferredPosting).HasColumnType("text");
            e.Property(x => x.CouponCode).HasMaxLength(40);
            // The value is stored as a short. The numeric value is what persists, so changing the
            // underlying numbers reinterprets existing rows.
            e.Property(x => x.CreditOverrideKind).HasConversion<short>();
            // ---- Sales-coupon tranche ----
            e.HasIndex(x => new { x.BusinessId, x.CouponId, x.PartyId }).HasFilter("\"CouponId\" IS NOT NULL");
            // Only rows whose Status is 1, 2 or 11 are indexed, so a due-date query must restrict
            // Status to those values for the index to apply.
            e.HasIndex(x => new { x.BusinessId, x.DueDate }).HasFilter("\"Status\" IN (1,2,11)"); // AR-aging read-side
            e.HasIndex(x => new { x.BusinessId, x.RecurringInvoiceId }).HasFilter("\"RecurringInvoiceId\" IS NOT NULL");
            // This allows at most one invoice per recurring schedule per date within a business.
            // Rows with Status 9 are excluded from the check, so such a row does not block another
            // invoice for the same date.
            e.HasIndex(x => new { x.BusinessId, x.RecurringInvoiceId, x.Date }).IsUnique()
                .HasFilter("\"RecurringInvoiceId\" IS NOT NULL AND \"Status\" <> 9");
            NpgsqlConcurrencyExtensions.UseXminConcurrency(e);
        });

        // ServiceProviderId and ReferrerId are denormalised copies for the filtered indexes below.
        b.Entity<SalesInvoiceLine>(e =>
        {
            e.ToTable("sales_invoice_lines");
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.Property(x => x.Note).HasMaxLength(200);
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId });
            e.HasIndex(x => new { x.BusinessId, x.ProductId });
            // Covering index matching the provider's-share query: filter on the provider then
            // project the remaining selected columns (SalesInvoiceId, CommissionAmount) so the query
            // is satisfied by an index-only scan.
            e.HasIndex(x => new { x.BusinessId, x.ServiceProviderId }, "ix_sales_invoice_lines_provider")
                .IncludeProperties(x => new { x.SalesInvoiceId, x.CommissionAmount })
                .HasFilter("\"ServiceProviderId\" IS NOT NULL");
            e.Property(x => x.ReferrerCommissionPercent).HasPrecision(7, 4).IsRequired();
            // Scale 4 on precision 18 leaves 14 integer digits for the commission amount.
            e.Property(x => x.ReferrerCommission).HasPrecision(18, 4);
            // This follows the provider index pattern. Queries filtering on ReferrerId read
            // SalesInvoiceId and ReferrerCommission straight from the index.
            e.HasIndex(x => new { x.BusinessId, x.ReferrerId }, "ix_sales_invoice_lines_referrer")
                .IncludeProperties(x => new { x.SalesInvoiceId, x.ReferrerCommission })
                .HasFilter("\"ReferrerId\" IS NOT NULL");
        });

        b.Entity<SalesReturn>(e =>
        {
            e.ToTable("sales_returns");
            e.Property(x => x.Number).HasMaxLength(40);
            // As with invoices, a repeated save carrying the same ClientRef hits this unique index
            // and fails instead of creating a second return.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.PartyId, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.SalesPersonId, x.Date }).HasFilter("\"SalesPersonId\" IS NOT NULL");
            // Returns by their source invoice.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId }).HasFilter("\"SalesInvoiceId\" IS NOT NULL");
        });

        b.Entity<SalesReturnLine>(e =>
        {
            e.ToTable("sales_return_lines");
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.QtyBase).HasPrecision(18, Qty);
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            e.Property(x => x.BatchNo).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.SalesReturnId });
        });

        // ---- Sales-coupon tranche ----
        b.Entity<SalesCoupon>(e =>
        {
            e.ToTable("sales_coupons");
            e.Property(x => x.Code).HasMaxLength(40);
            e.Property(x => x.Description).HasMaxLength(200);
            // Active-only unique code: a deleted row keeps its history
            // while the merchant reuses the string.
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = false");
        });

        // ---- Open orders (Hold lists) ----
        b.Entity<OpenOrder>(e =>
        {
            e.ToTable("open_orders");
            e.Property(x => x.Label).HasMaxLength(60);
            e.Property(x => x.BasketJson).HasColumnType("text"); // unbounded basket payload
            // PostgreSQL B-tree indexes store nulls, so a per-branch lookup with ClosedAtUtc IS
            // NULL can use this index as well as ranges on the close time.
            e.HasIndex(x => new { x.BusinessId, x.BranchId, x.ClosedAtUtc });
            // Uniqueness is on SalesInvoiceId, so a given invoice can be linked from at most one
            // open order.
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId }).IsUnique()
                .HasFilter("\"SalesInvoiceId\" IS NOT NULL"); // closed at most once
            NpgsqlConcurrencyExtensions.UseXminConcurrency(e); // optimistic concurrency
        });

        // ---- Storefront orders ----
        b.Entity<StorefrontOrder>(e =>
        {
            e.ToTable("storefront_orders");
            e.Property(x => x.Number).HasMaxLength(40);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.Property(x => x.Phone).HasMaxLength(32);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.CouponCode).HasMaxLength(40);
            e.Property(x => x.DeliveryAddress).HasMaxLength(300);
            e.Property(x => x.OtherChargeLabel).HasMaxLength(60);
            e.Property(x => x.TaxRate).HasPrecision(7, 4);
            // Status comes before Date, so listing orders of one status in date order uses this
            // index directly.
            e.HasIndex(x => new { x.BusinessId, x.Status, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.PartyId });
            // This is a one-to-many link with no navigation back from the line. StorefrontOrderId
            // on each line is the foreign key to its order.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.StorefrontOrderId);
        });

        b.Entity<StorefrontOrderLine>(e =>
        {
            e.ToTable("storefront_order_lines");
            e.Property(x => x.ProductName).HasMaxLength(200);
            e.Property(x => x.VariantName).HasMaxLength(120);
            e.Property(x => x.UnitSymbol).HasMaxLength(20);
            e.HasIndex(x => new { x.BusinessId, x.StorefrontOrderId });
        });

        // ---- Sales channels ----
        b.Entity<SalesChannel>(e =>
        {
            e.ToTable("sales_channels");
            e.Property(x => x.Name).HasMaxLength(80);
            e.Property(x => x.PlatformUrl).HasMaxLength(300);
            // Precision 5 with scale 2 caps the percentage at 999.99. Rows inserted without a
            // value get 0 from the database default.
            e.Property(x => x.CommissionPercent).HasPrecision(5, 2).HasDefaultValue(0m);
            // The index serves the active-channel list for a business in SortOrder without a
            // separate sort.
            e.HasIndex(x => new { x.BusinessId, x.IsActive, x.SortOrder }); // per-tenant active list
        });

        // ---- Warranty: shipment-scoped records + claims ----
        // The partial-unique open-claim index is the DB backstop against a second open claim.
        b.Entity<WarrantyRecord>(e =>
        {
            e.ToTable("warranty_records");
            e.Property(x => x.Qty).HasPrecision(18, Qty);
            e.Property(x => x.Serial).HasMaxLength(120);
            e.HasIndex(x => new { x.BusinessId, x.SalesInvoiceId });
            // Serial lookups are scoped only by business, so they find records across all
            // invoices.
            e.HasIndex(x => new { x.BusinessId, x.Serial });
            e.HasIndex(x => new { x.BusinessId, x.EndDate });
        });

        b.Entity<WarrantyClaim>(e =>
        {
            e.ToTable("warranty_claims");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Serial).HasMaxLength(120);
            e.Property(x => x.ReplacementSerial).HasMaxLength(120);
            e.Property(x => x.VendorUnitSerial).HasMaxLength(120);
            e.Property(x => x.Fault).HasMaxLength(500);
            e.Property(x => x.Notes).HasMaxLength(1000);
            // Money amounts on claims keep four decimal places and 14 integer digits.
            e.Property(x => x.ReplacementCost).HasPrecision(18, 4);
            e.Property(x => x.ReceivableAmount).HasPrecision(18, 4);
            e.Property(x => x.VendorUnitValue).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // This supports listing claims of a status ordered or ranged by received date.
            e.HasIndex(x => new { x.BusinessId, x.Status, x.ReceivedOn });
            e.HasIndex(x => new { x.BusinessId, x.Serial });
            // DB-level one-open-claim-per-unit backstop.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.Serial }, "ux_warranty_claims_open")
                .IsUnique()
                .HasFilter("\"Status\" IN (0, 1, 2)");
            // PostgreSQL changes xmin on every row update. EF Core includes the value it read in
            // the UPDATE or DELETE condition, so a concurrent change leaves zero rows affected and
            // raises a concurrency exception.
            e.Property<uint>("xmin").IsRowVersion();
        });
    }
}

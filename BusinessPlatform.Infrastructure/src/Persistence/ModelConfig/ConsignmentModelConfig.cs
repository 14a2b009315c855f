/*
 * Maps consignment lots, lot lines, settlements with their charges and advance links, and
 * standalone advances to PostgreSQL tables. It sets decimal precision, text limits, per-business
 * indexes, cascade rules and a quantity check. Every index starts with BusinessId, so lookups stay
 * scoped to one business.
 */
using BusinessPlatform.Domain.Consignment;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

/// <summary>
/// সম্ভার (consignment) — লট, নিষ্পত্তি ও অগ্রিমের মডেল কনফিগারেশন।
/// </summary>
internal static class ConsignmentModelConfig
{
    private const int Qty = 6;

    public static void Configure(ModelBuilder b)
    {
        b.Entity<ConsignmentLot>(e =>
        {
            e.ToTable("consignment_lots");
            e.Property(x => x.Number).HasMaxLength(40);
            // Precision 7 with scale 4 holds percentages up to 999.9999, while the per-unit
            // commission gets 18 digits.
            e.Property(x => x.CommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.CommissionPerUnit).HasPrecision(18, 4);
            e.Property(x => x.Note).HasMaxLength(500);
            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            // Rows without a ClientRef are exempt, but two equal non-null values within one
            // business are rejected; the filter names the quoted column, so renaming the property
            // means updating this string.
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.Status, x.Date });
            e.HasIndex(x => new { x.BusinessId, x.ConsignorPartyId, x.Date });

            // Deleting a lot deletes its lines in the database too.
            e.HasMany(x => x.Lines).WithOne(l => l.Lot)
                .HasForeignKey(l => l.ConsignmentLotId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<ConsignmentLotLine>(e =>
        {
            e.ToTable("consignment_lot_lines");
            // Six decimal places match the 0.000001 slack in the check constraint below: received
            // 10 with sold 6, returned 3 and wasted 1 sums to 10 and passes, while a total of
            // 10.00001 fails.
            e.Property(x => x.QtyReceived).HasPrecision(18, 6);
            e.Property(x => x.QtySold).HasPrecision(18, 6);
            e.Property(x => x.QtyReturned).HasPrecision(18, 6);
            e.Property(x => x.QtyWasted).HasPrecision(18, 6);
            // Remaining has no column, so it cannot appear in queries EF translates to SQL.
            e.Ignore(x => x.Remaining);

            e.HasIndex(x => new { x.BusinessId, x.ConsignmentLotId });
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.VariantId });

            e.UseXminConcurrency();

            // QtySold + QtyReturned + QtyWasted <= QtyReceived — ডিএলএ-বহিভূত পরিবর্তনের বিরুদ্ধেও অপরিবর্তনীয় রক্ষা।
            e.ToTable(t => t.HasCheckConstraint("ck_consignment_lot_line_qty",
                "\"QtySold\" >= 0 AND \"QtyReturned\" >= 0 AND \"QtyWasted\" >= 0 AND \"QtySold\" + \"QtyReturned\" + \"QtyWasted\" <= \"QtyReceived\" + 0.000001"));
        });

        b.Entity<ConsignmentSettlement>(e =>
        {
            e.ToTable("consignment_settlements");
            e.Property(x => x.Number).HasMaxLength(40);
            e.Property(x => x.Note).HasMaxLength(500);
            e.Property(x => x.CommissionPercent).HasPrecision(7, 4);
            e.Property(x => x.CommissionPerUnit).HasPrecision(18, 4);
            e.Property(x => x.QtySold).HasPrecision(18, 6);

            e.HasIndex(x => new { x.BusinessId, x.Number }).IsUnique();
            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            // Among a business's settlements whose Status is not 9, each lot may have at most one;
            // rows with Status 9 are outside this uniqueness.
            e.HasIndex(x => new { x.BusinessId, x.ConsignmentLotId }).IsUnique().HasFilter("\"Status\" <> 9");
            e.HasIndex(x => new { x.BusinessId, x.ConsignorPartyId, x.Date });

            // Charges and advance links have no navigation back to the settlement and are deleted
            // with it.
            e.HasMany(x => x.Charges).WithOne()
                .HasForeignKey(c => c.ConsignmentSettlementId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasMany(x => x.Advances).WithOne()
                .HasForeignKey(c => c.ConsignmentSettlementId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        b.Entity<ConsignmentSettlementCharge>(e =>
        {
            e.ToTable("consignment_settlement_charges");
            e.Property(x => x.Label).HasMaxLength(80);
            e.Property(x => x.RatePerUnit).HasPrecision(18, 6);

            e.HasIndex(x => new { x.BusinessId, x.ConsignmentSettlementId });
        });

        b.Entity<ConsignmentSettlementAdvance>(e =>
        {
            e.ToTable("consignment_settlement_advances");

            e.HasIndex(x => new { x.BusinessId, x.ConsignmentSettlementId });
            e.HasIndex(x => new { x.BusinessId, x.ConsignmentAdvanceId });
        });

        b.Entity<ConsignmentAdvance>(e =>
        {
            e.ToTable("consignment_advances");
            e.Property(x => x.Note).HasMaxLength(500);

            e.HasIndex(x => new { x.BusinessId, x.ClientRef }).IsUnique().HasFilter("\"ClientRef\" IS NOT NULL");
            e.HasIndex(x => new { x.BusinessId, x.ConsignorPartyId, x.Date });

            // Outstanding has no column and cannot be used in SQL-translated queries.
            e.Ignore(x => x.Outstanding);
        });

        // সম্ভার-চালান লাইনে ডুপ্লিকেট-রক্ষা (এক-বার-বিক্রয়) হট লুকআপ — আবশ্যিক ইন্ডেক্স।
        b.Entity<SalesInvoiceLine>(e =>
        {
            // Non-unique and limited to invoice lines that reference a lot, so lines without one
            // add no index entries.
            e.HasIndex(x => new { x.BusinessId, x.ConsignmentLotId }).HasFilter("\"ConsignmentLotId\" IS NOT NULL");
        });
    }
}

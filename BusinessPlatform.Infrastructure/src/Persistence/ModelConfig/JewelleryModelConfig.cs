/*
 * Maps jewellery pricing onto the PostgreSQL schema through EF Core: a daily gold rate table, a
 * log of rate changes, and column sizes for gold fields on products, serials, invoice lines and
 * invoices. Configure only adds settings to the ModelBuilder it receives, so it has effect only
 * when called while that model is built.
 */
using BusinessPlatform.Domain.Catalog;
using BusinessPlatform.Domain.Inventory;
using BusinessPlatform.Domain.Jewellery;
using BusinessPlatform.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class JewelleryModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        b.Entity<GoldRate>(e =>
        {
            e.ToTable("gold_rates");
            e.Property(x => x.Karat).HasMaxLength(30);
            e.Property(x => x.SellPerVori).HasPrecision(18, 4);
            e.Property(x => x.BuyPerVori).HasPrecision(18, 4);
            // At most one rate per business, date and karat; saving a second row with the same
            // three values fails with a unique violation.
            e.HasIndex(x => new { x.BusinessId, x.Date, x.Karat }).IsUnique();
            // Uses PostgreSQL's xmin system column as a concurrency token, so of two edits to the
            // same rate row only one saves and the other raises a concurrency exception.
            e.UseXminConcurrency();
        });

        b.Entity<GoldRateChange>(e =>
        {
            e.ToTable("gold_rate_changes");
            e.Property(x => x.Karat).HasMaxLength(30);
            e.Property(x => x.OldSellPerVori).HasPrecision(18, 4);
            e.Property(x => x.OldBuyPerVori).HasPrecision(18, 4);
            e.Property(x => x.NewSellPerVori).HasPrecision(18, 4);
            e.Property(x => x.NewBuyPerVori).HasPrecision(18, 4);
            // Not unique, so several changes for one karat on the same day can be logged.
            e.HasIndex(x => new { x.BusinessId, x.Date, x.Karat });
        });

        b.Entity<Product>(e =>
        {
            e.Property(x => x.GoldKarat).HasMaxLength(30);
            e.Property(x => x.MakingValue).HasPrecision(18, 4);
        });

        b.Entity<ProductSerial>(e =>
        {
            // Precision 12 with scale 3 allows nine whole digits and three decimals, such as
            // 123.456.
            e.Property(x => x.WeightRoti).HasPrecision(12, 3);
            e.Property(x => x.Karat).HasMaxLength(30);
            e.Property(x => x.MakingValue).HasPrecision(18, 4);
            e.Property(x => x.ExtraCharge).HasPrecision(18, 4);
        });

        b.Entity<SalesInvoiceLine>(e =>
        {
            e.Property(x => x.GoldWeightRoti).HasPrecision(12, 3);
            e.Property(x => x.GoldKarat).HasMaxLength(30);
            e.Property(x => x.GoldRatePerVori).HasPrecision(18, 4);
            e.Property(x => x.GoldValue).HasPrecision(18, 4);
            e.Property(x => x.MakingValue).HasPrecision(18, 4);
            e.Property(x => x.MakingAmount).HasPrecision(18, 4);
            e.Property(x => x.ExtraCharge).HasPrecision(18, 4);
        });

        b.Entity<SalesInvoice>(e =>
        {
            e.Property(x => x.OldGoldTotal).HasPrecision(18, 4);
            e.Property(x => x.OldGoldContra).HasPrecision(18, 4);
            e.Property(x => x.OldGoldJson);
        });
    }
}

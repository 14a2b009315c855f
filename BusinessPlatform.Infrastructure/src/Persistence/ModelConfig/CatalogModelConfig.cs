/*
 * Maps the catalog entities to PostgreSQL tables through EF Core: table names, string lengths,
 * decimal precision, indexes and relationships. Most indexes lead with BusinessId, so lookups
 * within one business can use them. Most unique indexes carry a filter on IsDeleted being false,
 * so a soft-deleted row no longer blocks a new row with the same name, code or SKU. Configure only
 * registers mapping on the given ModelBuilder and returns nothing.
 */
using BusinessPlatform.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace BusinessPlatform.Infrastructure.Persistence.ModelConfig;

internal static class CatalogModelConfig
{
    public static void Configure(ModelBuilder b)
    {
        // The trigram extension supplies the gin_trgm_ops operator class used by the medicine
        // search index further down, so that index cannot be created without it.
        b.HasPostgresExtension("pg_trgm");

        b.Entity<Category>(e =>
        {
            e.ToTable("categories");
            // Leading with BusinessId then ParentId serves queries that list one parent's children
            // within a business.
            e.HasIndex(x => new { x.BusinessId, x.ParentId });
            e.HasIndex(x => new { x.BusinessId, x.Name });
            // Category references itself, so a tree of categories is held through ParentId with
            // Children as the inverse collection.
            e.HasOne(x => x.Parent).WithMany(x => x.Children).HasForeignKey(x => x.ParentId);
        });

        b.Entity<Brand>(e =>
        {
            e.ToTable("brands");
            // Column names inside filters are double-quoted because PostgreSQL folds unquoted
            // identifiers to lower case, and these columns keep their property casing.
            e.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique().HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<Unit>(e =>
        {
            e.ToTable("units");
            e.Property(x => x.Symbol).HasMaxLength(16);
            e.HasIndex(x => new { x.BusinessId, x.Symbol }).IsUnique().HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<TaxCode>(e =>
        {
            e.ToTable("tax_codes");
            // Precision 7 with scale 4 leaves three digits before the point, so the largest
            // storable rate is 999.9999.
            e.Property(x => x.Rate).HasPrecision(7, 4);
            e.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique().HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<Product>(e =>
        {
            e.ToTable("products");
            e.Property(x => x.Sku).HasMaxLength(64);
            e.Property(x => x.Description).HasMaxLength(2000);
            e.Property(x => x.ReorderLevel).HasPrecision(18, 6);
            e.Property(x => x.Fits).HasMaxLength(300);
            e.Property(x => x.SerialLabel).HasMaxLength(30);
            e.Property(x => x.Serial2Label).HasMaxLength(30);
            e.Property(x => x.TradeCostRatesJson).HasMaxLength(1500);
            e.Property(x => x.SecondaryUnitFactor).HasPrecision(18, 6);
            e.Property(x => x.SecondarySalePrice).HasPrecision(18, 4);
            e.Property(x => x.ScaleCode).HasMaxLength(8);
            // Only rows that have a ScaleCode and are not deleted take part, so any number of
            // products may have no scale code while each set code stays unique within a business.
            e.HasIndex(x => new { x.BusinessId, x.ScaleCode })
             .IsUnique()
             .HasFilter("\"ScaleCode\" IS NOT NULL AND \"IsDeleted\" = false")
             .HasDatabaseName("IX_products_scale_code");
            e.Property(x => x.FollowUpLabel).HasMaxLength(60);
            e.HasIndex(x => new { x.BusinessId, x.Sku }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.CategoryId });
            e.HasIndex(x => new { x.BusinessId, x.Name });
            e.HasIndex(x => new { x.BusinessId, x.IsActive });
            // Public-storefront listing index.
            e.HasIndex(x => new { x.BusinessId, x.ShowInStore, x.Name })
             .HasFilter("\"ShowInStore\" = true AND \"IsDeleted\" = false")
             .HasDatabaseName("IX_products_store_listing");
            // MedicineId is an opt-in pharma link. No navigation.
            e.HasOne<Medicine>()
             .WithMany()
             .HasForeignKey(x => x.MedicineId);
        });

        b.Entity<ProductUnit>(e =>
        {
            e.ToTable("product_units");
            e.Property(x => x.ConversionToBase).HasPrecision(18, 6);
            // This unique index has no soft-delete filter, so every row counts toward the
            // uniqueness of the product and unit pair.
            e.HasIndex(x => new { x.BusinessId, x.ProductId, x.UnitId }).IsUnique();
        });

        b.Entity<ProductVariant>(e =>
        {
            e.ToTable("product_variants");
            e.Property(x => x.Sku).HasMaxLength(64);
            // Stored as jsonb, so PostgreSQL parses and validates the JSON on write.
            e.Property(x => x.AttributesJson).HasColumnType("jsonb");
            e.Property(x => x.ReorderLevelOverride).HasPrecision(18, 6);
            e.Property(x => x.SecondaryPriceOverride).HasPrecision(18, 4);
            e.HasIndex(x => new { x.BusinessId, x.Sku }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.ProductId });
        });

        b.Entity<ComboComponent>(e =>
        {
            e.ToTable("combo_components");
            e.Property(x => x.Qty).HasPrecision(18, 6);
            // Deleting a combo product also deletes its component rows.
            e.HasOne(x => x.ComboProduct).WithMany(p => p.ComboComponents).HasForeignKey(x => x.ComboProductId).OnDelete(DeleteBehavior.Cascade);
            e.HasIndex(x => new { x.BusinessId, x.ComboProductId });
        });

        b.Entity<ProductBarcode>(e =>
        {
            e.ToTable("product_barcodes");
            e.Property(x => x.Barcode).HasMaxLength(64);
            e.HasIndex(x => new { x.BusinessId, x.Barcode }).IsUnique().HasFilter("\"IsDeleted\" = false");
            e.HasIndex(x => new { x.BusinessId, x.ProductId });
        });

        b.Entity<Warehouse>(e =>
        {
            e.ToTable("warehouses");
            e.Property(x => x.Code).HasMaxLength(32);
            e.HasIndex(x => new { x.BusinessId, x.Code }).IsUnique().HasFilter("\"IsDeleted\" = false");
            // AreNullsDistinct(false) makes rows with a null BranchId count as equal, so each
            // business gets at most one default warehouse without a branch as well as at most one
            // per branch.
            e.HasIndex(x => new { x.BusinessId, x.BranchId }, "ux_warehouses_default_per_branch")
             .IsUnique()
             .AreNullsDistinct(false)
             .HasFilter("\"IsDefault\" AND NOT \"IsDeleted\"");
        });

        b.Entity<PriceList>(e =>
        {
            e.ToTable("price_lists");
            e.HasIndex(x => new { x.BusinessId, x.Name }).IsUnique().HasFilter("\"IsDeleted\" = false");
        });

        b.Entity<PriceListItem>(e =>
        {
            e.ToTable("price_list_items");
            e.HasIndex(x => new { x.BusinessId, x.PriceListId, x.ProductId, x.VariantId, x.UnitId }).IsUnique();
        });

        b.Entity<Medicine>(e =>
        {
            e.ToTable("medicines");
            e.Property(x => x.Strength).HasMaxLength(128);
            e.Property(x => x.DosageForm).HasMaxLength(128);
            e.Property(x => x.PackSize).HasMaxLength(64);
            e.Property(x => x.UnitPrice).HasPrecision(18, 4);
            e.Property(x => x.StripPrice).HasPrecision(18, 4);
            e.Property(x => x.PackPrice).HasPrecision(18, 4);
            // Unlike the other catalog indexes this one is not scoped by BusinessId, so a MedexId
            // is unique across the whole table.
            e.HasIndex(x => x.MedexId).IsUnique();

            // Generated column.
            e.Property(x => x.SearchText)
                .HasColumnType("text")
                .HasComputedColumnSql("\"Name\" || ' ' || COALESCE(\"GenericName\", '') || ' ' || COALESCE(\"CompanyName\", '')", stored: true);
            // SearchText is a stored generated column joining Name, GenericName and CompanyName
            // with spaces, where COALESCE keeps a null part from nulling the whole value: Name
            // "A", GenericName null, CompanyName "C" gives "A  C". The GIN trigram index lets
            // substring and similarity searches use that text.
            e.HasIndex(x => x.SearchText)
             .HasMethod("gin")
             .HasOperators("gin_trgm_ops");
        });
    }
}

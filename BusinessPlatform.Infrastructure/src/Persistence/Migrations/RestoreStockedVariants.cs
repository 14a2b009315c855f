/*
 * Runs one raw PostgreSQL statement that undeletes soft-deleted product variants whose stock
 * balances still sum to a nonzero quantity, then marks their parent products as having variants;
 * Down is empty, so rolling back leaves the restored rows as they are.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260930120000_RestoreStockedVariants")]
    public partial class RestoreStockedVariants : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The stocked CTE keeps variants whose balance rows net to nonzero, so a variant with
            // +5 and -5 is left out. The restored CTE skips a variant when a live variant in the
            // same business has the same SKU, ignoring case. Among deleted stocked variants with
            // exactly the same SKU, it revives only the one with the lowest Id: with ids 7 and 9
            // and no live clash, only 7 returns. The outer UPDATE takes ProductIds from RETURNING
            // and changes only products whose HasVariants is false.
            migrationBuilder.Sql(@"
WITH stocked AS (
    SELECT b.""VariantId""
      FROM stock_balances b
     WHERE b.""VariantId"" IS NOT NULL
     GROUP BY b.""VariantId""
    HAVING sum(b.""QtyBase"") <> 0
),
restored AS (
    UPDATE product_variants v
       SET ""IsDeleted"" = false, ""DeletedAtUtc"" = NULL, ""UpdatedAtUtc"" = now()
      FROM stocked s
     WHERE v.""Id"" = s.""VariantId""
       AND v.""IsDeleted"" = true
       AND NOT EXISTS (SELECT 1 FROM product_variants o
                        WHERE o.""BusinessId"" = v.""BusinessId"" AND o.""IsDeleted"" = false
                          AND lower(o.""Sku"") = lower(v.""Sku"") AND o.""Id"" <> v.""Id"")
       AND NOT EXISTS (SELECT 1 FROM product_variants d JOIN stocked ds ON ds.""VariantId"" = d.""Id""
                        WHERE d.""BusinessId"" = v.""BusinessId"" AND d.""IsDeleted"" = true
                          AND d.""Sku"" = v.""Sku"" AND d.""Id"" < v.""Id"")
    RETURNING v.""ProductId""
)
UPDATE products p
   SET ""HasVariants"" = true, ""UpdatedAtUtc"" = now()
 WHERE p.""Id"" IN (SELECT ""ProductId"" FROM restored) AND p.""HasVariants"" = false;
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

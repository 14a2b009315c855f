/*
 * Adds two return-tracking amount columns to purchases and one goods-amount column to sales
 * returns through raw SQL, each a four-decimal numeric that starts at 0. Down drops the same three
 * columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    /// <summary>
    /// SalesReturn.GoodsTotal: iadedeki MAL tutarı.
    /// Purchases.ReturnSettled / ReturnedTotal: alımın iade akümülasyonu.
    /// Mevcut satırlarda 0 kalır.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260820152647_AddPurchaseReturnAccumulatorsAndReturnGoodsTotal")]
    public partial class AddPurchaseReturnAccumulatorsAndReturnGoodsTotal : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // IF NOT EXISTS turns each ADD into a no-op when the column is already there. DEFAULT
            // 0 fills existing rows, so NOT NULL holds without a separate backfill. The quoted
            // names keep their exact casing.
            migrationBuilder.Sql(@"ALTER TABLE ""sales_returns"" ADD COLUMN IF NOT EXISTS ""GoodsTotal""    numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""purchases""     ADD COLUMN IF NOT EXISTS ""ReturnSettled"" numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""purchases""     ADD COLUMN IF NOT EXISTS ""ReturnedTotal"" numeric(18,4) NOT NULL DEFAULT 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards the stored amounts, so running Up again brings them back as 0.
            migrationBuilder.DropColumn("GoodsTotal", "sales_returns");
            migrationBuilder.DropColumn("ReturnSettled", "purchases");
            migrationBuilder.DropColumn("ReturnedTotal", "purchases");
        }
    }
}

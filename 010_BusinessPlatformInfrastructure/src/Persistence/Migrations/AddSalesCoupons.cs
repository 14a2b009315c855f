using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddSalesCoupons : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverts the coupon schema: drops the coupon table, then the coupon index on
            // invoices, then the coupon columns on returns and invoices. Any data stored in them
            // is lost.
            migrationBuilder.DropTable(
                name: "sales_coupons");

            // The index covers CouponId, so it is dropped before that column.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_CouponId_PartyId",
                table: "sales_invoices");


            migrationBuilder.DropColumn(
                name: "CouponReversed",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CouponCode",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CouponDiscount",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CouponId",
                table: "sales_invoices");

        }
    }
}

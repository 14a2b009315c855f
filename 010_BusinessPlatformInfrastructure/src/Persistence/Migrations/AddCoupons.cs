#pragma warning disable CS8618, CS0618, CS1591
// Миграция добавления купонов.

using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Купоны.
    /// Добавляет таблицы 'coupons', 'coupon_redemptions', колонки 'subscription_payments'
    /// 'CouponId', 'DiscountAmount'.
    /// </summary>
    public partial class AddCoupons : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The foreign key must go first, since PostgreSQL refuses to drop the coupons table
            // while subscription_payments still references it.
            migrationBuilder.DropForeignKey(
                name: "FK_subscription_payments_coupons_CouponId",
                table: "subscription_payments");

            // Dropped before coupons, so any reference it holds to coupons is gone first.
            migrationBuilder.DropTable(
                name: "coupon_redemptions");

            migrationBuilder.DropTable(
                name: "coupons");

            migrationBuilder.DropIndex(
                name: "IX_subscription_payments_CouponId",
                table: "subscription_payments");

            // Existing coupon links on payments are lost on revert.
            migrationBuilder.DropColumn(
                name: "CouponId",
                table: "subscription_payments");

            // Recorded discount amounts are discarded permanently by this revert.
            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "subscription_payments");
        }
    }
}

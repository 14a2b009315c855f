/*
 * Adds coupon support to the database schema. Up adds two columns to subscription_payments,
 * creates the coupons and coupon_redemptions tables, indexes the lookup columns, and only then
 * links subscription_payments to coupons, because that foreign key needs the coupons table to
 * exist. Down undoes these steps in reverse dependency order: each foreign key is dropped before
 * the table it points at. Both methods target PostgreSQL column types such as uuid, numeric and
 * timestamp with time zone.
 */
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
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260804093000_AddCoupons")]
    public partial class AddCoupons : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing payment rows stay valid with no coupon. Its foreign key is
            // added at the end of Up, once coupons exists.
            migrationBuilder.AddColumn<Guid>(
                name: "CouponId",
                table: "subscription_payments",
                type: "uuid",
                nullable: true);

            // Non-nullable with a default of 0, so every existing payment row is filled with a
            // zero discount when the column is added. numeric(18,4) keeps four decimal places, so
            // 12.3456 is stored exactly.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "subscription_payments",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Type, AppliesTo and AppliesToCycle are stored as plain integers. The amount and
            // limit columns are nullable, while Value is required. The audit columns follow the
            // same pattern as in coupon_redemptions: creation fields are required and update
            // fields are nullable.
            migrationBuilder.CreateTable(
                name: "coupons",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Description = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    MaxDiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    MinPurchaseAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    AppliesTo = table.Column<int>(type: "integer", nullable: false),
                    AppliesToCycle = table.Column<int>(type: "integer", nullable: true),
                    AppliesToPlanId = table.Column<Guid>(type: "uuid", nullable: true),
                    MaxRedemptions = table.Column<int>(type: "integer", nullable: true),
                    PerUserLimit = table.Column<int>(type: "integer", nullable: true),
                    ValidFromUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    ValidUntilUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    IsPublic = table.Column<bool>(type: "boolean", nullable: false),
                    AutoApply = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Id has no default value, so the application must supply the GUID on every
                    // insert.
                    table.PrimaryKey("PK_coupons", x => x.Id);
                });

            // Only CouponId is required and bound by a foreign key here. The owner, the two
            // payment references and BuyerPhone are nullable columns with no constraints declared
            // in this migration.
            migrationBuilder.CreateTable(
                name: "coupon_redemptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CouponId = table.Column<Guid>(type: "uuid", nullable: false),
                    OwnerUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    SubscriptionPaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    DesktopLicensePaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    BuyerPhone = table.Column<string>(type: "character varying(32)", maxLength: 32, nullable: true),
                    DiscountAmount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_coupon_redemptions", x => x.Id);
                    // With Restrict, the database refuses to delete a coupon while any redemption
                    // row still references it.
                    table.ForeignKey(
                        name: "FK_coupon_redemptions_coupons_CouponId",
                        column: x => x.CouponId,
                        principalTable: "coupons",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Indexes the new foreign key column, so payments can be found by coupon without
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_subscription_payments_CouponId",
                table: "subscription_payments",
                column: "CouponId");

            // This composite index is not unique, so the database itself allows several
            // redemptions of one coupon by the same owner. Because CouponId is the leading column,
            // the index also serves lookups by coupon alone.
            migrationBuilder.CreateIndex(
                name: "IX_coupon_redemptions_CouponId_OwnerUserId",
                table: "coupon_redemptions",
                columns: new[] { "CouponId", "OwnerUserId" });

            // Supports finding the redemption that belongs to a given subscription payment.
            migrationBuilder.CreateIndex(
                name: "IX_coupon_redemptions_SubscriptionPaymentId",
                table: "coupon_redemptions",
                column: "SubscriptionPaymentId");

            // Coupon codes must be unique, so inserting a second row with an existing Code fails
            // with a constraint violation.
            migrationBuilder.CreateIndex(
                name: "IX_coupons_Code",
                table: "coupons",
                column: "Code",
                unique: true);

            // Added last because it references the coupons table created above. With Restrict, a
            // coupon cannot be deleted while any payment still points at it.
            migrationBuilder.AddForeignKey(
                name: "FK_subscription_payments_coupons_CouponId",
                table: "subscription_payments",
                column: "CouponId",
                principalTable: "coupons",
                principalColumn: "Id",
                onDelete: ReferentialAction.Restrict);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped first, because while this constraint exists the coupons table cannot be
            // dropped.
            migrationBuilder.DropForeignKey(
                name: "FK_subscription_payments_coupons_CouponId",
                table: "subscription_payments");

            // Dropped before coupons, since its own foreign key references that table.
            migrationBuilder.DropTable(
                name: "coupon_redemptions");

            migrationBuilder.DropTable(
                name: "coupons");

            // The index is removed explicitly before its column is dropped, mirroring the order
            // used in Up.
            migrationBuilder.DropIndex(
                name: "IX_subscription_payments_CouponId",
                table: "subscription_payments");

            // Dropping these columns discards every stored coupon link and discount amount.
            // Running Up again restores the columns with only NULL and 0 values.
            migrationBuilder.DropColumn(
                name: "CouponId",
                table: "subscription_payments");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "subscription_payments");
        }
    }
}

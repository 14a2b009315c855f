/*
 * Adds coupon support to the PostgreSQL sales schema through an Entity Framework Core migration.
 * Up adds coupon columns to existing invoice and return tables, creates the coupon table, then
 * builds one index on each table. Down removes the coupon table first, then the invoice index and
 * the added columns.
 */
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
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so return rows that already exist get 0 instead of
            // making the column add fail; numeric(18,4) rounds to four decimals, e.g. 12.34567 is
            // stored as 12.3457.
            migrationBuilder.AddColumn<decimal>(
                name: "CouponReversed",
                table: "sales_returns",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Nullable, so invoices created before this migration, or without a coupon, keep null
            // here.
            migrationBuilder.AddColumn<string>(
                name: "CouponCode",
                table: "sales_invoices",
                type: "character varying(40)",
                maxLength: 40,
                nullable: true);

            // Like CouponReversed, existing invoice rows are filled with 0, so sums over this
            // column need no null handling.
            migrationBuilder.AddColumn<decimal>(
                name: "CouponDiscount",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Stays null for invoices without a coupon; the partial index below relies on that
            // null.
            migrationBuilder.AddColumn<Guid>(
                name: "CouponId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // Each coupon belongs to one business through BusinessId and is soft-deleted through
            // IsDeleted and DeletedAtUtc rather than removed.
            migrationBuilder.CreateTable(
                name: "sales_coupons",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Code = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Description = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: true),
                    DiscountType = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    MaxDiscount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    MinPurchase = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                    StartsOn = table.Column<DateOnly>(type: "date", nullable: true),
                    EndsOn = table.Column<DateOnly>(type: "date", nullable: true),
                    UsageLimit = table.Column<int>(type: "integer", nullable: true),
                    PerCustomerLimit = table.Column<int>(type: "integer", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Only Id is keyed here; uniqueness of codes within a business comes from the
                    // filtered index created below.
                    table.PrimaryKey("PK_sales_coupons", x => x.Id);
                });

            // The filter leaves coupon-free invoices out of the index, and the column order serves
            // lookups by business and coupon, optionally narrowed to one party.
            migrationBuilder.CreateIndex(
                name: "IX_sales_invoices_BusinessId_CouponId_PartyId",
                table: "sales_invoices",
                columns: new[] { "BusinessId", "CouponId", "PartyId" },
                filter: "\"CouponId\" IS NOT NULL");

            // Only rows that are not deleted are checked, so one business cannot have two live
            // coupons with the same code, but a soft-deleted coupon's code can be reused, and
            // different businesses may share a code.
            migrationBuilder.CreateIndex(
                name: "IX_sales_coupons_BusinessId_Code",
                table: "sales_coupons",
                columns: new[] { "BusinessId", "Code" },
                unique: true,
                filter: "\"IsDeleted\" = false");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table in PostgreSQL also drops its code index, so that index needs no
            // separate DropIndex.
            migrationBuilder.DropTable(
                name: "sales_coupons");

            // The invoice index is dropped explicitly before CouponId is removed.
            migrationBuilder.DropIndex(
                name: "IX_sales_invoices_BusinessId_CouponId_PartyId",
                table: "sales_invoices");


            // Removing this column discards every recorded reversal amount, so rolling back loses
            // that data.
            migrationBuilder.DropColumn(
                name: "CouponReversed",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CouponCode",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CouponDiscount",
                table: "sales_invoices");

            // Dropped last, after the index that covered it is already gone.
            migrationBuilder.DropColumn(
                name: "CouponId",
                table: "sales_invoices");

        }
    }
}

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations {
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261008143752_LicenceOffers")]
    public partial class LicenceOffers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so rows that already exist keep null and need no default.
            migrationBuilder.AddColumn<string>(
                name: "CouponCode",
                table: "desktop_license_payments",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // Existing payment rows get 0 when the column is added. numeric(18,2) keeps 16 integer
            // digits and two decimals, so 12.345 is stored as 12.35.
            migrationBuilder.AddColumn<decimal>(
                name: "DiscountAmount",
                table: "desktop_license_payments",
                type: "numeric(18,2)",
                precision: 18,
                scale: 2,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping these columns discards every stored coupon code and discount amount.
            migrationBuilder.DropColumn(
                name: "CouponCode",
                table: "desktop_license_payments");

            migrationBuilder.DropColumn(
                name: "DiscountAmount",
                table: "desktop_license_payments");
        }
    }
}

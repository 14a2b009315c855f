using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// LicenseDiscountLabel.cs beside this file alters a "LicenseOrders" table that this database
    /// does not have, so it stays out of the build; the label goes on desktop_license_payments
    /// here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101152716_LicenseDiscountLabel")]
    public partial class LicenseDiscountLabel : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "DiscountLabel",
                table: "desktop_license_payments",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DiscountLabel",
                table: "desktop_license_payments");
        }
    }
}

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds a nullable DiscountLabel column to LicenseOrders — a marketing/campaign label
    /// selected by admin at confirm time (e.g. 'MP13', 'العرض الخاص') and surfaced on the
    /// tenant's order list.
    ///
    /// Safe / additive:
    ///   - one new nullable column; no column renamed or dropped, no existing data touched
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261101152716_LicenseDiscountLabel")]
    public partial class LicenseDiscountLabel : Migration
    {
        public LicenseDiscountLabel()
        {
        }

        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing LicenseOrders rows keep a null label and need no backfill; an
            // order without a campaign label stays null. With type "TEXT" the maxLength of 100 is
            // not enforced by PostgreSQL.
            migrationBuilder.AddColumn<string>(
                name: "DiscountLabel",
                table: "LicenseOrders",
                type: "TEXT",
                maxLength: 100,
                nullable: true);
        }

        /// <summary>
        /// Dropping the column discards every stored label; re-applying Up restores only an empty,
        /// nullable column.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "DiscountLabel",
                table: "LicenseOrders");
        }
    }
}

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddPublicLinksAndStorefront : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Order lines are dropped before orders because they presumably reference
            // storefront_orders; dropping the parent first would fail on that foreign key.
            migrationBuilder.DropTable(
                name: "storefront_order_lines");

            migrationBuilder.DropTable(
                name: "storefront_orders");

            // Indexes are removed before the columns they cover, reversing the order Up would have
            // created them.
            migrationBuilder.DropIndex(
                name: "IX_products_store_listing",
                table: "products");

            migrationBuilder.DropIndex(
                name: "IX_businesses_PublicSlug",
                table: "businesses");

            // Dropping these columns discards all stored store flags and public slugs.
            migrationBuilder.DropColumn(
                name: "ShowInStore",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PublicSlug",
                table: "businesses");
        }
    }
}

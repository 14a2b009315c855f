using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260922093000_AddStorefrontPro")]
    public partial class AddStorefrontPro : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing quotations stay unlinked with no backfill.
            migrationBuilder.AddColumn<Guid>(
                name: "StorefrontOrderId",
                table: "quotations",
                type: "uuid",
                nullable: true);

            // Scoped by business and limited to linked quotations. The index is not unique, so
            // several quotations may share one storefront order.
            migrationBuilder.CreateIndex(
                name: "IX_quotations_BusinessId_StorefrontOrderId",
                table: "quotations",
                columns: new[] { "BusinessId", "StorefrontOrderId" },
                filter: "\"StorefrontOrderId\" IS NOT NULL");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The index is dropped before the column it covers.
            migrationBuilder.DropIndex(
                name: "IX_quotations_BusinessId_StorefrontOrderId",
                table: "quotations");

            migrationBuilder.DropColumn(
                name: "StorefrontOrderId",
                table: "quotations");
        }
    }
}

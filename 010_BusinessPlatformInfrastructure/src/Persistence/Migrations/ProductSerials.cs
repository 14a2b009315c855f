using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class ProductSerials : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored serial row; rolling back this migration does
            // not preserve that data.
            migrationBuilder.DropTable(
                name: "product_serials");
        }
    }
}

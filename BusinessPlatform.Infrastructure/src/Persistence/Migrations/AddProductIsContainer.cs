using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261013180922_AddProductIsContainer")]
    public partial class AddProductIsContainer : Migration
    {
        /// <summary>
        /// Column must exist before the backfill SQL runs.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a false default so existing rows get a value when the column is
            // added; the backfill below then only has to set the true cases.
            migrationBuilder.AddColumn<bool>(
                name: "IsContainer",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            // Backfill: any product that is referenced as a ContainerProductId by another row
            // is already acting as a parent container in the tree, so it is flagged as one.
            migrationBuilder.Sql(@"UPDATE products SET ""IsContainer"" = TRUE WHERE ""Id"" IN (SELECT DISTINCT ""ContainerProductId"" FROM products WHERE ""ContainerProductId"" IS NOT NULL);");
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every flag, including ones set after the backfill, so
            // reapplying Up recomputes them only from ContainerProductId.
            migrationBuilder.DropColumn(name: "IsContainer", table: "products");
        }
    }
}

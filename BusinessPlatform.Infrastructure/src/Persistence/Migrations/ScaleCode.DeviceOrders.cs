/*
 * Entity Framework Core migration for AppDbContext that adds an optional text column ScaleCode to
 * device_orders when applied and drops it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116072158_ScaleCode")]
    public partial class ScaleCode : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing rows need no default and hold null afterwards.
            migrationBuilder.AddColumn<string>(
                name: "ScaleCode",
                table: "device_orders",
                type: "text",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes any ScaleCode values written since Up ran.
            migrationBuilder.DropColumn(
                name: "ScaleCode",
                table: "device_orders");
        }
    }
}

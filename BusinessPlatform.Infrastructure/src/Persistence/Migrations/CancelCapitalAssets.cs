using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261031094043_CancelCapitalAssets")]
    public partial class CancelCapitalAssets : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Both columns are nullable, so existing assets keep a null reason and time.
            migrationBuilder.AddColumn<string>(
                name: "CancelReason",
                table: "fixed_assets",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CancelledAtUtc",
                table: "fixed_assets",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back erases every asset's cancel reason and time, and reapplying leaves them
            // null.
            migrationBuilder.DropColumn(
                name: "CancelReason",
                table: "fixed_assets");

            migrationBuilder.DropColumn(
                name: "CancelledAtUtc",
                table: "fixed_assets");
        }
    }
}

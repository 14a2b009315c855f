/*
 * Adds a non-nullable boolean IsWholesaleBuyer column to the parties table on Up and drops it
 * again on Down.
 */
#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261012192514_PartyWholesaleBuyer")]
    public partial class PartyWholesaleBuyer : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The false default fills rows that already exist, which a non-nullable column needs,
            // so every current party starts as not a wholesale buyer.
            migrationBuilder.AddColumn<bool>(
                name: "IsWholesaleBuyer",
                table: "parties",
                type: "boolean",
                nullable: false,
                defaultValue: false);
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Values stored in the column are lost here, so applying Up again resets every party
            // to false.
            migrationBuilder.DropColumn(
                name: "IsWholesaleBuyer",
                table: "parties");
        }
    }
}

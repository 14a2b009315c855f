using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddCapitalLoansAndFixedAssets : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards every stored row, so reapplying the migration recreates these
            // tables empty.
            migrationBuilder.DropTable(
                name: "fixed_assets");

            migrationBuilder.DropTable(
                name: "loan_repayments");

            migrationBuilder.DropTable(
                name: "owner_equity_entries");

            // Dropped last so that any table referencing loans through a foreign key, such as
            // loan_repayments, is already gone; PostgreSQL refuses to drop a table that others
            // still reference.
            migrationBuilder.DropTable(
                name: "loans");
        }
    }
}

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddBookingAndAgent : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back deletes these three tables with every row they hold, so booking,
            // resource and agent transaction data is lost, not restored.
            migrationBuilder.DropTable(
                name: "agent_transactions");

            migrationBuilder.DropTable(
                name: "bookable_resources");

            migrationBuilder.DropTable(
                name: "bookings");
        }
    }
}

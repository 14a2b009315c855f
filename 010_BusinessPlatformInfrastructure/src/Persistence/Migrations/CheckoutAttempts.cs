#nullable disable
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class CheckoutAttempts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the table along with every checkout attempt row stored in it.
            migrationBuilder.DropTable(
                name: "checkout_attempts");
        }
    }
}

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddEmailVerificationAndAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Down reverses this migration's Up, so both tables are dropped here; any data in them
            // is lost when the migration is rolled back.
            migrationBuilder.DropTable(
                name: "account_profiles");

            // Dropped second; each DropTable runs in the order written.
            migrationBuilder.DropTable(
                name: "email_verification_tokens");
        }
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class OpsErrorLogsIpBansSignupLeads : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Reverses the Up step of this migration; the data in the dropped tables and columns
            // is lost and is not restored by running Up again.
            migrationBuilder.DropTable(
                name: "error_logs");

            migrationBuilder.DropTable(
                name: "ip_bans");

            migrationBuilder.DropTable(
                name: "signup_leads");

            // Column drops affect only these columns; the tutorial_videos and marketing_identities
            // tables and their other data stay in place.
            migrationBuilder.DropColumn(
                name: "PageTags",
                table: "tutorial_videos");

            migrationBuilder.DropColumn(
                name: "City",
                table: "marketing_identities");

            migrationBuilder.DropColumn(
                name: "Country",
                table: "marketing_identities");

            migrationBuilder.DropColumn(
                name: "Region",
                table: "marketing_identities");
        }
    }
}

using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260911093000_AddMarketingIdentityGaClientId")]
    public partial class AddMarketingIdentityGaClientId : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing marketing identities get null; values are capped at 100
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "GaClientId",
                table: "marketing_identities",
                type: "character varying(100)",
                maxLength: 100,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any stored GaClientId values are discarded and are not restored by running Up again.
            migrationBuilder.DropColumn(
                name: "GaClientId",
                table: "marketing_identities");
        }
    }
}

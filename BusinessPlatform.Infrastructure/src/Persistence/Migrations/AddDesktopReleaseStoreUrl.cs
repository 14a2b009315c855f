using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261001185212_AddDesktopReleaseStoreUrl")]
    /// <inheritdoc />
    public partial class AddDesktopReleaseStoreUrl : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so existing release rows read NULL. Values
            // over 500 characters are rejected.
            migrationBuilder.AddColumn<string>(
                name: "StoreUrl",
                table: "desktop_releases",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored store URL.
            migrationBuilder.DropColumn(
                name: "StoreUrl",
                table: "desktop_releases");
        }
    }
}

/*
 * EF Core migration that adds an optional LogoFileName text column to the cms.Parties table in Up
 * and removes it again in Down, so applying and then reverting leaves the table as it was.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260609175741_PartyPhoto")]
    public partial class PartyPhoto : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable with no default, so existing Parties rows simply get null and need no
            // backfill.
            migrationBuilder.AddColumn<string>(
                name: "LogoFileName",
                schema: "cms",
                table: "Parties",
                type: "character varying(255)",
                maxLength: 255,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back discards every stored logo file name, since the column and its data are
            // dropped together.
            migrationBuilder.DropColumn(
                name: "LogoFileName",
                schema: "cms",
                table: "Parties");
        }
    }
}

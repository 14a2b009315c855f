using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds the party photo link (parties.PhotoUrl). PartyPhoto.cs beside this file alters a
    /// "cms"."Parties" table that this database does not have, so it stays out of the build.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260609175741_PartyPhoto")]
    public partial class PartyPhoto : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "PhotoUrl",
                table: "parties",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PhotoUrl",
                table: "parties");
        }
    }
}

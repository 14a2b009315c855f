using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261102194922_UserLastActiveWhere")]
    public partial class UserLastActiveWhere : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // All three columns are nullable, so existing rows need no backfill and hold NULL
            // until a value is written.
            migrationBuilder.AddColumn<string>(
                name: "LastCity",
                table: "user_last_active",
                type: "character varying(80)",
                maxLength: 80,
                nullable: true);

            // Eight characters holds a short code, not a full country name.
            migrationBuilder.AddColumn<string>(
                name: "LastCountry",
                table: "user_last_active",
                type: "character varying(8)",
                maxLength: 8,
                nullable: true);

            // Sixty-four characters fits the longest IPv6 address in text form, which is 45
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "LastIp",
                table: "user_last_active",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "LastCity",
                table: "user_last_active");

            migrationBuilder.DropColumn(
                name: "LastCountry",
                table: "user_last_active");

            migrationBuilder.DropColumn(
                name: "LastIp",
                table: "user_last_active");
        }
    }
}

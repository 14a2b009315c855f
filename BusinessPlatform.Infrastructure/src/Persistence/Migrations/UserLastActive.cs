/*
 * Entity Framework Core migration that creates the user_last_active table, keyed by UserId, with
 * an activity timestamp, an integer channel and an optional device string, and indexes the
 * timestamp; Down drops the table.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using BusinessPlatform.Infrastructure.Persistence;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261101151505_UserLastActive")]
public partial class UserLastActive : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // LastDevice is the only nullable column and is limited to 160 characters.
        migrationBuilder.CreateTable(
            name: "user_last_active",
            columns: table => new
            {
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                LastActiveAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                Channel = table.Column<int>(type: "integer", nullable: false),
                LastDevice = table.Column<string>(type: "character varying(160)", maxLength: 160, nullable: true)
            },
            constraints: table =>
            {
                // UserId alone is the key, so a second row for the same user is rejected.
                table.PrimaryKey("PK_user_last_active", x => x.UserId);
            });

        // Lets filtering or ordering by LastActiveAtUtc use an index rather than a table scan.
        migrationBuilder.CreateIndex(
            name: "IX_user_last_active_LastActiveAtUtc",
            table: "user_last_active",
            column: "LastActiveAtUtc");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its key, its index and all stored rows.
        migrationBuilder.DropTable(
            name: "user_last_active");
    }
}

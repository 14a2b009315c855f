using Microsoft.EntityFrameworkCore.Migrations;

#pragma warning disable CA1814 // EF migrations use multi-dimensional arrays by design
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261018093000_DemoSessions")]
public partial class DemoSessions : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // UserId and BusinessId carry no foreign keys, so a session row stays after its user or
        // business is removed. ExpiresAtUtc is stored but not enforced: expired rows remain until
        // something deletes them.
        migrationBuilder.CreateTable(
            name: "demo_sessions",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                Trade = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                ExpiresAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                IpAddress = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_demo_sessions", x => x.Id);
            });

        // Supports range scans such as ExpiresAtUtc earlier than now when finding expired
        // sessions.
        migrationBuilder.CreateIndex(
            name: "IX_demo_sessions_ExpiresAtUtc",
            table: "demo_sessions",
            column: "ExpiresAtUtc");

        // Not unique, so one user may hold several sessions at once.
        migrationBuilder.CreateIndex(
            name: "IX_demo_sessions_UserId",
            table: "demo_sessions",
            column: "UserId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes both of its indexes.
        migrationBuilder.DropTable(
            name: "demo_sessions");
    }
}

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261007180920_ClientActivityDays")]
public partial class ClientActivityDays : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // One row records a user's activity on one channel on one day; the table has no
        // BusinessId.
        migrationBuilder.CreateTable(
            name: "client_activity_days",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Day = table.Column<DateOnly>(type: "date", nullable: false),
                UserId = table.Column<Guid>(type: "uuid", nullable: false),
                Channel = table.Column<int>(type: "integer", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_client_activity_days", x => x.Id);
            });

        // The unique triple turns a second record of the same user, channel and day into an error.
        // Day leads, so date-range scans use this index.
        migrationBuilder.CreateIndex(
            name: "IX_client_activity_days_Day_UserId_Channel",
            table: "client_activity_days",
            columns: new[] { "Day", "UserId", "Channel" },
            unique: true);

        // UserId is not the leading column of the unique index, so per-user lookups need this
        // separate index.
        migrationBuilder.CreateIndex(
            name: "IX_client_activity_days_UserId",
            table: "client_activity_days",
            column: "UserId");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "client_activity_days");
    }
}

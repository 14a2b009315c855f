/*
 * Migration that adds heartbeat and health tracking to the desktop_managed_businesses table. Up
 * adds eight columns and one index on HeartbeatAtUtc, and Down reverses it, dropping the index
 * before the columns. A round trip of Down then Up restores the schema but not the data held in
 * these columns.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{

    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261120211945_DesktopSyncHeartbeat")]
    public partial class DesktopSyncHeartbeat : Microsoft.EntityFrameworkCore.Migrations.Migration
    {
        /// <inheritdoc />
        protected override void Up(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // Both timestamp columns use PostgreSQL's timestamp with time zone and are nullable,
            // so rows that exist before this migration hold NULL until a value is written.
            migrationBuilder.AddColumn<System.DateTimeOffset>(
                name: "DeviceLastSyncAtUtc",
                table: "desktop_managed_businesses",
                type: "timestamp with time zone",
                nullable: true);

            // The database enforces these varchar limits: a Health value longer than 32 characters
            // is rejected on write, not truncated.
            migrationBuilder.AddColumn<string>(
                name: "Health",
                table: "desktop_managed_businesses",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "HealthReason",
                table: "desktop_managed_businesses",
                type: "character varying(300)",
                maxLength: 300,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "HeartbeatAppVersion",
                table: "desktop_managed_businesses",
                type: "character varying(32)",
                maxLength: 32,
                nullable: true);

            migrationBuilder.AddColumn<System.DateTimeOffset>(
                name: "HeartbeatAtUtc",
                table: "desktop_managed_businesses",
                type: "timestamp with time zone",
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "HeartbeatDeviceName",
                table: "desktop_managed_businesses",
                type: "character varying(120)",
                maxLength: 120,
                nullable: true);

            // The two counts are NOT NULL, so a default is needed to add them to a table that
            // already has rows; every existing row gets 0.
            migrationBuilder.AddColumn<int>(
                name: "ParkedCount",
                table: "desktop_managed_businesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "PendingCount",
                table: "desktop_managed_businesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Non-unique index on HeartbeatAtUtc, so many rows may share one heartbeat time,
            // including NULL.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_managed_businesses_HeartbeatAtUtc",
                table: "desktop_managed_businesses",
                column: "HeartbeatAtUtc");
        }

        /// <inheritdoc />
        protected override void Down(Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
        {
            // The index is dropped first because dropping HeartbeatAtUtc would remove the index
            // with it, and a later DropIndex by name would then fail.
            migrationBuilder.DropIndex(
                name: "IX_desktop_managed_businesses_HeartbeatAtUtc",
                table: "desktop_managed_businesses");

            // Each column drop discards its stored values, so running Down and then Up again
            // leaves the nullable columns NULL and both counts at 0.
            migrationBuilder.DropColumn(
                name: "DeviceLastSyncAtUtc",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "Health",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "HealthReason",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "HeartbeatAppVersion",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "HeartbeatAtUtc",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "HeartbeatDeviceName",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "ParkedCount",
                table: "desktop_managed_businesses");

            migrationBuilder.DropColumn(
                name: "PendingCount",
                table: "desktop_managed_businesses");
        }
    }
}

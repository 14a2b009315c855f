using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// SyncDeviceStatus.cs and SyncDeviceStatus.2.cs beside this file touch
    /// "DeviceRegistrations"/"Infrastructure_Device" tables that this database does not have, so
    /// they stay out of the build; the per-device sync status table is created here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261124043040_SyncDeviceStatus")]
    public partial class SyncDeviceStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.CreateTable(
                name: "sync_device_status",
                columns: table => new
                {
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    DeviceId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: false),
                    DeviceName = table.Column<string>(type: "character varying(120)", maxLength: 120, nullable: true),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    Pending = table.Column<int>(type: "integer", nullable: false),
                    Attention = table.Column<int>(type: "integer", nullable: false),
                    ReportedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_sync_device_status", x => new { x.BusinessId, x.DeviceId });
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "sync_device_status");
        }
    }
}

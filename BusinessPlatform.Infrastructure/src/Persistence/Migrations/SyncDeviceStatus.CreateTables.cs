/*
 * Creates three tables: sync_device_status, with one row per device of a business giving the
 * number of pending and attention items and when they were reported; then Users and
 * CourierAssignments. None of the three gets a foreign key or any index besides its primary key,
 * so the database does not check that an assignment's user or vehicle exists. Down drops the
 * tables in the reverse order of Up. Rows in all three are lost.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// SyncDeviceStatus.cs and SyncDeviceStatus.InfrastructureDevice.cs beside this file touch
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
            // DeviceId is text of at most 64 characters, not a Guid; DeviceName may be null.
            // Pending and Attention are required counts.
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
                    // The key is made of two columns: the same DeviceId under two businesses makes
                    // two rows, while a second report from one device of one business has to
                    // update its row instead of inserting.
                    table.PrimaryKey("PK_sync_device_status", x => new { x.BusinessId, x.DeviceId });
                });

            // The vehicle module's "Users" and "CourierAssignments" tables (AppDbContext.Vehicles.cs)
            // that no earlier migration creates; they are added here, in the model's shape, as the
            // last migration. Its "Vehicles" tables are created in VanSalesCapability.
            migrationBuilder.CreateTable(
                name: "Users",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    FullName = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    PhoneNumber = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    NormalizedPhoneNumber = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    PasswordHash = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    LastLoginAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    IsOnline = table.Column<bool>(type: "boolean", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    LastModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastModifiedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Only Id is a key; no unique index is made on PhoneNumber or
                    // NormalizedPhoneNumber.
                    table.PrimaryKey("PK_Users", x => x.Id);
                });

            // VehicleId and DefaultVehicleId may be null, so an assignment can have no vehicle;
            // CourierUserId is required but has no foreign key to Users.
            migrationBuilder.CreateTable(
                name: "CourierAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CourierUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    VehicleId = table.Column<Guid>(type: "uuid", nullable: true),
                    DefaultVehicleId = table.Column<Guid>(type: "uuid", nullable: true),
                    AssignedAtUtc = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    LastModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastModifiedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    IsDeleted = table.Column<bool>(type: "boolean", nullable: false),
                    DeletedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    DeletedByUserId = table.Column<Guid>(type: "uuid", nullable: true)
                },
                constraints: table =>
                {
                    // Only Id is a key, so nothing at the database level stops a courier from
                    // having more than one active assignment.
                    table.PrimaryKey("PK_CourierAssignments", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Drops the assignments first, the reverse of the order in which Up created the
            // tables.
            migrationBuilder.DropTable(
                name: "CourierAssignments");

            // Users goes next. With no foreign keys between these tables, the order is not forced
            // by constraints.
            migrationBuilder.DropTable(
                name: "Users");

            // The sync status table, created first in Up, is dropped last.
            migrationBuilder.DropTable(
                name: "sync_device_status");
        }
    }
}

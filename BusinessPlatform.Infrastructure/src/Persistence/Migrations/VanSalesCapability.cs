#nullable disable
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds <c>HardwareCapabilities.VanSales</c>. No schema change - the enum is already
    /// serialised as a string (or backed by <c>public.hardware_capability</c> on a provisioned
    /// tenant, added by <c>TenantSchemaProvisioner.EnsureEnumTypesAsync</c>).
    ///
    /// <para>The real work here is the backfill below: every business that had opted INTO the old
    /// trip-only experience MUST get VanSales switched on, or <c>AccessController.RequireVanSales</c>
    /// returns 404 and the van-sales client - their only client - turns into a dead end.</para>
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261117182147_VanSalesCapability")]
    public partial class VanSalesCapability : Migration
    {
        // 16384 = HardwareCapabilities.VanSales. Inlined rather than referenced from the
        // Domain enum: a migration is a point-in-time record and must never silently change
        // meaning if the enum is reordered later.
        public const string BackfillSql =
            """
            UPDATE businesses b SET "Capabilities" = b."Capabilities" | 16384
            WHERE (b."Capabilities" & 16384) = 0
              AND (b."Type" IN (8, 37)
                   OR EXISTS (SELECT 1 FROM van_trips t WHERE t."BusinessId" = b."Id"));
            """;

        /// <summary>
        /// Only data changes here. The whole backfill is a single UPDATE statement.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The filter on the 16384 bit skips businesses that already have it, so running this
            // again changes no rows. The bitwise OR leaves every other capability bit as it was. A
            // business with at least one van_trips row gets the bit whatever its Type, and both
            // conditions are checked on every business row.
            migrationBuilder.Sql(BackfillSql);

            // The vehicle module's tables (AppDbContext.Vehicles.cs), in the shape the model gives
            // them. VanSalesCapability.PreferredVehicle.cs beside this file creates them in another program's
            // shape (its own "Users" column, plate length, foreign key and indexes) and stays out.
            migrationBuilder.CreateTable(
                name: "Vehicles",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LicensePlate = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: false),
                    Description = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    DefaultDriverUserId = table.Column<Guid>(type: "uuid", nullable: true),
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
                    table.PrimaryKey("PK_Vehicles", x => x.Id);
                });

            migrationBuilder.CreateTable(
                name: "VehicleDriverAssignments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    VehicleId = table.Column<Guid>(type: "uuid", nullable: false),
                    DriverUserId = table.Column<Guid>(type: "uuid", nullable: true),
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
                    table.PrimaryKey("PK_VehicleDriverAssignments", x => x.Id);
                });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Deliberately one-way: a rollback that strips VanSales off a field rep's business
            // would lock them out of their only client. Only the vehicle tables go.
            migrationBuilder.DropTable(
                name: "VehicleDriverAssignments");

            migrationBuilder.DropTable(
                name: "Vehicles");
        }
    }
}

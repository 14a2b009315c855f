/*
 * An EF Core migration whose Up step rewrites device registration statuses outside three allowed
 * values to 'Provisioned'; Down leaves the data unchanged.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261124043040_SyncDeviceStatus")]
    public partial class SyncDeviceStatus : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Any other Status becomes 'Provisioned'; a NULL Status stays NULL, because NOT IN
            // evaluates to unknown for NULL.
            migrationBuilder.Sql(@"
UPDATE ""DeviceRegistrations""
SET ""Status"" = 'Provisioned'
WHERE ""Status"" NOT IN ('Provisioned','Failed','Offline');
");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Nothing to revert (data normalization only).
        }
    }
}

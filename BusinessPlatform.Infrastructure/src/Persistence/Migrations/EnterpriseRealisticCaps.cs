/*
 * Lowers the enterprise plan's limits through an EF Core migration that runs one raw SQL update on
 * the plans table. Down is empty, so rolling the migration back leaves the lowered values in
 * place.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007210556_EnterpriseRealisticCaps")]
    public partial class EnterpriseRealisticCaps : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Each CASE changes a column only when it still holds exactly the earlier default:
            // MaxUsers 60 becomes 30, but 45 stays 45. Hand-edited limits therefore survive, and a
            // second run changes nothing, since every new value differs from the value it
            // replaces.
            migrationBuilder.Sql(@"UPDATE plans SET
  ""MaxBusinesses"" = CASE WHEN ""MaxBusinesses"" = 25 THEN 15 ELSE ""MaxBusinesses"" END,
  ""MaxUsers"" = CASE WHEN ""MaxUsers"" = 60 THEN 30 ELSE ""MaxUsers"" END,
  ""MaxDevices"" = CASE WHEN ""MaxDevices"" = 40 THEN 25 ELSE ""MaxDevices"" END,
  ""MaxBranches"" = CASE WHEN ""MaxBranches"" = 25 THEN 10 ELSE ""MaxBranches"" END,
  ""MaxCounters"" = CASE WHEN ""MaxCounters"" = 50 THEN 20 ELSE ""MaxCounters"" END,
  ""MaxWarehouses"" = CASE WHEN ""MaxWarehouses"" = 25 THEN 15 ELSE ""MaxWarehouses"" END,
  ""SubscriptionDesktopDevices"" = CASE WHEN ""SubscriptionDesktopDevices"" = 10 THEN 5 ELSE ""SubscriptionDesktopDevices"" END,
  ""SubscriptionMobileDevices"" = CASE WHEN ""SubscriptionMobileDevices"" = 20 THEN 10 ELSE ""SubscriptionMobileDevices"" END
WHERE ""Code"" = 'enterprise';");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))][Migration("20260929122427_AddDesktopLicenseSales")]public partial class AddDesktopLicenseSales:Migration{protected override void Down(MigrationBuilder migrationBuilder){
#pragma warning disable CA1814
// Rollback drops the desktop_license_payments table and the four desktop columns on plans, so any
// data they hold is lost. Reapplying the migration recreates them empty, without the old values.
migrationBuilder.DropTable(name:"desktop_license_payments");migrationBuilder.DropColumn(name:"DesktopDevices",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopCloudYearly",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopLifetime",table:"plans");migrationBuilder.DropColumn(name:"PriceDesktopLifetimeList",table:"plans");}
#pragma warning restore CA1814
}

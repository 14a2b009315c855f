using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

public partial class AddServicesModule : Migration
{
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Child tables go before appointments, so any foreign key from appointment_lines to
        // appointments is gone before its target table is dropped.
        migrationBuilder.DropTable("appointment_lines");
        migrationBuilder.DropTable("service_consumables");
        migrationBuilder.DropTable("service_providers");
        migrationBuilder.DropTable("appointments");

        // Dropping these columns discards stored commission and provider values; running Up again
        // restores the columns empty.
        migrationBuilder.DropColumn(
            name: "CommissionAmount",
            table: "sales_invoice_lines");

        migrationBuilder.DropColumn(
            name: "CommissionPercent",
            table: "sales_invoice_lines");

        migrationBuilder.DropColumn(
            name: "ServiceProviderId",
            table: "sales_invoice_lines");
    }
}

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

public partial class VatPaymentsAndCourierCollection : Migration
{
    /// <summary>
    /// Reverses this migration's schema changes; any rows in vat_payments or CollectionAccountId
    /// values are lost on rollback.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(name: "vat_payments");
        migrationBuilder.DropIndex(name: "ix_sales_invoices_delivered_on", table: "sales_invoices");
        // Dropping the column also discards each courier account's collection-account link.
        migrationBuilder.DropColumn(name: "CollectionAccountId", table: "courier_accounts");
    }
}

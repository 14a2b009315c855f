/*
 * Adds five columns across three tables: optional prescription text fields on sales invoices, a
 * required commission percentage on sales channels and an optional reminder date on recurring
 * invoices; Down drops the same five.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(BusinessPlatform.Infrastructure.Persistence.AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261114164800_TradesBatch1")]
public partial class TradesBatch1 : Microsoft.EntityFrameworkCore.Migrations.Migration
{
protected override void Up(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
{
// Arguments run name, table, store type, unicode, max length 120, row version, schema, then
// nullable true, so existing invoices get null here.
migrationBuilder.AddColumn<string>("RxDoctor", "sales_invoices", "character varying(120)", null, 120, false, null, true);
migrationBuilder.AddColumn<string>("RxNote", "sales_invoices", "character varying(500)", null, 500, false, null, true);
migrationBuilder.AddColumn<string>("RxPatient", "sales_invoices", "character varying(120)", null, 120, false, null, true);
// Not nullable, so the default 0 fills existing rows; precision 5, scale 2 holds at most 999.99.
migrationBuilder.AddColumn<decimal>("CommissionPercent", "sales_channels", "numeric(5,2)", null, null, false, null, false, 0m, null, null, null, null, null, 5, 2);
migrationBuilder.AddColumn<System.DateOnly>("LastReminderOn", "recurring_invoices", "date", null, null, false, null, true);
}
protected override void Down(global::Microsoft.EntityFrameworkCore.Migrations.MigrationBuilder migrationBuilder)
{
// Dropping discards any values stored in these columns.
migrationBuilder.DropColumn("RxDoctor", "sales_invoices");
migrationBuilder.DropColumn("RxNote", "sales_invoices");
migrationBuilder.DropColumn("RxPatient", "sales_invoices");
migrationBuilder.DropColumn("CommissionPercent", "sales_channels");
migrationBuilder.DropColumn("LastReminderOn", "recurring_invoices");
}
}

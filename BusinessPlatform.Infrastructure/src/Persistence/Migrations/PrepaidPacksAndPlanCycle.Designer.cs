using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261110150000_PrepaidPacksAndPlanCycle")]
    public partial class PrepaidPacksAndPlanCycle : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<decimal>(
                name: "PackAmount",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<Guid>(
                name: "RedeemedPackId",
                table: "sales_invoice_lines",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "BillOnDay",
                table: "recurring_invoices",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<DateOnly>(
                name: "CycleAnchor",
                table: "recurring_invoices",
                type: "date",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "IntervalCount",
                table: "recurring_invoices",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<bool>(
                name: "ProrateFirstBill",
                table: "recurring_invoices",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<bool>(
                name: "IsPack",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<Guid>(
                name: "PackCoversProductId",
                table: "products",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PackSessions",
                table: "products",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "PackValidDays",
                table: "products",
                type: "integer",
                nullable: true);

            migrationBuilder.CreateTable(
                name: "customer_packs",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    PackProductId = table.Column<Guid>(type: "uuid", nullable: false),
                    Name = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    CoversProductId = table.Column<Guid>(type: "uuid", nullable: true),
                    SessionsTotal = table.Column<int>(type: "integer", nullable: false),
                    SessionsUsed = table.Column<int>(type: "integer", nullable: false),
                    ValueTotal = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ValueReleased = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    ValueExpired = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    SoldOn = table.Column<DateOnly>(type: "date", nullable: false),
                    ExpiresOn = table.Column<DateOnly>(type: "date", nullable: true),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_customer_packs", x => x.Id);
                    table.CheckConstraint("ck_customer_pack_sessions", "\"SessionsUsed\" >= 0 AND \"SessionsUsed\" <= \"SessionsTotal\" AND \"SessionsTotal\" > 0");
                    table.CheckConstraint("ck_customer_pack_value", "\"ValueReleased\" >= 0 AND \"ValueExpired\" >= 0 AND \"ValueReleased\" + \"ValueExpired\" <= \"ValueTotal\"");
                });

            migrationBuilder.CreateTable(
                name: "pack_redemptions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    CustomerPackId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: false),
                    SalesInvoiceLineId = table.Column<Guid>(type: "uuid", nullable: false),
                    Sessions = table.Column<int>(type: "integer", nullable: false),
                    Value = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Reversed = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_pack_redemptions", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_sales_invoice_lines_BusinessId_RedeemedPackId",
                table: "sales_invoice_lines",
                columns: new[] { "BusinessId", "RedeemedPackId" },
                filter: "\"RedeemedPackId\" IS NOT NULL");

            migrationBuilder.AddCheckConstraint(
                name: "ck_recurring_bill_day",
                table: "recurring_invoices",
                sql: "\"BillOnDay\" IS NULL OR (\"BillOnDay\" >= 1 AND \"BillOnDay\" <= 31)");

            migrationBuilder.AddCheckConstraint(
                name: "ck_recurring_interval_count",
                table: "recurring_invoices",
                sql: "\"IntervalCount\" IS NULL OR \"IntervalCount\" >= 1");

            migrationBuilder.AddCheckConstraint(
                name: "ck_product_pack",
                table: "products",
                sql: "NOT \"IsPack\" OR (\"IsService\" AND \"PackSessions\" > 0 AND (\"PackValidDays\" IS NULL OR \"PackValidDays\" > 0))");

            migrationBuilder.CreateIndex(
                name: "IX_customer_packs_BusinessId_ExpiresOn",
                table: "customer_packs",
                columns: new[] { "BusinessId", "ExpiresOn" },
                filter: "\"Status\" = 0 AND \"ExpiresOn\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_customer_packs_BusinessId_PartyId_Status",
                table: "customer_packs",
                columns: new[] { "BusinessId", "PartyId", "Status" });

            migrationBuilder.CreateIndex(
                name: "IX_customer_packs_BusinessId_SalesInvoiceId",
                table: "customer_packs",
                columns: new[] { "BusinessId", "SalesInvoiceId" });

            migrationBuilder.CreateIndex(
                name: "IX_customer_packs_BusinessId_SalesInvoiceLineId",
                table: "customer_packs",
                columns: new[] { "BusinessId", "SalesInvoiceLineId" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_pack_redemptions_BusinessId_CustomerPackId",
                table: "pack_redemptions",
                columns: new[] { "BusinessId", "CustomerPackId" });

            migrationBuilder.CreateIndex(
                name: "IX_pack_redemptions_BusinessId_SalesInvoiceId",
                table: "pack_redemptions",
                columns: new[] { "BusinessId", "SalesInvoiceId" });

            migrationBuilder.CreateIndex(
                name: "IX_pack_redemptions_BusinessId_SalesInvoiceLineId",
                table: "pack_redemptions",
                columns: new[] { "BusinessId", "SalesInvoiceLineId" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "customer_packs");

            migrationBuilder.DropTable(
                name: "pack_redemptions");

            migrationBuilder.DropIndex(
                name: "IX_sales_invoice_lines_BusinessId_RedeemedPackId",
                table: "sales_invoice_lines");

            migrationBuilder.DropCheckConstraint(
                name: "ck_recurring_bill_day",
                table: "recurring_invoices");

            migrationBuilder.DropCheckConstraint(
                name: "ck_recurring_interval_count",
                table: "recurring_invoices");

            migrationBuilder.DropCheckConstraint(
                name: "ck_product_pack",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "RedeemedPackId",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "BillOnDay",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "CycleAnchor",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "IntervalCount",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "ProrateFirstBill",
                table: "recurring_invoices");

            migrationBuilder.DropColumn(
                name: "IsPack",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackCoversProductId",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackSessions",
                table: "products");

            migrationBuilder.DropColumn(
                name: "PackValidDays",
                table: "products");
        }
    }
}

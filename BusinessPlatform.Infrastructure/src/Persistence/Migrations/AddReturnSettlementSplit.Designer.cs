using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260823083417_AddReturnSettlementSplit")]
    public partial class AddReturnSettlementSplit : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<decimal>(
                name: "CashRefunded",
                table: "sales_returns",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "CreditNoteTotal",
                table: "sales_returns",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RefundAccountId",
                table: "sales_returns",
                type: "uuid",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "RewardRestored",
                table: "sales_returns",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "CreditApplied",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "SettledOutstanding",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "CashRefunded",
                table: "purchase_returns",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<Guid>(
                name: "RefundAccountId",
                table: "purchase_returns",
                type: "uuid",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "CashRefunded",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CreditNoteTotal",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "RefundAccountId",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "RewardRestored",
                table: "sales_returns");

            migrationBuilder.DropColumn(
                name: "CreditApplied",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "SettledOutstanding",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "CashRefunded",
                table: "purchase_returns");

            migrationBuilder.DropColumn(
                name: "RefundAccountId",
                table: "purchase_returns");
        }
    }
}

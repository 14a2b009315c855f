namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261019052755_CreditLimitOverride")]
public partial class CreditLimitOverride : Migration {
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // All credit columns are nullable with no default. Invoices that exist before this
        // migration get null, which keeps "no snapshot recorded" distinct from a recorded zero
        // balance or limit.
        migrationBuilder.AddColumn<decimal>(
            name: "CreditBalanceAfter",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "CreditBalanceBefore",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        migrationBuilder.AddColumn<decimal>(
            name: "CreditLimitAtSale",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "CreditOverrideByUserId",
            table: "sales_invoices",
            type: "uuid",
            nullable: true);

        // CreditOverrideKind is a smallint, so its values must fit in -32768..32767. It maps to a
        // C# short. Null means no override kind was recorded.
        migrationBuilder.AddColumn<short>(
            name: "CreditOverrideKind",
            table: "sales_invoices",
            type: "smallint",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards the recorded balances, limits and override details for every
        // invoice. Re-applying Up brings the columns back empty.
        migrationBuilder.DropColumn(
            name: "CreditBalanceAfter",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "CreditBalanceBefore",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "CreditLimitAtSale",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "CreditOverrideByUserId",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "CreditOverrideKind",
            table: "sales_invoices");
    }
}

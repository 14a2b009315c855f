using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20261118000053_PaymentDeferredReleased")]
public partial class PaymentDeferredReleased : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Non-nullable with default 0, so every existing payment reads as nothing released yet.
        // numeric(18,4) holds 14 digits before the point and 4 after.
        migrationBuilder.AddColumn<decimal>(
            name: "DeferredReleased",
            table: "payments",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // The same zero default applies here and on agent transactions, so deferred totals can be
        // summed without null checks.
        migrationBuilder.AddColumn<decimal>(
            name: "DeferredCommission",
            table: "financial_accounts",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<decimal>(
            name: "DeferredCommission",
            table: "agent_transactions",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Rolling back discards any deferred amounts recorded since Up. Running Up again brings
        // the columns back as zero.
        migrationBuilder.DropColumn(
            name: "DeferredReleased",
            table: "payments");

        migrationBuilder.DropColumn(
            name: "DeferredCommission",
            table: "financial_accounts");

        migrationBuilder.DropColumn(
            name: "DeferredCommission",
            table: "agent_transactions");
    }
}

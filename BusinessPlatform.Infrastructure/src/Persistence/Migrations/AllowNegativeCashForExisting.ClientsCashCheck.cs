/*
 * Drops the database check that keeps clients.cash at zero or above, so negative balances can be
 * stored; rolling back adds that check again.
 */
#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261003055756_AllowNegativeCashForExisting")]
public partial class AllowNegativeCashForExisting : Migration
{
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // IF EXISTS lets this run without error where the constraint is already gone.
        migrationBuilder.Sql("""
            ALTER TABLE clients DROP CONSTRAINT IF EXISTS ck_clients_cash_non_negative;
            """);
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Adding the check tests existing rows, so this rollback fails while any client has
        // negative cash.
        migrationBuilder.Sql("""
            ALTER TABLE clients
            ADD CONSTRAINT ck_clients_cash_non_negative CHECK (cash >= 0);
            """);
    }
}

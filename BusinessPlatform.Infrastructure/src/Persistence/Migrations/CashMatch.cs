/*
 * Adds a unique index on the account number column of the corporate cash reconciliation table, and
 * drops it again on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116205412_CashMatch")]
    public partial class CashMatch : Migration
    {
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Creating the index fails if existing rows already repeat a CC_AccountNumber value;
            // after that, duplicate values are rejected, though PostgreSQL still allows several
            // NULLs.
            migrationBuilder.CreateIndex(
                name: "UX_BpCorpCash_AccountNumber",
                table: "BP_CorporateCashRecon",
                column: "CC_AccountNumber",
                unique: true);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The name must match the one given in Up, or rollback cannot find the index to drop.
            migrationBuilder.DropIndex(
                name: "UX_BpCorpCash_AccountNumber",
                table: "BP_CorporateCashRecon");
        }
    }
}

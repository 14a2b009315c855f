using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116110547_ForeignCurrencyAndLc")]
    /// <inheritdoc />
    public partial class ForeignCurrencyAndLc : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // letter_of_credit_steps is dropped before letters_of_credit, presumably because it
            // references that table; dropping the parent first would fail on the foreign key.
            migrationBuilder.DropTable(
                name: "letter_of_credit_steps");

            migrationBuilder.DropTable(
                name: "letters_of_credit");

            // The index is dropped before LetterOfCreditId, one of its columns, is removed.
            migrationBuilder.DropIndex(
                name: "IX_purchases_BusinessId_LetterOfCreditId",
                table: "purchases");

            // Removing these columns permanently deletes any foreign-currency amounts and rates
            // stored in them; running Up again recreates the columns but not the data.
            migrationBuilder.DropColumn(
                name: "Currency",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ForeignPaid",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ForeignTotal",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "LetterOfCreditId",
                table: "purchases");

            // Payments keep only their base-currency amount after this rollback.
            migrationBuilder.DropColumn(
                name: "ExchangeRate",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ForeignAmount",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "ForeignCurrency",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "FxAccountOut",
                table: "payments");

            migrationBuilder.DropColumn(
                name: "FxDifference",
                table: "payments");

        }

    }
}

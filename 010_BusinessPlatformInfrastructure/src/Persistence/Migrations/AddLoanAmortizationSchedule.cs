using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddLoanAmortizationSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the installments table first removes any foreign key it holds on loans
            // before the loans columns change. Rolling back permanently deletes every stored
            // repayment schedule row.
            migrationBuilder.DropTable(
                name: "loan_installments");

            migrationBuilder.DropColumn(
                name: "EmiAmount",
                table: "loans");

            migrationBuilder.DropColumn(
                name: "StartDate",
                table: "loans");

            migrationBuilder.DropColumn(
                name: "TenureMonths",
                table: "loans");
        }
    }
}

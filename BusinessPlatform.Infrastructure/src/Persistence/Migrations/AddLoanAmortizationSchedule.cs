/*
 * Entity Framework Core migration that adds three required columns to the loans table and creates
 * a loan_installments table whose rows each point at one loan. Up adds the columns first, then
 * creates the table with its primary key and foreign key, then its indexes. Down undoes this by
 * dropping the table and then the three columns, which discards any data stored in them.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddLoanAmortizationSchedule : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable, so every loan row that already exists is filled with 0
            // when the column is added; money is kept to four decimal places within 18 digits.
            migrationBuilder.AddColumn<decimal>(
                name: "EmiAmount",
                table: "loans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing loans receive DateOnly's minimum value, 0001-01-01, because the column
            // allows no nulls and a default is required.
            migrationBuilder.AddColumn<DateOnly>(
                name: "StartDate",
                table: "loans",
                type: "date",
                nullable: false,
                defaultValue: new DateOnly(1, 1, 1));

            // Existing loans get 0 here, so older rows read as having a tenure of zero months
            // until they are updated.
            migrationBuilder.AddColumn<int>(
                name: "TenureMonths",
                table: "loans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // PaidDate, RepaymentId and the Updated audit columns are the only nullable ones, so
            // an installment row can exist before it is paid or edited.
            migrationBuilder.CreateTable(
                name: "loan_installments",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    LoanId = table.Column<Guid>(type: "uuid", nullable: false),
                    SeqNo = table.Column<int>(type: "integer", nullable: false),
                    DueDate = table.Column<DateOnly>(type: "date", nullable: false),
                    PrincipalDue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    InterestDue = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    PaidDate = table.Column<DateOnly>(type: "date", nullable: true),
                    RepaymentId = table.Column<Guid>(type: "uuid", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_loan_installments", x => x.Id);
                    // Restrict means a loan that still has installment rows cannot be deleted; its
                    // installments must be removed first.
                    table.ForeignKey(
                        name: "FK_loan_installments_loans_LoanId",
                        column: x => x.LoanId,
                        principalTable: "loans",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            // Unique, so within one business a loan cannot have two installments with the same
            // SeqNo; inserting a duplicate fails.
            migrationBuilder.CreateIndex(
                name: "IX_loan_installments_BusinessId_LoanId_SeqNo",
                table: "loan_installments",
                columns: new[] { "BusinessId", "LoanId", "SeqNo" },
                unique: true);

            // Non-unique; ordering by Status before DueDate suits lookups that fix a business,
            // loan and status and then range or sort by due date.
            migrationBuilder.CreateIndex(
                name: "IX_loan_installments_BusinessId_LoanId_Status_DueDate",
                table: "loan_installments",
                columns: new[] { "BusinessId", "LoanId", "Status", "DueDate" });

            // Indexes the foreign key column on its own, for lookups by LoanId that do not also
            // filter by BusinessId.
            migrationBuilder.CreateIndex(
                name: "IX_loan_installments_LoanId",
                table: "loan_installments",
                column: "LoanId");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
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

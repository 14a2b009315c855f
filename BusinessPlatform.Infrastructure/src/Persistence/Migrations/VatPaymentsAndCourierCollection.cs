/*
 * Changes the schema in both directions: Up adds a nullable collection account reference to
 * courier accounts, creates the vat_payments table with two indexes and adds a partial index on
 * sales invoices. Down removes all of these, dropping the table first.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261005093000_VatPaymentsAndCourierCollection")]
public partial class VatPaymentsAndCourierCollection : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Nullable, so existing courier rows are filled with null and the column needs no default
        // value to be added.
        migrationBuilder.AddColumn<Guid>(
            name: "CollectionAccountId",
            table: "courier_accounts",
            type: "uuid",
            nullable: true);

        // Money columns are numeric(18,4), which allows up to 14 digits before the point and 4
        // after, so 12345.6789 is stored exactly. FinancialAccountId, ChallanNo, Note and the
        // Updated audit columns may be null.
        migrationBuilder.CreateTable(
            name: "vat_payments",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                PeriodYear = table.Column<int>(type: "integer", nullable: false),
                PeriodMonth = table.Column<int>(type: "integer", nullable: false),
                Date = table.Column<DateOnly>(type: "date", nullable: false),
                InputCredit = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                FinancialAccountId = table.Column<Guid>(type: "uuid", nullable: true),
                ChallanNo = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: true),
                Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                Status = table.Column<int>(type: "integer", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // Id is the only key. Uniqueness of Number is enforced by a separate index, per
                // business.
                table.PrimaryKey("PK_vat_payments", x => x.Id);
            });

        // The index holds only rows whose DeliveryStage is 4. The column name is quoted so
        // PostgreSQL keeps its mixed case instead of folding it to lower case.
        migrationBuilder.CreateIndex(
            name: "ix_sales_invoices_delivered_on",
            table: "sales_invoices",
            columns: new[] { "BusinessId", "DeliveredOn" },
            filter: "\"DeliveryStage\" = 4");

        // A Number may repeat across businesses but not within one, so a second row with the same
        // BusinessId and Number is rejected.
        migrationBuilder.CreateIndex(
            name: "IX_vat_payments_BusinessId_Number",
            table: "vat_payments",
            columns: new[] { "BusinessId", "Number" },
            unique: true);

        // Non-unique, so several payments may share one business and period.
        migrationBuilder.CreateIndex(
            name: "IX_vat_payments_BusinessId_PeriodYear_PeriodMonth",
            table: "vat_payments",
            columns: new[] { "BusinessId", "PeriodYear", "PeriodMonth" });
    }

    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also drops both of its indexes, so they need no DropIndex calls.
        migrationBuilder.DropTable(name: "vat_payments");
        migrationBuilder.DropIndex(name: "ix_sales_invoices_delivered_on", table: "sales_invoices");
        migrationBuilder.DropColumn(name: "CollectionAccountId", table: "courier_accounts");
    }
}

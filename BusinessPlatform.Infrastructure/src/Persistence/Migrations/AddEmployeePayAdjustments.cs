/*
 * Adds the employee_pay_adjustments table to the PostgreSQL schema with one raw SQL batch in Up.
 * The table and each of its three indexes use IF NOT EXISTS, so reapplying over a database that
 * already has them does nothing instead of failing. IF NOT EXISTS checks names only, so an
 * existing table or index with a different layout is left unchanged. The indexes serve three
 * lookups: by business, employee and date; by payslip, for rows linked to one; and by business and
 * date, for rows no payslip has taken yet. Down drops the table.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Migrations.Operations.Builders;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260820200748_AddEmployeePayAdjustments")]
    public partial class AddEmployeePayAdjustments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Written as idempotent SQL rather than the scaffolded CreateTable/CreateIndex
            // so this migration can be applied over databases that already have the table.
            migrationBuilder.Sql(@"
CREATE TABLE IF NOT EXISTS ""employee_pay_adjustments"" (
    ""Id""                 uuid          NOT NULL,
    ""Number""             varchar(40)   NOT NULL,
    ""EmployeeId""         uuid          NOT NULL,
    ""Kind""               integer       NOT NULL,
    ""Date""               date          NOT NULL,
    ""Amount""             numeric(18,4) NOT NULL,
    ""Settlement""         integer       NOT NULL,
    ""FinancialAccountId"" uuid          NULL,
    ""PayslipId""          uuid          NULL,
    ""Note""               varchar(512)  NULL,
    ""CreatedAtUtc""       timestamptz   NOT NULL,
    ""CreatedByUserId""    uuid          NOT NULL,
    ""UpdatedAtUtc""       timestamptz   NULL,
    ""UpdatedByUserId""    uuid          NULL,
    ""BusinessId""         uuid          NOT NULL,
    CONSTRAINT ""PK_employee_pay_adjustments"" PRIMARY KEY (""Id"")
);

CREATE INDEX IF NOT EXISTS ""IX_employee_pay_adjustments_BusinessId_EmployeeId_Date""
    ON ""employee_pay_adjustments"" (""BusinessId"", ""EmployeeId"", ""Date"");

CREATE INDEX IF NOT EXISTS ""IX_employee_pay_adjustments_PayslipId""
    ON ""employee_pay_adjustments"" (""PayslipId"") WHERE ""PayslipId"" IS NOT NULL;

-- Partial index: the payroll sweep only ever asks for adjustments no payslip has
-- taken yet, so the index stays proportional to what is outstanding rather than to
-- everything ever paid.
CREATE INDEX IF NOT EXISTS ""ix_employee_pay_adjustments_unabsorbed""
    ON ""employee_pay_adjustments"" (""BusinessId"", ""Date"") WHERE ""PayslipId"" IS NULL;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // In PostgreSQL, dropping the table also removes its three indexes, so they need no
            // separate drops. Every adjustment row goes with it, including its payslip link, so
            // rolling back loses that data.
            migrationBuilder.DropTable(
                name: "employee_pay_adjustments");
        }
    }
}

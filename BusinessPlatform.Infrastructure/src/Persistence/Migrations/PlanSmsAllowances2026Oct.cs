using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261008025010_PlanSmsAllowances2026Oct")]
    public partial class PlanSmsAllowances2026Oct : Migration
    {
        /// <summary>
        /// Lowers included SMS per plan code: starter 100 to 20, growth 500 to 50, pro 1500 to 200.
        /// A plan whose allowance differs from the old value, or a missing code, matches no row and
        /// stays as it is.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Idempotent: each UPDATE is guarded by the exact old value, so re-running is a
            // no-op and any plan an operator has already moved off the old allowance is
            // left untouched.
            migrationBuilder.Sql(
                "UPDATE plans SET \"SmsIncludedMonthly\" = 20  WHERE \"Code\" = 'starter' AND \"SmsIncludedMonthly\" = 100;\r\n" +
                "UPDATE plans SET \"SmsIncludedMonthly\" = 50  WHERE \"Code\" = 'growth'  AND \"SmsIncludedMonthly\" = 500;\r\n" +
                "UPDATE plans SET \"SmsIncludedMonthly\" = 200 WHERE \"Code\" = 'pro'     AND \"SmsIncludedMonthly\" = 1500;");
        }

        /// <summary>
        /// Rollback leaves the lowered allowances in place, so reverting does not restore the old
        /// values.
        /// </summary>
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Intentionally empty.
        }
    }
}

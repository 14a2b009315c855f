/*
 * Lowers the enterprise plan's monthly included SMS from 5000 to 500 with raw SQL; Down is empty,
 * so rolling back keeps 500.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261007210428_EnterpriseSms500")]
    public partial class EnterpriseSms500 : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Matching on the old value 5000 leaves any other value untouched, so a rerun changes
            // nothing.
            migrationBuilder.Sql(
                """
                UPDATE plans SET "SmsIncludedMonthly" = 500
                WHERE "Code" = 'enterprise' AND "SmsIncludedMonthly" = 5000;
                """);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
        }
    }
}

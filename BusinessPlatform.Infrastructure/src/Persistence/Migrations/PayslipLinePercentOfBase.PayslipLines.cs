using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// PayslipLinePercentOfBase.cs beside this file alters a "pf_payslip_line" table that this
    /// database does not have, so it stays out of the build; the column goes on payslip_lines here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20261116162802_PayslipLinePercentOfBase")]
    public partial class PayslipLinePercentOfBase : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<decimal>(
                name: "PercentOfBase",
                table: "payslip_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropColumn(
                name: "PercentOfBase",
                table: "payslip_lines");
        }
    }
}

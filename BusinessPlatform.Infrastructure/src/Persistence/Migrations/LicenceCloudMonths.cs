/*
 * Entity Framework Core migration that adds a required integer CloudMonths column to
 * desktop_license_payments on upgrade and removes it on rollback.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261031092751_LicenceCloudMonths")]
    public partial class LicenceCloudMonths : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The default of 0 fills this column for rows already in the table, because the column
            // does not allow nulls.
            migrationBuilder.AddColumn<int>(
                name: "CloudMonths",
                table: "desktop_license_payments",
                type: "integer",
                nullable: false,
                defaultValue: 0);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops the column and every value stored in it.
            migrationBuilder.DropColumn(
                name: "CloudMonths",
                table: "desktop_license_payments");
        }
    }
}

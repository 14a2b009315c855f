using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261115071844_EmployeeLeftOn")]
    public partial class EmployeeLeftOn : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is nullable with no default, so every existing employee gets null.
            migrationBuilder.AddColumn<DateOnly>(
                name: "LeftOn",
                table: "employees",
                type: "date",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Any recorded leaving dates are lost on rollback.
            migrationBuilder.DropColumn(
                name: "LeftOn",
                table: "employees");
        }
    }
}

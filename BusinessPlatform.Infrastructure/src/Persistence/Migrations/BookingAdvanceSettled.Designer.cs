using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261106103000_BookingAdvanceSettled")]
public partial class BookingAdvanceSettled : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.AddColumn<decimal>(
            name: "AdvanceSettled",
            table: "bookings",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        migrationBuilder.AddColumn<Guid>(
            name: "AdvanceSettledPaymentId",
            table: "bookings",
            type: "uuid",
            nullable: true);

        migrationBuilder.AddColumn<Guid>(
            name: "AdvanceSettledWaiverId",
            table: "bookings",
            type: "uuid",
            nullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "AdvanceSettled",
            table: "bookings");

        migrationBuilder.DropColumn(
            name: "AdvanceSettledPaymentId",
            table: "bookings");

        migrationBuilder.DropColumn(
            name: "AdvanceSettledWaiverId",
            table: "bookings");
    }
}

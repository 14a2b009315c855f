/*
 * Adds three nullable integer columns to the subscriptions table and narrows the unique index on
 * desktop_licenses.OwnerUserId so that it only covers rows whose Kind is 1. Down drops the columns
 * and restores the index's wider filter.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261031050320_ManualDealSeats")]
    public partial class ManualDealSeats : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The index is dropped here so that the same name can be recreated with a new filter
            // after the columns are added.
            migrationBuilder.DropIndex(
                name: "IX_desktop_licenses_OwnerUserId",
                table: "desktop_licenses");

            // Because the column is nullable, existing subscription rows get NULL and no default
            // value is needed.
            migrationBuilder.AddColumn<int>(
                name: "CustomDesktopDevices",
                table: "subscriptions",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CustomMaxDevices",
                table: "subscriptions",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "CustomMobileDevices",
                table: "subscriptions",
                type: "integer",
                nullable: true);

            // Two rows with the same OwnerUserId are now allowed if at most one has Kind 1. A
            // second Kind 1 row for that owner is still rejected.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_licenses_OwnerUserId",
                table: "desktop_licenses",
                column: "OwnerUserId",
                unique: true,
                filter: "\"OwnerUserId\" IS NOT NULL AND \"Kind\" = 1");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropIndex(
                name: "IX_desktop_licenses_OwnerUserId",
                table: "desktop_licenses");

            migrationBuilder.DropColumn(
                name: "CustomDesktopDevices",
                table: "subscriptions");

            migrationBuilder.DropColumn(
                name: "CustomMaxDevices",
                table: "subscriptions");

            migrationBuilder.DropColumn(
                name: "CustomMobileDevices",
                table: "subscriptions");

            // This only succeeds if no non-null OwnerUserId appears on more than one row, whatever
            // their Kind.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_licenses_OwnerUserId",
                table: "desktop_licenses",
                column: "OwnerUserId",
                unique: true,
                filter: "\"OwnerUserId\" IS NOT NULL");
        }
    }
}

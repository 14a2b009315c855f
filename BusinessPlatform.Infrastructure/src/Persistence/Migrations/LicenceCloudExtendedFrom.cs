/*
 * Adds a nullable CloudExtendedFromUtc timestamp column to the desktop_license_payments table when
 * migrating forward, and drops it again on rollback.
 */
using System;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261031095236_LicenceCloudExtendedFrom")]
    public partial class LicenceCloudExtendedFrom : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing payment rows take the column without a default value.
            migrationBuilder.AddColumn<DateTimeOffset>(
                name: "CloudExtendedFromUtc",
                table: "desktop_license_payments",
                type: "timestamp with time zone",
                nullable: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards any stored values, and reapplying Up brings it back
            // empty.
            migrationBuilder.DropColumn(
                name: "CloudExtendedFromUtc",
                table: "desktop_license_payments");
        }
    }
}

/*
 * Adds mobile and combo lifetime pricing and device-limit columns to plans, a mobile-device cap to
 * desktop licenses, a product tag to license payments and a platform tag to activations, then
 * fills the new lifetime prices for three known plan codes. Up adds every column before its raw
 * SQL update so the update can refer to them. Down drops the same eight columns.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260930171530_LifetimePhoneAndCombo")]
    public partial class LifetimePhoneAndCombo : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Because the column is non-null, existing plan rows need a default, so each existing
            // plan gets 1.
            migrationBuilder.AddColumn<int>(
                name: "MobileDevices",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 1);

            // The four lifetime price columns share numeric(18,4) and a non-null default of 0. The
            // SQL update at the end of Up treats that 0 as "not yet set".
            migrationBuilder.AddColumn<decimal>(
                name: "PriceComboLifetime",
                table: "plans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "PriceComboLifetimeList",
                table: "plans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "PriceMobileLifetime",
                table: "plans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<decimal>(
                name: "PriceMobileLifetimeList",
                table: "plans",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Existing licenses get 0 here, unlike the default of 1 for the plan-level
            // MobileDevices column.
            migrationBuilder.AddColumn<int>(
                name: "MaxMobileDevices",
                table: "desktop_licenses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Existing payment rows are tagged "desktop", and new values are limited to 16
            // characters.
            migrationBuilder.AddColumn<string>(
                name: "Product",
                table: "desktop_license_payments",
                type: "character varying(16)",
                maxLength: 16,
                nullable: false,
                defaultValue: "desktop");

            // Existing activation rows are tagged "windows", with the same 16-character limit.
            migrationBuilder.AddColumn<string>(
                name: "Platform",
                table: "desktop_activations",
                type: "character varying(16)",
                maxLength: 16,
                nullable: false,
                defaultValue: "windows");

            // Joins plans to an inline VALUES table on Code and writes all four prices at once. A
            // row is updated only when both PriceMobileLifetime and PriceComboLifetime are still
            // 0, so prices that are already set are kept. Codes not in the list stay at 0. For
            // example, a plan with Code 'growth' gets 8000, 12000, 26000 and 45500.
            migrationBuilder.Sql(@"UPDATE plans SET ""PriceMobileLifetime"" = v.mobile, ""PriceMobileLifetimeList"" = v.mobile_list,
                 ""PriceComboLifetime"" = v.combo, ""PriceComboLifetimeList"" = v.combo_list
FROM (VALUES ('starter', 5000, 8000, 16000, 28500),
             ('growth', 8000, 12000, 26000, 45500),
             ('pro', 12000, 18000, 36000, 63000)) AS v(code, mobile, mobile_list, combo, combo_list)
WHERE plans.""Code"" = v.code AND plans.""PriceMobileLifetime"" = 0 AND plans.""PriceComboLifetime"" = 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns also discards the seeded prices, so Down needs no reverse SQL.
            migrationBuilder.DropColumn(
                name: "MobileDevices",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "PriceComboLifetime",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "PriceComboLifetimeList",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "PriceMobileLifetime",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "PriceMobileLifetimeList",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "MaxMobileDevices",
                table: "desktop_licenses");

            migrationBuilder.DropColumn(
                name: "Product",
                table: "desktop_license_payments");

            migrationBuilder.DropColumn(
                name: "Platform",
                table: "desktop_activations");
        }
    }
}

/*
 * Adds bonus-month columns through an EF Core migration: a per-subscription count, a per-payment
 * count and three per-plan counts, one each for the quarterly, half-yearly and yearly periods. Up
 * adds all five columns and then runs a raw SQL backfill that gives 2 yearly bonus months to every
 * plan whose PriceYearly is above zero. Down drops the same five columns, which discards their
 * values along with that backfill.
 */
#pragma warning disable CA1814 // Prefer jagged arrays over multidimensional

using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261015104418_PlanBonusMonths")]
    public partial class PlanBonusMonths : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so existing subscription rows get a value without
            // any separate backfill.
            migrationBuilder.AddColumn<int>(
                name: "PeriodBonusMonths",
                table: "subscriptions",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Nullable with no default, so existing payment rows read NULL rather than 0.
            migrationBuilder.AddColumn<int>(
                name: "BonusMonths",
                table: "subscription_payments",
                type: "integer",
                nullable: true);

            // The plan columns default to 0, so every existing plan starts with no bonus for that
            // period.
            migrationBuilder.AddColumn<int>(
                name: "BonusMonthsHalfYearly",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            migrationBuilder.AddColumn<int>(
                name: "BonusMonthsQuarterly",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Must be added before the SQL update below, because that statement writes into this
            // column.
            migrationBuilder.AddColumn<int>(
                name: "BonusMonthsYearly",
                table: "plans",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // Существующие тарифы с годовой ценой получают +2 бонусных месяца при годовой оплате.
            // Тариф без годовой цены оставляем с нулём.
            migrationBuilder.Sql(
                @"UPDATE plans SET ""BonusMonthsYearly"" = 2 WHERE ""PriceYearly"" > 0;");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping discards stored values, and re-running Up restores only the yearly backfill
            // of 2. Other edited plan, subscription or payment values are not restored.
            migrationBuilder.DropColumn(
                name: "PeriodBonusMonths",
                table: "subscriptions");

            migrationBuilder.DropColumn(
                name: "BonusMonths",
                table: "subscription_payments");

            migrationBuilder.DropColumn(
                name: "BonusMonthsHalfYearly",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "BonusMonthsQuarterly",
                table: "plans");

            migrationBuilder.DropColumn(
                name: "BonusMonthsYearly",
                table: "plans");
        }
    }
}

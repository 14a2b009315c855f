using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <summary>
/// Adds per-surface subscription device caps to plans: how many desktop and
/// mobile devices a subscription on that plan can register.
/// Existing plans are backfilled by plan code.
/// </summary>
[DbContext(typeof(AppDbContext))]
[Migration("20261002130818_AddSubscriptionAppDeviceCaps")]
public partial class AddSubscriptionAppDeviceCaps : Migration
{
    /// <summary>
    /// Columns are added before the backfill because the UPDATE references them. Plan codes are
    /// matched case-insensitively through lower("Code"), so 'Pro' and 'PRO' both get 3.
    /// </summary>
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // defaultValue 0 fills existing rows so the NOT NULL column can be added; the backfill
        // then replaces every 0, since the UPDATE has no WHERE clause.
        migrationBuilder.AddColumn<int>(
            name: "SubscriptionDesktopDevices",
            table: "plans",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        migrationBuilder.AddColumn<int>(
            name: "SubscriptionMobileDevices",
            table: "plans",
            type: "integer",
            nullable: false,
            defaultValue: 0);

        // Starter/Growth/Pro get 1/2/3 per surface; any other plan falls back to 1.
        migrationBuilder.Sql(
            "UPDATE plans SET \"SubscriptionDesktopDevices\" = CASE lower(\"Code\")\r\n    WHEN 'starter' THEN 1 WHEN 'growth' THEN 2 WHEN 'pro' THEN 3 ELSE 1 END,\r\n                 \"SubscriptionMobileDevices\" = CASE lower(\"Code\")\r\n    WHEN 'starter' THEN 1 WHEN 'growth' THEN 2 WHEN 'pro' THEN 3 ELSE 1 END;");
    }

    /// <summary>
    /// Dropping both columns discards any caps edited after Up; reapplying Up restores only the
    /// code-based defaults.
    /// </summary>
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "SubscriptionDesktopDevices",
            table: "plans");

        migrationBuilder.DropColumn(
            name: "SubscriptionMobileDevices",
            table: "plans");
    }
}

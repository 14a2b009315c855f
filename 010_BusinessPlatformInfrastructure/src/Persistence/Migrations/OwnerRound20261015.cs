using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
public partial class OwnerRound20261015 : Migration
{
    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropTable(
            name: "desktop_devices");

        // Bundle items and order lines are dropped before the bundles, products and orders tables.
        // If they hold foreign keys to those tables, dropping the parents first would fail.
        migrationBuilder.DropTable(
            name: "hardware_bundle_items");

        migrationBuilder.DropTable(
            name: "hardware_order_lines");

        migrationBuilder.DropTable(
            name: "outreach_campaigns");

        migrationBuilder.DropTable(
            name: "platform_campaign_recipients");

        migrationBuilder.DropTable(
            name: "hardware_bundles");

        migrationBuilder.DropTable(
            name: "hardware_products");

        migrationBuilder.DropTable(
            name: "hardware_orders");

        // Dropping these columns discards their stored values. Reverting erases the
        // getting-started settings and the marketing opt-out timestamps.
        migrationBuilder.DropColumn(
            name: "GettingStartedOrder",
            table: "tutorial_videos");

        migrationBuilder.DropColumn(
            name: "ShowOnGettingStarted",
            table: "tutorial_videos");

        migrationBuilder.DropColumn(
            name: "MarketingUnsubscribedAtUtc",
            table: "signup_leads");

        migrationBuilder.DropColumn(
            name: "MarketingUnsubscribedAtUtc",
            table: "account_profiles");
    }
}

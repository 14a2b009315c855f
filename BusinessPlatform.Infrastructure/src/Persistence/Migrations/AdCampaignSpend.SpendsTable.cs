/*
 * Creates ad_campaign_spends, which keeps one row of ad figures for each platform, campaign name
 * and day: spend, currency, clicks, impressions, where the figures came from and when the row was
 * last changed. A unique index on platform, campaign name and date enforces that single row per
 * day. A second index on the date alone serves lookups by day. Down drops the table and, with it,
 * both indexes and every stored figure.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// AdCampaignSpend.cs beside this file adds "AdSpendKurus"/"DailyBudgetKurus" columns that no
    /// entity of this model has, so it stays out of the build; the daily ad-spend table is created
    /// here.
    /// </summary>
    [DbContext(typeof(AppDbContext))]
    [Migration("20260930113936_AdCampaignSpend")]
    public partial class AdCampaignSpend : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Spend is numeric(18,4), so it holds up to 14 digits before the decimal point and 4
            // after; Currency is exactly as long as a three-letter code. CampaignId may be null
            // and has no part in the row's identity.
            migrationBuilder.CreateTable(
                name: "ad_campaign_spends",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Platform = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    CampaignId = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    CampaignName = table.Column<string>(type: "character varying(200)", maxLength: 200, nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Spend = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Currency = table.Column<string>(type: "character varying(3)", maxLength: 3, nullable: false),
                    Clicks = table.Column<int>(type: "integer", nullable: false),
                    Impressions = table.Column<int>(type: "integer", nullable: false),
                    Source = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Rows are identified by a Guid that the database does not generate, so each
                    // insert has to supply its own Id.
                    table.PrimaryKey("PK_ad_campaign_spends", x => x.Id);
                });

            // Non-unique index on Date alone, for reading every campaign's rows for a day or a
            // range of days.
            migrationBuilder.CreateIndex(
                name: "IX_ad_campaign_spends_Date",
                table: "ad_campaign_spends",
                column: "Date");

            // A second row with the same Platform, CampaignName and Date is rejected, so writing a
            // day's figures again has to update the existing row. CampaignId is not in the key, so
            // two campaigns with the same name on one platform share one row per day.
            migrationBuilder.CreateIndex(
                name: "IX_ad_campaign_spends_Platform_CampaignName_Date",
                table: "ad_campaign_spends",
                columns: new[] { "Platform", "CampaignName", "Date" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table also removes both indexes created in Up.
            migrationBuilder.DropTable(
                name: "ad_campaign_spends");
        }
    }
}

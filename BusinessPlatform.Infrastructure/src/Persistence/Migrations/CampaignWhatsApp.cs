/*
 * EF Core migration that adds a required smallint WhatsAppStatus column to
 * platform_campaign_recipients in Up and drops it again in Down.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20261017075738_CampaignWhatsApp")]
    public partial class CampaignWhatsApp : Migration
    {
        /// <summary>
        /// The default of 0 fills every existing recipient row, which is what allows a non-nullable
        /// column to be added to a table that already holds data.
        /// </summary>
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // WhatsApp канал кампаний: статус доставки per-recipient.
            migrationBuilder.AddColumn<short>(
                name: "WhatsAppStatus",
                table: "platform_campaign_recipients",
                type: "smallint",
                nullable: false,
                defaultValue: (short)0);
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the column discards every stored status, so reapplying Up afterwards resets
            // all rows to 0.
            migrationBuilder.DropColumn(
                name: "WhatsAppStatus",
                table: "platform_campaign_recipients");
        }
    }
}

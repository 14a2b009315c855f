using BusinessPlatform.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class AddTrackingDeliveriesAttribution : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.AddColumn<string>(
                name: "AttributionJson",
                table: "desktop_license_payments",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true);

            migrationBuilder.CreateTable(
                name: "conversion_deliveries",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    EventLogId = table.Column<Guid>(type: "uuid", nullable: false),
                    Destination = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    Attempts = table.Column<int>(type: "integer", nullable: false),
                    Error = table.Column<string>(type: "character varying(1000)", maxLength: 1000, nullable: true),
                    DeliveredAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_conversion_deliveries", x => x.Id);
                    table.ForeignKey(
                        name: "FK_conversion_deliveries_conversion_events_EventLogId",
                        column: x => x.EventLogId,
                        principalTable: "conversion_events",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Restrict);
                });

            migrationBuilder.CreateTable(
                name: "marketing_attributions",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    UserId = table.Column<Guid>(type: "uuid", nullable: false),
                    VisitorId = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    FirstSource = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    FirstMedium = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: false),
                    FirstCampaign = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    FirstContent = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    FirstTerm = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    FirstClickType = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    FirstReferrer = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    FirstLandingPage = table.Column<string>(type: "character varying(300)", maxLength: 300, nullable: true),
                    FirstSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    LastSource = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    LastMedium = table.Column<string>(type: "character varying(100)", maxLength: 100, nullable: true),
                    LastCampaign = table.Column<string>(type: "character varying(150)", maxLength: 150, nullable: true),
                    LastClickType = table.Column<string>(type: "character varying(20)", maxLength: 20, nullable: true),
                    LastSeenAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_marketing_attributions", x => x.Id);
                });

            migrationBuilder.CreateIndex(
                name: "IX_conversion_deliveries_EventLogId_Destination",
                table: "conversion_deliveries",
                columns: new[] { "EventLogId", "Destination" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_conversion_deliveries_Status_CreatedAtUtc",
                table: "conversion_deliveries",
                columns: new[] { "Status", "CreatedAtUtc" });

            migrationBuilder.CreateIndex(
                name: "IX_marketing_attributions_UserId",
                table: "marketing_attributions",
                column: "UserId",
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "conversion_deliveries");

            migrationBuilder.DropTable(
                name: "marketing_attributions");

            migrationBuilder.DropColumn(
                name: "AttributionJson",
                table: "desktop_license_payments");
        }
    }
}

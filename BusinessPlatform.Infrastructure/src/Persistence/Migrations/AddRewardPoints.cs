/*
 * Adds reward-point storage to the PostgreSQL schema through an Entity Framework Core migration.
 * Up gives each party row an integer points column and creates a ledger table of point entries,
 * indexed for lookups by business, party and date. Down removes both in the reverse order of Up.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260630082618_AddRewardPoints")]
    public partial class AddRewardPoints : Migration
    {
        public AddRewardPoints()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // The column is non-nullable with a default of 0, so rows already in parties get 0
            // rather than the column addition failing on them.
            migrationBuilder.AddColumn<int>(
                name: "RewardPoints",
                table: "parties",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // SalesInvoiceId and Note are nullable, so an entry need not refer to an invoice.
            // UpdatedAtUtc and UpdatedByUserId are nullable because an entry that was never
            // changed has no update data.
            migrationBuilder.CreateTable(
                name: "reward_points_ledger",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Points = table.Column<int>(type: "integer", nullable: false),
                    RunningBalance = table.Column<int>(type: "integer", nullable: false),
                    SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                    Note = table.Column<string>(type: "character varying(256)", maxLength: 256, nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_reward_points_ledger", x => x.Id);
                });

            // The index is not unique, so one party may have several entries on the same date. Its
            // column order serves filters on BusinessId, or on BusinessId and PartyId, optionally
            // narrowed by a Date range.
            migrationBuilder.CreateIndex(
                name: "IX_reward_points_ledger_BusinessId_PartyId_Date",
                table: "reward_points_ledger",
                columns: new[] { "BusinessId", "PartyId", "Date" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table discards every ledger entry.
            migrationBuilder.DropTable(
                name: "reward_points_ledger");

            // Removing the column discards every party's stored points value.
            migrationBuilder.DropColumn(
                name: "RewardPoints",
                table: "parties");
        }
    }
}

/*
 * Creates the PostgreSQL table for gold rate change records when applied, and drops it when rolled
 * back. Each row holds a business, date and karat, the previous and new sell and buy rates per
 * vori, a big-change confirmation flag and audit columns.
 */
namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261117070824_GoldRateChanges")]
public partial class GoldRateChanges : Migration
{
	public GoldRateChanges()
	{
	}

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The Old* rate columns accept null while the New* ones do not, so a row may lack previous
        // rates but always has the new pair. numeric(18,4) allows 14 digits before the point and 4
        // after, such as 12345.6789.
        migrationBuilder.CreateTable(
            name: "gold_rate_changes",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Date = table.Column<DateOnly>(type: "date", nullable: false),
                Karat = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                OldSellPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                OldBuyPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: true),
                NewSellPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                NewBuyPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                BigChangeConfirmed = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                // The Id column has no database default here, so each insert supplies its own Id.
                table.PrimaryKey("PK_gold_rate_changes", x => x.Id);
            });

        // This index is not unique, so several rows may share a business, date and karat. Its
        // column order serves filters on BusinessId alone or on BusinessId and Date.
        migrationBuilder.CreateIndex(
            name: "IX_gold_rate_changes_BusinessId_Date_Karat",
            table: "gold_rate_changes",
            columns: new[] { "BusinessId", "Date", "Karat" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Dropping the table also removes its index and every stored row.
        migrationBuilder.DropTable(
            name: "gold_rate_changes");
    }
}

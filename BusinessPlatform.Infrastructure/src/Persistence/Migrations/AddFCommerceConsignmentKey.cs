/*
 * Moves the uniqueness of courier consignments from the raw consignment number to a normalized key
 * within each business and courier. Up drops the old index, adds the key column, fills it in,
 * removes rows that now share a key, makes the column required and only then creates the new
 * unique index. Creating the index any earlier would fail on colliding rows. Down reverses the
 * schema change but does not bring back deleted rows.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20260925135526_AddFCommerceConsignmentKey")]
    public partial class AddFCommerceConsignmentKey : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Under the old index " ab12" and "AB12" were distinct rows; under the new key both
            // become "AB12".
            migrationBuilder.DropIndex(
                name: "IX_courier_consignments_BusinessId_Courier_ConsignmentNo",
                table: "courier_consignments");

            // Starts nullable so that existing rows can hold no key until the backfill below sets
            // one.
            migrationBuilder.AddColumn<string>(
                name: "ConsignmentKey",
                table: "courier_consignments",
                type: "character varying(64)",
                maxLength: 64,
                nullable: true);

            // Backfill: the key is the trimmed, upper-cased consignment
            // number, truncated to the column's 64-char maximum so an
            // out-of-range row does not make the update fail.
            migrationBuilder.Sql(@"
UPDATE courier_consignments
   SET ""ConsignmentKey"" = LEFT(UPPER(BTRIM(""ConsignmentNo"")), 64)
 WHERE ""ConsignmentKey"" IS NULL");

            // Several rows may collide to ONE key here — collapse them to
            // one canonical row before installing the unique index,
            // keeping the most-terminal outcome then the latest row.
            migrationBuilder.Sql(@"
DELETE FROM courier_consignments a USING courier_consignments b
 WHERE a.""Id"" <> b.""Id""
   AND a.""BusinessId"" = b.""BusinessId""
   AND a.""Courier"" = b.""Courier""
   AND a.""ConsignmentKey"" = b.""ConsignmentKey""
   AND (a.""OutcomeRank"" < b.""OutcomeRank""
        OR (a.""OutcomeRank"" = b.""OutcomeRank"" AND (a.""CreatedAtUtc"" < b.""CreatedAtUtc""
            OR (a.""CreatedAtUtc"" = b.""CreatedAtUtc"" AND a.""Id"" < b.""Id""))))");

            // Changed to required only after the backfill. The empty-string default covers inserts
            // that supply no key.
            migrationBuilder.AlterColumn<string>(
                name: "ConsignmentKey",
                table: "courier_consignments",
                type: "character varying(64)",
                maxLength: 64,
                nullable: false,
                defaultValue: "",
                oldClrType: typeof(string),
                oldType: "character varying(64)",
                oldMaxLength: 64,
                oldNullable: true);

            // Succeeds only because the delete above left one row per business, courier and key.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_Courier_ConsignmentKey",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "Courier", "ConsignmentKey" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropped before the column because the index is built on it.
            migrationBuilder.DropIndex(
                name: "IX_courier_consignments_BusinessId_Courier_ConsignmentKey",
                table: "courier_consignments");

            migrationBuilder.DropColumn(
                name: "ConsignmentKey",
                table: "courier_consignments");

            // Restores uniqueness on the raw number; rows removed by the deduplication in Up stay
            // gone.
            migrationBuilder.CreateIndex(
                name: "IX_courier_consignments_BusinessId_Courier_ConsignmentNo",
                table: "courier_consignments",
                columns: new[] { "BusinessId", "Courier", "ConsignmentNo" },
                unique: true);
        }
    }
}

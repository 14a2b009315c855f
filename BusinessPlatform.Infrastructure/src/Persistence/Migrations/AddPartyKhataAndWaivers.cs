/*
 * Extends the parties table with an optional note and an optional promise date, and creates a
 * waiver table plus an allocation table that splits a waiver's amount across target documents. Up
 * adds the columns, then creates party_waivers before party_waiver_allocations, because the
 * allocation foreign key needs its principal table to exist. It then builds indexes, most of them
 * led by BusinessId. Down runs in the reverse order, removing the child table, the parent table,
 * the partial parties index and then the two columns.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <summary>
    /// Adds promise-to-pay dates and notes on parties, and the WaiverRecord/WaiverAllocation
    /// tables that make debt waivers traceable.
    ///
    /// Down() undoes only the schema shape.
    /// </summary>
    public partial class AddPartyKhataAndWaivers : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Nullable, so existing party rows need no default. The 500-character limit matches
            // the Note column on waivers.
            migrationBuilder.AddColumn<string>(
                name: "Note",
                table: "parties",
                type: "character varying(500)",
                maxLength: 500,
                nullable: true);

            // The date type stores a calendar day with no time or zone. Null means no promise has
            // been recorded for the party.
            migrationBuilder.AddColumn<DateOnly>(
                name: "PromiseDate",
                table: "parties",
                type: "date",
                nullable: true);

            // Each row is one waiver for one party in one business. Amount is numeric(18,4), which
            // allows up to 14 integer digits and 4 decimals, for example 1234.5678.
            migrationBuilder.CreateTable(
                name: "party_waivers",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Number = table.Column<string>(type: "character varying(40)", maxLength: 40, nullable: false),
                    PartyId = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    Receivable = table.Column<bool>(type: "boolean", nullable: false),
                    Reason = table.Column<int>(type: "integer", nullable: false),
                    Note = table.Column<string>(type: "character varying(500)", maxLength: 500, nullable: true),
                    IsCancelled = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // The primary key is the only constraint here. PartyId has no foreign key to
                    // parties, so the database does not check that the party exists.
                    table.PrimaryKey("PK_party_waivers", x => x.Id);
                });

            // Each row assigns part of a waiver to one document, identified by the TargetType and
            // TargetDocumentId pair. That pair has no foreign key, so it is the only link to the
            // document.
            migrationBuilder.CreateTable(
                name: "party_waiver_allocations",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    PartyWaiverId = table.Column<Guid>(type: "uuid", nullable: false),
                    TargetType = table.Column<int>(type: "integer", nullable: false),
                    TargetDocumentId = table.Column<Guid>(type: "uuid", nullable: false),
                    Amount = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_party_waiver_allocations", x => x.Id);
                    // Cascade means deleting a waiver row also deletes its allocation rows, so an
                    // allocation cannot outlive its waiver.
                    table.ForeignKey(
                        name: "FK_party_waiver_allocations_party_waivers_PartyWaiverId",
                        column: x => x.PartyWaiverId,
                        principalTable: "party_waivers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Partial index: only parties with a PromiseDate are indexed. Parties without a
            // promise add nothing to its size.
            migrationBuilder.CreateIndex(
                name: "IX_parties_BusinessId_PromiseDate",
                table: "parties",
                columns: new[] { "BusinessId", "PromiseDate" },
                filter: "\"PromiseDate\" IS NOT NULL");

            migrationBuilder.CreateIndex(
                name: "IX_party_waiver_allocations_BusinessId_PartyWaiverId",
                table: "party_waiver_allocations",
                columns: new[] { "BusinessId", "PartyWaiverId" });

            // The name ends in "~" because it was shortened to fit PostgreSQL's 63-character limit
            // on identifiers.
            migrationBuilder.CreateIndex(
                name: "IX_party_waiver_allocations_BusinessId_TargetType_TargetDocume~",
                table: "party_waiver_allocations",
                columns: new[] { "BusinessId", "TargetType", "TargetDocumentId" });

            // A single-column index on the foreign key column, alongside the composite index that
            // starts with BusinessId.
            migrationBuilder.CreateIndex(
                name: "IX_party_waiver_allocations_PartyWaiverId",
                table: "party_waiver_allocations",
                column: "PartyWaiverId");

            // Unique within a business. Two waivers in the same business cannot share a Number,
            // but waivers in different businesses can.
            migrationBuilder.CreateIndex(
                name: "IX_party_waivers_BusinessId_Number",
                table: "party_waivers",
                columns: new[] { "BusinessId", "Number" },
                unique: true);

            migrationBuilder.CreateIndex(
                name: "IX_party_waivers_BusinessId_PartyId_Date",
                table: "party_waivers",
                columns: new[] { "BusinessId", "PartyId", "Date" });
        }

        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Allocations are dropped first because their foreign key references party_waivers, so
            // dropping waivers first would fail. Dropping a table also drops its indexes, so only
            // the index on parties is dropped explicitly.
            migrationBuilder.DropTable(
                name: "party_waiver_allocations");

            migrationBuilder.DropTable(
                name: "party_waivers");

            // The index is dropped before the PromiseDate column it covers is removed below.
            migrationBuilder.DropIndex(
                name: "IX_parties_BusinessId_PromiseDate",
                table: "parties");

            migrationBuilder.DropColumn(
                name: "Note",
                table: "parties");

            migrationBuilder.DropColumn(
                name: "PromiseDate",
                table: "parties");
        }
    }
}

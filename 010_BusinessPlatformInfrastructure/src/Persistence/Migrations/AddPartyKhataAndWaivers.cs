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
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Allocations are dropped before party_waivers, reversing the order in which the
            // tables depend on each other.
            migrationBuilder.DropTable(
                name: "party_waiver_allocations");

            migrationBuilder.DropTable(
                name: "party_waivers");

            // The index covers PromiseDate, so it is removed before that column is dropped.
            migrationBuilder.DropIndex(
                name: "IX_parties_BusinessId_PromiseDate",
                table: "parties");

            // Dropping these columns discards any stored promise dates and notes. Rolling forward
            // again does not restore them.
            migrationBuilder.DropColumn(
                name: "Note",
                table: "parties");

            migrationBuilder.DropColumn(
                name: "PromiseDate",
                table: "parties");
        }
    }
}

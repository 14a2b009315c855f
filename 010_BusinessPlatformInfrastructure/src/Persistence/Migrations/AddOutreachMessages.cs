using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class AddOutreachMessages : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every stored outreach message; rolling back this
            // migration loses that data permanently.
            migrationBuilder.DropTable(
                name: "outreach_messages");
        }
    }
}

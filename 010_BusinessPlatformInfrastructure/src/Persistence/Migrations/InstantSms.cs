using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class InstantSms : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Rolling back drops both tables outright, so every stored instant message and rule is
            // lost and not restored.
            migrationBuilder.DropTable(
                name: "instant_sms_messages");

            migrationBuilder.DropTable(
                name: "instant_sms_rules");
        }
    }
}

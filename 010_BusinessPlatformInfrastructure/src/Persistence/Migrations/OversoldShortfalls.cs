using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    public partial class OversoldShortfalls : Migration
    {
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the table deletes every recorded shortfall row, so rolling back loses that
            // data.
            migrationBuilder.DropTable("stock_shortfalls");
        }
    }
}

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261003062927_CourierAccounts")]
    public partial class CourierAccounts : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // One row holds a business's account with a courier provider. CredentialsCipher is
            // required and capped at 4000 characters. WebhookToken is optional and capped at 64.
            // Balance uses scale 2, unlike the scale-4 money columns elsewhere. It stays null,
            // along with BalanceAtUtc, until a balance is stored.
            migrationBuilder.CreateTable(
                name: "courier_accounts",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Provider = table.Column<int>(type: "integer", nullable: false),
                    IsEnabled = table.Column<bool>(type: "boolean", nullable: false),
                    IsDefault = table.Column<bool>(type: "boolean", nullable: false),
                    CredentialsCipher = table.Column<string>(type: "character varying(4000)", maxLength: 4000, nullable: false),
                    WebhookToken = table.Column<string>(type: "character varying(64)", maxLength: 64, nullable: true),
                    Balance = table.Column<decimal>(type: "numeric(18,2)", precision: 18, scale: 2, nullable: true),
                    BalanceAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_courier_accounts", x => x.Id);
                });

            // Each business can hold at most one account per Provider value. A second insert for
            // the same pair fails on this index. The database does not itself limit how many rows
            // have IsDefault set.
            migrationBuilder.CreateIndex(
                name: "IX_courier_accounts_BusinessId_Provider",
                table: "courier_accounts",
                columns: new[] { "BusinessId", "Provider" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "courier_accounts");
        }
    }
}

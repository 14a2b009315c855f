using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(AppDbContext))]
    [Migration("20261022072253_AddReplicaEpoch")]
    public partial class AddReplicaEpoch : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Existing businesses start at epoch 0.
            migrationBuilder.AddColumn<int>(
                name: "ReplicaEpoch",
                table: "businesses",
                type: "integer",
                nullable: false,
                defaultValue: 0);

            // There is no surrogate id. The (TableName, RowId) key allows one entry per row, so a
            // later change to the same row must update that entry rather than add a second.
            // Deletions are recorded by the Deleted flag, not by removing the entry.
            migrationBuilder.CreateTable(
                name: "desktop_change_log",
                columns: table => new
                {
                    TableName = table.Column<string>(type: "character varying(128)", maxLength: 128, nullable: false),
                    RowId = table.Column<Guid>(type: "uuid", nullable: false),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false),
                    Deleted = table.Column<bool>(type: "boolean", nullable: false),
                    TxId = table.Column<long>(type: "bigint", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_desktop_change_log", x => new { x.TableName, x.RowId });
                });

            // Lets a business's entries be read in TxId order, for example everything after a
            // given TxId.
            migrationBuilder.CreateIndex(
                name: "IX_desktop_change_log_BusinessId_TxId",
                table: "desktop_change_log",
                columns: new[] { "BusinessId", "TxId" });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            migrationBuilder.DropTable(
                name: "desktop_change_log");

            migrationBuilder.DropColumn(
                name: "ReplicaEpoch",
                table: "businesses");
        }
    }
}

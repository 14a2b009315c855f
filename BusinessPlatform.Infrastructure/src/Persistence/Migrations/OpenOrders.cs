namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

using Microsoft.EntityFrameworkCore.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20261113103000_OpenOrders")]
public partial class OpenOrders() : Migration()
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // The xmin column is a row version of type xid, the transaction id PostgreSQL changes on
        // every update of a row. An update that carries a stale xmin therefore matches no row and
        // shows up as a concurrency conflict.
        migrationBuilder.CreateTable(
            name: "open_orders",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                BranchId = table.Column<Guid>(type: "uuid", nullable: true),
                Label = table.Column<string>(type: "character varying(60)", maxLength: 60, nullable: true),
                BasketJson = table.Column<string>(type: "text", maxLength: 256, nullable: false),
                ClosedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                SalesInvoiceId = table.Column<Guid>(type: "uuid", nullable: true),
                xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_open_orders", x => x.Id);
            });

        // BusinessId leads, so the index only helps queries that filter by business. ClosedAtUtc
        // comes last, and because btree indexes include nulls, IS NULL filters can use it.
        migrationBuilder.CreateIndex(
            name: "IX_open_orders_BusinessId_BranchId_ClosedAtUtc",
            table: "open_orders",
            columns: new[] { "BusinessId", "BranchId", "ClosedAtUtc" });

        // Each sales invoice can be linked to at most one order per business. The filter leaves
        // rows without an invoice out of the index, so any number of them can exist.
        migrationBuilder.CreateIndex(
            name: "IX_open_orders_BusinessId_SalesInvoiceId",
            table: "open_orders",
            columns: new[] { "BusinessId", "SalesInvoiceId" },
            unique: true,
            filter: "\"SalesInvoiceId\" IS NOT NULL");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Every open order row is lost on rollback.
        migrationBuilder.DropTable(
            name: "open_orders");
    }
}

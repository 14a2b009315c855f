#nullable disable

using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
[Microsoft.EntityFrameworkCore.Migrations.Migration("20260619172409_AddSalesChannels")]
public partial class AddSalesChannels : Microsoft.EntityFrameworkCore.Migrations.Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Added before sales_channels exists. This works because no foreign key ties this column
        // to that table. Existing invoices get NULL.
        migrationBuilder.AddColumn<Guid>(
            name: "SalesChannelId",
            table: "sales_invoices",
            type: "uuid",
            nullable: true);

        // Names are limited to 80 characters. IsSystem and IsActive are NOT NULL and have no
        // default, so inserts must set them.
        migrationBuilder.CreateTable(
            name: "sales_channels",
            columns: table => new
            {
                Id = table.Column<Guid>(type: "uuid", nullable: false),
                Name = table.Column<string>(type: "character varying(80)", maxLength: 80, nullable: false),
                SortOrder = table.Column<int>(type: "integer", nullable: false),
                IsActive = table.Column<bool>(type: "boolean", nullable: false),
                IsSystem = table.Column<bool>(type: "boolean", nullable: false),
                CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
            },
            constraints: table =>
            {
                table.PrimaryKey("PK_sales_channels", x => x.Id);
            });

        // Serves listing a business's active channels in SortOrder.
        migrationBuilder.CreateIndex(
            name: "IX_sales_channels_BusinessId_IsActive_SortOrder",
            table: "sales_channels",
            columns: new[] { "BusinessId", "IsActive", "SortOrder" });
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // Either drop order works here, since no foreign key links the table and the column.
        migrationBuilder.DropTable(
            name: "sales_channels");

        migrationBuilder.DropColumn(
            name: "SalesChannelId",
            table: "sales_invoices");
    }
}

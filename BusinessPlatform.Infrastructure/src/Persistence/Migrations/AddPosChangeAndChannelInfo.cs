#nullable disable

using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

/// <inheritdoc />
[DbContext(typeof(AppDbContext))]
[Migration("20260620123041_AddPosChangeAndChannelInfo")]
public partial class AddPosChangeAndChannelInfo : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Added as NOT NULL with default 0 so existing invoices get 0 instead of failing the
        // constraint. numeric(18,4) holds 14 integer and 4 fractional digits, so 12.5 is stored as
        // 12.5000.
        migrationBuilder.AddColumn<decimal>(
            name: "ChangeAmount",
            table: "sales_invoices",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);

        // Defaults to false, so every existing channel starts as not online.
        migrationBuilder.AddColumn<bool>(
            name: "IsOnline",
            table: "sales_channels",
            type: "boolean",
            nullable: false,
            defaultValue: false);

        // Nullable with no default, so existing channels get NULL.
        migrationBuilder.AddColumn<string>(
            name: "PlatformUrl",
            table: "sales_channels",
            type: "character varying(300)",
            maxLength: 300,
            nullable: true);

        // Same shape as the invoice column: existing purchases get 0.
        migrationBuilder.AddColumn<decimal>(
            name: "ChangeAmount",
            table: "purchases",
            type: "numeric(18,4)",
            precision: 18,
            scale: 4,
            nullable: false,
            defaultValue: 0m);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        migrationBuilder.DropColumn(
            name: "ChangeAmount",
            table: "sales_invoices");

        migrationBuilder.DropColumn(
            name: "IsOnline",
            table: "sales_channels");

        migrationBuilder.DropColumn(
            name: "PlatformUrl",
            table: "sales_channels");

        migrationBuilder.DropColumn(
            name: "ChangeAmount",
            table: "purchases");
    }
}

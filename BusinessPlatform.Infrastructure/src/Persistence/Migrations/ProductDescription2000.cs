using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20261017042258_ProductDescription2000")]
public partial class ProductDescription2000 : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Widening from 256 to 2000 keeps every existing description as is, so nothing needs to be
        // backfilled.
        migrationBuilder.AlterColumn<string>(
            name: "Description",
            table: "products",
            type: "character varying(2000)",
            maxLength: 2000,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "character varying(256)",
            oldMaxLength: 256,
            oldNullable: true);
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // PostgreSQL rejects this narrowing if any stored description is longer than 256
        // characters, so long descriptions must be shortened before rolling back.
        migrationBuilder.AlterColumn<string>(
            name: "Description",
            table: "products",
            type: "character varying(256)",
            maxLength: 256,
            nullable: true,
            oldClrType: typeof(string),
            oldType: "character varying(2000)",
            oldMaxLength: 2000,
            oldNullable: true);
    }
}

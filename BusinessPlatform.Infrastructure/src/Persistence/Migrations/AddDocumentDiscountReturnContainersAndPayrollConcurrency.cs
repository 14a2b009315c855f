/*
 * Adds five numeric(18,4) columns to three tables and removes them again on rollback. Up sends one
 * raw SQL batch of ALTER TABLE statements using ADD COLUMN IF NOT EXISTS, so a column that is
 * already present is skipped rather than failing the migration. NOT NULL with DEFAULT 0 lets
 * existing rows take 0. Down drops the same five columns through the migration builder.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using BusinessPlatform.Infrastructure.Persistence;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(AppDbContext))]
[Migration("20260820113202_AddDocumentDiscountReturnContainersAndPayrollConcurrency")]
public partial class AddDocumentDiscountReturnContainersAndPayrollConcurrency : Migration
{
    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {
        // Raw SQL with ADD COLUMN IF NOT EXISTS: harmless if the columns
        // already exist, so the schema is brought up-to-date either way.
        migrationBuilder.Sql(@"ALTER TABLE ""sales_return_lines""    ADD COLUMN IF NOT EXISTS ""ContainerQty""     numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""sales_return_lines""    ADD COLUMN IF NOT EXISTS ""ContainerValue""   numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""purchases""             ADD COLUMN IF NOT EXISTS ""DocumentDiscount"" numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""purchase_return_lines"" ADD COLUMN IF NOT EXISTS ""ContainerQty""     numeric(18,4) NOT NULL DEFAULT 0;
ALTER TABLE ""purchase_return_lines"" ADD COLUMN IF NOT EXISTS ""ContainerValue""   numeric(18,4) NOT NULL DEFAULT 0;");
    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {
        // These drops have no existence check, so a column that was present before Up ran is
        // removed as well. The five drops touch separate columns, so their order does not matter.
        migrationBuilder.DropColumn(
            name: "ContainerQty",
            table: "sales_return_lines");

        migrationBuilder.DropColumn(
            name: "ContainerValue",
            table: "sales_return_lines");

        // Only purchases gets the document discount column; both return-line tables get the
        // container pair.
        migrationBuilder.DropColumn(
            name: "DocumentDiscount",
            table: "purchases");

        migrationBuilder.DropColumn(
            name: "ContainerQty",
            table: "purchase_return_lines");

        migrationBuilder.DropColumn(
            name: "ContainerValue",
            table: "purchase_return_lines");
    }
}

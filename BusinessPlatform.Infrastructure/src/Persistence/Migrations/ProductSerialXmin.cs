/*
 * Registers an EF Core migration for AppDbContext whose Up and Down add no operations, so applying
 * or reverting it leaves the schema unchanged.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BusinessPlatform.Infrastructure.Persistence.Migrations;

[DbContext(typeof(Infrastructure.Persistence.AppDbContext))]
[Migration("20261101184200_ProductSerialXmin")]
public partial class ProductSerialXmin : Migration
{
    /// <summary>
    /// EF Core creates migration instances through a public parameterless constructor, and this one
    /// sets no state.
    /// </summary>
    public ProductSerialXmin()
    {
    }

    /// <inheritdoc />
    protected override void Up(MigrationBuilder migrationBuilder)
    {

    }

    /// <inheritdoc />
    protected override void Down(MigrationBuilder migrationBuilder)
    {

    }
}

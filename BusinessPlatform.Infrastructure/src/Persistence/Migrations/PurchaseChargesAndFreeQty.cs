/*
 * Adds purchase-charge columns to the purchases table and a free-quantity column to
 * purchase_lines, and Down drops the same five columns to return the schema to its prior shape.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20260819093000_PurchaseChargesAndFreeQty")]
    public partial class PurchaseChargesAndFreeQty : Migration
    {
        public PurchaseChargesAndFreeQty()
        {
        }

        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // A nullable column needs no default, so existing purchase rows simply read null here.
            migrationBuilder.AddColumn<string>(
                name: "ChargesLabel",
                table: "purchases",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            // No foreign key is declared for this uuid column, so the database does not check that
            // it refers to an existing row.
            migrationBuilder.AddColumn<Guid>(
                name: "ExtraCostAccountId",
                table: "purchases",
                type: "uuid",
                nullable: true);

            // The column is non-nullable, so the 0 default fills every existing purchase row;
            // without it, adding the column to a populated table would fail. numeric(18,4) allows
            // 14 integer digits and 4 decimals, for example 12345678901234.5678.
            migrationBuilder.AddColumn<decimal>(
                name: "ExtraCostTotal",
                table: "purchases",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Values longer than 2000 characters are rejected by the varchar column, so whatever
            // writes here must stay within that length.
            migrationBuilder.AddColumn<string>(
                name: "ExtraCostsJson",
                table: "purchases",
                type: "character varying(2000)",
                maxLength: 2000,
                nullable: true);

            // This uses the same zero-default reasoning as ExtraCostTotal, so existing purchase
            // lines carry no free quantity after the upgrade.
            migrationBuilder.AddColumn<decimal>(
                name: "FreeQty",
                table: "purchase_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping the columns discards their stored values, so running Up again restores the
            // columns but not the data.
            migrationBuilder.DropColumn(
                name: "ChargesLabel",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ExtraCostAccountId",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ExtraCostTotal",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "ExtraCostsJson",
                table: "purchases");

            migrationBuilder.DropColumn(
                name: "FreeQty",
                table: "purchase_lines");
        }
    }
}

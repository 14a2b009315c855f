/*
 * Schema migration, applied by EF Core against PostgreSQL, that adds gold pricing columns to sales
 * invoices, invoice lines, products and product serials, and creates a gold_rates table. Up makes
 * these changes and Down undoes them, dropping the table and every column Up added, which discards
 * any data held in them. The attributes bind the migration to AppDbContext and give EF Core the
 * identifier it records in its history table once Up has run.
 */
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace BusinessPlatform.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    [Microsoft.EntityFrameworkCore.Infrastructure.DbContext(typeof(AppDbContext))]
    [Microsoft.EntityFrameworkCore.Migrations.Migration("20261103093000_Jewellery")]
    public partial class Jewellery : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Non-nullable with a default of 0, so rows that already exist get 0 rather than
            // making the ALTER fail. numeric(18,4) holds up to 14 digits before the point and 4
            // after: 12345678901234.5678 fits, and 1.23456 is rounded to 1.2346.
            migrationBuilder.AddColumn<decimal>(
                name: "OldGoldContra",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Plain text limited to 256 characters, not a JSON column type, so the database does
            // not check the content's shape, and PostgreSQL raises an error for a longer string.
            migrationBuilder.AddColumn<string>(
                name: "OldGoldJson",
                table: "sales_invoices",
                type: "character varying(256)",
                maxLength: 256,
                nullable: true);

            // Nullable, so existing invoices get NULL. No foreign key is declared here, so the
            // database does not check that the value matches any row.
            migrationBuilder.AddColumn<Guid>(
                name: "OldGoldPurchaseId",
                table: "sales_invoices",
                type: "uuid",
                nullable: true);

            // Same shape as OldGoldContra, so existing invoices read 0 for both amounts after the
            // migration.
            migrationBuilder.AddColumn<decimal>(
                name: "OldGoldTotal",
                table: "sales_invoices",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // The sales_invoice_lines columns follow one rule: amounts (ExtraCharge, GoldValue,
            // MakingAmount) are non-nullable with 0 as the default, while descriptive inputs
            // (karat, rate, weight, making type and value) are nullable and stay NULL on existing
            // lines.
            migrationBuilder.AddColumn<decimal>(
                name: "ExtraCharge",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Same 30-character limit as products.GoldKarat, product_serials.Karat and
            // gold_rates.Karat, so a karat value from any of them fits in the others.
            migrationBuilder.AddColumn<string>(
                name: "GoldKarat",
                table: "sales_invoice_lines",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            // Nullable rate, unlike gold_rates.SellPerVori and BuyPerVori, which are required, so
            // a line can carry no rate at all.
            migrationBuilder.AddColumn<decimal>(
                name: "GoldRatePerVori",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "GoldValue",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Weights use numeric(12,3), narrower than the money columns: up to 9 digits before
            // the point and 3 after, for example 123456789.123; a fourth decimal is rounded away.
            migrationBuilder.AddColumn<decimal>(
                name: "GoldWeightRoti",
                table: "sales_invoice_lines",
                type: "numeric(12,3)",
                precision: 12,
                scale: 3,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "MakingAmount",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // Stored as a plain integer; the database does not restrict which values it may hold.
            migrationBuilder.AddColumn<int>(
                name: "MakingType",
                table: "sales_invoice_lines",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "MakingValue",
                table: "sales_invoice_lines",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<string>(
                name: "GoldKarat",
                table: "products",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            // Non-nullable with false as the default, so every existing product reads as not gold
            // after the migration.
            migrationBuilder.AddColumn<bool>(
                name: "IsGold",
                table: "products",
                type: "boolean",
                nullable: false,
                defaultValue: false);

            migrationBuilder.AddColumn<int>(
                name: "MakingType",
                table: "products",
                type: "integer",
                nullable: true);

            // Here MakingValue is non-nullable with a default of 0, while the columns of the same
            // name on sales_invoice_lines and product_serials are nullable, so code reading it per
            // table sees 0 on products but may see NULL elsewhere.
            migrationBuilder.AddColumn<decimal>(
                name: "MakingValue",
                table: "products",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            // The product_serials columns mirror the per-line gold inputs: ExtraCharge defaults to
            // 0 on existing serials, and the rest are nullable and stay NULL.
            migrationBuilder.AddColumn<decimal>(
                name: "ExtraCharge",
                table: "product_serials",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: false,
                defaultValue: 0m);

            migrationBuilder.AddColumn<string>(
                name: "Karat",
                table: "product_serials",
                type: "character varying(30)",
                maxLength: 30,
                nullable: true);

            migrationBuilder.AddColumn<int>(
                name: "MakingType",
                table: "product_serials",
                type: "integer",
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "MakingValue",
                table: "product_serials",
                type: "numeric(18,4)",
                precision: 18,
                scale: 4,
                nullable: true);

            migrationBuilder.AddColumn<decimal>(
                name: "WeightRoti",
                table: "product_serials",
                type: "numeric(12,3)",
                precision: 12,
                scale: 3,
                nullable: true);

            // One row per rate setting. BusinessId is required, so each rate belongs to exactly
            // one business, and the audit columns record who created or last updated the row.
            migrationBuilder.CreateTable(
                name: "gold_rates",
                columns: table => new
                {
                    Id = table.Column<Guid>(type: "uuid", nullable: false),
                    Date = table.Column<DateOnly>(type: "date", nullable: false),
                    Karat = table.Column<string>(type: "character varying(30)", maxLength: 30, nullable: false),
                    SellPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    BuyPerVori = table.Column<decimal>(type: "numeric(18,4)", precision: 18, scale: 4, nullable: false),
                    SetAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    xmin = table.Column<uint>(type: "xid", rowVersion: true, nullable: false),
                    CreatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: false),
                    CreatedByUserId = table.Column<Guid>(type: "uuid", nullable: false),
                    UpdatedAtUtc = table.Column<DateTimeOffset>(type: "timestamp with time zone", nullable: true),
                    UpdatedByUserId = table.Column<Guid>(type: "uuid", nullable: true),
                    BusinessId = table.Column<Guid>(type: "uuid", nullable: false)
                },
                constraints: table =>
                {
                    // xmin maps PostgreSQL's system row-version column as a rowVersion, so EF Core
                    // uses it as an optimistic concurrency token, and an update to a rate that
                    // changed since it was read fails with a concurrency exception.
                    table.PrimaryKey("PK_gold_rates", x => x.Id);
                });

            // Unique over BusinessId, Date and Karat, so a business can hold at most one rate per
            // karat per day, and inserting a second fails with a unique violation. With BusinessId
            // leading, the index can also serve lookups by business alone or by business and date.
            migrationBuilder.CreateIndex(
                name: "IX_gold_rates_BusinessId_Date_Karat",
                table: "gold_rates",
                columns: new[] { "BusinessId", "Date", "Karat" },
                unique: true);
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The table is dropped first, taking its index with it. The columns dropped after it
            // belong to other tables and have no keys or indexes between them, so their order does
            // not matter.
            migrationBuilder.DropTable(
                name: "gold_rates");

            // Each DropColumn removes the column and its values for good, so running Down and then
            // Up again brings the columns back holding only their defaults or NULL.
            migrationBuilder.DropColumn(
                name: "OldGoldContra",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldJson",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldPurchaseId",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "OldGoldTotal",
                table: "sales_invoices");

            migrationBuilder.DropColumn(
                name: "ExtraCharge",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldKarat",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldRatePerVori",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldValue",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldWeightRoti",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingAmount",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "sales_invoice_lines");

            migrationBuilder.DropColumn(
                name: "GoldKarat",
                table: "products");

            migrationBuilder.DropColumn(
                name: "IsGold",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "products");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "products");

            migrationBuilder.DropColumn(
                name: "ExtraCharge",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "Karat",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "MakingType",
                table: "product_serials");

            migrationBuilder.DropColumn(
                name: "MakingValue",
                table: "product_serials");

            // Last of the columns Up added. After this, the schema matches its state before the
            // migration, apart from the data lost from the dropped columns.
            migrationBuilder.DropColumn(
                name: "WeightRoti",
                table: "product_serials");
        }
    }
}
